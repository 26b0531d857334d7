// Stand-in for the engine (UnityEngine): ScriptableObject, a data object outside any scene.
namespace UnityEngine
{
	public class ScriptableObject : Object
	{
	}
}
