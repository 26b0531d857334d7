/*
 * A game action asking to scrap a quantity of ships of one blueprint from a fleet, storing the
 * fleet ID, blueprint ID and quantity as given. The telemetry method sends a "ScrapShips" event
 * with race, AI control, turn, blueprint name and quantity, but only for the local civilization
 * when a positive local player ID exists.
 */
using System;
using Backend.Core;
using Backend.Fleets;

namespace Backend.Civilizations
{
	[GameData]
	public class ActionScrapShip : GameAction
	{
		public int fleetID;

		public int bpID;

		public int quantity;

		public ActionScrapShip() { }

		/// <summary>
		/// No range check is made on quantity or the IDs; they are kept exactly as passed.
		/// </summary>
		public ActionScrapShip(Civilization civ, int fleetID, int bpID, int quantity) : base(ActionType.ScrapShip, civ.ID)
		{
			bool civIsNull = civ == null;
			if (civIsNull)
			{
				throw new NullReferenceException("The civilization argument cannot be null");
			}
			this.fleetID = fleetID;
			this.bpID = bpID;
			this.quantity = quantity;
		}

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
		{
			bool skipReport = universe.GetLocalPlayerID() <= 0 || targetID != universe.GetLocalCivID();
			Telemetry.TelemetryEvent result;
			if (skipReport)
			{
				result = null;
			}
			else
			{
				Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("ScrapShips");
				bool eventMissing = telemetryEvent == null;
				if (eventMissing)
				{
					result = null;
				}
				else
				{
					Civilization civilizationByID = universe.GetCivilizationByID(targetID);
					telemetryEvent.Add("game_id", Client.Get().GetGameID());
					string value = civilizationByID.race.key;
					if (civilizationByID.race.isCustom)
					{
						value = civilizationByID.race.stereotype;
					}
					telemetryEvent.Add("player_race_key", value);
					telemetryEvent.Add("is_custom_race", civilizationByID.race.isCustom);
					telemetryEvent.Add("is_artificial_intelligence", civilizationByID.IsAIControlled());
					telemetryEvent.Add("turn_number", universe.turn);
					// The blueprint name is looked up from bpID at event time. fleetID does not
					// appear in the event.
					ShipBlueprint shipBlueprint = universe.GetObject(bpID) as ShipBlueprint;
					telemetryEvent.Add("ship_blueprint", shipBlueprint.GetName());
					telemetryEvent.Add("quantity", this.quantity);
					result = telemetryEvent;
				}
			}
			return result;
		}
	}
}
