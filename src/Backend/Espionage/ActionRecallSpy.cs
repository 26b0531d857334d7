/*
 * An order to recall a spy agent, given by its ID as the action target.
 */
using Backend.Core;

namespace Backend.Espionage
{
	[GameData]
	public class ActionRecallSpy : GameAction
	{
		public ActionRecallSpy()
		{
		}

		public ActionRecallSpy(int agentID)
			: base(ActionType.RecallSpy, agentID)
		{
		}
	}
}
