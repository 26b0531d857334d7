/*
 * Hands every light, renderer and particle-system renderer beneath this object, inactive ones
 * included, to the blending manager, which copies this component's settings into shared
 * configurations.
 */
using UnityEngine;

public class DistanceBlendingGroup : DistanceBlendingBase
{
    public override void Start()
    {
        // don't cache here, only intercept the color, at the middle values.
        foreach (Light l in GetComponentsInChildren<Light>(true))
        {
            DistanceBlendingManager.Get().InterchangeMaterial(l, this, DistanceBlendingType.Light);
        }

        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            DistanceBlendingManager.Get().InterchangeMaterial(r, this, DistanceBlendingType.Renderer);
        }

        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only the first renderer found under the particle system is registered, and it may
            // sit on a child object.
            DistanceBlendingManager.Get().InterchangeMaterial(ps.GetComponentsInChildren<Renderer>(true)[0], this, DistanceBlendingType.Renderer);
        }
    }

}
