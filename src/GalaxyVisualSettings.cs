/*
 * Holds designer-tuned values, as a ScriptableObject asset, that the galaxy view's components
 * read; for example, RadarZone scales scanner ranges and positions by scaleGalaxy and fades its
 * borders using the radar values.
 */
using UnityEngine;

/// <summary>
/// All the settings the designer can tweak to change the visualization of the galaxy.
/// </summary>
public class GalaxyVisualSettings : ScriptableObject
{
	/// ---------------------visual------------------------
	public bool refreshRings;
	/// <summary>
	/// Multiplies backend positions and scanner ranges into scene units: a scanner range of 3
	/// becomes a radar ping radius of 24 at the default of 8.
	/// </summary>
	public float scaleGalaxy = 8.0f;
	public float scalePlanets = 0.1f;
	public float scaleSatellites = 0.1f;
	public float scaleWarpgates = 0.1f;
	public float planetsRingThick = 0.025f;
	public float satelliteRingThick = 0.015f;

	/// ---------------------marker------------------------
	public Texture inRangeIcon;

	public Vector2 inRangeIconOffset;
	public float markerBaseSize = 0.2f;
	public float markerPlanetMultiplier = 85.0f;
	public float markerScaleMax = 2.5f;
	public float markerZoomFactor;

	/// ---------------------radar-------------------------
	public bool radarBorderDisabled;

	public float fogOfUnknownStarRadius = 5.0f;
	public float targeteableAnimMaxOffset = 5.0f;
	public float targeteableAnimSpeed = 4.0f;

	/// <summary>
	/// Flatness tolerance passed to GraphicsPath.Flatten when radar circles become polygons;
	/// smaller values yield more points per circle.
	/// </summary>
	public float radarBorderPrecision = 0.02f;
	public float radarBorderBlendTime = 0.1f;

	/// <summary>
	/// RadarZone fades toward radarBorderDefaultAlpha while camera zoom is at or below this value,
	/// and toward 0 above it, blending over radarBorderBlendTime with SmoothDamp.
	/// </summary>
	[Range(0.0f, 1.0f)]
	public float radarBorderZoomDist = 0.308f;

	[Range(0.0f, 1.0f)]
	public float radarBorderDefaultAlpha = 0.06f;

	/// <summary>
	/// Outline width for each radar polygon; half of it is passed as the second width argument to
	/// OutlineRenderer.Build.
	/// </summary>
	public float radarBorderWidth = 3.0f;

	/// -------------------empire--------------------------
	public bool empireBorderDisabled;

	public float empireBorderPrecision = 0.05f;
	public float empireBorderBlendTime = 0.1f;

	[Range(0.0f, 1.0f)]
	public float empireBorderZoomDist = 0.8f;

	[Range(0.0f, 1.0f)]
	public float empireBorderDefaultAlpha = 0.4f;

	public float empireBorderWidth = 1.0f;
	public float defaultEmpireInfluence = 30.0f;

	/// -------------------Debug --------------------------

	public bool debugInfoTurn;
	public bool debugRadarsLength;

	/// ----------------------------------------------------

	public GameObject Selector;
	public float selectorHigh = 0.4f;
	public float selectorLow = 0.2f;

	public GameObject GalaxySelector;
	public float GalaxyselectorHigh = 0.4f;
	public float GalaxyselectorLow = 0.2f;

	///--- OverInfo

	[Header("OverInfo")]
	public float overScaleFactor = 1.05f;

	public float overScaleTime = 0.12f;
}
