/*
 * Drives an unattended single-player game through VelnotoGame's events. When the main menu is
 * ready, it pops the main-menu UI state and, two seconds later, creates a single-player game with
 * AIs removed and a randomized galaxy and starts it. Four seconds after the main game initializes,
 * it turns on auto-play and AutoTurn, and Update keeps passing turns. Victory or defeat requests
 * an application quit four seconds later. OnDestroyed unsubscribes every handler and clears
 * velnoto, which also stops Update.
 */
using System;
using UnityEngine;
using Backend;
using Backend.Core;
using Backend.MatchSetup;

public class TestWatcher : MonoBehaviour
{
    // Velnoto Instance
    private VelnotoGame velnoto;

    // Config Game
    [Header("InGame Initial Debug Configuration")]
    public bool disableIntro;
    public bool runWithoutBlockingNotifications;
    public bool runDisablingIA;
    public bool runLookingGalaxy;
    /// <summary>
    /// Read by StartAutomaticPlay; runAutoTurn also gates Update's turn passing.
    /// </summary>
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
        // Does nothing once velnoto is null, so repeated calls unsubscribe only once.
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
        UIManager.Get().PopState<UIStateMainMenu>();
        // Invoke finds the method by its name string, so renaming RunSinglePlayerDefault,
        // StartAutomaticPlay or CloseCurrentGame means changing the matching strings too.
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
        // The length check keeps an empty scenesToLoad from throwing; disableIntro marks only the
        // first scene to skip.
        if (disableIntro && velnoto.scenesToLoad.Length > 0)
        {
            velnoto.scenesToLoad[0].skip = true;
        }

        velnoto.StartGame();
    }

    void OnGameInitialized()
    {
        Invoke("StartAutomaticPlay", 4f);
    }

    void StartAutomaticPlay()
    {
        if (runInAutomaticPlay)
        {
            Client.GetLocalPlayer().automaticPlay = true;
            // The universe is reached directly on the server here, so the call is bracketed by the
            // server lock.
            Client.LockServer();
            Server.GetUniverse().EnableAutoPlay(Client.GetLocalPlayer().playerID, true);
            Client.UnlockServer();
        }

        if (runAutoTurn)
        {
            UserSettings.GetSettings(UserSettings.Type.Gameplay).Set("AutoTurn", true);
            UserSettings.Save();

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
        // Quits only when the client's baseGame is a VelnotoGame; otherwise nothing happens.
        VelnotoGame location = Client.Get().baseGame as VelnotoGame;
        if (location != null)
        {

            location.RequestApplicationQuit();
        }
    }


    #region Test

    void Update()
    {
        // Auto-turn stops whenever the empire has idle fleets; the watcher passes each turn it can.
        if (runAutoTurn && velnoto != null && velnoto.GetState() == GameState.Game && velnoto.CanPassTurn())
            velnoto.DoChangeTurn();
    }

    #endregion

    #region Config Players

    void ConfigGame()
    {
        Client.ResetConfig();
        

        // Remove automatic AIs
        int numAITimes = 7;
        for (int i = 0; i < numAITimes; i++)
        {
            Client.Send(new ActionAddRemoveAI(null));
        }

        // Build Random Galaxy
        Client.Config.buildRandomized = true;
    }

    #endregion
}
