/*
 * Carries a victory announcement whose action target is the winner's ID. When that winner is the
 * local player's civilization, it becomes a ReportVictory telemetry event.
 */
namespace Backend.Core
{
    [GameDataAttribute]
    public class ReportVictory : Backend.Core.GameAction
    {
        public Universe.VictoryType victoryType;

        public ReportVictory()
        {
        }

        public ReportVictory(Civilizations.Civilization Winner, Universe.VictoryType type)
            : base(ActionType.ReportVictory, Winner.ID)
        {
            victoryType = type;
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            // Because the target is the winner, this returns null, and nothing is logged, unless a
            // local player exists and that player's own civilization won.
            if (universe.GetLocalPlayerID() <= 0 || targetID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("ReportVictory");

            if (ev == null)
            {
                return null;
            }

            Civilizations.Civilization civ = universe.GetCivilizationByID(targetID);
			
            ev.Add("game_id", Client.Get().GetGameID());

			string playerRaceKey = civ.race.key;

			if (civ.race.isCustom)
            {
				playerRaceKey = civ.race.stereotype;
			}
			ev.Add("player_race_key", playerRaceKey);
			ev.Add("is_custom_race", civ.race.isCustom);
			ev.Add("is_artificial_intelligence", civ.IsAIControlled());

            ev.Add("turn_number", universe.turn);
            // The victory type is sent as its enum name under the key victoryType.
            ev.Add("victoryType", victoryType.ToString());

            return ev;
        }
    }
}
