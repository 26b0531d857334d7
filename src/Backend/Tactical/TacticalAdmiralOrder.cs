/*
 * Base for orders addressed to a whole task force, which it keeps only as the task force's ID.
 */
namespace Backend.Tactical
{

	[GameData]
	public abstract class TacticalAdmiralOrder : TacticalOrder
	{
		public int taskForceID;

		public TacticalAdmiralOrder()
		{
		}

		public TacticalAdmiralOrder(TaskForce taskForce)
		{
			taskForceID = taskForce.ID;
		}
	}
}
