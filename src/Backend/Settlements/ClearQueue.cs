/*
 * A player action that clears a colony's production queue and builds the matching telemetry
 * record. The action is marked immediate, and construction fails for a colony whose queue is
 * already empty. Telemetry is produced only for the local player's own colony and carries the
 * planet name along with the race, AI and turn fields.
 */
using System;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Galaxy;
using Newtonsoft.Json;
using UnityEngine;
using Backend.Settlements;
using Backend.Civilizations;
using QiHe.Yaml.Grammar;

namespace Backend.Settlements
{
	[GameDataAttribute]
	public class ClearQueue:GameAction
	{

		public ClearQueue()
		{
		}

		public ClearQueue(Colony targetColony)
			: base(ActionType.ClearQueue, targetColony.ID)
		{
			this.immediate = true;
			
			// An empty queue throws InvalidOperationException, so callers must check the queue
			// before creating the action.
			if (targetColony.GetProductionQueueItems().Count == 0)
			{
				throw new InvalidOperationException(StringEnrichment.Format("Attempting to cancel production in {0} which has no active production!", targetColony.ColonizedPlanet.Name));
			}
		}
		
		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
		{
			Colony target = universe.GetObject(this.targetID) as Colony;
			// Returns null when there is no local player or when the colony is not owned by the
			// local civilization.
			if (universe.GetLocalPlayerID() <= 0 || target.Owner.ID != universe.GetLocalCivID())
			{
				return null;
			}
			
			var data = Telemetry.CreateTelemetryEvent("ClearQueue");
			if (data == null)
			{
				return null;
			}


			var civ = target.Owner;

			data.Add("game_id", Client.Get().GetGameID());
			string raceKey = civ.race.key;
			if (civ.race.isCustom)
			{
				raceKey = civ.race.stereotype;
			}
			data.Add("player_race_key", raceKey);
			data.Add("is_custom_race", civ.race.isCustom);
			data.Add("is_artificial_intelligence", civ.IsAIControlled());
			data.Add("turn_number", universe.turn);


			data.Add("planet_name", target.Placement.Name);
			
			return data;
		} // public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
	}
}
