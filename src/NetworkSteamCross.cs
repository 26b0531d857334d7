/*
 * Implements the game's INetwork layer on two SDKs: Steamworks handles login, stats, achievements,
 * DLC checks and workshop items, and the Galaxy API handles lobbies, matchmaking and peer-to-peer
 * packets. Init starts Steam, registers Steam callbacks and starts Galaxy. It then requests an
 * encrypted app ticket, and the callback for that ticket signs the user into Galaxy. Update must
 * then run every frame to pump both SDKs' callbacks and drain incoming packets. Remote peers are
 * tracked in a table from locally issued connection IDs to Galaxy user IDs, which the send,
 * receive, close and host-migration methods all share; host state sits in bHost, hostUserID and
 * currentLobbyID, which Reset clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Steamworks;
using Backend.Core;
using Galaxy.Api;

public class NetworkSteamCross : INetwork
{
    /// <summary>
    /// Kept in a field so the delegate handed to native Steam code stays referenced and is not
    /// garbage-collected; Init creates it only once.
    /// </summary>
    private SteamAPIWarningMessageHook_t m_SteamAPIWarningMessageHook;
    /// <summary>
    /// True only after Init has got through Steam startup, Galaxy startup and listener creation.
    /// Most entry points that touch the SDKs check it first, and Shutdown relies on it meaning
    /// every listener exists.
    /// </summary>
    private bool initialized = false;
    /// <summary>
    /// Steam logon state captured in Init; IsLoggedOn requires it as well as the live check.
    /// </summary>
    private bool signedIn = false;
    /// <summary>
    /// Galaxy user ID of the local player, filled by OnAuthSuccess; StorePlayerAddress hands it out
    /// for connection 1, and CloseConnection compares against it.
    /// </summary>
    private ulong localUserID = 0;
    private ulong localSteamUserID = 0;
    /// <summary>
    /// Null means not in a lobby; Reset, StartGame and the reporting branch of CloseConnection all
    /// depend on that.
    /// </summary>
    private GalaxyID currentLobbyID = null;
    /// <summary>
    /// Zero means no known host; MigrateChangeHost skips closing the old connection when it is
    /// zero.
    /// </summary>
    private ulong hostUserID = 0;
    private bool bHost = false;
    /// <summary>
    /// Returned by reference from GameList and GetGameList, so callers see later changes in place.
    /// </summary>
    private List<GameInfo> gameList = new List<GameInfo>();
    private string gameName = String.Empty;
    private string gameGalaxyType = String.Empty;
    private string gameGalaxySize = String.Empty;
    private string gameGalaxyAge = String.Empty;
    private bool bCreatingLobby = false;
    /// <summary>
    /// Set once RequestCurrentStats returns true; until then Update retries the request every
    /// frame.
    /// </summary>
    private bool requestedStats = false;
    /// <summary>
    /// Turns true only on a successful stats-received callback for this app, and gates
    /// GetAchievement through CanSetAchievementsAndStats.
    /// </summary>
    private bool statsValid = false;
    /// <summary>
    /// Keys are unique, but nothing forces the user IDs to be unique, so GetConnectionID returns
    /// the first match; MigrateBecomeHost checks IsConnected before adding to avoid a second entry.
    /// </summary>
    private Dictionary<int, ulong> connections = new Dictionary<int, ulong>();
    /// <summary>
    /// Next connection ID to issue. It starts at 1000 and only grows, so issued IDs are positive
    /// and not reused within a run. That is why -1 can mean not found and IsConnected can test for
    /// greater than zero.
    /// </summary>
    private int connectionGlobalID = 1000;
    private string localUserName = String.Empty;

    /// <summary>
    /// Callback fields fire for any matching Steam event, while CallResult fields fire for a call
    /// handle bound with Set; all are created in Init and dispatched by SteamAPI.RunCallbacks in
    /// Update.
    /// </summary>
    private Callback<UserStatsReceived_t> userStatsReceivedCB;
    private Callback<UserStatsStored_t> userStatsStoredCB;
    private Callback<UserAchievementStored_t> userAchievementStoredCB;
    private Callback<DlcInstalled_t> dlcInstalledCB;
    private CallResult<EncryptedAppTicketResponse_t> EncryptedAppTicketResponseCB;
    private CallResult<SteamUGCQueryCompleted_t> UGCQueryCompletedCR;
    private CallResult<RemoteStoragePublishedFileUnsubscribed_t> UGCItemUnsubscribedCR;
    private CallResult<CreateItemResult_t> UGCCreateItemCR;
    private CallResult<SubmitItemUpdateResult_t> UGCSubmitItemCR;
    private Callback<ItemInstalled_t> UGCItemInstalledCB;
    private Callback<DownloadItemResult_t> UGCItemDownloadedCB;

    /// <summary>
    /// Each listener gets a reference to this instance; they are created at the end of Init and
    /// disposed in Shutdown before Galaxy itself shuts down.
    /// </summary>
    private NetworkSteamCrossListeners.AuthListener authListener;
    private NetworkSteamCrossListeners.LobbyCreatedListener lobbyCreatedListener;
    private NetworkSteamCrossListeners.LobbyEnteredListener lobbyEnteredListener;
    private NetworkSteamCrossListeners.LobbyLeftListener lobbyLeftListener;
    private NetworkSteamCrossListeners.LobbyMemberStateChangedListener lobbyMemberStateChangedListener;
    private NetworkSteamCrossListeners.LobbyMatchListListener lobbyMatchListListener;
    private NetworkSteamCrossListeners.LobbyDataListener lobbyDatatListener;
    private NetworkSteamCrossListeners.OperationalStateChangeListener operationalStateChangeListener;
    private NetworkSteamCrossListeners.EncryptedAppTicketListener encryptedAppTicketListener;
    private NetworkSteamCrossListeners.GameJoinRequestedListener gameJoinRequestedListener;

    public List<GameInfo> GameList
    {
        get { return gameList; }
    }

    public ulong LocalUserID
    {
        get { return localUserID; }
        set { localUserID = value; }
    }

    public GalaxyID CurrentLobbyID
    {
        get { return currentLobbyID; }
        set { currentLobbyID = value; }
    }

    public ulong HostUserID
    {
        get { return hostUserID; }
        set { hostUserID = value; }
    }

    public bool IsHost
    {
        get { return bHost; }
    }

    public string GameName
    {
        get { return gameName; }
        set { gameName = value; }
    }

    public string GameGalaxyType
    {
        get { return gameGalaxyType; }
        set { gameGalaxyType = value; }
    }

    public string GameGalaxySize
    {
        get { return gameGalaxySize; }
        set { gameGalaxySize = value; }
    }

    public string GameGalaxyAge
    {
        get { return gameGalaxyAge; }
        set { gameGalaxyAge = value; }
    }

    public bool CreatingLobby
    {
        set { bCreatingLobby = value; }
    }

    /// <summary>
    /// A repeat call after a successful Init returns true at once, without touching either SDK.
    /// </summary>
    public override bool Init()
    {
        if (initialized)
        {
            return true;
        }

        // The pack-size and DLL checks only log; startup carries on even when they fail.
        if (!Packsize.Test())
        {
            Client.LogError("[Steamworks.NET] Packsize Test returned false, the wrong version of Steamworks.NET is being run in this platform.");
        }

        if (!DllCheck.Test())
        {
            Client.LogError("[Steamworks.NET] DllCheck Test returned false, One or more of the Steamworks binaries seems to be the wrong version.");
        }

        // If SteamAPI.Init fails, initialized stays false and the method returns before any
        // callback or Galaxy setup, so the other guarded methods stay inert.
        initialized = SteamAPI.Init();
        if (initialized)
        {
            Client.Log("Steam successfully initialized. User : " + SteamFriends.GetPersonaName());
        }
        else
        {
            Client.LogWarning("SteamAPI.Init() failed or steam is in offline mode.");
            return false;
        }

        signedIn = SteamUser.BLoggedOn();

        if (m_SteamAPIWarningMessageHook == null)
        {
            // Set up our callback to receive warning messages from Steam.
            // You must launch with "-debug_steamapi" in the launch args to recieve warnings.
            m_SteamAPIWarningMessageHook = new SteamAPIWarningMessageHook_t(SteamAPIDebugTextHook);
            SteamClient.SetWarningMessageHook(m_SteamAPIWarningMessageHook);
        }

        // The CallResult has to exist before the ticket request below binds its call handle to it.
        EncryptedAppTicketResponseCB = CallResult<EncryptedAppTicketResponse_t>.Create(OnEncryptedAppTicketResponseCallback);

        userStatsReceivedCB = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
        userStatsStoredCB = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
        userAchievementStoredCB = Callback<UserAchievementStored_t>.Create(OnAchievementStored);
        dlcInstalledCB = Callback<DlcInstalled_t>.Create(OnDlcInstalled);

        UGCQueryCompletedCR = CallResult<SteamUGCQueryCompleted_t>.Create(OnUGCQueryCompleted);
        UGCItemUnsubscribedCR = CallResult<RemoteStoragePublishedFileUnsubscribed_t>.Create(OnUGCItemUnsubscribed);
        UGCCreateItemCR = CallResult<CreateItemResult_t>.Create(OnUGCCreateItem);
        UGCSubmitItemCR = CallResult<SubmitItemUpdateResult_t>.Create(OnUGCSubmitItem);
        UGCItemInstalledCB = Callback<ItemInstalled_t>.Create(OnUGCItemInstalled);
        UGCItemDownloadedCB = Callback<DownloadItemResult_t>.Create(OnUGCItemDownloaded);

        // Cleared so that Update requests stats afresh after a new Init.
        requestedStats = false;
        statsValid = false;

        try
        { 
            // Galaxy's native libraries are looked up in the Plugins folder under the Unity data
            // path.
            string dllpath = Application.dataPath + "/Plugins/";
            // The two strings before the path are each built by Get from two joined pieces,
            // shifted by the amount GetE returns. Galaxy must be started before the ticket
            // request, because the ticket's callback signs into Galaxy.
            GalaxyInstance.InitLocal(Get(GetA() + GetB(), GetE()), Get(GetC() + GetD(), GetE()), dllpath);
            // Requests a ticket with no extra data. The answer arrives in
            // OnEncryptedAppTicketResponseCallback once Update runs SteamAPI.RunCallbacks.
            SteamAPICall_t hSteamAPICall = SteamUser.RequestEncryptedAppTicket(null, 0);
            EncryptedAppTicketResponseCB.Set(hSteamAPICall);
        }
        catch (Exception e)
        {
            Debug.LogError("GalaxyError: " + e.ToString());
            // A Galaxy failure marks the whole layer uninitialized, and no listeners are created
            // on this path.
            initialized = false;
            return false;
        }

        // Created only after Galaxy has started; because initialized is true only when execution
        // gets past this point, Shutdown can dispose them without null checks.
        authListener = new NetworkSteamCrossListeners.AuthListener(this);
        lobbyCreatedListener = new NetworkSteamCrossListeners.LobbyCreatedListener(this);
        lobbyEnteredListener = new NetworkSteamCrossListeners.LobbyEnteredListener(this);
        lobbyLeftListener = new NetworkSteamCrossListeners.LobbyLeftListener(this);
        lobbyMemberStateChangedListener = new NetworkSteamCrossListeners.LobbyMemberStateChangedListener(this);
        lobbyMatchListListener = new NetworkSteamCrossListeners.LobbyMatchListListener(this);
        lobbyDatatListener = new NetworkSteamCrossListeners.LobbyDataListener(this);
        operationalStateChangeListener = new NetworkSteamCrossListeners.OperationalStateChangeListener(this);
        encryptedAppTicketListener = new NetworkSteamCrossListeners.EncryptedAppTicketListener(this);
        gameJoinRequestedListener = new NetworkSteamCrossListeners.GameJoinRequestedListener(this);

        localSteamUserID = SteamUser.GetSteamID().m_SteamID;

        return initialized;
    }

    /// <summary>
    /// On an OK result, the ticket is copied into a 1024-byte buffer, and ticketSize receives the
    /// length Steam wrote. That length goes to Galaxy SignIn along with the buffer and the Steam
    /// persona name. A non-OK result does nothing, and exceptions are logged, not rethrown.
    /// </summary>
    void OnEncryptedAppTicketResponseCallback(EncryptedAppTicketResponse_t data, bool bIOFailure)
    {
        try
        {
            if (data.m_eResult == EResult.k_EResultOK)
            {
                byte[] ticket = new byte[1024];
                uint ticketSize;
                SteamUser.GetEncryptedAppTicket(ticket, ticket.Length, out ticketSize);
                GalaxyInstance.User().SignIn(ticket, ticketSize, SteamFriends.GetPersonaName());
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log(e);
        }
    }

    /// <summary>
    /// Reads the name and ID from Galaxy, so its values are meaningful once the Galaxy sign-in
    /// begun in OnEncryptedAppTicketResponseCallback has succeeded.
    /// </summary>
    public void OnAuthSuccess()
    {
        localUserName = GalaxyInstance.Friends().GetPersonaName();
        localUserID = GalaxyInstance.User().GetGalaxyID().ToUint64();
    }

    /// <summary>
    /// Tears down in the reverse order of Init: listeners, then Galaxy, then Steam. A Galaxy
    /// exception is logged so Steam still shuts down, and clearing the flags lets Init run again.
    /// </summary>
    public override void Shutdown()
    {
        if (!initialized)
        {
            return;
        }

        authListener.Dispose();
        lobbyCreatedListener.Dispose();
        lobbyEnteredListener.Dispose();
        lobbyLeftListener.Dispose();
        lobbyMemberStateChangedListener.Dispose();
        lobbyMatchListListener.Dispose();
        lobbyDatatListener.Dispose();
        operationalStateChangeListener.Dispose();
        encryptedAppTicketListener.Dispose();
        gameJoinRequestedListener.Dispose();

        try
        {
            GalaxyInstance.Shutdown();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
        }

        SteamAPI.Shutdown();

        initialized = false;
        signedIn = false;
    }

    public override void Update()
    {
        if (!initialized)
        {
            return;
        }

        // Retried every frame until RequestCurrentStats returns true.
        if (!requestedStats)
        {
            requestedStats = SteamUserStats.RequestCurrentStats();
        }

        // Dispatches the Steam callbacks and call results registered in Init, including the ticket
        // response that leads to Galaxy sign-in.
        SteamAPI.RunCallbacks();

        try
        {
            // Lets Galaxy deliver pending events; an exception is logged so that packet draining
            // below still runs.
            GalaxyInstance.ProcessData();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
        }
        
        // Drains the queued P2P packets after both SDKs have processed their events.
        DispatchP2PPackets();
    }

    public override void Reset()
    {
        if (!initialized)
        {
            return;
        }

        // Connections close first, while bHost and currentLobbyID still hold their old values, so
        // CloseConnection still reports each disconnect to NetworkLayer as host or client.
        CloseAllConnections();

        bHost = false;

        if (currentLobbyID != null)
        {
            try
            {
                GalaxyInstance.Matchmaking().LeaveLobby(currentLobbyID);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
            }

            // Cleared even when leaving the lobby throws.
            currentLobbyID = null;
        }

        hostUserID = 0;
    }

    /// <summary>
    /// Refused while a creation request is pending. The flag is set before the asynchronous call,
    /// and once the request is sent only the outside setter clears it, so whoever handles the
    /// lobby-created result must reset CreatingLobby. Returns false when the request throws.
    /// </summary>
    public override bool CreateHost(string gameName, string gameGalaxyType, string gameGalaxySize, string gameGalaxyAge, bool isPrivate, int maxPlayers)
    {
        if (!initialized)
        {
            return false;
        }

        // Make sure stuffz not (still) creating a lobby
        if (bCreatingLobby)
        {
            return false;
        }

        bHost = true;

        // Stored before the asynchronous request, so the values are already in place when the
        // lobby-created result arrives; the public getters and UpdateGameConfig read the same
        // fields.
        this.gameName = gameName;
        this.gameGalaxyType = gameGalaxyType;
        this.gameGalaxySize = gameGalaxySize;
        this.gameGalaxyAge = gameGalaxyAge;

        this.bCreatingLobby = true;

        // We will be notified when the lobby is created, in LobbyCreatedListener
        try
        {
            GalaxyInstance.Matchmaking().CreateLobby(isPrivate ? LobbyType.LOBBY_TYPE_PRIVATE : LobbyType.LOBBY_TYPE_PUBLIC, (uint)maxPlayers);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
            this.bCreatingLobby = false;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Mirrors the pending-creation guard in CreateHost.
    /// </summary>
    public override bool CanCreateHost()
    {
        return !bCreatingLobby;
    }

    public override void CreateClient()
    {
    }

    public override void RefreshGameList()
    {
        if (!initialized)
        {
            return;
        }

        // We will be notified when the list returns, in LobbyMatchListListener
        // This is async and could take a normal delay to complete

        // Only search for matching version ours
        string gameVer = 2 + "." + 1;

        // gameVer concatenates to "2.1". Both filters apply to the next RequestLobbyList, so only
        // lobbies with exactly that version and state "open" are listed; StartGame's switch to
        // "started" takes a running game out of later searches.
        try
        {
            GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter("version", gameVer, LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter("state", "open", LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            GalaxyInstance.Matchmaking().RequestLobbyList();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
        }
    }

    public override List<GameInfo> GetGameList()
    {
        return gameList;
    }

    /// <summary>
    /// The return value is false on every path, including after the join request is sent, so it
    /// cannot signal that the request went out.
    /// </summary>
    public override bool Join(GameInfo gi)
    {
        if (!initialized)
        {
            return false;
        }

        // Sanity check
        if (gi.onlineLobbyID == 0)
        {
            return false;
        }

        // We will be notified whether lobby was entered OK, via LobbyEnteredListener
        try
        {
            GalaxyInstance.Matchmaking().JoinLobby(new GalaxyID(gi.onlineLobbyID));
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
        }

        return false;
    }

    /// <summary>
    /// Uses hostUserID directly, without the connection-table lookup that SendToClient does.
    /// </summary>
    public override bool SendToHost(Packet packet)
    {
        return SendP2P(hostUserID, packet);
    }

    /// <summary>
    /// An unknown connection ID resolves to zero through GetGalaxyUserID, which logs it, and
    /// nothing is sent.
    /// </summary>
    public override bool SendToClient(int connectionID, Packet packet)
    {
        ulong playerUserID = GetGalaxyUserID(connectionID);
        if (playerUserID == 0)
        {
            return false;
        }

        return SendP2P(playerUserID, packet);
    }

    /// <summary>
    /// The name comes from Steam, while GetPlayerID returns the Galaxy ID.
    /// </summary>
    public override string GetPlayerName()
    {
        return SteamFriends.GetPersonaName();
    }

    public override ulong GetPlayerID()
    {
        return localUserID;
    }

    public override void StartGame()
    {
        // Update info in the lobby so searching clients ignore this lobby
        if (bHost && currentLobbyID != null)
        {
            try
            {
                GalaxyInstance.Matchmaking().SetLobbyData(currentLobbyID, "state", "started");
                RefreshGameList();  // hack: update main menu browser...
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
            }
        }
    }

    public override void MigrateBecomeHost(List<Player> newClients)
    {
        Client.Log("MigrateBecomeHost");

        // The old host's connection is closed without reporting, so NetworkLayer gets no
        // host-disconnected event. If no such connection exists, GetConnectionID gives -1, and
        // CloseConnection logs an error and returns.
        CloseConnection(GetConnectionID(hostUserID, false), false);
        hostUserID = 0;
        bHost = true;

        // create client connections
        foreach (Player p in newClients)
        {
            // Skipping users already present keeps repeat migrations from adding a second entry
            // for the same user.
            if (!IsConnected(p.onlineUserID))
            {
                CreateConnection(p.onlineUserID);
            }
        }
    }

    public override void MigrateBecomeClient()
    {
        Client.Log("MigrateBecomeClient");

        bHost = false;

        // hostUserID is UNCHANGED, and host will do the same on its end.
    }

    /// <summary>
    /// Closes the old host's entry silently when one exists, then adds a table entry for the new
    /// host and reports a join to NetworkLayer. CreateConnection makes no SDK call; packets reach
    /// the host through SendP2P.
    /// </summary>
    public override void MigrateChangeHost(Player newHost)
    {
        Client.Log("MigrateChangeHost.  HostUserID = " + hostUserID);

        if (hostUserID != 0)
        {
            CloseConnection(GetConnectionID(hostUserID, false), false);
        }

        hostUserID = newHost.onlineUserID;

        Client.Log("MigrateChangeHost: should connect now to '" + hostUserID + "'");
        CreateConnection(hostUserID);

        // we will re-join the game, so broadcast as such
        NetworkLayer.Get().OnGameJoined();
    }

    public override void StopListening()
    {

    }

    public override void StorePlayerAddress(int connectionID, ref Player player)
    {
        // Connection ID 1 stands for the local player and never appears in the table, because
        // issued IDs start at 1000.
        if (connectionID == 1)
        {
            player.onlineUserID = localUserID;
        }
        else if (connections.ContainsKey(connectionID))
        {
            player.onlineUserID = connections[connectionID];
            Client.Log("Address for player " + player.name + " = " + player.onlineUserID);
        }
        else
        {
            Client.LogWarning("NetworkSteam.StorePlayerAddress: cannot store player address, connection is invalid.");
        }
    }

    public override void SetMaxPlayers(int maxPlayers)
    {
        if (!bHost || currentLobbyID == null)
        {
            return;
        }
    }

    /// <summary>
    /// Severity is ignored; every message is logged as a warning.
    /// </summary>
    static void SteamAPIDebugTextHook(int nSeverity, System.Text.StringBuilder pchDebugText)
    {
        Client.LogWarning(pchDebugText.ToString());
    }

    /// <summary>
    /// Serializes the packet with GameSerializer, copies the stream to an array and sends it
    /// reliably to the given Galaxy user. An exception counts as a failed send; failures are logged
    /// with the packet type, byte count and target, and return false.
    /// </summary>
    public bool SendP2P(ulong galaxyUserID, Packet packet)
    {
        using (MemoryStream ms = GameSerializer.ToStream(packet))
        {
            byte[] bytes = ms.ToArray();

            bool bSuccess = false;
            try
            {
                bSuccess = GalaxyInstance.Networking().SendP2PPacket(new GalaxyID(galaxyUserID), bytes, (uint)bytes.Length, P2PSendType.P2P_SEND_RELIABLE);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
                bSuccess = false;
            }

            if (!bSuccess)
            {
                Client.LogError("[NetworkGalaxy] : failed to send packet " + packet.GetType().ToString() + " size = " + bytes.Length + ", to user id: " + galaxyUserID);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Works in two steps. IsP2PPacketAvailable reports whether a packet is queued and its size,
    /// and the buffer is allocated at that size. ReadP2PPacket then fills the buffer and names the
    /// sender. Returns false when nothing is queued, on an SDK exception, or when deserialization
    /// fails; in that last case the packet has already been read and is lost.
    /// </summary>
    public bool ReceiveP2P(out Packet packet, out ulong userID)
    {
        // Default to error.
        packet = null;
        userID = 0;

        uint pcubMsgSize = 0;
        bool bSuccess = false;
        try
        {
            bSuccess = GalaxyInstance.Networking().IsP2PPacketAvailable(ref pcubMsgSize);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
            bSuccess = false;
        }

        if (!bSuccess)
        {
            return false;
        }

        byte[] buffer = new byte[pcubMsgSize];

        uint bytesRead = 0;
        GalaxyID remoteId = new GalaxyID();
        try
        {
            bSuccess = GalaxyInstance.Networking().ReadP2PPacket(buffer, pcubMsgSize, ref bytesRead, ref remoteId);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
            bSuccess = false;
        }

        if (!bSuccess)
        {
            return false;
        }

        using (MemoryStream ms = new MemoryStream(buffer))
        {
            try
            {
                packet = GameSerializer.FromStream<Packet>(ms);
                // Set only after deserialization succeeds, so on failure both out values keep
                // their defaults.
                userID = remoteId.ToUint64();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }
    }

    /// <summary>
    /// GameActions are logged with their action type; other packets are logged with their packet
    /// type.
    /// </summary>
    private void GotPacketDebug(Packet p)
    {
        if (p is GameAction)
        {
            Client.Log("Got GameAction from ConnectionID " + p.senderConnectionID + " Player " + p.senderPlayerID + " " + (p as GameAction).actionType);
        }
        else
        {
            Client.Log("Got Packet from ConnectionID " + p.senderConnectionID + " Player " + p.senderPlayerID + " " + p.packetType);
        }
    }

    /// <summary>
    /// The loop ends at the first false from ReceiveP2P, so a packet that fails to deserialize ends
    /// draining for this frame, and the rest wait for the next Update.
    /// </summary>
    void DispatchP2PPackets()
    {
        Packet packet;
        ulong userID;
        while (ReceiveP2P(out packet, out userID))
        {
            int connectionID = GetConnectionID(userID);

            // Packets from users with no connection entry are logged and dropped; the others get
            // their connection ID stamped before being forwarded.
            if (connectionID <= 0)
            {
                Client.LogError("got message from unknown user: " + userID);
            }
            else
            {
                packet.senderConnectionID = connectionID;
                NetworkLayer.Get().OnIncomingRemotePacket(connectionID, packet);
            }
        }
    }

    /// <summary>
    /// Adds a table entry only, with no SDK call. Each ID comes from the counter, so Dictionary.Add
    /// never meets a duplicate key: the first call returns 1000 and the second 1001.
    /// </summary>
    public int CreateConnection(ulong galaxyUserID)
    {
        int connectionID = connectionGlobalID++;
        Client.Log("NetworkGalaxy.CreateConnection for user '" + galaxyUserID + "' = " + connectionID);

        connections.Add(connectionID, galaxyUserID);

        return connectionID;
    }

    /// <summary>
    /// Unknown IDs, such as -1 from a failed lookup, are logged and ignored.
    /// </summary>
    public void CloseConnection(int connectionID, bool bReport = true)
    {
        if (!connections.ContainsKey(connectionID))
        {
            Client.LogError("cannot close connection, invalid connectionID : " + connectionID);
            return;
        }

        ulong userID = connections[connectionID];
        Client.Log("Closing connection for user '" + userID + "' = " + connectionID);

        connections.Remove(connectionID);

        // Reports only when bReport is set and a lobby is current. A host reports a client
        // disconnect unless the entry was its own user, and a client reports a host disconnect
        // only when the entry was the host.
        if (bReport && currentLobbyID != null)
        {
            if (bHost)
            {
                // client disconnected
                if (userID != localUserID)  // host sends a disconnection event to self, when leaving a game - discard it
                {
                    NetworkLayer.Get().OnClientDisconnected(connectionID);
                }
            }
            else
            {
                // host disconnected
                if (userID == hostUserID)
                {
                    NetworkLayer.Get().OnHostDisconnected();
                }
            }
        }
    }

    public void CloseAllConnections()
    {
        // The keys are copied first because CloseConnection removes entries, and changing a
        // Dictionary while it is being enumerated throws.
        List<int> connectionIDs = new List<int>(connections.Keys);

        foreach(int id in connectionIDs)
        {
            CloseConnection(id);
        }
    }

    /// <summary>
    /// Logs and returns 0 for an unknown ID; callers treat zero as no user.
    /// </summary>
    public ulong GetGalaxyUserID(int connectionID)
    {
        ulong steamUserID = 0;

        if (!connections.TryGetValue(connectionID, out steamUserID))
        {
            Client.LogError("Invalid connectionID: " + connectionID);
            return 0;
        }

        return steamUserID;
    }

    /// <summary>
    /// Scans the table linearly and returns the first connection ID mapped to the user, or -1 when
    /// there is none, logging only if bVerbose.
    /// </summary>
    public int GetConnectionID(ulong galaxyUserID, bool bVerbose = true)
    {
        foreach (KeyValuePair<int, ulong> kvp in connections)
        {
            if (kvp.Value == galaxyUserID)
            {
                return kvp.Key;
            }
        }

        if (bVerbose)
        {
            Client.LogError("cannot get connectionID for steamUserID: " + galaxyUserID);
        }
        return -1;
    }

    public bool IsConnected(ulong galaxyUserID)
    {
        // Uses the quiet lookup, so checking for an unknown user logs nothing.
        return (GetConnectionID(galaxyUserID, false) > 0);
    }

    public override void UpdateGameConfig(string galaxyType, string galaxySize, string galaxyAge)
    {
        // The local copies are always updated; a host also writes the three values as lobby data
        // under galaxyType, galaxySize and galaxyAge, logging any exception.
        this.gameGalaxyType = galaxyType;
        this.gameGalaxySize = galaxySize;
        this.gameGalaxyAge = galaxyAge;

        // only the host needs to notify others on a public lobby
        if (IsHost)
        {
            try
            {
                GalaxyInstance.Matchmaking().SetLobbyData(currentLobbyID, "galaxyType", this.GameGalaxyType);
                GalaxyInstance.Matchmaking().SetLobbyData(currentLobbyID, "galaxySize", this.GameGalaxySize);
                GalaxyInstance.Matchmaking().SetLobbyData(currentLobbyID, "galaxyAge", this.GameGalaxyAge);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
            }      
        }
    }
	
	public override void ShowInviteDialog()
	{		
		SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID());
	}

	public override bool IsLoggedOn()
	{
		// Requires a successful Init, a logon at Init time, and a live logon now.
		if (!initialized)
		{
			return false;
		}

		if (!signedIn)
		{
			return false;
		}

		return SteamUser.BLoggedOn();
	}

    /// <summary>
    /// Shifts each UTF-16 code unit of source by s. Results above 0xFFFF are brought back by
    /// subtracting 0xFFFF, and results below zero by adding it. Example with s = 3: 'A' (65)
    /// becomes 68, 'D'; with s = -3 it becomes 62, '&gt;'.
    /// </summary>
    string Get(string source, short s)
    {
        int max = Convert.ToInt32('\uffff');
        int min = Convert.ToInt32('\0');
        char[] chars = source.ToCharArray();
        for (int index = 0; index < chars.Length; index++)
        {
            int newChar = Convert.ToInt32(chars[index]) + s;
            if (newChar > max)
            {
                newChar = newChar - max;
            }
            else if (newChar < min)
            {
                newChar = newChar + max;
            }
            chars[index] = Convert.ToChar(newChar);
        }
        return new string(chars);
    }

    /// <summary>
    /// GetA through GetD each return a fixed piece; Init joins A with B and C with D before passing
    /// each result to Get.
    /// </summary>
    string GetA()
    {
        return "EIFIFBHC";
    }

    string GetB()
    {
        return "GJGJEJFGG";
    }

    string GetC()
    {
        return "CDusrBGrwwtvHtwABGCHGrCGJDH";
    }

    string GetD()
    {
        return "DCDHCEADwGsDGFAJtDIsrBJIsEAECBDtBrrFC";
    }

    short GetE()
    {
        // The shift for Get is the sine of a fixed constant, scaled by 10000, floored and negated,
        // then narrowed to short.
        int Value = -(int)Mathf.Floor(Mathf.Sin(0.0017453292F) * 10000F);
        return (short)Value;
    }

    // ------------------
    // Stats

    private void OnUserStatsReceived(UserStatsReceived_t pCallback)
    {
        // Ignored before Init finishes. For this app, an OK result marks stats usable, while a
        // failure is only logged and leaves statsValid unchanged; OnUserStatsStored also calls
        // this directly.
        if (!initialized)
        {
            return;
        }

        // we may get callbacks for other games' stats arriving, ignore them
        if ((ulong)SteamUtils.GetAppID() == pCallback.m_nGameID)
        {
            if (EResult.k_EResultOK == pCallback.m_eResult)
            {
                UnityEngine.Debug.Log("Received stats and achievements from Steam\n");
                statsValid = true;
            }
            else
            {
                UnityEngine.Debug.Log("RequestStats - failed, " + pCallback.m_eResult);
            }
        }
    }

    private void OnUserStatsStored(UserStatsStored_t pCallback)
    {
        // we may get callbacks for other games' stats arriving, ignore them
        if ((ulong)SteamUtils.GetAppID() == pCallback.m_nGameID)
        {
            // On InvalidParam, Steam has reverted some stats; the synthetic OK callback built
            // below for this app goes to OnUserStatsReceived, which sets statsValid true.
            if (EResult.k_EResultOK == pCallback.m_eResult)
            {
                UnityEngine.Debug.Log("StoreStats - success");
            }
            else if (EResult.k_EResultInvalidParam == pCallback.m_eResult)
            {
                // One or more stats we set broke a constraint. They've been reverted,
                // and we should re-iterate the values now to keep in sync.
                UnityEngine.Debug.Log("StoreStats - some failed to validate");
                // Fake up a callback here so that we re-load the values.
                UserStatsReceived_t callback = new UserStatsReceived_t();
                callback.m_eResult = EResult.k_EResultOK;
                callback.m_nGameID = (ulong)SteamUtils.GetAppID();
                OnUserStatsReceived(callback);
            }
            else
            {
                UnityEngine.Debug.Log("StoreStats - failed, " + pCallback.m_eResult);
            }
        }
    }

    private void OnAchievementStored(UserAchievementStored_t pCallback)
    {
        // we may get callbacks for other games' stats arriving, ignore them
        if ((ulong)SteamUtils.GetAppID() == pCallback.m_nGameID)
        {
            // A maximum progress of zero marks a full unlock; otherwise the callback reports
            // progress toward it.
            if (0 == pCallback.m_nMaxProgress)
            {
                UnityEngine.Debug.Log("Achievement '" + pCallback.m_rgchAchievementName + "' unlocked!");
            }
            else
            {
                UnityEngine.Debug.Log("Achievement '" + pCallback.m_rgchAchievementName + "' progress callback, (" + pCallback.m_nCurProgress + "," + pCallback.m_nMaxProgress + ")");
            }
        }
    }

    private void OnDlcInstalled(DlcInstalled_t data)
    {
        UnityEngine.Debug.Log("DLC: " + data.m_nAppID + " owned");
    }

    private void OnUGCQueryCompleted(SteamUGCQueryCompleted_t data, bool bIOFailure)
    {
        UnityEngine.Debug.Log("OnUGCQueryCompleted" + bIOFailure);

        // An I/O failure drops the result; otherwise the query data is handed to Client.
        if (bIOFailure)
        {
            return;
        }

        Client.Get().OnUGCQueryCompleted(data);
    }

    private void OnUGCItemUnsubscribed(RemoteStoragePublishedFileUnsubscribed_t data, bool bIOFailure)
    {
        // An I/O failure is ignored, and only an unsubscription for this app triggers a rescan
        // through CollectMods.
        if (bIOFailure)
        {
            return;
        }

        // is it us?
        if (data.m_nAppID != SteamUtils.GetAppID())
        {
            return;
        }

        // rescan mods folder
        Client.Get().CollectMods();
    }

    private void OnUGCCreateItem(CreateItemResult_t data, bool bIOFailure)
    {
        if (bIOFailure)
        {
            return;
        }

        // Insufficient privilege, timeout and not-logged-on results stop here, but any other
        // result, OK or not, reaches the mods UI state with the returned file ID when that state
        // exists.
        if (data.m_eResult != EResult.k_EResultOK)
        {
            // some error
            if (data.m_eResult == EResult.k_EResultInsufficientPrivilege) { return; }
            if (data.m_eResult == EResult.k_EResultTimeout) { return; }
            if (data.m_eResult == EResult.k_EResultNotLoggedOn) { return; }
        }

        UIStateMods uiStateMods = UIManager.Get().GetState<UIStateMods>(0, string.Empty);
        if (uiStateMods != null)
        {
            uiStateMods.OnCreateItem(data.m_nPublishedFileId);
        }
    }

    private void OnUGCSubmitItem(SubmitItemUpdateResult_t data, bool bIOFailure)
    {
        if (bIOFailure)
        {
            return;
        }

        if (data.m_eResult != EResult.k_EResultOK)
        {
            // some error
            if (data.m_eResult == EResult.k_EResultInsufficientPrivilege) { return; }
            if (data.m_eResult == EResult.k_EResultTimeout) { return; }
            if (data.m_eResult == EResult.k_EResultNotLoggedOn) { return; }
        }

        // This check returns on any non-OK result, so only OK results reach the mods UI.
        if (data.m_eResult != EResult.k_EResultOK)
        {
            return;
        }

        UIStateMods uiStateMods = UIManager.Get().GetState<UIStateMods>(0, string.Empty);
        if (uiStateMods != null)
        {
            uiStateMods.OnItemSubmitted(data);
        }
    }

    private void OnUGCItemInstalled(ItemInstalled_t data)
    {
        // is it us?
        if (data.m_unAppID != SteamUtils.GetAppID())
        {
            return;
        }

        // re-collect
        Client.Get().CollectMods();
    }

    private void OnUGCItemDownloaded(DownloadItemResult_t data)
    {
        // is it us?
        if (data.m_unAppID != SteamUtils.GetAppID())
        {
            return;
        }

        Client.Get().CollectMods();
    }

    public override bool CanSetAchievementsAndStats()
    {
        // Once true, it goes back to false only in Init.
        return (statsValid);
    }

    /// <summary>
    /// Returns false both when stats aren't ready and when the lookup fails, so false does not
    /// prove the achievement is locked.
    /// </summary>
    public override bool GetAchievement(string id)
    {
        if (!CanSetAchievementsAndStats())
        {
            return false;
        }

        bool achieved = false;
        bool bSuccess = SteamUserStats.GetAchievement(id, out achieved);

        if (!bSuccess)
        {
            Client.LogWarning("SteamUserStats.GetAchievement failed for Achievement " + id + "\nIs it registered in the Steam Partner site?");
        }

        return achieved;
    }

    public override void SetAchievement(string id)
    {
        // The setters do not check statsValid and discard Steam's return value.
        SteamUserStats.SetAchievement(id);
    }

    public override void SetStat(string name, float value)
    {
        SteamUserStats.SetStat(name, value);
    }

    public override void SetStat(string name, int value)
    {
        SteamUserStats.SetStat(name, value);
    }

    public override void UpdateAvgRateStat(string name, float sessionValue, double sessionLength)
    {
        SteamUserStats.UpdateAvgRateStat(name, sessionValue, sessionLength);
    }

    public override void GetStat(string name, out float value)
    {
        // The getters do not check statsValid; the out value comes straight from Steam.
        SteamUserStats.GetStat(name, out value);
    }

    public override void GetStat(string name, out int value)
    {
        SteamUserStats.GetStat(name, out value);
    }
    
    public override bool StoreStats()
    {
        // you need to call StoreStats to send stuffz to Steam servers
        // it will do nothing if not called after SetAchievement or similar
        return SteamUserStats.StoreStats();
    }

    public override bool ResetStats(bool achievementsToo)
    {
        // achievementsToo also clears achievements, and the result is Steam's own return value.
        return SteamUserStats.ResetAllStats(achievementsToo);
    }

    public override bool IsDlcInstalled(uint id)
    {
        // WARNING: your game should not rely on this to grant features, as the check is easily cracked to return a false positive.
        return SteamApps.BIsDlcInstalled(new AppId_t(id));
    }

    public void SendUGCQuery(UGCQueryHandle_t query)
    {
        // These workshop methods each start an asynchronous Steam call and bind its handle to the
        // matching CallResult created in Init, so they need Init to have run; results arrive
        // during Update.
        SteamAPICall_t hSteamAPICall = SteamUGC.SendQueryUGCRequest(query);
        UGCQueryCompletedCR.Set(hSteamAPICall);
    }

    public void UnsubscribeItem(ulong id)
    {
        SteamAPICall_t hSteamAPICall = SteamUGC.UnsubscribeItem(new PublishedFileId_t(id));
        UGCItemUnsubscribedCR.Set(hSteamAPICall);
    }

    public void CreateItem()
    {
        // Creates a community-type workshop item for the running app; OnUGCCreateItem receives the
        // new file ID.
        SteamAPICall_t hSteamAPICall = SteamUGC.CreateItem(SteamUtils.GetAppID(), EWorkshopFileType.k_EWorkshopFileTypeCommunity);
        UGCCreateItemCR.Set(hSteamAPICall);
    }

    public void SubmitItem(UGCUpdateHandle_t handle, string changeNote)
    {
        SteamAPICall_t hSteamAPICall = SteamUGC.SubmitItemUpdate(handle, changeNote);
        UGCSubmitItemCR.Set(hSteamAPICall);
    }
}
