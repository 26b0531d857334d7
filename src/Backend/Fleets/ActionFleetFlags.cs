/*
 * Carries an order to set a FleetStatus on a fleet or on some of its ships, and reports that order
 * as telemetry. The constructor keeps the ship list only when it is a subset, so an empty
 * shipsToChange stands for the whole fleet. GetTelemetryClientEvent relies on that rule to choose
 * between counting hulls across the fleet (CreateFleetMap) or across the listed ships looked up in
 * the Universe (CreateShipsMap). Both helpers return a hull-key to count map, which becomes the
 * fleet value of the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;

namespace Backend.Fleets
{
    [GameData]
    public class ActionFleetFlags : GameAction
    {
        public int fleetID = -1;
        public FleetStatus statusToSet;
        /// <summary>
        /// Empty means every ship in the fleet; otherwise it holds the IDs of the selected ships.
        /// </summary>
        public List< int > shipsToChange = new List< int >();

        
        public ActionFleetFlags()
        {

        }

        public ActionFleetFlags( Fleet fleet, FleetStatus statusToSet, List<ShipInfo> selectedShips ) : base( ActionType.FleetFlags, fleet.ID)
        {
            this.fleetID = fleet.ID;
            this.statusToSet = statusToSet;
            // Only the counts are compared: with 3 ships in the fleet and 2 selected, the two IDs
            // are stored, while selecting all 3 leaves the list empty.
            if ( selectedShips.Count != fleet.Ships.Count ) //if all the ships are in the fleet, then dont bother
            {
                shipsToChange = FleetHelper.ConvertShipInfoToShipsIDs(selectedShips);
            }
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            Fleet fleetInvolved = (universe.GetObject(this.targetID) as Fleet); //fleetID

            // Events are built only for fleets owned by the local civilization while the local
            // player ID is positive; otherwise the result is null.
            if (universe.GetLocalPlayerID() <= 0 || fleetInvolved.owner.ID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("FleetFlag");
            if (telemetryEvent == null)
            {
                return null;
            }

            telemetryEvent.Add("game_id", Client.Get().GetGameID());
            string playerKey = fleetInvolved.owner.race.key;

            if (fleetInvolved.owner.race.isCustom)
            {
                playerKey = fleetInvolved.owner.race.stereotype;
            }

            telemetryEvent.Add("player_race_key", playerKey);
            telemetryEvent.Add("is_custom_race", fleetInvolved.owner.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", fleetInvolved.owner.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);

            // Fleets that are not orbiting anything report none as the node name.
            if (fleetInvolved.orbiting != null)
            {
                telemetryEvent.Add("node_name", fleetInvolved.orbiting.Name);
            }
            else
            {
                telemetryEvent.Add("node_name", "none");
            }

            if (shipsToChange.Count == 0)
            {
                telemetryEvent.Add("fleet", this.CreateFleetMap(universe, fleetInvolved));
            }
            else
            {
                telemetryEvent.Add("fleet", this.CreateShipsMap(universe, shipsToChange));
            }

            // The status is sent as its enum name text.
            telemetryEvent.Add("statusToSet", this.statusToSet.ToString());

            return telemetryEvent;
        }

        /// <summary>
        /// Counts ships per hull key; hulls A, A, B give {A: 2, B: 1}, and an empty fleet gives an
        /// empty map.
        /// </summary>
        Dictionary<string, int> CreateFleetMap( Universe universe, Fleet fleetInvolved)
        {
            Dictionary<string, int> map = new Dictionary<string, int>();
            for (int i = 0; i < fleetInvolved.Ships.Count; i++)
            {
                Ship currentShip = fleetInvolved.Ships[i];
                string key = currentShip.blueprint.hull.key;
                if (map.ContainsKey(key))
                {
                    map[key]++;
                }
                else
                {
                    map.Add(key, 1);
                }
            }

            return map;
        }

        /// <summary>
        /// Same counting as CreateFleetMap, but each ID is resolved through universe.GetObject and
        /// cast to Ship.
        /// </summary>
        Dictionary<string, int> CreateShipsMap(Universe universe, List<int> ships)
        {
            Dictionary<string, int> map = new Dictionary<string, int>();
            for (int i = 0; i < ships.Count; i++)
            {
                Ship currentShip = universe.GetObject( ships[i] ) as Ship;
                string key = currentShip.blueprint.hull.key;
                if (map.ContainsKey(key))
                {
                    map[key]++;
                }
                else
                {
                    map.Add(key, 1);
                }
            }

            return map;
        }
    }
}
