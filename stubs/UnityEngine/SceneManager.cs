// Stand-in for the engine (UnityEngine.SceneManagement): SceneManager; loads go through EngineHost's scene set-ups.
namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		public static Scene GetActiveScene() { return new Scene { name = EngineHost.s_ActiveScene }; }

		public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
		{
			EngineHost.QueueSceneLoad(sceneName, mode == LoadSceneMode.Additive);
		}

		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
		{
			return EngineHost.QueueSceneLoad(sceneName, mode == LoadSceneMode.Additive);
		}
	}
}
