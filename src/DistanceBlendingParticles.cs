/*
 * Points distance blending at the Renderer on the same object as the required ParticleSystem.
 */
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class DistanceBlendingParticles : DistanceBlendingBase
{
    public override Renderer GetRenderer()
    {
        return GetComponent<ParticleSystem>().GetComponent<Renderer>();
    }
}
