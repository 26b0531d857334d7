/*
 * Passes each rendered frame to the screen and, when target is set, copies it there too, first
 * filling target with black if clear is on.
 */
using UnityEngine;

public class CameraGlow : MonoBehaviour {
	public RenderTexture target;
	public Shader shader;
	public bool clear;
	
	Texture2D black;
	Camera c;
	
	void Awake()
	{
		c = gameObject.GetComponent<Camera>();
		// One-pixel black texture; blitting it stretches it over the whole target.
		black = new Texture2D(1,1);
		black.SetPixel(0,0,Color.black);
		black.Apply();
	}
	
	void OnRenderImage(RenderTexture src, RenderTexture dest)
	{
		c.SetReplacementShader(shader,null);
		Graphics.Blit(src, dest);
		if(target)
		{
			if(clear)
			{
				Graphics.Blit(black, target);
			}
			Graphics.Blit(src, target);	
		}
	}
}
