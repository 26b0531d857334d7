/*
 * Game action of type NewHost that carries the universe checksum and the old and new host player
 * IDs. Note that the constructor takes the old host before the new one.
 */
namespace Backend
{
	namespace Core
	{
		[GameDataAttribute]
		public class ActionNewHost : GameAction
		{
			public int universeChecksum;
			public int newHostPlayerID;
			public int oldHostPlayerID;

			public ActionNewHost()
			{
			}

			public ActionNewHost(int universeChecksum, int oldHostPlayerID, int newHostPlayerID)
				: base (ActionType.NewHost, 0)
			{
				this.universeChecksum = universeChecksum;
				this.newHostPlayerID = newHostPlayerID;
				this.oldHostPlayerID = oldHostPlayerID;
			}
		}
	}
}
