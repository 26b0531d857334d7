/*
 * A player action that moves workers on a colony tile from one work type to another, or removes
 * them, and builds the matching telemetry record. The constructor validates the colony ID and the
 * from/to pair, marks the action immediate and stores the parameters. GetTelemetryClientEvent
 * later resolves the colony from targetID and reports only for the local player's own colonies.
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
using Newtonsoft.Json.Linq;
using UnityEngine.UI;
using System.Linq;
using System.Timers;

namespace Backend.Settlements
{
	[GameDataAttribute]
	public class ActionUpdateProductionWorkers:GameAction
	{
		public enum Type
		{
			Move,
			Remove
		}; // public enum Type

		public Type type;
		public Colony.WorkType from;
		public Colony.WorkType to;
		public int tileIndex;
		public bool moveInBulk;

		public ActionUpdateProductionWorkers()
		{
		}

		public ActionUpdateProductionWorkers(int targetColony, Type actionType, Colony.WorkType from, int tileIndex, Colony.WorkType to, bool moveInBulk = false)
			:base(ActionType.UpdateProductionWorkers, targetColony)
		{
			// Only -1 is rejected as a colony ID here; any other value goes to the base unchecked.
			if(targetColony == -1)
			{
				throw new InvalidOperationException("Trying to update production workers to an invalid colony - ActionUpdateProductionWorkers");
			}

			// Only Remove forbids identical from and to work types; a Move with from equal to to
			// is accepted.
			if(actionType == Type.Remove && from == to)
			{
				throw new InvalidOperationException("Trying to update production workers of the same WorkType - ActionUpdateProductionWorkers");
			}

			this.immediate = true;
			this.type = actionType;
			this.from = from;
			this.tileIndex = tileIndex;
			this.to = to;
			this.moveInBulk = moveInBulk;
		}

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
		{
			Colony target = universe.GetObject(this.targetID) as Colony;

			// Returns no telemetry when there is no local player (ID 0 or less) or when the colony
			// belongs to another civilization.
			if (universe.GetLocalPlayerID() <= 0 || target.Owner.ID != universe.GetLocalCivID())
			{
				return null;
			}

			var data = Telemetry.CreateTelemetryEvent("UpdateProductionWorkers");
			if (data == null)
			{
				return null;
			}

			var civ = target.Owner;

			data.Add("game_id", Client.Get().GetGameID());
			string raceKey = civ.race.key;
			// Custom races report their stereotype in place of their own key.
			if (civ.race.isCustom)
			{
				raceKey = civ.race.stereotype;
			}
			data.Add("player_race_key", raceKey);
			data.Add("is_custom_race", civ.race.isCustom);
			data.Add("is_artificial_intelligence", civ.IsAIControlled());
			data.Add("turn_number", universe.turn);

			data.Add("colony", target.Placement.Name);
			data.Add("tile_index", this.tileIndex);
			data.Add("action", this.type.ToString());
			data.Add("from", this.from.ToString());

			// sometimes there isn't a to, so send a reasonable none value
			if (this.type == ActionUpdateProductionWorkers.Type.Move)
			{
				data.Add("to", this.to.ToString());
			}
			else
			{
				data.Add("to", "none");
			}

			return data;
		} // public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
	}
}
