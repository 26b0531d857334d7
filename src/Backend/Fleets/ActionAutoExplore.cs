/*
 * Records a request to switch auto-exploration on or off for a fleet, optionally limited to chosen
 * ships, and builds a telemetry event describing it for the local player. The constructor checks
 * the chosen ships against the fleet through FleetHelper and keeps only their IDs, so the action
 * holds plain data. GetTelemetryClientEvent later resolves the fleet again from targetID in the
 * given Universe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;

namespace Backend.Fleets
{
    [GameData]
    public class ActionAutoExplore : GameAction
    {        
        public bool enable = true;
        /// <summary>
        /// IDs of the ships the order applies to; its Count is reported as the scouts value in
        /// telemetry.
        /// </summary>
        public List< int > shipIds = new List< int >();

        public ActionAutoExplore()
        {}
        
        /// <summary>
        /// Throws when ValidateShipsInFleet rejects the list, before any IDs are stored.
        /// </summary>
        public ActionAutoExplore( Fleet fleet, bool enable = true, List<ShipInfo> ships = null  ) : base( ActionType.AutoExplore, fleet.ID )
        {
            if (this.shipIds != null)
            {
                if ( !FleetHelper.ValidateShipsInFleet( fleet, ships) )
                {
                    throw new System.Exception("Trying to setup autoexplore to a ship that doesn't belong to the fleet.");
                }

                this.shipIds = FleetHelper.ConvertShipInfoToShipsIDs(ships);
            }
            this.enable = enable;            
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent( Universe universe )
        {
            Fleet fleetInvolved = (universe.GetObject( this.targetID ) as Fleet); //fleetID

            // Only the local player's own fleets produce telemetry: a local player ID of zero or
            // less, or a fleet owned by another civilization, gives null.
            if ( universe.GetLocalPlayerID() <= 0 || fleetInvolved.owner.ID != universe.GetLocalCivID() )
            {
                return null;
            }  

            Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent( "AutoExplore" );
            if ( telemetryEvent == null )
            {
                return null;
            }

            Civilization civ = fleetInvolved.owner;

            telemetryEvent.Add("game_id", Client.Get().GetGameID());
            string playerKey = civ.race.key;

            // Custom races report their stereotype instead of their own key.
            if ( civ.race.isCustom)
            {
                playerKey = civ.race.stereotype;
            }

            telemetryEvent.Add( "player_race_key", playerKey);
            telemetryEvent.Add( "is_custom_race", civ.race.isCustom );
            telemetryEvent.Add( "is_artificial_intelligence", civ.IsAIControlled() );
            telemetryEvent.Add( "turn_number", universe.turn );

            // A fleet that is not orbiting any node is reported with the literal text null as its
            // starting node.
            String nodeName = "null";

            if ( fleetInvolved.orbiting != null )
            {
                nodeName = fleetInvolved.orbiting.Name;
            }

            telemetryEvent.Add( "starting_node", nodeName);
            telemetryEvent.Add( "scouts", this.shipIds.Count );

            return telemetryEvent;
        }
    }    
}
