/*
 * Keeps a copy of Unity's global RenderSettings in serialized fields and writes it back whenever
 * the component is enabled. Apply copies the fields into RenderSettings, and Grab does the
 * reverse, capturing the current scene values. Ambient colors follow ambientMode: the three
 * gradient colors are written only for Trilight, the single ambientLight only for Flat, and none
 * for other modes.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;


[Serializable]
public class RenderSettingsApply : MonoBehaviour
{
	
	public AmbientMode ambientMode = AmbientMode.Flat;
	public bool fog;
	public Color fogColor = Color.grey;
	public FogMode fogMode = FogMode.ExponentialSquared;
	public float fogDensity = 0.01f;
	public float linearFogStart;
	public float linearFogEnd = 300f;
	public Color ambientLight = new Color(0.2f, 0.2f, 0.2f);
	public Color skyColor = new Color(0.2f, 0.2f, 0.2f);
	public Color equatorColor = new Color(0.2f, 0.2f, 0.2f);
	public Color groundColor = new Color(0.2f, 0.2f, 0.2f);
	public Material skyboxMaterial;
	public float haloStrength = 0.5f;
	public float flareStrenght = 1f;
	public float flareFadeSpeed = 3f;
	public virtual void Awake()
	{
	}

	/// <summary>
	/// OnEnable runs on every enable, including the first activation, so re-enabling the object
	/// reapplies its stored settings.
	/// </summary>
	public void OnEnable()
	{
		Apply();
	}

	public void Apply()
	{

		RenderSettings.ambientMode = ambientMode;
		RenderSettings.fog = fog;
		RenderSettings.fogColor = fogColor;
		RenderSettings.fogMode = fogMode;
		RenderSettings.fogDensity = fogDensity;
		// The start and end distances only affect Linear fog, while fogDensity drives the
		// exponential modes.
		RenderSettings.fogStartDistance = linearFogStart;
		RenderSettings.fogEndDistance = linearFogEnd;
		RenderSettings.skybox = skyboxMaterial;

		RenderSettings.haloStrength = haloStrength;
		RenderSettings.flareFadeSpeed = flareFadeSpeed;
		if (ambientMode == AmbientMode.Trilight)
		{
			RenderSettings.ambientSkyColor = skyColor;
			RenderSettings.ambientEquatorColor = equatorColor;
			RenderSettings.ambientGroundColor = groundColor;
		}
		else if (ambientMode == AmbientMode.Flat)
		{
			RenderSettings.ambientLight = ambientLight;
		}

	}

	/// <summary>
	/// All ambient colors are read regardless of ambientMode, so a later Apply can restore
	/// whichever mode was stored.
	/// </summary>
	public void Grab()
	{
		ambientMode = RenderSettings.ambientMode;
		fog = RenderSettings.fog;
		fogColor = RenderSettings.fogColor;
		fogMode = RenderSettings.fogMode;
		fogDensity = RenderSettings.fogDensity;
		linearFogStart = RenderSettings.fogStartDistance;
		linearFogEnd = RenderSettings.fogEndDistance;
		ambientLight = RenderSettings.ambientLight;
		skyboxMaterial = RenderSettings.skybox;
		haloStrength = RenderSettings.haloStrength;
		flareFadeSpeed = RenderSettings.flareFadeSpeed;
		skyColor = RenderSettings.ambientSkyColor;
		equatorColor = RenderSettings.ambientEquatorColor;
		groundColor = RenderSettings.ambientGroundColor;
	}
	public virtual void LateUpdate()
	{
	}
}
