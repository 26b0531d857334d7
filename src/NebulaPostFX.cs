/*
 * Blits the camera image through a material that also samples RT as _Nebula; with no material,
 * nothing is blitted.
 */
using UnityEngine;

public class NebulaPostFX : MonoBehaviour {
	
	public Material material;
	public RenderTexture RT;

	void OnRenderImage (RenderTexture source, RenderTexture destination) {
		if (material!=null){
			material.SetTexture("_Nebula", RT);
			Graphics.Blit (source, destination, material);
		}
	}
}
