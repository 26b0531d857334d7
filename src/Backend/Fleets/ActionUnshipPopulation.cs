/*
 * Records a request to unload population from a freighter in a fleet into a colony, storing the
 * three IDs, and reports it as telemetry when the fleet belongs to the local civilization.
 */
using System;
using Backend.Fleets;
using Backend.Settlements;

namespace Backend.Fleets
{
	[GameData]
	public class ActionUnshipPopulation : Core.GameAction
    {
		public int destColonyID;
		public int fleetID;
		public int freighterID;

		public ActionUnshipPopulation()
        {
            
        }

        /// <summary>
        /// The colony, the fleet and the freighter must each be non-null with a positive ID; the
        /// colony ID also becomes the action's target.
        /// </summary>
        public ActionUnshipPopulation(Colony destinyColony, Fleet fleet, Ship freighter) : base(Core.ActionType.UnshipPopulation, destinyColony.ID)
        {
            if (destinyColony == null || destinyColony.ID <= 0)
            {
				throw new InvalidOperationException("The destiny colony is not valid");
            }
            if(fleet == null || fleet.ID <=0)
            {
				throw new InvalidOperationException("The fleet is not valid");
            }
            if(freighter == null || freighter.ID <= 0)
            {
				throw new InvalidOperationException("The freighter is not valid");
            }

            this.destColonyID = destinyColony.ID;
			this.fleetID = fleet.ID;
			this.freighterID = freighter.ID;
        }

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe) {
			Fleet fleet = universe.GetObject(this.fleetID) as Fleet;
			// Ownership is checked against the local civilization ID, not the action's sender, so
			// the fleet has to be resolved before the check.
			if (universe.GetLocalPlayerID() <= 0 || fleet.owner.ID != universe.GetLocalCivID()) {
				return null;
			}
			Telemetry.TelemetryEvent evt = Telemetry.CreateTelemetryEvent("UnshipPopulation");
			if (evt == null) {
				return null;
			}

			evt.Add("game_id", Core.Client.Get().GetGameID());
			string key = fleet.owner.race.key;
			if (fleet.owner.race.isCustom) {
				key = fleet.owner.race.stereotype;
			}
			evt.Add("player_race_key", key);
			evt.Add("is_custom_race", fleet.owner.race.isCustom);
			evt.Add("is_artificial_intelligence", fleet.owner.IsAIControlled());
			evt.Add("turn_number", universe.turn);
			// The node is the object the fleet is orbiting at the moment the event is built.
			evt.Add("node", fleet.orbiting.Name);

			return evt;
		}
	}
}
