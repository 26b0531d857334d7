/*
 * Runs the loading screen in either a single-player view with one progress bar or a multiplayer
 * view listing each player's progress. OnBeginLoading resets the flags and chooses the view; in
 * multiplayer, OnUpdate pushes per-player progress every frame until OnLoadingComplete sets
 * loadingComplete. A new single-player game then waits for OnKeyPressed before entering the game.
 * A multiplayer client that has lost its host enters the game through OnHostDisconnected, which is
 * subscribed only between OnAdded and OnRemoved.
 */
using UnityEngine;
using System.Linq;

using Backend;
using Backend.Core;

public class SWFLoadingScreen : SWFMovie
{
    ///////////////////////////////////////////////////////////////////////////
    #region private fields
    bool pressAnyKeyEnabled;
    /// <summary>
    /// Set by OnLoadingComplete; OnHostDisconnected needs it to be true before it will enter the
    /// game.
    /// </summary>
    bool loadingComplete;
    /// <summary>
    /// Stops OnHostDisconnected from calling EnterGame a second time.
    /// </summary>
    bool enteredGame;
    bool isMultiplayer;
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region construction
    public SWFLoadingScreen(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
    {
    }
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region methods
    #region events
    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
        // This subscription is removed in OnRemoved, so the handler only runs while the screen is
        // added.
        Client.Get().CBOnHostDisconnected += OnHostDisconnected;
    }
    
    public override void OnPopped(UIState byState)
    {
        base.OnPopped(byState);
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        Client.Get().CBOnHostDisconnected -= OnHostDisconnected;
    }
    #endregion

    public void OnBeginLoading()
    {
        // Every load starts with all flags cleared, so a previous load's state cannot carry over.
        enteredGame = false;
        pressAnyKeyEnabled = false;
		loadingComplete = false;
        isMultiplayer = NetworkLayer.Get().IsMultiplayer();
		CallSWFMethod("SetViewState", isMultiplayer);

		if (!isMultiplayer)
        {
			CallSWFMethod("SetProgress", 0);
		}
		else
		{
            SetPlayers();
		}
    }

	public void SetProgress(float v)
	{
		// In multiplayer these calls are ignored, because OnUpdate sends per-player progress
		// instead.
		if (!isMultiplayer)
		{
			CallSWFMethod("SetProgress", v);
		}
	}

    public void OnLoadingComplete()
    {
        // This is set first so that the disconnect check below can pass the loadingComplete test.
        this.loadingComplete = true;

		if (!isMultiplayer)
		{
			CallSWFMethod("SetProgress", 1.0f);
		}

        // A single-player game that is not new gets neither the prompt nor an EnterGame call from
        // this method.
        if (NetworkLayer.Get().IsSinglePlayer())
        {
            if (VelnotoGame.Get().isNewGame)
            {
		        CallSWFMethod("LoadingComplete");
                pressAnyKeyEnabled = true;
            }
        }

        // A client that has already lost its host reuses the disconnect handler, so it still
        // enters the game once loading is done.
        if (NetworkLayer.Get().IsMultiplayerClient() && !NetworkLayer.Get().IsConnectedToHost())
        {
            OnHostDisconnected();
        }
    }

    public void OnHostDisconnected()
    {
        // If client game is not in start stage, doesn't matter whether or not it is connected to host, continue loading
        if (loadingComplete && !enteredGame)
        {
            enteredGame = true;
            VelnotoGame.Get().EnterGame();
        }
    }

    public void OnKeyPressed()
    {
        // A key press counts only after loading has finished and the prompt is enabled, in a new
        // single-player game.
        if (!VelnotoGame.IsLoading && pressAnyKeyEnabled && NetworkLayer.Get().IsSinglePlayer() && VelnotoGame.Get().isNewGame)
        {
            enteredGame = true;
            VelnotoGame.Get().EnterGame();
        }
    }

    public void SetPlayers()
    {
        // SetMultiplayerProgress runs the same filter, so the i-th progress value matches the i-th
        // player struct sent here.
        var players = Client.GetUniverse().GetPlayers().Values.Where(p => p.type == PlayerType.Player).ToList();

        FlashString.Clear();
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            FlashString.PushStruct();
            FlashString.Append(p.name);

            var race = Client.GetUniverse().GetRaceByKey(p.raceKey);
            FlashString.Append(race.thumbnail);
            FlashString.Append(race.logoBig);
            FlashString.Append(race.color);
            FlashString.Append(race.name);
            FlashString.PopStruct();
        }

        CallSWFMethod("SetPlayers", FlashString.ToString());
    }

    public void SetMultiplayerProgress()
    {
        FlashString.Clear();
        var players = Client.GetUniverse().GetPlayers().Values.Where(p => p.type == PlayerType.Player).ToList();
        for (var i = 0; i < players.Count; i++)
        {
            // Adding 0.1 and clamping means 0.0 is shown as 0.1 and 0.95 as 1.0.
            FlashString.Append(Mathf.Clamp01(players[i].loadProgress + 0.1f));
        }
        CallSWFMethod("SetMultiplayerProgress", FlashString.ToString());
    }

    public override void OnUpdate()
    {
        // Progress is pushed only in multiplayer, and only until loading has completed.
        if (loadingComplete || !isMultiplayer)
        {
            return;
        }

        SetMultiplayerProgress();
    }
    #endregion
}
