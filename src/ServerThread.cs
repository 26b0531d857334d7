/*
 * Runs a game server on its own thread and serializes access to it through one lock object. Start
 * launches ServerLoop and blocks until the loop signals that it has begun. The loop then calls
 * server.Update under the lock about every 33 ms, until Close clears the running flag and joins
 * the thread. The setup and player-event wrappers take the same lock, so they never overlap an
 * Update.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Diplomacy;
using Backend.Research;
using Backend.Settlements;
using Backend.MatchSetup;
using UnityEngine;

/*
 * Provides a threaded interface to the server
 */
public class ServerThread
{
	private Thread thread;
	private Backend.Core.Server server;
	private object serverLock = new object();
    private ManualResetEvent serverStarted;
    private bool running = false;
    /// <summary>
    /// Shared across all instances and counts live server loops; above 1, an error is logged.
    /// </summary>
    private static int threadCount = 0;
	public ServerThread(string sessionGUID)
	{
		server = new Backend.Core.Server (sessionGUID);
	}

	~ServerThread()
	{
		Close();
	}

	public int GetThreadID ()
	{
		if (thread == null) {
			return 0;
		} else {
			return thread.ManagedThreadId;
		}
	}

	public void Start ()
	{
		// A second Start while running is ignored.
		if (running) {
			return;
		}
        running = true;
        serverStarted = new ManualResetEvent(false);
        thread = new Thread (ServerLoop);
		thread.Start();
        // Wait for the server to start to avoid preformance problems when running AI/remote/both simultaneously on setup
        serverStarted.WaitOne();
    }

	public Server GetServer ()
	{
		return server;
	}

	/// <summary>
	/// Returns the universe without taking serverLock; callers that need a stable view can wrap
	/// their use in Lock and Unlock.
	/// </summary>
	public Universe UNSAFE_GetUniverse()
	{
		return server.universe;
	}

	/// <summary>
	/// Join waits for the loop to finish its current iteration; after that the server reference is
	/// dropped, so later wrapper calls have no server.
	/// </summary>
	public void Close ()
	{
		if (thread != null) {
            running = false;
            thread.Join();
			thread = null;
		}
		if (server != null) {
			server = null;
		}
	}

    public void ServerLoop()
    {
        threadCount++;
        Client.Log("Server thread started [" + threadCount + "] --- ");
        if (threadCount > 1)
        {
            Client.LogError("More than 1 server thread started, this could lead to data corruption!");
        }
        // Releases Start, which is blocked on this event, before the first update.
        serverStarted.Set();        

        while (running)
        {
            lock (serverLock)
            {
                try
                {
                    server.Update();
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, so one failed update does not end the
                    // loop.
                    Client.LogError("Server Thread Exception: " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            // About 30 updates per second; the lock is released during the sleep so other threads
            // can take it.
            Thread.Sleep(33);
        }
        Client.Log("Server thread ended ---");
        threadCount--;
    }

	public void SetConfig(ConfigGame config)
	{
        lock (serverLock)
        {
            // Clone the ConfigGame
            // The game server should only ever access his own copy of the ConfigGame, otherwise if
            // both the client and the server accidentally use the same ConfigGame, things can go bad.
            server.config = GameSerializer.Clone<ConfigGame>(config);

            // custom races
            server.UpdateCustomRaces();
        }
	}

	/// <summary>
	/// Lock/Unlock with try/finally, so the lock is released even if the server call throws.
	/// </summary>
	public void DisconnectPlayer(int playerID)
	{
		Lock ();
		try {
			server.DisconnectPlayer (playerID);
		} finally {
			Unlock ();
		}
	}

	public void OnPlayerLeft(int playerID)
	{
		Lock ();
		try {
			server.OnPlayerLeft(playerID);
		} finally {
			Unlock ();
		}
	}

	public void OnClientDisconnected(int connectionID)
	{
		Lock ();
		try {
			server.OnClientDisconnected (connectionID);
		} finally {
			Unlock ();
		}
	}

	public void SetHost(int playerID)
	{
        lock (serverLock)
        {
            server.SetHost(playerID);
        }
    }

	public void CreateUniverse()
	{
		// Failures are logged instead of propagated, so the Unlock below is reached.
		Lock ();
		try {
			server.CreateUniverse ();
		} catch (Exception e) {
			Client.LogException (e);
		}
		Unlock ();
	}

	/// <summary>
	/// Exposes the loop's monitor so callers can hold it across several server calls; each Lock
	/// needs a matching Unlock on the same thread.
	/// </summary>
	public void Lock ()
	{
		Monitor.Enter (serverLock);
	}

	public void Unlock ()
	{
		Monitor.Exit (serverLock);
	}

	public void SetUniverse (Universe u)
	{
		Lock ();

		server.universe = u;
		// The player list is replaced from the new universe along with it.
		server.players = u.GetPlayers ();

		Unlock();
	}

	public void SetMaxPlayers (int maxPlayers)
	{
		Lock();
		try {

			server.SetMaxPlayers (maxPlayers);
		} catch (Exception e) {
			Client.LogException (e);
		}
		Unlock ();
	}

	public void SetAvailableRaces (List<string> avaiableRaces)
	{
		Lock();
		try {

			server.SetAvailableRaces (avaiableRaces);
			
		} catch (Exception e) {
			Client.LogException (e);
		}
		Unlock ();
	}

	public void LoadUniverse (Universe u)
	{
		Lock ();
		try {
			server.LoadUniverse (u);
		} catch (Exception e) {
			Client.LogException (e);
		}
		Unlock ();
	}

	public void SetAsNewHost(bool bWaitForPlayers)
	{
		Lock ();
		try {
			server.SetAsNewHost (bWaitForPlayers);
		} catch (Exception e) {
			UnityEngine.Debug.LogException (e);
		}
		Unlock ();
	}
}
