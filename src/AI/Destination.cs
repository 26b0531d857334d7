using System.Collections.Generic;
using Backend.Galaxy;

namespace AI
{
	/// <summary>
	/// A node to send ships to with its score. acceptList, when set, limits which ship lists may
	/// take it; context is handed on to the resulting Assignment.
	/// </summary>
	[GameDataAttribute]
	public class Destination
	{
		public NavigationNode node;
		public float score;
		public object context;
		public HashSet<ShipList> acceptList;

		public Destination()
		{
		}

		public Destination(NavigationNode node, float score)
		{
			this.node = node;
			this.score = score;
		}
	}
}
