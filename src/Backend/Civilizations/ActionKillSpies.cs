/*
 * A KillSpies game action that uses the given mission ID both as its action ID and as the public
 * missionID.
 */
using Backend.Core;

namespace Backend.Civilizations
{
	[GameData]
	public class ActionKillSpies : GameAction
	{
		public int missionID;

		public ActionKillSpies() {}

		public ActionKillSpies(int missionID) : base(ActionType.KillSpies, missionID) {
			this.missionID  = missionID;
		}

	}
}
