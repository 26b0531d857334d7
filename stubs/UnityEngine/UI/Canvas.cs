// Stand-in for the engine's UI canvas components (plain placeholders: they hold their values; nothing is drawn).
namespace UnityEngine
{
	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

	public sealed class Canvas : Behaviour
	{
		public RenderMode renderMode;
		public Camera worldCamera;
	}

	public sealed class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
	}

	public sealed class CanvasRenderer : Component
	{
		public void SetMaterial(Material material, Texture texture) { }
	}
}
