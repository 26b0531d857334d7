// Stand-in for BenTools.Mathematics.VoronoiGraph: the edges of a Voronoi diagram.
namespace BenTools.Mathematics
{
	public class VoronoiGraph
	{
		public readonly BenTools.Data.HashSet<VoronoiEdge> Edges = new BenTools.Data.HashSet<VoronoiEdge>();
	}
}
