/*
 * Runs the rendered camera image through an outline material each frame, passing it a flip vector,
 * colour and iteration count; with no material the image is copied unchanged.
 */
using UnityEngine;

public class CameraPostFX : MonoBehaviour {
	
	public Material material;
	public Color outlineColor;
	public Camera cam;
	
	public int lineIter;
	
	

	void OnRenderImage (RenderTexture source, RenderTexture destination) {
		if (material!=null){
			//Flip Fix
			Vector2 flip = Vector2.one;
			// With antialiasing off, the flip vector becomes (0, -1) instead of (1, 1).
			if (QualitySettings.antiAliasing == 0) {
				flip.x = 0;
				flip.y = -1;
			}
			material.SetVector("_Flip", flip);
			material.SetColor("_OutColors", outlineColor);
			material.SetInt("_IterGlow", lineIter);
			Graphics.Blit (source, destination, material);
		} else {
			Graphics.Blit(source, destination);	
		}	
	}
}
