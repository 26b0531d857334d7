/*
 * Runs the single-player menu. FillScreen and SkipAnimation first scan for local and cloud saves,
 * then send the flags that enable Continue and Load to the Flash movie. The movie's button
 * handlers start a quick match, a new game through race selection, the load screen, or the default
 * save. When a default save exists, the player must confirm before a new game starts. A quick
 * match is built in stages: createQuickGame creates a single-player session and registers
 * OnConnected, which picks a race, adds AI players, sets a seed and starts the game. OnStartGame
 * then unregisters itself and pops UIStateSinglePlayer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend.MatchSetup;
using Backend;
using Backend.Core;
using Scaleform;
using UnityEngine;

public class SWFSinglePlayer : SWFMovie
{
    /// <summary>
    /// Set by CheckLoadFiles. It gates the Continue action and decides whether new-game and
    /// quick-match clicks ask for confirmation first.
    /// </summary>
    private bool hasDefaultSave;
    /// <summary>
    /// Set by CheckLoadFiles, first from the local saves folder and then, if still false, from
    /// cloud saves.
    /// </summary>
    private bool hasSavedGames;
    /// <summary>
    /// Carries the tutorial choice from createQuickGame to OnConnected, which runs later as a
    /// connection callback. OnRemoved resets it.
    /// </summary>
    private bool isTutorial;
    /// <summary>
    /// Stops a second ContinueGame call from repeated Continue clicks. OnAdded resets it each time
    /// the movie is added.
    /// </summary>
    private bool continuePressed;

    public SWFSinglePlayer(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
    }

    public override void OnAdded(UIState byState)
    {
        this.continuePressed = false;
    }

    public void FillScreen()
    {
        // The save flags must be fresh before they are appended. The Append order is the field
        // order the movie reads: title key, mode key, hasDefaultSave, then hasSavedGames, the last
        // two as bool strings.
        this.CheckLoadFiles();
        this.OutputBuildDataUCP();
        FlashString.Clear();
        FlashString.Append("UPPER:FE_SINGLE_PLAYER");
        FlashString.Append("FE_CAMPAIGN_MODE");
        FlashString.Append(this.hasDefaultSave.ToString());
        FlashString.Append(this.hasSavedGames.ToString());
        this.CallSWFMethod("FillScreen", FlashString.ToString());
    }

    private void OutputBuildDataUCP()
    {
    }

    /// <summary>
    /// Recomputes hasSavedGames and hasDefaultSave. Local *.save files are collected first, then
    /// cloud saves are queried only when no valid local save was found.
    /// </summary>
    private void CheckLoadFiles()
    {
        List<string> cachedSavegames = new List<string>();
        string savesFolder = TimelineManager.Get().GetSavesFolder();
        cachedSavegames.Clear();

        if (Directory.Exists(savesFolder))
        {
            cachedSavegames.AddRange(Directory.GetFiles(savesFolder, "*.save"));
            // The flag comes from TimelineManager's validity check, not from the raw count of
            // .save files.
            this.hasSavedGames = TimelineManager.Get().HaveValidSavegames(false);
        }

        if(!this.hasSavedGames)
        {
            // Cloud usage is switched on only around this query and set back to false afterwards.
            TimelineManager.Get().SetCloudUsage(true);            
            List<string> cloudSaves = new List<string>();
            TimelineManager.Get().GetAvailableSavegames(ref cloudSaves, false);
            this.hasSavedGames = cloudSaves.Count > 0;
            TimelineManager.Get().SetCloudUsage(false);
        }

        // Continue is enabled only when this path (folder + "/" + name + ".save", either separator) is in the
        // local file list and TimelineManager also reports a default save. A cloud-only save
        // counts for Load but not for Continue.
        string defaultSavegamePath = savesFolder + "/" + TimelineManager.Get().GetDefaultSave() + ".save";
        // Reset on every call, so Continue is disabled again once the default save file is gone.
        this.hasDefaultSave = false;
        // Separators are normalised before comparing. For example, folder "C:\Saves" with default
        // name "auto" gives "C:\Saves/auto.save", and the file "C:\Saves\auto.save" also becomes
        // "C:/Saves/auto.save", so the two match.
        if (cachedSavegames.Any(f => f.Replace('\\', '/') == defaultSavegamePath.Replace('\\', '/')) 
            && TimelineManager.Get().HasDefaultSave())
        {
            this.hasDefaultSave = true;
        }
    }

    /// <summary>
    /// Sends the same payload as FillScreen, but calls the movie's SkipAnimation entry point.
    /// PlayAnimation simply forwards here.
    /// </summary>
    public void SkipAnimation()
    {
        this.CheckLoadFiles();
        FlashString.Clear();
        FlashString.Append("UPPER:FE_SINGLE_PLAYER");
        FlashString.Append("FE_CAMPAIGN_MODE");
        FlashString.Append(this.hasDefaultSave.ToString());
        FlashString.Append(this.hasSavedGames.ToString());
        this.CallSWFMethod("SkipAnimation", FlashString.ToString());
    }

    public void PlayAnimation()
    {
        this.SkipAnimation();
    }

    public void onBackClicked()
    {
        // Back is handled by the current state's OnEscape. For UIStateSinglePlayer this resets the
        // camera and pops the state.
        UIManager.Get().GetCurrentState().OnEscape();
    }

    /// <summary>
    /// When tutorial is true, the method only shows the hall-of-fame popup with a close button and
    /// returns; no match is created on that path. Otherwise it asks for confirmation if a default
    /// save exists, passing tutorial as the OK callback's parameter, or it calls createQuickGame
    /// directly.
    /// </summary>
    public void OnQuickMatchClicked(bool tutorial = false)
    {
        if (tutorial)
        {
            ButtonData[] buttonDataList = new ButtonData[]
            {
                new ButtonData("FE_CLOSE", "OnPopupCancel")
            };

            UIManager.Get().ShowPopup("FE_HALL_OF_FAME", TimelineManager.Get().GetHallOfFameData(-1), buttonDataList);
            return;
        }

        if (this.hasDefaultSave)
        {

            ButtonData[] buttonDataList = new ButtonData[]
            {
                new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(this.createQuickGame), tutorial),
                new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel")
            };

            UIManager.Get().ShowPopup("FE_NEWGAME_TITLE", Localization.Get().GetText("FE_NEWGAME_CONFIRM"), buttonDataList);
            return;
        }

        this.createQuickGame(tutorial);

    }


    /// <summary>
    /// tutorial arrives as object because this method doubles as a ButtonCallback target, and the
    /// cast expects a boxed bool. OnConnected is registered before CreateSinglePlayer, so the
    /// callback is in place when the connection completes.
    /// </summary>
    private void createQuickGame(object tutorial)
    {
        this.isTutorial = (bool)tutorial;

        if (isTutorial)
        {            
           Universe.LoadYAMLs(this.isTutorial);
        }
        
        Client.Get().CBOnConnectedToServer = this.OnConnected;
        Client.Get().CreateSinglePlayer();
    }

    private void OnConnected()
    {
        GameRandom random = new GameRandom(Environment.TickCount);
        // A random seed bounded by ushort.MaxValue. The tutorial replaces it with
        // GuidedTutorial.GalaxySeed, so the guided tutorial always gets the same galaxy.
        int newGalaxySeed = random.Next(ushort.MaxValue);

        if (this.isTutorial)
        {
            // Defaults are restored first, so only the tutorial-specific settings below differ
            // from a fresh config.
            Client.Config.InitDefaults();
            Client.Config.galaxyModel = "galaxy_tutorial";
            Client.Config.galaxySize = "tutorial_circle_galaxy";
            Client.Config.planetaryDensity = "tutorial_planetary_density";
            Client.Config.startPoint = "guided_tutorial";
            Client.Config.useAntaransVictoryCondition = false;
            Client.Config.allowIndependentPlanets = false;
            Client.Config.showGuidedTutorial = true;

            newGalaxySeed = GuidedTutorial.GalaxySeed;
        }

        int maxPlayersForConfig = Client.GetRecommendedPlayersForCurrentConfig();
        // -1 means there is no recommendation for the current config. The fallback of 2 means the
        // local player plus one AI.
        if(maxPlayersForConfig == -1)
        {
            Client.LogWarning("Invalid max players for config!, using safe maxPlayer count of 2");
            maxPlayersForConfig = 2;
        }
        else
        {
            Client.Log("QuickMatch using " + maxPlayersForConfig + " players");
        }
        
        // A copy, so the removals below leave Client's availableRaces untouched. Removal is by
        // substring, so any race key containing, for example, "race_terran" is dropped when that
        // race is unavailable.
        List<string> aux = new List<string>(Client.Get().availableRaces);

        if(!Client.Get().TerranKhanateAvailable())
        {
            aux.RemoveAll(m => m.Contains("race_terran"));
        }

        if(!Client.Get().GnolamAvailable())
        {
            aux.RemoveAll(m => m.Contains("race_gnolam"));
        }

        if(!Client.Get().ElerianAvailable())
        {
            aux.RemoveAll(m => m.Contains("race_elerians"));
        }

        if(!Client.Get().TrilarianAvailable())
        {
            aux.RemoveAll(m => m.Contains("race_trilarians"));
        }

        // The tutorial always plays as race_humans. Otherwise the race is picked uniformly from
        // the races left after filtering.
        string raceValue = this.isTutorial ? "race_humans" : aux[random.Next(aux.Count)];

        Client.Log("QuickMatch autoselected race: " + raceValue);

        Client.Send(new ActionChangeRace(Client.GetLocalPlayer().playerID, raceValue));
        
        // Adds one AI for every seat except the local player's. For example, a recommendation of 4
        // sends three ActionAddRemoveAI messages.
        for (int i = 0; i < maxPlayersForConfig - 1; i++)
        {
            Client.Send(new ActionAddRemoveAI(null));
        }

        Client.Log("Seed changed from " + Client.Config.galaxySeed + " to " + newGalaxySeed);
        // The seed is written into Config before ActionConfigGame sends the whole config.
        Client.Config.galaxySeed = newGalaxySeed;
        Client.Send(new ActionConfigGame(Client.Config));
        
        // The start callback is registered before StartGame, so OnStartGame sees the start of this
        // game.
        Client.Get().CBOnStartGame = this.OnStartGame;
        VelnotoGame.Get().StartGame();
    }

    private void OnStartGame(ConfigGame config)
    {
        // Unregisters itself, so a later game start does not pop this menu state again.
        Client.Get().CBOnStartGame = null;
        UIManager.Get().PopState<UIStateSinglePlayer>(true);
    }

    public void onNewGameClicked()
    {

        // Same confirmation rule as quick match: an existing default save requires OK before
        // createNewGame runs.
        if (this.hasDefaultSave)
        {
            ButtonData[] buttonDataList = new ButtonData[]
            {
                new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(this.createNewGame)),
                new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel")
            };
            UIManager.Get().ShowPopup("FE_NEWGAME_TITLE", Localization.Get().GetText("FE_NEWGAME_CONFIRM"), buttonDataList);
            return;
        }

        this.createNewGame();
    }

    /// <summary>
    /// context is unused; the parameter only exists to match the ButtonCallback signature. The
    /// method pushes the race-selection state, moves the camera, and stores a fresh seed in both
    /// Client.Config and sessionConfig.
    /// </summary>
    public void createNewGame(object context = null)
    {
        UIManager.Get().PushState(new UIState("raceSelection"));
        UIManager.Get().GetCurrentState().Clear();
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.RaceSelection);

        GameRandom random = new GameRandom(Environment.TickCount);
        int newGalaxySeed = random.Next(ushort.MaxValue);

        Client.Log("Seed changed from " + Client.Config.galaxySeed + " to " + newGalaxySeed);
        Client.Config.galaxySeed = newGalaxySeed;
        Client.Get().sessionConfig.galaxySeed = newGalaxySeed;
    }

    public void onLoadGameClicked()
    {
        UIManager.Get().PushState(new UIState("saveLoad"));
        UIManager.Get().GetCurrentState().Clear();
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.SaveLoad);
    }

    public void OnContinueMatchClicked()
    {
        // Runs only when CheckLoadFiles found a default save. There are three checks in order:
        // save version, DLC, then mods. The first failure shows a popup and returns. Only the mod
        // mismatch offers to go ahead, through ContinueWithMods; the version and DLC mismatches
        // offer only OK.
        if (this.hasDefaultSave)
        {
            if (!TimelineManager.Get().VerifySavegame(TimelineManager.Get().GetDefaultSave()))
            {
                string errorTitle = Localization.Get().GetText("FE_ERROR");                
                string invalidSaveStr = Localization.Get().GetText("FE_INVALIDSAVEVERSION");
                ButtonData[] buttonDataList2 = new ButtonData[]
                {
                    new ButtonData(Localization.Get().GetText("FE_OK"), "OK")
                };

                UIManager.Get().ShowPopup(errorTitle, invalidSaveStr, buttonDataList2);
                return;
            }

            if(!TimelineManager.Get().IsSaveDlcCompatible(TimelineManager.Get().GetDefaultSave(), false))
            {
                string errorTitle = Localization.Get().GetText("FE_ERROR");
                string invalidSaveStr = Localization.Get().GetText("FE_INVALIDSAVEDLC");
                ButtonData[] buttonDataList2 = new ButtonData[]
                {
                    new ButtonData(Localization.Get().GetText("FE_OK"), "OK")
                };

                UIManager.Get().ShowPopup(errorTitle, invalidSaveStr, buttonDataList2);
                return;
            }

            if (!TimelineManager.Get().IsSaveModCompatible(TimelineManager.Get().GetDefaultSave(), false))
            {
                string errorTitle = Localization.Get().GetText("FE_ERROR");
                string invalidSaveStr = Localization.Get().GetText("FE_INVALIDSAVEMOD");
                ButtonData[] buttonDataList2 = new ButtonData[]
                {
                    new ButtonData(Localization.Get().GetText("FE_YES"), "YES", new ButtonCallback(this.ContinueWithMods)),
                    new ButtonData(Localization.Get().GetText("FE_NO"), "NO")
                };

                UIManager.Get().ShowPopup(errorTitle, invalidSaveStr, buttonDataList2);
                return;
            }

            // Only the first Continue click reaches ContinueGame until OnAdded clears the flag.
            // ContinueWithMods does not consult this flag.
            if (!this.continuePressed)
            {
                this.continuePressed = true;
                VelnotoGame.Get().ContinueGame();
            }
        }
    }

    public void ContinueWithMods(object param)
    {
        VelnotoGame.Get().ContinueGame();
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        this.isTutorial = false;
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        if (this.AcceptMouseEvents() != SWFMouseButton.NONE)
        {
            if (GameInput.Get().GetNavigationActionDown("CONFIRM"))
            {

            }
        }
    }
}
