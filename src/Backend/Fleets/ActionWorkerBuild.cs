/*
 * Records a worker ship's order to build a construction, named by its key, at a navigation node,
 * as a Build game action that targets the node's ID. Only the worker's ID and the key are stored.
 * The ship and node are looked up again in the universe when the telemetry event is built.
 */
using AI;
using Backend.AI;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using static Telemetry;
using UnityEngine;

namespace Backend.Fleets
{
	[GameData]
	public class ActionWorkerBuild : GameAction
	{
		public ActionWorkerBuild()
		{
		}

		public ActionWorkerBuild(Ship worker, NavigationNode placement, string constructionKey) : base(ActionType.Build, placement.ID)
		{
			if (worker == null)
			{
				Debug.LogError("Can't build with a null worker!");
			}
			this.workerID = worker.ID;
			this.constructionKeyName = constructionKey;
		}

		public override TelemetryEvent GetTelemetryClientEvent(Universe universe)
		{
			Ship @object = universe.GetObject(this.workerID) as Ship;
			// No event is made unless there is a local player (ID above zero) and the worker
			// belongs to the local civilization.
			if (universe.GetLocalPlayerID() <= 0 || @object.owner.ID != universe.GetLocalCivID())
			{
				return null;
			}
			TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("WorkerBuild");
			if (telemetryEvent == null)
			{
				return null;
			}
			Civilization owner = @object.owner;
			telemetryEvent.Add("game_id", Client.Get().GetGameID());
			string key = owner.race.key;
			// Custom races report their stereotype instead of their own key, and is_custom_race
			// tells the two cases apart.
			if (owner.race.isCustom)
			{
				key = owner.race.stereotype;
			}
			telemetryEvent.Add("player_race_key", key);
			telemetryEvent.Add("is_custom_race", owner.race.isCustom);
			telemetryEvent.Add("is_artificial_intelligence", @object.owner.IsAIControlled());
			telemetryEvent.Add("turn_number", universe.turn);
			NavigationNode navigationNode = universe.GetObject(this.targetID) as NavigationNode;
			telemetryEvent.Add("node_name", navigationNode.Name);
			telemetryEvent.Add("structure_key", this.constructionKeyName);
			return telemetryEvent;
		}

		public string constructionKeyName;

		public int workerID = -1;
	}
}
