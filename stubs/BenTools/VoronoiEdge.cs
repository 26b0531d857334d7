// Stand-in for BenTools.Mathematics.VoronoiEdge: the border between the cells of two sites.
using System;

namespace BenTools.Mathematics
{
	/// <summary>
	/// Runs from VVertexA to VVertexB with LeftData on its left and RightData on its right. A ray has its
	/// finite end in VVertexA and Fortune.Infinite in VVertexB; a whole line (collinear sites) has both ends
	/// infinite.
	/// </summary>
	public class VoronoiEdge
	{
		public Vector VVertexA;
		public Vector VVertexB;
		public Vector LeftData;
		public Vector RightData;

		private static bool IsFinite(Vector v)
		{
			return !double.IsInfinity(v[0]);
		}

		/// <summary>VVertexA, or the midpoint of the two sites when no end is finite.</summary>
		public Vector FixedPoint
		{
			get { return IsFinite(VVertexA) ? VVertexA : new Vector((LeftData[0] + RightData[0]) / 2, (LeftData[1] + RightData[1]) / 2); }
		}

		/// <summary>Unit vector from VVertexA towards VVertexB.</summary>
		public Vector DirectionVector
		{
			get
			{
				double x = RightData[0] - LeftData[0], y = RightData[1] - LeftData[1];
				double length = Math.Sqrt(x * x + y * y);
				return new Vector(-y / length, x / length);
			}
		}

		public double Length
		{
			get
			{
				if (!IsFinite(VVertexA) || !IsFinite(VVertexB))
					return double.PositiveInfinity;
				double x = VVertexB[0] - VVertexA[0], y = VVertexB[1] - VVertexA[1];
				return Math.Sqrt(x * x + y * y);
			}
		}
	}
}
