/*
 * Records an order to move chosen ships of one fleet to a navigation node, stored as the fleet ID,
 * the target node ID and the ship IDs, and reports it as a telemetry event. The two constructors
 * differ only in taking ship objects or raw IDs, and both reject non-positive fleet or node IDs.
 * GetTelemetryClientEvent resolves these IDs back through the universe and uses CreateShipsMap to
 * summarise the ships by hull.
 */
using System.Collections.Generic;
using System;
using Backend.Galaxy;
using Backend.Core;
using static Telemetry;
using Backend.Civilizations;
using UnityEngine;

namespace Backend.Fleets
{
    [GameData]
    public class ActionFleetMoveShips : GameAction {
        /// <summary>
        /// ID of the destination node. The fleet's ID goes to the base action's target ID, which
        /// GetTelemetryClientEvent resolves as a Fleet.
        /// </summary>
        public int targetNodeID;
        public List<int> shipsToMove = new List<int>();
        public bool bAutoExplore;
        public bool bUseKnownData;

        public ActionFleetMoveShips() {
        }

        public ActionFleetMoveShips(Fleet fleet, NavigationNode destination, List<ShipInfo> selectedShips, bool bUseKnownData = false) : base(ActionType.MoveShips, fleet.ID) {
            this.targetNodeID = destination.ID;
            this.bUseKnownData = bUseKnownData;

			if (fleet.ID <= 0 || destination.ID <= 0) {
				throw new InvalidOperationException("target ids are not valid");
			}

            foreach (ShipInfo si in selectedShips) {
                this.shipsToMove.Add(si.ID);
            }
        }

        public ActionFleetMoveShips(Fleet fleet, NavigationNode destination, List<int> shipIDs, bool bUseKnownData = false) : base(ActionType.MoveShips, fleet.ID) {
			targetNodeID = destination.ID;
            this.bUseKnownData = bUseKnownData;

			if (fleet.ID <= 0 || destination.ID <= 0) {
				throw new InvalidOperationException("target ids are not valid");
			}

            shipsToMove.AddRange(shipIDs);
        }

        public override TelemetryEvent GetTelemetryClientEvent(Universe universe) {
            Fleet fleet = universe.GetObject(targetID) as Fleet;
            if (fleet == null) return null;

            // Only fleets owned by the local civilization produce an event. Fleets of any other
            // civilization, and sessions without a local player ID above zero, return null.
            if (universe.GetLocalPlayerID() <= 0 || fleet.owner.ID != universe.GetLocalCivID()) return null;

            TelemetryEvent e = Telemetry.CreateTelemetryEvent("MoveShips");
            if (e == null) return null;

            e.Add("game_id", Client.Get().GetGameID());
            string raceKey = fleet.owner.race.key;
            // Custom races are reported under their stereotype rather than their own key, and
            // is_custom_race keeps the distinction.
            if (fleet.owner.race.isCustom) {
                raceKey = fleet.owner.race.stereotype;
            }
            e.Add("player_race_key", raceKey);
            e.Add("is_custom_race", fleet.owner.race.isCustom);
            e.Add("is_artificial_intelligence", fleet.owner.IsAIControlled());
            e.Add("turn_number", universe.turn);

            // A fleet that is not orbiting anything is reported with the literal text "null" as
            // its starting node.
            string startingNode = "null";
            if (fleet.orbiting != null) {
                startingNode = fleet.orbiting.Name;
            }

            e.Add("starting_node", startingNode);

            e.Add("ships", CreateShipsMap(universe, this.shipsToMove));

            NavigationNode nnode = universe.GetObject(targetNodeID) as NavigationNode;
            e.Add("target_node", nnode.Name);
            e.Add("autoExploreOn", this.bAutoExplore);
            
            return e;
        }

        /// <summary>
        /// Counts the moved ships by hull key. For ship IDs 5, 6 and 7, where 5 and 6 use hull "a"
        /// and 7 uses hull "b", the result is {a: 2, b: 1}. Every ID must resolve to a Ship that
        /// has a blueprint and a hull.
        /// </summary>
        private Dictionary<string, int> CreateShipsMap(Universe universe, List<int> ships) {

            Dictionary<string, int> shipsMap = new Dictionary<string, int>();

            for (int i = 0; i < ships.Count; i++) {
                
                string key = (universe.GetObject(ships[i]) as Ship).blueprint.hull.key;
                if (shipsMap.ContainsKey(key)) {
                    shipsMap[key]++;
                }
                else {
                    shipsMap.Add(key, 1);
                }
            }

            return shipsMap;

        }
    }
}
