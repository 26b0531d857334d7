/*
 * An order for a civilization, given by ID, to train a spy.
 */
using Backend.Core;

namespace Backend.Espionage
{
	[GameData]
	public class ActionTrainSpy : GameAction
	{
		public ActionTrainSpy()
		{
		}

		public ActionTrainSpy(int civID)
			: base(ActionType.TrainSpy, civID)
		{
		}
	}
}
