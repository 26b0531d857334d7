/*
 * A player action that moves a production queue item from one index to another at a colony, marked
 * immediate. The constructor checks the colony ID and that both indices are non-negative.
 * GetTelemetryClientEvent reports, for the local player's own colonies, which kind of buildable
 * sits at each of the two indices. It reads them from the colony's queue as it stands when the
 * telemetry is built.
 */
using System;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;
using Galaxy;
using Newtonsoft.Json;
using UnityEngine;
using Backend.Settlements;
using Backend.Civilizations;
using QiHe.Yaml.Grammar;

namespace Backend.Settlements
{
	[GameDataAttribute]
	public class ReorderProduction : GameAction
	{
		/// <summary>
		/// Both indices are positions in the list returned by the colony's GetProductionQueueItems.
		/// </summary>
		public int oldIndex;
		public int newIndex;

		public ReorderProduction()
		{
		}

		public ReorderProduction(Colony targetColony, int oldItemIndex, int newItemIndex)
			: base(ActionType.ReorderProduction, targetColony.ID)
		{
			this.immediate = true;
			
			// The checks run in order and stop at the first failure: an invalid colony ID, then a
			// negative oldItemIndex, then a negative newItemIndex.
			if (targetColony.ID <= 0)
			{
				throw new InvalidOperationException("target ids are not valid");
			}
			else if (oldItemIndex < 0)
			{
				throw new IndexOutOfRangeException(StringEnrichment.Format("oldItemIndex parameter for ReorderProduction is out of bounds: {0}", oldItemIndex.ToString()));
			}
			else if (newItemIndex < 0)
			{
				throw new IndexOutOfRangeException(StringEnrichment.Format("newItemIndex parameter for ReorderProduction is out of bounds: {0}", newItemIndex.ToString()));
			}
			
			this.oldIndex = oldItemIndex;
			this.newIndex = newItemIndex;
		}
		
		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
		{
			Colony target = universe.GetObject(this.targetID) as Colony;
			if (universe.GetLocalPlayerID() <= 0 || target.Owner.ID != universe.GetLocalCivID()) 
			{
				return null;
			}

			var data = Telemetry.CreateTelemetryEvent("ReorderProduction");

			var civ = target.Owner;


			if (data == null)
			{
				return null;
			}
			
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

			// Each of these stays "none" when the item is not a structure, a project or a ship
			// blueprint.
			string fromType = "none";
			string fromBuildableType = "none";
			string fromBuildableName = "none";

			// Structures and projects report their own key and name, while a ship reports its
			// blueprint name with its hull key. For example, a ship blueprint at oldIndex 2 gives
			// from_buildable_type "ship", the hull key and the blueprint name.
			if (target.GetProductionQueueItems()[this.oldIndex].Buildable is ColonyStructureType)
			{
				fromBuildableType = "structure";
				fromType = (target.GetProductionQueueItems()[this.oldIndex].Buildable as ColonyStructureType).key;
				fromBuildableName = (target.GetProductionQueueItems()[this.oldIndex].Buildable as ColonyStructureType).GetName();
			}
			else if (target.GetProductionQueueItems()[this.oldIndex].Buildable is ColonyProject)
			{
				fromBuildableType = "project";
				fromType = (target.GetProductionQueueItems()[this.oldIndex].Buildable as ColonyProject).key;
				fromBuildableName = (target.GetProductionQueueItems()[this.oldIndex].Buildable as ColonyProject).GetName();
			}

			if (target.GetProductionQueueItems()[this.oldIndex].Buildable is ShipBlueprint)
			{
				fromBuildableType = "ship";
				// the ship hull is what is actually buildable 
				fromType = (target.GetProductionQueueItems()[this.oldIndex].Buildable as ShipBlueprint).hull.key;
				fromBuildableName = (target.GetProductionQueueItems()[this.oldIndex].Buildable as ShipBlueprint).GetName();
			}
			
			data.Add("from_buildable_type", fromBuildableType);
			data.Add("from_buildable_key", fromType);
			data.Add("from_buildable_name", fromBuildableName);

			string toType = "none";
			string toBuildableType = "none";
			string toBuildableName = "none";

			// The item at newIndex is classified the same way, again from the current queue
			// contents.
			if (target.GetProductionQueueItems()[this.newIndex].Buildable is ColonyStructureType)
			{
				toBuildableType = "structure";
				toType = (target.GetProductionQueueItems()[this.newIndex].Buildable as ColonyStructureType).key;
				toBuildableName = (target.GetProductionQueueItems()[this.newIndex].Buildable as ColonyStructureType).GetName();
			}
			else if (target.GetProductionQueueItems()[this.newIndex].Buildable is ColonyProject)
			{
				toBuildableType = "project";
				toType = (target.GetProductionQueueItems()[this.newIndex].Buildable as ColonyProject).key;
				toBuildableName = (target.GetProductionQueueItems()[this.newIndex].Buildable as ColonyProject).GetName();
			}

			if (target.GetProductionQueueItems()[this.newIndex].Buildable is ShipBlueprint)
			{
				toBuildableType = "ship";
				// the ship hull is what is actually buildable 
				toType = (target.GetProductionQueueItems()[this.newIndex].Buildable as ShipBlueprint).hull.key;
				toBuildableName = (target.GetProductionQueueItems()[this.newIndex].Buildable as ShipBlueprint).GetName();
			}
			
			data.Add("to_buildable_type", toBuildableType);
			data.Add("to_buildable_key", toType);
			data.Add("to_buildable_name", toBuildableName);
			
			return data;
		}
	}
}
