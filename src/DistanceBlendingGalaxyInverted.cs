/*
 * Hands every light, renderer and particle-system renderer beneath this object, inactive ones
 * included, to the blending manager with Inverted and OverrideAlpha set. Each material's own alpha
 * is then used beyond outterDistance, and this component's innerBlend below innerDistance.
 */
using UnityEngine;

/// <summary>
/// Hardcoded to work with Galaxy views.
/// </summary>
public class DistanceBlendingGalaxyInverted : DistanceBlendingBase
{
    public override void Start()
    {
        // don't cache here, only intercept the color, at the middle values.
        foreach (Light l in GetComponentsInChildren<Light>(true))
        {
            DistanceBlendingManager.Get().InterchangeMaterial(l, this, DistanceBlendingType.Light | DistanceBlendingType.Inverted | DistanceBlendingType.OverrideAlpha);
        }

        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            DistanceBlendingManager.Get().InterchangeMaterial(r, this, DistanceBlendingType.Renderer | DistanceBlendingType.Inverted | DistanceBlendingType.OverrideAlpha);
        }

        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only element 0 of the renderers found under the particle system is registered, and
            // it may sit on a child object; a particle system with no renderer makes the index
            // throw.
            DistanceBlendingManager.Get().InterchangeMaterial(ps.GetComponentsInChildren<Renderer>(true)[0], this, DistanceBlendingType.Renderer | DistanceBlendingType.Inverted | DistanceBlendingType.OverrideAlpha);
        }
    }


}
