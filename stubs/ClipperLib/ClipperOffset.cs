// Stand-in for ClipperLib's ClipperOffset (growing/shrinking polygons): the calls the game makes, done by Clipper2's ClipperOffset.
using System.Collections.Generic;
using System.Linq;
using C2 = Clipper2Lib;

namespace ClipperLib
{
	public class ClipperOffset
	{
		private readonly C2.ClipperOffset offset;

		public ClipperOffset(double miterLimit, double arcTolerance)
		{
			offset = new C2.ClipperOffset(miterLimit, arcTolerance, false, false);
		}

		public void AddPaths(List<List<IntPoint>> paths, JoinType joinType, EndType endType)
		{
			C2.JoinType join = joinType == JoinType.jtRound ? C2.JoinType.Round : joinType == JoinType.jtMiter ? C2.JoinType.Miter : C2.JoinType.Square;
			offset.AddPaths(Clipper.ToPaths64(paths), join, (C2.EndType)(int)endType);
		}

		public void Execute(ref List<List<IntPoint>> solution, double delta)
		{
			var result = new C2.Paths64();
			offset.Execute(delta, result);
			// Gives solution a new list, unlike ClipperLib, which clears and refills the list
			// passed in.
			solution = Clipper.FromPaths64(result).ToList();
		}
	}
}
