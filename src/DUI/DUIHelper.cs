/*
 * Holds the shared colours and GUI styles that DUI widgets fall back on. It also provides helpers
 * that draw a box and open a GUILayout area over the same rect. StartDUI builds the styles once,
 * and every GUIBeginBoxContainer overload calls it on first use. Each begin call must be matched
 * by GUIEndBoxContainer.
 */
using UnityEngine;

namespace DUI {
  public static class DUIHelper {
    public static Color hoverColor = Color.white;
    /// <summary>
    /// Hover colours keep full white or red but vary alpha: 0.6 for hovered children, 0.3 when not
    /// hovered, 0.2 for disabled and not hovered.
    /// </summary>
    public static Color hoverChildColor = new Color(1, 1, 1, 0.6f);
    public static Color notHoverColor = new Color(1, 1, 1, 0.3f);
    public static Color hoverAndDisabledColor = Color.red;
    public static Color notHoverAndDisabledColor = new Color(1, 0, 0, 0.2f);
    public static GUIStyle boxStyle = null;
    public static GUIStyle buttonStyle = null;
    public static GUIStyle labelStyle = null;
    /// <summary>
    /// Guards StartDUI so the styles are built only on the first call.
    /// </summary>
    private static bool started = false;

    public static void StartDUI() {
      if (!started) {
        started = true;

        // Copies the skin's box, button and label styles, which Unity only provides during GUI
        // code; until this runs, the three style fields stay null.
        boxStyle = new GUIStyle(GUI.skin.box);
        buttonStyle = new GUIStyle(GUI.skin.button);
        labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.alignment = TextAnchor.MiddleCenter;
      }
    }

    public static  void GUIBeginBoxContainer(Rect boxRect, string title, GUIStyle guiStyle) {
      if (!started) {
        StartDUI();
      }

      // The layout area covers exactly the box's rect, so content laid out after this call is
      // placed inside the drawn box.
      Rect area = new Rect(boxRect.x, boxRect.y, boxRect.width, boxRect.height);
      GUI.Box(boxRect, title, guiStyle);
      GUILayout.BeginArea(area);
    }

    public static  void GUIBeginBoxContainer(Rect boxRect, GUIContent content, GUIStyle guiStyle) {
      if (!started) {
        StartDUI();
      }

      Rect area = new Rect(boxRect.x, boxRect.y, boxRect.width, boxRect.height);
      GUI.Box(boxRect, content, guiStyle);
      GUILayout.BeginArea(area);
    }

    public static  void GUIBeginBoxContainer(Rect boxRect, string title) {
      if (!started) {
        StartDUI();
      }

      Rect area = new Rect(boxRect.x, boxRect.y, boxRect.width, boxRect.height);
      GUI.Box(boxRect, title);
      GUILayout.BeginArea(area);
    }

    /// <summary>
    /// Closes the area opened by any GUIBeginBoxContainer overload.
    /// </summary>
    public static  void GUIEndBoxContainer() {
      GUILayout.EndArea();
    }

  }
}
