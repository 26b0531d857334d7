// Stand-in for the engine's immediate-mode GUI (plain placeholder: draws nothing, buttons are never
// clicked, controls give back the value they were given; styles and skins hold their values).
namespace UnityEngine
{
	public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, ScrollWheel = 6, Repaint = 7 }

	public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }

	public enum ScaleMode { ScaleToFit = 2 }

	public class Event
	{
		/// <summary>
		/// Stays a Repaint event unless code assigns it, unlike Unity, which sets it to each event
		/// being processed.
		/// </summary>
		public static Event current { get; set; } = new Event { type = EventType.Repaint };
		public EventType type;
		public int button;
		public KeyCode keyCode;
		public char character;
		public bool shift;
		public Vector2 delta;
	}

	public class GUIContent
	{
		public string text;
		public string tooltip;
		public Texture image;
		public GUIContent(string text) { this.text = text; }
		public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
	}

	public class GUIStyleState
	{
		public Color textColor;
	}

	public class GUIStyle
	{
		public int fontSize;
		public Font font;
		public TextAnchor alignment;
		public GUIStyleState normal = new GUIStyleState();

		public GUIStyle() { }

		public GUIStyle(GUIStyle other)
		{
			fontSize = other.fontSize;
			font = other.font;
			alignment = other.alignment;
			normal = new GUIStyleState { textColor = other.normal.textColor };
		}

		/// <summary>
		/// Always zero, unlike Unity, which measures the content in this style.
		/// </summary>
		public Vector2 CalcSize(GUIContent content) { return Vector2.zero; }
	}

	public class GUISkin : Object
	{
		public GUIStyle box = new GUIStyle();
		public GUIStyle label = new GUIStyle();
		public GUIStyle button = new GUIStyle();
	}

	public sealed class GUILayoutOption { }

	public static class GUI
	{
		public static Color color = Color.white;
		public static Color contentColor = Color.white;
		public static bool enabled = true;
		public static Matrix4x4 matrix = Matrix4x4.identity;
		public static GUISkin skin = new GUISkin();

		public static void Label(Rect position, string text) { }
		public static void Label(Rect position, string text, GUIStyle style) { }
		public static void Box(Rect position, string text) { }
		public static void Box(Rect position, string text, GUIStyle style) { }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { }
		public static bool Button(Rect position, string text) { return false; }
		public static bool Button(Rect position, GUIContent content, GUIStyle style) { return false; }
		public static bool Toggle(Rect position, bool value, string text) { return value; }
		public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return value; }
		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
		public static void EndScrollView() { }
	}

	public static class GUILayout
	{
		public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
		public static void Label(string text, params GUILayoutOption[] options) { }
		public static bool Button(string text, params GUILayoutOption[] options) { return false; }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return value; }
		public static void Space(float pixels) { }
		public static void BeginArea(Rect screenRect) { }
		public static void EndArea() { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void EndVertical() { }
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView() { }
	}

	public static class GUIUtility
	{
		/// <summary>
		/// Both leave GUI.matrix unchanged, unlike Unity, which multiplies a rotation or scale
		/// about the pivot into it.
		/// </summary>
		public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { }
	}

	public class TextEditor
	{
		public GUIContent content;
		public void SelectAll() { }
		/// <summary>
		/// Does nothing, unlike Unity, which copies the selected text to the system clipboard.
		/// </summary>
		public void Copy() { }
	}
}
