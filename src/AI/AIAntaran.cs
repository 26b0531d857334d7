/*
 * Runs the Antaran raider player one turn at a time. With no raid running, it schedules the next
 * raid turn. When that turn comes, it picks a target empire and colony, sizes a fleet and sends
 * the start event. While a raid runs, every raider fleet moves and fights until the colony is lost
 * to its owner or no raider fleet is left. The serialized fields carry this state between turns:
 * targetColonyID of -1 means no raid, and nextAttackTurn of -1 means none is scheduled yet. Failed
 * raids are counted per empire in defeatsBy, which weighs later target choice, and raids feeds
 * both the random source and the three-step audience wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.AI;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

namespace AI
{
    /// <summary>
    /// Runs the Antaran raids from the settings in AntaranSettings: the first raid comes after
    /// turnsToFirst turns, each later one turnsToNext turns after the previous ended. A raid opens a
    /// portal next to one colony of a living empire (empires that beat earlier raids are picked
    /// more often, GRUDGE_FACTOR each), with a fleet sized so its victory chances land near the
    /// desired chances, flies to the colony and fights there until the colony falls (success) or the
    /// raiders are gone (failure); then the raid ends and the portal closes.
    /// </summary>
    [GameData]
    public class AIAntaran : AIPlayerBase
    {
        // The portal is linked to the colony's node, so the raiders are there after one jump.
        private const int TURNS_TO_ATTACK = 1;

        /// <summary>
        /// Owning civilization; every query and action of this AI goes through it.
        /// </summary>
        public AntaranCivilization aciv;
        /// <summary>
        /// Turn on which the next raid may start; -1 until Play first draws it, then redrawn by
        /// EndRaid after each raid.
        /// </summary>
        public int nextAttackTurn = -1;
        /// <summary>
        /// ID of the empire under raid, or -1 between raids; set in StartRaid and cleared in
        /// EndRaid.
        /// </summary>
        public int targetCivilizationID = -1;
        /// <summary>
        /// ID of the raided colony; -1 is the value Play tests to tell that no raid is running.
        /// </summary>
        public int targetColonyID = -1;
        /// <summary>
        /// Number of raids started so far. It is incremented before the start messages, so the
        /// first raid already counts as 1 for ThreeStep and GetRandom.
        /// </summary>
        public int raids;
        /// <summary>
        /// Result of the previous raid, sent along with the next end event; it is overwritten only
        /// after that event is sent.
        /// </summary>
        public ActionAntaranAttackEventEnd.AttackResult lastResult;
        /// <summary>
        /// Failed raids per empire ID; each failure adds GRUDGE_FACTOR to that empire's weight in
        /// StartRaid.
        /// </summary>
        public Dictionary<int, int> defeatsBy = new Dictionary<int, int>();

        public AIAntaran()
        {
        }

        public AIAntaran(AntaranCivilization owner) : base(owner)
        {
            Client.Log("AI|Creating Antaran AI for " + owner.Name);
            aciv = owner;
        }

        public override bool Play()
        {
            // Nothing is done before the AI reaches its start state or after the Antarans are
            // defeated; every branch returns true, meaning the turn is handled.
            if (state != AIState.Start || aciv.IsDefeated())
            {
                return true;
            }

            ClearCaches();
            Universe universe = aciv.universe;
            AntaranSettings settings = aciv.GetAntaranSettings();

            // No raid in progress: the first call only draws the first raid turn, and later calls
            // start a raid once that turn is reached, so a raid never starts on the call that
            // schedules it.
            if (targetColonyID == -1)
            {
                if (nextAttackTurn < 0)
                {
                    // Next is given max + 1 so that, with an exclusive upper bound,
                    // TurnsToFirstMax itself can be drawn.
                    nextAttackTurn = universe.turn + GetRandom().Next(settings.GetTurnsToFirstMin(), settings.GetTurnsToFirstMax() + 1);
                }
                else if (universe.turn >= nextAttackTurn)
                {
                    StartRaid(universe, settings);
                }
                return true;
            }

            Civilization target = universe.GetCivilizationByID(targetCivilizationID);
            Colony colony = universe.GetObject<Colony>(targetColonyID);
            // Only raider fleets that still exist and hold ships count; an empty list means the
            // raid force is gone.
            List<Fleet> raiders = aciv.GetAttackFleets().Where(f => !f.IsDeleted() && f.Ships.Count > 0).ToList();

            // Any loss of the target counts as success, including the empire dying elsewhere or
            // the colony passing to a third party. This test runs before the raider check, so a
            // colony lost on the same turn the last raiders die still ends as a success.
            if (target == null || !target.IsAlive || colony == null || colony.IsDeleted() || colony.Owner != target)
            {
                EndRaid(universe, settings, ActionAntaranAttackEventEnd.AttackResult.SUCCESS);
            }
            else if (raiders.Count == 0)
            {
                // A missing entry reads as 0, so the first failure against an empire stores 1.
                int defeats;
                defeatsBy.TryGetValue(targetCivilizationID, out defeats);
                defeatsBy[targetCivilizationID] = defeats + 1;
                EndRaid(universe, settings, ActionAntaranAttackEventEnd.AttackResult.FAILURE);
            }
            else
            {
                // Each fleet decides on its own; Raid skips fleets that are already moving or
                // waiting on a combat request.
                foreach (Fleet fleet in raiders)
                {
                    Raid(fleet, colony);
                }
            }
            return true;
        }

        /// <summary>
        /// The random source depends on the raid count, so aciv.GetRandom gets a new argument after
        /// every started raid.
        /// </summary>
        private GameRandom GetRandom()
        {
            return aciv.GetRandom(raids);
        }

        private void StartRaid(Universe universe, AntaranSettings settings)
        {
            GameRandom random = GetRandom();
            // Only living major empires with at least one live colony are eligible, which also
            // keeps the colony list below non-empty.
            List<MajorCivilization> candidates = universe.LiveMajorCivs.Where(c => c.colonies.Any(m => !m.IsDeleted())).ToList();
            // Weight is 1 plus GRUDGE_FACTOR per recorded failure, so an empire that beat earlier
            // raids is picked more often.
            MajorCivilization target = PickByWeight(candidates, c =>
            {
                int defeats;
                defeatsBy.TryGetValue(c.ID, out defeats);
                return 1f + AntaranSettings.GRUDGE_FACTOR * defeats;
            }, random);
            // PickByWeight returns null on an empty list; with no eligible empire the raid is
            // skipped and rescheduled like a finished one.
            if (target == null)
            {
                nextAttackTurn = universe.turn + random.Next(settings.GetTurnsToNextMin(), settings.GetTurnsToNextMax() + 1);
                return;
            }

            List<Colony> colonies = target.colonies.Where(m => !m.IsDeleted()).ToList();
            // The first portal star found anchors the colony choice; without one, or when random
            // locations are configured, the colony is drawn uniformly.
            Star portalStar = universe.Stars.FirstOrDefault(s => s.IsAntaranPortal());
            // GetClosestCivilizationColony may give null, and then the first live colony is used.
            Colony colony = (AntaranSettings.USE_RANDOM_ATTACK_LOCATION || portalStar == null)
                ? colonies[random.Next(colonies.Count)]
                : aciv.GetClosestCivilizationColony(target, portalStar) ?? colonies[0];

            // Ship counts are computed before the raid fields are set and are indexed in class
            // order: destroyer, frigate, cruiser, battleship, titan, doomstar.
            int[] counts = GetRaidShipCounts(settings, colony, random);
            raids++;
            targetCivilizationID = target.ID;
            targetColonyID = colony.ID;
            Send(new ActionAntaranAttackEventStart(aciv, target.ID, colony.ID, TURNS_TO_ATTACK,
                counts[0], counts[2], counts[1], counts[3], counts[4], counts[5]));
            // The threat audience goes only to the target empire, and its wording escalates with
            // the raid count through ThreeStep.
            Send(new ActionAntaranAudience(aciv, new[] { target.ID }, ThreeStep(raids, AudienceEvent.EventKey.ANTARAN_THREAT_1, AudienceEvent.EventKey.ANTARAN_THREAT_2, AudienceEvent.EventKey.ANTARAN_THREAT_3),
                AudienceEvent.TypeKey.NEUTRAL, AudienceEvent.ContextKey.DEFAULT));
        }

        /// <summary>
        /// Ship counts per class (destroyer, frigate, cruiser, battleship, titan, doomstar): the
        /// minimums, then one ship at a time, classes picked by their chances and kept under their
        /// maximums (-1 is none), until the raid's victory chances against the colony's defence reach
        /// the desired chances give or take the tolerance.
        /// </summary>
        private int[] GetRaidShipCounts(AntaranSettings settings, Colony colony, GameRandom random)
        {
            ShipBlueprint[] blueprints = { aciv.GetDestroyerShipBlueprint(), aciv.GetFrigateShipBlueprint(), aciv.GetCruiserShipBlueprint(), aciv.GetBattleshipShipBlueprint(), aciv.GetTitanShipBlueprint(), aciv.GetDoomstarShipBlueprint() };
            int[] counts = { settings.GetMinDestroyersAttack(), settings.GetMinFrigatesAttack(), settings.GetMinCruisersAttack(), settings.GetMinBattleshipsAttack(), settings.GetMinTitansAttack(), settings.GetMinDoomstarsAttack() };
            int[] max = { settings.GetMaxDestroyersAttack(), settings.GetMaxFrigatesAttack(), settings.GetMaxCruisersAttack(), settings.GetMaxBattleshipsAttack(), settings.GetMaxTitansAttack(), settings.GetMaxDoomstarsAttack() };
            float[] chances = { settings.GetDestroyerChances(), settings.GetFrigateChances(), settings.GetCruiserChances(), settings.GetBattleshipChances(), settings.GetTitanChances(), settings.GetDoomstarChances() };

            // Defence is the firepower of the owner's fleets orbiting the colony plus its orbital
            // defence rating, the same measure the raid's firepower is tested against.
            float defence = FleetCombatHelper.GetFleetsMilitaryFirepower(colony.Placement.GetOrbitingFleets(colony.Owner)) + colony.GetOrbitalDefenseRating();
            // The goal is the desired chances shifted uniformly by up to the tolerance either way:
            // desired 60 with tolerance 10 gives a goal between 50 and 70. It is compared with
            // chances times 100, so both settings are percentages.
            float goal = settings.GetDesiredVictoryChances() + ((float)random.NextDouble() * 2f - 1f) * settings.GetDesiredVictoryChancesTolerance();

            // Each pass adds at most one ship, and at most 500 ships are added beyond the
            // minimums, so the loop ends even against a colony it can never beat.
            for (int step = 0; step < 500; step++)
            {
                float firepower = 0f;
                // Firepower is recomputed from all counts on each pass; classes without a
                // blueprint add nothing even when their minimum is above zero.
                for (int i = 0; i < blueprints.Length; i++)
                {
                    if (blueprints[i] != null)
                        firepower += counts[i] * FleetCombatHelper.GetShipBlueprintMilitaryFirepower(blueprints[i], 1f);
                }
                // The check runs before adding, so the minimum fleet alone may already reach the
                // goal and nothing is added.
                if (FleetCombatHelper.GetSimulatedCombatResult(firepower, defence).chances * 100f >= goal)
                {
                    break;
                }

                // A class stays open while it has a blueprint and is below its maximum; a negative
                // maximum means no cap.
                List<int> open = Enumerable.Range(0, blueprints.Length).Where(i => blueprints[i] != null && (max[i] < 0 || counts[i] < max[i])).ToList();
                if (open.Count == 0)
                {
                    break;
                }
                // If every open class has zero chance, all open classes get weight 1. Without
                // this, PickByWeight would always fall through to the last class.
                bool anyChance = open.Any(i => chances[i] > 0f);
                counts[PickByWeight(open, i => anyChance ? chances[i] : 1f, random)]++;
            }
            return counts;
        }

        private void Raid(Fleet fleet, Colony colony)
        {
            // Fleets in flight, or whose ships all carry a pending combat request, get no new
            // orders this turn.
            if (fleet.InTransit() || fleet.CheckStatusAll(FleetStatus.RequestSent))
            {
                return;
            }

            NavigationNode target = colony.Placement;
            // Away from the colony the fleet only moves, and acts after arriving on a later turn.
            if (fleet.orbiting != target)
            {
                if (fleet.CanReceiveMoveAction() && fleet.CanTravelTo(target))
                {
                    Send(new ActionFleetMove(fleet, target, null));
                }
                return;
            }

            List<Fleet> defenders = target.AI_GetOrbitingHostileFleets(aciv);
            // Combat is needed while hostile fleets orbit or the colony still has orbital
            // defences; bombardment comes only once both are gone.
            if (defenders.Count > 0 || colony.orbitalDefenses.Count > 0)
            {
                // All Antaran fleets at the node are marked as having a request pending, so the
                // other raiders skip this turn instead of sending duplicate attacks.
                foreach (Fleet own in target.GetOrbitingFleets(aciv))
                {
                    own.AssignStatus(FleetStatus.RequestSent);
                }

                Fleet defender = defenders.FirstOrDefault();
                TacticalProfile profile = new TacticalProfile(false, 0.3f, TacticalProfile.Priority.AttackRating);
                // When the server asks to lock combat for the colony owner's player, the attack is
                // queued as a request holding an AI lock on the owner's ID; otherwise it is sent
                // as a direct attack.
                if (Server.Get().ShouldLockForCombat(colony.Owner.player))
                {
                    EnqueueAction(new ActionFleetAttackRequest(fleet, defender, aciv.universe.PushAILock(colony.Owner.ID), profile));
                }
                else
                {
                    Send(new ActionFleetAttack(fleet, defender, profile, true, false, true, true, false));
                }
            }
            else if (fleet.CanBombardAny())
            {
                // Bombing happens only if the fleet can bombard; otherwise it just stays in orbit.
                Send(new ActionAttackSettlement(fleet, ColonyAttackType.AnyBomb));
            }
        }

        private void EndRaid(Universe universe, AntaranSettings settings, ActionAntaranAttackEventEnd.AttackResult result)
        {
            // The end event carries both this raid's result and the previous one, so it must read
            // lastResult before lastResult is overwritten below.
            Send(new ActionAntaranAttackEventEnd(aciv, targetCivilizationID, targetColonyID, result, lastResult));
            Send(new ActionAntaranAttackEventDestroy(aciv, targetCivilizationID, targetColonyID));
            // The closing audience is sent only if the target empire still exists and lives; its
            // wording depends on success or failure and on the raid count.
            Civilization target = universe.GetCivilizationByID(targetCivilizationID);
            if (target != null && target.IsAlive)
            {
                AudienceEvent.EventKey key = result == ActionAntaranAttackEventEnd.AttackResult.SUCCESS
                    ? ThreeStep(raids, AudienceEvent.EventKey.ANTARAN_VICTORY_1, AudienceEvent.EventKey.ANTARAN_VICTORY_2, AudienceEvent.EventKey.ANTARAN_VICTORY_3)
                    : ThreeStep(raids, AudienceEvent.EventKey.ANTARAN_DEFEAT_1, AudienceEvent.EventKey.ANTARAN_DEFEAT_2, AudienceEvent.EventKey.ANTARAN_DEFEAT_3);
                Send(new ActionAntaranAudience(aciv, new[] { target.ID }, key, AudienceEvent.TypeKey.NEUTRAL, AudienceEvent.ContextKey.DEFAULT));
            }

            lastResult = result;
            targetCivilizationID = -1;
            targetColonyID = -1;
            // The next raid is counted from the turn this one ended.
            nextAttackTurn = universe.turn + GetRandom().Next(settings.GetTurnsToNextMin(), settings.GetTurnsToNextMax() + 1);
        }

        /// <summary>
        /// Raid 1 or less gives first, raid 2 gives second, and any later raid gives third; for
        /// example, raid 5 gives third.
        /// </summary>
        private static AudienceEvent.EventKey ThreeStep(int raid, AudienceEvent.EventKey first, AudienceEvent.EventKey second, AudienceEvent.EventKey third)
        {
            return raid <= 1 ? first : (raid == 2 ? second : third);
        }

        /// <summary>
        /// Draws a roll between zero and the total weight, then subtracts the weights in list order
        /// and returns the item that takes the roll below zero. Example: weights 1 and 3 with roll
        /// 2.5 go to 1.5, then -1.5, so the second item is picked. An empty list returns the
        /// default value, and if every weight is zero the last item is returned.
        /// </summary>
        private static T PickByWeight<T>(List<T> items, Func<T, float> weight, GameRandom random)
        {
            float roll = (float)random.NextDouble() * items.Sum(weight);
            foreach (T item in items)
            {
                roll -= weight(item);
                if (roll < 0f)
                    return item;
            }
            return items.LastOrDefault();
        }
    }
}
