/*
 * A player action that queues a pack of ships from one blueprint at a colony, storing only the
 * blueprint ID, the pack size and a race key. The constructor validates the blueprint and both
 * IDs. GetTelemetryClientEvent looks the blueprint up again by ID and reports a QueueShip event
 * for the local player's own colonies.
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
	public class QueueMassProduction : GameAction
	{
		public int buildableItemID;
		public int queueIndex;
		public int packSize;
		/// <summary>
		/// Supplied by the caller, with an empty string as the default; it is separate from the
		/// owner's race key, which telemetry reports through its own local variable.
		/// </summary>
		public string raceKey;
		
		public QueueMassProduction()
		{
		}
		
		public QueueMassProduction(Colony targetColony, ShipBlueprint newItem, int packSize, string raceKey = "")
			: base (ActionType.QueueMassProduction, targetColony.ID)
		{
			// Checked before the ID test below because that test reads newItem.ID; a null
			// targetColony already fails in the base call, which reads targetColony.ID.
			if (newItem == null) 
			{
				throw new NullReferenceException ("newItem parameter for QueueStructure cannot be null");
			}

			if (targetColony.ID <= 0 || newItem.ID <= 0)
			{
				throw new InvalidOperationException("target ids are not valid");
			}
			
			this.buildableItemID = newItem.ID;
			this.packSize = packSize;
			this.raceKey = raceKey;
		}
		
		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
		{
			Colony target = universe.GetObject(this.targetID) as Colony;
			if (universe.GetLocalPlayerID() <= 0 || target.Owner.ID != universe.GetLocalCivID()) 
			{
				return null;
			}
			
			var data = Telemetry.CreateTelemetryEvent("QueueShip");

			var civ = target.Owner;
			
			if (data == null)
			{
				return null;
			}
			
			// The blueprint is looked up again from the stored ID, since the action keeps only the
			// ID rather than the object.
			ShipBlueprint blueprint = universe.GetObject(this.buildableItemID) as ShipBlueprint;
			
			data.Add("game_id", Client.Get().GetGameID());
			string playerRaceKey = civ.race.key;
			if (civ.race.isCustom)
			{
				playerRaceKey = civ.race.stereotype;
			}
			data.Add("player_race_key", playerRaceKey);
			data.Add("is_custom_race", civ.race.isCustom);
			data.Add("is_artificial_intelligence", civ.IsAIControlled());
			data.Add("turn_number", universe.turn);
			
			
			data.Add("planet_name", target.Placement.Name);
			
			data.Add("ship_name", blueprint.GetName());
			data.Add("ship_hull_key", blueprint.hull.key);
			
			return data;
		}
	}
}
