/*
 * Each LateUpdate moves this transform to a screen anchor, chosen by the two docking settings,
 * plus an offset. Y grows downward here: Top is 0 and Bottom is the screen height. For example,
 * Center/Center on a 1920x1080 screen with offset (10,20) and local scale 2 gives (980,560,0).
 */
using UnityEngine;

public class UIDocking : MonoBehaviour
{
	public enum HorizontalDocking
	{
		Left, Center, Right
	}
	public HorizontalDocking horizontalDock;
	public enum VerticalDocking
	{
		Top,Center, Bottom
	}
	public VerticalDocking verticalDock;
	public Vector2 offset;
	public bool scaleOffsetToo = true;

	// Use this for initialization
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void LateUpdate ()
	{
		float w = Screen.width;
		float h = Screen.height;
		Vector3 p = Vector3.zero;
		if(horizontalDock ==  HorizontalDocking.Left) {
			p.x = 0f;
		} else if (horizontalDock == HorizontalDocking.Center) {
			p.x = w / 2f;
		} else if (horizontalDock == HorizontalDocking.Right) {
			p.x = w;
		}

		if(verticalDock ==  VerticalDocking.Top) {
			p.y = 0f;
		} else if (verticalDock == VerticalDocking.Center) {
			p.y = h / 2f;
		} else if (verticalDock == VerticalDocking.Bottom) {
			p.y = h;
		}
		
		// The offset is multiplied by local scale only when scaleOffsetToo is set; otherwise it is
		// used as is.
		p.x  += offset.x * (scaleOffsetToo ? transform.localScale.x : 1f);
		p.y += offset.y * (scaleOffsetToo ? transform.localScale.y : 1f);
		
		transform.position = p;
	}
}
