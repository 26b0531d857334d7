using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Collections.Generic;

using Backend.Core;
using System.Linq;
using System.Diagnostics;


/// <summary>
/// Represents a single game available over LAN.
/// </summary>
[Serializable]
public class LANGame
{
	/// <summary>
	/// Time (ms) after which this game should be considered as no longer active if the advertisement
	/// hasn't been seen.
	/// </summary>
	const int SEEN_TIME_OUT = 5000;

	public IPAddress address;
	Stopwatch lastSeen;
	public int id;
	/// <summary>
	/// Static, so ids are unique only within this process and keep rising across browse sessions.
	/// </summary>
	static int globalID = 1;


	public LANGame(IPAddress address)
	{
		this.id = globalID++;
		this.address = address;
		Seen();
	}


	/// <summary>
	/// Starts the stopwatch once; Touch restarts it for each repeated broadcast.
	/// </summary>
	void Seen()
	{
		if (lastSeen == null)
		{
			lastSeen = new Stopwatch();
			lastSeen.Start();
		}
	}


	public void Touch()
	{
		lastSeen.Reset();
		lastSeen.Start();
	}


	/// <summary>
	/// Checks whether this game is still advertising.
	/// </summary>
	public bool IsActive()
	{
		return (lastSeen != null && lastSeen.ElapsedMilliseconds < SEEN_TIME_OUT);
	}
}


/// <summary>
/// Manages discovering active games in LAN.
/// </summary>
public class LANDiscovery
{
    /// <summary>
    /// Received packets must decode to exactly this ASCII string; anything else is ignored.
    /// </summary>
    const string SERVER_ADVERTISE = "hfgame";
    const int ADVERTISE_PORT = 8888;


    Thread receiveThread;
    bool receiveThreadRunning;

    Thread advertiseThread;
    bool advertiseThreadRunning;
    
    List<LANGame> lanGames = new List<LANGame>();


    public LANDiscovery()
    {
    }


    ~LANDiscovery()
    {
        Close();
    }


    public bool IsBrowsing()
    {
        // True from StartBrowsing until StopBrowsing has joined the thread, or until the thread
        // has ended on a socket error.
        return (receiveThread != null && receiveThread.IsAlive);
    }


	/// <summary>
	/// Starts listening for games being advertised.
	/// </summary>
    public void StartBrowsing()
    {
        if (receiveThread != null && receiveThread.IsAlive)
        {
            return;
        }

        Client.Log("-- Start Browsing --");
        receiveThread = new Thread(ReceiveThread);
        receiveThreadRunning = true;
        receiveThread.Start();
    }


	/// <summary>
	/// Stops listening to games being advertised.
	/// </summary>
	public void StopBrowsing()
    {
		if (receiveThread != null)
        {
            Client.Log("-- Stop Browsing --");
            // The loop checks the flag about every 500 ms, so this Join can block that long.
            receiveThreadRunning = false;
            receiveThread.Join();
            receiveThread = null;
        }
    }


	/// <summary>
	/// Starts advertising the game.
	/// </summary>
    public void StartAdvertising()
    {
		if (advertiseThread != null)
        {
            return;
        }

        Client.Log("-- StartAdvertising --");
        advertiseThread = new Thread(AdvertiseThread);
        advertiseThreadRunning = true;
        advertiseThread.Start();
    }


	/// <summary>
	/// Stops advertising the game.
	/// </summary>
	public void StopAdvertising()
    {
		if (advertiseThread != null)
        {
            Client.Log("-- StopAdvertising --");
            // The advertise loop sleeps 1000 ms between sends, so this Join can block up to a
            // second.
            advertiseThreadRunning = false;
            advertiseThread.Join();
            advertiseThread = null;
        }
    }


	/// <summary>
	/// Stop all advertising and listening.
	/// </summary>
    public void Close()
    {
        StopAdvertising();
        StopBrowsing();
    }


    public List<LANGame> GetGamesList()
    {
        List<LANGame> copy = new List<LANGame>();
        // The receive thread changes lanGames, so callers get a copy they can use without the
        // lock.
        lock (lanGames)
        {
            copy.AddRange(lanGames);
        }
        
        return copy;
    }


    public void ReceiveThread()
    {
        UdpClient recvClient = null;
        IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
        try
        {
        recvClient = new UdpClient(ADVERTISE_PORT);

        while (receiveThreadRunning)
        {
            // Drains every queued datagram before sleeping; Available > 0 keeps Receive from
            // blocking.
            while(recvClient.Available > 0)
            {
                byte[] buffer = recvClient.Receive(ref sender);
                string token = Encoding.ASCII.GetString(buffer);

                if (token == SERVER_ADVERTISE)
                {
                    lock (lanGames)
                    {
                        // Is there already a game we know from this IP?
                        LANGame game = lanGames.FirstOrDefault(g => g.address.Equals(sender.Address));
                        if (game != null)
                        {
                            Client.Log("LAN game id " + game.id + " still active.");
                            game.Touch();
                        }
                        else
                        {
                            game = new LANGame(sender.Address);
                            lanGames.Add(game);
                            Client.Log("New LAN game found at " + sender.Address + " id = " + game.id);
                        }
                    }
                }
            }

            Thread.Sleep(500);

            // Remove timed-out games.
            if (lanGames.Count > 0)
            {
                lock (lanGames)
                {
                    // Find an inactive game and remove it.
                    for (int i = lanGames.Count - 1; i >= 0; i--)
                    {
                        if (!lanGames[i].IsActive())
                        {
                            Client.Log("LAN game id " + lanGames[i].id + " timed-out");
                            lanGames.RemoveAt(i);
                        }
                    }
                }
            }
        }

        }
        catch (SocketException e)
        {
            Client.Log("LAN browsing stopped: " + e.Message);
        }
        finally
        {
            if (recvClient != null)
            {
                recvClient.Close();
            }
        }
    }


    public void AdvertiseThread()
    {
        UdpClient client = new UdpClient();
        byte[] buffer = Encoding.ASCII.GetBytes(SERVER_ADVERTISE);
        client.EnableBroadcast = true;

        while (advertiseThreadRunning)
        {
            // Broadcasts once a second to the discovery port; receivers track the sender address.
            client.Send(buffer, buffer.Length, new IPEndPoint(IPAddress.Broadcast, ADVERTISE_PORT));
            Thread.Sleep(1000);
        }

        client.Close();
    }
}
