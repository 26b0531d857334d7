/*
 * Game action that puts an agent to sleep, targeting the agent's ID.
 */
using Backend.Core;

namespace Backend.Espionage
{
	[GameData()]
	public class ActionSleepAgent : GameAction
	{
		public ActionSleepAgent() : base() {}

		public ActionSleepAgent(int agentID) : base(ActionType.SleepAgent, agentID) {}
	}
}
