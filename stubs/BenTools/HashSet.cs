// Stand-in for BenTools.Data.HashSet (the Voronoi library's own set type): an enumerable set.
namespace BenTools.Data
{
	public class HashSet<T> : System.Collections.Generic.HashSet<T>
	{
	}
}
