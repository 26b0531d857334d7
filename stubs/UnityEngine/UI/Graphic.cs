// Stand-in for the engine's uGUI graphics: Graphic, Image, RawImage, Text (plain placeholders: they hold their values; nothing is drawn).
namespace UnityEngine.UI
{
	public abstract class Graphic : EventSystems.UIBehaviour
	{
		static Material defaultMaterial;
		public Color color = Color.white;
		public bool raycastTarget = true;
		public Material material;

		public static Material defaultGraphicMaterial { get { return defaultMaterial ?? (defaultMaterial = new Material((Shader)null)); } }

		public RectTransform rectTransform { get { return transform as RectTransform; } }
	}

	public class Image : Graphic
	{
		public Sprite sprite;
		public float fillAmount = 1f;

		public void SetNativeSize() { }
	}

	public class RawImage : Graphic
	{
		public Texture texture;

		public Texture mainTexture { get { return texture; } }
	}

	public class Text : Graphic
	{
		public string text = "";
		public Font font;
		public int fontSize = 14;
		public int resizeTextMaxSize = 40;
	}
}
