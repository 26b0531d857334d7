// Stand-in for the engine (UnityEngine): ThreadPriority (background loading priority; AboveNormal is a name the game uses).
namespace UnityEngine
{
	public enum ThreadPriority
	{
		Low = 0,
		BelowNormal = 1,
		AboveNormal = 3,
		High = 4
	}
}
