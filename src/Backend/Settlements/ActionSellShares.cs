/*
 * Records an order for a civilization to sell shares, with the civilization's ID as the action
 * target, and can describe the sale as an analytics event. The constructor throws if the
 * civilization's ID is zero or negative. The event is built only when a local player exists and
 * the action belongs to the local civilization. It carries the share amount, and custom races
 * report their stereotype instead of their key.
 */
using System;
using Backend.Civilizations;
using Backend.Core;

namespace Backend.Settlements
{
	[GameData]
	public class ActionSellShares : GameAction
	{
		public int amount;

		public ActionSellShares()
		{
		}

		public ActionSellShares(Civilization civ, int amount)
			: base(ActionType.Invest, civ.ID)
		{
			// The base constructor has already stored this ID by the time the check throws.
			if (civ.ID <= 0)
			{
				throw new InvalidOperationException("target civilization ID is not valid");
			}
			this.amount = amount;
		}

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
		{
			// Returns null when there is no local player or when another civilization issued the
			// order.
			if (0 < universe.GetLocalPlayerID() && targetID == universe.GetLocalCivID())
			{
				Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("SellShares");
				if (telemetryEvent != null)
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
					telemetryEvent.Add("shares", amount);
					return telemetryEvent;
				}
			}
			return null;
		}
	}
}
