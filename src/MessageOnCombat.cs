/*
 * Collects one combat's report: attacker and defender item containers, a list of combat events,
 * the colony attack result, IDs, and flags for tactical, simulated and statistical combat.
 * CountShipTypes and AddInitial fill the side containers, and the Report methods append losses and
 * damage to events. ParseQueueableTargets fills the queue targets from both sides' fleet IDs.
 * IsClientRelevant accepts only invalidated combats and fights involving the local civilization.
 */
using Backend.Core;
using Backend.Fleets;
using System.Collections.Generic;
using Backend.Civilizations;

public class MessageOnCombat : MessageQueueable
{
    public MessageCombatType combatType;

    /// <summary>
    /// The attacker container is built with true and the defender with false.
    /// </summary>
    public CombatItemContainer attacker = new CombatItemContainer(true);
    public CombatItemContainer defender = new CombatItemContainer(false);

    public List<CombatItem> events = new List<CombatItem>();

    public Backend.Fleets.ColonyAttackResult attackColonyResult;

    public bool attackerWon;

    public int targetNavNode;

    public long combatID = -1L;

    public float victoryChances = -1.0f;

    public bool isPreCombat = false;

    public bool combatEnded = false;

    public TacticalProfile tacticalProfile;

    public int aiLockID = -1;

    public bool isTacticalSimulated = false;

    public bool isTactical = false;

    public bool isStatistical = false;

    public BitField visibility;

    public MessageTacticalBattleEnded tacticalResolution;

    public MessageOnCombat()
    : base(true)
    {

    }

    /// <summary>
    /// Looked up on every read from the client's universe. Gives null when the object with that ID
    /// is not a Civilization.
    /// </summary>
    public Civilization AttackerCivilization
    {
        get
        {
            return Client.GetUniverse().GetObject(this.attacker.civilizationID) as Civilization;
        }
    }

    public Civilization DefenderCivilization
    {
        get
        {
            return Client.GetUniverse().GetObject(this.defender.civilizationID) as Civilization;
        }
    }

    /// <summary>
    /// Copies every field declared here. Only events gets a new list; the other fields are assigned
    /// as they are, so any reference-type field is shared with the original. Base fields such as
    /// targets are not copied.
    /// </summary>
    public MessageOnCombat Clone()
    {
        return new MessageOnCombat
        {
            combatType = this.combatType,
            attacker = this.attacker,
            defender = this.defender,
            events = new List<CombatItem>(this.events),
            attackColonyResult = this.attackColonyResult,
            attackerWon = this.attackerWon,
            targetNavNode = this.targetNavNode,
            combatID = this.combatID,
            isPreCombat = this.isPreCombat,
            combatEnded = this.combatEnded,
            tacticalProfile = this.tacticalProfile,
            victoryChances = this.victoryChances,
            aiLockID = this.aiLockID,
            isTacticalSimulated = this.isTacticalSimulated,
            isTactical = this.isTactical,
            isStatistical = this.isStatistical,
            visibility = this.visibility,
            tacticalResolution = this.tacticalResolution,
        };
    }

    /// <summary>
    /// Adds one item per ship, keyed by the blueprint ID as a string, with quantity 1, the ship's
    /// hull integrity and its ID.
    /// </summary>
    public void CountShipTypes(List<Ship> ships, bool isAttacker)
    {
        CombatItemContainer cic = isAttacker ? this.attacker : this.defender;

        for (int index = 0; index < ships.Count; ++index)
        {
            ShipBlueprint shipBlueprint = ships[index].blueprint;

            cic.AddItem(shipBlueprint.id.ToString(), 1, ships[index].hullIntegrity, ships[index].ID);
        }
    }

    /// <summary>
    /// Passes -1 as the ship ID because no particular ship is named.
    /// </summary>
    public void AddInitial(string id, bool isAttacker, int quantity = 1, float health = 0.0f)
    {
        CombatItemContainer cic = isAttacker ? this.attacker : this.defender;
        cic.AddItem(id, quantity, health, -1);
    }

    /// <summary>
    /// Records a ship event from raw IDs, for callers that have no Ship object. The quantity slot
    /// of CombatItem is null.
    /// </summary>
    public void ReportShipEvent(int blueprintID, int shipID, float hullIntegrity, bool isAttackerLoss)
    {
        this.events.Add(new CombatItem(blueprintID.ToString(), isAttackerLoss, null, hullIntegrity, shipID));
    }

    public void ReportShipEvent(Ship ship, bool isAttackerLoss, int quantity = 1)
    {
        this.events.Add(new CombatItem(ship.blueprint.id.ToString(), isAttackerLoss, null, ship.hullIntegrity, ship.ID));
    }

    /// <summary>
    /// Destroyed entries carry a quantity, zero health and ship ID -1, unlike the per-ship events
    /// above.
    /// </summary>
    public void ReportDestroyed(string id, bool isAttackerLoss, int quantity = 1)
    {
        this.events.Add(new CombatItem(id, isAttackerLoss, quantity, 0f, -1));
    }

    /// <summary>
    /// Rebuilds targets from scratch. A side whose fleetID is -1 adds nothing, so the list ends
    /// with zero, one or two entries.
    /// </summary>
    public void ParseQueueableTargets()
    {
        this.targets.Clear();
        if (this.attacker.fleetID != -1)
        {
            this.targets.Add(this.attacker.fleetID);
        }

        if (this.defender.fleetID != -1)
        {
            this.targets.Add(this.defender.fleetID);
        }
    }

    /// <summary>
    /// Invalidated combats are relevant to every client. Otherwise a combat is relevant only when
    /// the local civilization is the attacker or the defender.
    /// </summary>
    public override bool IsClientRelevant()
    {
        if (this.combatType == MessageCombatType.InvalidatedCombat)
        {
            return true;
        }

        if (Client.GetLocalCivilizationID() == this.attacker.civilizationID)
        {
            return true;
        }

        if (Client.GetLocalCivilizationID() == this.defender.civilizationID)
        {
            return true;
        }

        return false;
    }


    public override string ToString()
    {
        return base.ToString();
    }
}
