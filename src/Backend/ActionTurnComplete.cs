/*
 * Game action of type TurnComplete that carries a turn number, which stays -1 under the
 * parameterless constructor.
 */
using Backend.Diplomacy;

namespace Backend
{
	namespace Core
	{
		[GameDataAttribute]
		public class ActionTurnComplete : GameAction
		{
			public int turnNum = -1;
			public ActionTurnComplete()
			{
			}

			public ActionTurnComplete(int turnNum)
				: base (ActionType.TurnComplete, 0)
			{
				this.turnNum = turnNum;
			}
		}
	}
}
