/*
 * Game action that releases spies from a mission; the mission ID is both the action's target and a
 * stored field.
 */
using Backend.Core;

namespace Backend.Civilizations
{
	[GameData()]
	public class ActionReleaseSpies : GameAction
	{
		public int missionID;
		public ActionReleaseSpies() : base() {}

		public ActionReleaseSpies(int missionID):base(ActionType.ReleaseSpies, missionID)
		{
			this.missionID = missionID;
		}
	}
}
