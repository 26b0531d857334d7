/*
 * An admiral-level match-speed order that stores its task force ID and its own copy of the
 * squadron IDs passed in, so later edits to the caller's list do not change the order.
 */
namespace Backend.Tactical
{
	using System.Collections.Generic;

	[GameData]
	public class TacticalAdmiralOrderMatchSpeed : TacticalAdmiralOrder
	{
		public List<int> squadronIDList = new List<int>();

		public TacticalAdmiralOrderMatchSpeed()
		{
		}

		public TacticalAdmiralOrderMatchSpeed(TaskForce tf, List<int> squadronIDs) : base(tf)
		{
			squadronIDList.AddRange(squadronIDs);
		}
	}
}
