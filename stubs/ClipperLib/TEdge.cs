// Stand-in for ClipperLib's TEdge: only named as a field type by the library's internal classes in src/ClipperLib.
namespace ClipperLib
{
	internal class TEdge
	{
	}
}
