/*
 * Every frame, measures how far the main camera is from this object, or only the height difference
 * when useVerticalDist is set. It clamps that distance into the band from minDistance to
 * maxDistance and maps it to 1 at the near edge and 0 at the far edge. fadeCurve shapes the
 * result, which then blends the light from its starting color toward fadeToColor and scales the
 * flare brightness, in reverse when invertFlareFade is set. Start must run first so the starting
 * color and full brightness are captured.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class FlareFader : MonoBehaviour
{
	public float minDistance = 1f;

	public float maxDistance = 20f;

	public AnimationCurve fadeCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

	public Color fadeToColor = Color.black;

	public float fadeToBrightnessFull = 1f;

	public bool useVerticalDist;

	public bool invertFlareFade;

	private Light cLight;

	private LensFlare flare;

	private Camera cam;

	private Color origColor;

	private void Start()
	{
		this.cLight = base.GetComponent<Light>();
		if (this.cLight != null)
		{
			this.origColor = this.cLight.color;
		}
		this.flare = base.GetComponent<LensFlare>();
		if (this.flare != null)
		{
			// Replaces the Inspector value with the flare's own starting brightness, which becomes
			// the full-scale brightness.
			this.fadeToBrightnessFull = this.flare.brightness;
		}
	}

	private void Update()
	{
		this.cam = Camera.main;
		if (this.cam == null)
		{
			return;
		}
		float fadeRange = this.maxDistance - this.minDistance;
		Vector3 vector = this.cam.transform.position - base.transform.position;
		float distance = vector.magnitude;
		if (this.useVerticalDist)
		{
			distance = this.cam.transform.position.y - base.transform.position.y;
		}
		distance -= this.minDistance;
		if (distance < 0f)
		{
			distance = 0f;
		}
		if (distance > fadeRange)
		{
			distance = fadeRange;
		}
		// Example: with min 1, max 20 and distance 10.5, the range is 19, the shifted distance is
		// 9.5, and time is 1 - 0.5 = 0.5.
		float time = 1f - distance / fadeRange;
		float d = this.fadeCurve.Evaluate(time);
		if (this.cLight != null)
		{
			this.cLight.color = Color.Lerp(this.origColor, this.fadeToColor, d);
		}
		if (this.flare != null)
		{
			if (this.invertFlareFade)
			{
				this.flare.brightness = (1f - d) * this.fadeToBrightnessFull;
			}
			else
			{
				this.flare.brightness = d * this.fadeToBrightnessFull;
			}
		}
	}
}
