/*
 * Plans AI invasions each turn. Run collects candidate colonies, rates them and keeps the top
 * three, storing their colonies on the blackboard in rating order. It then sizes the transport
 * need from awareness estimates and the personality's invasion inclination, capped by the military
 * fleet count. If it finds fewer invasion-capable ships at nodes than that, it requests production
 * at its own colonies nearest the best target, throttled by a rush-build turn kept on the
 * blackboard. Without transport tech it clears the targets and requests the transports tech
 * application instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using UnityEngine.EventSystems;

using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Core;
using Backend.Settlements;

using Backend.Research;

namespace AI
{
    [GameData]
    public class T_Invade : Task
    {
        /// <summary>
        /// Colonies whose production ETA for an invader exceeds this are skipped when requesting
        /// ships.
        /// </summary>
        const int INVADE_ETA_THRESHOLD_FOR_LAST_COLONY = 10; // number of turns

        [NonSerialized] FleetManager fm;
        [NonSerialized] Civilization civ;
        [NonSerialized] Universe u;

        public T_Invade() : base()
        {

        }

        public override string ToString()
        {
            return "Invade";
        }

        /// <summary>
        /// Returns the first non-obsolete, invade-capable blueprint in the colony's available
        /// order, or null if there is none.
        /// </summary>
        ShipBlueprint GetInvadeShipBlueprint(Colony c)
        {
            IEnumerable<ShipBlueprint> sbs = c.GetAvailableShips().Where(m => m is ShipBlueprint).Cast<ShipBlueprint>();
            foreach (ShipBlueprint bp in sbs)
            {
                if (bp.IsObsolete()) continue;
                if (!bp.CanInvade()) continue;
                return bp;
            }
            return null;
        }

        void RequestInvasionShips(int required)
        {
            if (required == 0)
                return;

            // We can only request production on our own planets.
            // We will do this by requesting it at our colonies that are closest
            // to the first target colony.
            Colony c = planner.player.blackboard.InvadeTargets.FirstOrDefault();
            if (c == null)
                return;

            Star targetStar = c.Placement.GetStar();
            // Colonies with a negative separation to the target star are dropped, and the rest are
            // ordered nearest first.
            IEnumerable<Colony> cols = planner.player.civilization.colonies.Where(m => u.GetStarSeparationLevels(m.Placement.GetStar(), targetStar) >= 0)
                                                                   .OrderBy(m => u.GetStarSeparationLevels(m.Placement.GetStar(), targetStar));

            foreach(Colony col in cols)
            {
                ShipBlueprint bp = GetInvadeShipBlueprint(col);
                if (bp == null)
                    continue;

                // If toughest invader blueprint (if we have multiple) would be too long
                if (col.GetProductionETA(bp) > INVADE_ETA_THRESHOLD_FOR_LAST_COLONY)
                    continue;

                // Only successful requests reduce required, so a refused request lets the next
                // colony try.
                if (planner.player.proMan.Request(bp, ProductionTag.Invasion, ProductionPriority.High, col))
                    required --;

                if (required <= 0)
                    break;
            }
        }

        public void ClearInvadeBlackboard()
        {
        }

        /// <summary>
        /// Uses the ships already orbiting the convoy's node as escort, selected as engaging
        /// offensive ships. When their firepower reaches requiredFP, the escort is trimmed to twice
        /// that (e.g. 50 becomes 100), joined with the convoy ships and moved with
        /// SelectFlags.Direct so the combined selection is kept.
        /// </summary>
        bool SendConvoy(float requiredFP, ShipList ships, NavigationNode destination)
        {
            Fleet fleet = ships.GetFleet();
            if (fleet == null || fleet.orbiting == null)
                return false;

            NavigationNode node = fleet.orbiting;
            if (!fm.shipsByNode.ContainsKey(node))
                return false;

            ShipList ships2 = fm.shipsByNode[node];
            if (!ships2.IsValid())
                return false;

            ships2 = fm.GetSelectedShips(ships2, MoveType.Invade, SelectFlags.EngageShips | SelectFlags.OffensiveOnly, true);
            if (ships2 == null)
                return false;

            float fp = FleetCombatHelper.GetShipMilitaryFirepower(ships2.ships, true, false); // this fleet
            if (fp >= requiredFP)
            {
                // We will not re-select these, but use current selection.
                ships2 = ships2.Trim(requiredFP * 2f);
                ships2.Add(ships.ships);

                fm.Move(ships2, destination, MoveType.Invade, MoveFlags.Report, SelectFlags.Direct, EngageType.None);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives 0 when awareness advises against invading, when the distance is negative, or when
        /// the distance exceeds inclination times ten, truncated (0.55 gives 5). Otherwise it gives
        /// value divided by distance times firepower floored at 1. Example: value 100, distance 2,
        /// firepower 10 gives 5.
        /// </summary>
        float GetInvasionTargetRating(Target target)
        {
            if (!planner.player.awareness.ShouldInvade(target.colony))
                return 0f;


            if (target.distanceToEmpire < 0)
                return 0f; // Can't invade this yet.

            int invasionDistanceSensitivity = (int)((planner.player.civilization as MajorCivilization).personality.invasionInclination * 10);

            if (target.distanceToEmpire > invasionDistanceSensitivity)
                return 0f;

            float weightedFP = target.firepower;
            return (target.value / (target.distanceToEmpire * Math.Max(1, weightedFP)));
        }

        [GameData]
        class Target
        {
            // Target Location
            public Colony colony;

            // The rating of the colony target
            public float value;
            // The military firepower in that area
            public float firepower;
            // Distance to the nearest system we own
            public int distanceToEmpire;
        }

        /// <summary>
        /// The first loop adds known planets whose colony data names us as owner but whose base
        /// colony is not in our colony list, at distance 0. The second adds enemy and local-war
        /// colonies that awareness approves and that have a non-negative distance to our empire.
        /// </summary>
        List<Target> GetInvasionTargets()
        {
            List<Target> targets = new List<Target>();

            foreach(KnownPlanetData data in planner.player.civilization.GetKnownPlanets())
            {
                if (data == null || data.ColonyData == null)
                    continue;

                if (data.ColonyData.Owner != planner.player.civilization)
                    continue;

                if (planner.player.civilization.Colonies.Contains(data.ColonyData.ColonyBase))
                    continue;

                Colony col = data.ColonyData.ColonyBase;
                if (col == null)
                    continue;

                Target t = new Target();
                t.colony = col;
                t.value = planner.player.awareness.GetColonyRating(col);
                t.distanceToEmpire = 0;
                targets.Add(t);
            }

           


            List<Colony> invadableColonies = new List<Colony>();

            // Enemy empire colonies - includes allies we are at war with 
            foreach (MajorCivilization civ in planner.player.blackboard.TargetEnemies)
            {
                invadableColonies.AddRange(civ.Colonies);
            }
            
            foreach (Star st in planner.player.blackboard.TargetLocalWarInvade)
            {
                // Colonies at local-war stars are added only if not already listed and only if not
                // ours.
                foreach (Colony c in st.GetColonies().Where(m => m.Owner != planner.player.civilization))
                {
                    if (!invadableColonies.Contains(c))
                        invadableColonies.Add(c);
                }
            }

            foreach (Colony c in invadableColonies)
            {
                if (!planner.player.awareness.ShouldInvade(c))
                    continue;

                Target t = new Target();
                t.colony = c;

                // civ here is the field set by Run, because the loop variable of the same name is
                // out of scope.
                List<Fleet> hostiles = c.ColonizedPlanet.AI_GetOrbitingHostileFleets(civ);
                t.firepower = Backend.Fleets.FleetCombatHelper.CalculateFleetPoints(hostiles, c);
                t.value = planner.player.awareness.GetColonyRating(c);

                int dist = planner.player.awareness.MinDistanceToOurEmpire(c.ColonizedPlanet, true);
                if (dist < 0)
                    continue;

                t.distanceToEmpire = dist;
                
                targets.Add(t);
            }
            return targets;
        }

        public override void Run()
        {
            fm = planner.player.fleetMan;
            fm.Reset();
            civ = planner.player.civilization;
            u = civ.universe;

            // Zeroed first, so every early return leaves no transports wanted.
            planner.player.blackboard.TroopTransportsWanted = 0;

            string output = "T_Invade::Run() " + civ.Name + "\n";
            
            // Only positively rated targets survive, best first, at most three.
            List<Target> targets = GetInvasionTargets().Where(m => GetInvasionTargetRating(m) > 0f).OrderByDescending(m => GetInvasionTargetRating(m)).Take(3).ToList();
            if (targets == null || targets.Count == 0)
            {
                planner.player.blackboard.InvadeTargets.Clear();
                return;
            }

            if (!planner.player.civilization.CanBuildInvasionShips())
            {
                planner.player.blackboard.InvadeTargets.Clear();

                // Without invasion ships, no targets are kept and the transports tech is requested
                // instead.
                planner.player.blackboard.RequestTechApplication(SerializedData<TechApplication>.Get("techapp_transports"));
                return;
            }

            // The first entry is the best-rated colony, which RequestInvasionShips uses to choose
            // the producing colonies.
            planner.player.blackboard.InvadeTargets = targets.Select(m => m.colony).ToList();

            int required = 0;
            foreach (Target t in targets)
            {
                output += t.colony.ToString() + "\n";
                // Each target adds its estimate scaled by one plus inclination, truncated.
                // Example: estimate 4 with inclination 0.5 adds 6.
                required += (int)(planner.player.awareness.EstimateRequiredInvasionShips(t.colony) * (1 + (planner.player.civilization as MajorCivilization).personality.invasionInclination));
            }

            // Take into account invasion forces already present
            int count = 0;

            // Counts ships at every valid node that pass the Invade selection, as transports
            // already available.
            foreach (KeyValuePair<NavigationNode, ShipList> node in fm.shipsByNode)
            {
				if (!node.Value.IsValid())
					continue;

                ShipList ships = fm.GetSelectedShips(node.Value, MoveType.Invade, SelectFlags.Invade, true); // count fleet capable ships
				if (ships == null)
                    continue;

                int marines = ships.ships.Count;
                if (marines == 0)
                    continue;

                count += marines;
            }

            int militaryProductionCount = civ.GetFleetMilitaryCount();
            // Never ask for more transports than the civilization's military fleet count.
            if (required > militaryProductionCount)
                required = militaryProductionCount;

            planner.player.blackboard.TroopTransportsWanted = required;
            
            if (count < required)
            {
                // A rush build runs when marines are required for transport, or when more than
                // eight turns have passed since the last one. Example: a last rush on turn 20
                // allows turn 29 but not turn 28.
                if ((Colony.TRANSPORT_MARINES_REQUIRED || u.turn > (planner.player.blackboard.TroopTransportsRushBuildTurn + 8)))
                {
                    planner.player.blackboard.TroopTransportsRushBuildTurn = u.turn;

                    // Only the shortfall is requested, e.g. 6 required with 4 present requests 2.
                    int diff = required - count;
                    output += "**** RequestInvasionShips (rush build) " + diff.ToString();
                    RequestInvasionShips(diff);
                }
            }


            Client.UCPDebugLog(output, "T_Invade");

        }

    }
}
