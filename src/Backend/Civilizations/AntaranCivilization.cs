/*
 * Defines a non-major civilization that is omniscient and never in diplomatic contact. It acts
 * only through game actions and through battles fought at Antaran portal stars. RunAction sends
 * each action type to a handler: an attack-event start places a spawn portal near a colony and
 * fleets on it, an end event raises news events, a destroy event removes the attack fleets and the
 * portal, and an attack on Antares spawns defenders at the portal star. Fleets are grouped by what
 * they orbit: fleets at a portal star defend it, and fleets orbiting nothing, or anything whose
 * exact type is not Star, attack. The spawn portal is shared through universe.antaranSpawnPortal,
 * which is set on attack start and cleared on destroy. Static tuning values start from defaults
 * and can be replaced by DeSerializeGlobalMapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.AI;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using Backend.Settlements;
using QiHe.Yaml.Grammar;
using UnityEngine;

namespace Backend.Civilizations
{
    [GameData]
    public class AntaranCivilization : Civilization
    {
        public static string TYPE = "AntaranCivilization";
        /// <summary>
        /// Race key passed to the base constructor, so every instance built with a player uses this
        /// race.
        /// </summary>
        public static readonly string RACE_KEY = "race_antaran";
        public static readonly string RELIC_BIOME = "biome_relics";
        /// <summary>
        /// Lower and upper ruin counts; they default to 1 and 7 and DeSerializeGlobalMapping
        /// overwrites them when the mapping names them.
        /// </summary>
        public static int ANTARAN_RUINS_MIN = 1;
        public static int ANTARAN_RUINS_MAX = 7;
        /// <summary>
        /// These two factors have no initializer, so they hold 0 until DeSerializeGlobalMapping
        /// sets them.
        /// </summary>
        public static float GALAXY_SIZE_TO_RELIC_FACTOR;
        public static float CIVS_TO_RELIC_FACTOR;
        public static string RELIC_RESEARCH_LAB = "structure_asteroid_laboratory";
        /// <summary>
        /// Defaults to 3, and the mapping loader also falls back to 3 for any negative value it
        /// reads.
        /// </summary>
        public static int RELICS_TO_BE_RESEARCHED = 3;
        /// <summary>
        /// Defaults to 0.1, and the mapping loader also falls back to 0.1 for any negative value it
        /// reads.
        /// </summary>
        public static float RELIC_RESEARCH_PER_TURN = 0.1f;
        public static string PORTAL_TECHNOLOGY = "technode_antarans_portal";

        public static string ANTARAN_PORTAL_STRUCTURE_KEY = "structure_antarans_portal";
        public static string ANTARAN_PORTAL_STAR_TYPE_KEY = "star_antaran_portal";
        public static string ANTARES_KEY_NAME = "FE_ANTARES_STAR";

        /// <summary>
        /// Resolves the portal star type by key from the serialized game data each time it is
        /// called; nothing is cached.
        /// </summary>
        public static StarType GetPortalStarType()
        {
            return SerializedData<StarType>.Get(ANTARAN_PORTAL_STAR_TYPE_KEY);
        }

        public static string STAGE_TACTICAL_VIEW_ANTARAN_PORTAL_FAR = "star_antaran_far";
        public static string ANTARAN_SETTING_KEY = "antaran_default_settings";
        /// <summary>
        /// Stays null until OnAntaresBattleLose stores the winner; IsDefeated and
        /// GetDefeaterCivilization both read it.
        /// </summary>
        private Civilization defeaterCivilization = null;

        public AntaranCivilization()
        {
        }

        /// <summary>
        /// Forwards RACE_KEY and a null final argument to the base constructor; the body adds
        /// nothing of its own.
        /// </summary>
        public AntaranCivilization(Core.Player player, Universe localUniverse, GameRandom randomizer) : base(player, RACE_KEY, localUniverse, randomizer, null)
        {
        }

        /// <summary>
        /// This override and the three after it fix the civilization's role: not major, sees
        /// everything, and reports no relationship of either kind with any target.
        /// </summary>
        public override bool IsMajorCivilization()
        {
            return false;
        }

        public override bool IsOmniscient()
        {
            return true;
        }

        public override bool HasRelationshipWith(Civilization target)
        {
            return false;
        }

        public override bool HasMinorRelationshipWith(Civilization target)
        {
            return false;
        }

        /// <summary>
        /// The empty body means a contact event records nothing for this civilization and runs no
        /// base logic.
        /// </summary>
        public override void ContactCivilization(Civilization newContact, IPositionScanner contactedBy, IPositionDetectable detected)
        {

        }

        /// <summary>
        /// Runs the base handling first. Then, only on the server and only under AI control, it
        /// forwards the same event to this civilization's AI manager.
        /// </summary>
        public override void OnLastShipDestroyed(Civilization destroyedBy, Fleet.DestroyReason reason)
        {
            base.OnLastShipDestroyed(destroyedBy, reason);
            if (universe.IsServer)
            {
                if (IsAIControlled())
                {
                    var aiManager = universe.GetAIPlayerFor(this);
                    aiManager.OnLastShipDestroyed(destroyedBy, reason);
                }
            }
        }

        /// <summary>
        /// Uses the same order as OnLastShipDestroyed: base handling first, then the AI manager is
        /// told, on the server only and only when AI-controlled.
        /// </summary>
        public override void OnCivilizationLostColony(Civilization civilization, Colony colony, Settlement.LostReason reason, List<Fleet> attackerFleets)
        {
            base.OnCivilizationLostColony(civilization, colony, reason, attackerFleets);
            if (universe.IsServer)
            {
                if (IsAIControlled())
                {
                    var aiManager = universe.GetAIPlayerFor(this);
                    aiManager.OnCivilizationLostColony(civilization, colony, reason, attackerFleets);
                }
            }
        }

        /// <summary>
        /// Only a battle at a Star that is an Antaran portal counts. A win anywhere else is
        /// ignored.
        /// </summary>
        public override void OnTacticalBattleWon(Civilization other, NavigationNode battleNode)
        {
            if (battleNode is Star && ((Star)battleNode).IsAntaranPortal())
            {
                OnAntaresBattleWon(other);
            }
        }

        /// <summary>
        /// Losing at an Antaran portal star ends the victory condition for the other civilization.
        /// Losses anywhere else are ignored.
        /// </summary>
        public override void OnTacticalBattleLose(Civilization other, NavigationNode battleNode)
        {
            if (battleNode is Star && ((Star)battleNode).IsAntaranPortal())
            {
                OnAntaresBattleLose(other);
            }
        }

        /// <summary>
        /// Builds one ship per non-null blueprint and puts them all into one new fleet owned by
        /// this civilization at atLocation. For example, [D, null, D] gives a fleet of two ships. A
        /// ship whose blueprint comes back null is logged and still added. An empty list still
        /// builds a fleet with no ships.
        /// </summary>
        private void CreateAntaranShips(NavigationNode atLocation, List<ShipBlueprint> shipBlueprints)
        {
            var shipList = new List<Ship>();
            foreach (var blueprint in shipBlueprints)
            {
                if (blueprint != null)
                {
                    var ship = new Ship(this, blueprint, universe);
                    if (ship.blueprint == null)
                    {
                        Debug.Log("Failed to find ship blueprint template " + blueprint + "!");
                    }
                    shipList.Add(ship);
                }
            }
            var fleet = new Fleet(this, atLocation, shipList);
        }

        /// <summary>
        /// Returns its input unchanged, so every defense count that passes through it equals the
        /// raw settings value.
        /// </summary>
        private int adjustForUnivserseSize(int val)
        {
            return val;
        }
        /// <summary>
        /// Maps each Antaran blueprint that resolves to its minimum defense count from the
        /// settings, and leaves out any blueprint type that resolves to null. The six getters must
        /// return distinct blueprints, because Dictionary.Add throws on a repeated key.
        /// </summary>
        private Dictionary<ShipBlueprint, int> CreateDefenseBlueprints(AntaranSettings antaransettings)
        {
            var defenses = new Dictionary<ShipBlueprint, int>();
            int minDestroyersDefense = adjustForUnivserseSize(antaransettings.GetMinDestroyersDefense());
            int minFrigatesDefense = adjustForUnivserseSize(antaransettings.GetMinFrigatesDefense());
            int minCruisersDefense = adjustForUnivserseSize(antaransettings.GetMinCruisersDefense());
            int minBattleshipsDefense = adjustForUnivserseSize(antaransettings.GetMinBattleshipsDefense());
            int minTitansDefense = adjustForUnivserseSize(antaransettings.GetMinTitansDefense());
            int minDoomstarsDefense = adjustForUnivserseSize(antaransettings.GetMinDoomstarsDefense());

            var destroyer = GetDestroyerShipBlueprint();
            var cruiser = GetCruiserShipBlueprint();
            var frigate = GetFrigateShipBlueprint();
            var battleship = GetBattleshipShipBlueprint();
            var titan = GetTitanShipBlueprint();
            var doomstar = GetDoomstarShipBlueprint();

            if (destroyer != null)
            {
                defenses.Add(destroyer, minDestroyersDefense);
            }
            if (frigate != null)
            {
                defenses.Add(frigate, minFrigatesDefense);
            }
            if (cruiser != null)
            {
                defenses.Add(cruiser, minCruisersDefense);
            }
            if (battleship != null)
            {
                defenses.Add(battleship, minBattleshipsDefense);
            }
            if (titan != null)
            {
                defenses.Add(titan, minTitansDefense);
            }
            if (doomstar != null)
            {
                defenses.Add(doomstar, minDoomstarsDefense);
            }

            return defenses;
        }

        /// <summary>
        /// Rebuilds what the civilization can build. Hulls become every serialized hull type.
        /// Modules become the union of all live major civilizations' modules, minus drive-slot
        /// modules, plus the fixed Antaran modules from the settings. The list is then
        /// deduplicated, and only after that does shipBuilder upgrade the available blueprints.
        /// </summary>
        public void UpdateBlueprints()
        {
            knownShipHulls = (from m in SerializedData<ShipHullType>.ToArray()
                                 select m).Distinct().ToList();
            // Modules whose slot key is the drive slot are dropped here, so the drive module from
            // the settings added below is the one drive this filter lets through.
            knownShipModules = (from m in universe.LiveMajorCivs.SelectMany(m => m.knownShipModules)
                                   where m.slot.key != "shipslot_drive"
                                   select m).Distinct().ToList();

            knownShipModules.Add(GetAntaranSettings().GetShipDriveModule());
            knownShipModules.Add(GetAntaranSettings().GetBiologicalBombModule());
            knownShipModules.Add(GetAntaranSettings().GetTorpedoeShipModule());
            knownShipModules.Add(GetAntaranSettings().GetBeamShipModule());
            knownShipModules.Add(GetAntaranSettings().GetMissileShipModule());
            knownShipModules.Add(GetAntaranSettings().cannonModule);
            knownShipModules.Add(GetAntaranSettings().armorModule);
            knownShipModules.Add(GetAntaranSettings().shieldModule);
            knownShipModules.Add(GetAntaranSettings().computerModule);
            knownShipModules.Add(GetAntaranSettings().bombModule);
            // A second Distinct is needed because the settings modules can already be in the list
            // from a major civilization.
            knownShipModules = knownShipModules.Distinct().ToList();
            shipBuilder.UpgradeAvailableBlueprints();
        }

        /// <summary>
        /// The base class handles the action first, and only then does the type switch run the
        /// Antaran-specific handler. Action types not listed fall through and do nothing.
        /// </summary>
        public override void RunAction(GameAction action)
        {
            base.RunAction(action);
            switch (action.actionType)
            {
                case ActionType.ActionAntaranAttackEventStart:
                    ActionAntaranAttackEventStart actionAntaranAttackEventStart = action as ActionAntaranAttackEventStart;
                    OnAntaranAttackEventStart(actionAntaranAttackEventStart);
                    break;
                case ActionType.ActionAntaranAttackEventEnd:
                    ActionAntaranAttackEventEnd actionAntaranAttackEventEnd = action as ActionAntaranAttackEventEnd;
                    OnActionAntaranAttackEnd(actionAntaranAttackEventEnd);
                    break;
                case ActionType.ActionAntaranAttackEventDestroy:
                    ActionAntaranAttackEventDestroy actionAntaranAttackEventDestroy = action as ActionAntaranAttackEventDestroy;
                    OnActionAntaranAttackEventDestroy(actionAntaranAttackEventDestroy);
                    break;
                case ActionType.ActionAntaranAudience:
                    ActionAntaranAudience actionAntaranAudience = action as ActionAntaranAudience;
                    // The audience is frontend-only: it runs on the client, and only when the
                    // local civilization is among the action's targets.
                    if (!universe.IsServer)
                    {
                        if (actionAntaranAudience.GetTargetCivilizationsID().Any(m => m == Client.GetLocalCivilizationID()))
                        {
                            var ctx = new AudienceEvent.TextContext(this.race.filename, this.race.Name, null, null, null);
                            var evtdata = new AudienceEvent.AudienceEventData(actionAntaranAudience.GetEventKey(), actionAntaranAudience.GetTypeKey(),
                                actionAntaranAudience.GetContextKey(), ctx); ;
                            var msg = new MessageAntaranEventFrontend(actionAntaranAudience.GetTargetCivilizationsID(), evtdata);
                            universe.DispatchMessage(msg);
                        }
                    }
                    break;

                case ActionType.ActionAttackAntares:
                    ActionAttackAntares actionAttackAntares = action as ActionAttackAntares;
                    OnActionAttackAntares(actionAttackAntares);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Blueprints are refreshed every turn, so Antaran ships pick up modules the major
        /// civilizations have gained since.
        /// </summary>
        internal override void OnTurn()
        {
            base.OnTurn();
            UpdateBlueprints();
        }

        /// <summary>
        /// Starts an attack event. It may first raise the one-time first-sighting news event. Then
        /// it places a spawn portal at the target colony's star, publishes it on the universe, and
        /// updates each major civilization's detection of it. Finally it spawns the requested
        /// ships. The colony must resolve, because its Placement is read without a null check.
        /// </summary>
        private void OnAntaranAttackEventStart(ActionAntaranAttackEventStart actionAntaranAttackEventStart)
        {
            if (universe.IsVictoryConditionActive(Universe.VictoryType.Antarans))
            {
                string gnnEvtKey = "gnn_event_first_antaran_sighting";
                // The event is registered as dispatched on both server and client, so
                // CanTriggerEvent gates it the same way on each. Only the client sends the
                // message.
                if (universe.gnn.CanTriggerEvent(gnnEvtKey))
                {
                    universe.gnn.RegistryGNNEventDispatched(gnnEvtKey);
                    if (!universe.IsServer)
                    {
                        var ctx = new GNNEvent.GNNEventContext(this.race, null);
                        var evtdata = new GNNEvent.GNNEventData(gnnEvtKey, "random", ctx);

                        universe.DispatchMessage(new MessageGNNEvent(Client.GetLocalCivilizationID(), evtdata));
                    }
                }
            }

            var target = universe.GetCivilizationByID(actionAntaranAttackEventStart.GetTargetCivilizationID());
            var colony = universe.GetObject<Colony>(actionAntaranAttackEventStart.GetTargetColonyID());
            var turnsToReachPlanet = actionAntaranAttackEventStart.GetTurnsToAttack();
            NavigationNode attackTarget = colony.Placement;

            var antaranSpawnPortal = AntaranSpawnPortal.CreateAntaranSpawnPortal(colony.Placement.GetStar(), colony, GetAntaranSettings());
            // Stored on the universe so that the destroy event and the attack-end handler can find
            // this portal later.
            universe.antaranSpawnPortal = antaranSpawnPortal;

            if (!universe.IsServer)
            {
                universe.DispatchMessage(new MessageOnAntaranSpawnPortalCreated(antaranSpawnPortal, antaranSpawnPortal.position));
            }

            foreach(var civ in universe.LiveMajorCivs)
            {
                antaranSpawnPortal.ReevaluateOthersScanDetectionOfMe(civ.GetAllScanners());
            }

            // The fleet spawns on the portal when one exists, and otherwise stays aimed at the
            // colony's placement.
            if (antaranSpawnPortal != null)
            {
                attackTarget = antaranSpawnPortal;
            }

            // Blueprints are listed in a fixed type order. For example, 2 destroyers and 1 titan
            // give [D, D, T]. Null blueprints are dropped later in CreateAntaranShips.
            var blueprintList = new List<ShipBlueprint>();
            for (int i = 0; i < actionAntaranAttackEventStart.GetDestroyersCount(); ++i)
            {
                blueprintList.Add(GetDestroyerShipBlueprint());
            }
            for (int i = 0; i < actionAntaranAttackEventStart.GetFrigatesCount(); ++i)
            {
                blueprintList.Add(GetFrigateShipBlueprint());
            }
            for (int i = 0; i < actionAntaranAttackEventStart.GetCruisersCount(); ++i)
            {
                blueprintList.Add(GetCruiserShipBlueprint());
            }
            for (int i = 0; i < actionAntaranAttackEventStart.GetBattleShipsCount(); ++i)
            {
                blueprintList.Add(GetBattleshipShipBlueprint());
            }
            for (int i = 0; i < actionAntaranAttackEventStart.GetTitansCount(); ++i)
            {
                blueprintList.Add(GetTitanShipBlueprint());
            }
            for (int i = 0; i < actionAntaranAttackEventStart.GetDoomstarsCount(); ++i)
            {
                blueprintList.Add(GetDoomstarShipBlueprint());
            }

            CreateAntaranShips(attackTarget, blueprintList);
        }

        /// <summary>
        /// Chooses and raises a news event for the result of the attack. The key depends on whether
        /// there was an earlier attack, and the item variant depends on that earlier result. If the
        /// colony is not found as an object, it is looked up by ID in the target's colony list.
        /// Results other than SUCCESS or FAILURE raise nothing.
        /// </summary>
        private void OnActionAntaranAttackEnd(ActionAntaranAttackEventEnd actionAntaranAttackEventEnd)
        {
            ActionAntaranAttackEventEnd.AttackResult result = actionAntaranAttackEventEnd.GetAntaranAttackResult();
            ActionAntaranAttackEventEnd.AttackResult previousResult = actionAntaranAttackEventEnd.GetAntaranAttackPreviousResult();
            int targetCivilizationID = actionAntaranAttackEventEnd.GetTargetCivilizationID();
            int targetColonyID = actionAntaranAttackEventEnd.GetTargetColonyID();
            var target = universe.GetCivilizationByID(targetCivilizationID);
            var colony = universe.GetObject<Colony>(targetColonyID);
            if (colony == null)
            {
                colony = target.colonies.FirstOrDefault(m => m.ID == targetColonyID);
            }
            if (result == ActionAntaranAttackEventEnd.AttackResult.SUCCESS)
            {
                String gnnEvtKey = string.Empty;
                if (!universe.IsServer)
                {
                    string itemType = "random";
                    // With no earlier result, the first-victory key is used and the item stays
                    // "random". Otherwise the repeated-attack key is used and the item describes
                    // the earlier outcome.
                    if (previousResult == ActionAntaranAttackEventEnd.AttackResult.NONE)
                    {
                        gnnEvtKey = "gnn_event_first_antaran_attack_victory";
                    }
                    else
                    {
                        gnnEvtKey = "gnn_event_repeated_antaran_attack";
                        // Picks one of two visual variants: 0 selects A and any other value
                        // selects B. For example, an earlier FAILURE with visual 1 gives "Defeat
                        // them Victory B".
                        int visual = universe.GetRandom(0).Next(2);
                        if (previousResult == ActionAntaranAttackEventEnd.AttackResult.SUCCESS)
                        {
                            itemType = visual == 0 ? "Victory after Victory A" : "Victory after Victory B";
                        }
                        else if (previousResult == ActionAntaranAttackEventEnd.AttackResult.FAILURE)
                        {
                            itemType = visual == 0 ? "Defeat them Victory A" : "Defeat them Victory B";
                        }
                    }
                    RaceType attackedCiv = target.race;
                    var ctx = new GNNEvent.GNNEventContext(attackedCiv, null);
                    var evtdata = new GNNEvent.GNNEventData(gnnEvtKey, itemType, ctx);

                    universe.DispatchMessage(new MessageGNNEvent(Client.GetLocalCivilizationID(), evtdata));
                }
                universe.gnn.RegistryGNNEventDispatched(gnnEvtKey);
            }
            else if (result == ActionAntaranAttackEventEnd.AttackResult.FAILURE)
            {
                String gnnEvtKey = string.Empty;
                if (!universe.IsServer)
                {
                    // The local player's civilization is read only on the client, which is the
                    // only side that has one.
                    Civilization player = universe.GetLocalPlayerCivilization();
                    var known = universe.antaranSpawnPortal.Visibility.Get(player.index);
                    string itemType = "random";
                    // This mirrors the success branch with defeat wording. For example, an earlier
                    // SUCCESS with visual 0 gives "Victory them Defeat A".
                    if (previousResult == ActionAntaranAttackEventEnd.AttackResult.NONE)
                    {
                        gnnEvtKey = "gnn_event_first_antaran_attack_defeat";
                    }
                    else
                    {
                        gnnEvtKey = "gnn_event_repeated_antaran_attack";
                        int visual = universe.GetRandom(0).Next(2);
                        if (previousResult == ActionAntaranAttackEventEnd.AttackResult.SUCCESS)
                        {
                            itemType = visual == 0 ? "Victory them Defeat A" : "Victory them Defeat B";
                        }
                        else if (previousResult == ActionAntaranAttackEventEnd.AttackResult.FAILURE)
                        {
                            itemType = visual == 0 ? "Defeat after Defeat A" : "Defeat after Defeat B";
                        }
                    }
                    RaceType attackedciv = target.race;
                    var ctx = new GNNEvent.GNNEventContext(attackedciv, null);
                    var evtdata = new GNNEvent.GNNEventData(gnnEvtKey, itemType, ctx);

                    universe.DispatchMessage(new MessageGNNEvent(Client.GetLocalCivilizationID(), evtdata));
                }
                universe.gnn.RegistryGNNEventDispatched(gnnEvtKey);
            }
        }

        /// <summary>
        /// Destroys every attack fleet and then removes the shared spawn portal, if there is one.
        /// The client message is built before Delete, so the portal's ID and Visibility are read
        /// while the object is still live.
        /// </summary>
        private void OnActionAntaranAttackEventDestroy(ActionAntaranAttackEventDestroy actionAntaranAttackEventDestroy)
        {
            DestroyAllAttackFleets();
            if (universe.antaranSpawnPortal != null)
            {
                if (!universe.IsServer)
                {
                    universe.DispatchMessage(new MessageOnAntaranSpawnPortalDestroyed(universe.antaranSpawnPortal.ID, universe.antaranSpawnPortal.Visibility));
                }

                universe.antaranSpawnPortal.Delete();
                // Clearing the reference keeps later handlers from reaching a deleted portal.
                universe.antaranSpawnPortal = null;
            }
        }

        /// <summary>
        /// Spawns the portal defenders when a fleet attacks Antares. The action must pass four
        /// checks in order: the victory condition is active, the fleet exists, it has at least one
        /// ATTACK ship, and it orbits an Antaran portal star. The first failed check logs an error
        /// and returns before anything is spawned.
        /// </summary>
        private void OnActionAttackAntares(ActionAttackAntares actionAttackAntares)
        {
            if (!universe.IsVictoryConditionActive(Universe.VictoryType.Antarans))
            {
                string message = "[AntaranCivilization] OnActionAttackAntares() Victory condition not active!!";
                Client.LogError(message);
                return;
            }

            int fleetID = actionAttackAntares.GetAttackerFleetID();
            var fleet = universe.GetObject<Fleet>(fleetID);
            if (fleet == null)
            {
                string message = "[AntaranCivilization] OnActionAttackAntares() Invalid Action! fleet dont exists!";
                Client.LogError(message);
                return;
            }

            if (!fleet.Ships.Any(m => m.blueprint.HasProperty(ShipBlueprint.Property.ATTACK)))
            {
                string message = "[AntaranCivilization] OnActionAttackAntares() Invalid Action! Fleet not contains any ship with ShipBluePrint property ATTACK!";
                Client.LogError(message);
                return;
            }

            Star starTarget = fleet.orbiting as Star;
            if (starTarget == null || !starTarget.IsAntaranPortal())
            {
                string message = "[AntaranCivilization] OnActionAttackAntares() Invalid Action! Star is not Antaran portal!";
                Client.LogError(message);
                return;
            }

            // Refreshing first means the defenders are built from blueprints upgraded with the
            // current module set.
            UpdateBlueprints();

            // The counts come straight from the settings. For example, settings of 3 destroyers
            // and 1 doomstar spawn three destroyers and one doomstar at the star.
            int minDestroyersDefense = adjustForUnivserseSize(GetAntaranSettings().GetMinDestroyersDefense());
            int minCruisersDefense = adjustForUnivserseSize(GetAntaranSettings().GetMinCruisersDefense());
            int minFrigatesDefense = adjustForUnivserseSize(GetAntaranSettings().GetMinFrigatesDefense());
            int minBattleshipsDefense = adjustForUnivserseSize(GetAntaranSettings().GetMinBattleshipsDefense());
            int minTitansDefense = adjustForUnivserseSize(GetAntaranSettings().GetMinTitansDefense());
            int minDoomstarsDefense = adjustForUnivserseSize(GetAntaranSettings().GetMinDoomstarsDefense());

            Client.Log(universe.name + ": Deploying antarans ships.");

            var blueprintList = new List<ShipBlueprint>();
            for (int i = 0; i < minDestroyersDefense; ++i)
            {
                blueprintList.Add(GetDestroyerShipBlueprint());
            }
            for (int i = 0; i < minFrigatesDefense; ++i)
            {
                blueprintList.Add(GetFrigateShipBlueprint());
            }
            for (int i = 0; i < minCruisersDefense; ++i)
            {
                blueprintList.Add(GetCruiserShipBlueprint());
            }
            for (int i = 0; i < minBattleshipsDefense; ++i)
            {
                blueprintList.Add(GetBattleshipShipBlueprint());
            }
            for (int i = 0; i < minTitansDefense; ++i)
            {
                blueprintList.Add(GetTitanShipBlueprint());
            }
            for (int i = 0; i < minDoomstarsDefense; ++i)
            {
                blueprintList.Add(GetDoomstarShipBlueprint());
            }

            CreateAntaranShips(starTarget, blueprintList);

            // A non-automatic human owner on their own client starts the combat directly against
            // the fresh defend fleets. An AI owner gets a fleet-attack action instead. A human
            // owner on the server matches neither branch.
            if (!universe.IsServer && Client.GetLocalCivilizationID() == fleet.owner.ID && !Client.GetLocalPlayer().automaticPlay)
            {
                Client.Log(universe.name + ": Forcing client-owner precombat on antarans ships.");
                fleet.AttackFleet(GetDefendFleets(), 0, true);
            }
            else if (fleet.owner.IsAIControlled())
            {
                Client.Log(universe.name + ": Dispatching fleetattack.");
                universe.DispatchAction(new Fleets.ActionFleetAttack(fleet.GetFleetGroup(), GetDefendFleets(),
                    new TacticalProfile(false, 0.3f, TacticalProfile.Priority.AttackRating), true, false, true, true, false));
            }
        }

        /// <summary>
        /// After a win at the portal, the defending fleets are removed. An audience goes to the
        /// winner if they are the local player, and a one-time news event is raised.
        /// </summary>
        private void OnAntaresBattleWon(Civilization other)
        {
            DestroyAllDefendFleets();

            // A one-element array fits both the Contains check and the multi-target audience
            // message.
            int[] target = new int[1];
            target[0] = other.ID;
            // Dispatch an informative audience, that the antarans fleets has been defeated
            if (!universe.IsServer && target.Contains(Client.GetLocalCivilizationID()))
            {
                var ctx = new AudienceEvent.TextContext(this.race.filename, this.race.Name, null, null, null);
                var evtdata = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.ANTARAN_PLAYER_DEFEATED, AudienceEvent.TypeKey.NEUTRAL,
                    AudienceEvent.ContextKey.DEFAULT, ctx);
                var msg = new MessageAntaranEventFrontend(target, evtdata);
                universe.DispatchMessage(msg);
            }

            // Dispatch a GNN Event informing about the antarans fleets has been defeated
            if (universe.IsVictoryConditionActive(Universe.VictoryType.Antarans))
            {
                string gnnEvtKey = "gnn_event_d_portal";
                // The gate and the registry use the key with the suffix, while the message carries
                // the base key.
                if (universe.gnn.CanTriggerEvent(gnnEvtKey + "_fleet_destroyed"))
                {
                    universe.gnn.RegistryGNNEventDispatched(gnnEvtKey + "_fleet_destroyed");
                    if (!universe.IsServer)
                    {
                        string itemType = string.Empty;
                        // Next(0, 2) picks one of two variants: 0 selects "Fleet Defeated A" and
                        // any other value selects B.
                        int visual = universe.GetRandom(0).Next(0, 2);
                        itemType = visual == 0 ? "Fleet Defeated A" : "Fleet Defeated B";
                        var ctx = new GNNEvent.GNNEventContext(other.race, null);
                        var evtdata = new GNNEvent.GNNEventData(gnnEvtKey, itemType, ctx);

                        universe.DispatchMessage(new MessageGNNEvent(Client.GetLocalPlayer().civilizationID, evtdata));
                    }
                }
            }
        }

        /// <summary>
        /// Losing at the portal destroys every Antaran fleet. It then records the winner, so
        /// IsDefeated turns true, sends the winner an audience if they are local, and finally
        /// grants them the Antaran victory.
        /// </summary>
        private void OnAntaresBattleLose(Civilization other)
        {
            DestroyFleets();

            defeaterCivilization = other;
            int[] target = new int[1];
            target[0] = defeaterCivilization.ID;
            // Dispatch an informative audience, that the antarans has been defeated
            if (!universe.IsServer && target.Contains(Client.GetLocalCivilizationID()))
            {
                var ctx = new AudienceEvent.TextContext(this.race.filename, this.race.Name, null, null, null);
                var evtdata = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.ANTARAN_ANTARAN_DEFEATED, AudienceEvent.TypeKey.NEUTRAL,
                    AudienceEvent.ContextKey.DEFAULT, ctx);
                var msg = new MessageAntaranEventFrontend(target, evtdata);
                universe.DispatchMessage(msg);
            }
            universe.OnVictoryAchieved(defeaterCivilization, Universe.VictoryType.Antarans);
        }

        public bool IsDefeated()
        {
            return (defeaterCivilization != null);
        }

        public Civilization GetDefeaterCivilization()
        {
            return defeaterCivilization;
        }

        /// <summary>
        /// Iterates over a snapshot, so the loop is unaffected if destroying a fleet changes the
        /// fleets collection. Fleets already deleted are skipped.
        /// </summary>
        private void DestroyFleets()
        {
            var fleetsCopy = new List<Fleet>(fleets);
            foreach (Fleet fleet in fleetsCopy)
            {
                if (!fleet.IsDeleted())
                {
                    fleet.DestroyFleet(this, Fleet.DestroyReason.AntaranAttackSuccess, null);
                }
            }
            fleetsCopy.Clear();
        }

        /// <summary>
        /// GetAttackFleets returns a new list, so destroying fleets during the loop does not change
        /// what is iterated.
        /// </summary>
        private void DestroyAllAttackFleets()
        {
            foreach (Fleet fleet in GetAttackFleets())
            {
                if (!fleet.IsDeleted())
                {
                    fleet.DestroyFleet(this, Fleet.DestroyReason.AntaranAttackSuccess, null);
                }
            }
        }

        private void DestroyAllDefendFleets()
        {
            foreach (Fleet fleet in GetDefendFleets())
            {
                if (!fleet.IsDeleted())
                {
                    fleet.DestroyFleet(this, Fleet.DestroyReason.AntaranAttackSuccess, null);
                }
            }
        }

        /// <summary>
        /// Compares orbit targets by reference, while the two overloads below compare by ID. All
        /// returns true on an empty list, so a civilization with no fleets passes every overload.
        /// </summary>
        public bool CheckFleetsOrbitingTarget(List<Fleet> fleets, NavigationNode target)
        {
            return fleets.All(m => (m.orbiting != null && m.orbiting == target));
        }

        public bool CheckFleetsOrbitingTarget(NavigationNode target)
        {
            return fleets.All(m => (m.orbiting != null && m.orbiting.ID == target.ID));
        }

        public bool CheckFleetsOrbitingTarget(int targetID)
        {
            return fleets.All(m => (m.orbiting != null && m.orbiting.ID == targetID));
        }

        /// <summary>
        /// A fleet counts as deleted when it has zero ships, not by its IsDeleted flag. With no
        /// fleets at all the result is true.
        /// </summary>
        public bool AllFleetsDeleted()
        {
            return fleets.All(m => m.Ships.Count == 0);
        }

        public bool AllAttackerFleetsDeleted()
        {
            return GetAttackFleets().All(m => m.Ships.Count == 0);
        }

        public bool AllDefenderFleetsDeleted()
        {
            return GetDefendFleets().All(m => m.Ships.Count == 0);
        }

        /// <summary>
        /// Adds the firepower of one ship once per ship count. For example, 2 destroyers at 10 and
        /// 1 titan at 50 give 70. Blueprint types that did not resolve add nothing.
        /// </summary>
        public float GetDefenseFleetFirepower()
        {
            var defenses = CreateDefenseBlueprints(GetAntaranSettings());

            float fp = 0;
            foreach (ShipBlueprint blueprint in defenses.Keys)
            {
                int amt = defenses[blueprint];
                for (int i = 0; i < amt; ++i)
                {
                    fp += FleetCombatHelper.GetShipBlueprintMilitaryFirepower(blueprint, 1.0f);
                }
            }

            return fp;
        }

        /// <summary>
        /// Expands the defense map into one list entry per ship. For example, {D:2, T:1} gives
        /// three entries, ordered by the dictionary's enumeration.
        /// </summary>
        public List<ShipBlueprint> GetDefensiveBlueprints()
        {
            var blueprints = new List<ShipBlueprint>();
            var defenses = CreateDefenseBlueprints(GetAntaranSettings());
            foreach (ShipBlueprint blueprint in defenses.Keys)
            {
                int amt = defenses[blueprint];
                for (int i = 0; i < amt; ++i)
                {
                    blueprints.Add(blueprint);
                }
            }
            return blueprints;
        }

        /// <summary>
        /// Looks the settings up by key on every call; callers such as UpdateBlueprints fetch them
        /// repeatedly.
        /// </summary>
        public AntaranSettings GetAntaranSettings()
        {
            return SerializedData<AntaranSettings>.Get(ANTARAN_SETTING_KEY);
        }

        /// <summary>
        /// Finds the colony whose star is the fewest separation levels from the star of `from`.
        /// Because the comparison is strict, the first colony found wins a tie. The result is null
        /// when `from` has no star or the civilization has no colonies, or when no distance is
        /// below int.MaxValue.
        /// </summary>
        public Colony GetClosestCivilizationColony(Civilization civilization, NavigationNode from)
        {
            Colony closestColony = null;
            int closestDistance = int.MaxValue;
            var fromStar = from.GetStar();
            if (fromStar == null)
            {
                return null;
            }
            foreach (Colony candidate in civilization.colonies)
            {
                Star candidateStar = candidate.Placement.GetStar();
                int distToCandidate = universe.GetStarSeparationLevels(fromStar, candidateStar, this, false);
                if (distToCandidate < closestDistance)
                {
                    closestDistance = distToCandidate;
                    closestColony = candidate;
                }
            }
            return closestColony;
        }

        /// <summary>
        /// Lists the six templates in a fixed order: destroyer, cruiser, battleship, frigate,
        /// titan, doomstar.
        /// </summary>
        public override List<ShipBlueprintTemplate> GetInitialBlueprintTemplates()
        {
            return new List<ShipBlueprintTemplate>()
            {
                GetAntaranSettings().GetDestroyerShipBlueprintTemplate(),
                GetAntaranSettings().GetCruiserShipBlueprintTemplate(),
                GetAntaranSettings().GetBattleshipShipBlueprintTemplate(),
                GetAntaranSettings().GetFrigateShipBlueprintTemplate(),
                GetAntaranSettings().GetTitanShipBlueprintTemplate(),
                GetAntaranSettings().GetDoomstarShipBlueprintTemplate()
            };
        }

        /// <summary>
        /// This getter and the five after it resolve a blueprint through the template key in the
        /// settings. The result can be null, which CreateDefenseBlueprints and CreateAntaranShips
        /// both check for.
        /// </summary>
        public ShipBlueprint GetDestroyerShipBlueprint()
        {
            return GetShipBlueprintByTemplateKey(GetAntaranSettings().GetDestroyerShipBlueprintTemplate().key);
        }

        public ShipBlueprint GetCruiserShipBlueprint()
        {
            return GetShipBlueprintByTemplateKey(GetAntaranSettings().GetCruiserShipBlueprintTemplate().key);
        }

        public ShipBlueprint GetBattleshipShipBlueprint()
        {
            return GetShipBlueprintByTemplateKey(GetAntaranSettings().GetBattleshipShipBlueprintTemplate().key);
        }

        public ShipBlueprint GetFrigateShipBlueprint()
        {
            return GetShipBlueprintByTemplateKey(GetAntaranSettings().GetFrigateShipBlueprintTemplate().key);
        }

        public ShipBlueprint GetTitanShipBlueprint()
        {
            return GetShipBlueprintByTemplateKey(GetAntaranSettings().GetTitanShipBlueprintTemplate().key);
        }

        public ShipBlueprint GetDoomstarShipBlueprint()
        {
            return GetShipBlueprintByTemplateKey(GetAntaranSettings().GetDoomstarShipBlueprintTemplate().key);
        }

        /// <summary>
        /// Returns the predicted position of the first fleet that is not deleted, in list order, or
        /// null when there is no such fleet.
        /// </summary>
        public NavigationNode GetCurrentAttackTarget()
        {
            foreach (Fleet fleet in fleets)
            {
                if (fleet.IsDeleted())
                {
                    continue;
                }

                return fleet.PredictedPosition;
            }
            return null;
        }

        /// <summary>
        /// Matches the exact runtime type, so a fleet orbiting a subclass of Star counts as
        /// attacking. A fleet at a Star that is not a portal falls into neither this list nor the
        /// defend list.
        /// </summary>
        public List<Fleet> GetAttackFleets()
        {
            return fleets.Where(m => (m.orbiting == null || !(m.orbiting.GetType() == typeof(Star)))).ToList();
        }

        /// <summary>
        /// Defend fleets are those whose orbit is a Star, or any subclass of Star, that reports
        /// itself as an Antaran portal.
        /// </summary>
        public List<Fleet> GetDefendFleets()
        {
            return fleets.Where(m => (m.orbiting != null && m.orbiting is Star && ((Star)m.orbiting).IsAntaranPortal())).ToList();
        }

        /// <summary>
        /// Overwrites the static tuning fields from a YAML mapping, matching each key's text.
        /// Values are parsed with Utils. A null mapping logs an error and changes nothing. Unknown
        /// keys log a warning and are skipped. Every key must be a Scalar, or the cast throws.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                UnityEngine.Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar)entry.Key).Text)
                {
                    case "ANTARAN_RUINS_MIN":
                        ANTARAN_RUINS_MIN = Utils.ParseInt(entry.Value.ToString());
                        break;
                    case "ANTARAN_RUINS_MAX":
                        ANTARAN_RUINS_MAX = Utils.ParseInt(entry.Value.ToString());
                        break;
                    case "GALAXY_SIZE_TO_RELIC_FACTOR":
                        GALAXY_SIZE_TO_RELIC_FACTOR = Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "CIVS_TO_RELIC_FACTOR":
                        CIVS_TO_RELIC_FACTOR = Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "RELICS_TO_BE_RESEARCHED":
                        RELICS_TO_BE_RESEARCHED = Utils.ParseInt(entry.Value.ToString());
                        // A negative count falls back to the default. For example, -1 becomes 3,
                        // while 0 is kept.
                        if (RELICS_TO_BE_RESEARCHED < 0) RELICS_TO_BE_RESEARCHED = 3;
                        break;
                    case "RELIC_RESEARCH_PER_TURN":
                        RELIC_RESEARCH_PER_TURN = Utils.ParseFloat(entry.Value.ToString());
                        if (RELIC_RESEARCH_PER_TURN < 0f) RELIC_RESEARCH_PER_TURN = 0.1f;
                        break;
                    default:
                        UnityEngine.Debug.LogWarning("Unknown field " + ((Scalar)entry.Key).Text);
                        break;
                }
            }
        }
    }
}
