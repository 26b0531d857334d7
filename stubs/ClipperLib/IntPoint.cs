// Stand-in for ClipperLib's IntPoint (the integer point of the clipping library): only what the game uses.
namespace ClipperLib
{
	public struct IntPoint
	{
		public long X;
		public long Y;

		public IntPoint(long x, long y)
		{
			X = x;
			Y = y;
		}
	}
}
