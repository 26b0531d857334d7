/*
 * Game action that changes a relationship's disposition by a value, recording a reason and a
 * fatigue amount, and can turn itself into a telemetry event. GetTelemetryClientEvent resolves the
 * relationship from targetID in the universe and reports only for the local player's own
 * civilization, formatting the value through FormatTo2Decimals.
 */
using Backend.Core;
using Backend.Diplomacy;

namespace Backend.Diplomacy
{
    [GameData( )]
    public class ActionAffectDisposition : GameAction 
    {
    	public float value;
        public Relationship.DispositionChangeReason reason;
        public int fatigue;

    	public ActionAffectDisposition() { }
    	
    	public ActionAffectDisposition(Relationship relationship, float value, Relationship.DispositionChangeReason reason, int fatigue = 0)
    	: base (ActionType.AffectDisposition, relationship.ID) 
    	{
            this.value = value;
            this.reason = reason;
            this.fatigue = fatigue;
    	}

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            Backend.Diplomacy.Relationship relationship = universe.GetObject(targetID) as Backend.Diplomacy.Relationship;

            // No event when there is no local player (ID zero or below) or when the relationship
            // belongs to another civilization.
            if (universe.GetLocalPlayerID() <= 0 || relationship.owner.ID != universe.GetLocalCivID())
                return null;

            Telemetry.TelemetryEvent teleEvent = Telemetry.CreateTelemetryEvent("AffectDisposition");

            if (teleEvent == null)
                return null;

            Backend.Civilizations.MajorCivilization civ = relationship.owner;

            teleEvent.Add("game_id", Backend.Core.Client.Get().GetGameID());
            string raceKey = civ.race.key;
            // Custom races report their stereotype key instead of their own key.
            if (civ.race.isCustom)
                raceKey = civ.race.stereotype;
            teleEvent.Add("player_race_key", raceKey);
            teleEvent.Add("is_custom_race", civ.race.isCustom);

            teleEvent.Add("is_artificial_intelligence", civ.IsAIControlled());
            teleEvent.Add("turn_number", universe.turn);
            teleEvent.Add("reason", reason.ToString());

            teleEvent.Add("value", FormatTo2Decimals(value));
            

            return teleEvent;
        }
        /// <summary>
        /// Formats with at most two decimals and drops a trailing zero decimal: 3.0 formats as
        /// "3.0", ends with ".0" and becomes "3", while 2.5 stays "2.5".
        /// </summary>
        private string FormatTo2Decimals(float value) 
        {
            string toReturn = StringEnrichment.Format("{0:0.0#}", value);

            //If it ends with 00 or 0 then this will parse it to an int that will not print decimals
            if (toReturn.EndsWith("00") || toReturn.EndsWith(".0")) 
            {
                toReturn = ((int)value).ToString();
            }
            return toReturn;
        }
    };
}
