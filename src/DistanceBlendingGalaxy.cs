using UnityEngine;

/// <summary>
/// Hardcoded to work with Galaxy views.
/// </summary>
public class DistanceBlendingGalaxy : DistanceBlendingGroup
{
    /// <summary>
    /// Alpha from each material overrides innerBlend, so zoomed-in objects keep their authored
    /// alpha.
    /// </summary>
    public override void Start()
    {
        // don't cache here, only intercept the color, at the middle values.
        foreach (Light l in GetComponentsInChildren<Light>(true))
        {
            DistanceBlendingManager.Get().InterchangeMaterial(l, this, DistanceBlendingType.Light | DistanceBlendingType.OverrideAlpha);
        }

        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            DistanceBlendingManager.Get().InterchangeMaterial(r, this, DistanceBlendingType.Renderer | DistanceBlendingType.OverrideAlpha);
        }

        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only the first renderer under each particle system is registered.
            DistanceBlendingManager.Get().InterchangeMaterial(ps.GetComponentsInChildren<Renderer>(true)[0], this, DistanceBlendingType.Renderer | DistanceBlendingType.OverrideAlpha);
        }
    }

}
