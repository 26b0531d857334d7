// Stand-in for the engine (UnityEngine): RuntimePlatform.
namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXPlayer = 1,
		LinuxPlayer = 13
	}
}
