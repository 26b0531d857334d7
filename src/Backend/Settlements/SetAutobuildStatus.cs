/*
 * A player action that switches automatic building on or off for a colony and builds its telemetry
 * record. The colony ID is stored in colonyID and also passed to the base as the target, so
 * telemetry resolves the colony through targetID. civID is stored as given.
 */
using Newtonsoft.Json;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Core;
using Backend.RandomEvents;
using Galaxy;
using QiHe.Yaml.Grammar;

namespace Backend.Settlements
{
	[GameDataAttribute]	
	public class SetAutobuildStatus : GameAction 
	{	
		public int civID;
		public int colonyID;
		public bool newState;
		
		public SetAutobuildStatus()
		{
		}
		
		public SetAutobuildStatus(int civID, int colonyID, bool newState)
			: base(ActionType.SetAutobuildStatus, colonyID) 
		{
			this.civID = civID;
			this.colonyID = colonyID;
			this.newState = newState;
		}
		
		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe)
		{
			Colony target = universe.GetObject(this.targetID) as Colony;
			// No telemetry is built without a local player or for a colony owned by another
			// civilization.
			if (universe.GetLocalPlayerID() <= 0 || target.Owner.ID != universe.GetLocalCivID()) 
			{
				return null;
			}
			
			var data = Telemetry.CreateTelemetryEvent ("SetAutobuildStatus");
			var civ = target.Owner;
			if (data == null) {
				return null;
			}

			data.Add("game_id", Client.Get().GetGameID());
			string raceKey = civ.race.key;
			if (civ.race.isCustom) {
					raceKey = civ.race.stereotype;
			}
			data.Add("player_race_key", raceKey);
			data.Add("is_custom_race", civ.race.isCustom);
			data.Add("is_artificial_intelligence", civ.IsAIControlled());
			data.Add("turn_number", universe.turn);
			
			data.Add("planet_name", target.Placement.Name);
			// Reports the requested state as given to the constructor.
			data.Add("autoBuildOn", this.newState);
			
			return data;
		}
	}
}
