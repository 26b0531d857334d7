/*
 * Describes an order for a fleet to destroy the planet it is orbiting, and reports that order as
 * telemetry. The constructor checks that the fleet orbits a Planet for which IsSuitableForColony
 * is true and that both IDs are positive, throwing InvalidOperationException otherwise. It then
 * keeps the planet ID and the fleet ID. GetTelemetryClientEvent resolves the fleet from fleetID
 * and the planet from targetID, which the base constructor receives as the orbited planet's ID.
 */
using System;
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;

namespace Backend.Fleets
{
    [GameData]
    public class DestroyPlanet : GameAction
    {
        public int targetPlanetID;
        public int fleetID;

        public DestroyPlanet()
        {

        }

        /// <summary>
        /// The checks run in order and the first failing one throws, so nothing is stored for a
        /// rejected fleet.
        /// </summary>
        public DestroyPlanet( Fleet fleet ) : base( ActionType.FleetDestroyPlanet, fleet.orbiting.ID )
        {
            if ( fleet == null )
            {
                throw new InvalidOperationException("The fleet ref is not valid");
            }

            if ( fleet.orbiting == null || !(fleet.orbiting is Planet))
            {
                throw new InvalidOperationException("The Planet ref is not valid");
            }

            Planet ocupiedPlanet = fleet.orbiting as Planet;

            if ( !ocupiedPlanet.IsSuitableForColony() )
            {
                throw new InvalidOperationException("The type of planet is not valid for this action");
            }

            if ( fleet.orbiting.ID <= 0 )
            {
                throw new InvalidOperationException("The fleet id is not valid");
            }

            if ( fleet.ID <= 0 )
            {
                throw new InvalidOperationException("The ColonyShip id is not valid");
            }
        
            // Both IDs are stored only after every check has passed.
            this.targetPlanetID = fleet.orbiting.ID;
            this.fleetID = fleet.ID;
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            // The fleet is looked up by fleetID because targetID names the planet.
            Fleet fleetInvolved = (universe.GetObject(this.fleetID) as Fleet); //fleetID

            // Only fleets owned by the local civilization, with a positive local player ID,
            // produce an event; otherwise null.
            if (universe.GetLocalPlayerID() <= 0 || fleetInvolved.owner.ID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("DestroyPlanet");
            if (telemetryEvent == null)
            {
                return null;
            }

            Civilization civ = fleetInvolved.owner;
            telemetryEvent.Add("game_id", Client.Get().GetGameID());
            string playerKey = civ.race.key;

            if (civ.race.isCustom)
            {
                playerKey = civ.race.stereotype;
            }

            telemetryEvent.Add("player_race_key", playerKey);
            telemetryEvent.Add("is_custom_race", civ.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", civ.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);

            // The planet is read as a NavigationNode and only its Name is reported.
            NavigationNode planet = (universe.GetObject(this.targetID) as NavigationNode);

            telemetryEvent.Add("planet", planet.Name);
            telemetryEvent.Add("fleet", this.CreateFleetMap( universe, fleetInvolved ));

            return telemetryEvent;
        }

        /// <summary>
        /// Counts the fleet's ships per hull key; three ships with hulls A, B, B give {A: 1, B: 2}.
        /// </summary>
        Dictionary<string, int> CreateFleetMap(Universe universe, Fleet fleetInvolved)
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
    }
}
