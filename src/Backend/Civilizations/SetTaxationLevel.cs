/*
 * A game action that records a civilization's new taxation level. On the client of the player who
 * owns that civilization, it also builds a telemetry event with the race, AI control, the turn and
 * the chosen level.
 */
using Backend.Core;
using QiHe.Yaml.Grammar;

namespace Backend.Civilizations
{
    [GameData]
    public class SetTaxationLevel : GameAction
    {
        public int civID;
        /// <summary>
        /// Starts at the enum value 0 until the constructor sets the chosen level.
        /// </summary>
        public Civilization.TaxationLevels newValue = 0;

        public SetTaxationLevel()
        {
        }

        public SetTaxationLevel(int civID, Civilization.TaxationLevels newValue)
            : base(ActionType.SetTaxLevel, civID)
        {
            this.civID = civID;
            this.newValue = newValue;
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
        {
            // This is the same gate as the research actions, so no event is produced for other
            // civilizations or when there is no local player.
            if (universe.GetLocalPlayerID() <= 0 || civID != universe.GetLocalCivID())
                return null;

            var telemetryEvent = Telemetry.CreateTelemetryEvent("SetTaxationLevel");
            if (telemetryEvent == null)
                return null;

            var civ = universe.GetCivilizationByID(civID);
            telemetryEvent.Add("game_id", Client.Get().GetGameID());
            string shortRaceKey = civ.race.key;
            if (civ.race.isCustom)
                shortRaceKey = civ.race.stereotype;
            telemetryEvent.Add("player_race_key", shortRaceKey);
            telemetryEvent.Add("is_custom_race", civ.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", civ.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);
            // The level is sent as the enum member's name rather than its numeric value.
            telemetryEvent.Add("taxationLevel", newValue.ToString());
            return telemetryEvent;
        }
    }
}
