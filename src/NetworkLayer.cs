/*
 * Routes game packets between the local client code, the local server code and an optional
 * INetwork backend, as a process-wide singleton. The mode decides the path: single player and host
 * queue the local client's packets in serverPackets, and a client sends them through the network.
 * Packets for the local client and those arriving from remote peers are queued by mode, and each
 * queue is locked on every access. Update pumps the backend and drains the client queue, while
 * DispatchServerPackets drains the server queue and must be called separately. Initialize runs
 * first; Reset empties both queues and returns the mode to None.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Backend;
using Backend.Cheats;
using Backend.Core;
using UnityEngine;

public class NetworkLayer
{
    // this class is a singleton
    private static NetworkLayer self = null;

    /// <summary>
    /// Safe to call repeatedly. Calling the constructor directly after this throws instead.
    /// </summary>
    public static void Create()
    {
        if (self == null)
        {
            self = new NetworkLayer();
        }
    }

    public static NetworkLayer Get()
    {
        return self;
    }

    /// <summary>
    /// Registers itself as the singleton, so a second instance throws rather than replacing the
    /// first.
    /// </summary>
    public NetworkLayer()
    {
        if (self != null)
        {
            throw new InvalidOperationException("singleton already initialized");
        }
        self = this;
    }

    public enum Mode
    {
        None,
        SinglePlayer,
        MultiplayerHost,
        MultiplayerClient,
    }

    /// <summary>
    /// Connection IDs stamped on packets queued in-process: server-bound packets from the local
    /// client carry 1, and client-bound packets from the local server carry 0.
    /// </summary>
    public const int LocalServerConnectionID = 0;
    public const int LocalClientConnectionID = 1;

    /// <summary>
    /// Only VerifyPacket checks this, and an oversized packet is only logged, never split or
    /// dropped.
    /// </summary>
    public const int MAX_DESIRED_PACKET_DATA_SIZE = 1048576; // try to not send packet with size greater than this

    public const int MAX_DATA_THROUGHPUT_PER_TURN = 65536; // do not try to send more data than this per turn

    /// <summary>
    /// Invoked by OnLoggedOn when set.
    /// </summary>
    public System.Action onLoggedOnAction;

    INetwork network = null;

    public List<GameInfo> Games = new List<GameInfo>();
    long bytesSentToClients = 0;
    long bytesSentToHost = 0;

    Mode mode = Mode.None;

    /// <summary>
    /// Packets waiting for Client.OnPacket; serverPackets holds those waiting for Server.OnPacket.
    /// </summary>
    List<Packet> clientPackets = new List<Packet>();
    List<Packet> serverPackets = new List<Packet>();

    /// <summary>
    /// Set by OnGameJoined and cleared by Reset and OnHostDisconnected.
    /// </summary>
    public bool bHostConnected = false;

    /// <summary>
    /// Resets first, then tries the backend. If Init fails, network becomes null and multiplayer is
    /// marked unavailable. The result reports whether a network exists; every forwarding method
    /// below checks for null, so single player can run without one.
    /// </summary>
    public bool Initialize()
    {
        Reset();

        UnityEngine.Debug.Log("NetworkLayer is using GOG Network.");
        network = new NetworkGalaxy();

        if (false == network.Init())
        {
            Client.LogWarning("Gog network is not available. Using fallback TCP Network.");
            network = null;
        }

        if (null == network)
        {
            Client.Get().multiplayerAvailable = false;
        }

        return network != null;
    }

    /// <summary>
    /// Resets before shutting the backend down, so the backend's own Reset runs while it is still
    /// active.
    /// </summary>
    public void Shutdown()
    {
        Reset();

        if (network != null)
        {
            network.Shutdown();
        }
    }

    /// <summary>
    /// Single player counts as host because the server runs in the same process.
    /// </summary>
    public bool IsHost()
    {
        return mode == Mode.SinglePlayer ||
               mode == Mode.MultiplayerHost;
    }

    public bool IsSinglePlayer()
    {
        return mode == Mode.SinglePlayer;
    }

    public bool IsMultiplayer()
    {
        return mode == Mode.MultiplayerHost ||
               mode == Mode.MultiplayerClient;
    }

    public bool IsMultiplayerClient()
    {
        return mode == Mode.MultiplayerClient;
    }

    public bool IsMultiplayerHost()
    {
        return mode == Mode.MultiplayerHost;
    }

    public bool IsLoggedOn()
    {
        return network != null && network.IsLoggedOn();
    }

    public Mode GetMode()
    {
        return mode;
    }

    /// <summary>
    /// Pumps the backend first, then drains clientPackets; serverPackets is not dispatched here.
    /// </summary>
    public void Update()
    {
        if (network != null)
        {
			network.Update();
        }

		// local packets
		DispatchClientPackets();
    }

    public void StartSinglePlayer()
    {
        Client.Log("NetworkLayer.StartSinglePlayer");

        Reset();

        mode = Mode.SinglePlayer;
    }

    /// <summary>
    /// The CanCreateHost check runs before Reset, so a refusal leaves the current mode and queues
    /// untouched. With no network, host mode is still entered and true is returned, with only local
    /// play possible.
    /// </summary>
    public bool StartHost(string gameName, string gameGalaxyType, string gameGalaxySize, string gameGalaxyAge, bool isPrivate, int maxPlayers)
    {
        if (network != null)
        {
            if (false == network.CanCreateHost())
            {
                UnityEngine.Debug.LogWarning("Network does not allow creating a host at the moment.");
                return false;
            }
        }

        Client.Log("NetworkLayer.StartHost: '" + gameName +
                   "' private = " + isPrivate + " maxPlayers = " + maxPlayers);

        Reset();

        mode = Mode.MultiplayerHost;

        if (network != null)
        {
            network.CreateHost(gameName, gameGalaxyType, gameGalaxySize, gameGalaxyAge, isPrivate, maxPlayers);
        }

        return true;
    }

    public bool CanCreateHost()
    {
        if (network == null)
            return true;

        return network.CanCreateHost();
    }

    /// <summary>
    /// The mode switches even when no network exists.
    /// </summary>
    public void MigrateBecomeHost(List<Player> newClients)
    {
        // NOTE any data related to other clients (besides host) is not accessible locally
        // so either host does not provide us that data, or we have to throw it away
        mode = Mode.MultiplayerHost;

        if (network == null)
            return;

        network.MigrateBecomeHost(newClients);
    }

    public void MigrateBecomeClient()
    {
        mode = Mode.MultiplayerClient;

        if (network == null)
            return;

        network.MigrateBecomeClient();
    }

    /// <summary>
    /// Listening stops before the switch to client mode, so this peer is no longer accepting
    /// connections while it follows the new host.
    /// </summary>
    public void MigrateChangeHost(Player newHost)
    {
        StopListening();
        mode = Mode.MultiplayerClient;

        if (network == null)
            return;

        network.MigrateChangeHost(newHost);
    }

    public void StorePlayerAddress(int connectionID, ref Player player)
    {
        if (network == null)
            return;

        network.StorePlayerAddress(connectionID, ref player);
    }

    /// <summary>
    /// Any packets still queued are dropped.
    /// </summary>
    public void Reset()
    {
        if (network != null)
        {
            network.Reset();
        }

        mode = Mode.None;
        bHostConnected = false;

        lock (clientPackets)
        {
            clientPackets.Clear();
        }

        lock (serverPackets)
        {
            serverPackets.Clear();
        }
    }

    public void StopListening()
    {
        if (network != null)
        {
            network.StopListening();
        }
    }

    /// <summary>
    /// Searches the Games list from the last refresh; an unknown ID is reported through
    /// OnJoinFailed and returns false.
    /// </summary>
    public bool Join(int gameID)
    {
        UnityEngine.Debug.Log("NetworkLayer.Join: " + gameID);
        GameInfo gi = null;

        // lookup game info by ID
        foreach (GameInfo g in Games)
        {
            if (g.gameID == gameID)
            {
                gi = g;
                break;
            }
        }

        if (gi == null)
        {
            UnityEngine.Debug.LogError("Game " + gameID + " not found");
            OnJoinFailed();
            return false;
        }

        return Join(gi);
    }

    /// <summary>
    /// Switches to client mode before the null check, so with no network the mode stays
    /// MultiplayerClient, false is returned and OnJoinFailed is not called.
    /// </summary>
    public bool Join(GameInfo game)
    {
        mode = Mode.MultiplayerClient;

        if (network == null)
            return false;

        network.CreateClient();

        return network.Join(game);
    }

    /// <summary>
    /// A local player ID other than -1 sends a reconnect request carrying that ID; otherwise a
    /// new-player request carries the unavailable races and active mod IDs.
    /// </summary>
    public void OnGameJoined()
    {
        Client.Log("NetworkLayer.OnGameJoined");

        bHostConnected = true;

        // send a command to server telling it to add this player to the game,
        // server will respond by telling us our player id and assigning us the empire

        int existingPlayerID = -1;

        Player player = Client.GetLocalPlayer();
        if (player != null)
        {
            existingPlayerID = player.playerID;
        }

        if (existingPlayerID != -1)
        {
            // we seem to be reconnecting? server will check if player is valid
            Client.Log("We are reconnecting with playerID " + existingPlayerID);

            SendToHost(new PacketConnect(existingPlayerID));
        }
        else
        {
            // trying to connect as a new client? inform server of our setup
            List<string> unavailableRaceIDs = null;
            if (false == Client.Get().TerranKhanateAvailable())
            {
                // we need to declare our unavailability so server doesn't spawn us
                if (unavailableRaceIDs == null) { unavailableRaceIDs = new List<string>(); }
                unavailableRaceIDs.Add("race_terran");
            }

            if (false == Client.Get().GnolamAvailable())
            {
                // we need to declare our unavailability so server doesn't spawn us
                if (unavailableRaceIDs == null) { unavailableRaceIDs = new List<string>(); }
                unavailableRaceIDs.Add("race_gnolam");
            }

            if (false == Client.Get().ElerianAvailable())
            {
                // we need to declare our unavailability so server doesn't spawn us
                if (unavailableRaceIDs == null) { unavailableRaceIDs = new List<string>(); }
                unavailableRaceIDs.Add("race_elerians");
            }

            if (false == Client.Get().TrilarianAvailable())
            {
                // we need to declare our unavailability so server doesn't spawn us
                if (unavailableRaceIDs == null) { unavailableRaceIDs = new List<string>(); }
                unavailableRaceIDs.Add("race_trilarians");
            }

            SendToHost(new PacketConnect(null, unavailableRaceIDs, Client.Get().GetActiveModIDs()));
        }
    }

    public void OnClientConnected(int connectionID)
    {
    }

    public void RefreshGameList()
    {
        if (network != null)
        {
            network.RefreshGameList();
        }
    }

    /// <summary>
    /// Replaces the whole list and then notifies the client callback, which sees the new contents.
    /// </summary>
    public void OnGameListUpdated()
    {
        Games.Clear();

        if (network != null)
        {
            Games.AddRange(network.GetGameList());
        }

        if (Client.Get().CBOnGameListUpdated != null)
        {
            Client.Get().CBOnGameListUpdated();
        }
    }

    public void OnGameConfigChanged()
    {
        Client client = Client.Get();
        // Like the other forwarding methods, this only forwards when a network exists.
        if (network != null)
        {
            network.UpdateGameConfig(client.config.galaxyModel, client.config.galaxySize, client.config.galaxyAge);
        }
    }

    /// <summary>
    /// Serializes the packet, logs an error if it is oversized or fails to deserialize, and returns
    /// the serialized size; it never throws or blocks sending.
    /// </summary>
    long VerifyPacket(Packet packet)
    {
        MemoryStream ms = GameSerializer.ToStream(packet);
        long size = ms.Length;

        // make sure the packet is not too big
        if (ms.Length > MAX_DESIRED_PACKET_DATA_SIZE)
        {
            Client.LogError("Packet " + packet + " size = " + ms.Length + " exceeds max desired packet data size.");
        }

        // make sure it can be deserialized
        Packet depacket = null;
        try
        {
            depacket = GameSerializer.FromStream<Packet>(ms);
        }
        catch (Exception exc)
        {
            Client.LogException(exc);
        }

        if (depacket == null)
        {
            Client.LogError("Packet " + packet + " cannot be correctly deserialized.");
        }

        return size;
    }

    /// <summary>
    /// The packet is cloned so sender and receiver never share an object, then stamped with the
    /// local player ID. Actions are dropped with a warning while the client is not ready. Immediate
    /// actions also run on the local universe before being queued or sent. In single player, for
    /// example, an immediate broadcast action runs locally at once and is also queued in
    /// serverPackets with connection ID 1.
    /// </summary>
    public void SendToHost(Packet inPacket)
    {
        // WARNING: Do not send/receive the same packet in single player. You will get a deadlock.
        // Make a copy of sent packet in single player.
        Packet packet = GameSerializer.Clone<Packet>(inPacket);

        // set the player ID field before sending
        Player player = Client.GetLocalPlayer();
        if (player != null)
        {
            packet.senderPlayerID = player.playerID;
        }

        GameAction action = packet as GameAction;

        if (action != null)
        {
            // don't send actions until game is ready
            if (false == Client.Get().IsClientReady())
            {
                Client.LogWarning("NetworkLayer.SendToHost: cannot send action while game is locked. (" + action.actionType + ")");
                return;
            }

            // sanity check
            if (!action.broadcast && action.immediate)
            {
                Client.LogError("Non-broadcasted action cannot be immediate: " + action.actionType);
            }

            if (action.broadcast && Client.GetUniverse().runningAction != null)
            {
                Client.LogError("Nested action " + action.actionType + " executed while running " + Client.GetUniverse().runningAction.actionType);
            }
        }

        if (action != null && action.immediate)
        {
            // A telemetry failure is logged, and the local dispatch still happens.
            try
            {
                Telemetry.Instance.AddEvent(action.GetTelemetryClientEvent(Client.GetUniverse()));
            }
            catch (Exception)
            {
                Client.LogWarning("Unable to send telemetry data from " + action.ToString());
            }
            Client.GetUniverse().DispatchAction(action);
        }

        switch (mode)
        {
            case Mode.SinglePlayer:
            case Mode.MultiplayerHost:
                lock (serverPackets)
                {
                    packet.senderConnectionID = LocalClientConnectionID;
                    serverPackets.Add(packet);
                }
                break;
            case Mode.MultiplayerClient:
                if (network != null)
                {
                    network.SendToHost(packet);
                }
                break;
            default:
                Client.LogError("Packet " + packet + " not sent, mode = " + mode);
                break;
        }
    }

    /// <summary>
    /// Spins until both queues are empty, sleeping 50 ms per pass. It only dispatches client
    /// packets, so it returns only once serverPackets is drained by some other caller of
    /// DispatchServerPackets.
    /// </summary>
    public void WaitForLocalPackets()
    {
        int lpc = 0;
        do
        {
            lock (serverPackets)
            {
                lpc = serverPackets.Count;
            }

            lock (clientPackets)
            {
                lpc += clientPackets.Count;
            }

            if (lpc > 0)
            {
                Client.Log("Waiting for " + lpc + " packets...");
            }

            DispatchClientPackets();
            Thread.Sleep(50);
        } while (lpc > 0);
    }

    // host only
    public void SendToClient(int connectionID, Packet inPacket)
    {
        // Make a copy of sent packet in single player.
        Packet packet = GameSerializer.Clone<Packet>(inPacket);

        switch (mode)
        {
            case Mode.SinglePlayer:
            case Mode.MultiplayerHost:
                if (connectionID == LocalClientConnectionID)
                {
                    lock (clientPackets)
                    {
                        Packet clone = GameSerializer.Clone<Packet>(packet);
                        clone.senderConnectionID = LocalServerConnectionID;
                        clientPackets.Add(clone);
                    }
                }
                else if (mode == Mode.MultiplayerHost)
                {
                    if (network != null)
                    {
                        network.SendToClient(connectionID, packet);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Stamps the remote connection ID and queues by mode: server side when hosting, client side
    /// when joined; in any other mode the packet is dropped.
    /// </summary>
    public void OnIncomingRemotePacket(int connectionID, Packet packet)
    {
        switch (mode)
        {
            case Mode.MultiplayerHost:
                lock (serverPackets)
                {
                    packet.senderConnectionID = connectionID;
                    serverPackets.Add(packet);
                }
                break;
            case Mode.MultiplayerClient:
                lock (clientPackets)
                {
                    packet.senderConnectionID = connectionID;
                    clientPackets.Add(packet);
                }
                break;
        }
    }

    public void OnJoinRequested(GameInfo gi)
    {
        Client.Get().OnJoinRequested(gi);
    }

    public void OnJoinFailed()
    {
        Client.Get().OnJoinFailed(PacketKick.Reason.Unknown, null);
    }

    public void OnHostDisconnected()
    {
        bHostConnected = false;

        Client.Get().OnHostDisconnected();
    }

    public bool IsConnectedToHost()
    {
        return bHostConnected;
    }

    /// <summary>
    /// Only hosts forward this to the client code.
    /// </summary>
    public void OnClientDisconnected(int connectionID)
    {
        if (IsHost())
        {
            Client.Get().OnClientDisconnected(connectionID);
        }
    }

    /// <summary>
    /// An empty or null name falls back to the OS user name, then each listed character is removed
    /// everywhere; for example "a&lt;b&gt;|c" becomes "abc".
    /// </summary>
    public static string GetSecurePlayerName(string rawPlayerName)
    {
        if (String.IsNullOrEmpty(rawPlayerName))
        {
            rawPlayerName = Environment.UserName;
        }

        rawPlayerName = rawPlayerName.Replace("|", String.Empty);
        rawPlayerName = rawPlayerName.Replace("^", String.Empty);
        rawPlayerName = rawPlayerName.Replace("~", String.Empty);
        rawPlayerName = rawPlayerName.Replace("@", String.Empty);
        rawPlayerName = rawPlayerName.Replace("�", String.Empty);
        rawPlayerName = rawPlayerName.Replace("<", String.Empty);
        rawPlayerName = rawPlayerName.Replace(">", String.Empty);

        return rawPlayerName;
    }

    /// <summary>
    /// With no network the name stays empty, so GetSecurePlayerName substitutes the OS user name.
    /// </summary>
    public string GetPlayerName()
    {
        string name = String.Empty;

        // this was originally for fallback when singleplayer or no network
        if (network != null)
        {
            name = network.GetPlayerName();
        }

        return GetSecurePlayerName(name); 
    }

    /// <summary>
    /// Returns 0 when there is no network.
    /// </summary>
    public ulong GetPlayerID()
    {
        if (network != null)
        {
            return network.GetPlayerID();
        }

        return 0;
    }

    public void StartGame()
    {
        // Gog network needs to be set to not joinable when game starts so it doesn't interfere with new players.
        if (network != null)
        {
            network.StartGame();
        }
    }

    public INetwork GetNetwork()
    {
        return network;
    }

    public bool HaveNetwork()
    {
        return null != network;
    }

    /// <summary>
    /// Each pass snapshots and clears the queue under the lock, then dispatches outside it, so
    /// handlers can queue more packets without blocking. The loop repeats while new packets appear.
    /// After 1000 passes it warns and stops, leaving the remaining packets for the next call.
    /// </summary>
    void DispatchClientPackets()
    {
        // process client packets
        int lpc = 0;
        int iterations = 0;

        do
        {
            List<Packet> packets = null;

            lock (clientPackets)
            {
                // we clone the list, because dispatching them might lead to nested call, which will write to the list
                packets = new List<Packet>(clientPackets);
                clientPackets.Clear();
            }

            foreach (Packet packet in packets)
            {
                Client.Get().OnPacket(packet.senderConnectionID, packet);
            }

            // dispatching 1 packet can make us send other packets, so we process them also
            lock (clientPackets)
            {
                lpc = clientPackets.Count;
            }

            ++iterations;
            if (iterations > 999)
            {
                Client.LogWarning("maximum number of iterations reached in NetworkLayer.DispatchClientPackets. Infinite recursion?");
                break;
            }
        }
        while (lpc > 0);
    }

    /// <summary>
    /// Mirrors DispatchClientPackets for the server queue, handing each packet to Server.OnPacket
    /// with the same 1000-pass cap.
    /// </summary>
    public void DispatchServerPackets()
    {
        // process server packets
        int lpc = 0;
        int iterations = 0;

        do
        {
            List<Packet> packets = null;

            lock (serverPackets)
            {
                // we clone the list, because dispatching them might lead to nested call, which will write to the list
                packets = new List<Packet>(serverPackets);
                serverPackets.Clear();
            }

            foreach (Packet packet in packets)
            {
                Server.Get().OnPacket(packet.senderConnectionID, packet);
            }

            // dispatching 1 packet can make us send other packets, so we process them also
            lock (serverPackets)
            {
                lpc = serverPackets.Count;
            }

            ++iterations;
            if (iterations > 999)
            {
                Client.LogWarning("maximum number of iterations reached in NetworkLayer.DispatchServerPackets. Infinite recursion?");
                break;
            }
        }
        while (lpc > 0);
    }

    /// <summary>
    /// Only forwarded while hosting multiplayer.
    /// </summary>
    internal void SetMaxPlayers(int maxPlayers)
    {
        if (IsMultiplayerHost() && network != null)
        {
            network.SetMaxPlayers(maxPlayers);
        }
    }

    public void ShowInviteDialog()
    {
        if (network != null)
        {
            network.ShowInviteDialog();
        }
    }

    public void OnPlayerLeft(ulong onlineID)
    {
        Client.Get().OnPlayerLeft(onlineID);
    }

    /// <summary>
    /// Does nothing when no callback is set.
    /// </summary>
    public void OnLoggedOn()
    {
        if (onLoggedOnAction != null)
            onLoggedOnAction();
    }
}
