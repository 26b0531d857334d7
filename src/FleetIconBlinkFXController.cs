/*
 * Fades a fleet icon's ship renderer in or out by driving the shader float "_BlinkFX" each frame
 * while a separate blink prefab is shown. Setup must run first, because every fade reads the
 * renderer from the stored common object. A start method turns the blink prefab on and begins the
 * fade. Update steps the progress value until it reaches its end, then the matching end method
 * turns the prefab off. The optional callback is told when each fade starts and when it ends.
 */
using UnityEngine;

// Script to make one object appear showing a transparent VISUALFX prefab and blink the other way around.
// expects Prefab with Mesh and Material    
public class FleetIconBlinkFXController: MonoBehaviour
{
    public GameObject blinkPrefab; // obj containing blinkfx script
    public float duration = 0.4f;
	
	private bool visible = false;
	private bool showing = false;
	private bool hiding = false;
	/// <summary>
	/// Value written to "_BlinkFX": a show fade runs it from 1 down to 0, and a hide fade runs it
	/// from 0 up to 1.
	/// </summary>
	private float progress = 1f;
	private FleetIconCommon common;
	private FleetIconVisibilityChanged feedbackCallback;
	
	public bool Visible
	{
		get { return visible; }
	}
	
	public void Setup(FleetIconCommon common, FleetIconVisibilityChanged callback)
	{
		this.feedbackCallback = callback;
		this.common = common;
	}
	
	void Update()
	{
	    if (showing)
	    {
	        // The value is written before it is stepped, so the end method writes the exact
	        // endpoint. With duration 0.4 and a frame of about 0.0167 s, progress moves about
	        // 0.042 per frame, so a fade lasts roughly 24 frames.
	        if (duration > 0)
	            if (progress > 0f)
	            {
	                common.shipRenderer.material.SetFloat("_BlinkFX", progress);
	                progress -= Time.deltaTime / duration;
	            }
	            else
	            {
	                EndShowFX();
	            }
	    }

	    if (hiding)
	    {
	        if (duration > 0)
	            if (progress < 1f)
	            {
	                common.shipRenderer.material.SetFloat("_BlinkFX", progress);
	                progress += Time.deltaTime / duration;
	            }
	            else
	            {
	                EndHideFX();
	            }
	    }
	}

	public void StartShowFX()
	{
		// The flag changes when the fade starts, so Visible reports the target state while the
		// fade is still running.
		visible = true;
		
		blinkPrefab.gameObject.SetActive(true);
		common.shipRenderer.enabled = true;

        progress = 1.0f;
		showing = true;
		hiding = false;
		
		if(feedbackCallback != null)
		{
			feedbackCallback.OnBecomingVisibleByPixelRadar();
		}
	}
	
	public void EndShowFX()
	{
		progress = 0f;
	    common.shipRenderer.material.SetFloat("_BlinkFX", progress);
        blinkPrefab.gameObject.SetActive(false);
        common.shipRenderer.enabled = true;
		showing = false;
		
		if(feedbackCallback != null)
		{
			feedbackCallback.OnSetFullyVisibleByPixelRadar();
		}
	}
	
	public void StartHideFX()
	{
		visible = false;
		blinkPrefab.gameObject.SetActive(true);

        progress = 0;
		hiding = true;
		showing = false;
		
		if(feedbackCallback != null)
		{
			feedbackCallback.OnBecomingInvisibleByPixelRadar();
		}
	}
	
	public void EndHideFX()
	{
	    progress = 1.0f;
	    common.shipRenderer.material.SetFloat("_BlinkFX", progress);
        // A hide ends with the renderer disabled, while a show ends with it enabled.
        common.shipRenderer.enabled = false;
	    blinkPrefab.gameObject.SetActive(false);
		hiding = false;
		
		if(feedbackCallback != null)
		{
			feedbackCallback.OnSetFullyInvisibleByPixelRadar();
		}
	}
	
	public void SetupVisibility(bool visible)
	{
		// Sets only the flag: no fade runs, and neither the renderer nor the callback is touched.
		this.visible = visible;
	}
}
