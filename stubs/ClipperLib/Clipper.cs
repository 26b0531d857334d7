// Stand-in for ClipperLib's Clipper (polygon boolean operations): the calls the game makes, done by Clipper2's Clipper64.
using System.Collections.Generic;
using System.Linq;
using C2 = Clipper2Lib;

namespace ClipperLib
{
	public class Clipper
	{
		private readonly C2.Clipper64 clipper = new C2.Clipper64();

		public void AddPaths(List<List<IntPoint>> paths, PolyType polyType, bool closed)
		{
			C2.Paths64 converted = ToPaths64(paths);
			if (!closed)
				clipper.AddOpenSubject(converted);
			else if (polyType == PolyType.ptSubject)
				clipper.AddSubject(converted);
			else
				clipper.AddClip(converted);
		}

		/// <summary>Clipper2 has one fill rule for both sets; the subject's is used.</summary>
		public bool Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType subjFillType, PolyFillType clipFillType)
		{
			var result = new C2.Paths64();
			bool succeeded = clipper.Execute((C2.ClipType)((int)clipType + 1), (C2.FillRule)(int)subjFillType, result);
			solution.Clear();
			solution.AddRange(FromPaths64(result));
			return succeeded;
		}

		public void Clear()
		{
			clipper.Clear();
		}

		internal static C2.Paths64 ToPaths64(List<List<IntPoint>> paths)
		{
			return new C2.Paths64(paths.Select(path => new C2.Path64(path.Select(p => new C2.Point64(p.X, p.Y)))));
		}

		internal static IEnumerable<List<IntPoint>> FromPaths64(C2.Paths64 paths)
		{
			return paths.Select(path => path.Select(p => new IntPoint(p.X, p.Y)).ToList());
		}
	}
}
