/*
 * A collection of ships used by AI code. Add filters out null ships, deleted ships and duplicates,
 * and CleanUpAndSort drops deleted ships and orders the rest by ascending ID. The selectors,
 * SplitByFleet and Trim each return a new ShipList built with single-ship Add, so those results
 * keep the source order and are not re-sorted, except for Trim. Fleet and orbit queries use the
 * fleet of the first valid ship in list order. Trim takes ships from weakest to strongest,
 * preferring ships at a given node, until their summed firepower exceeds the required value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.AI;

namespace AI
{
    //=================================================================================

    [GameData]
    public class ShipList
    {
        /// <summary>
        /// Public and mutable, so code that changes this list directly skips the null, deleted and
        /// duplicate checks that Add applies.
        /// </summary>
        public List<Ship> ships = new List<Ship>();

        public ShipList()
        {

        }

        public ShipList(Ship singleShip)
        {
            // Goes through Add, so a null or deleted ship leaves the list empty; a single item
            // needs no sort.
            this.Add(singleShip);
        }

        public ShipList(List<Ship> ships)
        {
            // Uses the batch Add, so the result is filtered and also sorted by ID.
            this.Add(ships);
        }

        public ShipList(ShipList cloneSource)
        {
            // Copies the source's references into a new list, so later changes to either list do
            // not affect the other; CleanUpAndSort then drops ships deleted since the source was
            // filled.
            this.ships = new List<Ship>(cloneSource.ships);
            this.CleanUpAndSort();
        }

        public void ClearAIShipState(AIShip.State state)
        {
            foreach (Ship s in this.ships)
            {
                // Dereferences aiship on every ship, so each ship in the list must have one.
                s.aiship.ClearState(state);
            }
        }

        public void Add(List<Ship> shipsToAdd)
        {
            foreach (Ship s in shipsToAdd)
            {
                this.Add(s);
            }
            // Sorts once after the whole batch rather than after every single add.
            this.CleanUpAndSort();
        }

        public void Add(Ship singleShip)
        {
            // Contains is a linear scan, so adding n ships one by one costs about n squared
            // comparisons.
            if (singleShip != null && !singleShip.IsDeleted() && !this.ships.Contains(singleShip))
            {
                this.ships.Add(singleShip);
            }
        }

        public void CleanUpAndSort()
        { 
            // OrderBy builds a new list, so anyone holding the old ships reference keeps the
            // unsorted list and will not see later changes.
            this.ships.RemoveAll(ship => ship.IsDeleted());
            this.ships = this.ships.OrderBy(m => m.ID).ToList();
        }

        public Fleet GetFleet()
        {
            // Only the first valid ship decides the fleet; ships in other fleets are ignored.
            // Returns null when no ship is valid.
            foreach (Ship ship in this.ships)
            {
                if (ship.IsValid())
                {
                    return ship.GetFleet();
                }
            }
            return null;
        }

        public List<ShipList> SplitByFleet()
        {
            if (this.ships.Count <= 1)
            {
                // With zero or one ship this returns this same instance rather than a copy, so
                // changes to the result also change this list. An empty list yields one empty
                // group, and a lone deleted ship is not filtered out.
                return new List<ShipList>() { this };
            }

            // Groups by fleet ID. For example, ships A and C in fleet 5 and ship B in fleet 7 give
            // two lists, {A, C} and {B}. The order of the groups follows dictionary enumeration.
            Dictionary<int, ShipList> fleetDict = new Dictionary<int, ShipList>();
            foreach (Ship ship in this.ships)
            {
                if (ship.IsDeleted()) continue;
                // Assumes every non-deleted ship has a fleet, because f.ID is read without a null
                // check.
                Fleet f = ship.GetFleet();

                ShipList localList = null;
                if (!fleetDict.TryGetValue(f.ID, out localList))
                {
                    localList = new ShipList();
                    fleetDict[f.ID] = localList;
                }
                localList.Add(ship);
            }

            return fleetDict.Values.ToList();
        }

        public NavigationNode GetOrbiting()
        {
            Fleet fleet = this.GetFleet();
            if (fleet == null)
            {
                return null;
            }
            return fleet.orbiting;
        }

        public bool IsValid()
        {
            // True only when the first valid ship returns a non-null fleet.
            return this.GetFleet() != null;
        }

        public List<int> GetShipIDs()
        {
            List<int> ids = new List<int>();
            foreach (Ship ship in this.ships)
            {
                ids.Add(ship.ID);
            }
            return ids;
        }

        public override string ToString()
        {
            // Produces text such as " 3 Ships (2 X, 1 Y)", where X and Y are blueprint names; note
            // the leading space.
            string shipsTxt = " " + ships.Count + " Ships";
            if (this.ships.Count == 0)
            {
                return shipsTxt;
            }

            // Counts are keyed by blueprint object, so two distinct blueprints that share a name
            // appear as separate entries.
            Dictionary<ShipBlueprint, int> dict = new Dictionary<ShipBlueprint, int>();
            foreach (Ship ship in this.ships)
            {
                if (!dict.ContainsKey(ship.blueprint)) { dict.Add(ship.blueprint, 1); }
                else { dict[ship.blueprint]++; }
            }

            shipsTxt += " (";
            bool first = true;
            foreach (KeyValuePair<ShipBlueprint, int> entry in dict)
            {
                if (!first)
                {
                    shipsTxt += ", ";
                }
                shipsTxt += entry.Value + " " + entry.Key.GetName();
                first = false;
            }
            shipsTxt += ")";
            return shipsTxt;
        }

        public string ToStringMini()
        {
            string shipsTxt = "";
            if (this.ships.Count == 0)
            {
                return shipsTxt;
            }

            HashSet<string> blueprintNames = new HashSet<string>();
            foreach (Ship ship in this.ships)
            {
                // Requires blueprint names of at least two characters. Because the set dedupes the
                // prefixes, blueprints that share their first two letters collapse into one entry.
                string shortName = ship.blueprint.GetName().Substring(0, 2);
                blueprintNames.Add(shortName);
            }

            bool first = true;
            foreach (string name in blueprintNames)
            {
                if (!first)
                {
                    shipsTxt += " ";
                }
                shipsTxt += name;
                first = false;
            }

            // Firepower is appended, cast down to an int, only when it is positive, giving output
            // such as "Ab Cd (42)".
            float fp = this.GetFP();
            if (fp > 0)
            {
                shipsTxt += " (" + (int)this.GetFP() + ")";
            }

            return shipsTxt;
        }

        /// <summary>
        /// Each ship is tested against the enabled flags in the order engage, bombard, invade, and
        /// is added at most once if it matches any of them. With all flags false the result is
        /// empty.
        /// </summary>
        public ShipList SelectByType(bool engage = false, bool bombard = false, bool invade = false)
        {
            ShipList selection = new ShipList();
            foreach (Ship s in this.ships)
            {
                if (engage && s.blueprint.CanAttack())
                {
                    selection.Add(s);
                }
                else if (bombard && s.blueprint.CanBombard(ColonyAttackType.NuclearBomb))
                {
                    selection.Add(s);
                }
                else if (invade && s.blueprint.CanInvade())
                {
                    selection.Add(s);
                }
                else
                {
                }
            }
            return selection;
        }

        /// <summary>
        /// Tests the NuclearBomb attack type only, whereas CanBombard below accepts AnyBomb.
        /// </summary>
        public ShipList SelectForBombard()
        {
            ShipList selection = new ShipList();
            foreach (Ship s in this.ships)
            {
                if (s.blueprint.CanBombard(ColonyAttackType.NuclearBomb))
                {
                    selection.Add(s);
                }
            }
            return selection;
        }

        public ShipList SelectMilitary()
        {
            ShipList selection = new ShipList();
            foreach (Ship s in this.ships)
            {
                if (s.blueprint.CanAttack())
                {
                    selection.Add(s);
                }
            }
            return selection;
        }

        public ShipList SelectForInvade()
        {
            ShipList selection = new ShipList();
            foreach (Ship s in this.ships)
            {
                // Skips ships that already carry the AlreadyInvaded status. GetInvasionShipsCount
                // does not check this status, so it can return more than GetReadyToInvadeShips.
                if (!s.CheckStatus(FleetStatus.AlreadyInvaded) && s.blueprint.CanInvade())
                {
                    selection.Add(s);
                }
            }
            return selection;
        }

        public int GetInvasionShipsCount()
        {
            int count = 0;
            foreach(Ship s in this.ships)
            {
                if (s.blueprint.CanInvade())
                {
                    count++;
                }
            }
            return count;
        }
        

        public int GetBombardingShipsCount()
        {
            int count = 0;
            foreach (Ship s in this.ships)
            {
                if (s.blueprint.CanBombard(ColonyAttackType.NuclearBomb))
                {
                    count++;
                }
            }
            return count;
        }

        public int GetReadyToInvadeShips()
        {
            ShipList rdyToInvade = this.SelectForInvade();
            return rdyToInvade.ships.Count;
        }

        public void RemoveShips(List<Ship> shipsToRemove)
        {
            foreach (Ship shipToRemove in shipsToRemove)
            {
                // Removes the first matching entry for each ship; ships not in the list are
                // ignored. Removal keeps the existing order, so no re-sort is needed.
                this.ships.Remove(shipToRemove);
            }
        }

        /// <summary>
        /// Ships at preferShipAtNode come first; within each group, ships are ordered by ascending
        /// front firepower. Ships are then taken until the running sum strictly exceeds requiredFP.
        /// For example, with firepowers 2, 3 and 5 and a requirement of 4, the sum reaches 2 and
        /// then 5, and two ships are chosen. If the sum never exceeds the requirement, every ship
        /// is returned.
        /// </summary>
        public ShipList Trim(float requiredFP, NavigationNode preferShipAtNode = null)
        {
            // SORT DATA [WEAKEST FIRST]
            List<Ship> fleetCopy = new List<Ship>(this.ships);
            // The comparison recomputes firepower and fleet lookups on every call. List.Sort is
            // not stable, so ships that compare equal may come out in any order.
            fleetCopy.Sort(delegate (Ship a, Ship b)
            {
                if (preferShipAtNode != null)
                {
                    // Needs a non-null fleet for each ship; a ship that is not orbiting anything
                    // counts as not at the preferred node.
                    int aShipPointFound = a.GetFleet().orbiting == null ? 0 : ((a.GetFleet().orbiting == preferShipAtNode) ? 1 : 0);
                    int bShipPointFound = b.GetFleet().orbiting == null ? 0 : ((b.GetFleet().orbiting == preferShipAtNode) ? 1 : 0);
                    if (aShipPointFound > bShipPointFound) { return -1; }
                    if (aShipPointFound < bShipPointFound) { return 1; }
                }

                float aFP_Front = FleetCombatHelper.GetShipMilitaryFirepower(a, true);
                float bFP_Front = FleetCombatHelper.GetShipMilitaryFirepower(b, true);
                if (aFP_Front < bFP_Front) { return -1; }
                if (aFP_Front > bFP_Front) { return 1; }
                return 0;
            });

            // SELECT THE NEEDED SHIPS
            float fpSum = 0;
            List<Ship> chosenShips = new List<Ship>();
            foreach (Ship ship in fleetCopy)
            {
                fpSum += FleetCombatHelper.GetShipMilitaryFirepower(ship, true);
                chosenShips.Add(ship);
                // The ship that pushes the sum past the requirement is included. A non-empty list
                // therefore always yields at least one ship.
                if (fpSum > requiredFP) { break; }
            }
            // The list constructor re-sorts the result by ID, so the weakest-first order is not
            // kept.
            return new ShipList(chosenShips);
        }

        public float GetFP()
        {
            return FleetCombatHelper.GetShipMilitaryFirepower(this.ships, true, false);
        }

        public bool CanBombard()
        {
            foreach (Ship ship in this.ships)
            {
                // Unlike the count methods, this also requires each ship to be valid, and it
                // accepts any bomb type.
                if (ship.IsValid() && ship.blueprint.CanBombard(ColonyAttackType.AnyBomb))
                {
                    return true;
                }
            }
            return false;
        }
    }

    //=================================================================================

    [GameData]
    public class TravelPair
    {
        /// <summary>
        /// Bundles a group of ships with the node they travel to and a distance value.
        /// </summary>
        public ShipList ships;
        public NavigationNode target;
        public int distance;

        public TravelPair(ShipList ships, NavigationNode target, int distance)
        {
            this.ships = ships;
            this.target = target;
            this.distance = distance;
        }
    }

    //=================================================================================

    internal class FleetDist
    {
        /// <summary>
        /// Pairs a fleet with an integer distance.
        /// </summary>
        public Fleet f;
        public int dist;

        public FleetDist(Fleet f, int dist)
        {
            this.f = f;
            this.dist = dist;
        }
    }

    //=================================================================================
}
