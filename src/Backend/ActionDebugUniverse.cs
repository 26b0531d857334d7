namespace Backend
{
	namespace Core
	{
		[GameDataAttribute]
		public class ActionDebugUniverse : GameAction
		{
			/// <summary>
			/// A whole universe is carried in this action, so it is heavy and meant for comparing
			/// state.
			/// </summary>
			public Universe universe;  // copy of universe for debugging serialization / checksum issues

			public ActionDebugUniverse()
			{
			}

			public ActionDebugUniverse(Universe universe)
				: base (ActionType.DebugUniverse, 0)
			{
				this.universe = universe;
			}
		}
	}
}
