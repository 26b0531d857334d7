// Stand-in for the engine (UnityEngine): YieldInstruction, base of what a coroutine may yield.
namespace UnityEngine
{
	public class YieldInstruction
	{
	}
}
