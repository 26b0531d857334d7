/*
 * Drives the colony screen's Scaleform movie. It reads the viewed planet and its colony from the
 * UI state, writes their values into the shared FlashString builder and passes the result to named
 * methods in the movie. RefreshPlanet sets planet, hasColony and mineColony, and nearly every
 * fill, update and input handler reads those fields to decide what to send or allow. Refresh
 * redraws everything, while OnMessage redraws only the parts flagged in a refresh message. Movie
 * callbacks and the Ctrl shortcuts in OnUpdate do not change the colony here; they build action
 * objects and send them through Client.Send. Because the builder is shared, each method clears it,
 * appends in a fixed order and sends before the next serializer runs.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Scaleform;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Leaders;
using Backend.Research;
using Backend.Espionage;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Cheats;
using Backend.RandomEvents;

/// <summary>
/// This handles the displaying of the colony view screen.
/// </summary>
public class SWFPlanet : SWFMovie
{
    /// <summary>
    /// Set only by RefreshPlanet. Most methods dereference it and planet.Colony without a null
    /// check, so they rely on RefreshPlanet having run for a planet screen first.
    /// </summary>
    public Planet planet;

    public enum BuildTypes { STRUCTURE, PROJECT, SHIP };

    /// <summary>
    /// Tile index of the worker picked up by OnRemoveWorkerFrom. Both OnMoveWorkerTo overloads send
    /// it as the source tile and reset it to -1, so a move with no removal before it sends -1.
    /// </summary>
    private int lastMovedIndex = -1;
    /// <summary>
    /// Set by OnBuildPopupOpen. While it is true, AcceptMouseEvents returns NONE, and that also
    /// turns off the keyboard shortcuts in OnUpdate.
    /// </summary>
    private bool isPopupOpen = false;

    /// <summary>
    /// FillProductionGrid rewrites researchCells, foodCells and productionCells on every grid fill.
    /// For each of the first ten tiles of the type, the entry is 1 if the tile has a worker and 0
    /// if it is empty; slots past the end of the tile list stay -1.
    /// </summary>
    public int[] researchCells = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
    public int[] foodCells = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
    public int[] productionCells = { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };
    public int[] structureCells = { -1, -1, -1, -1, -1, -1 };

    /// <summary>
    /// True when the local civilization's known data for this planet includes a colony, so an
    /// undiscovered colony leaves it false.
    /// </summary>
    private bool hasColony = false;
    /// <summary>
    /// Also requires that known colony to be local-owned and not in revolt. Owner-only panels and
    /// every action sender return early while this is false.
    /// </summary>
    private bool mineColony = false;

    private bool cheatOmniscience = false;

    public SWFPlanet(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        Priority = 0;
    }

    /// <summary>
    /// Accessor for the id of the current planet.
    /// </summary>
    public int PlanetID { get { return planet.ID; } }

    /// <summary>
    /// Refresh the planet pointer.
    /// </summary>
    public void RefreshPlanet()
    {
        // The type check is exact, so a state that derives from UIStatePlanet does not match. When
        // the planet screen is not current, planet and both flags keep their previous values.
        if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStatePlanet))
        {
            planet = (UIManager.Get().GetCurrentState() as UIStatePlanet).currentPlanet;
            KnownPlanetData knownPlanetData = Client.GetLocalPlayerCivilization().GetKnownPlanetData(planet);
            hasColony = knownPlanetData != null && knownPlanetData.knownColony != null;
            // Ownership and revolt come from the local player's known copy of the colony, not from
            // planet.Colony.
            mineColony = hasColony && !knownPlanetData.knownColony.IsInRevolt
                && knownPlanetData.knownColony.owner.IsLocal(true);
        }
    }

    /// <summary>
    /// Start a tutorial
    /// </summary>
    public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
    {
        // The payload is the planet, then one struct holding the widget key to focus, a constant
        // 1, and the help title and description keys.
        FlashString.Clear();
        FlashString.Append(msgGuidedTutorial.planetControlStatus.planet);
        FlashString.PushStruct(); 
        FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
        FlashString.Append(1);
        FlashString.Append(msgGuidedTutorial.keyHelpTitle);
        FlashString.Append(msgGuidedTutorial.keyHelpDescription);
        FlashString.PopStruct();
        CallSWFMethod("SetTutorialState", FlashString.ToString());
    }

    public void DisableGuidedTutorial()
    {
        CallSWFMethod("DisabledTutorial");
    }

    /// <summary>
    /// Tell the swf whether the game runs in full mode.
    /// </summary>
    public void IsFullMode(bool value)
    {
        CallSWFMethod("IsFullMode", value);
    }

    /// <summary>
    /// Handle a refresh message.
    /// </summary>
    public void Refresh()
    {
        // RefreshPlanet runs first because every call after it reads planet, hasColony and
        // mineColony. The choose-production panel is hidden after each full refresh.
        RefreshPlanet();
        FillColonyFocusOptions();
        FillColonyBuildOptions();
        FillColonyScreen();
        FillQueueEnabled();
        FillAutoCleanupEnabled();
        UpdateCurrentColonyBuildKey();

        CallSWFMethod("SetChooseProductionVisibility", new object[] { false });
    }

    public void FilterAvailableIntelligence(bool isOmnicient)
    {
        // Assumes the local civilization is a MajorCivilization and that the planet has a colony.
        // Both are dereferenced without checks.
        Civilization localCiv = Client.GetLocalPlayerCivilization();
        List<MissionEffect> availableIntel = new List<MissionEffect>();

        // Access is granted by an infiltrated colony, omniscience, or ownership of the colony.
        if ((localCiv as MajorCivilization).IsColonyInfiltrated(planet.ID) || isOmnicient || localCiv == planet.Colony.Owner)
        {
            // With access, every MissionEffect value from BasicIntelligence up to, but not
            // including, 18 is listed once. Without access the list stays empty and only the
            // terminator is sent.
            for (MissionEffect i = MissionEffect.BasicIntelligence; (int)i < 18; i++)
                if (!availableIntel.Contains(i))
                    availableIntel.Add(i);

        }

        FlashString.Clear();
        for (int i = 0; i < availableIntel.Count; i++)
        {
            FlashString.Append((int)availableIntel[i]);
        }
        // The empty string ends the list, as it does in the other list payloads here.
        FlashString.Append(string.Empty);

        CallSWFMethod("SetEspionageVisibility", FlashString.ToString());
    }

    public  void FillQueueEnabled()
    {
        // Queue visibility is read from the owning civilization, not from the colony. EnableQueue
        // is what changes it.
        CallSWFMethod("SetQueueEnabled", planet.Colony.Owner.visibleQueue);
    }  

    public void OnSetAutoCleanup(bool value)
    {
        // Only the request is sent here. The checkbox shows whatever FillAutoCleanupEnabled later
        // reads from the colony.
        Client.Send(new ActionAutoCleanup(planet.Colony, value));
        AudioManager.Ref.Play("COLONY_QUEUE");
    }

    public void FillAutoCleanupEnabled()
    {
        // The second flag says whether any pollution is being cleaned automatically
        // (autoCleanupPollution above zero). That is separate from whether the option is switched
        // on.
        CallSWFMethod("SetAutoCleanupEnabled", planet.Colony.isAutoCleanup, planet.Colony.autoCleanupPollution > 0);
    }

    /// <summary>
    /// Send a close request to the swf.
    /// </summary>
    public void Close()
    {
        // Both calls go to the movie; no colony state is touched on close.
        CallSWFMethod("OnScreenClosed");
        CallSWFMethod("ResetEspionageVisibility");
    }

    /// <summary>
    /// Fill the current planet's information on the screen.
    /// </summary>
    public void FillColonyScreen()
    {
        // For a missing planet, or one unsuitable for a colony, nothing is sent, and the screen
        // keeps what it last showed.
        if (planet == null)
            return;
        if (!planet.IsSuitableForColony())
            return;

        // The grid is drawn only if it exists and the planet is visible to the local player,
        // through omniscience, the show-all-planets setting, or the civilization knowing the
        // planet. OnMessage repeats the same test for grid refreshes.
        bool isPlanetKnown = false;
        if (Client.GetUniverse().GetLocalPlayerCivilization().IsOmniscient())
            isPlanetKnown = true;
        if (Client.GetUniverse().showAllPlanets)
            isPlanetKnown = true;


        if ((isPlanetKnown && planet.productionGrid != null) || planet.productionGrid != null && Client.GetUniverse().GetLocalPlayerCivilization().IsPlanetKnown(planet))
            FillProductionGrid(mineColony);

        // These run even when the grid was skipped. Each checks hasColony or mineColony itself.
        // UpdateColonyProductionValues still sends its call with an empty payload when hasColony
        // is false.
        UpdateColonyProductionValues();
        UpdateColonyBuildings();
        UpdateCurrentItemOnProduction();
        UpdateCurrentColonyFocus();
        UpdateLeader();
    }

    private void UpdateColonyProductionValues()
    {
        // The payload is one flat sequence that the movie reads by position. Adding, dropping or
        // reordering an Append shifts every field after it.
        FlashString.Clear();

        if (hasColony == true)
        {
        int curPopulation = planet.Colony.Population;
        int maxPopulation = planet.Colony.MaxPopulation;

        FlashString.Append(curPopulation);
        FlashString.Append(maxPopulation);

        // The current ratio is accumulated over required life points. The new ratio adds this
        // turn's food delta before dividing, which lets the movie draw both current and projected
        // growth.
        float lifePointsCurrentRatio = planet.Colony.GetAccumulatedLifePoints() / planet.Colony.GetRequiredLifePoints();
        float lifePointsNewRatio = (planet.Colony.GetAccumulatedLifePoints() + planet.Colony.TurnFoodDelta) / planet.Colony.GetRequiredLifePoints();
        int eta = planet.Colony.GetPopulationGrowthETA();

        FlashString.Append(lifePointsCurrentRatio);
        FlashString.Append(lifePointsNewRatio);
        FlashString.Append(eta);

        // Net income is credit output minus upkeep. While blockaded, it is multiplied by 1 minus
        // BLOCKADE_INCOME_HIT. The int cast then drops any fraction.
        FlashString.Append((int)((planet.Colony.GetCreditOutput(false) - planet.Colony.GetUpkeepValue()) * (1 - (planet.Colony.IsBlockaded ? Colony.BLOCKADE_INCOME_HIT : 0))));
        FlashString.Append(0);
        FlashString.Append(Mathf.Floor(planet.Colony.TurnFoodDelta));
        FlashString.Append(Mathf.Floor(planet.Colony.GetResearchPoints()));

        // Civilization research is read from the colony owner, not from the local player.
        Civilization civ = planet.Colony.Owner;
        Technology currResearch = civ.research.CurrentResearch;
        
            // The research slot is taken over by a plague on this colony or a supernova at its
            // star. When both are active, the plague is shown. Either one fills the same five
            // slots: cure name, ETA, progress, projected progress, icon.
            PlagueEvent plague = civ.universe.activeRandomEvents.Where(r => r is PlagueEvent && r.targetCiv == civ && r.targetColony == planet.Colony).Cast<PlagueEvent>().FirstOrDefault();
            SupernovaEvent supernova = civ.universe.activeRandomEvents.Where(r => r is SupernovaEvent && r.targetStar.GetColonies().Contains(planet.Colony)).Cast<SupernovaEvent>().FirstOrDefault();

        if (plague != null)
        {
            FlashString.Append(plague.cureName);
            FlashString.Append(plague.ETA);
            FlashString.Append(plague.Progress);
            FlashString.Append(plague.ProjectedProgress);
            FlashString.Append(plague.icon);
        }
        else if (supernova != null)
        {
            FlashString.Append(supernova.cureName);
            FlashString.Append(supernova.ETA);
            FlashString.Append(supernova.Progress);
            FlashString.Append(supernova.ProjectedProgress);
            FlashString.Append(supernova.icon);
        }
        else
        {
            // With no current research, the five slots carry empty strings and -1 so later fields
            // keep their positions.
            FlashString.Append(currResearch != null ? civ.research.GetCurrentResearchName() : string.Empty);
            FlashString.Append(currResearch != null ? civ.GetTechResearchETA(currResearch) : -1);
            FlashString.Append(currResearch != null ? civ.GetTechCurrentProgress(currResearch) : -1f);
            FlashString.Append(currResearch != null ? civ.GetTechProjectedProgress(currResearch) : -1f);
            FlashString.Append(currResearch != null ? currResearch.icon : string.Empty);
        }

        FlashString.Append(Mathf.Floor(planet.Colony.GetProductionPoints()));
        
        // The text is current over capacity, with this turn's net change in parentheses: produced
        // minus absorbed minus the floored auto-cleanup. For example, 12 of 40 with 5 produced, 2
        // absorbed and 1.6 cleaned gives 5-2-1, shown as "12/40 (2)".
        float maxPollution = planet.Size.pollutionCapacity;
        float currPollution = planet.Pollution;
        float pollutionCreated = (planet.Colony.GetPollutionProduced() - planet.GetPollutionAbsorption() - Mathf.Floor(planet.Colony.autoCleanupPollution));
        string stringPollution = currPollution + "/" + maxPollution + " (" + pollutionCreated.ToString("0") + ")";
        int pollutionRatio = Mathf.FloorToInt((currPollution / maxPollution) * 100);
        FlashString.Append(stringPollution);

        // Morale is sent as text, so 0.75 becomes "75%".
        FlashString.Append(planet.Colony.Morale * 100 + "%");
        FlashString.Append(Mathf.Floor(planet.Colony.MarinesCount));
        FlashString.Append(Mathf.Floor(planet.Colony.GetMarinesCapacity()));
        FlashString.Append(planet.Colony.Autobuild);

        // FillColonyEvents appends its event list as a nested struct into this same buffer without
        // clearing it. It must stay at this position, between the autobuild flag and the credits.
        FillColonyEvents();

        // Credits are the local player's treasury, not the colony owner's.
        FlashString.Append((int)Client.GetLocalPlayerCivilization().billionCredits);

        // Each planet property is a localized label followed by its name and a level, class or key
        // that the movie uses for icons.
        FlashString.Append(Localization.Get().GetText("PLANET_PROP_SIZE"));
        FlashString.Append(planet.Size.name);
        FlashString.Append(planet.Size.level);

        FlashString.Append(Localization.Get().GetText("PLANET_PROP_BIOME"));
        FlashString.Append(planet.Biome.name);
        FlashString.Append(planet.Biome.classType);

        FlashString.Append(Localization.Get().GetText("PLANET_PROP_MINERAL"));
        FlashString.Append(planet.MineralRichness.name);
        FlashString.Append(planet.MineralRichness.key);

        FlashString.Append(Localization.Get().GetText("PLANET_PROP_GRAVITY"));
        FlashString.Append(planet.GetGravityLevel().ToString());
            
        FlashString.Append(Localization.Get().GetText("PLANET_PROP_SPECIAL"));
        // The special features list holds one struct per planetary resource (icon, amount, region
        // type, localized upper-case name), then one for a moon.
        FlashString.PushStruct();

        if (planet.planetaryResources.Count > 0)
        {
            string index = string.Empty;
            int reward = -1;
            string regionType = string.Empty;
            string description = string.Empty;

            for (int j = 0; j < planet.planetaryResources.Count; j++)
            {
                // ElementAt indexes the resource collection by position. The key gives icon and
                // name, and the value gives the amount.
                index = planet.planetaryResources.ElementAt(j).Key.icon;
                reward = planet.planetaryResources.ElementAt(j).Value;
                regionType = "PLANETARY_RESOURCE";
                description = planet.planetaryResources.ElementAt(j).Key.name;
                FlashString.PushStruct();
                FlashString.Append(index);
                FlashString.Append(reward);
                FlashString.Append(regionType);
                FlashString.Append(Localization.Get().GetText("UPPER:" + description));
                FlashString.PopStruct();
            }
        }

        if (planet.HasMoon())
        {
            FlashString.PushStruct();
            FlashString.Append("assets/resources/moon.png");
            FlashString.Append(1);
            FlashString.Append("UCP_MOON_TOOLTIP");
            FlashString.Append(Localization.Get().GetText("UPPER:UCP_EMPIRE_MANAGEMENT_MOON"));
            FlashString.PopStruct();
        }

        // The empty string ends the features list inside its struct.
        FlashString.Append(string.Empty);
        FlashString.PopStruct();
        // Security is sent as the 0 to 5 step from GetSecurityLevel.
        FlashString.Append(GetSecurityLevel(planet.Colony));
        FlashString.Append(planet.Colony.GetNextPopulationLevel());
        FlashString.Append(0);
        }
        // Sent before the buildable updates run, because those clear FlashString for their own
        // payloads.
        CallSWFMethod("UpdateColonyProductionValues", FlashString.ToString(), mineColony);
        UpdateBuildablesETA();
        UpdateBuildablesCost();
        FillAutoCleanupEnabled();
    }

    /// <summary>
    /// Maps the security rating to steps of 0.2. Exactly zero gives 0, values below 0.2 (negatives
    /// included) give 1, and 0.8 and above give 5. For example, 0.45 fails the 0.4 test, passes the
    /// 0.6 test, and returns 3.
    /// </summary>
    public int GetSecurityLevel(Colony colony)
    {
        float currentSecurity = colony.GetSecurityRating();

        if (currentSecurity == 0)
            return 0;

        if (currentSecurity < 0.2f)
        {
            return 1;
        }
        else if (currentSecurity < 0.4f)
        {
            return 2;
        }
        else if (currentSecurity < 0.6f)
        {
            return 3;
        }
        else if (currentSecurity < 0.8f)
        {
            return 4;
        }

        return 5;
    }

    /// <summary>
    /// Each active condition adds a struct of icon path, hex tint, bar fill ratio, a value shown
    /// beside it, and a tooltip key or formatted text. The list is closed by an empty string. It
    /// writes into the caller's buffer without clearing it.
    /// </summary>
    private void FillColonyEvents()
    {
        FlashString.PushStruct();
        
        if (planet.Colony.RequiresGravityGenerators())
        {
            // With perks disabled, the race's default gravity tolerance is used instead of the
            // civilization's own perk value.
            string gravityAffinityPerk = (string)(Client.GetUniverse().allowPerks ? planet.Colony.Owner.GetRacialPerkValue("perk_gravity_tolerance") : planet.Colony.Owner.race.GetDefaultRacialPerkValue("perk_gravity_tolerance"));
            // The multiplier becomes an offset from 1. A 0.8 multiplier gives -0.2, tinted red. A
            // positive offset is tinted green. Exactly 1 adds no entry.
            float gravityProductionMultiplier = planet.Colony.Owner.race.GetNaturalGravityProductionMultiplier(planet.GetGravityLevel(), gravityAffinityPerk) - 1f;

            if (gravityProductionMultiplier != 0f)
            {
                FlashString.PushStruct();
                FlashString.Append("assets/icons/gravity.png");
                FlashString.Append(gravityProductionMultiplier < 0f ? "0xd33723" : "0xa6e64b");
                FlashString.Append(0f);
                FlashString.Append(((gravityProductionMultiplier * 100) + "%"));

                // The tooltip key is built from the gravity level's name, upper-cased.
                string tooltip = "TOOLTIP_COLONY_EVENT_GRAVITY_" + planet.GetGravityLevel().ToString().ToUpper();

                FlashString.Append(tooltip);
                FlashString.PopStruct();
            }
        }

        if (planet.Colony.blockader != null)
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/blockaded.png");
            FlashString.Append("0xd33723");
            FlashString.Append(1.0f);
            FlashString.Append(0);
            FlashString.Append("ID_COLONY_BLOCKADED");
            FlashString.PopStruct();
        }
        // Degradation is the gap between the grid's original and final food output. It is shown
        // only when food was actually lost. For example, 10 original and 7 final shows -3, with 3
        // in the tooltip.
        var maxFoodOutput = planet.productionGrid.GetOriginalFoodOutput();
        var currentFoodOutput = planet.productionGrid.GetFinalFoodOutput();
        var degradationValue = maxFoodOutput - currentFoodOutput;
        if (degradationValue > 0 && maxFoodOutput > 0)
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/pollution_food.png");
            FlashString.Append("0xd33723");
            FlashString.Append(1.0f);
            FlashString.Append(Mathf.Round(currentFoodOutput - maxFoodOutput));
            FlashString.Append( Localization.Format("TOOLTIP_COLONY_EVENT_DEGRADED_FOOD", new object[]{Mathf.Round(maxFoodOutput - currentFoodOutput)}));            
            FlashString.PopStruct();
        }
        if (planet.Colony.Owner == Client.GetLocalPlayerCivilization() && planet.IsRunningInminentDegradationEvent())
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/pollution.png");
            FlashString.Append("0xd33723");
            // The bar is elapsed over total degradation turns. A total of zero or less shows a
            // full bar instead of dividing.
            FlashString.Append(Planet.TURNS_TO_DEGRADE_BY_POLLUTION > 0 ? planet.DegradationEventTurnsElapsed / Planet.TURNS_TO_DEGRADE_BY_POLLUTION : 1.0f);
            FlashString.Append(planet.DegradationEventTurnsRemaining);
            FlashString.Append(Localization.Format("TOOLTIP_COLONY_EVENT_INMINENT_DEGRADATION", new object[]{planet.DegradationEventTurnsRemaining}));
            FlashString.PopStruct();
        }
        // Any plague modifier other than exactly 1 counts as an active plague.
        if (planet.Colony.GetPlagueModifier() != 1.0f)
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/plague.png");
            FlashString.Append("0xd33723");
            FlashString.Append(1.0f);
            FlashString.Append(0);
            FlashString.Append("TOOLTIP_COLONY_EVENT_PLAGUE");
            FlashString.PopStruct();
        }
        if (planet.Colony.isStarSupernova())
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/supernova.png");
            FlashString.Append("0xffff00");
            FlashString.Append(1.0f);
            FlashString.Append(0);
            FlashString.Append("TOOLTIP_SYSTEM_EVENT_SUPERNOVA");
            FlashString.PopStruct();
        }
        if (planet.Colony.inTimeAnomaly())
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/time_anomaly.png");
            FlashString.Append("0x17c7f3");
            FlashString.Append(1.0f);
            FlashString.Append(0);
            FlashString.Append("TOOLTIP_SYSTEM_EVENT_TIME_ANOMALY");
            FlashString.PopStruct();
        }
        if (planet.Colony.isCometDestination())
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/comet.png");
            FlashString.Append("0xffffff");
            FlashString.Append(1.0f);
            FlashString.Append(0);
            FlashString.Append("TOOLTIP_SYSTEM_EVENT_COMET");
            FlashString.PopStruct();
        }

        if (planet.Colony.GetPopulationGrowthMultiplierBonusFromEvents() != 0)
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/population_boost.png");
            FlashString.Append("0xa6e64b");
            FlashString.Append(1.0f);
            FlashString.Append(0);
            FlashString.Append("TOOLTIP_COLONY_EVENT_POPULATION");
            FlashString.PopStruct();
        }

        if (planet.Colony.IsAssimilatingCitizens())
        {
            // The bar shows the next citizen's assimilation progress, or 0 when there is none. The
            // value slot shows "-" when the ETA is not positive.
            int eta = planet.Colony.GetNextAssimilationETA();
            FlashString.PushStruct();
            FlashString.Append("assets/icons/assimilation.png");
            FlashString.Append("0xa0a0a0");
            Citizen ctz = planet.Colony.GetNextAssimilationCitizen();
            FlashString.Append(ctz != null ? ctz.AssimilationProgress : 0);
            FlashString.Append(eta > 0 ? eta.ToString() : "-");
            FlashString.Append("TOOLTIP_COLONY_EVENT_ASSIMILATION");
            FlashString.PopStruct();
        }
        if (planet.Colony.IsInRevolt)
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/revolt.png");
            FlashString.Append("0xd33723");
            FlashString.Append(1.0f);
            FlashString.Append(0);
            FlashString.Append("TOOLTIP_COLONY_EVENT_REVOLT");
            FlashString.PopStruct();
        }

        // The three sabotage entries show the remaining turns of their effect in the value slot.
        if (planet.Colony.HasEffect(MissionEffect.SabotateResearch))
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/icon_hacking.png");
            FlashString.Append("0xd33723");
            FlashString.Append(1.0f);
            FlashString.Append(planet.Colony.GetEffectETA(MissionEffect.SabotateResearch));
            FlashString.Append("TOOLTIP_COLONY_EVENT_HACKING");
            FlashString.PopStruct();
        }

        if (planet.Colony.HasEffect(MissionEffect.SabotageFoodSurplus))
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/icon_famine.png");
            FlashString.Append("0xd33723");
            FlashString.Append(1.0f);
            FlashString.Append(planet.Colony.GetEffectETA(MissionEffect.SabotageFoodSurplus));
            FlashString.Append("TOOLTIP_COLONY_EVENT_FAMINE");
            FlashString.PopStruct();
        }

        if (planet.Colony.HasEffect(MissionEffect.SabotageProduction))
        {
            FlashString.PushStruct();
            FlashString.Append("assets/icons/icon_strike.png");
            FlashString.Append("0xd33723");
            FlashString.Append(1.0f);
            FlashString.Append(planet.Colony.GetEffectETA(MissionEffect.SabotageProduction));
            FlashString.Append("TOOLTIP_COLONY_EVENT_STRIKE");
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);
        FlashString.PopStruct();
    }

    /// <summary>
    /// Sends every queued item, the one in production included, as key, name, type, icon,
    /// description, maintenance, colony cost and working flag. It then refreshes the build popup
    /// and the production values.
    /// </summary>
    public void SetProductionQueue()
    {
        if (!hasColony)
            return;

        ProductionQueueItem[] queue = planet.Colony.ProductionQueue;

        FlashString.Clear();
        for (int i = 0, len = queue.Length; i < len; i++)
        {
            IBuildable item = queue[i].Buildable;
            FlashString.PushStruct();
            FlashString.Append(item.GetIdentifierAsString());
            FlashString.Append(item.GetName());
            FlashString.Append(item.GetTypeAsString());
            FlashString.Append(item.GetIcon(planet.Colony.Owner.race.filename, "holographic"));
            FlashString.Append(item.GetDescription());
            FlashString.Append(item.GetMaintenanceCost());
            FlashString.Append(planet.Colony.GetProductionCost(item));
            // The working flag is sent as the text "true" or "false", not as a boolean.
            FlashString.Append(item.GetWorkingStatus() ? "true" : "false");
            FlashString.PopStruct();
        }
        FlashString.Append(string.Empty);


        CallSWFMethod("SetProductionQueue", FlashString.ToString());
        // A closed planet screen keeps its movie for reuse, and its colony's refreshes still reach it.
        if (UIManager.Get().GetState<UIStatePlanet>() != null)
            UIManager.Get().GetState<UIStatePlanet>().UpdateBuildPopup();
        // This clears and refills FlashString again, so it must stay after the queue call.
        UpdateColonyProductionValues();
    }

    public void MoveItemOnQueue(int sourceindex, int destination)
    {
        // Only the reorder request is sent. The redraw right after it reads the colony's queue as
        // it stands at that moment.
        Client.Send(new ReorderProduction(planet.Colony, sourceindex, destination));
        UpdateCurrentItemOnProduction();
    }

    public void OnBuildPopupOpen(bool isOpen)
    {
        // While the popup is open, the planet state's own input is switched off, and
        // AcceptMouseEvents stops this movie's mouse input.
        isPopupOpen = isOpen;

        if (UIManager.Get().GetCurrentState() is UIStatePlanet)
            (UIManager.Get().GetCurrentState() as UIStatePlanet).AllowBasisInput(!isOpen);
    }

    /// <summary>
    /// Accept input.
    /// </summary>

    public override SWFMouseButton AcceptMouseEvents()
    {
        return (isPopupOpen ? SWFMouseButton.NONE : SWFMouseButton.ALL);
    }

    private void UpdateColonyBuildings()
    {
        // Groups built structures by category. A structure that reports several types is listed
        // under each of them.
        if (!hasColony)
            return;

        FlashString.Clear();
        List<ColonyStructureType> structures = planet.Colony.GetStructures();

        Dictionary<Colony.BuildingType, List<ColonyStructureType>> structuresByCategory =
            new Dictionary<Colony.BuildingType, List<ColonyStructureType>>();
        // Every category value from Production up to 6 gets a list, so empty categories are still
        // sent. Each type a structure reports must fall in that range, or the dictionary lookup
        // throws.
        for (Colony.BuildingType t = Colony.BuildingType.Production; (int)t < 7; t++)
        {
            structuresByCategory.Add(t, new List<ColonyStructureType>());
        }

        foreach (ColonyStructureType structure in structures)
        {
            for (int j = 0; j < structure.GetStructureTypes().Length; j++)
            {
                structuresByCategory[(Colony.BuildingType)structure.GetStructureType(j)].Add(structure);
            }
        }

        foreach (Colony.BuildingType category in structuresByCategory.Keys)
        {
            float freeOutput = 0f;

            // Free output is the part of a resource not coming from worked tiles: the total minus
            // raw output. Production also subtracts imports, and research also subtracts the
            // researcher yield bonus. For example, 14 food with 10 raw gives 4. Categories without
            // a case send 0.
            switch (category)
            {
                case Colony.BuildingType.Food:
                    freeOutput = planet.Colony.GetFoodProduction() - planet.Colony.GetRawFoodProduction();
                    break;
                case Colony.BuildingType.Production:
                    freeOutput = planet.Colony.GetProductionPoints() - planet.Colony.GetImportedProduction() - planet.Colony.GetRawIndustryProduction();
                    break;
                case Colony.BuildingType.Research:
                    freeOutput = planet.Colony.GetResearchPoints() - planet.Colony.GetRawResearchProduction() - planet.Colony.Researchers * planet.Colony.Owner.GetResearchYieldBonus();
                    break;
                case Colony.BuildingType.Credits:
                    freeOutput = planet.Colony.GetCreditOutput(false) - planet.Colony.GetRawCreditProduction();
                    break;
            }

            // Each category struct holds the category number, the free output, then a nested list
            // of key and scrap value pairs ended by an empty string.
            FlashString.PushStruct();
            FlashString.Append((int)category);
            FlashString.Append(freeOutput);

            FlashString.PushStruct();
            for (int i = 0; i < structuresByCategory[category].Count; i++)
            {
                FlashString.PushStruct();
                FlashString.Append(structuresByCategory[category][i].key);
                FlashString.Append(structuresByCategory[category][i].GetScrapValue(planet.Colony));
                FlashString.PopStruct();
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
            FlashString.PopStruct();
        }

        CallSWFMethod("UpdateColonyBuildings", FlashString.ToString());
    }

    /// <summary>
    /// Makes two calls. The first sends the head of the queue with its buy flag. The second sends
    /// the remaining items with buying off, plus the local credits. An empty queue sends an empty
    /// head and an empty list.
    /// </summary>
    private void UpdateCurrentItemOnProduction()
    {
        if (!hasColony)
            return;

        FlashString.Clear();
        List<ProductionQueueItem> queue = planet.Colony.GetProductionQueueItems();
        if (queue.Count != 0)
        {
            // Only the item in production can show the buy option, and only when the colony can
            // buy at all.
            SerializeProductionItem(queue[0], planet.Colony.CanBuy());
        }

        CallSWFMethod("FillCurrentItemOnProduction", FlashString.ToString(), planet.Colony.Autobuild);

        FlashString.Clear();
        // Items after the head start at index 1, each wrapped in its own struct.
        for (int i = 1; i < queue.Count; i++)
        {
            FlashString.PushStruct();
            SerializeProductionItem(queue[i], false);
            FlashString.PopStruct();
        }

        FlashString.Append(string.Empty);

        CallSWFMethod("FillProductionQueue", ((int)Client.GetLocalPlayerCivilization().billionCredits).ToString() /* Credits */, FlashString.ToString());
        #region SetProductionQueue
        // SetProductionQueue clears FlashString and sends again, so it must come after both calls
        // above.
        SetProductionQueue();
        #endregion
    }

    /// <summary>
    /// Appends without clearing or opening a struct, so the caller owns the buffer and the nesting.
    /// </summary>
    public void SerializeProductionItem(ProductionQueueItem item, bool canBuy)
    {
        FlashString.Append(item.Buildable.GetIdentifierAsString());
        FlashString.Append(item.Buildable.GetName());
        FlashString.Append(item.Buildable.GetIcon(planet.Colony.Owner.race.filename, "holographic"));

        // A reference comparison with the first queued item selects the colony's current
        // production ETA. Every other item uses its own display ETA.
        if (item == planet.Colony.GetProductionQueueItems()[0])
            FlashString.Append(planet.Colony.GetCurrentProductionETA());
        else
        FlashString.Append(item.Item.GetProductionETADisplay(planet.Colony));

        FlashString.Append(item.Item.GetCurrentProductionProgress(planet.Colony));
        FlashString.Append(item.Item.GetFutureProductionProgress(planet.Colony));
        FlashString.Append(planet.Colony.GetBuyingPrice(item.Buildable));
        FlashString.Append(canBuy);
        // Only the buildable's first structure type is sent.
        FlashString.Append(item.Buildable.GetStructureType(0));
        FlashString.Append(item.Item.IsBought);
        FlashString.Append(item.Item.Buildable.CanBuy());
    }

    public void UpdateCurrentColonyFocus()
    {
        if (!mineColony)
            return;

        FlashString.Clear();
        FlashString.Append((int)planet.Colony.Focus);
        CallSWFMethod("SetCurrentFocus", FlashString.ToString());
    }

    public void UpdateCurrentColonyBuildKey()
    {
        if (!mineColony)
            return;

        FlashString.Clear();
        FlashString.Append(planet.Colony.buildKey);
        CallSWFMethod("SetCurrentBuildKey", FlashString.ToString());
    }

    public void UpdateLeader()
    {
        // For a colony that is not the player's, an empty string is sent so the leader panel is
        // cleared.
        if (!mineColony)
        {
            CallSWFMethod("FillLeader", string.Empty);
            return;
        }

        FlashString.Clear();
        Leader leader = null;

        // The leader shown is the first non-travelling one assigned to any local colony in this
        // planet's star system. It need not be the leader of this planet.
        List<Colony> colonies = planet.homeStar.GetColonies(Client.GetLocalPlayerCivilization()).ToList();
        Colony colonyWithLeader = colonies.FirstOrDefault(c => c.assignedLeader != null && !c.assignedLeader.IsTravelling);

        if (colonyWithLeader != null)
        {
            leader = colonyWithLeader.assignedLeader;
        }

        if (leader != null)
        {
            FlashString.Append(leader.Portrait);
            FlashString.Append(leader.Name);
            FlashString.Append(leader.Title);
            FlashString.PushStruct();
            foreach (string bonusKey in leader.AllBonuses)
            {
                LeaderBonus bonus = SerializedData<LeaderBonus>.Get(bonusKey);
                FlashString.PushStruct();
                FlashString.Append(bonus.Icon);
                // Each bonus description is a format string filled with the leader's value for
                // that bonus key.
                FlashString.Append(string.Format(bonus.Desc, leader.GetBonusValue(bonusKey)));
                FlashString.Append(bonus.Name);
                FlashString.PopStruct();
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }
        else
            FlashString.Append(string.Empty);

        CallSWFMethod("FillLeader", FlashString.ToString());
    }

    public void FillColonyFocusOptions()
    {
        if (!mineColony)
            return;

        // Options are sent as value^labelKey pairs separated by '|'. Food's entry is its enum
        // number, '^', then FE_FOOD. The order here is the display order. Manual comes last and
        // has no trailing '|'.
        string str = "";
        str += ((int)Colony.FocusType.Food).ToString() + '^' + "FE_FOOD" + '|';
        str += ((int)Colony.FocusType.Research).ToString() + '^' + "FE_RESEARCH" + '|';
        str += ((int)Colony.FocusType.Production).ToString() + '^' + "FE_PRODUCTION" + '|';
        str += ((int)Colony.FocusType.Balanced).ToString() + '^' + "FE_BALANCED" + '|';
        str += ((int)Colony.FocusType.CleanProduction).ToString() + '^' + "FE_CLEAN_PRODUCTION" + '|';
        str += ((int)Colony.FocusType.ProductionEarly).ToString() + '^' + "FE_GROWTH" + '|';
        str += ((int)Colony.FocusType.Manual).ToString() + '^' + "FE_MANUAL";

        CallSWFMethod("SetColonyFocusOptions", str);
    }

    /// <summary>
    /// Auto-build choices, sent like the focus options: 0 lets the colony choose, then one entry
    /// per auto-build queue in data order, numbered from 1 as the colony's buildKey.
    /// </summary>
    public void FillColonyBuildOptions()
    {
        if (!mineColony)
            return;

        // Entry 0 is the default. Queue i is sent as i+1, matching the colony's buildKey numbers.
        // With two queues the string is 0^FE_DEFAULT|1^first|2^second, using the queues' names.
        string str = 0.ToString() + '^' + "FE_DEFAULT";
        AutoBuildQueue[] queues = SerializedData<AutoBuildQueue>.ToArray();
        for (int i = 0; i < queues.Length; i++)
            str += "|" + (i + 1).ToString() + '^' + queues[i].name;

        CallSWFMethod("SetColonyBuildOptions", str);
    }

    public void OnColonyFocusChanged(int newFocus)
    {
        // The movie's integer is cast straight to FocusType. The three zeros are passed unchanged.
        Client.Send(new ActionChangeColonyFocus(planet.Colony, (Colony.FocusType)newFocus, 0, 0, 0));
    }

    public void OnColonyBuildKeyChanged(int newBuildKey)
    {
        Client.Send(new ActionSetColonyBuildKey(planet.Colony, newBuildKey));
    }

    public void FillProductionGrid(bool showWorkers)
    {
        FlashString.Clear();

        List<ProductionSquare> squareList = null;
        ProductionSquare square = null;
        var diffMult = planet.Colony.Owner.GetDifficultyMultiplier( Civilization.DifficultyMultiplierType.FOOD_PRODUCTION );
        // Food from base production, its modifiers, ally and resource food, scaled by the food
        // difficulty multiplier and rounded to two decimals. foodRemaining is the colony's
        // consumption that amount leaves uncovered.
        var foodOverflow = (float)Math.Round((planet.Colony.GetBaseFoodProduction() * planet.Colony.GetFoodProductionModifiers() + planet.Colony.GetFoodProductionFromIndependentAllies() + planet.Colony.GetFoodProductionFromResources()) * diffMult, 2);
        var foodRemaining = planet.Colony.GetFoodConsumption() - foodOverflow;

        // Square types are walked from 2 down to 0. Each becomes a struct starting with its type
        // number.
        for (int i = 2; i != -1; i--)
        {
            squareList = planet.productionGrid.SquareListContainer[(ProductionSquare.SquareType)i];
            FlashString.PushStruct();
            FlashString.Append(i);
            int[] saboteurCells = null;
            bool outputDecreasedByEnemies = false;
            // The three tests pick the snapshot array and sabotage flag for the type. Types 0 to 2
            // must each match Food, Research or Industry, or saboteurCells stays null.
            if (i == (int)(ProductionSquare.SquareType.Food))
            {
                saboteurCells = foodCells;
                outputDecreasedByEnemies = planet.Colony.HasEffect(MissionEffect.SabotageFoodSurplus);
            }
            if (i == (int)(ProductionSquare.SquareType.Research))
            {
                saboteurCells = researchCells;
                outputDecreasedByEnemies = planet.Colony.HasEffect(MissionEffect.SabotateResearch);
            }
            if (i == (int)(ProductionSquare.SquareType.Industry))
            {
                saboteurCells = productionCells;
                outputDecreasedByEnemies = planet.Colony.HasEffect(MissionEffect.SabotageProduction);
            }
            for (int j = 0; j < saboteurCells.Length; j++)
            {
                saboteurCells[j] = -1;
            }
            int numWorkers = 0;
            for (int j = 0; j < squareList.Count; ++j)
            {
                // Research tiles stop at the population count, so a colony of 4 shows at most 4
                // research tiles.
                if (i == (int)(ProductionSquare.SquareType.Research) && j == planet.Colony.Population)
                    break;
                FlashString.PushStruct();
                square = squareList[j];
                FlashString.Append(square.Index);
                if (i == (int)(ProductionSquare.SquareType.Food))
                {
                    // Under food sabotage, each occupied food tile shows only the uncovered
                    // consumption it still meets. With 5 uncovered and tiles of 3 and 4, they show
                    // 3, then min(4, 2) = 2, and a third occupied tile shows -1.
                    if (outputDecreasedByEnemies && square.Occupant != null)
                    {
                        FlashString.Append(foodRemaining > 0 ? Math.Min(square.Output, foodRemaining) : -1);
                        foodRemaining -= square.Output;
                    }
                    else
                    {
                        FlashString.Append(square.Output);
                    }
                }
                else
                {
                    // Sabotaged research and industry tiles show -1 wherever a worker sits.
                    FlashString.Append(outputDecreasedByEnemies && square.Occupant != null ? -1 : square.Output);
                }
                // A tile is available when its index is below the type's available tile count. The
                // owner is passed only when the planet has a colony.
                bool available = j < ProductionGrid.GetAvailableTiles(planet, (ProductionSquare.SquareType)i, planet.HasColony() ? planet.Colony.Owner : null);
                FlashString.Append(available);
                FlashString.Append(square.HasWorker);
                if (square.HasWorker)
                    numWorkers += 1;
                FlashString.Append(planet.Colony.IsNewCitizen(square.Occupant));
                FlashString.Append(square.IsActiveWorker);
                // The worker icon folder uses the occupant's race, or the colony owner's race for
                // an empty tile.
                string icon = "assets/planet/worker/" + (square.Occupant != null ? square.Occupant.Race.filename : planet.Colony.Owner.race.filename) + "/";
                FlashString.Append(icon);
                // Empty tiles send true. Occupied tiles send true only once assimilation progress
                // reaches 1.
                FlashString.Append(square.HasWorker ? square.Occupant.AssimilationProgress >= 1 : true);
                FlashString.Append(square.output);
                FlashString.Append(square.Degraded && available);
                FlashString.PopStruct();
                // Only tiles within the snapshot length are recorded. Later tiles are still sent
                // to the movie.
                if (j < saboteurCells.Length)
                {
                    saboteurCells[j] = square.HasWorker ? 1 : 0;
                }
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }
        FlashString.Append(string.Empty);
        // Worker dragging gets the colony ID only when showWorkers is true. Otherwise -1 is sent,
        // which the three-argument OnMoveWorkerTo rejects.
        CallSWFMethod("SetProductionGrid", FlashString.ToString(), showWorkers, showWorkers ? planet.Colony.ID : -1);
        Owner.ApplyKeyboardSchemeEx();
    }

    /// <summary>
    /// Only the last queued item can repeat. If the key does not match it, a warning is logged and
    /// nothing is sent. An empty queue makes Last() throw.
    /// </summary>
    public void SetRepeatProduction( string itemKey, bool doRepeat )
    {
        List<ProductionQueueItem> queue = planet.Colony.GetProductionQueueItems();
        if( queue.Last().Buildable.GetIdentifierAsString() != itemKey )
        {
            Debug.LogWarning("Attempting to repeat an item that does not match the last item in the queue.");
            return;
        }
        Client.Send(new RepeatProduction(planet.Colony, queue.Count - 1, doRepeat));
    }

    private void UpdateBuildablesETA()
    {
        // The list is sorted by first structure type, descending, then read from the end, so
        // groups come out in ascending type order. Types [3,3,1] give group 1 with one item, then
        // group 3 with two.
        IBuildable[] buildables = planet.Colony.GetAvailableBuildables(true).OrderByDescending(b => b.GetStructureType(0)).ToArray();
        FlashString.Clear();
        int lastStructureType = -1;
        int currStructureType = -1;
        IBuildable lastItem = null;
        for (int i = buildables.Length; --i >= 0; )
        {
            IBuildable b = lastItem = buildables[i];
            currStructureType = b.GetStructureType(0);
            // A new group struct opens whenever the type changes. The previous group is closed
            // first, except on the first item read.
            if (currStructureType != lastStructureType)
            {
                lastStructureType = currStructureType;
                if (i < buildables.Length - 1) // Pop the last structure type array if it's not the first iteration.
                {
                    FlashString.PopStruct();
                }
                FlashString.PushStruct(); // Append an array of the current structure type.
                FlashString.Append(lastStructureType);
            }
            FlashString.PushStruct();
            FlashString.Append(b.GetIdentifierAsString());
            FlashString.Append(planet.Colony.GetProductionETA(b));
            FlashString.Append(planet.Colony.GetProductionProgress(b.GetIdentifierAsString()));
            FlashString.PopStruct();
        }
        if (buildables.Length > 0) // Pop the last remaining structure type array if the item array wasn't empty.
        {
            FlashString.PopStruct();
        }
        CallSWFMethod("UpdateBuildablesETA", FlashString.ToString());
    }

    private void UpdateBuildablesCost()
    {
        // Uses the same grouping as UpdateBuildablesETA, but each item carries the colony's
        // production cost and the buyout cost.
        IBuildable[] buildables = planet.Colony.GetAvailableBuildables(true).OrderByDescending(b => b.GetStructureType(0)).ToArray();
        FlashString.Clear();
        int lastStructureType = -1;
        int currStructureType = -1;
        IBuildable lastItem = null;
        for (int i = buildables.Length; --i >= 0; )
        {
            IBuildable b = lastItem = buildables[i];
            currStructureType = b.GetStructureType(0);
            if (currStructureType != lastStructureType)
            {
                lastStructureType = currStructureType;
                if (i < buildables.Length - 1) // Pop the last structure type array if it's not the first iteration.
                {
                    FlashString.PopStruct();
                }
                FlashString.PushStruct(); // Append an array of the current structure type.
                FlashString.Append(lastStructureType);
            }
            FlashString.PushStruct();
            FlashString.Append(b.GetIdentifierAsString());
            FlashString.Append(planet.Colony.GetProductionCost(b));
            FlashString.Append(b.GetBuyoutCost(planet.Colony));
            FlashString.PopStruct();
        }
        if (buildables.Length > 0) // Pop the last remaining structure type array if the item array wasn't empty.
        {
            FlashString.PopStruct();
        }
        CallSWFMethod("UpdateBuildablesCost", FlashString.ToString());
    }
    
    public void OnItemBought()
    {
        if (!mineColony)
            return;
        // Only the colony is named. The request names no item.
        Client.Send(new BuyProduction(planet.Colony));
    }

    public void OnItemCanceled(string itemKey, int index)
    {
        if (!mineColony)
            return;
        // Cancels only when the entry at index carries the given key. A stale index from the movie
        // after the queue changed sends nothing.
        List<ProductionQueueItem> queue = planet.Colony.GetProductionQueueItems();
        for (int i = 0; i < queue.Count; ++i)
        {
            if (queue[i].Buildable.GetIdentifierAsString() == itemKey && i == index)
            {
                Client.Send(new CancelProduction(planet.Colony, i));
                break;
            }
        }
    }

    public void OnSetAutobuild(bool mustAutobuild)
    {
        if (!mineColony)
            return;
        Client.Send(new SetAutobuildStatus(planet.Colony.Owner.ID, planet.Colony.ID, mustAutobuild));
        AudioManager.Ref.Play("COLONY_QUEUE");
    }

    public void OnClearQueue()
    {
        if (!mineColony)
            return;
        Client.Send(new ClearQueue(planet.Colony));
    }

    public void OnBuildingScrapped(string key)
    {
        if (!mineColony)
            return;
        // Unknown keys send nothing, but the structure info panel is hidden either way.
        ColonyStructureType toScrap = SerializedData<ColonyStructureType>.Get(key);
        if (toScrap != null)
            Client.Send(new ScrapStructure(planet.Colony, toScrap));
        OnHideStructureData();
    }

    public void OnRemoveWorkerFrom(int from, int tileIndex, bool moveInBulk )
    {
        if (!mineColony)
            return;
        AudioManager.Ref.Play("COLONY_PICK");
        // The first half of a worker drag. The tile index is kept for the following
        // OnMoveWorkerTo.
        ActionUpdateProductionWorkers action = new ActionUpdateProductionWorkers(
            planet.Colony.ID,
            ActionUpdateProductionWorkers.Type.Remove,
            (Colony.WorkType)from,
            tileIndex,
            Colony.WorkType.None, moveInBulk );
        Client.Send(action);
        lastMovedIndex = tileIndex;
    }

    public void OnMoveWorkerTo(int from, int to)
    {
        if (!mineColony)
            return;
        AudioManager.Ref.Play("COLONY_ASSIGN");
        // The source tile comes from the last removal, and the target type comes from the movie.
        ActionUpdateProductionWorkers action = new ActionUpdateProductionWorkers(
            planet.Colony.ID,
            ActionUpdateProductionWorkers.Type.Move,
            (Colony.WorkType)from,
            lastMovedIndex,
            (Colony.WorkType)to, false);
        Client.Send(action);
        lastMovedIndex = -1;
    }

    public void OnMoveWorkerTo(int from, int to, int colonyID)
    {
        // Used when the grid was given a colony ID. A value of -1 means dragging was off, and
        // nothing is sent. No sound plays here.
        if (!mineColony || colonyID == -1)
            return;

        ActionUpdateProductionWorkers action = new ActionUpdateProductionWorkers(
            colonyID,
            ActionUpdateProductionWorkers.Type.Move,
            (Colony.WorkType)from,
            lastMovedIndex,
            (Colony.WorkType)to, false);
        Client.Send(action);
        lastMovedIndex = -1;
    }

    public void OnUpdateColonyFocus(int focus)
    {
        if (!mineColony)
            return;

        // Does the same as OnColonyFocusChanged, but only for the player's own colony.
        ActionChangeColonyFocus action = new ActionChangeColonyFocus(planet.Colony, (Colony.FocusType)focus, 0, 0, 0);
        Client.Send(action);
    }

    /// <summary>
    /// Handle generic messages.
    /// </summary>
    public override void OnMessage(Message message)
    {
        // Refresh types are flags. All redraws everything. Otherwise each set bit redraws its own
        // part.
        if (message.IsType<MessageRefreshPlanet>())
        {
            MessageRefreshPlanet msg = message as MessageRefreshPlanet;
            // Messages for other planets are ignored, as are those of a planet whose colony is gone (destroyed or
            // converted): a closed planet screen's movie may still point at it, and has no colony to show.
            if (msg.planetID != planet.ID || planet.Colony == null)
                return;

            // The empire top bar is told to update on every refresh of this planet, before any
            // redraw.
            UIManager.Get().DispatchMessage<SWFEmpireTopBar>(new Message("UpdateEmpireData", null));

            if (msg.refreshType == MessageRefreshPlanet.RefreshType.All)
            {
                Refresh();
                return;
            }

            if ((msg.refreshType & MessageRefreshPlanet.RefreshType.ProductionValues) == MessageRefreshPlanet.RefreshType.ProductionValues)
                UpdateColonyProductionValues();

            if ((msg.refreshType & MessageRefreshPlanet.RefreshType.ProductionItem) == MessageRefreshPlanet.RefreshType.ProductionItem)
                UpdateCurrentItemOnProduction();

            if ((msg.refreshType & MessageRefreshPlanet.RefreshType.ProductionGrid) == MessageRefreshPlanet.RefreshType.ProductionGrid)
            {
                // The grid flag also redraws values and the current item before the grid.
                // Combining it with those bits therefore repeats them.
                UpdateColonyProductionValues();
                UpdateCurrentItemOnProduction();

                Civilization localCiv = Client.GetUniverse().GetLocalPlayerCivilization();

                bool isPlanetKnown = false;
                if (Client.GetUniverse().showAllPlanets)
                    isPlanetKnown = true;
                if (localCiv != null && localCiv.IsOmniscient())
                    isPlanetKnown = true;

                if ((isPlanetKnown && planet.productionGrid != null) || planet.productionGrid != null && Client.GetUniverse().GetLocalPlayerCivilization().IsPlanetKnown(planet))
                    FillProductionGrid(mineColony);
            }
            return;
        }
    }

    public void EnableQueue(bool value)
    {
        Client.Send(new ActionVisibleQueue(planet.Colony.Owner.ID, value));
        AudioManager.Ref.Play("COLONY_QUEUE");
        // When the queue is hidden while holding more than one item, it is cleared. The item in
        // production is then queued again by its kind, so only that item remains.
        if (!value && planet.Colony.ProductionQueue.Length > 1)
        {
            IBuildable toKeep = planet.Colony.CurrentProductionItem.Buildable;
            Client.Send(new ClearQueue(planet.Colony));
            // The re-queue happens only if the colony reports no current item right after
            // ClearQueue is sent. Structures, ships and projects are the kinds handled.
            if (planet.Colony.CurrentProductionItem == null)
            {
                if (toKeep is ColonyStructureType)
                {
                    QueueStructure action = new QueueStructure(planet.Colony, toKeep as ColonyStructureType);
                    Client.Send(action);
                }
                else if (toKeep is ShipBlueprint)
                {
                    QueueShip action = new QueueShip(planet.Colony, toKeep as ShipBlueprint);
                    Client.Send(action);
                }
                else if (toKeep is ColonyProject)
                {
                    QueueProject action = new QueueProject(planet.Colony, toKeep as ColonyProject);
                    Client.Send(action);
                }
            }
        }
    }

    public void OnHideStructureData()
    {
        UIManager.Get().DispatchMessage<SWFPlanetBuildingInfo>(new Message("HideStructures", null));
    }

    public override void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        // Tooltips are generated against the colony, so a planet with no colony shows none.
        if (planet == null || planet.Colony == null)
            return;
        UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, planet.Colony, additionalData), this, -1);
    }

    public void OnManageStructureClicked()
    {
        if( UIManager.Get().GetCurrentState() is UIStatePlanet )
            (UIManager.Get().GetCurrentState() as UIStatePlanet).ShowFullPlanet();
    }

    /// <summary>
    /// Must run only while UIStateFullPlanet is the current state; the as-cast result is used
    /// without a check.
    /// </summary>
    public void OnCategoryClicked(int targetCategory, bool newState)
    {
            (UIManager.Get().GetCurrentState() as UIStateFullPlanet).OnChangeStructureCategories(targetCategory, newState);
    }

    public void OpenBuildPopup()
    {
          UIManager.Get().GetState<UIStatePlanet>().OpenBuildPopup();
    }

    internal void ShowChooseProduction()
    {
             CallSWFMethod("SetChooseProductionVisibility", new object[] { true });
    }

    public void OnChooseProductionClicked()
    {
        // Hides the panel and leaves the full-planet state through its escape handler.
        CallSWFMethod("SetChooseProductionVisibility", new object[] { false });
        UIManager.Get().GetState<UIStateFullPlanet>().OnEscape();
    }

    internal void SetFilters(bool[] categoryFilterStates)
    {
        FlashString.Clear();
        // Sends one index and state pair per category, with no terminator.
        for (int i = 0; i < categoryFilterStates.Length; i++)
        {
            FlashString.PushStruct();
            FlashString.Append(i);
            FlashString.Append(categoryFilterStates[i]);
            FlashString.PopStruct();
        }

        CallSWFMethod("SetFilters", FlashString.ToString());
    }

    /// <summary>
    /// Update function. Handles the colony keyboard shortcuts.
    /// </summary>
    public override void OnUpdate()
    {
        base.OnUpdate();

        // Shortcuts work only when this movie takes mouse input (no build popup open), the planet
        // screen is current, and the colony is the player's.
        if (AcceptMouseEvents() != SWFMouseButton.NONE && UIManager.Get().GetCurrentState() is UIStatePlanet && mineColony)
        {
            if (GameInput.Get().GetKey(KeyCode.RightControl) || GameInput.Get().GetKey(KeyCode.LeftControl))
            {
                bool keyHandled = true;
                if (GameInput.Get().GetKeyDown(KeyCode.P))
                {
                        OnColonyFocusChanged((int)Colony.FocusType.Production);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.F))
                {
                    OnColonyFocusChanged((int)Colony.FocusType.Food);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.R))
                {
                    OnColonyFocusChanged((int)Colony.FocusType.Research);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.B))
                {
                    OnColonyFocusChanged((int)Colony.FocusType.Balanced);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.C))
                {
                    OnColonyFocusChanged((int)Colony.FocusType.CleanProduction);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.G))
                {
                    OnColonyFocusChanged((int)Colony.FocusType.ProductionEarly);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha0))
                {
                    OnColonyBuildKeyChanged(0);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha1))
                {
                    OnColonyBuildKeyChanged(1);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha2))
                {
                    OnColonyBuildKeyChanged(2);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha3))
                {
                    OnColonyBuildKeyChanged(3);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha4))
                {
                    OnColonyBuildKeyChanged(4);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha5))
                {
                    OnColonyBuildKeyChanged(5);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha6))
                {
                    OnColonyBuildKeyChanged(6);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha7))
                {
                    OnColonyBuildKeyChanged(7);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha8))
                {
                    OnColonyBuildKeyChanged(8);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.Alpha9))
                {
                    OnColonyBuildKeyChanged(9);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.A))
                {
                    OnSetAutobuild(!planet.Colony.Autobuild);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.T))
                {
                    // An index of -1 means no trade goods project is queued, so T never queues a
                    // second one.
                    if (planet.Colony.GetTradeGoodsItemIndex() == -1)
                        Client.Send(new QueueProject(planet.Colony, SerializedData<ColonyProject>.Get("colonyproject_trade_goods")));
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.U))
                {
                    OnSetAutoCleanup(!planet.Colony.isAutoCleanup);
                }
                else if (GameInput.Get().GetKeyDown(KeyCode.I))
                {
                    // The cancel goes through OnItemCanceled, which checks the key against the
                    // entry at this index.
                    int tradeGoodsIndex = planet.Colony.GetTradeGoodsItemIndex();
                    if (tradeGoodsIndex != -1)
                    OnItemCanceled("colonyproject_trade_goods", tradeGoodsIndex );
                }
                else
                    keyHandled = false;

                if (keyHandled)
                    return;
            }
            else if (GameInput.Get().GetKey(KeyCode.RightAlt) || GameInput.Get().GetKey(KeyCode.LeftAlt))
            {
                // Alt cheats need the UCP cheatsOn setting, a single-player game and a colony.
                // They do not return, so the checks below still run.
                if (UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("cheatsOn", false) && NetworkLayer.Get().IsSinglePlayer() && planet.Colony != null)
                {
                    if (GameInput.Get().GetKeyDown(KeyCode.P))
                    {
                        Client.Send(new CheatProduction(planet.Colony));
                    }
                    if (GameInput.Get().GetKeyDown(KeyCode.L))
                    {
                        Client.Send(new CheatLife(planet.Colony));
                    }
                }
            }

            // Middle click, the ADVANCE action and Space all open the build popup, and CONFIRM
            // opens the full planet view. At most one of these runs per frame.
            if (GameInput.Get().OnMiddleClick())
            {
               OpenBuildPopup();
            }
            else if (GameInput.Get().GetActionDown("ADVANCE"))
            {
                OpenBuildPopup();
            }
            else if (GameInput.Get().GetActionDown("CONFIRM"))
            {
                OnManageStructureClicked();
            }
            else if (GameInput.Get().GetKeyDown(KeyCode.Space))
            {
                OpenBuildPopup();
            }
        }
    }
}
