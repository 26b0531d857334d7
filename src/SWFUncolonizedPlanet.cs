/*
 * Fills a Scaleform panel for a planet the local player has not colonized and relays its button
 * actions to the game client. FillPlanetInfo appends the planet's name, population estimate,
 * localized traits, resource and moon entries, and the colonize and flag states to the shared
 * FlashString builder, then sends them through SetPlanetInfo. It then clears the builder and
 * reuses it for the production grid. The planet it stores is what OnShowTooltip, OnPlanetFlagged
 * and OnColonizeClicked act on, so FillPlanetInfo must run before them.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Scaleform;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
#pragma warning disable 0108, 0109
public class SWFUncolonizedPlanet : SWFMovie
{
    private Planet planet;

    public SWFUncolonizedPlanet(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        Priority = 1;
    }

    #region Methods

    public void FillPlanetInfo(Planet targetPlanet)
    {
        planet = targetPlanet;

        // FlashString is shared, so it is cleared before each build; FillProductionGrid clears it
        // again for its own string.
        FlashString.Clear();

        // Values are appended in sequence with no names, so this order defines the layout
        // SetPlanetInfo receives, and reordering shifts every later value.
        FlashString.Append(planet.Name);
        FlashString.Append(planet.EstimateMaxPopulation(Client.GetLocalPlayerCivilization()));

        FlashString.Append(Localization.Get().GetText("FE_SIZE_DOTS"));
        FlashString.Append(Localization.Get().GetText(planet.Size.name));
        FlashString.Append(planet.Size.level);
        FlashString.Append(Localization.Get().GetText("FE_BIOME_DOTS"));
        FlashString.Append(Localization.Get().GetText(planet.Biome.name));
        FlashString.Append(planet.Biome.classType);
        FlashString.Append(Localization.Get().GetText("FE_MINERALS_DOTS"));
        FlashString.Append(Localization.Get().GetText(planet.MineralRichness.name));
        FlashString.Append(planet.MineralRichness.key);
        FlashString.Append(Localization.Get().GetText("FE_GRAVITY_DOTS"));
        FlashString.Append(Localization.Get().GetText(planet.GetGravityLevel().ToString()));

        FlashString.Append(Localization.Get().GetText("FE_SPECIALS_DOTS"));
        FlashString.Append(Localization.Get().GetText(string.Empty));
        FlashString.Append(Localization.Get().GetText(planet.Biome.key + "_description"));
        FlashString.Append(Localization.Get().GetText(planet.MineralRichness.key + "_description"));
        string key = string.Empty;
        FlashString.Append(Localization.Get().GetText(key));

        // Opens one struct holding a sub-struct per planetary resource and an optional moon entry,
        // closed after the trailing empty string below.
        FlashString.PushStruct();

        if (planet.planetaryResources.Count > 0)
        {
            string resourceIcon = string.Empty;
            int resourceValue = -1;
            string list = string.Empty;
            string resourcename = string.Empty;

            // Each pass reaches entry index through ElementAt, taking the key's icon and name and
            // the entry's value as the amount.
            for (int index = 0; index < planet.planetaryResources.Count; ++index)
            {
                resourceIcon = planet.planetaryResources.ElementAt(index).Key.icon;
                list = "PLANETARY_RESOURCE";
                resourceValue = planet.planetaryResources.ElementAt(index).Value;
                resourcename = planet.planetaryResources.ElementAt(index).Key.name;
                FlashString.PushStruct();
                FlashString.Append(resourceIcon);
                FlashString.Append(resourceValue);
                FlashString.Append(list);
                FlashString.Append(Localization.Get().GetText(resourcename));
                FlashString.PopStruct();
            }
        }

        if (planet.HasMoon())
        {
            FlashString.PushStruct();
            FlashString.Append("assets/resources/moon.png");
            // The moon entry always reports an amount of 1 and carries its own tooltip key.
            FlashString.Append(1);
            FlashString.Append("UCP_MOON_TOOLTIP");
            FlashString.Append(Localization.Get().GetText("UPPER:UCP_EMPIRE_MANAGEMENT_MOON"));
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct();

        // Colonizing needs a fleet in orbit that belongs to the local civilization and carries a
        // colony ship, and the planet must also be colonizable for that civilization.
        bool canColonize = planet.OrbitingFleets
            .Where(f => f.owner.ID == Client.GetLocalCivilizationID() && f.GetColonyShip() != null).ToList().Count > 0;
        if (!planet.IsColonizable(Client.GetLocalPlayerCivilization()))
        {
            canColonize = false;
        }

        FlashString.Append(canColonize);
        // Flag state is true when the local civilization's flaggedPlanets holds a planet with this
        // ID; the cast expects the local player to be a MajorCivilization.
        FlashString.Append((Client.GetLocalPlayerCivilization() as MajorCivilization).flaggedPlanets.Find(p => p.ID == planet.ID) != null);
        // Sent apart from canColonize, so the panel gets colonizability even when no colony ship
        // is in orbit.
        FlashString.Append(planet.IsColonizable(Client.GetLocalPlayerCivilization()));
        CallSWFMethod("SetPlanetInfo", new object[] { FlashString.ToString() });

        FillProductionGrid(planet);
    }

    public override void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        if (planet != null)
        {
            UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, planet, additionalData), this);
        }
    }

    public void OnPlanetFlagged(bool value)
    {
        if (value)
        {
            // Sends a flag or unflag action tagged with the local civilization and this planet's
            // ID.
            Client.Send(new ActionFlagPlanet(Client.GetLocalCivilizationID(), planet.ID));
        }
        else
        {
            Client.Send(new ActionUnflagPlanet(Client.GetLocalCivilizationID(), planet.ID));
        }
    }

    public void OnColonizeClicked()
    {
        // Uses the colony ship of the first matching fleet, then calls OnEscape on the current UI
        // state.
        List<Fleet> colonyFleets = planet.OrbitingFleets
            .Where(f => f.owner.ID == Client.GetLocalCivilizationID() && f.GetColonyShip() != null).ToList();
        if (colonyFleets.Count > 0)
        {
            Client.Send(new ActionColonize(colonyFleets[0].GetColonyShip(), planet));
            UIManager.Get().GetCurrentState().OnEscape();
        }
    }

    public void FillProductionGrid(Planet planet)
    {
        FlashString.Clear();

        // An unsuitable planet still calls SetProductionGrid, with nothing appended after the
        // clear.
        if (planet.IsSuitableForColony())
        {

            List<ProductionSquare> squareList = null;
            ProductionSquare productionSquare = null;
            int amount = 0;

            // e counts down 2, 1, 0 and skips 2, so only square types 1 then 0 are written, each
            // as a struct tagged with its type number.
            int e = 3;
            while (--e >= 0)
            {
                if (e == 2)
                {
                    continue;
                }

                squareList = planet.productionGrid.SquareListContainer[(ProductionSquare.SquareType)e];
                FlashString.PushStruct();
                FlashString.Append(e);

                amount = squareList.Count;
                for (int index = 0; index < amount; ++index)
                {
                    FlashString.PushStruct();
                    productionSquare = squareList[index];
                    FlashString.Append(productionSquare.Index);
                    FlashString.Append(productionSquare.Output);
                    // A square is addable while its list position is below the available tile
                    // count for its type; with 3 available, positions 0 to 2 are true.
                    bool canAdd = index < ProductionGrid.GetAvailableTiles(planet, (ProductionSquare.SquareType)e, Client.GetLocalPlayerCivilization());
                    FlashString.Append(canAdd);
                    FlashString.PopStruct();
                }

                FlashString.PopStruct();
            }
        }

        CallSWFMethod("SetProductionGrid", new object[] { FlashString.ToString(), false });
    }
    #endregion
}
