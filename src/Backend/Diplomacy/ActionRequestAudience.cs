/*
 * Game action requesting an audience through a relationship. It stores the relationship owner's ID
 * as the caller. Telemetry emits a RequestAudience event only when the local civilization owns
 * that relationship.
 */
using Backend.Core;
using Backend.Civilizations;
using static Telemetry;

namespace Backend.Diplomacy
{
	[GameData()]
	public class ActionRequestAudience : GameAction
	{
		public int callerID = -1;
		public ActionRequestAudience() : base() { }
		public ActionRequestAudience(Relationship target) : base(ActionType.RequestAudience, target.ID)
		{
			// The caller is the relationship's owner. callerID stays -1 under the parameterless
			// constructor.
			this.callerID = target.owner.ID;
		}


        #region TELEMETRY
        public override TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            Relationship relationship = universe.GetObject(targetID) as Relationship;

            if (universe.GetLocalPlayerID() <= 0 || relationship.owner.ID != universe.GetLocalCivID())
                return null;

            MajorCivilization majorCivilization = relationship.owner;
            TelemetryEvent e = Telemetry.CreateTelemetryEvent("RequestAudience");

            if (e == null)
                return null;

            e.Add("game_id", Client.Get().GetGameID());

            string raceKey = majorCivilization.race.key;
            if (majorCivilization.race.isCustom)
            {
                raceKey = majorCivilization.race.stereotype;
            }

            e.Add("player_race_key", raceKey);
            e.Add("is_custom_race", majorCivilization.race.isCustom);
            e.Add("is_artificial_intelligence", majorCivilization.IsAIControlled());
            e.Add("turn_number", universe.turn);
            // Resolves callerID, the owner ID stored at construction, and writes its race key
            // under target_civ_race_key.
            Civilization targetCiv = universe.GetCivilizationByID(this.callerID);
            e.Add("target_civ_race_key", targetCiv.race.key);

            return e;
        }
        #endregion //TELEMETRY
    }
}
