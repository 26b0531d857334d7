/*
 * Runs the match-setup Scaleform screen. It loads the selectable game options from serialized data
 * and packs them, along with the current player list, into FlashString payloads handed to the
 * movie through CallSWFMethod. It also turns the movie's callbacks back into edits of the shared
 * Client.Config. OnAdded registers the client callbacks, and InitializeDefaultValues loads the
 * option lists and fills every panel. After that, each On...Changed handler checks the incoming
 * key, writes Client.Config and calls SendConfig, which only broadcasts when this client is host.
 * Network callbacks for config changes, player-list updates, game start and host loss either
 * refill the panels or leave the state, and they rely on the lists that InitializeDefaultValues
 * filled.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Scaleform;
using Backend;
using Backend.Core;
using GalaxyModels = Backend.Galaxy.GalaxyModels;
using Backend.Civilizations;

using Backend.MatchSetup;

/// <summary>
/// A Scaleform movie shown with the show-all scale mode. Every panel it fills is rebuilt from
/// scratch from Client.Config and the option lists held below.
/// </summary>
public class SWFMatchSetup : SWFMovie
{
    /// <summary>
    /// Starting-point key filtered out of startingPoints so the guided tutorial start is never
    /// offered in this screen.
    /// </summary>
    private const string TUTORIAL_STARTING_POINT = "guided_tutorial";
    /// <summary>
    /// Galaxy-type key filtered out of newGalaxyModels for the same reason.
    /// </summary>
    private const string TUTORIAL_GALAXY_TYPE = "galaxy_tutorial";
    /// <summary>
    /// Sorted by displayOrder when loaded. The dropdown index sent to the movie is the position in
    /// this array, so the order decides which entry an index selects.
    /// </summary>
    private Backend.Galaxy.GalaxyAge[] galaxyAges; //sorted list
    /// <summary>
    /// Galaxy types offered in the type dropdown. Each option carries its key, and
    /// OnGalaxyTypeChanged receives that key rather than the index.
    /// </summary>
    private List<GalaxyModels.GalaxyType> newGalaxyModels;
    /// <summary>
    /// Sizes of the currently selected galaxy model. FillGameSettings and OnGalaxySizeChanged clear
    /// and refill this list, and CreateGameInit and OnGalaxySizeChanged index into it by size key.
    /// </summary>
    private List<GalaxyModels.ModelledGalaxyData> galaxySizes;
    /// <summary>
    /// While false, OnPlayerListUpdate skips its redraw. It is cleared once the game is starting
    /// and set again in OnAdded.
    /// </summary>
    public bool bShowPlayerUpdates = true;
    /// <summary>
    /// Player cap taken from the selected galaxy size (or from the save). It is handed to
    /// Client.SetMaxPlayers only on the host.
    /// </summary>
    private int maxPlayers;
    //Network
    public bool Connected = false;
    /// <summary>
    /// While false, FillMatchSetup picks its title from the network mode. While true, it always
    /// uses the new-game title.
    /// </summary>
    public bool OnlineMode = false;

    /// <summary>
    /// Option catalogs filled once in InitializeDefaultValues. In the payloads, an option's id is
    /// its position in these lists, and its value is its key.
    /// </summary>
    private List<Difficulty> difficulties;
    private List<ResearchSpeed> researchSpeeds;
    private List<ProductionSpeed> productionSpeeds;
    private List<PopulationGrowthSpeed> populationGrowthSpeeds;
    private List<GameStartPoint> startingPoints;
    private List<TimelineSaveMode> timelineSaveModes;
    private List<GameSpeed> gameSpeeds;
    private List<Backend.Galaxy.PlanetDensityPackage> planetaryDensities;

    /// <summary>
    /// Passes the movie path and the show-all scale mode straight to SWFMovie. All data loading
    /// waits for InitializeDefaultValues.
    /// </summary>
    public SWFMatchSetup(string swfPath)
        : base(swfPath, ScaleModeType.SM_ShowAll)
    {
    }

    /// <summary>
    /// Answers true unconditionally to the base-class hit-test query.
    /// </summary>
    public override bool IgnoresDoHitTest()
    {
        return true;
    }

    /// <summary>
    /// Sets the update flag again first, so a start that was cancelled does not leave player-list
    /// refreshes switched off when the screen returns.
    /// </summary>
    public override void OnAdded(UIState byState)
    {
        bShowPlayerUpdates = true;
        SetCallbacks(true);
    }

    /// <summary>
    /// Unhooks the five client callbacks so network events no longer reach a screen that is no
    /// longer shown.
    /// </summary>
    public override void OnRemoved(UIState byState)
    {
        SetCallbacks(false);
    }
    /// <summary>
    /// The Client keeps one delegate per event. Enabling overwrites whatever handler was set
    /// before, and disabling sets all five to null, whichever object had set them.
    /// </summary>
    public void SetCallbacks(bool bEnabled)
    {
        if (bEnabled)
        {
            Client.Get().CBOnConfigChanged = OnConfigChanged;
            Client.Get().CBOnStartGame = OnStartGame;
            Client.Get().CBOnPlayerListUpdate = OnPlayerListUpdate;
            Client.Get().CBOnHostDisconnected = OnHostDisconnected;
            Client.Get().CBOnStartingGame = OnStartingGame;
        }
        else
        {
            Client.Get().CBOnConfigChanged = null;
            Client.Get().CBOnStartGame = null;
            Client.Get().CBOnPlayerListUpdate = null;
            Client.Get().CBOnHostDisconnected = null;
            Client.Get().CBOnStartingGame = null;
        }
    }


    /// <summary>
    /// Must run before any Fill method, because those index into the lists loaded here. The steps
    /// are: load catalogs, persist victory choices, load config defaults, send config, fill the
    /// screen, force the game speed, then fill the advanced panel.
    /// </summary>
    public void InitializeDefaultValues()
    {
        SetCallbacks(true);
        Connected = true;

        // OrderBy runs before ToArray, so galaxyAges is in display order, and FindIndex on the
        // config key yields the on-screen position.
        galaxyAges = SerializedData<Backend.Galaxy.GalaxyAge>.ToArray().OrderBy(m => m.displayOrder).ToArray();
        newGalaxyModels = new List<GalaxyModels.GalaxyType>();
        newGalaxyModels.AddRange(SerializedData<GalaxyModels.GalaxyType>.ToArray().Where(m => m.key != TUTORIAL_GALAXY_TYPE));

        galaxySizes = new List<GalaxyModels.ModelledGalaxyData>();
        // Seeds galaxySizes from whatever model Config names at this moment, before LoadDefaults
        // below runs. FillGameSettings later rebuilds it from the model that is then selected.
        galaxySizes.AddRange(SerializedData<GalaxyModels.GalaxyType>.Get(Client.Config.galaxyModel).GalaxySizes);

        difficulties = new List<Difficulty>();
        difficulties.AddRange(SerializedData<Difficulty>.ToArray());

        researchSpeeds = new List<ResearchSpeed>();
        researchSpeeds.AddRange(SerializedData<ResearchSpeed>.ToArray());

        productionSpeeds = new List<ProductionSpeed>();
        productionSpeeds.AddRange(SerializedData<ProductionSpeed>.ToArray());

        populationGrowthSpeeds = new List<PopulationGrowthSpeed>();
        populationGrowthSpeeds.AddRange(SerializedData<PopulationGrowthSpeed>.ToArray());

        timelineSaveModes = new List<TimelineSaveMode>();
        timelineSaveModes.AddRange(SerializedData<TimelineSaveMode>.ToArray());

        startingPoints = new List<GameStartPoint>();
        // Keeps every start point except the tutorial one. A null startPoint later maps to index
        // 0, the first remaining entry.
        startingPoints.AddRange(SerializedData<GameStartPoint>.ToArray().Where(m => m.key != TUTORIAL_STARTING_POINT));

        gameSpeeds = new List<GameSpeed>();
        gameSpeeds.AddRange(SerializedData<GameSpeed>.ToArray());

        planetaryDensities = new List<Backend.Galaxy.PlanetDensityPackage>();
        // Sorted before the tutorial package is removed, so the remaining densities keep their
        // display order.
        planetaryDensities.AddRange(SerializedData<Backend.Galaxy.PlanetDensityPackage>.ToArray().OrderBy(m => m.displayOrder));
        // Find yields the tutorial package when it exists. If no package has that key, Remove is
        // given the default value, and the list is left as it is.
        planetaryDensities.Remove(planetaryDensities.Find(package=> package.key == "tutorial_planetary_density"));


        //Load and persist customization choices.
        UserSettings.GetSettings(UserSettings.Type.Gameplay).Set("UseExcellenceCondition", Client.Config.useExcellenceCondition);
        UserSettings.GetSettings(UserSettings.Type.Gameplay).Set("UseDiplomaticCondition", Client.Config.useDiplomaticCondition);
        UserSettings.GetSettings(UserSettings.Type.Gameplay).Set("UseEconomicCondition", Client.Config.useEconomicCondition);
        UserSettings.GetSettings(UserSettings.Type.Gameplay).Set("UseScientificCondition", Client.Config.useScientificCondition);
        // The four victory flags persisted above are the ones Config held before LoadDefaults on
        // the next line runs.
        UserSettings.Save();

        // Resets the match config to defaults, with the single-player flag choosing which set
        // applies. Every panel filled afterwards reflects these values.
        Client.Config.LoadDefaults(NetworkLayer.Get().IsSinglePlayer());

        // Broadcasts the freshly defaulted config. SendConfig does nothing unless this client is
        // host.
        SendConfig();

        FillMatchSetup();
        // Runs before FillRaces so the galaxy size, the player cap and, in single player or for a
        // saved game, the AI players are requested before the race tiles are drawn.
        CreateGameInit();
        FillRaces();
        FillAllRacesList();
        FillGameSettings();

        // If the defaults left no game speed, the first preset flagged isDefault is used. First
        // throws InvalidOperationException when no preset is flagged.
        if (Client.Config.gameSpeed == null)
        {
            Client.Config.gameSpeed = SerializedData<GameSpeed>.ToArray().First(g => g.isDefault).key;
        }
        // forced=true skips the "same value" check. That way the preset's research, production and
        // growth keys are written and sent even though gameSpeed itself did not change.
        OnGameSpeedChanged(Client.Config.gameSpeed, true);

        // Filled last so the three speed dropdowns show the values that the forced game-speed call
        // just derived.
        FillAdvancedSettings();
    }

    /// <summary>
    /// Called through CBOnPlayerListUpdate and by the race handlers. The galaxy-size filter, the AI
    /// count and the free slots all depend on the player count, so game settings are redrawn
    /// together with the race tiles.
    /// </summary>
    public void OnPlayerListUpdate()
    {
        if (bShowPlayerUpdates)
        {
            FillRaces();
            FillGameSettings();
            // GetSWF returns null when the custom race popup is not part of the current state.
            // Only an open popup gets its race list refreshed.
            SWFCustomRacePopup swfRacePopup = UIManager.Get().GetCurrentState().GetSWF<SWFCustomRacePopup>();
            if (swfRacePopup != null)
            {
                swfRacePopup.UpdateAvailableRaces();
            }
        }
    }

    /// <summary>
    /// Opens the custom race popup on the match-setup state, starting from the local player's
    /// current race key.
    /// </summary>
    public void CustomizeRace()
    {
        UIManager.Get().GetState<UIStateMatchSetup>().OpenCustomRacePopup(Client.GetLocalPlayer().raceKey, true);
    }

    /// <summary>
    /// CBOnStartingGame handler. It stops player-list redraws while the match is launching.
    /// </summary>
    public void OnStartingGame()
    {
        bShowPlayerUpdates = false;
    }

    /// <summary>
    /// Works on the result of GameSerializer.Clone rather than the received object, marks it
    /// buildRandomized, and installs it as Client.Config before popping this state. Only the host
    /// records the seed in PlayerPrefs and stores the session config.
    /// </summary>
    private void OnStartGame(ConfigGame config)
    {
        config = GameSerializer.Clone(config);
        config.buildRandomized = true;

        if (Client.Get().IsHost())
        {
            PlayerPrefs.SetInt("GalaxySeed", config.galaxySeed); //Not sure if still needed, but doesn't hurt
            Client.StoreSessionConfig();
        }

        Client.Config = config;
        UIManager.Get().PopState<UIStateMatchSetup>(true);
    }

    /// <summary>
    /// For a saved game, the count is the save's major civilizations minus the humans, e.g. 6
    /// majors with 2 humans gives 4. Otherwise it counts AI players, leaving out the monster,
    /// pirate and Orion race keys.
    /// </summary>
    private int GetNumberOfAI()
    {
        if (Client.Config.fromSave != null)
        {
            return Client.Config.GetMajorCivilizationsCount(false) - GetNumerOfPlayers();
        }

        int aiCount = 0;
        foreach (Player player in Client.GetUniverse().GetPlayers().Values)
        {
            if (player.type == PlayerType.AI
                && player.raceKey != MonsterCivilization.RACE_KEY
                && player.raceKey != PirateCivilization.RACE_KEY
                && player.raceKey != OrionCivilization.RACE_KEY)
            {
                aiCount++;
            }
        }
        return aiCount;
    }

    /// <summary>
    /// Counts every non-AI player in the universe, whatever its connection status. The galaxy-size
    /// filter, the free-slot limits and the saved-game AI count all use this number.
    /// </summary>
    private int GetNumerOfPlayers()
    {
        int playerCount = 0;
        foreach (Player player in Client.GetUniverse().GetPlayers().Values)
        {
            if (player.type != PlayerType.AI)
            {
                playerCount++;
            }
        }

        return playerCount;
    }
    /// <summary>
    /// Builds one struct per player and sends them all to the movie's FillRaces. When not
    /// Connected, FlashString is still cleared but nothing is sent.
    /// </summary>
    public void FillRaces()
    {
        FlashString.Clear();

        if (Connected)
        {
            // OrderByDescending on a bool puts the local player (true) first. The sort is stable,
            // so the other players keep their dictionary enumeration order.
            List<Player> players = Client.GetUniverse().GetPlayers().Values.OrderByDescending(p => p.playerID == Client.GetLocalPlayer().playerID).ToList();
            foreach (Player player in players)
            {
                // The order of the Append calls below is the struct layout sent to FillRaces.
                // Inserting or reordering a field shifts every field after it.
                FlashString.PushStruct();
                FlashString.Append(player.raceKey);

                RaceType race = Client.GetUniverse().GetRaceByKey(player.raceKey);
                FlashString.Append(race.name);
                FlashString.Append(race.color);
                FlashString.Append(race.logo);
                FlashString.Append(player.ready);
                // AI players show the FE_CPU key instead of a name. Humans show their player name.
                FlashString.Append(player.IsAIPlayer() ? "FE_CPU" : player.name);
                // Flag that is true only for AI rows when this client is host.
                FlashString.Append(Client.Get().IsHost() && player.IsAIPlayer());


                Player ourplayer = Client.GetLocalPlayer();
                // True only on the local player's own row. It is false if there is no local
                // player.
                FlashString.Append(ourplayer != null ? player.playerID == ourplayer.playerID : false);
                FlashString.Append(race.thumbnail);
                FlashString.Append(race.logoBig);
                FlashString.Append(player.playerID);
                FlashString.Append(race.thumbnailBig);
                FlashString.Append(player.isHost);
                // A race key containing "_custom" marks an in-match custom race. ResetRace strips
                // the key from that point on.
                bool customRace = player.raceKey.Contains("_custom");
                FlashString.Append(customRace); //In-match custom race
                // Custom races are offered only for a new game (no save) and only when Config
                // allows them.
                bool allowCustomRace = Client.Config.fromSave == null && Client.Config.allowCustomRace;
                FlashString.Append(allowCustomRace); //Can we be told we can customize our race from the beginning

                FlashString.PushStruct();
                // Keeps only perks at a level above zero. Each one becomes a nested struct: the
                // level icon, then either the perk key or a ready-made tooltip.
                List<KeyValuePair<RacialPerk, int>> pairValues = race.GetBaseRacialPerks().Where(perk => perk.Value > 0).Cast<KeyValuePair<RacialPerk, int>>().ToList();
                foreach (KeyValuePair<RacialPerk, int> pair in pairValues)
                {

                    FlashString.PushStruct();
                    {
                        FlashString.Append(pair.Key.GetLevelIcon(pair.Value));
                        // Perks with subperks send only their key. The others get a full tooltip
                        // built here.
                        if (pair.Key.subperks.Count > 0)
                        {
                            FlashString.Append(pair.Key.key);
                        }
                        else
                        {
                            string lkey = string.Empty;
                            if (pair.Key.subperks.Count == 0)
                            {
                                // Prefix is the localized category followed by ": ". For a
                                // category "Growth" and level name "Rapid", resName becomes
                                // "Growth: Rapid".
                                lkey = string.Concat(Localization.Get().GetText(pair.Key.category), ": ");
                            }

                            string resName = string.Format("{0}{1}", lkey, Localization.Format(pair.Key.GetLevelName(pair.Value), pair.Key.GetLevelDescriptionParameter(pair.Value)));
                            // Builds the tooltip as the upper-cased, bold name, a blank line, and
                            // the formatted level description, e.g. "<b>GROWTH: RAPID</b>\n\n"
                            // plus the description text.
                            FlashString.Append(string.Format("{0}\n\n{1}", ("<b>" + resName.ToUpper() + "</b>"), Localization.Format(pair.Key.GetLevelDescription(pair.Value), pair.Key.GetLevelDescriptionParameter(pair.Value))));
                        }
                    }
                    FlashString.PopStruct();
                }

                // An empty string closes the perk list, the same end marker every list in this
                // file uses.
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
                FlashString.PopStruct();
            }
            // End marker for the whole player list.
            FlashString.Append(string.Empty);

            CallSWFMethod("FillRaces", new object[] { FlashString.ToString() });

            // In an online game where savePlayerRaceKey is set, the movie is also told to disable
            // the big race tile.
            if (Client.Get().IsOnline() && Client.Get().savePlayerRaceKey != string.Empty)
            {
                CallSWFMethod("DisableBigTile");
            }

            // Keyboard navigation is applied again after the tiles are rebuilt.
            Owner.ApplyKeyboardSchemeEx();
        }
    }

    /// <summary>
    /// Sends the catalog of races offered by the client's availableRaces. Keys missing from local
    /// data are logged and skipped, and so are races whose resource file is shielded. The fifth
    /// field is always true.
    /// </summary>
    private void FillAllRacesList()
    {
        FlashString.Clear();

        List<string> allowedRaces = Client.Get().availableRaces;
        foreach (string racekey in allowedRaces)
        {
            RaceType race = SerializedData<RaceType>.Get(racekey);
            if (race == null)
            {
                UnityEngine.Debug.LogError("Race: " + racekey + " not available in this client. Client/Server version mismatch?");
                continue;
            }

            if (Client.Get().IsResourceShielded(race.filename))
            {
                continue;
            }

            FlashString.PushStruct();
            FlashString.Append(race.key);
            FlashString.Append(race.name);
            FlashString.Append(race.color);
            FlashString.Append(race.logo);
            FlashString.Append(true);
            FlashString.Append(race.thumbnail);
            FlashString.Append(race.logoBig);
            FlashString.Append(race.thumbnailBig);
            FlashString.PopStruct();
        }

        CallSWFMethod("FillRaceTilesList", new object[] { FlashString.ToString() });
    }

    /// <summary>
    /// Fills the screen's title and button labels. The leading title depends on the network mode,
    /// and the two flags at the end tell the movie whether this is multiplayer and whether this
    /// client is host.
    /// </summary>
    public void FillMatchSetup()
    {
        FlashString.Clear();

        // The title follows the network mode only when Connected and not in online mode. The
        // multiplayer host and client case sends localized text, while the other cases send the
        // raw key.
        if (Connected == true && OnlineMode == false)
        {
            if (NetworkLayer.Get().GetMode() == NetworkLayer.Mode.SinglePlayer)
            {
                FlashString.Append("FE_NEW_GAME_MATH_SETUP");
            }
            else if (NetworkLayer.Get().GetMode() == NetworkLayer.Mode.MultiplayerHost || NetworkLayer.Get().GetMode() == NetworkLayer.Mode.MultiplayerClient)
            {
                FlashString.Append(Localization.Get().GetText("FE_MULTIPLAYER_ONLINE"));
            }
            else if (NetworkLayer.Get().GetMode() == NetworkLayer.Mode.None)
            {
                FlashString.Append("FE_MULTIPLAYER_ONLINE");
            }
        }
        else
        {
            FlashString.Append("FE_NEW_GAME_MATH_SETUP");
        }

        FlashString.Append("FE_MATH_SETUP_SUBTITLE");
        FlashString.Append("FE_GAME_SETTINGS");
        FlashString.Append("FE_CHANGE_RACE");
        FlashString.Append("FE_BACK");
        FlashString.Append(Client.Get().IsSinglePlayer() == false);
        bool bIsHostOrSingle = Client.Get().IsHost();
        FlashString.Append(bIsHostOrSingle);
        CallSWFMethod("FillScreen", new object[] { FlashString.ToString() });
    }
    /// <summary>
    /// Only non-host players toggle readiness here. The action carries the inverse of the local
    /// player's current ready flag.
    /// </summary>
    public void SetPlayerReady()
    {
        if (!Client.Get().IsHost())
        {
            Client.Send(new ActionSetReady(!Client.GetLocalPlayer().ready));
        }
    }
    /// <summary>
    /// Payload layout: the galaxy seed, then an array of dropdown categories. Each category has a
    /// tooltip key, a label key, the selected index, an enabled flag, the callback name, the value
    /// type, and a list of {id, label, key} options, each list ending with an empty string.
    /// </summary>
    public void FillGameSettings()
    {
        // Settings are editable only by the host, and only for a new game. A loaded save locks
        // every dropdown here.
        bool enabled = Client.Get().IsHost() && Client.Get().config.fromSave == null; //only host can change the galaxy size
        FlashString.Clear();


        FlashString.Append(Client.Config.galaxySeed);

        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            {
                FlashString.Append("TOOLTIP_GALAXY_TYPE");
                FlashString.Append("FE_GALAXY_TYPE");
                // FindIndex gives -1 when Config names a type that is not in the list (such as the
                // tutorial type). galaxySizes then stays empty, and -1 is sent as the selection.
                int iIndex = newGalaxyModels.ToList().FindIndex(g => g.key == Client.Config.galaxyModel);
                // Rebuilding galaxySizes here keeps the size section below and later
                // OnGalaxySizeChanged calls in step with the selected model.
                galaxySizes.Clear();
                if (iIndex >= 0)
                    galaxySizes.AddRange(newGalaxyModels[iIndex].GalaxySizes);

                FlashString.Append(iIndex);
                FlashString.Append(enabled);
                FlashString.Append("OnGalaxyTypeChanged");
                FlashString.Append("string");

                FlashString.PushStruct();
                for (int i = 0; i < newGalaxyModels.Count; i++)
                {
                    FlashString.PushStruct();
                    FlashString.Append(i.ToString());
                    FlashString.Append(Localization.Get().GetText(newGalaxyModels[i].Name));

                    FlashString.Append(newGalaxyModels[i].key);

                    FlashString.PopStruct();
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();

            FlashString.PushStruct();
            {
                FlashString.Append("TOOLTIP_GALAXY_SIZE");
                FlashString.Append("FE_GALAXY_SIZE");
                // With one size or none, the dropdown is sent disabled with index 0, whatever the
                // host status.
                if (galaxySizes.Count > 1)
                {
                    // The index is a position in the full galaxySizes list. Option ids below also
                    // use the full-list position i, so they stay matched even when some sizes are
                    // skipped.
                    int index = galaxySizes.ToList().FindIndex(g => g.Key == Client.Config.galaxySize);
                    FlashString.Append(index);
                    FlashString.Append(enabled);
                }
                else
                {
                    int index = 0;
                    FlashString.Append(index);
                    FlashString.Append(false);
                }
                FlashString.Append("OnGalaxySizeChanged");
                FlashString.Append("string");

                FlashString.PushStruct();
                for (int i = 0; i < galaxySizes.Count; i++)
                {
                    // Hides sizes that cannot hold the current humans. With sizes of max 2, 4 and
                    // 8 and 3 humans, only ids "1" and "2" are sent.
                    if (galaxySizes[i].MaxPlayerCount < GetNumerOfPlayers())
                        continue;

                    FlashString.PushStruct();
                    FlashString.Append(i.ToString());
                    FlashString.Append(Localization.Get().GetText(galaxySizes[i].Name));

                    FlashString.Append(galaxySizes[i].Key);
                    FlashString.Append(string.Empty);

                    FlashString.PopStruct();
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();

            int galaxyAgesCount = galaxyAges.Count();
            FlashString.PushStruct();
            {
                FlashString.Append("TOOLTIP_GALAXY_AGE");
                FlashString.Append("FE_GALAXY_AGE");
                FlashString.Append(galaxyAges.ToList().FindIndex(g => g.key == Client.Config.galaxyAge));
                // A category with a single choice is always sent disabled. The same rule is used
                // for every list-based category below.
                FlashString.Append(galaxyAgesCount > 1 ? enabled : false);
                FlashString.Append("OnGalaxyAgeChanged");
                FlashString.Append("string");

                FlashString.PushStruct();
                for (int i = 0; i < galaxyAgesCount; i++)
                {
                    FlashString.PushStruct();
                    FlashString.Append(i.ToString());
                    FlashString.Append(Localization.Get().GetText(galaxyAges[i].name));

                    FlashString.Append(galaxyAges[i].key);
                    FlashString.PopStruct();
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();


            int planetaryDensitiesCount = planetaryDensities.Count;
            FlashString.PushStruct();
            {
                FlashString.Append("TOOLTIP_PLANETARY_DENSITY_DESCRIPTION");
                FlashString.Append("FE_PLANETARY_DENSITY_LABEL");
                int selectedIndex = planetaryDensities.FindIndex(d => d.key == Client.Config.planetaryDensity);
                FlashString.Append(selectedIndex);
                FlashString.Append(planetaryDensitiesCount > 1 ? enabled : false);
                FlashString.Append("OnPlanetaryDensityChanged");
                FlashString.Append("string");

                FlashString.PushStruct();
                for (int i = 0; i < planetaryDensitiesCount; i++)
                {
                    FlashString.PushStruct();
                    FlashString.Append(i.ToString());
                    FlashString.Append(Localization.Get().GetText(planetaryDensities[i].Name));

                    FlashString.Append(planetaryDensities[i].key);
                    FlashString.PopStruct();
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();


            int startingPointsCount = startingPoints.Count;
            FlashString.PushStruct();
            {
                FlashString.Append("TOOLTIP_STARTING_AGE");
                FlashString.Append("FE_GAME_STARTING_POINT");
                int startingPointIndex = 0;
                // A null startPoint selects index 0, the first non-tutorial start point. A set key
                // that is not found gives -1.
                if (Client.Config.startPoint != null)
                {
                    startingPointIndex = startingPoints.FindIndex(d => d.key == Client.Config.startPoint);
                }
                FlashString.Append(startingPointIndex);
                FlashString.Append(startingPointsCount > 1 ? enabled : false);
                FlashString.Append("OnStartingPointChanged");
                FlashString.Append("string");

                FlashString.PushStruct();
                for (int i = 0; i < startingPointsCount; i++)
                {
                    FlashString.PushStruct();
                    FlashString.Append(i.ToString());
                    FlashString.Append(Localization.Get().GetText(startingPoints[i].name));

                    FlashString.Append(startingPoints[i].key);
                    FlashString.PopStruct();
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();

            int difficultiesCount = difficulties.Count;
            FlashString.PushStruct();
            {
                FlashString.Append("TOOLTIP_DIFFICULTY_LEVEL");
                FlashString.Append("FE_DIFFICULTY");
                int index;
                // An unset difficulty falls back to the entry flagged isDefault. FindIndex gives
                // -1 if there is none.
                if (Client.Config.difficulty != null)
                    index = difficulties.FindIndex(d => d.key == Client.Config.difficulty);
                else
                    index = difficulties.FindIndex(d => d.isDefault);

                FlashString.Append(index);
                FlashString.Append(difficultiesCount > 1 ? enabled : false);
                FlashString.Append("OnDifficultyChanged");
                FlashString.Append("string");

                FlashString.PushStruct();
                for (int i = 0; i < difficultiesCount; i++)
                {
                    FlashString.PushStruct();
                    FlashString.Append(i.ToString());
                    FlashString.Append(Localization.Get().GetText(difficulties[i].name));

                    FlashString.Append(difficulties[i].key);
                    FlashString.PopStruct();
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();

            // How many AI do we have

            FlashString.PushStruct();
            {
                FlashString.Append("TOOLTIP_AI_OPPONENTS");
                FlashString.Append("FE_AI_OPPONENTS");
                // The shown AI count is capped at the free slots. With config.maxPlayers 8, 2
                // humans and 7 AI, it shows 6.
                FlashString.Append(Mathf.Min(GetNumberOfAI(), Client.Get().config.maxPlayers - GetNumerOfPlayers()).ToString());
                FlashString.Append(enabled);
                FlashString.Append("OnPlayersQtyChanged");
                FlashString.Append("string");


                FlashString.PushStruct();
                // Single player offers 1 to the number of free slots, so at least one AI.
                // Multiplayer starts at 0. With config.maxPlayers 6 and 1 human, the options are
                // 1..5 or 0..5, and the list is empty when no slot is free.
                if (NetworkLayer.Get().IsSinglePlayer())
                {
                    for (int i = 1; i <= Client.Get().config.maxPlayers - GetNumerOfPlayers(); i++)
                    {
                        FlashString.PushStruct();
                        FlashString.Append(i.ToString());
                        FlashString.Append(i.ToString());
                        FlashString.PopStruct();
                    }
                }
                else
                {
                    for (int i = 0; i <= Client.Get().config.maxPlayers - GetNumerOfPlayers(); i++)
                    {
                        FlashString.PushStruct();
                        FlashString.Append(i.ToString());
                        FlashString.Append(i.ToString());
                        FlashString.PopStruct();
                    }
                }

                FlashString.Append(string.Empty);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();

            //Game speed
            int gameSpeedCount = gameSpeeds.Count;
            FlashString.PushStruct();
            {
                FlashString.Append("TOOLTIP_GAME_PACE");
                FlashString.Append("FE_GAME_SPEED");
                int index;
                // Same fallback as difficulty: the config key if set, otherwise the isDefault
                // preset, otherwise -1.
                if (Client.Config.gameSpeed != null)
                    index = gameSpeeds.FindIndex(d => d.key == Client.Config.gameSpeed);
                else
                    index = gameSpeeds.FindIndex(d => d.isDefault);

                FlashString.Append(index);
                FlashString.Append(gameSpeedCount > 1 ? enabled : false);
                FlashString.Append("OnGameSpeedChanged");
                FlashString.Append("string");

                FlashString.PushStruct();
                for (int i = 0; i < gameSpeedCount; i++)
                {
                    FlashString.PushStruct();
                    FlashString.Append(i.ToString());
                    FlashString.Append(Localization.Get().GetText(gameSpeeds[i].name));

                    FlashString.Append(gameSpeeds[i].key);
                    FlashString.PopStruct();
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
            }
            FlashString.PopStruct();

        }
        // Closes the category array opened after the seed.
        FlashString.PopStruct(); // array with categories

        CallSWFMethod("FillGameSettings", new object[] { FlashString.ToString() });
        Owner.ApplyKeyboardSchemeEx();
    }
    /// <summary>
    /// Sends a flat sequence of setting structs. Lists use the game-settings layout, while toggles
    /// are typed "bool" with options "0"/"1" and the current value sent as "1" or "0". The enabled
    /// rule is the same host-and-new-game rule.
    /// </summary>
    public void FillAdvancedSettings()
    {
        bool enabled = Client.Get().IsHost() && Client.Get().config.fromSave == null;
        FlashString.Clear();

        // Timer
        if (NetworkLayer.Get().IsMultiplayer())
        {
            // The turn timer is added only in multiplayer, so the later entries shift position in
            // single player.
            FlashString.PushStruct();
            FlashString.Append("TOOLTIP_MULTIPLAYER_TIMER_DESCRIPTION");
            FlashString.Append("FE_TURN_TIMER");
            int timerIndex = 0;
            // Maps the turn time in seconds to its option id, e.g. 60 gives 3. Any value not
            // listed leaves index 0, which is the "Off" option.
            switch (Client.Config.multiplayerTurnTime)
            {
                case 0:
                    timerIndex = 0;
                    break;
                case 15:
                    timerIndex = 1;
                    break;
                case 30:
                    timerIndex = 2;
                    break;
                case 60:
                    timerIndex = 3;
                    break;
                case 90:
                    timerIndex = 4;
                    break;
            }
            FlashString.Append(timerIndex);
            FlashString.Append(enabled);
            FlashString.Append("OnTurnTimerChanged");

            FlashString.Append("string");
            FlashString.PushStruct();
            {

                // Each timer option is id, label, value. Off uses a label key with value "0", and
                // the others show and send their seconds.
                FlashString.PushStruct();
                FlashString.Append("0");
                FlashString.Append("FE_OFF");
                FlashString.Append("0");
                FlashString.PopStruct();

                FlashString.PushStruct();
                FlashString.Append("1");
                FlashString.Append("15");
                FlashString.Append("15");
                FlashString.PopStruct();

                FlashString.PushStruct();
                FlashString.Append("2");
                FlashString.Append("30");
                FlashString.Append("30");
                FlashString.PopStruct();

                FlashString.PushStruct();
                FlashString.Append("3");
                FlashString.Append("60");
                FlashString.Append("60");
                FlashString.PopStruct();

                FlashString.PushStruct();
                FlashString.Append("4");
                FlashString.Append("90");
                FlashString.Append("90");
                FlashString.PopStruct();
                
                FlashString.Append(string.Empty);

            }
            FlashString.PopStruct();
            FlashString.PopStruct();
        }

        // Random events
        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_RANDOM_EVENT_DESCRIPTION");
        FlashString.Append("FE_RANDOM_EVENTS_UPPER");
        FlashString.Append(Client.Config.allowRandomEvents ? "1" : "0");
        FlashString.Append(enabled);
        FlashString.Append("OnAllowRandomEvents");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();


        // Pirates
        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_PIRATES_SELECTION");
        FlashString.Append("FE_PIRATES");
        FlashString.Append(Client.Config.allowPirates ? "1" : "0");
        FlashString.Append(enabled);
        FlashString.Append("OnPiratesChanged");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();


        // Monsters
        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_MONSTERS_SELECTION");
        FlashString.Append("FE_MONSTERS");
        FlashString.Append(Client.Config.allowMonsters ? "1" : "0");
        FlashString.Append(enabled);
        FlashString.Append("OnAllowMonstersChanged");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();



        // Independent planets
        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_INDEPENDENT_SELECTION");
        FlashString.Append("FE_INDEPENDENT_PLANETS_UPPER");
        FlashString.Append(Client.Config.allowIndependentPlanets ? "1" : "0");
        // This toggle is enabled for the host even for a saved game, because it does not check
        // fromSave the way the shared flag does.
        FlashString.Append(Client.Get().IsHost());// if set true deactivate button is available for non host players
         FlashString.Append("OnAllowIndependentPlanetsChanged");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();


        // Perks
        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_PERKS_SELECTION");
        FlashString.Append("FE_PERKS_UPPER");
        FlashString.Append(Client.Config.allowPerks ? "1" : "0");
        FlashString.Append(enabled);// if set true deactivate button is available for non host players
         FlashString.Append("OnAllowPerks");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();
        
        // Spawn early gameplanets
        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_NEIGHBOURS_DESCRIPTION");
        FlashString.Append("FE_NEIGHBOURS_UPPER");
        FlashString.Append(Client.Config.spawnEarlyGamePlanets ? "1" : "0");
        FlashString.Append(enabled);// if set true deactivate button is available for non host players
         FlashString.Append("OnSpawnEarlyGamePlanets");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();
        

        //Timeline save mode

        int timelineCount = timelineSaveModes.Count;
        FlashString.PushStruct();
        {
            FlashString.Append("TOOLTIP_TIMELINE_DESCRIPTION");
            FlashString.Append("FE_TIMELINE");
            int index;
            // The timeline mode uses the same config-key-or-default lookup as the speed lists.
            if (Client.Config.timelineSaveMode != null)
                index = timelineSaveModes.FindIndex(d => d.key == Client.Config.timelineSaveMode);
            else
                index = timelineSaveModes.FindIndex(d => d.isDefault);

            FlashString.Append(index);
            FlashString.Append(timelineCount > 1 ? enabled : false);
            FlashString.Append("OnTimelineSaveModeChanged");
            FlashString.Append("string");

            FlashString.PushStruct();
            for (int i = 0; i < timelineCount; i++)
            {
                FlashString.PushStruct();
                FlashString.Append(i.ToString());
                // The mode name is formatted with its frequency, so each option label includes
                // that number.
                FlashString.Append(Localization.Format(timelineSaveModes[i].name, timelineSaveModes[i].frequency));

                FlashString.Append(timelineSaveModes[i].key);
                FlashString.PopStruct();
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }
        FlashString.PopStruct();

        //Research speed

        int researchSpeedCount = researchSpeeds.Count;
        FlashString.PushStruct();
        {
            FlashString.Append("TOOLTIP_RESEARCH_SPEED_DESCRIPTION");
            FlashString.Append("FE_RESEARCH_SPEED");
            int index;
            if (Client.Config.researchSpeed != null)
                index = researchSpeeds.FindIndex(d => d.key == Client.Config.researchSpeed);
            else
                index = researchSpeeds.FindIndex(d => d.isDefault);

            FlashString.Append(index);
            FlashString.Append(researchSpeedCount > 1 ? enabled : false);
            FlashString.Append("OnResearchSpeedChanged");
            FlashString.Append("string");

            FlashString.PushStruct();
            for (int i = 0; i < researchSpeedCount; i++)
            {
                FlashString.PushStruct();
                FlashString.Append(i.ToString());
                FlashString.Append(Localization.Get().GetText(researchSpeeds[i].name));

                FlashString.Append(researchSpeeds[i].key);
                FlashString.PopStruct();
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }
        FlashString.PopStruct();

        //Production speed

        int productionSpeedCount = productionSpeeds.Count;
        FlashString.PushStruct();
        {
            FlashString.Append("TOOLTIP_PRODUCTION_SPEED_DESCRIPTION");
            FlashString.Append("FE_PRODUCTION_SPEED");
            int index;
            if (Client.Config.productionSpeed != null)
                index = productionSpeeds.FindIndex(d => d.key == Client.Config.productionSpeed);
            else
                index = productionSpeeds.FindIndex(d => d.isDefault);

            FlashString.Append(index);
            FlashString.Append(productionSpeedCount > 1 ? enabled : false);
            FlashString.Append("OnProductionSpeedChanged");
            FlashString.Append("string");

            FlashString.PushStruct();
            for (int i = 0; i < productionSpeedCount; i++)
            {
                FlashString.PushStruct();
                FlashString.Append(i.ToString());
                FlashString.Append(Localization.Get().GetText(productionSpeeds[i].name));

                FlashString.Append(productionSpeeds[i].key);
                FlashString.PopStruct();
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }
        FlashString.PopStruct();

        //Population growth speed

        int populationGrowthSpeedCount = populationGrowthSpeeds.Count;
        FlashString.PushStruct();
        {
            FlashString.Append("TOOLTIP_POPULATION_SPEED_DESCRIPTION");
            FlashString.Append("FE_POPULATION_GROWTH_SPEED");
            int index;
            if (Client.Config.populationGrowthSpeed != null)
                index = populationGrowthSpeeds.FindIndex(d => d.key == Client.Config.populationGrowthSpeed);
            else
                index = populationGrowthSpeeds.FindIndex(d => d.isDefault);

            FlashString.Append(index);
            FlashString.Append(populationGrowthSpeedCount > 1 ? enabled : false);
            FlashString.Append("OnPopulationGrowthSpeedChanged");
            FlashString.Append("string");

            FlashString.PushStruct();
            for (int i = 0; i < populationGrowthSpeedCount; i++)
            {
                FlashString.PushStruct();
                FlashString.Append(i.ToString());
                FlashString.Append(Localization.Get().GetText(populationGrowthSpeeds[i].name));

                FlashString.Append(populationGrowthSpeeds[i].key);
                FlashString.PopStruct();
            }
            FlashString.Append(string.Empty);
            FlashString.PopStruct();
        }
        FlashString.PopStruct();

        // A heading row: a label key and the "title" marker, with no options and no callback.
        FlashString.PushStruct();
        FlashString.Append("FE_VICTORY_TYPE");
        FlashString.Append("title");
        FlashString.PopStruct();

        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_EXCELENCE_VICTORY_AVAILABLE");
        FlashString.Append("FE_EXCELLENCE_UPPER");
        FlashString.Append(Client.Config.useExcellenceCondition ? "1" : "0");
        FlashString.Append(enabled);
        FlashString.Append("OnEndTurnsChanged");

        // The "int-bool" type sends a toggle and then, after its options, the current maxTurns.
        // OnEndTurnsChanged receives both the flag and a turn-count string.
        FlashString.Append("int-bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.Append(Client.Config.maxTurns);
        FlashString.PopStruct();

        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_DIPLOMATIC_VICTORY_AVAILABLE");
        FlashString.Append("FE_DIPLOMATIC_UPPER");
        // The diplomatic victory shows as on, and is editable, only in single player. In
        // multiplayer it is sent as "0" and disabled, whatever Config holds.
        FlashString.Append((Client.Config.useDiplomaticCondition && Client.Get().IsSinglePlayer()) ? "1" : "0");
        FlashString.Append(Client.Get().IsSinglePlayer());
        FlashString.Append("OnDiplomaticChanged");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();

        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_TECHNOLOGICAL_VICTORY_AVAILABLE");
        FlashString.Append("FE_TECHNOLOGICAL_UPPER");
        FlashString.Append(Client.Config.useScientificCondition ? "1" : "0");
        FlashString.Append(enabled);
        FlashString.Append("OnTechnologicalChanged");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();

        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_ECONOMIC_VICTORY_AVAILABLE");
        FlashString.Append("FE_ECONOMIC_UPPER");
        FlashString.Append(Client.Config.useEconomicCondition ? "1" : "0");
        FlashString.Append(enabled);
        FlashString.Append("OnEconomicChanged");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();


        // Antaran Victory
        FlashString.PushStruct();
        FlashString.Append("TOOLTIP_ANTARAN_SELECTION");
        FlashString.Append("FE_ANTARANS");
        FlashString.Append(Client.Config.useAntaransVictoryCondition ? "1" : "0");
        FlashString.Append(enabled);
        FlashString.Append("OnAntaransChanged");

        FlashString.Append("bool");
        FlashString.PushStruct();
        {
            FlashString.PushStruct();
            FlashString.Append("0");
            FlashString.Append("FE_OFF");
            FlashString.PopStruct();

            FlashString.PushStruct();
            FlashString.Append("1");
            FlashString.Append("FE_ON");
            FlashString.PopStruct();
        }
        FlashString.PopStruct();
        FlashString.PopStruct();

        CallSWFMethod("FillAdvancedSettings", new object[] { FlashString.ToString() });
    }


    /// <summary>
    /// Stores the retro-fleet choice in the local content settings and saves it. It is not part of
    /// Client.Config and is not sent.
    /// </summary>
    public void OnPixelShipsChanged(bool value)
    {
        SettingsGroup contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
        contentSettings.Set("UseRetroFleets", value);
        UserSettings.Save();
    }

    public void RandomizeSeed()
    {
        // Random.value lies in [0,1], so the seed falls in 0..65535. For 0.5, 32767.5 rounds to
        // the even 32768.
        int randomSeed = Mathf.RoundToInt(UnityEngine.Random.value * 65535.0f);
        bool bResend = false;
        if (randomSeed != Client.Config.galaxySeed)
        {
            bResend = true;
            Client.Config.galaxySeed = randomSeed;
        }

        // The movie always shows the new seed. The config is resent only when the seed changed and
        // this client is host, although a non-host's local Config is still updated.
        CallSWFMethod("FillRandomizedSeed", new object[] { randomSeed.ToString() });
        if (bResend && Client.Get().IsHost())
        {
            SendConfig();
        }
    }
    /// <summary>
    /// Writes a different seed into Config and calls SendConfig, which only the host acts on. The
    /// movie is not refilled here.
    /// </summary>
    public void ManualSeed(int newSeed)
    {
        int oldSeed = Client.Config.galaxySeed;
        if (newSeed != oldSeed)
        {
            Client.Config.galaxySeed = newSeed;
            SendConfig();
        }
    }
    /// <summary>
    /// The whole Config goes out in one ActionConfigGame. A multiplayer host also tells the network
    /// layer that the config changed, and on non-hosts nothing leaves the client.
    /// </summary>
    private void SendConfig()
    {
        if (Client.Get().IsHost())
        {
            Client.Send(new ActionConfigGame(Client.Config));
            if (NetworkLayer.Get().IsMultiplayerHost())
            {
                NetworkLayer.Get().OnGameConfigChanged();
            }
        }
    }

    public void OnBtnBackClicked()
    {
        // The state is popped first. Single player then resets and returns to race selection,
        // while LAN and online reset and return to the browser. Any other mode only pops.
        UIManager.Get().PopState<UIStateMatchSetup>(true);

        if (Client.Get().IsSinglePlayer())
        {
            Reset();
            MainMenuController.Get().SetCameraState(MainMenuController.CameraState.RaceSelection);
        }
        else if (Client.Get().IsLAN() || Client.Get().IsOnline())
        {
            Reset();
            MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Browser);
        }
    }

    /// <summary>
    /// Collects the AI player IDs first and only then sends the removals, so the player dictionary
    /// is not enumerated while the actions are dispatched. Monsters and pirates are included,
    /// unlike in OnPlayersQtyChanged.
    /// </summary>
    private void RemoveAllAI()
    {
        List<int> toRemove = new List<int>();
        foreach (Player player in Client.GetUniverse().GetPlayers().Values)
        {
            if (player.type == PlayerType.AI)
            {
                toRemove.Add(player.playerID);
            }
        }
        foreach (int entry in toRemove)
        {
            Client.Send(new ActionAddRemoveAI(entry));
        }
    }

    /// <summary>
    /// The start is refused when one or fewer players are connected, AI included, or when any
    /// connected human is not ready. With 3 humans and 1 ready, the popup reports 2 missing, and it
    /// never reports fewer than 1.
    /// </summary>
    public void OnBtnStartGameClicked()
    {
        int numberOfHumanReadyPlayers = Client.GetUniverse().GetPlayers().Where(p => p.Value.status == PlayerStatus.Connected && !p.Value.IsAIPlayer() && p.Value.ready).ToList().Count();
        int numberOfHumanPlayers = Client.GetUniverse().GetPlayers().Where(p => p.Value.status == PlayerStatus.Connected && !p.Value.IsAIPlayer()).ToList().Count();
        int numberOfConnectedPlayers = Client.GetUniverse().GetPlayers().Where(p => p.Value.status == PlayerStatus.Connected).ToList().Count();

        bool notEnough = numberOfHumanReadyPlayers < numberOfHumanPlayers;
        if (numberOfConnectedPlayers <= 1 || notEnough)
        {
            int missing = Mathf.Max(1, numberOfHumanPlayers - numberOfHumanReadyPlayers);
            ButtonData okButton = new ButtonData("POPUP_OK_BUTTON", "POPUP_OK_BUTTON");
            UIManager.Get().ShowPopup(Localization.Get().GetText("FE_START_GAME_ERROR"), string.Format(Localization.Get().GetText("FE_NO_PLAYER_POPUP_MESSAGE"), missing), okButton);
        }
        else
        {
            // Player-list redraws are stopped before StartGame, so updates that arrive during
            // launch do not redraw the screen.
            bShowPlayerUpdates = false;
            VelnotoGame.Get().StartGame();
        }
    }
    /// <summary>
    /// Enables online mode, after which FillMatchSetup shows the new-game title.
    /// </summary>
    private void OnConnectedToOnlineServer()
    {
        OnlineMode = true;
    }
    private void OnOnlineGameCreated()
    {
        UnityEngine.Debug.Log(" -- Online game created -- ");
        Connected = true;
    }
    private void OnOnlineGameJoined()
    {
        UnityEngine.Debug.Log(" -- Online game joined -- ");
        Connected = true;
    }
    /// <summary>
    /// Losing the online server is handled exactly like pressing back.
    /// </summary>
    private void OnDisconnectedFromOnlineServer()
    {
        UnityEngine.Debug.Log("SWFMatchSetup.OnDisconnectedFromOnlineServer");
        OnBtnBackClicked();
    }
    /// <summary>
    /// Registered as CBOnHostDisconnected. It leaves the screen through the same path as the back
    /// button.
    /// </summary>
    private void OnHostDisconnected()
    {
        UnityEngine.Debug.Log("SWFMatchSetup.OnHostDisconnected");
        OnBtnBackClicked();
    }
    /// <summary>
    /// Registered as CBOnConfigChanged. Both panels are redrawn from the current Client.Config.
    /// </summary>
    private void OnConfigChanged()
    {
        FillGameSettings();
        FillAdvancedSettings();
    }
    /// <summary>
    /// Resets and reinitializes the client game, then clears both flags so FillRaces stays empty
    /// until the next connection.
    /// </summary>
    private void Reset()
    {
        Client.Get().ResetGame();
        Client.Get().InitGame();
        Connected = false;
        OnlineMode = false;
    }

    /// <summary>
    /// Single player goes through OnGalaxySizeChanged, which sets the cap and the AI count. A
    /// multiplayer host uses the size's recommended count, or the saved maxPlayers for a save, and
    /// for a save also adds maxPlayers-1 AI, e.g. 3 for a 4-player save.
    /// </summary>
    public void CreateGameInit()
    {
        if (Client.Get().IsSinglePlayer())
        {
            OnGalaxySizeChanged(Client.Config.galaxySize);
        }
        else if (NetworkLayer.Get().IsMultiplayerHost())
        {
            int index = galaxySizes.ToList().FindIndex(g => g.Key == Client.Config.galaxySize);
            maxPlayers = galaxySizes[index].RecommendedPlayerCount;

            if (Client.Config.fromSave != null)
            {
                maxPlayers = Client.Config.maxPlayers;
            }
            Client.Get().SetMaxPlayers(maxPlayers);

            if (Client.Config.fromSave != null)
            {
                for (int i = 0; i < maxPlayers - 1; ++i)
                {
                    Client.Send(new ActionAddRemoveAI(null));
                }
            }
        }
    }

    /// <summary>
    /// The id is the target AI count. The difference from the current count, e.g. 2 when going from
    /// 3 to 5, is added as AI with no fixed ID. int.Parse throws on non-numeric text.
    /// </summary>
    public void OnPlayersQtyChanged(string id)
    {
        int qty = int.Parse(id);
        int changeBy = qty - GetNumberOfAI();
        if (changeBy > 0)
        {
            for (int i = 0; i < changeBy; i++)
            {
                Client.Send(new ActionAddRemoveAI(null));
            }
        }
        else
        {
            // Going from 4 to 2 removes two AI. With no change, changeBy is 0 and nothing is sent.
            // Monster, pirate and Orion players are never removed here.
            changeBy = -changeBy;
            List<int> players = new List<int>();
            foreach (Player player in Client.GetUniverse().GetPlayers().Values)
            {
                if (player.type == PlayerType.AI
                    && player.raceKey != MonsterCivilization.RACE_KEY
                    && player.raceKey != PirateCivilization.RACE_KEY
                    && player.raceKey != OrionCivilization.RACE_KEY)
                {
                    players.Add(player.playerID);
                }
            }
            // Removal goes from the end of the enumerated AI list, so the latest AI entries are
            // dropped first. The i < players.Count guard keeps the loop from indexing past
            // the list.
            players.Reverse();
            for (int i = 0; i < changeBy; i++)
            {
                if (i < players.Count)
                {
                    Client.Send(new ActionAddRemoveAI(players[i]));
                }
            }
        }
    }

    /// <summary>
    /// Strips "_custom" and everything after it, so a key such as "race_custom2" becomes "race".
    /// The key must contain "_custom", because Remove(-1) throws ArgumentOutOfRangeException.
    /// </summary>
    public void ResetRace(string newRace, int playerID)
    {
        newRace = newRace.Remove(newRace.IndexOf("_custom"));
        Client.Send(new ActionChangeRace(playerID, newRace, null));
        OnPlayerListUpdate();
    }

    /// <summary>
    /// Always sends the change. The screen is redrawn here only when the chosen race equals the old
    /// one.
    /// </summary>
    public void OnPlayersChanged(string changedRace, string newRace, int playerID)
    {
        Client.Send(new ActionChangeRace(playerID, newRace, null));
        if (changedRace == newRace)
        {
            OnPlayerListUpdate();
        }
    }

    /// <summary>
    /// Ignores the current type and unknown keys. Otherwise it picks the first size of the new type
    /// that fits the humans, e.g. sizes with max 2, 4 and 6 and 3 humans give the second, and then
    /// applies it through OnGalaxySizeChanged.
    /// </summary>
    public void OnGalaxyTypeChanged(string value)
    {
        if (Client.Config.galaxyModel == value || !SerializedData<GalaxyModels.GalaxyType>.Has(value))
        {
            return;
        }

        List<GalaxyModels.ModelledGalaxyData> galaxySizes = new List<GalaxyModels.ModelledGalaxyData>(SerializedData<GalaxyModels.GalaxyType>.Get(value).GalaxySizes);
        foreach (GalaxyModels.ModelledGalaxyData data in galaxySizes)
        {
            if (data.MaxPlayerCount >= GetNumerOfPlayers())
            {
                Client.Config.galaxyModel = value;
                OnGalaxySizeChanged(data.Key);
                return;
            }
        }

        // When no size fits, galaxyModel is left unchanged and nothing is sent.
        UnityEngine.Debug.LogError("No suitable galaxy size, with target type and current player quantity (no change made)");
    }

    /// <summary>
    /// Sets the cap to the size's MaxPlayerCount, where CreateGameInit's multiplayer host branch
    /// uses the recommended count. The size key must exist in the model's sizes, because
    /// galaxySizes is indexed directly by it.
    /// </summary>
    public void OnGalaxySizeChanged(string value)
    {
        Client.Config.galaxySize = value;

        galaxySizes.Clear();
        galaxySizes.AddRange(SerializedData<GalaxyModels.GalaxyType>.Get(Client.Config.galaxyModel).GalaxySizes);

        int index = galaxySizes.ToList().FindIndex(g => g.Key == Client.Config.galaxySize);
        maxPlayers = galaxySizes[index].MaxPlayerCount;
        if (NetworkLayer.Get().IsHost())
        {
            Client.Get().SetMaxPlayers(maxPlayers);
        }

        if (Client.Get().IsSinglePlayer())
        {
            // In single player the AI count becomes the recommended count minus the one human,
            // e.g. 5 gives 4 AI.
            OnPlayersQtyChanged((galaxySizes[index].RecommendedPlayerCount - 1).ToString());
        }
        SendConfig();
    }

    /// <summary>
    /// Unlike the other list handlers, the age is neither compared nor checked against the catalog
    /// before being sent.
    /// </summary>
    public void OnGalaxyAgeChanged(string value)
    {
        Client.Config.galaxyAge = value;
        SendConfig();
    }

    public void OnDifficultyChanged(string value)
    {
        if (Client.Config.difficulty == value || !SerializedData<Difficulty>.Has(value))
        {
            return;
        }

        Client.Config.difficulty = value;
        SendConfig();
    }
    /// <summary>
    /// Movie callback entry. It always goes through the check for an unchanged or unknown key.
    /// </summary>
    public void OnGameSpeedChanged(string value)
    {
        OnGameSpeedChanged(value, false);
    }
    /// <summary>
    /// A preset that is not user-defined copies its research, production and growth keys into
    /// Config. The user-defined preset leaves them as they are, so values picked by hand survive.
    /// </summary>
    public void OnGameSpeedChanged(string value, bool forced)
    {
        if (!forced)
        {
            if (Client.Config.gameSpeed == value || !SerializedData<GameSpeed>.Has(value))
            {
                return;
            }
        }
        Client.Config.gameSpeed = value;
        GameSpeed gs = SerializedData<GameSpeed>.Get(value);
        if (!gs.isUserDefined)
        {
            Client.Config.researchSpeed = gs.researchSpeed.key;
            Client.Config.productionSpeed = gs.productionSpeed.key;
            Client.Config.populationGrowthSpeed = gs.populationGrowthSpeed.key;
        }

        SendConfig();
    }
    /// <summary>
    /// Choosing a research speed by hand switches gameSpeed to the first user-defined preset, so
    /// the speed dropdown shows custom. First throws if no preset is user-defined.
    /// </summary>
    public void OnResearchSpeedChanged(string value)
    {
        if (Client.Config.researchSpeed == value || !SerializedData<ResearchSpeed>.Has(value))
        {
            return;
        }

        Client.Config.researchSpeed = value;
        //Gamespeed now indicates that the values are set by user.
        Client.Config.gameSpeed = SerializedData<GameSpeed>.ToArray().First(g => g.isUserDefined).key;
        SendConfig();
    }

    /// <summary>
    /// Same rule as research speed: a manual pick moves gameSpeed to the user-defined preset.
    /// </summary>
    public void OnProductionSpeedChanged(string value)
    {
        if (Client.Config.productionSpeed == value || !SerializedData<ProductionSpeed>.Has(value))
        {
            return;
        }

        Client.Config.productionSpeed = value;
        //Gamespeed now indicates that the values are set by user.
        Client.Config.gameSpeed = SerializedData<GameSpeed>.ToArray().First(g => g.isUserDefined).key;
        SendConfig();
    }

    /// <summary>
    /// Same rule again for population growth.
    /// </summary>
    public void OnPopulationGrowthSpeedChanged(string value)
    {
        if (Client.Config.populationGrowthSpeed == value || !SerializedData<PopulationGrowthSpeed>.Has(value))
        {
            return;
        }

        Client.Config.populationGrowthSpeed = value;
        //Gamespeed now indicates that the values are set by user.
        Client.Config.gameSpeed = SerializedData<GameSpeed>.ToArray().First(g => g.isUserDefined).key;
        SendConfig();
    }

    /// <summary>
    /// A density is sent only when it differs from the current one and exists in the catalog.
    /// </summary>
    public void OnPlanetaryDensityChanged(string value)
    {
        if (Client.Config.planetaryDensity == value || !SerializedData<Backend.Galaxy.PlanetDensityPackage>.Has(value))
        {
            return;
        }

        Client.Config.planetaryDensity = value;
        SendConfig();
    }

    /// <summary>
    /// Same check for timeline save modes: the key must differ and must exist.
    /// </summary>
    public void OnTimelineSaveModeChanged(string value)
    {
        if (Client.Config.timelineSaveMode == value || !SerializedData<TimelineSaveMode>.Has(value))
        {
            return;
        }

        Client.Config.timelineSaveMode = value;
        SendConfig();
    }

    /// <summary>
    /// Same check for start points, which receive their key from the starting-point dropdown.
    /// </summary>
    public void OnStartingPointChanged(string key)
    {
        if (Client.Config.startPoint == key || !SerializedData<GameStartPoint>.Has(key))
        {
            return;
        }

        Client.Config.startPoint = key;
        SendConfig();
    }

    /// <summary>
    /// The string is the timer's value in seconds, e.g. "30". int.Parse throws on non-numeric text,
    /// and an equal value sends nothing.
    /// </summary>
    public void OnTurnTimerChanged(string turn)
    {
        if (Client.Config.multiplayerTurnTime == int.Parse(turn))
        {
            return;
        }

        Client.Config.multiplayerTurnTime = int.Parse(turn);
        SendConfig();
    }

    /// <summary>
    /// The boolean handlers from here on write their flag and send, without comparing it to the
    /// current value.
    /// </summary>
    public void OnShipDesignChanged(bool value)
    {
        Client.Config.allowShipDesign = value;
        SendConfig();
    }

    public void OnAllowMonstersChanged(bool value)
    {
        Client.Config.allowMonsters = value;
        SendConfig();
    }

    public void OnTacticalCombatChanged(bool value)
    {
        Client.Config.allowTacticalCombat = value;
        SendConfig();
    }

    public void OnShowResourcesChanged(bool value)
    {
        Client.Config.showResources = value;
        SendConfig();
    }

    public void OnPiratesChanged(bool value)
    {
        Client.Config.allowPirates = value;
        SendConfig();
    }

    public void OnAntaransChanged(bool value)
    {
        Client.Config.useAntaransVictoryCondition = value;
        SendConfig();
    }

    public void OnAllowIndependentPlanetsChanged(bool value)
    {
        Client.Config.allowIndependentPlanets = value;
        SendConfig();
    }

    public void OnShowAllPlanetsChanged(bool value)
    {
        Client.Config.showAllPlanets = value;
        SendConfig();
    }

    public void OnShowAllAnomaliesChanged(bool value)
    {
        Client.Config.showAnomalies = value;
        SendConfig();
    }

    /// <summary>
    /// An empty maxTurns keeps the current limit. The config is sent only if the flag or the turn
    /// count changed, but the flag is always persisted to gameplay settings.
    /// </summary>
    public void OnEndTurnsChanged(bool value, string maxTurns)
    {
        bool resend = false;
        if (Client.Config.useExcellenceCondition != value)
        {
            Client.Config.useExcellenceCondition = value;
            resend = true;
        }

        int newTurns = maxTurns != string.Empty ? int.Parse(maxTurns) : Client.Config.maxTurns;
        if (newTurns != Client.Config.maxTurns)
        {
            Client.Config.maxTurns = newTurns;
            resend = true;
        }

        if (resend)
        {
            SendConfig();
        }

        //Persist result.
        SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
        settings.Set("UseExcellenceCondition", value);
        UserSettings.Save();
    }

    /// <summary>
    /// The victory toggles both send the config and save the choice under the same settings key
    /// that InitializeDefaultValues writes.
    /// </summary>
    public void OnEconomicChanged(bool value)
    {
        Client.Config.useEconomicCondition = value;
        SendConfig();
        //Persist result.
        SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
        settings.Set("UseEconomicCondition", value);
        UserSettings.Save();
    }

    public void OnDiplomaticChanged(bool value)
    {
        Client.Config.useDiplomaticCondition = value;
        SendConfig();
        //Persist result.
        SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
        settings.Set("UseDiplomaticCondition", value);
        UserSettings.Save();
    }

    public void OnTechnologicalChanged(bool value)
    {
        Client.Config.useScientificCondition = value;
        SendConfig();
        //Persist result.
        SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
        settings.Set("UseScientificCondition", value);
        UserSettings.Save();
    }

    public void OnAllowRandomEvents(bool value)
    {
        Client.Config.allowRandomEvents = value;
        SendConfig();
    }

    public void OnAllowPerks(bool value)
    {
        Client.Config.allowPerks = value;
        SendConfig();
    }

    public void OnSpawnEarlyGamePlanets(bool value)
    {
        Client.Config.spawnEarlyGamePlanets = value;
        SendConfig();
    }

    /// <summary>
    /// The invite dialog opens only in multiplayer. In any other mode the call does nothing.
    /// </summary>
    public void OnInviteFriends()
    {
        if (NetworkLayer.Get().IsMultiplayer())
        {
            NetworkLayer.Get().ShowInviteDialog();
        }
    }
}
