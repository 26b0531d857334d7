/*
 * An order to dismiss one spy agent, with the agency's ID as the action target.
 */
using Backend.Core;

namespace Backend.Espionage
{
	[GameData]
	public class ActionDismissSpy : GameAction
	{
		public int agentID;

		public ActionDismissSpy()
		{
		}

		public ActionDismissSpy(int agencyID, int agentID)
			: base(ActionType.DismissSpy, agencyID)
		{
			this.agentID = agentID;
		}
	}
}
