/*
 * Loads every .save file in the saves folder except default, one at a time, and runs each under
 * automatic play to check that it still loads and simulates. Start builds the name list, prepares
 * game data and a Client, and calls Init. Init steps the one-based counter currentsave, loads that
 * save into a fresh single-player game, enables auto-play and marks the universe started. The
 * loadingNewSave flag keeps Update from driving the client while a save loads. When the counter
 * passes the list length, ExitOrLog logs the end of the run.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Backend.Core;
using Backend.MatchSetup;
using Backend;

public class TestSaveGameVersioning : MonoBehaviour, BaseGame
{
    /// <summary>
    /// These are constants rather than static fields because ExitOrLog uses them as switch case
    /// labels.
    /// </summary>
    public const int returnCodeTestsOk = 0;
    public const int returnCodeTestsFailed = 2;
    public const int returnCodeRunError = 3;
    public const int returnCodeEndTest = 4;


    private Client client;
    private Player player;

    private bool failed;
    private bool save;

    /// <summary>
    /// The number of saves started so far; the save being tested is savegameList[currentsave - 1].
    /// </summary>
    int currentsave = 0;
    private bool loadingNewSave = true;

    bool jenkinsBuild = true;
    private List<string> savegameList = new List<string>();

    string exceptionErrorLog = "BRILALIO_ERROR: NO LOG";

    public void Start()
    {
        string folder = TimelineManager.Get().GetSavesFolder();
        TimelineManager.JenkinsFolder = folder;

        // Creating a missing folder lets GetFiles return an empty list instead of throwing, and
        // Init then ends the run at once.
        if (!System.IO.Directory.Exists(folder))
        {
            System.IO.Directory.CreateDirectory(folder);
        }

        List<string> savegameListChunk = new List<string>();
        savegameListChunk.AddRange(System.IO.Directory.GetFiles(folder, "*.save"));

        foreach (string filename in savegameListChunk)
        {
            string savegameName = System.IO.Path.GetFileNameWithoutExtension(filename);
            if (savegameName == "default")
            {
                // Don't add this save.
            }
            else
            {
                savegameList.Add(savegameName);
            }
        }
 
        Universe.InitializeGameData();
        ProtoBufModelBuilder.Build();

        // Reuses a Client that already exists, so one created earlier is not replaced.
        if (Client.Get() == null)
        {
            client = new Client(this);
        }
        else
        {
            client = Client.Get();
        }

        client.InitGame();
        client.testRun = true;
        this.Init();
    }

    private int Init()
    {
        // Worked case with two saves: the first call makes currentsave 1 and loads
        // savegameList[0]. The next makes it 2 and loads savegameList[1]. A third makes it 3,
        // which is more than 2, so the run ends.
        currentsave++;
        if (currentsave > savegameList.Count)
        {
            this.ExitOrLog(returnCodeEndTest);
            return returnCodeTestsOk;
        }

        failed = false;

        try
        {
            Universe loadedSingle = TimelineManager.Get().LoadSinglePlayer(savegameList[currentsave - 1]);

            if (loadedSingle != null)
            {
                UnityEngine.Debug.Log("Testing Version: " + loadedSingle.CURRENT_MAJOR_VERSION + "." + loadedSingle.CURRENT_VERSION + "." + loadedSingle.CURRENT_REVISION_VERSION);
                UnityEngine.Debug.Log("SaveGame" + savegameList[currentsave - 1]);
            }

            // Dont need to apply spretty migrations cause we don't use a newer version to avoid problems with development versions
            if (loadedSingle.CURRENT_MAJOR_VERSION != 2)
            {
                UnityEngine.Debug.LogError("SaveGame is from a differente MAJOR Version, Remove save from test folder " + savegameList[currentsave - 1]);

                return returnCodeTestsFailed;
            }

            //It is neccesary clone the config to be reused but clear the user input in the command

            var cloneconfig = GameSerializer.Clone(Client.Config);

            // The game is reset and rebuilt from the loaded universe with the cloned config, and
            // WaitForLocalPackets lets the local server take the resulting packets.
            client.Rebind(this);
            client.ResetGame();
            client.CreateSinglePlayer(null, cloneconfig);
            client.LoadGameSinglePlayer(loadedSingle, cloneconfig);

            NetworkLayer.Get().WaitForLocalPackets();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            failed = true;
            // Keeps the latest caught exception text; ExitOrLog prints it when the run ends or
            // fails.
            exceptionErrorLog = e.ToString();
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
            exceptionErrorLog = e.ToString();
        }

        Client.UnlockServer();

        NetworkLayer.Get().WaitForLocalPackets();

        Server.Get().SetState(ServerState.Simulating);

        client.Start();

        Client.LockServer();

        try
        {
            Server.GetUniverse().isStarted = true;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            exceptionErrorLog = e.ToString();
        }

        Client.UnlockServer();

        NetworkLayer.Get().WaitForLocalPackets();

        // From here on, Update calls client.Update every frame.
        loadingNewSave = false;
        return returnCodeTestsOk;
    }

    public System.Collections.IEnumerator Load(Universe u, ConfigGame config = null)
    {
        return null;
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
        if (loadingNewSave)
        {
            return;
        }

        client.Update();
    }

    private void Quit()
    {
        Application.Quit();
    }

    void OnApplicationQuit()
    {
        if (client != null)
        {
            client.ShutdownClient();
        }
    }

    private void ExitOrLog(int returnCode)
    {
        // Set first so Update stops driving the client while the next save loads or after the run
        // ends; the returnCodeTestsOk case moves on through Init.
        loadingNewSave = true;

        switch (returnCode)
        {
            case returnCodeTestsOk:
                this.Init();
                break;
            case returnCodeEndTest:
                UnityEngine.Debug.Log("Test finished sucessfully");
                UnityEngine.Debug.Log("Maybe an error? : " + exceptionErrorLog);
                break;
            case returnCodeTestsFailed:
            case returnCodeRunError:
                UnityEngine.Debug.Log("Test FAILED with: " + savegameList[currentsave]);
                UnityEngine.Debug.Log("Test FAILED WITH THIS ERROR: " + exceptionErrorLog);
                break;
        }
    }

	public void OnMigrationComplete()
	{
	}

	public void OnEnteredPlayersStage()
	{
	}

    public void RequestApplicationQuit(bool calledByOnApplicationQuit = false)
    {
    }
}
