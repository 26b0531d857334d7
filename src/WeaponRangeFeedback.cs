/*
 * Draws floating out-of-range labels over world positions: callers Add text entries, OnGUI draws
 * each one on every GUI pass in the component's textColor, and Clear removes them all.
 */
using UnityEngine;
using System.Collections.Generic;

public class WeaponRangeText
{
    public string text;
    public Color textColor;
    public Vector3 pos;
    public float offset;
    public WeaponRangeText(string text, Color textColor, Vector3 pos, float offset)
    {
        this.text = text;
        this.textColor = textColor;
        this.pos = pos;
        this.offset = offset;
    }
}
// WeaponRangeFeedback class is used to give feedback to the player about the out of range attempts they are making on weapon attacks
public class WeaponRangeFeedback : MonoBehaviour 
{
    public Color textColor = Color.red;
    private List<WeaponRangeText> rangeTextList;
    public GUIStyle fontStyle;
    public float offset;
    

    void Start ()
    {
        rangeTextList = new List<WeaponRangeText>();

    }
	
	void Update ()
    {
	
	}

    void OnGUI()
    {
        foreach (var rt in rangeTextList)
        {
            GUI.color = textColor;
            Vector3 pos = Camera.main.WorldToScreenPoint(rt.pos);
            // WorldToScreenPoint counts y from the bottom while GUI counts from the top, so y is
            // flipped and then lifted by the entry's offset.
            pos.y = Screen.height - pos.y;
            pos.y -= rt.offset;
            // The 100x100 rect is centered on the projected point.
            GUI.Label(new Rect(pos.x - 50, pos.y - 50, 100, 100), rt.text, fontStyle);
        }
    }

    public void Add( WeaponRangeText rt )
    {
        rangeTextList.Add(rt);
    }

    public void Clear()
    {
        rangeTextList.Clear();
    }
}
