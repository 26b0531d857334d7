/*
 * Copies the camera image into target, with an extra mat pass into downsample, and passes it
 * straight to dest when target is unset.
 */
using UnityEngine;

public class BlitToRT : MonoBehaviour {
	public RenderTexture target;
	public RenderTexture downsample;
	public Material mat;
	
	void OnRenderImage(RenderTexture src, RenderTexture dest)
	{
		if(target)
		{
			if(mat)
			{
				Graphics.Blit(src, downsample, mat);
			}
			Graphics.Blit(src, target);
		}
		else
		{
			Graphics.Blit(src, dest);
		}
	}
}
