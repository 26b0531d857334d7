/*
 * Game action of type CancelSpyTraining for the given civilization ID, carrying no other data.
 */
using Backend.Core;

namespace Backend.Espionage
{
	[GameData]
    public class ActionCancelSpyTraining : GameAction
    {
		public ActionCancelSpyTraining() {}
        public ActionCancelSpyTraining(int civID) : base(ActionType.CancelSpyTraining, civID) {}
    }
}
