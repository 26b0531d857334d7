/*
 * Records whether automatic cleanup is switched on for one colony, as an immediate action that
 * stores only the colony's ID.
 */
using Backend.Core;
using Backend.Settlements;

namespace Backend.Civilizations {
  [GameData]
  public class ActionAutoCleanup : GameAction {
    public bool autoCleanup;

    public ActionAutoCleanup() {
    }

    public ActionAutoCleanup(Colony targetColony, bool autoCleanup) : base(ActionType.AutoCleanup, targetColony.ID) {
      this.autoCleanup = autoCleanup;
      immediate = true;
    }
  }
}
