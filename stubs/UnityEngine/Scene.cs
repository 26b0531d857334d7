// Stand-in for the engine (UnityEngine.SceneManagement): Scene (its name).
namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
	}
}
