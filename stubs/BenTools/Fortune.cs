// Stand-in for BenTools.Mathematics.Fortune (Voronoi diagram of points): the same graph, computed site pair
// by site pair (each bisector cut down by every other site) rather than by a sweep.
using System;
using System.Collections.Generic;

namespace BenTools.Mathematics
{
	public static class Fortune
	{
		/// <summary>The end of a ray: shared by every edge, so it compares equal both ways.</summary>
		internal static readonly Vector Infinite = new Vector(double.PositiveInfinity, double.PositiveInfinity);

		/// <summary>
		/// Repeated points count once. Vertices are shared objects: edges meeting at a vertex hold the same Vector.
		/// </summary>
		public static VoronoiGraph ComputeVoronoiGraph(IEnumerable<Vector> points)
		{
			var sites = new List<Vector>();
			foreach (Vector p in points)
				if (!sites.Contains(p))
					sites.Add(p);

			double extent = 1;
			foreach (Vector a in sites)
				foreach (Vector b in sites)
					extent = Math.Max(extent, Math.Max(Math.Abs(a[0] - b[0]), Math.Abs(a[1] - b[1])));
			double tolerance = 1e-7 * extent;

			var graph = new VoronoiGraph();
			var vertices = new List<Vector>();
			Func<double, double, Vector> vertex = (x, y) =>
			{
				Vector found = vertices.Find(v => Math.Abs(v[0] - x) <= tolerance && Math.Abs(v[1] - y) <= tolerance);
				if (found == null)
					vertices.Add(found = new Vector(x, y));
				return found;
			};

			for (int i = 0; i < sites.Count; i++)
			{
				for (int j = i + 1; j < sites.Count; j++)
				{
					// Relative to site i: the bisector is m + t * u, u the direction of (j - i) turned left.
					Vector a = sites[i], b = sites[j];
					double bx = b[0] - a[0], by = b[1] - a[1];
					double length = Math.Sqrt(bx * bx + by * by);
					double mx = bx / 2, my = by / 2, ux = -by / length, uy = bx / length;
					double lo = double.NegativeInfinity, hi = double.PositiveInfinity;

					// Keep the part of the bisector no nearer to another site c: 2 x.c <= c.c.
					for (int k = 0; k < sites.Count && lo < hi - tolerance; k++)
					{
						if (k == i || k == j)
							continue;
						double cx = sites[k][0] - a[0], cy = sites[k][1] - a[1];
						double slope = 2 * (ux * cx + uy * cy);
						double rest = cx * cx + cy * cy - 2 * (mx * cx + my * cy);
						if (Math.Abs(slope) <= tolerance * 1e-3)
						{
							if (rest < 0)
								hi = double.NegativeInfinity;
						}
						else if (slope > 0)
							hi = Math.Min(hi, rest / slope);
						else
							lo = Math.Max(lo, rest / slope);
					}
					if (lo >= hi - tolerance)
						continue;

					var edge = new VoronoiEdge { LeftData = a, RightData = b, VVertexA = Infinite, VVertexB = Infinite };
					if (!double.IsInfinity(lo))
					{
						edge.VVertexA = vertex(a[0] + mx + lo * ux, a[1] + my + lo * uy);
						if (!double.IsInfinity(hi))
							edge.VVertexB = vertex(a[0] + mx + hi * ux, a[1] + my + hi * uy);
					}
					else if (!double.IsInfinity(hi))
					{
						edge.VVertexA = vertex(a[0] + mx + hi * ux, a[1] + my + hi * uy);
						edge.LeftData = b;
						edge.RightData = a;
					}
					graph.Edges.Add(edge);
				}
			}
			return graph;
		}
	}
}
