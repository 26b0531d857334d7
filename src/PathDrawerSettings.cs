using UnityEngine;

/// <summary>
/// Settings to Draw travel paths
/// </summary>
[CreateAssetMenu(fileName = "Travelline_newSetup", menuName = "PathDrawerSettings")]
public class PathDrawerSettings : ScriptableObject
{
    /// <summary>
    /// Debug name for debugg only.
    /// </summary>
    public string debugName = string.Empty;

    /// <summary>
    /// focus settings or the name to identify those
    /// </summary>
    public Color focusedColor = Color.cyan;

    /// <summary>
    /// non focused color or identifier
    /// </summary>
    public Color unfocusedColor = Color.cyan;

    // path line stuff
    /// <summary>
    /// Path line effect material source.
    /// </summary>
    [Header("Path line Setup")]
    public Material commonPathMaterial;

    /// <summary>
    /// lime width for shader
    /// </summary>
    public float lineWidth = 0.1f;

    /// <summary>
    /// line fixed size
    /// </summary>
    public float lineFix = 0.5f;

    /// <summary>
    /// shader repeat pattern hum?
    /// </summary>
    public float uvScaling = 1f;

    /// <summary>
    /// needs to be drawn in starsystem traveling
    /// </summary>
    public bool drawInSystemTravel = true;

    // Dots stuff
    /// <summary>
    /// path dot debug source
    /// </summary>
    [Header("Dots Setup")]
    public GameObject dotPrefab;

    /// <summary>
    /// EtaDotMasterMaterial
    /// </summary>
    public Material dotMaterial;

    /// <summary>
    /// prepares scale for dots
    /// </summary>
    public float dotScale = 0.33f;

    /// <summary>
    /// eta number over dot will be rendered.
    /// </summary>
    public bool etaVisible = true;

    /// <summary>
    /// if this on eta draw at begining of line, if off this one is drawned at the end, 
    /// the effect was familiar to dots, wice dots and wice text eta needs to be setup correctly.
    /// </summary>
    public bool etaDrawAtSource = true;

    /// <summary>
    /// Color of eta number
    /// </summary>
    public Color etaColor = Color.white;

    /// <summary>
    /// eta number font
    /// </summary>
    [Header("ETA Setup")]
    public Font etaFont;

    /// <summary>
    /// eta number font size
    /// </summary>
    public int etaFontSize = 10;

    /// <summary>
    /// angle from source where to move eta number
    /// </summary>
    public float etaAngle = 20f;

    /// <summary>
    /// distance from path where eta number is rendered
    /// </summary>
    public float etaDistance = 30f;

    /// <summary>
    /// distance adjustment factor by camera zoom.
    /// </summary>
    public float offsetFactorByCamera = 0f;

}
