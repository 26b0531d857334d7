/*
 * Animates a planet's look on two separate tracks: a uniform scale that grows from 0 to 1, and a
 * surface fade value written into the renderer's material, plus an optional particle effect
 * object. Discover and StartRevealSurfaceAnimation start these tracks and enable the component,
 * while the Force methods jump straight to an end state. Update moves each active track forward by
 * deltaTime times its speed and clamps it at the target. Once both tracks are idle and the effect
 * has finished, it disables itself, so it does no work between animations.
 */
using UnityEngine;

public class ArtPlanetFade : MonoBehaviour {
	
	public Renderer render;
	public float fadeSpeed = 3.0f;
	public float scaleSpeed = 2.0f;
	private float currFade = 0.0f; 
	private float finalScale;
	private float currScale = 0.0f;
	public LightSet lightset;
	private bool animSurface;
	private bool animScale;

	public GameObject FX;
	
	public bool Discovered
	{
		get { return currScale >= 1.0f; }
	}
	
	public bool SurfaceRevealed
	{
		get { return currFade >= 1.0f;}
	}

	public void Discover() {

		animScale = true;
		currScale = 0;
		finalScale = 1.0f;
		this.transform.localScale = Vector3.one * currScale;
		this.enabled = true;
	}
	
	public void ForceDiscovered() {
		
		animScale = false;
		currScale = 1;
		finalScale= 1;
		this.transform.localScale = Vector3.one * currScale;
	}
	
	public void ForceUndiscovered() {
		animScale = false;
		currScale = 0;
		this.transform.localScale = Vector3.one * currScale;
		this.enabled = true;
	}
	
	public void StartRevealSurfaceAnimation() {
		animSurface = true;
		currFade = 0.0f;
		if(FX != null)
			FX.SetActive(true);
		SetFade(currFade);

		this.enabled = true;
	}
	
	public void ForceSurfaceRevealed() {
		currFade = 1.0f;
		SetFade(currFade);
		if(FX != null)
			FX.SetActive(false);
	}
	
	public void ForceSurfaceHided() {
		animSurface = false;
		currFade = 0.0f;
		if(FX != null)
			FX.SetActive(false);
		SetFade(currFade);
	}

	void Update () {
		if(animScale) {
			float delta = Time.deltaTime * scaleSpeed;
			// Snaps to the target when the next step would reach or pass it. With scaleSpeed 2 at
			// 60 fps, delta is about 0.033, so growing from 0 to 1 takes about 30 frames and the
			// last step lands exactly on finalScale instead of overshooting.
			if(currScale >= (finalScale - delta))
			{
				currScale =  finalScale;
				animScale = false;
			}
			else
				currScale += delta;
			this.transform.localScale = Vector3.one * currScale;
		}
		
		// Turns the effect object off once its particle system has no live particles left; the FX
		// object must carry a ParticleSystem for this call.
		if(FX != null && FX.activeSelf && !FX.GetComponent<ParticleSystem>().IsAlive())
			FX.SetActive(false);
		
		if(animSurface) {
			float delta = Time.deltaTime * fadeSpeed;
			if(currFade >= (1.0f - delta))
			{
				currFade = 1.0f;
				animSurface = false;
			}
			else
				currFade += delta;
			
			SetFade(currFade);
		}
		
		// Disables itself only when neither track is running and no effect is still showing; each
		// start method sets enabled again.
		if(!animScale && !animSurface)
		if( (FX == null || !FX.activeSelf) )
			this.enabled = false;
	}
	
	private void SetFade(float value)
	{
		if(render != null)
		{
			render.material.SetFloat("_UnknownStep", currFade); 
		}
	}
}
