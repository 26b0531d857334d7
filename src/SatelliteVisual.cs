/// <summary>
/// Satellite visual that refreshes its biome only when a biome controller is assigned.
/// </summary>
public class SatelliteVisual : PlanetVisual
{
    public override void RefreshBiome()
    {
        if (biomeController)
        {
            biomeController.ChangeBiome(PlaneteSource.Biome);
        }
    }
}
