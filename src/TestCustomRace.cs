using System;
using System.Collections.Generic;
using UnityEngine;
using Backend;
using Backend.Core;
using Backend.MatchSetup;

/// <summary>
/// Automated run: skips the main menu, starts a single-player game with one custom race, sets
/// auto-turn on, and quits four seconds after victory or defeat.
/// </summary>
public class TestCustomRace : MonoBehaviour
{
    // Velnoto Instance
    private VelnotoGame velnoto;

    // Config Game
    [Header("InGame Initial Debug Configuration")]
    public bool runWithoutBlockingNotifications;
    public bool runDisablingIA;
    public bool runLookingGalaxy;
    public bool runInAutomaticPlay = true;
    public bool runAutoTurn = true;

    void Awake()
    {
        SetupVelnotoReferences();
    }

    void SetupVelnotoReferences()
    {
        // Throws if there is no VelnotoGame in the scene when Awake runs.
        velnoto = GameObject.FindObjectOfType<VelnotoGame>();
        velnoto.OnDestroyed += OnVelnotoDestroyed;
        velnoto.OnMainMenuInitialized += OnVelnotoInitialized;
        velnoto.OnMainGameInitialized += OnGameInitialized;
        velnoto.OnPlayerVictory += OnGameFinishedPlayerVictory;
        velnoto.OnPlayerDefeated += OnGameFinishedPlayerDefeated;
    }

    void CleanVelnotoReferences()
    {
        if (velnoto != null)
        {
            velnoto.OnDestroyed -= OnVelnotoDestroyed;
            velnoto.OnMainMenuInitialized -= OnVelnotoInitialized;
            velnoto.OnMainGameInitialized -= OnGameInitialized;
            velnoto.OnPlayerVictory -= OnGameFinishedPlayerVictory;
            velnoto.OnPlayerDefeated -= OnGameFinishedPlayerDefeated;
            velnoto = null;
        }
    }

    void OnVelnotoInitialized()
    {
        // The 2 s delay before launching is likely there so the main menu can finish popping, but
        // the code does not confirm it.
        UIManager.Get().PopState<UIStateMainMenu>();
        Invoke("RunSinglePlayerDefault", 2f);
    }

    void OnVelnotoDestroyed()
    {
        CleanVelnotoReferences();
    }

    void RunSinglePlayerDefault()
    {
        Client.Get().CreateSinglePlayer(null);
        ConfigGame();
        // The local server's answers (the local player, the AIs, the config) are taken before the
        // universe is built from them, as TestGame waits for them: the queue is empty as soon as
        // the server thread has taken the packets, and its lock is free once it has answered them.
        NetworkLayer.Get().WaitForLocalPackets();
        Client.LockServer();
        Client.UnlockServer();
        NetworkLayer.Get().WaitForLocalPackets();

        // Skip Cinematic Scene
        if (velnoto.scenesToLoad.Length > 0)
        {
            velnoto.scenesToLoad[0].skip = true;
        }

        velnoto.LaunchGame();
    }

    void OnGameInitialized()
    {
        Invoke("StartAutomaticPlay", 4f);
    }

    void StartAutomaticPlay()
    {
        if (runAutoTurn)
        {
            UserSettings.GetSettings(UserSettings.Type.Gameplay).Set("AutoTurn", true);
            UserSettings.Save();

            // The first turn is passed by hand here; later turns rely on the AutoTurn setting.
            if (velnoto.CanPassTurn())
            {
                velnoto.DoChangeTurn();
            }
        }
    }

    void OnGameFinishedPlayerVictory()
    {
        Debug.Log("Game End Detected - Player Victory");

        Invoke("CloseCurrentGame", 4f);
    }

    void OnGameFinishedPlayerDefeated()
    {
        Debug.Log("Game End Detected - Player Defeated");

        // Close Current Game
        Invoke("CloseCurrentGame", 4f);
    }

    private void CloseCurrentGame()
    {
        VelnotoGame location = Client.Get().baseGame as VelnotoGame;
        if (location != null)
        {

            location.RequestApplicationQuit();
        }
    }

    #region Tests

    void Update()
    {
    }

    #endregion

    #region Config Players

    void ConfigGame()
    {
        Client.ResetConfig();

        // Remove automatic AIs
        int numAITimes = 7;
        // Sends seven add/remove AI actions with a null race, intended to remove the AIs that are
        // added by default.
        for (int i = 0; i < numAITimes; i++)
        {
            Client.Send(new ActionAddRemoveAI(null));
        }

        // Build Random Galaxy
        Client.Config.buildRandomized = true;

        var custom = new ConfigGame.ConfigCustomRace();
        custom.raceKey = "race_custom";
        custom.stereotypeRaceKey = "race_alkari";
        custom.racialPerksConfig = new Dictionary<string, int>();
        // Gives the custom race perk_research_bonus at level 2, built on the race_alkari
        // stereotype.
        custom.racialPerksConfig.Add("perk_research_bonus", 2);

        Client.Config.customRaces.Add(custom);

        Client.Send(new ActionConfigGame(Client.Config));
    }

    #endregion

}
