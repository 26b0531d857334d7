/*
 * Builds one text block describing the planet shown by the colonization view stage and hands it to
 * the movie's FillScreen method. Labels and the planet's name, size, biome and mineral richness go
 * through localization, while gravity and the population estimate for the local player's
 * civilization are appended as they are.
 */
using Backend;
using Backend.Core;
using Scaleform;

public class SWFColonization : SWFMovie
{
    public SWFColonization(string swfPath)
        : base(swfPath)
    {

    }

    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
    }

    public void ShowPlanetInfo()
    {
        VisualPlanetData planet = GameStage.Ref.GetStage<StageColonizationView>().GetPlanet();
        // FlashString is a shared buffer, so it must be cleared first or earlier text would lead
        // the description.
        FlashString.Clear();
        FlashString.Append(Localization.Get().GetText("FE_PLANET") + ": ");
        FlashString.Append(Localization.Get().GetText(planet.Name));
        FlashString.Append(Localization.Get().GetText("FE_SIZE_DOTS"));
        FlashString.Append(Localization.Get().GetText(planet.Size.name));
        FlashString.Append(Localization.Get().GetText("FE_BIOME_DOTS"));
        FlashString.Append(Localization.Get().GetText(planet.Biome.name));
        FlashString.Append(Localization.Get().GetText("FE_MINERALS_DOTS"));
        FlashString.Append(Localization.Get().GetText(planet.MineralRichness.name));
        FlashString.Append(Localization.Get().GetText("FE_GRAVITY_DOTS"));
        FlashString.Append(planet.GravityLevel.ToString());
        FlashString.Append(Localization.Get().GetText("FE_MAXIMUM_POPULATION_DOTS"));
        // The estimate depends on the local player's civilization, so the same planet can show
        // different values for different players.
        FlashString.Append(planet.EstimateMaxPopulation(Client.GetLocalPlayerCivilization()));

        CallSWFMethod("FillScreen", FlashString.ToString());
    }

    public void ResetLabels()
    {
        CallSWFMethod("ResetLabels");
    }

}
