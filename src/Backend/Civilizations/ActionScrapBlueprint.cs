/*
 * A game action asking a civilization to scrap one of its known ship blueprints, identified by ID.
 * The constructor rejects an ID that is absent from the civilization's knownBlueprints. The
 * telemetry method emits a "ScrapBlueprint" event only for the local civilization when the local
 * player ID is positive. The event carries race, AI control, turn and the blueprint's name.
 */
using System;
using Backend.Core;
using Backend.Fleets;

namespace Backend.Civilizations
{
	[GameData]
	public class ActionScrapBlueprint : GameAction
	{
		public int blueprintID;

		public ActionScrapBlueprint()
		{
		}

		public ActionScrapBlueprint(Civilization civ, int blueprintID)
			: base(ActionType.ScrapBlueprint, civ.ID)
		{
			bool isCivNull = civ == null;
			if (isCivNull)
			{
				throw new NullReferenceException("The civilization argument cannot be null");
			}
			// The ID is matched against the civilization's known blueprints, and an unknown ID
			// throws before anything is stored.
			bool isBlueprintUnknown = !civ.knownBlueprints.Exists((ShipBlueprint b) => b.ID == blueprintID);
			if (isBlueprintUnknown)
			{
				throw new NullReferenceException("The civilization does not know the blueprint trying to scrap");
			}
			this.blueprintID = blueprintID;
		}

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
		{
			// Events are skipped (null) when the local player ID is not positive or the action
			// targets another civilization.
			bool isNotLocalCiv = universe.GetLocalPlayerID() <= 0 || targetID != universe.GetLocalCivID();
			Telemetry.TelemetryEvent result;
			if (isNotLocalCiv)
			{
				result = null;
			}
			else
			{
				Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("ScrapBlueprint");
				bool isEventMissing = telemetryEvent == null;
				if (isEventMissing)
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
					// The blueprint is resolved from the universe by ID when the event is built,
					// so the name reported is its name at that moment.
					ShipBlueprint shipBlueprint = universe.GetObject(blueprintID) as ShipBlueprint;
					telemetryEvent.Add("blueprint", shipBlueprint.GetName());
					result = telemetryEvent;
				}
			}
			return result;
		}
	}
}
