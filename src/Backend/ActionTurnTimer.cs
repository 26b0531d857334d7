/*
 * Game action that reports one of two turn-timer states, started or ended; its GameDataAttribute
 * is marked order 2.
 */
using Backend.Diplomacy;

namespace Backend
{
	namespace Core
	{
		[GameDataAttribute(order=2)]
		public class ActionTurnTimer : GameAction
		{
			public enum State
			{
				TimerStarted,
				TimerEnded,
			}
			public State state;

			public ActionTurnTimer()
			{
			}

			public ActionTurnTimer(ActionTurnTimer.State state)
				: base (ActionType.ActionTurnTimer, 0)
			{
				this.state = state;
			}
		}
	}
}
