using UnityEngine;
using Backend.Core;
using Backend.Galaxy;

/// <summary>
/// Scene component of a planet: its backend planet, surface (biome), rotation, structure spots,
/// reticles and the effect played when it is destroyed.
/// </summary>
public class PlanetInfo : CelestialBodyInfo
{
    public ID<Planet> planetObj;

    public AutoRotate autoRotate;
    public BiomeController biomeController;
    public StructureSpotsBuilder structureBuilder;
    public GameObject destructionEffect;

    public void ChangeBiome(PlanetBiomeType biome)
    {
        if (biomeController != null)
            biomeController.ChangeBiome(biome);
    }

    /// <summary>
    /// True swaps the surface to the close-up planet view materials, false back to the system view.
    /// </summary>
    public override void SetMaterial(bool change)
    {
        if (biomeController != null)
            biomeController.SwitchToPlanetView(change);
    }

    public void SetReticleVisible(bool visible)
    {
        if (targetReticle != null)
            targetReticle.enabled = visible;
    }

    public void SetEspionageReticleVisible(bool visible)
    {
        if (espionageReticle != null)
            espionageReticle.enabled = visible;
    }

    public bool IsEspionageReticleVisible()
    {
        return espionageReticle != null && espionageReticle.enabled;
    }
}
