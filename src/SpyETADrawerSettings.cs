using UnityEngine;

/// <summary>
/// The Visuals Settings for the ETA that the spynetwork draws for the fleet's target nodes.
/// </summary>
[CreateAssetMenu(fileName = "Travelline_newSetup", menuName = "SpyETADrawerSettings")]
public class SpyETADrawerSettings : ScriptableObject
{
	/// <summary>
	/// Name shown for debugging.
	/// </summary>
	public string debugName = string.Empty;

	public bool etaVisible = true;

	public bool etaDrawAtSource = true;
	public Color etaColor = Color.white;
	[Header("ETA Setup")]
	public Font etaFont;
	public int etaFontSize = 10;
	public float etaAngle = 20.0f;

	/// <summary>
	/// Distance from the node at which the ETA text is placed.
	/// </summary>
	public float etaDistance = 30.0f;
	public float offsetFactorByCamera = 0.0f;
}
