/*
 * A player action that turns repeat on or off for one production queue item at a colony, marked
 * immediate. The constructor requires a non-empty queue and an index inside it.
 * GetTelemetryClientEvent reports the affected buildable, the index and the new setting for the
 * local player's own colonies.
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
	public class RepeatProduction : GameAction
	{
		public int queueIndex;
		public bool repeat;
		
		public RepeatProduction() 
		{
		}
		
		public RepeatProduction(Colony targetColony, int queueIndex, bool repeat)
			: base(ActionType.RepeatProduction, targetColony.ID)
		{
			this.immediate = true;
			
			// An empty queue throws InvalidOperationException before the index is checked. With 3
			// items, indices 0 to 2 are accepted, while 3 or -1 throw IndexOutOfRangeException.
			if (targetColony.GetProductionQueueItems().Count == 0)
			{
				throw new InvalidOperationException(StringEnrichment.Format("Attempting to cancel production in {0} which has no active production!", targetColony.ColonizedPlanet.Name));
			}
			else if (queueIndex < 0 || queueIndex >= targetColony.GetProductionQueueItems().Count)
			{
				throw new IndexOutOfRangeException(StringEnrichment.Format("queueIndex parameter for RepeatProduction is out of bounds: {0}", queueIndex.ToString()));
			}
			
			this.queueIndex = queueIndex;
			this.repeat = repeat;
		}
		
		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
		{
			Colony target = universe.GetObject(this.targetID) as Colony;
			if (universe.GetLocalPlayerID() <= 0 || target.Owner.ID != universe.GetLocalCivID()) 
			{
				return null;
			}
			
			var data = Telemetry.CreateTelemetryEvent("RepeatProduction");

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

			// These stay "none" unless the item is a structure, a project or a ship blueprint.
			string type = "none";
			string buildableType = "none";
			string buildableName = "none";

			// Structures and projects report their own key, while ships report the hull key
			// together with the blueprint name.
			if (target.GetProductionQueueItems()[this.queueIndex].Buildable is ColonyStructureType)
			{
				buildableType = "structure";
				type = (target.GetProductionQueueItems()[this.queueIndex].Buildable as ColonyStructureType).key;
				buildableName = (target.GetProductionQueueItems()[this.queueIndex].Buildable as ColonyStructureType).GetName();
			}
			else if (target.GetProductionQueueItems()[this.queueIndex].Buildable is ColonyProject)
			{
				buildableType = "project";
				type = (target.GetProductionQueueItems()[this.queueIndex].Buildable as ColonyProject).key;
				buildableName = (target.GetProductionQueueItems()[this.queueIndex].Buildable as ColonyProject).GetName();
			}

			if (target.GetProductionQueueItems()[this.queueIndex].Buildable is ShipBlueprint)
			{
				buildableType = "ship";
				// the ship hull is what is actually buildable 
				type = (target.GetProductionQueueItems()[this.queueIndex].Buildable as ShipBlueprint).hull.key;
				buildableName = (target.GetProductionQueueItems()[this.queueIndex].Buildable as ShipBlueprint).GetName();
			}
			
			data.Add("buildable_type", buildableType);
			data.Add("buildable_key", type);
			data.Add("buildable_name", buildableName);
			
			// The index and the repeat flag are sent exactly as they were given to the
			// constructor.
			data.Add("queueIndex", queueIndex);
			data.Add("doRepeat", repeat);
			
			return data;
		}
	}
}
