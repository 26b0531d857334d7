// Stand-in for the engine (UnityEngine): ThreadPriority (background loading priority).
namespace UnityEngine
{
	public enum ThreadPriority
	{
		Low = 0,
		BelowNormal = 1,
		High = 4
	}
}
