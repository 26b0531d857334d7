/*
 * Records a request to switch a civilization's empire focus. For the local player's own
 * civilization, it also builds a telemetry event describing the switch. The action keeps the
 * target ID set by the base constructor and the chosen focus.
 */
namespace Backend.Civilizations
{
    [GameDataAttribute]
    public class ActionChangeEmpireFocus : Backend.Core.GameAction
    {
        public Settlements.Colony.FocusType focus;

        public ActionChangeEmpireFocus()
        {
        }

        public ActionChangeEmpireFocus(Civilization targetCiv, Backend.Settlements.Colony.FocusType newFocus) : 
                                                                    base(Backend.Core.ActionType.ChangeEmpireFocus, targetCiv.ID)
        {
            if (targetCiv == null)
            {
                throw new System.InvalidOperationException("Trying to update empire focus to an invalid civilization - ActionChangeEmpireFocus");
            }
            immediate = true;
            focus = newFocus;
        }

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Backend.Core.Universe universe)
        {
			// Telemetry is produced only when a local player exists (ID above zero) and this
			// action targets that player's civilization; otherwise the result is null.
			if (universe.GetLocalPlayerID() <= 0 || targetID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("ChangeEmpireFocus");
            if (ev == null)
            {
                return null;
            }

            Civilization civ = universe.GetCivilizationByID(targetID);
			
            ev.Add("game_id", Backend.Core.Client.Get().GetGameID());

			string playerRaceKey = civ.race.key;

			// Custom races report their stereotype in place of their own key.
			if (civ.race.isCustom)
            {
				playerRaceKey = civ.race.stereotype;
			}
			ev.Add("player_race_key", playerRaceKey);
			ev.Add("is_custom_race", civ.race.isCustom);
			ev.Add("is_artificial_intelligence", civ.IsAIControlled());

            ev.Add("turn_number", universe.turn);
            // previous_focus is read from the civilization's empireFocus at call time, so it holds
            // the old focus only if this runs before the switch is applied.
            ev.Add("previous_focus", civ.empireFocus.ToString());
            ev.Add("new_focus", focus.ToString());

            return ev;
        }
    }
}
