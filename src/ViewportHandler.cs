/*
 * Every frame, sizes this camera's viewport from a rect given in native-resolution pixels. The
 * rect can be anchored right or bottom and scaled to the real screen. The resulting pixel rect is
 * stored in finalRect with a top-left origin.
 */
using UnityEngine;

public class ViewportHandler : MonoBehaviour
{
	
	public int x = 0;
	public int y = 0;

	public bool anchorOnBottom = false;
	public bool anchorOnRight = false;
	
	public int width = 200;
	public int height = 200;
	
	public bool scaleCamera = true;
	public int nativeResolutionWidth = 1920;
	public int nativeResolutionHeight = 1080;
	
	public Rect finalRect = new Rect();
	
	void Start () 
	{
	
	}
	void Update () 
	{
        float screenWidth = Screen.width;
        float screenHeight = Screen.height;

		int tmpX = x;

        
        if(anchorOnRight)
        {
			tmpX = nativeResolutionWidth - x - width;
		}
		
		int tmpY = y;
		int tmpW = width;
		int tmpH = height;
		
		if(scaleCamera)
		{
			// Integer maths multiplies then divides and truncates: a width of 200 on a 1280-pixel
			// screen becomes 200*1280/1920 = 133.
			tmpX = tmpX * (int)screenWidth/nativeResolutionWidth;
			tmpY = y * (int)screenHeight/nativeResolutionHeight;
			tmpW = width * (int)screenWidth/nativeResolutionWidth;
			tmpH = height * (int)screenHeight/nativeResolutionHeight;
		}

		finalRect.x = tmpX;
		finalRect.y = anchorOnBottom ? Screen.height - tmpY - tmpH : tmpY;
		finalRect.width = tmpW;
		finalRect.height = tmpH;
		
		float rectX = tmpX/screenWidth;
		float rectW = tmpW/screenWidth;
		float rectZ = tmpH/screenHeight;
		float rectY;
		
		if (anchorOnBottom == false)
		{
        	// Camera rects start at the bottom, so a top-anchored rect is flipped here, while
        	// finalRect above keeps a top-left origin.
        	rectY = (screenHeight - tmpH - tmpY) / screenHeight;
	    }
        else
        {
           rectY = (tmpY) / screenHeight;
        }
        
        Rect rr = GetComponent<Camera>().rect;
        rr.x = rectX;
        rr.y = rectY;
        rr.width = rectW;
        rr.height = rectZ;
        GetComponent<Camera>().rect = rr;
        
	}
}
