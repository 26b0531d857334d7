// Stand-in for the engine (UnityEngine): AsyncOperation, waited on by a coroutine until isDone.
namespace UnityEngine
{
	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; }
		public float progress { get; internal set; }
		public bool allowSceneActivation { get; set; } = true;
	}
}
