/*
 * Carries a colony's requested focus and optional farmer, worker and researcher counts as an
 * immediate action. It also builds a telemetry event when the local player owns the colony.
 * previous_focus is read from the colony's live Focus. It therefore reports the old focus only
 * while this action has not yet been applied.
 */
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Settlements {
  [GameData]
  public class ActionChangeColonyFocus : GameAction {
    public Colony.FocusType focus;
    public int requiredFarmers;
    public int requiredWorkers;
    public int requiredResearchers;

    public ActionChangeColonyFocus() {
    }

    /// <summary>
    /// The three required counts default to 0 and are stored as given, with no range check.
    /// </summary>
    public ActionChangeColonyFocus(Colony targetColony, Colony.FocusType newFocus, int requiredFarmers = 0, int requiredWorkers = 0, int requiredResearchers = 0) : base(ActionType.ChangeColonyFocus, targetColony.ID) {
      if (targetColony == null) {
        throw new System.InvalidOperationException("Trying to update colony focus to an invalid colony - ActionChangeColonyFocus");
      }
      immediate = true;
      focus = newFocus;
      this.requiredFarmers = requiredFarmers;
      this.requiredWorkers = requiredWorkers;
      this.requiredResearchers = requiredResearchers;
    }

    public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe) {
      Colony targetcol = universe.GetObject(targetID) as Colony;
      // No event when there is no local player (ID of 0 or below) or when another civilization
      // owns the colony.
      if (universe.GetLocalPlayerID() <= 0 || targetcol.Owner.ID != universe.GetLocalCivID()) {
        return null;
      }
      Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("ChangeColonyFocus");
      if (ev == null) {
        return null;
      }
      Civilization civ = targetcol.Owner;
      ev.Add("game_id", Client.Get().GetGameID());
      string raceKey = civ.race.key;
      // Custom races report their stereotype in place of their own race key.
      if (civ.race.isCustom) {
        raceKey = civ.race.stereotype;
      }
      ev.Add("player_race_key", raceKey);
      ev.Add("is_custom_race", civ.race.isCustom);
      ev.Add("is_artificial_intelligence", targetcol.Owner.IsAIControlled());
      ev.Add("turn_number", universe.turn);
      ev.Add("previous_focus", targetcol.Focus.ToString());
      ev.Add("new_focus", focus.ToString());
      return ev;
    }
  }
}
