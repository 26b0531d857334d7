using UnityEngine;

/// <summary>
/// Settings of the atmospheric scattering set-up that the fog and ambient control reads.
/// </summary>
public class Init : MonoBehaviour
{
    /// <summary>
    /// Mie phase asymmetry, between -1 and 1; negative values scatter light back toward the sun.
    /// </summary>
    public float m_g = -0.990f;
}
