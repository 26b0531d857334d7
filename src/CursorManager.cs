/*
 * Keeps a list of requested cursors and shows the one with the highest enum value, falling back to
 * the NORMAL entry when the list is empty. Callers push a cursor when a mode starts and pop the
 * same value when it ends. Each push or pop re-checks the list and calls Unity's Cursor.SetCursor
 * only when the texture changes. The first instance to wake becomes the static Instance.
 */
using UnityEngine;
using System.Collections.Generic;

// Put on an always active game object

/*
* Purpose: global cursor management
*/

public class CursorManager : MonoBehaviour {
	public enum VelnotoCursors{
		NORMAL = 0,
		DRAG = 1,
		SELECTED = 2,
		ATTACK = 3,
		MOVE = 4,
		DEFEND = 5,
		ROTATE = 6,
		SCALEFORM_NORMAL = 100,
		SCALEFORM_ADD_NEW = 101,
		SCALEFORM_ADD_NEW_2 = 102
	}

	public static CursorManager Instance;

	[GameDataAttribute]
	[System.Serializable]
	public class CursorData {
		public Texture2D texture;
		public Vector2 offset;
		// mainly for quick retrieval of the enum when applying a cursor
		public CursorManager.VelnotoCursors cursor;
	}


	/// <summary>
	/// Indexed by enum value, so entry i must describe cursor i; a pushed value of 100 needs at
	/// least 101 entries.
	/// </summary>
	public List<CursorData> Cursors;

	private Texture2D currentCursorTexture;

	private List<VelnotoCursors> CursorsList;

	private CursorData defaultCursor;
	private VelnotoCursors currentCursor; 

	public VelnotoCursors CurrentCursor{
		get{
			return currentCursor;
		}
	}

	public void Awake()
	{
		if (Instance == null) {
			Instance = this;
            defaultCursor = Cursors [(int)VelnotoCursors.NORMAL];
			CursorsList = new List<VelnotoCursors>();
			// Delays the first cursor apply by one second through Unity's Invoke.
			Invoke("UpdateCursor", 1f);
		}
	}

	public void PushCursor(VelnotoCursors ucs)
	{
		CursorsList.Add (ucs);
		UpdateCursor ();
	}
	
	public void PopCursor(VelnotoCursors ucs)
	{
		// FindLast returns the matching value, or NORMAL when it is absent, and Remove then drops
		// the first equal entry, so only one of several duplicates goes per call.
		CursorsList.Remove (CursorsList.FindLast (e => e == ucs));
		UpdateCursor ();
	}

	public void UpdateCursor()
	{
		CursorData cursordata = defaultCursor;
		VelnotoCursors ucs = VelnotoCursors.NORMAL;

		foreach (VelnotoCursors dso in CursorsList) {
			// Example: a list of [DRAG, ATTACK, DRAG] picks ATTACK (3) whatever the list order.
			if (dso > ucs) {
				ucs = dso;
			}
		}

		if (ucs > 0) {
			cursordata = Cursors[(int)ucs];
		}
		// CurrentCursor is only updated here, so two cursors sharing a texture keep reporting the
		// earlier one.
		if (currentCursorTexture != cursordata.texture) {
			Cursor.SetCursor (cursordata.texture, cursordata.offset, CursorMode.Auto);
			currentCursorTexture = cursordata.texture;
			currentCursor = cursordata.cursor;
		}
	}

	public void PopAllCursors()
	{
		CursorsList.Clear ();
		UpdateCursor ();
	}
}
