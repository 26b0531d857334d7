/*
 * Runs a single-player match with no UI as a BaseGame. Awake builds a human player, AIs with the
 * keys race_alkari, race_bulrathi and race_psilons, and an AI for OrionCivilization.RACE_KEY, then
 * creates and starts the universe and turns on automatic play for the local player. Update then
 * advances the client every frame and calls NextTurn whenever the client can pass, so turns run
 * without input. Each direct server step is wrapped in LockServer and UnlockServer.
 * WaitForLocalPackets between steps lets the local server answer queued actions before the next
 * step uses their results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Backend.Core;
using Backend.Civilizations;
using UnityEngine;
using Backend.MatchSetup;

public class TestGame : MonoBehaviour, BaseGame
{
    /// <summary>
    /// Exit codes for ExitOrLog: 0 counts as success, and any other value is logged as an error
    /// with its number.
    /// </summary>
    public static int returnCodeTestsOk = 0;
    public static int returnCodeTestsFailed = 2;
    public static int returnCodeRunError = 3;

    private Client client;
	private Player player;

    private bool failed;
    private bool save;
    bool jenkinsBuild = false;

    public void Awake()
    {
        failed = false;

        try
        {
            Universe.InitializeGameData();
            ProtoBufModelBuilder.Build();

            client = new Client(this);
			client.testRun = true;

            client.CreateSinglePlayer("race_humans");

            NetworkLayer.Get().WaitForLocalPackets();

			Client.Send(new ActionAddRemoveAI("race_alkari"));
            Client.Send(new ActionAddRemoveAI("race_bulrathi"));
            Client.Send(new ActionAddRemoveAI("race_psilons"));

            NetworkLayer.Get().WaitForLocalPackets();

			Client.LockServer();

			try
			{
                // Added through a direct server call rather than a sent action, so it needs the
                // server lock; a failure is logged without stopping setup.
                Server.Get().CreateAIPlayer(OrionCivilization.RACE_KEY, true);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}

			Client.UnlockServer();

			NetworkLayer.Get().WaitForLocalPackets();

            client.CreateUniverse();
			client.InitializeUniverse();
			client.Start();

			Client.LockServer();

			try
			{
				Server.GetUniverse().isStarted = true;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}

			Client.UnlockServer();
        }
        catch (Exception e)
        {
            // A setup error sets failed, and the auto-play steps below still run.
            Debug.LogException(e);
            failed = true;

        }

        NetworkLayer.Get().WaitForLocalPackets();

        player = Client.GetLocalPlayer();

        player.automaticPlay = true;

        NetworkLayer.Get().WaitForLocalPackets();

        Client.LockServer();

        try
        {
            Server.GetUniverse().EnableAutoPlay(player.playerID, true);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        Client.UnlockServer();

        NetworkLayer.Get().WaitForLocalPackets();
    }

    public IEnumerator Load(Universe u, ConfigGame config = null)
    {
        return null;
    }

    void ConfigGame()
    {
        Client.ResetConfig();
    }

    public void Start()
    {

    }

    public bool CanPassTurn()
    {
        return Client.Get().ClientCanPassTurn();
    }

	public void OnHostDisconnected()
	{

	}

	public void OnConnectionFailed()
	{

	}

	public void DoChangeTurn()
	{

	}

    public void Update()
    {
        client.Update();
        // Passes a turn on any frame where the client allows it; DoChangeTurn is empty in this
        // class.
        if (CanPassTurn())
            client.NextTurn();
    }

    public void RequestApplicationQuit(bool calledByOnApplicationQuit = false)
    {
        Quit();
    }

    private void Quit()
    {
        Application.Quit();
    }

    void OnApplicationQuit()
    {
        if(client != null)
        {
            client.ShutdownClient();
        }
    }


    private void ExitOrLog(int returnCode)
    {
        if (jenkinsBuild)
        {
        }
        else
        {
            UnityEngine.Debug.LogError((returnCode != returnCodeTestsOk ? "There was an error in game: " + returnCode : "Test finished succesfully"));
        }
    }

	public void OnMigrationComplete()
	{
	}

	public void OnEnteredPlayersStage()
	{
	}
}
