using Backend.Diplomacy;

namespace Backend
{
	namespace Core
	{
		[GameDataAttribute]
		public class ActionVerifyChecksum : GameAction
		{
			/// <summary>
			/// The fields below let a client tell which action and object made the checksum
			/// diverge.
			/// </summary>
			public ActionType  lastAction;  	// Last action executed
			public int lastActionID; 			// Last action ID executed
			public int checksum = -1;  			// checksum of universe (all the data)
			public int objectIDindex = -1;		// index of the object which generated the current checksum
			/// <summary>
			/// Never set by the constructor, so it stays null unless assigned later.
			/// </summary>
			public Universe serverUniverse = null;  	// copy of the server's universe object, for debugging
			public ActionVerifyChecksum()
			{
			}

			public ActionVerifyChecksum(ActionType lastAction, int lastActionID, int checksum, int objectIDindex)
				: base (ActionType.VerifyChecksum, 0)
			{
				this.lastAction = lastAction;
				this.checksum = checksum;
				this.lastActionID = lastActionID;
				this.objectIDindex = objectIDindex;
			}
		}
	}
}
