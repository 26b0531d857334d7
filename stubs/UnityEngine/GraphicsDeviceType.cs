// Stand-in for the engine (UnityEngine.Rendering): GraphicsDeviceType, for SystemInfo.
namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType
	{
		Null = 4
	}
}
