using System;

namespace AStar
{
	/// <summary>
	/// Search state of one cell: the cell it was reached from, cost so far (g) and estimated total (f).
	/// </summary>
	public class Node : IComparable<Node>
	{
		public ICell cell;
		public ICell parent;
		public float g;
		public float f;

		public void Initialize(ICell cell, ICell parent, float f, float g)
		{
			this.cell = cell;
			this.parent = parent;
			this.f = f;
			this.g = g;
		}

		public int CompareTo(Node other)
		{
			return f.CompareTo(other.f);
		}
	}
}
