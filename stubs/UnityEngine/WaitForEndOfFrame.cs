// Stand-in for the engine (UnityEngine): WaitForEndOfFrame.
namespace UnityEngine
{
	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}
}
