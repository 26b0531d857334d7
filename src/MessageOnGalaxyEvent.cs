/*
 * Carries one galaxy-map event to the client's Flash layer: two integer contexts, two colours, a
 * success flag and an EventType. The combat constructor derives all of these from a
 * MessageOnCombat. The other constructors take them directly and also add contextA to targets.
 * GetPos turns an object id into a position in a 1920x1080 Flash frame, and GetFlashType gives the
 * animation name; SWFGalaxyEvents calls both.
 */
using Backend;
using Backend.Core;
using Backend.Galaxy;
using UnityEngine;

public class MessageOnGalaxyEvent : MessageQueueable
{
    /// <summary>
    /// Reference size of the Flash frame that GetPos maps into; the centre of the frame is (960,
    /// 540).
    /// </summary>
    const int FLA_WIDTH = 1920;
    const int FLA_HEIGHT = 1080;

    public enum EventType
    {
        None,
        NuclearBombardment,
        BiologicalBombardment,
        Fleet,
        Invasion,
        Colonization,
        PlanetDestroy
    }

    /// <summary>
    /// Main object id: the defender's fleet, or the target node when there is no defending fleet.
    /// SWFGalaxyEvents also keys its pending events by this value.
    /// </summary>
    public int contextA;
    public int contextB;
    public EventType eventType;
    public bool success;
    public uint colorA;
    public uint colorB;


    public MessageOnGalaxyEvent(MessageOnCombat combatMessage) : base(true)
    {
        this.contextA = combatMessage.defender.fleetID;
        // A fleetID of -1 means there is no defending fleet, so the id of the attacked navigation
        // node is used instead.
        if (this.contextA == -1)
        {
            this.contextA = combatMessage.targetNavNode;
        }
        this.contextB = combatMessage.attacker.fleetID;
        // colorA comes from the attacker and colorB from the defender, while contextA names the
        // defender side.
        this.colorA = combatMessage.AttackerCivilization.race.color;
        this.colorB = combatMessage.DefenderCivilization.race.color;
        // Counts as a success when the attacker won, or when a colony attack destroyed or invaded
        // the colony even though attackerWon is false.
        this.success = combatMessage.attackerWon || (combatMessage.attackColonyResult != null && (combatMessage.attackColonyResult.colonyDestroyed || combatMessage.attackColonyResult.colonyInvaded));
        if (combatMessage.combatType == MessageCombatType.AttackFleet)
        {
            this.eventType = EventType.Fleet;
        }
        else
        {
            // Every combat that is not a fleet attack reaches this branch and reads
            // attackColonyResult. An invasion needs troop transports and a colony that was not
            // destroyed; a destroyed colony falls through to bombardment even if transports were
            // used.
            if (combatMessage.combatType == MessageCombatType.AttackColony && combatMessage.attackColonyResult.troopTransportsUsed > 0 && !combatMessage.attackColonyResult.colonyDestroyed)
            {
                this.eventType = EventType.Invasion;
            }
            else
            {
                // Any biological bomb makes the event BiologicalBombardment; zero biological bombs
                // gives NuclearBombardment.
                this.eventType = combatMessage.attackColonyResult.biologicalBombsUsed > 0 ? EventType.BiologicalBombardment : EventType.NuclearBombardment;
            }
        }
    }

    public MessageOnGalaxyEvent(EventType eventType, int contextA, uint colorA, uint colorB = 0xFFFFFFFFu, bool success = false) : base(true)
    {
        this.eventType = eventType;
        this.contextA = contextA;
        this.colorA = colorA;
        this.colorB = colorB;
        this.success = success;
        // Unlike the combat constructor, this constructor registers contextA in targets.
        targets.Add(contextA);
    }
    public MessageOnGalaxyEvent(EventType eventType, int contextA, int contextB, uint colorA, uint colorB = 0xFFFFFFFFu, bool success = false) : this(eventType, contextA, colorA, colorB, success)
    {
        // contextB is set after the chained constructor has run, and that constructor has already
        // added contextA to targets.
        this.contextB = contextB;
    }

    /// <summary>
    /// Tries three sources for the world position. First, when the camera shows the galaxy, the
    /// star of the object's root node. Next, the node view for contextA. Last, the fleet's 2D or 3D
    /// icon, chosen by zoom level. If none matches, the world origin is used. The second lookup
    /// reads contextA rather than objectID; SWFGalaxyEvents always passes contextA, so the two
    /// agree.
    /// </summary>
    public Vector2 GetPos(int objectID)
    {
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        NavigationNode navigationNode = Client.GetUniverse().GetObject<NavigationNode>(objectID);
        Vector3 worldPos = Vector3.zero;
        if (stage.galaxyCameraController.IsZoomShowingGalaxy() && navigationNode != null && stage.stars.ContainsKey(navigationNode.Root.ID))
        {
            worldPos = stage.stars[navigationNode.Root.ID].transform.position;
        }
        else if (stage.nodes.ContainsKey(this.contextA))
        {
            worldPos = stage.nodes[this.contextA].transform.position;
        }
        else
        {
            VisualFleet fleet = stage.fleetsManager.GetVisualFleet(objectID);
            if (fleet != null)
            {
                if (stage.galaxyCameraController.IsZoomShowingGalaxy())
                {
                    worldPos = stage.fleetIcons2D.GetFleetIcon(fleet).transform.position;
                }
                else
                {
                    worldPos = stage.fleetIcons3D.GetFleetIcon(fleet).transform.position;
                }
            }
        }

        Vector2 flashPos;
        {
            flashPos = new Vector2();
            // Viewport coordinates run from 0 to 1 with y pointing up. The offsets from 0.5 are
            // scaled by the screen size and centred on the Flash frame, with y flipped. For
            // example, viewport (0.75, 0.25) on a 1280x720 screen gives x = 960 + 0.25*1280 = 1280
            // and y = 540 + 0.25*720 = 720.
            Vector3 screenPos = GameStage.Ref.gameCamera.WorldToViewportPoint(worldPos);
            flashPos.x = (FLA_WIDTH * 0.5f) + (screenPos.x - 0.5f) * Screen.width;
            flashPos.y = (FLA_HEIGHT * 0.5f) + (0.5f - screenPos.y) * Screen.height;
        }
        return flashPos;
    }

    public bool Is2DFeedbackVisibleOnStarSystem()
    {
        // Always false, so callers' visibility checks depend only on whether the camera shows the
        // galaxy.
        return false;
    }

    public override bool IsClientRelevant()
    {
        return true;
    }

    public string GetFlashType()
    {
        // Uses the upper-cased enum name, so NuclearBombardment becomes "NUCLEARBOMBARDMENT" and a
        // failed invasion becomes "INVASION_ATTEMPT".
        string retVal = this.eventType.ToString().ToUpper();
        if (this.eventType == EventType.Invasion && !this.success)
            retVal += "_ATTEMPT";
        return retVal;
    }

}
