/*
 * Every frame, scales the Ambient color by one minus a Mie phase value taken from the angle
 * between the sun's and the camera's forward directions. It writes that color to the sun light and
 * to the scene's ambient light, and the Fog color to the scene fog. When OnShader is set and a sky
 * material is assigned, it also sends Fog and Ambient to the sky shader. Without cam, Sun and
 * initScrp it only logs a warning.
 */
using UnityEngine;

public class Ambient_Fog_Ctr : MonoBehaviour
{
	public Light Sun;

	public Camera cam;

	public Material sky;

	public Init initScrp;

	public Color Ambient = default(Color);

	public Color Fog = default(Color);

	public bool OnShader = true;

	private void Start()
	{
	}

	private float MiePhase(float fCos, float fCos2, float g, float g2)
	{
		return 1.5f * ((1f - g2) / (2f + g2)) * (1f + fCos2) / Mathf.Pow(1f + g2 - 2f * g * fCos, 1.5f);
	}

	private void Update()
	{
		if (!this.cam || !this.Sun || !this.initScrp)
		{
			Debug.LogWarning("Sun,Init script or Camera not set on the script!!!");
			return;
		}
		// Cosine of the angle between sun and view directions; a transform's forward is unit
		// length, so the division leaves it unchanged.
		float sunCameraCos = Vector3.Dot(this.Sun.transform.forward, this.cam.transform.forward) / Vector3.Magnitude(this.cam.transform.forward);
		float fCos = sunCameraCos * sunCameraCos;
		float ambientFactor = 1f - this.MiePhase(sunCameraCos, fCos, this.initScrp.m_g, this.initScrp.m_g * this.initScrp.m_g);
		Debug.Log(ambientFactor);
		Color color = this.Ambient;
		// The 0.1 floor keeps the light from going black or negative where the phase value reaches
		// or passes 1.
		color *= Mathf.Max(0.1f, ambientFactor);
		if (this.OnShader && this.sky)
		{
			this.sky.SetColor("_RayColor", this.Fog);
			this.sky.SetColor("_MieColor", this.Ambient);
		}
		this.Sun.color = color;
		RenderSettings.fogColor = this.Fog;
		RenderSettings.ambientLight = color;
	}
}
