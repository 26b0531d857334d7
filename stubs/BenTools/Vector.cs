// Stand-in for BenTools.Mathematics.Vector (a point of the Voronoi library): only what the game uses.
using System.Linq;

namespace BenTools.Mathematics
{
	public class Vector
	{
		private readonly double[] data;

		public Vector(int dim)
		{
			data = new double[dim];
		}

		public Vector(double x, double y)
		{
			data = new[] { x, y };
		}

		public double this[int i]
		{
			get { return data[i]; }
			set { data[i] = value; }
		}

		public override bool Equals(object obj)
		{
			Vector other = obj as Vector;
			return other != null && data.SequenceEqual(other.data);
		}

		public override int GetHashCode()
		{
			return data.Aggregate(17, (hash, d) => hash * 31 + d.GetHashCode());
		}
	}
}
