// Stand-in for the engine (UnityEngine): Space, the coordinate space a transform moves in.
namespace UnityEngine
{
	public enum Space
	{
		World = 0,
		Self = 1
	}
}
