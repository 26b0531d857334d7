/*
 * Finds ship groups that can bombard and orders them toward settlements. For each settlement in
 * bombardTargets, MoveToBombard asks GetClosestBombardmentShipList for the nearest valid,
 * bombard-capable group at any node. SendMove then filters that group through the fleet manager
 * and issues the move. The move is a priority bombard move when Awareness counts the target star
 * as inside or bordering the empire. The helpers share the fleet manager, Awareness and target
 * list held in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;

using Backend.Core;
using Backend.Fleets;
using Backend.Research;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.Civilizations;

namespace AI
{
    [GameData]
    public class T_Bombard : Task
    {
        /// <summary>
        /// These fields are NonSerialized, so they are not saved with the task; the helpers
        /// dereference fm, aw and bombardTargets directly.
        /// </summary>
        [NonSerialized] FleetManager fm;
        [NonSerialized] Civilization civ;
        [NonSerialized] Universe u;
        [NonSerialized] Awareness aw;
        [NonSerialized] List<Settlement> bombardTargets;

        public T_Bombard() : base()
        {

        }

        public override string ToString()
        {
            return "Bombard";
        }

        /// <summary>
        /// Returns the group already bound for target only when that group can bombard; returns
        /// null when nothing is en route or when the en-route group cannot bombard.
        /// </summary>
        ShipList EnrouteShipsCanBombard(NavigationNode target)
        {
            ShipList ships;
            if (!fm.shipsByDestination.TryGetValue(target, out ships))
                return null;

            if (ships.CanBombard())
                return ships;
            return null;

        }

        /// <summary>
        /// Stars in or next to the empire get BombardPriority without OffensiveOnly, while farther
        /// stars use Bombard and also require OffensiveOnly. Returns false when the selection
        /// leaves no ships, and true once a move is ordered.
        /// </summary>
        bool SendMove(NavigationNode target, ShipList ships)
        {
            if (aw.empire.Contains(target.GetStar()) || aw.empireNeighbours.Contains(target.GetStar()))
            {
                ships = fm.GetSelectedShips(ships, MoveType.BombardPriority, SelectFlags.Bombard, false);
                if (ships == null)
                    return false;

                fm.Move(ships, target, MoveType.BombardPriority, MoveFlags.Report, SelectFlags.Bombard, EngageType.None);
            }
            else
            {
                ships = fm.GetSelectedShips(ships, MoveType.Bombard, SelectFlags.OffensiveOnly | SelectFlags.Bombard, false);
				if (ships == null)
                    return false;

                fm.Move(ships, target, MoveType.Bombard, MoveFlags.Report, SelectFlags.OffensiveOnly | SelectFlags.Bombard, EngageType.None);

            }
            return true;
        }

        void MoveToBombard()
        {
            foreach(Settlement s in bombardTargets)
            {
                // Settlements with no reachable bombard-capable group are skipped, so one failure
                // does not stop the others.
                ShipList ships = GetClosestBombardmentShipList(s.Placement);
                if (ships == null)
                {
                    continue;
                }

                SendMove(s.Placement, ships);
            }
        }

        /// <summary>
        /// A linear scan keeps the group with the smallest separation level that can also travel to
        /// the target. The comparison is strict, so ties keep the first group found. Example:
        /// groups 3 and 1 levels away give the 1-level group if its fleet can travel there. Returns
        /// null when no group qualifies.
        /// </summary>
        ShipList GetClosestBombardmentShipList(NavigationNode to)
        {
            int distance = int.MaxValue;
            ShipList closest = null;
            foreach(KeyValuePair<NavigationNode,ShipList> kvp in fm.shipsByNode)
            {
                if (!kvp.Value.IsValid())
                    continue;

                ShipList ships = kvp.Value;
                if (!ships.CanBombard())
                    continue;

                // Separation is measured from the player's civilization point of view, star to
                // star, not node to node.
                int d = planner.player.GetStarSeparationLevels(kvp.Key.GetStar(), to.GetStar(), planner.player.civilization);
                if (d < distance && ships.GetFleet().AI_CanTravelTo(to))
                {
                    distance = d;
                    closest = ships;
                }
            }
            return closest;
        }

        public override void Run()
        {
        }
    }
}
