/*
 * Static helpers sit between the fleet, ship and galaxy-map types. They look up ships and fleet
 * owners, cycle through idle fleets, and derive the icon state and rank shown for a group of
 * ships. They also place newly built ships into a fleet orbiting a node, and walk the node graph
 * for reachable destinations, travel times and quick reachability. Most action checks (colonize,
 * combat, build, guard, block, blockade and others) run a chain of node and settlement tests and
 * end by scanning the blueprints for one property. The only state kept between calls is the
 * idle-fleet cursor and the name-to-rank table that the static constructor fills once.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Settlements;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace Backend.Fleets {
    public static class FleetHelper {
        /// <summary>
        /// State names returned by ExtractShipStateName_DEPRECATED. A single ship gives transit or
        /// guard. A larger group gives one of the fleet variants, depending on whether it mixes
        /// colonizing and attacking ships and whether any ship carries the Guard flag.
        /// </summary>
        public const string SHIP_STATE_TRANSIT = "transit";
        public const string SHIP_STATE_GUARD = "guard";
        public const string SHIP_STATE_FLEET = "fleet";
        public const string SHIP_STATE_CONVOY_FLEET = "convoy_fleet";
        public const string SHIP_STATE_GUARD_FLEET = "guard_fleet";
        public const string SHIP_STATE_CONVOY_GUARD_FLEET = "convoy_guard_fleet";

        /// <summary>
        /// Round-robin cursor for GetNextIdleFleet. It is one static value shared by every
        /// civilization and caller, and it is reset to 0 whenever it runs past the end of the
        /// current idle list.
        /// </summary>
        public static int nextIdleID;

        /// <summary>
        /// Category chosen by ExtractShipStateIcon. Single or Convoy comes from the ship count, and
        /// Guard, Military or Civilian comes from the first test that matches, in that order.
        /// </summary>
        public enum ShipIconState {
            SingleCivilian,
            SingleMilitary,
            SingleGuard,
            ConvoyCivilian,
            ConvoyMilitary,
            ConvoyGuard
        }

        /// <summary>
        /// Member names must match hull flagType strings exactly, because the static constructor
        /// builds the lookup from ToString(). The order also matters, since ExtractShipRank works
        /// with and returns the numeric index. Count is only the loop bound and never enters the
        /// lookup.
        /// </summary>
        public enum ShipIconRank {
            none,
            colony,
            frigate,
            cruiser,
            battleship,
            doomstar,
            destroyer,
            marines,
            scout,
            settler,
            titan,
            worker,
            Count,
        }

        /// <summary>
        /// Maps each ShipIconRank name to its value. It is filled once by the static constructor
        /// and only read afterward, so a flagType not spelled exactly like a member is simply not
        /// found.
        /// </summary>
        private static Dictionary<string, ShipIconRank> stringToShipIconRank;

        static FleetHelper() {
            stringToShipIconRank = new Dictionary<string, ShipIconRank>();
            // Indices run from 0 to Count minus 1, so each real member is added exactly once and
            // the sentinel is left out.
            for (int i = 0; i < (int)ShipIconRank.Count; i++) {
                stringToShipIconRank.Add(((ShipIconRank)i).ToString(), (ShipIconRank)i);
            }
        }

        /// <summary>
        /// Linear search that returns the first ship with a matching ID. A missing ID logs a
        /// warning and returns null, so callers must handle null.
        /// </summary>
        public static ShipInfo GetShipByID(List<ShipInfo> ships, int id) {
            foreach (ShipInfo ship in ships) {
                if (ship.ID == id) {
                    return ship;
                }
            }

            Debug.LogWarning("FleetHelper.GetShipByID() the id is not in the list!! (id: " + id + ")");
            return null;
        }

        /// <summary>
        /// Hands out the civilization's idle fleets one per call. Example: with 3 idle fleets and
        /// nextIdleID at 3, the cursor resets to 0, fleet 0 is returned and the cursor becomes 1.
        /// The idle list is rebuilt on each call, so fleets turning busy or idle shift which fleet
        /// an index points to. With no idle fleets it returns null and leaves the cursor as it was.
        /// </summary>
        public static Fleet GetNextIdleFleet(Civilization beloningTo) {
            List<Fleet> idleFleets = GetIdleFleets(beloningTo);
            if (idleFleets.Count == 0) {
                return null;
            }

            if (nextIdleID >= idleFleets.Count) {
                nextIdleID = 0;
            }

            return idleFleets[nextIdleID++];
        }

        /// <summary>
        /// A fleet is listed only if it is not deleted, not in transit, not working, and
        /// CheckStatusAll on FleetStatus.MaskNextIdleFleet is false. The list follows the order of
        /// belongingTo.fleets.
        /// </summary>
        public static List<Fleet> GetIdleFleets(Civilization belongingTo) {
            List<Fleet> r = new List<Fleet>();
            foreach (Fleet fleet in belongingTo.fleets) {
                if (!fleet.IsDeleted() && !fleet.CheckStatusAll(FleetStatus.MaskNextIdleFleet) && !fleet.InTransit() && !fleet.IsWorking()) {
                    r.Add(fleet);
                }
            }

            return r;
        }

        /// <summary>
        /// True only if every ship is in the fleet. It stops at the first missing ship, and an
        /// empty list returns true.
        /// </summary>
        public static bool ValidateShipsInFleet(Fleet fleet, List<ShipInfo> ships) {
            foreach (ShipInfo ship in ships) {
                if (!fleet.ContainsShip(ship.ID)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same check as the ShipInfo overload, but working on raw ship IDs.
        /// </summary>
        public static bool ValidateShipsInFleet(Fleet fleet, List<int> ships) {
            foreach (int ship in ships) {
                if (!fleet.ContainsShip(ship)) {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Returns the owner of the first non-null fleet without checking that the others share it.
        /// A null list, an empty list, or one holding only nulls gives null.
        /// </summary>
        public static Civilization GetFleetsOwner(List<Fleet> fleets) {
            if (fleets == null) {
                return null;
            }

            Civilization r = null;
            foreach (Fleet fleet in fleets) {
                if (fleet != null) {
                    r = fleet.owner;
                    break;
                }
            }

            return r;
        }

        /// <summary>
        /// Same rule as GetFleetsOwner: the owner of the first non-null ship, or null when there is
        /// none.
        /// </summary>
        public static Civilization GetShipListOwner(List<Ship> ships) {
            if (ships == null) {
                return null;
            }

            Civilization r = null;
            foreach (Ship ship in ships) {
                if (ship != null) {
                    r = ship.owner;
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// True for a null or empty list. Otherwise it turns false at the first fleet whose owner
        /// differs from myCiv, comparing owners by ID rather than by reference.
        /// </summary>
        public static bool areFleetsMine(List<Fleet> fleets, Civilization myCiv) {
            bool r = true;
            if (fleets == null) {
                return r;
            }

            foreach (Fleet fleet in fleets) {
                if (fleet.owner.ID != myCiv.ID) {
                    r = false;
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// With one ship, the result is guard if that ship has the Guard flag, else transit. With
        /// more ships, the convoy variants need at least one blueprint that can colonize and at
        /// least one that can attack, and each variant has a guard form used when any ship has
        /// Guard. An empty list falls through to transit.
        /// </summary>
        public static string ExtractShipStateName_DEPRECATED(List<ShipInfo> ships) {
            if (ships.Count == 1) {
                if (HasAnyStatusFlag(ships, FleetStatus.Guard)) {
                    return SHIP_STATE_GUARD;
                } else {
                    return SHIP_STATE_TRANSIT;
                }
            } else if (ships.Count > 1) {
                bool hasColony = false;
                bool hasMilitary = false;

                foreach (ShipBlueprint s in EnumerateBlueprints(ships)) {
                    hasColony |= s.CanColonize();
                    hasMilitary |= s.CanAttack();
                }

                if (hasMilitary && hasColony) {
                    if (HasAnyStatusFlag(ships, FleetStatus.Guard)) {
                        return SHIP_STATE_CONVOY_GUARD_FLEET;
                    } else {
                        return SHIP_STATE_CONVOY_FLEET;
                    }
                } else {
                    if (HasAnyStatusFlag(ships, FleetStatus.Guard)) {
                        return SHIP_STATE_GUARD_FLEET;
                    } else {
                        return SHIP_STATE_FLEET;
                    }
                }
            }

            return SHIP_STATE_TRANSIT;
        }

        /// <summary>
        /// Both counts use the same order of tests: Guard on any ship wins, then any MILITARY
        /// blueprint, else civilian. Example: two ships, one of them military and neither guarding,
        /// give ConvoyMilitary. An empty list yields SingleCivilian.
        /// </summary>
        public static ShipIconState ExtractShipStateIcon(List<ShipInfo> ships) {
            if (ships.Count == 1) {
                if (HasAnyStatusFlag(ships, FleetStatus.Guard)) {
                    return ShipIconState.SingleGuard;
                } else if (HasAnyWithProperty(ships, ShipBlueprint.Property.MILITARY)) {
                    return ShipIconState.SingleMilitary;
                } else {
                    return ShipIconState.SingleCivilian;
                }

            }
            else if (ships.Count > 1) {
                if (HasAnyStatusFlag(ships, FleetStatus.Guard)) {
                    return ShipIconState.ConvoyGuard;
                } else if (HasAnyWithProperty(ships, ShipBlueprint.Property.MILITARY)) {
                    return ShipIconState.ConvoyMilitary;
                } else {
                    return ShipIconState.ConvoyCivilian;
                }
            }

            return ShipIconState.SingleCivilian;
        }

        /// <summary>
        /// Returns the member name of the rank, such as "cruiser", which is spelled like the hull
        /// flagType strings.
        /// </summary>
        public static string ExtractShipTypes_DEPRECATED(List<ShipInfo> ships) {
            return ExtractShipRank(ships).ToString();
        }


        /// <summary>
        /// Works with enum indices. bestRank starts at -1, and a ship counts when its hull
        /// flagPriority is greater than the current bestRank and its flagType names a ShipIconRank;
        /// bestRank then becomes that member's index, not the flagPriority. Example: a hull with
        /// flagPriority 2 and flagType "cruiser" sets bestRank to 3. With no match, or an empty
        /// list, the value is clamped to 0, which is none.
        /// </summary>
        public static ShipIconRank ExtractShipRank(List<ShipInfo> ships) {
            int bestRank = -1;
            foreach (ShipInfo si in ships) {
                ShipBlueprint bp = si.Blueprint;
                ShipIconRank rank;
                if (bp.hull.flagPriority > bestRank && stringToShipIconRank.TryGetValue(bp.hull.flagType, out rank)) {
                    bestRank = (int)rank;
                }
            }
            if (bestRank < 0) {
                bestRank = 0;
            }
            return (ShipIconRank)bestRank;
        }

        // This method and its helpers should be used unless a much more efficient method is required
        public static Ship AddShipToOrbitingFleet(Civilization civ, NavigationNode toOrbit, ShipBlueprint shipBlueprint, Citizen passenger = null) {
            // Builds one ship and adds it to the civilization's first mergeable fleet orbiting the
            // node (see GetOrbitingFleet). If no such fleet exists, a new Fleet holding only this
            // ship is constructed at the node. The passenger is set before the ship joins any
            // fleet.
            Ship ship = new Ship(civ, shipBlueprint, civ.universe);
            if (ship == null) {
                return null;
            }
            if (passenger != null) {
                ship.Passenger = passenger;
            }

            Fleet orbiting = GetOrbitingFleet(civ, toOrbit);
            if (orbiting != null) {
                orbiting.AddSingleShip(ship);
            } else {
                List<Ship> newFleetShips = new List<Ship>();
                newFleetShips.Add(ship);
                orbiting = new Fleet(civ, toOrbit, newFleetShips);
            }
            
            return ship;
        }

        /// <summary>
        /// Batch version of AddShipToOrbitingFleet. Each template key is resolved to the
        /// civilization's blueprint, and templates without one are skipped silently. An empty
        /// template list returns before any fleet is touched. A mergeable orbiting fleet receives
        /// all the new ships, even when that list is empty; otherwise a new fleet is created only
        /// if at least one ship was built.
        /// </summary>
        public static void AddShipsToOrbitingFleet(Civilization civ, NavigationNode toOrbit, List<ShipBlueprintTemplate> templates) {
            if (templates.Count == 0) {
                return;
            }

            List<Ship> newShips = new List<Ship>();
            foreach (ShipBlueprintTemplate template in templates) {
                ShipBlueprint blueprint = civ.GetShipBlueprintByTemplateKey(template.key);
                if (blueprint != null) {
                    Ship newShip = new Ship(civ, blueprint, civ.universe);
                    // A ship whose blueprint came out null is logged here but is still added to
                    // the list.
                    if (newShip.blueprint == null) {
                        Debug.Log("Failed to find ship blueprint template " + template + "!");
                    }

                    newShips.Add(newShip);
                }
            }

            Fleet orbiting = GetOrbitingFleet(civ, toOrbit);
            if (orbiting != null) {
                orbiting.AddMultipleShips(newShips, null);
            } else if (newShips.Count > 0) {
                orbiting = new Fleet(civ, toOrbit, newShips);
            }
        }

        /// <summary>
        /// Returns the first of this civilization's fleets orbiting the node that is neither
        /// deleted nor departing and has AutoMergeValidStatus None. Fleets with any such status are
        /// passed over, so new ships are not merged into them. Returns null when no fleet
        /// qualifies.
        /// </summary>
        private static Fleet GetOrbitingFleet(Civilization civ, NavigationNode toOrbit) {
            List<Fleet> orbitingFleets = toOrbit.GetOrbitingFleets(civ, false, null);
            foreach (Fleet fleet in orbitingFleets) {

                if (fleet.IsDeleted() || fleet.IsDeparting()) {
                    continue;
                }

                if (fleet.AutoMergeValidStatus != FleetStatus.None) {
                    continue;
                }

                return fleet;
            }

            return null;
        }

        /// <summary>
        /// Decides whether a node is kept in the destination and ETA results. In both searches it
        /// only removes entries and never stops a walk from passing through a node.
        /// </summary>
        public delegate bool FilterPossibleDestination(NavigationNode node);

        /// <summary>
        /// Collects every node the fleet can move into by a depth-first walk from its last orbited
        /// node. The start node itself is not listed, because it only seeds the visited set. If the
        /// start is blocked by another civilization that lacks open borders with the owner, the
        /// parent given to the first CanMoveAcross checks changes: it becomes the fleet's
        /// NextDestination when not orbiting, or its lastNode otherwise.
        /// </summary>
        public static List<NavigationNode> GetAllPossibleDestinations(Fleet fleet, FilterPossibleDestination filter = null) {
            List<NavigationNode> r = new List<NavigationNode>();

            NavigationNode nextStop = fleet.GetLastOrbiting();
            if (nextStop.Blocker != null && nextStop.Blocker != fleet.owner && !nextStop.Blocker.HasOpenBordersWith(fleet.owner)) {
                if (fleet.orbiting == null) {
                    nextStop = fleet.NextDestination;
                } else {
                    nextStop = fleet.lastNode;
                }
            }

            GetAllPossibleDestinations(fleet, nextStop, fleet.GetLastOrbiting(), filter, new HashSet<NavigationNode>(), ref r);

            return r;
        }
        
        /// <summary>
        /// The shared visited set lets each node be entered once, so the first path to reach a
        /// child decides whether it is listed. A movable child is listed when the filter accepts
        /// it. The walk continues past the child only if the owner has discovered it and the
        /// current node is not an Anomaly, so undiscovered nodes can be end points but are never
        /// expanded.
        /// </summary>
        private static void GetAllPossibleDestinations(Fleet fleet, NavigationNode parent, NavigationNode node, FilterPossibleDestination filter, HashSet<NavigationNode> visitedCells, ref List<NavigationNode> r) {
            visitedCells.Add(node);
            for (int i = 0; i < node.connections.Count; ++i) {
                NavigationNode child = node.connections[i];
                if (!visitedCells.Contains(child) && node.CanMoveAcross(parent, child, fleet.owner, false)) {
                    if (filter == null || filter(child)) {
                        r.Add(child);
                    }
                    if (child.WasDiscovered(fleet.owner) && !(node is Anomaly)) {
                        GetAllPossibleDestinations(fleet, node, child, filter, visitedCells, ref r);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cheapest travel time from fromNode to every node it can reach, with fromNode
        /// itself at 0. A travelSpeed of zero or below returns an empty map. The walk runs without
        /// a filter so that rejected nodes can still be routed through; rejected keys, fromNode
        /// included, are removed only at the end.
        /// </summary>
        public static Dictionary<NavigationNode, float> GetETAToAll(Civilization civ, float travelSpeed, NavigationNode fromNode, FilterPossibleDestination filter = null) {
            Dictionary<NavigationNode, float> r = new Dictionary<NavigationNode, float>();
            if (travelSpeed <= 0f) {
                return r;
            }
            GetETAToAll(civ, travelSpeed, fromNode, fromNode, null, ref r);
            if (filter != null) {
                // ToList copies the rejected keys first, because removing entries while
                // enumerating the dictionary's Keys would throw.
                foreach (NavigationNode rejected in r.Keys.Where(n => !filter(n)).ToList()) {
                    r.Remove(rejected);
                }
            }
            return r;
        }

        /// <summary>
        /// Each call adds the jump time from parent to node, then goes on only if this path beats
        /// the cost already stored for the node. Example: a node stored at 5 and reached again at 4
        /// is updated to 4 and its neighbours are walked again with the lower cost; reaching it at
        /// 6 stops there. Walks may step back to a parent, so the stored cost is what ends them.
        /// </summary>
        private static void GetETAToAll(Civilization civ, float travelSpeed, NavigationNode parent, NavigationNode node, FilterPossibleDestination filter, ref Dictionary<NavigationNode, float> r, float cost = 0) {
            float nodeSavedCost;
            bool nodeExists = r.TryGetValue(node, out nodeSavedCost);

            if (parent != node) {
                // The first call passes the start node as its own parent, so CalcJumpETA is
                // skipped and the start costs 0.
                cost += Fleet.CalcJumpETA(civ, parent, node, travelSpeed);
            }

            // If the node exists but the 'cost' is greater than the 'nodeSavedCost' then stop following this path.
            // This avoids an infinite loop that can occur as the recursion can potentially loop forever without this check as recursing into the parent is allowed.
            // Without this check there is also the potential to wait for very long periods of time as every nook and corner in the galaxy might be
            // calculated for many many times with this function.
            if (nodeExists && cost >= nodeSavedCost) {
                return;
            }

            // Filtering is part of the node "Processing" that takes place in this function. Thus the check comes first.
            if (filter == null || filter(node)) {
                // Stored costs only go down. A new node gets its cost, and an existing entry is
                // overwritten only by a smaller value.
                if (!nodeExists ) {
                    r.Add(node, cost);
                } else if (cost < nodeSavedCost) {
                    r[node] = cost;
                }
            }

            // Paths are not followed through planets.
            if (node is Planet && node != parent) {
                // A walk that starts on a planet still leaves it, because there the node is its
                // own parent. Any other planet is a dead end, but it has already received its cost
                // above.
                return;
            }

            // If we haven't discovered this node or this node is an anomaly then stop following this path.
            if (!node.WasDiscovered(civ) || node is Anomaly) {
                // Undiscovered nodes and anomalies keep the cost recorded above; only their
                // neighbours are not explored from here.
                return;
            }
            
            for (int i = 0; i < node.connections.Count; ++i) {
                NavigationNode child = node.connections[i];
                GetETAToAll(civ, travelSpeed, node, child, filter, ref r, cost);
            }
        }

        /// <summary>
        /// Quick yes-or-no reachability test. Fleets that can omnitravel always pass; others run a
        /// depth-first search from the last orbited node that stops at the first path found. Unlike
        /// GetAllPossibleDestinations, each step passes the current node as its own parent to
        /// CanMoveAcross and only enters discovered nodes. An undiscovered destination therefore
        /// succeeds only when it is the start node.
        /// </summary>
        public static bool FastCanTravelTo(Fleet fleet, NavigationNode destination) {
            if (fleet.CanOmnitravel()) {
                return true;
            }
            return FastCanTravelTo(fleet, fleet.GetLastOrbiting(), destination, new HashSet<NavigationNode>());
        }
        
        private static bool FastCanTravelTo(Fleet fleet, NavigationNode node, NavigationNode destination, HashSet<NavigationNode> visitedCells) {
            if (node == destination) {
                return true;
            }
            visitedCells.Add(node);
            for (int i = 0; i < node.connections.Count; ++i) {
                NavigationNode child = node.connections[i];
                if (!visitedCells.Contains(child) && node.CanMoveAcross(node, child, fleet.owner, false) && child.WasDiscovered(fleet.owner) && !(node is Anomaly) && FastCanTravelTo(fleet, child, destination, visitedCells)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Logs an error if the fleet still holds ships, but deletes it anyway. Delete runs first,
        /// then the universe's fleet cleanup, then the cleanup of the orbited node when there is
        /// one.
        /// </summary>
        private static void FinalFleetDeleteAndCleanup(Fleet fleetToDelete) {
            if (fleetToDelete.Ships.Count > 0) {
                Debug.LogWarning("#ERROR# You are destroying a fleet that still contains valid ships!");
            }

            fleetToDelete.Delete();
            fleetToDelete.universe.CleanupFleets();

            if (fleetToDelete.orbiting != null) {
                fleetToDelete.orbiting.Cleanup();
            }
        }
        
        /// <summary>
        /// Looks up each split's blueprintID in the universe. An ID that does not resolve to a
        /// ShipBlueprint adds a null entry, so the result keeps one slot per split. A null universe
        /// or list gives an empty list.
        /// </summary>
        public static List<ShipBlueprint> ExtractBlueprints(Universe u, List<Split> splitData) {
            var r = new List<ShipBlueprint>();
            if (splitData == null || u == null) {
                return r;
            }
            foreach (Split s in splitData) {
                r.Add(u.GetObject(s.blueprintID) as ShipBlueprint);
            }
            return r;
        }

        /// <summary>
        /// One blueprint per ship, in ship order and with duplicates kept. A null list gives an
        /// empty list.
        /// </summary>
        public static List<ShipBlueprint> ExtractBlueprints(List<ShipInfo> ships) {
            List<ShipBlueprint> r = new List<ShipBlueprint>();

            if (ships == null) {
                return r;
            }

            foreach (ShipInfo s in ships) {
                r.Add(s.Blueprint);
            }

            return r;
        }

        /// <summary>
        /// Lazy form of ExtractBlueprints: nothing is read until the caller enumerates, and a null
        /// list yields nothing.
        /// </summary>
        public static IEnumerable<ShipBlueprint> EnumerateBlueprints(List<ShipInfo> ships) {
            if (ships == null) {
                yield break;
            }

            foreach (ShipInfo s in ships) {
                yield return s.Blueprint;
            }
        }

        public static List<ShipBlueprint> ReorderByPriority(List<ShipBlueprint> blueprints, bool returnDistinctElements = false) {
            /*
             * Currently by priority refers to the flag priority. IE. a flag extracted from (say) an civilCruiser will share the civilCruiser's priority.
             * In theory multiple ships could share the same flag priority.
             */
            IEnumerable<ShipBlueprint> enumerableBlueprints;

            // Distinct relies on ShipBlueprint's default equality and keeps the first occurrence
            // of each blueprint.
            if (returnDistinctElements) {
                enumerableBlueprints = blueprints.Distinct<ShipBlueprint>();
            } else {
                enumerableBlueprints = blueprints;
            }

            // OrderBy sorts by ascending flagPriority and keeps input order among equal
            // priorities, so the lowest priority value comes first.
            return new List<ShipBlueprint>(enumerableBlueprints.OrderBy(bp => bp.hull.flagPriority));
        }

        /// <summary>
        /// Appends a new ShipInfo for each ship to the caller's list. The ref parameter is never
        /// reassigned, so the list passed in is the one that grows.
        /// </summary>
        public static void AddShipsToShipInfoList(ref List<ShipInfo> shipInfoList, List<Ship> ships) {
            foreach (Ship s in ships) {
                shipInfoList.Add(new ShipInfo(s));
            }
        }

        /// <summary>
        /// Maps blueprint ID to the number of ships built from it. Example: ships with blueprint
        /// IDs 7, 7 and 9 give {7: 2, 9: 1}.
        /// </summary>
        public static Dictionary<int, int> ShipsCountByBlueprintType(List<Ship> ships) {
            Dictionary<int, int> r = new Dictionary<int, int>();

            foreach (Ship s in ships) {
                if (!r.ContainsKey(s.blueprint.ID)) {
                    r.Add(s.blueprint.ID, 1);
                } else {
                    r[s.blueprint.ID] = r[s.blueprint.ID] + 1;
                }
            }

            return r;
        }

        /// <summary>
        /// Ships are matched by blueprint ID, not by reference.
        /// </summary>
        public static int GetShipsCountByBlueprint(ShipBlueprint blueprint, List<Ship> ships) {
            int r = 0;

            foreach (Ship s in ships) {
                if (s.blueprint.ID == blueprint.ID) {
                    r++;
                }
            }

            return r;
        }
        
        /// <summary>
        /// True when at least one ship has at least one of the requested bits.
        /// </summary>
        public static bool HasAnyStatusFlag(List<ShipInfo> ships, FleetStatus statusToCheck) {
            return (CollectStatusFlagsAny(ships) & statusToCheck) != 0;
        }

        /// <summary>
        /// Uses the AND of all ships' flags, so it is true when at least one requested bit is set
        /// on every ship. Because CollectStatusFlagsAll returns every bit for an empty list, an
        /// empty list is true for any nonzero request.
        /// </summary>
        public static bool HasAllStatusFlag(List<ShipInfo> ships, FleetStatus statusToCheck) {
            return (CollectStatusFlagsAll(ships) & statusToCheck) != 0;
        }

        /// <summary>
        /// Bitwise OR of every ship's status; None for an empty list.
        /// </summary>
        public static FleetStatus CollectStatusFlagsAny(List<ShipInfo> ships) {
            FleetStatus r = FleetStatus.None;

            foreach (ShipInfo s in ships) {
                r |= s.Status;
            }

            return r;
        }

        /// <summary>
        /// Starts with every bit set (int.MaxValue) and ANDs in each ship's status, leaving only
        /// the flags all ships share. Example: Guard|AutoExplore combined with Guard gives Guard.
        /// An empty list returns every bit set.
        /// </summary>
        public static FleetStatus CollectStatusFlagsAll(List<ShipInfo> ships) {
            FleetStatus r = (FleetStatus)int.MaxValue;

            foreach (ShipInfo s in ships) {
                r &= s.Status;
            }

            return r;
        }

        /// <summary>
        /// Applies the status to each ship in turn, reading the enumerable once.
        /// </summary>
        public static void AssignStatus(IEnumerable<Ship> ships, FleetStatus newStatusToAssign) {
            foreach (var ship in ships) {
                ship.AssignStatus(newStatusToAssign);
            }
        }

        /// <summary>
        /// Clears the status from each ship in turn, reading the enumerable once.
        /// </summary>
        public static void ClearStatus(IEnumerable<Ship> ships, FleetStatus statusToClear) {
            foreach (var ship in ships) {
                ship.ClearStatus(statusToClear);
            }
        }

        /// <summary>
        /// True when any bit in statusToCheck is set, not only when all of them are.
        /// </summary>
        public static bool CheckStatus(FleetStatus status, FleetStatus statusToCheck) {
            return (status & statusToCheck) != 0;
        }

        /// <summary>
        /// True when at least one ship could auto-explore but does not yet have the AutoExplore
        /// status, so the action would change something.
        /// </summary>
        public static bool HasActionAutoExplore(List<ShipInfo> ships) {
            foreach (ShipInfo s in ships) {
                if (s.Blueprint.CanAutoExplore() && !s.CheckStatus(FleetStatus.AutoExplore)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Colonizing needs a Planet that civ can colonize, not blocked by another civilization
        /// (compared by ID), and at least one blueprint with COLONIZE.
        /// </summary>
        public static bool HasActionColonizeAtNode(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            if (!(node is Planet)) {
                return false;
            }

            if (!(node as Planet).IsColonizable(civ)) {
                return false;
            }

            if (node.Blocker != null && node.Blocker.ID != civ.ID) {
                return false;
            }

            return HasAnyWithProperty(shipTypes, ShipBlueprint.Property.COLONIZE);
        }

        /// <summary>
        /// Offers combat only when the node's Root is a Star. It then tries bombard, invade, attack
        /// orbital defenses, attack local fleets and destroy planet, in that order, stopping at the
        /// first that passes. Bombard counts only while shipStatusAll lacks AlreadyBombed, and
        /// invade only while it lacks AlreadyInvaded.
        /// </summary>
        public static bool HasActionEngageCombatAtNode(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes, FleetStatus shipStatusAll) {
            if (node == null || !(node.Root is Star)) {
                return false;
            }

            bool OnlyBomb = !FleetHelper.CheckStatus(shipStatusAll, FleetStatus.AlreadyBombed);
            bool OnlyInvade = !FleetHelper.CheckStatus(shipStatusAll, FleetStatus.AlreadyInvaded);

            if (HasActionBombardSettlementAtNode(civ, node, shipTypes) && OnlyBomb) {
                return true;
            }

            if (HasActionInvadeSettlementAtNode(civ, node, shipTypes) && OnlyInvade) {
                return true;
            }

            if (HasActionAttackOrbitalDefensesAtNode(civ, node, shipTypes)) {
                return true;
            }

            if (HasActionAttackAtNode(civ, node, shipTypes)) {
                return true;
            }

            if (HasActionDestroyPlanet(civ, node, shipTypes)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs a settlement at the node that IsVulnerable to civ, plus a BOMBARD blueprint.
        /// </summary>
        public static bool HasActionBombardSettlementAtNode(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            Settlement settlement = node.GetSettlement();
            if (settlement == null) {
                return false;
            }

            if (!settlement.IsVulnerable(civ)) {
                return false;
            }

            return HasAnyWithProperty(shipTypes, ShipBlueprint.Property.BOMBARD);
        }

        /// <summary>
        /// Invasion is limited to a vulnerable Colony owned by a major civilization, with an INVADE
        /// blueprint present.
        /// </summary>
        public static bool HasActionInvadeSettlementAtNode(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            Settlement settlement = node.GetSettlement();
            if (settlement == null) {
                return false;
            }

            if (!(settlement is Colony)) {
                return false;
            }

            if (!settlement.IsVulnerable(civ)) {
                return false;
            }
            if (!settlement.Owner.IsMajorCivilization()) {
                return false;
            }

            return HasAnyWithProperty(shipTypes, ShipBlueprint.Property.INVADE);
        }

        /// <summary>
        /// Needs a settlement that civ does not own (compared by ID) and that has orbital defenses,
        /// plus an ATTACK blueprint.
        /// </summary>
        public static bool HasActionAttackOrbitalDefensesAtNode(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            Settlement settlement = node.GetSettlement();
            if (settlement == null) {
                return false;
            }

            if (settlement.Owner.ID == civ.ID) {
                return false;
            }

            if (!settlement.HasOrbitalDefenses()) {
                return false;
            }
            
            return HasAnyWithProperty(shipTypes, ShipBlueprint.Property.ATTACK);
        }


        /// <summary>
        /// Needs a non-empty result from GetLocalFleets(civ) before looking for an ATTACK
        /// blueprint.
        /// </summary>
        public static bool HasActionAttackAtNode(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            if (node.GetLocalFleets(civ).Count == 0) {
                return false;
            }

            return HasAnyWithProperty(shipTypes, ShipBlueprint.Property.ATTACK);
        }

        /// <summary>
        /// Stops at the first match; an empty list returns false.
        /// </summary>
        public static bool HasAnyWithProperty(List<ShipInfo> ships, ShipBlueprint.Property property) {
            foreach (ShipInfo s in ships) {
                if (s.Blueprint.HasProperty(property)) {
                    return true;
                }
            }

            return false;
        }

        public static bool HasAnyWithProperty(List<ShipBlueprint> shipTypes, ShipBlueprint.Property property) {
            foreach (ShipBlueprint s in shipTypes) {
                if (s.HasProperty(property)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the matching blueprints in input order.
        /// </summary>
        public static List<ShipBlueprint> CollectWithProperty(List<ShipBlueprint> shipTypes, ShipBlueprint.Property property) {
            List<ShipBlueprint> r = new List<ShipBlueprint>();

            foreach (ShipBlueprint s in shipTypes) {
                if (s.HasProperty(property)) {
                    r.Add(s);
                }
            }

            return r;
        }

        /// <summary>
        /// Keeps the ships whose blueprint has the property, in input order.
        /// </summary>
        public static List<ShipInfo> CollectWithProperty(List<ShipInfo> shipTypes, ShipBlueprint.Property property) {
            List<ShipInfo> r = new List<ShipInfo>();

            foreach (ShipInfo s in shipTypes) {
                if (s.Blueprint.HasProperty(property)) {
                    r.Add(s);
                }
            }

            return r;
        }

        /// <summary>
        /// With mustHave false it collects the ships that lack the status, so the two settings
        /// split the list between them. What counts as having a multi-bit status is decided by
        /// ShipInfo.CheckStatus.
        /// </summary>
        public static List<ShipInfo> CollectWithStatus(List<ShipInfo> ships, FleetStatus statusToCheck, bool mustHave = true) {
            List<ShipInfo> r = new List<ShipInfo>();

            foreach (ShipInfo s in ships) {
                if (s.CheckStatus(statusToCheck) == mustHave) {
                    r.Add(s);
                }
            }

            return r;
        }

        /// <summary>
        /// Unloading population needs the node's settlement to be a Colony owned by civ (compared
        /// by ID), plus a POPULATE blueprint.
        /// </summary>
        public static bool HasActionUnshipPopulationAtNode(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            if (node == null) {
                return false;
            }

            Settlement settlement = node.GetSettlement();
            if (settlement == null) {
                return false;
            }

            if (!(settlement is Colony)) {
                return false;
            }

            if ((settlement as Colony).Owner.ID != civ.ID) {
                return false;
            }

            return HasAnyWithProperty(shipTypes, ShipBlueprint.Property.POPULATE);
        }

        /// <summary>
        /// Building is offered only on a CelestialBody that is unsettled or settled by civ. The
        /// planet or warpgate rules below must then leave something for a worker ship to do, and a
        /// BUILD blueprint is checked last.
        /// </summary>
        public static bool HasActionBuildAtNode(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            if (!(node is CelestialBody)) {
                return false;
            }

            CelestialBody cb = node as CelestialBody;

            if (cb.Settlement != null && cb.Settlement.Owner.ID != civ.ID) {
                return false;
            }

            // Null when the body has no settlement or its settlement is not a NodeDevelopment; in
            // that case the development checks below are skipped.
            NodeDevelopment settlement = cb.Settlement as NodeDevelopment;

            if (cb is Planet) {
                PlanetBiomeType type = ((Planet)cb).Biome;

                // Number of construct structures that can be used on this planet
                int ctCount = civ.knownStructures.Where(s => s.requiresWorker && s.IsCompatible(cb, civ)).Count();

                // Number of worker projects that can be used on this planet
                int cpCount = civ.knownProjects.Where(p => p.requiresWorker && p.IsCompatible(cb)).Count();

                // With a development present, a biome without multipleStructures needs a structure
                // already in progress, and no worker ship may already be on it. There must also be
                // more compatible structures than buildable ones already standing, or at least one
                // project. Example: ctCount 2 with 2 buildable structures standing and cpCount 0
                // is refused.
                if (settlement != null) {
                    if (!type.multipleStructures && settlement.structureInProgress == null) {
                        return false;
                    }

                    if (settlement.HasSomeWorkerShipWorkingOnIt() || (ctCount <= cb.Settlement.structures.Where(s => !s.nonBuildable).Count() && cpCount <= 0)) {
                        return false;
                    }
                }

                // A planet settled by a Colony is refused whatever the counts above say.
                if ((cb.Settlement != null) && (cb.Settlement is Colony)) {
                    return false;
                }

                // A settlement with at least one buildable structure standing also needs at least
                // one compatible project.
                if (cb.Settlement != null) {
                    if (cb.Settlement.structures.Where(s => !s.nonBuildable).Count() > 0 && cpCount < 1) {
                        return false;
                    }
                }
            } else if (cb is Warpgate) {
                // A warpgate is refused when blocked by another civilization or when a worker ship
                // is already on its development. Otherwise it needs an empty slot, or a standing
                // structure that a known warp-gate worker structure upgrades, and civ must know at
                // least one warp-gate worker structure.
                if (cb.Blocker != null && cb.Blocker != civ) {
                    return false;
                }

                if (settlement != null) {
                    if (settlement.HasSomeWorkerShipWorkingOnIt()) {
                        return false;
                    }

                    bool hasColonyStructures = (civ.knownStructures.Where(s => s.requiresWorker && s.requiresWarpGate).Count() > 0);
                    bool hasEmptySlot = (cb.Settlement.structures.Where(s => !s.nonBuildable).Count() == 0);
                    if (hasEmptySlot || cb.Settlement.structures.Any(s => !s.nonBuildable && civ.knownStructures.Any(u => u.requiresWorker && u.requiresWarpGate && u.upgrades == s))) {
                        if (!hasColonyStructures) {
                            // We can upgrade this gate or build on empty place,
                            // but we have no structures to build.
                            return false;
                        }
                        // There is something we can do on this place => we are not dismissing this build action.
                    } else {
                        // On this place there is nothing we can put here, nor any structure we can upgrade from what is here.
                        return false;
                    }
                }
            } else {
                return false; // Neither a planet nor a warpgate, so nothing can be built here.
            }

            return HasAnyWithProperty(shipTypes, ShipBlueprint.Property.BUILD);
        }

        /// <summary>
        /// With a null civilization, false is returned only when Reporter.LogWarning returns true.
        /// Otherwise the checks go on, and since civilization is not used further, any non-null
        /// node that is not an Anomaly returns true.
        /// </summary>
        public static bool HasActionGuard(Civilization civilization, NavigationNode navigationNode) {
            if(civilization == null) {
                if(Reporter.LogWarning("InvalidParameter. civilization is null.")) {
                    return false;
                }
            }

            if (navigationNode == null) {
                return false;
            }

            if(navigationNode is Anomaly) {
                // Anomalies cannot be guarded
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blocking needs a node that CanBeBlocked and is not blocked by another civilization; a
        /// node civ already blocks passes. The node's settlement owner must not have a
        /// non-aggression deal with civ. A null civ returns false only when Reporter.LogWarning
        /// returns true.
        /// </summary>
        public static bool HasActionBlockAtNode(Civilization civ, NavigationNode node) {
            if (civ == null && Reporter.LogWarning("InvalidParameter. civ is null.")) {
                return false;
            }

            if (node == null) {
                return false;
            }

            if (!node.CanBeBlocked()) {
                return false;
            }

            if (node.Blocker != null && node.Blocker != civ) {
                return false;
            }

            if (node.GetSettlement() != null && civ.HasNonAgressionDealWith(node.GetSettlement().Owner)) { // can't block allies
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// The node must be a Planet with a Colony not owned by pirates, by civ, or by an
        /// independent civilization that civ protects. A colony civ already blockades returns true
        /// before the non-aggression check, so an existing blockade stays available. A new blockade
        /// needs no non-aggression deal with the owner, no current blockader and no military
        /// presence of the owner at the node.
        /// </summary>
        public static bool HasActionBlockadeAtNode(Civilization civ, NavigationNode node) {
            if (civ == null && Reporter.LogWarning("InvalidParameter. civ is null.")) {
                return false;
            }

            Planet targetPlanet = node as Planet;
            if (targetPlanet == null) {
                return false;
            }
            if (targetPlanet.Colony == null) {
                return false;
            }

            if (targetPlanet.Colony.Owner is PirateCivilization) {
                return false;
            }

            if (targetPlanet.Colony.Owner == civ) {
                return false;
            }
            if (targetPlanet.Colony.Owner is IndependentCivilization 
                && (targetPlanet.Colony.Owner as IndependentCivilization).GetProtector() == civ) {
                return false;
            }

            if (targetPlanet.Colony.blockader != null && targetPlanet.Colony.blockader == civ) {
                return true;
            }
            
            // Allies cannot start a blockade.
            if (node.GetSettlement() != null && civ.HasNonAgressionDealWith(node.GetSettlement().Owner)) { // can't block allies
                return false;
            }

            if (targetPlanet.Colony.blockader == null && !node.HasMilitaryPresence(targetPlanet.Colony.Owner)) {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// The node must be a Star, and the star's own IsBlackHole test decides.
        /// </summary>
        public static bool HasActionTravelThroughBlackHole(NavigationNode node) {
            return node is Star && (node as Star).IsBlackHole();
        }

        /// <summary>
        /// The node must be a Star, and the star's own IsAntaranPortal test decides.
        /// </summary>
        public static bool HasActionTravelThroughAntaranPortal(NavigationNode node) {
            return node is Star && (node as Star).IsAntaranPortal();
        }

        /// <summary>
        /// Destroying a planet needs a Planet suitable for a colony, settled by another
        /// civilization (compared by ID), plus a DESTROY_PLANET blueprint.
        /// </summary>
        public static bool HasActionDestroyPlanet(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            if (!(node is Planet)) {
                return false;
            }

            Planet nodePlanet = node as Planet;
            
            if (!nodePlanet.IsSuitableForColony()) {
                return false;
            }

            if (nodePlanet.Settlement == null || nodePlanet.Settlement.Owner.ID == civ.ID) {
                return false;
            }

            return HasAnyWithProperty(shipTypes, ShipBlueprint.Property.DESTROY_PLANET);
        }

        /// <summary>
        /// Applies the same planet and owner tests as HasActionDestroyPlanet. It then refuses
        /// owners whose perk_mind_control racial perk is true or who have the mind-control-defense
        /// general leader bonus, and finally needs any blueprint that CanMindControl. The perk
        /// value is cast to bool, so it must come back as a boxed bool.
        /// </summary>
        public static bool HasActionMindControl(Civilization civ, NavigationNode node, List<ShipBlueprint> shipTypes) {
            if (!(node is Planet)) {
                return false;
            }

            Planet nodePlanet = node as Planet;
            
            if (!nodePlanet.IsSuitableForColony()) {
                return false;
            }

            if (nodePlanet.Settlement == null || nodePlanet.Settlement.Owner.ID == civ.ID) {
                return false;
            }

            if ((bool)nodePlanet.Settlement.Owner.GetRacialPerkValue("perk_mind_control")) {
                return false;
            }

            if (nodePlanet.Settlement.Owner.HasGeneralLeaderBonus(LeaderBonus.TYPE_MIND_CONTROL_DEFENSE)) {
                return false;
            }

            return shipTypes.Any(ship => ship.CanMindControl());
        }

        /// <summary>
        /// Returns the ship IDs in list order.
        /// </summary>
        public static List<int> ConvertShipInfoToShipsIDs(List<ShipInfo> ships) {
            List<int> r = new List<int>();
            foreach (ShipInfo s in ships) {
                r.Add(s.ID);
            }

            return r;
        }

        /// <summary>
        /// Returns the highest bonus among the ships' leaders, skipping ships without a leader. The
        /// running maximum starts at defaultValue, so the result is never below it. Example:
        /// default 0 with leaders giving 0.1 and 0.25 yields 0.25.
        /// </summary>
        public static float GetLeaderBonus(List<ShipInfo> ships, string bonusKey, float defaultValue = 0f) {
            float value = defaultValue;
            foreach (ShipInfo shipInfo in ships) {
                Leader leader = shipInfo.Leader;
                if (leader != null) {
                    value = Math.Max(value, leader.GetApplicableBonusValue(bonusKey, defaultValue));
                }
            }

            return value;
        }

        /// <summary>
        /// Takes the same maximum over every ship in every fleet, using each ship's assigned
        /// leader. Unlike GetAssignedLeaders, deleted ships and leaders are not filtered out here.
        /// </summary>
        public static float GetLeaderBonus(List<Fleet> fleets, string bonusKey, float defaultValue = 0f) {
            float value = defaultValue;
            foreach (Fleet fleet in fleets) {
                foreach (Ship ship in fleet.Ships) {
                    Leader leader = ship.GetAssignedLeader();
                    if (leader != null) {
                        value = Math.Max(value, leader.GetApplicableBonusValue(bonusKey, defaultValue));
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Skips deleted ships and missing or deleted leaders. A leader assigned to several ships
        /// appears once per ship.
        /// </summary>
        public static List<Leader> GetAssignedLeaders(Fleet fleet) {
            List<Leader> r = new List<Leader>();

            foreach (Ship s in fleet.Ships) {
                if (s.IsDeleted()) {
                    continue;
                }

                Leader l = s.GetAssignedLeader();
                if (l != null && !l.IsDeleted()) {
                    r.Add(l);
                }
            }

            return r;
        }
    }
}
