/*
 * Pillarboxes screens wider than 16:9: Start points the canvas at the camera tagged UICamera, and
 * Update enables the canvas and sizes two bars to fill the extra width, or disables the canvas
 * otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class UltraWideBlackBars : MonoBehaviour 
{
	
	Rect TexturePos;
	Rect TexturePos2;

    public Image BlackBarLeft;
    public Image BlackBarRight;
	
	// Use this for initialization
	void Start () {
		
		GameObject OJ = GameObject.FindGameObjectWithTag("UICamera");
		if( GetComponent<Canvas>() && OJ != null )
		{
			Canvas Cv = GetComponent<Canvas>();
			Cv.worldCamera = OJ.GetComponent<Camera>();
		}
		
	}
	
	// Update is called once per frame
	void Update () {

        int ResWidth = Screen.width;
        int ResHeight = Screen.height;


        float AspRatio = (float)ResWidth / ResHeight;

        if (AspRatio > (16.0f / 9.0f) && BlackBarLeft && BlackBarRight)
        {
            GetComponent<Canvas>().enabled = true;

            // For a 3440 by 1440 screen the 16:9 width is 2560, leaving 880 pixels, so each bar is
            // 440 wide.
            float Corrected = (ResHeight / 9.0f) * 16;

            float BorderWidth = (ResWidth - Corrected) / 2;

            BlackBarLeft.rectTransform.sizeDelta = new Vector2(BorderWidth, ResHeight);
            BlackBarRight.rectTransform.sizeDelta = new Vector2(BorderWidth, ResHeight);
        }
        else
        {
            GetComponent<Canvas>().enabled = false;
        }
		
	}
	
}
