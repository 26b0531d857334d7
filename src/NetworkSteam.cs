/*
 * Implements the INetwork contract on top of Steamworks: lobbies handle matchmaking, Steam P2P
 * packets carry game traffic, and there are wrappers for stats, achievements, DLC and Workshop
 * items. Init starts the Steam API and registers the callback and call-result handlers. Update
 * must then run every frame, because Steam delivers its responses to the On* handlers only inside
 * SteamAPI.RunCallbacks, and incoming packets are drained there too. Game code addresses peers by
 * integer connection IDs, which the connections dictionary maps to Steam user IDs. Handlers add
 * and remove those entries as lobby members come and go, and bHost, currentLobbyID and hostUserID
 * decide which disconnect event gets reported.
 */
using Backend.Core;
using Steamworks;
using System.Collections.Generic;
using System.IO;

public class NetworkSteam : INetwork
{
    SteamAPIWarningMessageHook_t m_SteamAPIWarningMessageHook;
    /// <summary>
    /// Set only by a successful SteamAPI.Init; every Steam-facing entry point that checks it does
    /// nothing until it is true.
    /// </summary>
    bool initialized;
    /// <summary>
    /// Logon state captured once during Init; IsLoggedOn requires it and then also asks Steam for
    /// the live state.
    /// </summary>
    bool signedIn;
    ulong localUserID;
    /// <summary>
    /// Steam ID of the lobby this client is in, or 0 for none; several methods use 0 as "no game
    /// active" and skip lobby calls or disconnect reporting.
    /// </summary>
    ulong currentLobbyID;
    /// <summary>
    /// Steam user ID of the current host as seen by a client, or 0; SendToHost sends to this ID, so
    /// it must be set before host traffic starts.
    /// </summary>
    ulong hostUserID;
    bool bHost;
    string gameName;
    /// <summary>
    /// Set by CreateHost and cleared by OnLobbyCreated, so only one lobby creation can be pending
    /// at a time.
    /// </summary>
    bool bCreatingLobby;
    /// <summary>
    /// Becomes true once RequestCurrentStats accepts the request; Update keeps retrying until then.
    /// </summary>
    bool requestedStats;
    /// <summary>
    /// Set when Steam returns this app's stats; CanSetAchievementsAndStats reports it, so stat
    /// writes should wait for it.
    /// </summary>
    bool statsValid;

    /// <summary>
    /// Handler objects are kept in fields so they stay referenced for as long as this instance
    /// needs the Steam events.
    /// </summary>
    Callback<LobbyCreated_t> LobbyCreatedCB;
    Callback<LobbyEnter_t> LobbyEnterCB;
    Callback<LobbyChatUpdate_t> LobbyChatUpdateCB;
    Callback<LobbyKicked_t> LobbyKickedCB;
    Callback<LobbyMatchList_t> LobbyMatchListCB;
    Callback<P2PSessionRequest_t> P2PSessionRequestCB;
    Callback<P2PSessionConnectFail_t> P2PSessionConnectFailCB;
    Callback<SocketStatusCallback_t> SocketStatusCallbackCB;
    Callback<GameLobbyJoinRequested_t> GameLobbyJoinRequestedCB;
    Callback<UserStatsReceived_t> userStatsReceivedCB;
    Callback<UserStatsStored_t> userStatsStoredCB;
    Callback<UserAchievementStored_t> userAchievementStoredCB;
    Callback<DlcInstalled_t> dlcInstalledCB;
    /// <summary>
    /// Call results only fire for the specific API call handle passed to Set, unlike the broadcast
    /// callbacks above.
    /// </summary>
    CallResult<SteamUGCQueryCompleted_t> UGCQueryCompletedCR;
    CallResult<RemoteStoragePublishedFileUnsubscribed_t> UGCItemUnsubscribedCR;
    CallResult<CreateItemResult_t> UGCCreateItemCR;
    CallResult<SubmitItemUpdateResult_t> UGCSubmitItemCR;
    Callback<ItemInstalled_t> UGCItemInstalledCB;
    Callback<DownloadItemResult_t> UGCItemDownloadedCB;

    List<GameInfo> gameList = new List<GameInfo>();
    /// <summary>
    /// Maps game-level connection ID to remote Steam user ID; a user normally has one entry, and
    /// GetConnectionID returns the first match.
    /// </summary>
    Dictionary<int, ulong> connections = new Dictionary<int, ulong>();
    /// <summary>
    /// Next connection ID to hand out; starting at 1000 keeps real IDs clear of 1 (the local player
    /// in StorePlayerAddress) and of the -1 "not found" result, so "&gt; 0" means connected.
    /// </summary>
    int connectionGlobalID = 1000;
    /// <summary>
    /// Galaxy settings are cached so OnLobbyEnter can publish them once the lobby exists, and so
    /// UpdateGameConfig can update them later.
    /// </summary>
    string gameGalaxyType = string.Empty;
    string gameGalaxySize = string.Empty;
    string gameGalaxyAge = string.Empty;

    /// <summary>
    /// Repeat calls return true at once without registering handlers again; on failure it returns
    /// false before any handler is registered, so no Steam events are delivered.
    /// </summary>
    public override bool Init()
    {
        if (initialized)
        {
            return true;
        }

        // These methods can be used to check that you are calling the API properly.
        if (!Packsize.Test())
        {
            // The checks only log; initialization continues even when they fail.
            Client.LogError("[Steamworks.NET] Packsize Test returned false, the wrong version of Steamworks.NET is being run in this platform.");
        }

        if (!DllCheck.Test())
        {
            Client.LogError("[Steamworks.NET] DllCheck Test returned false, One or more of the Steamworks binaries seems to be the wrong version.");
        }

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

        // Read before anything else uses it, because multiplayer availability and the OnLoggedOn
        // notification below both depend on it.
        signedIn = SteamUser.BLoggedOn();

        // The null check keeps the hook from being installed twice.
        if (m_SteamAPIWarningMessageHook == null)
        {
            // Set up our callback to receive warning messages from Steam.
            // You must launch with "-debug_steamapi" in the launch args to receive warnings.
            m_SteamAPIWarningMessageHook = new SteamAPIWarningMessageHook_t(SteamAPIDebugTextHook);
            SteamClient.SetWarningMessageHook(m_SteamAPIWarningMessageHook);
        }

        localUserID = SteamUser.GetSteamID().m_SteamID;

        #region Callbacks
        LobbyCreatedCB = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
        LobbyEnterCB = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
        LobbyChatUpdateCB = Callback<LobbyChatUpdate_t>.Create(OnLobbyChatUpdate);
        LobbyKickedCB = Callback<LobbyKicked_t>.Create(OnLobbyKicked);
        LobbyMatchListCB = Callback<LobbyMatchList_t>.Create(OnLobbyMatchList);
        P2PSessionRequestCB = Callback<P2PSessionRequest_t>.Create(OnP2PSessionRequest);
        P2PSessionConnectFailCB = Callback<P2PSessionConnectFail_t>.Create(OnP2PSessionConnectFail);
        SocketStatusCallbackCB = Callback<SocketStatusCallback_t>.Create(OnSocketStatusCallback);
        GameLobbyJoinRequestedCB = Callback<GameLobbyJoinRequested_t>.Create(OnGameLobbyJoinRequested);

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
        #endregion

        // Stats are not requested here; Update asks for them on its first frames, and statsValid
        // stays false until OnUserStatsReceived confirms them.
        requestedStats = false;
        statsValid = false;
        Client.Get().multiplayerAvailable = signedIn;

		if (signedIn)
			NetworkLayer.Get ().OnLoggedOn ();
        
        return initialized;
    }

    public override void Shutdown()
    {
        if (!initialized)
        {
            return;
        }

        // Handlers stay registered, but with initialized false Update stops running callbacks, so
        // none fire.
        SteamAPI.Shutdown();
        initialized = false;
        signedIn = false;
    }

    public override void Update()
    {
        if (!initialized)
            return;

        // RequestCurrentStats can return false, for example before the user is logged on, so the
        // request is repeated each frame until Steam accepts it.
        if (!requestedStats)
        {
            requestedStats = SteamUserStats.RequestCurrentStats();
        }

        // Run Steam client callbacks
        SteamAPI.RunCallbacks();

        // Runs after RunCallbacks, so connections created or accepted by this frame's lobby and
        // session events already exist when packets are matched to senders.
        DispatchP2PPackets();
    }

    public override void Reset()
    {
        // Connections are closed while bHost and currentLobbyID still hold their old values,
        // because CloseConnection uses them to decide whether to report a client or host
        // disconnect; clearing them first would silence those reports.
        CloseAllConnections();

        bHost = false;
        
        if (currentLobbyID != 0)
        {
            SteamMatchmaking.LeaveLobby(new CSteamID(currentLobbyID));
            currentLobbyID = 0;
        }
        hostUserID = 0;
    }

    /// <summary>
    /// Only starts the asynchronous lobby creation and returns true; success or failure arrives in
    /// OnLobbyCreated, and the lobby metadata is written in OnLobbyEnter. A second call made while
    /// creation is pending returns false.
    /// </summary>
    public override bool CreateHost(string gameName, string gameGalaxyType, string gameGalaxySize, string gameGalaxyAge, bool isPrivate, int maxPlayers)
    {
        if (bCreatingLobby)
            return false;
        bHost = true;
        this.gameName = gameName;
        this.gameGalaxyType = gameGalaxyType;
        this.gameGalaxySize = gameGalaxySize;
        this.gameGalaxyAge = gameGalaxyAge;
        bCreatingLobby = true;
        // Private games become friends-only lobbies, so they never show up in public lobby
        // searches.
        SteamMatchmaking.CreateLobby(isPrivate ? ELobbyType.k_ELobbyTypeFriendsOnly : ELobbyType.k_ELobbyTypePublic, maxPlayers);
        return true;
    }

    public override bool CanCreateHost()
    {
        return !bCreatingLobby;
    }

    public override void CreateClient()
    {

    }

    public override void RefreshGameList()
    {
        // Builds the string "2.1"; it must equal the value OnLobbyEnter writes under "version", or
        // hosts and searchers will never match.
        string instanceVersion = 2 + "." + 1;
        SteamMatchmaking.AddRequestLobbyListStringFilter("version", instanceVersion, ELobbyComparison.k_ELobbyComparisonEqual);
        // Only lobbies still marked "open" are returned; StartGame changes the mark to "started",
        // which removes running games from the list.
        SteamMatchmaking.AddRequestLobbyListStringFilter("state", "open", ELobbyComparison.k_ELobbyComparisonEqual);
        SteamMatchmaking.AddRequestLobbyListResultCountFilter(25);
        // Results arrive asynchronously in OnLobbyMatchList, which replaces gameList; GetGameList
        // returns whatever the last completed search produced.
        SteamMatchmaking.RequestLobbyList();
    }

    public override List<GameInfo> GetGameList()
    {
        return gameList;
    }

    /// <summary>
    /// Needs only onlineLobbyID, so the bare GameInfo built in OnGameLobbyJoinRequested is enough.
    /// It returns false even when the join is requested; the real outcome comes through
    /// OnLobbyEnter.
    /// </summary>
    public override bool Join(GameInfo gi)
    {
        if (gi.onlineLobbyID == 0)
        {
            return false;
        }
        SteamMatchmaking.JoinLobby(new CSteamID(gi.onlineLobbyID));
        return false;
    }

    public override bool SendToHost(Packet packet)
    {
        return SendP2P(hostUserID, packet);
    }

    /// <summary>
    /// An unknown connection ID makes GetSteamUserID log and return 0, and nothing is sent.
    /// </summary>
    public override bool SendToClient(int connectionID, Packet packet)
    {
        ulong steamUserID = GetSteamUserID(connectionID);
        if (steamUserID == 0)
        {
            return false;
        }
        return SendP2P(steamUserID, packet);
    }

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
        if (bHost && currentLobbyID != 0)
        {
            SteamMatchmaking.SetLobbyData(new CSteamID(currentLobbyID), "state", "started");
        }
    }

    /// <summary>
    /// Drops the link to the departed host without reporting it (bReport false), then connects to
    /// each listed client not already connected. With hostUserID already 0 or unmapped,
    /// CloseConnection just logs and returns.
    /// </summary>
    public override void MigrateBecomeHost(System.Collections.Generic.List<Player> newClients)
    {
        CloseConnection(GetConnectionID(hostUserID, false), false);
        
        hostUserID = 0;
        bHost = true;
        foreach (Player c in newClients)
        {
            if (IsConnected(c.onlineUserID))
            {
                // maintain connection to the existing clients..
            }
            else
            {
                CreateConnection(c.onlineUserID);
            }
        }
    }

    public override void MigrateBecomeClient()
    {
        bHost = false;
    }

    /// <summary>
    /// The old host connection is closed quietly before the new one is created, so no
    /// OnHostDisconnected fires during migration; OnGameJoined then tells the layer the client is
    /// attached to the new host.
    /// </summary>
    public override void MigrateChangeHost(Player newHost)
    {
        Client.Log("MigrateChangeHost. HostUserID = " + hostUserID);
        
        if (hostUserID != 0)
            CloseConnection(GetConnectionID(hostUserID, false), false);

        hostUserID = newHost.onlineUserID;
        Client.Log("MigrateChangeHost: should connect now to '" + SteamFriends.GetFriendPersonaName(new CSteamID(hostUserID)) + "'");
        CreateConnection(hostUserID);

        NetworkLayer.Get().OnGameJoined();
    }

    public override void StopListening()
    {
        
    }

    /// <summary>
    /// Connection ID 1 is treated as the local player and gets this user's own Steam ID; other IDs
    /// are looked up in connections, and an unknown one leaves the player unchanged.
    /// </summary>
    public override void StorePlayerAddress(int connectionID, ref Player player)
    {
        if (connectionID == 1)
        {
            player.onlineUserID = localUserID;
            return;
        }

        if (!connections.ContainsKey(connectionID))
        {
            Client.LogWarning("NetworkSteam.StorePlayerAddress: cannot store player address, connection is invalid.");
            return;
        }

        player.onlineUserID = connections[connectionID];
        Client.Log("Address for player " + player.name + " = " + player.onlineUserID);
    }

    /// <summary>
    /// Only the host that owns a live lobby changes its member limit.
    /// </summary>
    public override void SetMaxPlayers(int maxPlayers)
    {
        if (!bHost || currentLobbyID == 0)
            return;

        SteamMatchmaking.SetLobbyMemberLimit(new CSteamID(currentLobbyID), maxPlayers);
    }

    /// <summary>
    /// Severity is ignored; every Steam warning is logged at warning level.
    /// </summary>
    static void SteamAPIDebugTextHook(int nSeverity, System.Text.StringBuilder pchDebugText)
    {
        Client.LogWarning(pchDebugText.ToString());
    }

    /// <summary>
    /// Serializes the packet with GameSerializer and sends it over Steam's reliable P2P channel;
    /// returns false only when Steam refuses the send.
    /// </summary>
    public bool SendP2P(ulong userID, Packet packet)
    {
        using (MemoryStream ms = GameSerializer.ToStream<Packet>(packet))
        {
            byte[] bytes = ms.ToArray();
            bool sendSucceeded = SteamNetworking.SendP2PPacket(new CSteamID(userID), bytes, (uint)bytes.Length, EP2PSend.k_EP2PSendReliable);
            if (!sendSucceeded)
            {
                Client.LogError("[Steam Online] : failed to send packet " + packet.GetType().ToString() + " size = " + bytes.Length + ", to user id: " + userID);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reads at most one pending packet: the size query sizes the buffer, then the read fills it
    /// and reports the sender. Returns false when nothing is queued, the read fails, or
    /// deserialization throws. In those cases packet stays null and userID stays 0.
    /// </summary>
    public bool ReceiveP2P(out Packet packet, out ulong userID)
    {
        packet = null;
        userID = 0;

        uint messageSize;
        bool bReceived = SteamNetworking.IsP2PPacketAvailable(out messageSize);
        if (!bReceived)
        {
            return false;
        }

        byte[] bytes = new byte[messageSize];
        uint bytesRead;
        CSteamID steamIDRemote;
        bReceived = SteamNetworking.ReadP2PPacket(bytes, messageSize, out bytesRead, out steamIDRemote);
        if (!bReceived)
        {
            return false;
        }

        using (MemoryStream ms = new MemoryStream(bytes))
        {
            try
            {
                packet = GameSerializer.FromStream<Packet>(ms);
                userID = steamIDRemote.m_SteamID;
                return true;
            }
            catch (System.Exception e)
            {
                // A bad payload is logged and reported as "no packet", which also ends this
                // frame's DispatchP2PPackets loop; packets still queued are read on the next
                // Update.
                UnityEngine.Debug.LogException(e);                
                return false;
            }
        }
    }

    void GotPacketDebug(Packet p)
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
    /// Drains every queued packet each frame, tags each with the sender's connection ID, and
    /// forwards it to NetworkLayer; packets from Steam users with no connection entry are logged
    /// and dropped.
    /// </summary>
    void DispatchP2PPackets()
    {
        Packet packet;
        ulong senderUserID;
        while (ReceiveP2P(out packet, out senderUserID))
        {
            int connectionID = GetConnectionID(senderUserID);

            if (connectionID > 0)
            {
                packet.senderConnectionID = connectionID;

                NetworkLayer.Get().OnIncomingRemotePacket(connectionID, packet);
            }else
            {
                Client.LogError("got message from unknown user: "+senderUserID+" ("+SteamFriends.GetFriendPersonaName(new CSteamID(senderUserID)));
            }
        }
    }

    /// <summary>
    /// Hands out sequential IDs: the first connection gets 1000 and the next 1001. Adding only
    /// stores the mapping; the P2P session itself opens on the first send or an accepted session
    /// request.
    /// </summary>
    int CreateConnection(ulong steamUserID)
    {
        int connectionID = connectionGlobalID++;
        Client.Log("NetworkSteam.CreateConnection for user '"+SteamFriends.GetFriendPersonaName(new CSteamID(steamUserID))+"' = " + connectionID);

        connections.Add(connectionID, steamUserID);
        return connectionID;
    }

    /// <summary>
    /// Removes the mapping before closing the Steam session, then reports the loss only when
    /// bReport is set and a lobby is active. A host reports lost clients other than itself, while a
    /// client reports only the loss of its host.
    /// </summary>
    void CloseConnection(int connectionID, bool bReport = true)
    {
        if (!connections.ContainsKey(connectionID))
        {
            Client.LogError("cannot close connection, invalid connectionID : " + connectionID);
            return;
        }

        CSteamID steamUserID = new CSteamID(connections[connectionID]);
        Client.Log("Closing connection for user '" + SteamFriends.GetFriendPersonaName(steamUserID) + "' = " + connectionID);
        connections.Remove(connectionID);

        SteamNetworking.CloseP2PSessionWithUser(steamUserID);

        if (bReport && currentLobbyID != 0)
        {
            if (bHost)
            {
                if (steamUserID.m_SteamID != localUserID)
                {
                    NetworkLayer.Get().OnClientDisconnected(connectionID);
                }
            }
            else
            {
                if (steamUserID.m_SteamID == hostUserID)
                {
                    NetworkLayer.Get().OnHostDisconnected();
                }
            }
        }
    }

    /// <summary>
    /// Iterates over a copy of the keys because CloseConnection removes entries, and changing a
    /// dictionary while enumerating it throws.
    /// </summary>
    void CloseAllConnections()
    {
        List<int> connectionsCopy = new List<int>(connections.Keys);
        foreach (int conn in connectionsCopy)
        {
            CloseConnection(conn);
        }
    }

    /// <summary>
    /// Returns 0 for unknown IDs; callers treat 0 as "no user".
    /// </summary>
    ulong GetSteamUserID(int connectionID)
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
    /// A linear scan over all connections that returns -1 when the user has none; bVerbose false
    /// suppresses the error log for callers that expect misses.
    /// </summary>
    int GetConnectionID(ulong steamUserID, bool bVerbose = true)
    {
        foreach (KeyValuePair<int, ulong> kvp in connections)
        {
            if (kvp.Value == steamUserID)
            {
                return kvp.Key;
            }
        }

        if (bVerbose)
        {
            Client.LogError("cannot get connectionID for steamUserID: " + steamUserID);
        }

        return -1;
    }

    bool IsConnected(ulong steamUserID)
    {
        return GetConnectionID(steamUserID, false) > 0;
    }

    /// <summary>
    /// Clears the pending flag first so CanCreateHost allows a retry even after a failure.
    /// </summary>
    private void OnLobbyCreated(LobbyCreated_t data)
    {
        bCreatingLobby = false;
        Client.Log("NetworkSteam.OnLobbyCreated: " + data.m_eResult);
        if (data.m_eResult == EResult.k_EResultOK)
        {
            Client.Get().OnCreateSucceeded();
        }else
        {
            Client.Get().OnCreateFailed();
        }
    }

    /// <summary>
    /// The lobby ID is stored before the result is checked, so currentLobbyID is set even on a
    /// failed entry.
    /// </summary>
    private void OnLobbyEnter(LobbyEnter_t data)
    {
        Client.Log("NetworkSteam.OnLobbyEnter");
        currentLobbyID = data.m_ulSteamIDLobby;
        CSteamID lobbyID = new CSteamID(currentLobbyID);

        // The response is compared for equality with Success.
        bool success = (data.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess);

        if (!success)
        {
			Client.Get().OnJoinFailed(PacketKick.Reason.Unknown);
            return;
        }

        // The host publishes the lobby's searchable metadata here, once the lobby exists; the
        // "version" and "state" values are the ones RefreshGameList filters on.
        if (bHost)
        {
			// A missing name falls back to a localized lobby name built from the player's Steam
			// persona name.
			if (gameName == null || gameName.Length == 0)
			{         
				gameName = StringEnrichment.Format (Localization.Get ().GetText ("FE_MULTIPLAYER_LOBBY_NAME"), NetworkLayer.GetSecurePlayerName(SteamFriends.GetPersonaName () ));
			}
            SteamMatchmaking.SetLobbyData(lobbyID, "name", gameName);
            SteamMatchmaking.SetLobbyData(lobbyID, "galaxyType", gameGalaxyType);
            SteamMatchmaking.SetLobbyData(lobbyID, "galaxySize", gameGalaxySize);
            SteamMatchmaking.SetLobbyData(lobbyID, "galaxyAge", gameGalaxyAge);
            SteamMatchmaking.SetLobbyData(lobbyID, "state", "open");

            string instanceVersion = 2 + "." + 1;
            SteamMatchmaking.SetLobbyData(lobbyID, "version", instanceVersion);
        }
        else
        {
            // A joining client treats the lobby owner as host and creates a connection to it, so
            // SendToHost has a target before the host's first packets arrive.
            hostUserID = (ulong)SteamMatchmaking.GetLobbyOwner(lobbyID);
            CreateConnection(hostUserID);

            NetworkLayer.Get().OnGameJoined();
            // wait for packets AllocatePlayer for us.
        }
    }

    /// <summary>
    /// Data from any lobby other than the current one is ignored. On the host, a member entering
    /// gets a connection and an OnClientConnected report. For any member who left, disconnected,
    /// was kicked or was banned, OnPlayerLeft fires first, then the local lobby is cleared or the
    /// remote connection is closed.
    /// </summary>
    private void OnLobbyChatUpdate(LobbyChatUpdate_t data)
    {
        ulong userChanged = data.m_ulSteamIDUserChanged;
        EChatMemberStateChange state = (EChatMemberStateChange)data.m_rgfChatMemberStateChange;
        Client.Log("NetworkSteam.OnLobbyChatUpdate: user ' " + SteamFriends.GetFriendPersonaName(new CSteamID(userChanged)) + " " + state);

        if (currentLobbyID != data.m_ulSteamIDLobby)
        {
            Client.LogWarning("Got lobby update from an unknown lobby.");
            //shouldn't happen
            return;
        }

        // The IsConnected check below stops a repeated "entered" event from creating a second
        // connection for the same user.
        if (bHost && state == EChatMemberStateChange.k_EChatMemberStateChangeEntered)
        {
            if (!IsConnected(userChanged))
            {
                // create the connection, then add player.. 
                int connectionID = CreateConnection(userChanged);
                Client.Log("A new user has joined the game: " + connectionID);

                NetworkLayer.Get().OnClientConnected(connectionID);
            }
            
            return;
        }

        bool bUserLeft = state == EChatMemberStateChange.k_EChatMemberStateChangeLeft || state == EChatMemberStateChange.k_EChatMemberStateChangeDisconnected || state == EChatMemberStateChange.k_EChatMemberStateChangeKicked || state == EChatMemberStateChange.k_EChatMemberStateChangeBanned;
        if (bUserLeft)
        {
            NetworkLayer.Get().OnPlayerLeft(userChanged);

            // When the local user is the one removed, the lobby is only marked as gone; the
            // connections stay until Reset.
            if (userChanged == localUserID)
            {
                this.currentLobbyID = 0;
                //lost connection to the game..
            }
            else if (userChanged != localUserID && IsConnected(userChanged))
            {
                int connectionID = GetConnectionID(userChanged);
                // Closing here reports the loss, so the host sees OnClientDisconnected or a client
                // sees OnHostDisconnected, depending on who left.
                CloseConnection(connectionID);
            }
            
            return;
        }    
    }

    /// <summary>
    /// Only the current lobby's kick is acted on, and it clears currentLobbyID; with that at 0,
    /// later CloseConnection calls report no disconnects.
    /// </summary>
    private void OnLobbyKicked(LobbyKicked_t data)
    {
        Client.Log("NetworkSteam.OnLobbyKicked");
        if (currentLobbyID != data.m_ulSteamIDLobby)
        {
            Client.LogWarning("Got lobby kicked from an unknown lobby.");
            //shouldn't happen
            return;
        }
        currentLobbyID = 0;
    }

    /// <summary>
    /// Rebuilds gameList from scratch for each completed search, reading each lobby's metadata
    /// through its index, then notifies NetworkLayer once.
    /// </summary>
    private void OnLobbyMatchList(LobbyMatchList_t data)
    {
        gameList.Clear();
        for (int i = 0; i < (int)data.m_nLobbiesMatching; i++)
        {
            CSteamID lobbyID = SteamMatchmaking.GetLobbyByIndex(i);
            if (lobbyID.m_SteamID == 0)
                continue;
            GameInfo gi = new GameInfo();
            // The ID comes from the result index: the lobby at index 2 gets 10002. Skipped zero
            // lobby IDs leave gaps in the sequence.
            gi.gameID = 10000 + i;
            gi.name = SteamMatchmaking.GetLobbyData(lobbyID, "name");
            gi.galaxyType = SteamMatchmaking.GetLobbyData(lobbyID, "galaxyType");
            gi.galaxySize = SteamMatchmaking.GetLobbyData(lobbyID, "galaxySize");
            gi.galaxyAge = SteamMatchmaking.GetLobbyData(lobbyID, "galaxyAge");
            gi.hostAddress = null;
            gi.connectedPlayers = SteamMatchmaking.GetNumLobbyMembers(lobbyID);
            gi.isLAN = false;
            gi.onlineLobbyID = lobbyID.m_SteamID;
            gi.maxPlayers = SteamMatchmaking.GetLobbyMemberLimit(lobbyID);

            gameList.Add(gi);
        }
        
        NetworkLayer.Get().OnGameListUpdated();
    }

	/// <summary>
	/// Accepts a P2P session only while in a lobby and only from users who already have a
	/// connection entry, which is why host and client create connections before traffic flows.
	/// </summary>
	private void OnP2PSessionRequest(P2PSessionRequest_t data)
    {
        string friendName = SteamFriends.GetFriendPersonaName(data.m_steamIDRemote);
        if (currentLobbyID == 0)
        {
            Client.LogWarning("NetworkSteam.OnP2PSessionRequest: ignoring session request for user '"+friendName+"'. No game is currently active.");
            return;
        }

        // make sure that that user has an established connection
        if (GetConnectionID(data.m_steamIDRemote.m_SteamID) == -1)
        {
            Client.LogWarning("NetworkSteam.OnP2PSessionRequest: ignoring session request for user '" + friendName + "'. User is not in connection list.");
            return;
        }

        Client.Log("NetworkSteam.OnP2PSessionRequest: accepting connection for user '" + friendName + "'");
        SteamNetworking.AcceptP2PSessionWithUser(data.m_steamIDRemote);
    }

    /// <summary>
    /// A failed session to a known user closes that connection with reporting on, which raises the
    /// matching disconnect event.
    /// </summary>
    private void OnP2PSessionConnectFail(P2PSessionConnectFail_t data)
    {
        EP2PSessionError error = (EP2PSessionError)data.m_eP2PSessionError;
        Client.LogWarning("NetworkSteam.OnP2PSessionConnectFail for user '"+SteamFriends.GetFriendPersonaName(data.m_steamIDRemote)+"': " + error);

        ulong userID = data.m_steamIDRemote.m_SteamID;
        if (IsConnected(userID))
        {
            CloseConnection(GetConnectionID(userID));
        }
    }

    private void OnSocketStatusCallback(SocketStatusCallback_t data)
    {
        Client.Log("NetworkSteam.OnSocketStatusCallback");
    }

    /// <summary>
    /// Forwards a join request from outside the game with only the lobby ID filled in; NetworkLayer
    /// decides whether to call Join.
    /// </summary>
    private void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t data)
    {
        Client.Log("NetworkSteam.OnGameLobbyJoinRequested");
        GameInfo gi = new GameInfo();
        gi.onlineLobbyID = data.m_steamIDLobby.m_SteamID;
        NetworkLayer.Get().OnJoinRequested(gi);
    }

    void OnUserStatsReceived(UserStatsReceived_t pCallback)
    {
        if (!initialized)
        {
            return;
        }
        // we may get callbacks for other games' stats arriving, ignore them
        if ((uint)SteamUtils.GetAppID() == pCallback.m_nGameID)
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

    void OnUserStatsStored(UserStatsStored_t pCallback)
    {
        // we may get callbacks for other games' stats arriving, ignore them
        if ((uint)SteamUtils.GetAppID() == pCallback.m_nGameID)
        {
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

    void OnAchievementStored(UserAchievementStored_t pCallback)
    {
        // we may get callbacks for other games' stats arriving, ignore them
        if ((uint)SteamUtils.GetAppID() == pCallback.m_nGameID)
        {
            // A maximum progress of 0 marks a full unlock; any other value is a progress update
            // carrying current and maximum counts.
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

    void OnDlcInstalled(DlcInstalled_t data)
    {
        UnityEngine.Debug.Log("DLC: " + data.m_nAppID + " owned");
    }

    /// <summary>
    /// An I/O failure drops the result without notifying Client, so its query handling never sees
    /// that query complete.
    /// </summary>
    void OnUGCQueryCompleted(SteamUGCQueryCompleted_t data, bool bIOFailure)
    {
        UnityEngine.Debug.Log("OnUGCQueryCompleted" + bIOFailure);
        if (bIOFailure)
        {
            return;
        }
        Client.Get().OnUGCQueryCompleted(data);
    }

    /// <summary>
    /// Results for other apps are ignored; otherwise the local mod list is rebuilt.
    /// </summary>
    void OnUGCItemUnsubscribed(RemoteStoragePublishedFileUnsubscribed_t data, bool bIOFailure)
    {
        if (bIOFailure)
        {
            return;
        }
        if (data.m_nAppID != SteamUtils.GetAppID())
        {
            return;
        }

        // post to client, ask to refresh mods list..
        Client.Get().CollectMods();
    }

    /// <summary>
    /// I/O failures and insufficient-privilege, not-logged-on and timeout results return silently;
    /// any other result passes the new file ID to the mods UI, but only if that UI state exists.
    /// </summary>
    void OnUGCCreateItem(CreateItemResult_t data, bool bIOFailure)
    {
        if (bIOFailure)
        {
            return;
        }
        if (data.m_eResult == EResult.k_EResultInsufficientPrivilege)
        {
            // user is Vac banned for example..
            return;
        }
        if (data.m_eResult == EResult.k_EResultNotLoggedOn)
        {
            // user is offline
            return;
        }
        if (data.m_eResult == EResult.k_EResultTimeout)
        {
            return;
        }

        UIStateMods mods = UIManager.Get().GetState<UIStateMods>();
        if (mods != null)
        {
            mods.OnCreateItem(data.m_nPublishedFileId);
        }
    }

    /// <summary>
    /// Only an OK result reaches the mods UI; every failure returns without any report.
    /// </summary>
    void OnUGCSubmitItem(SubmitItemUpdateResult_t data, bool bIOFailure)
    {
        if (bIOFailure)
        {
            return;
        }
        if (data.m_eResult == EResult.k_EResultInsufficientPrivilege)
        {
            // vac banned
            return;
        }
        if (data.m_eResult == EResult.k_EResultTimeout || data.m_eResult == EResult.k_EResultNotLoggedOn)
        {
            return;
        }

        if (data.m_eResult != EResult.k_EResultOK)
        {
            return;
        }

        UIStateMods mods = UIManager.Get().GetState<UIStateMods>();
        if (mods != null)
        {
            mods.OnItemSubmitted(data);
        }
    }

    /// <summary>
    /// Installs and downloads of this app's Workshop items both trigger a rebuild of the mod list.
    /// </summary>
    void OnUGCItemInstalled(ItemInstalled_t data)
    {
        if (data.m_unAppID != SteamUtils.GetAppID())
        {
            return;
        }

        // post to client, ask to refresh mods list..
        Client.Get().CollectMods();
    }

    void OnUGCItemDownloaded(DownloadItemResult_t data)
    {
        if (data.m_unAppID != SteamUtils.GetAppID())
        {
            return;
        }

        // post to client, ask to refresh mods list..
        Client.Get().CollectMods();
    }

    /// <summary>
    /// Values are cached on every call, so a lobby created later publishes them in OnLobbyEnter; a
    /// host also pushes them to the current lobby at once, and any exception there is logged rather
    /// than thrown.
    /// </summary>
    public override void UpdateGameConfig(string galaxyType, string galaxySize, string galaxyAge)
    {
        gameGalaxyType = galaxyType;
        gameGalaxySize = galaxySize;
        gameGalaxyAge = galaxyAge;

        // send galaxy info to lobby data if host
        if (bHost)
        {
            try
            {
                SteamMatchmaking.SetLobbyData(new CSteamID(currentLobbyID), "galaxyType", gameGalaxyType);
                SteamMatchmaking.SetLobbyData(new CSteamID(currentLobbyID), "galaxySize", gameGalaxySize);
                SteamMatchmaking.SetLobbyData(new CSteamID(currentLobbyID), "galaxyAge", gameGalaxyAge);
            }
            catch(System.Exception e)
            {
                UnityEngine.Debug.LogError("GalaxyError: " + e.ToString());
            }
        }
    }

    public override void ShowInviteDialog()
    {
        SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(currentLobbyID));
    }

    /// <summary>
    /// True only when Steam initialized, the user was logged on during Init, and Steam still
    /// reports a logon now.
    /// </summary>
    public override bool IsLoggedOn()
    {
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

    public override bool CanSetAchievementsAndStats()
    {
        return statsValid;
    }

    /// <summary>
    /// A failed query is logged and the method returns false, the default, so callers cannot tell a
    /// failure from "not achieved".
    /// </summary>
    public override bool GetAchievement(string id)
    {
        bool achieved = false;
        if (!SteamUserStats.GetAchievement(id, out achieved))
        {
            Client.LogWarning("SteamUserStats.GetAchievement failed for Achievement " + id + "\nIs it registered in the Steam Partner site?");
        }

        return achieved;
    }

    /// <summary>
    /// These calls change only Steam's local copy; StoreStats must be called to upload the changes,
    /// and its result arrives in OnUserStatsStored.
    /// </summary>
    public override void SetAchievement(string id)
    {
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
        SteamUserStats.GetStat(name, out value);
    }

    public override void GetStat(string name, out int value)
    {
        SteamUserStats.GetStat(name, out value);
    }

    public override bool StoreStats()
    {
        return SteamUserStats.StoreStats();
    }

    public override bool ResetStats(bool achievementsToo)
    {
        return SteamUserStats.ResetAllStats(achievementsToo);
    }

    public override bool IsDlcInstalled(uint id)
    {
        AppId_t PC_DLC_01 = new AppId_t(id);
        return SteamApps.BIsDlcInstalled(PC_DLC_01);
    }

    /// <summary>
    /// Each of these methods starts a Steam call and binds its handle to the matching call result,
    /// so the outcome is delivered to the corresponding OnUGC* handler during a later Update.
    /// </summary>
    public void SendUGCQuery(UGCQueryHandle_t query)
    {
        SteamAPICall_t apiCallHandle = SteamUGC.SendQueryUGCRequest(query);
        UGCQueryCompletedCR.Set(apiCallHandle);
    }

    public void UnsubscribeItem(ulong id)
    {
        SteamAPICall_t apiCallHandle = SteamUGC.UnsubscribeItem(new PublishedFileId_t(id));
        UGCItemUnsubscribedCR.Set(apiCallHandle);
    }

    public void CreateItem()
    {
        SteamAPICall_t apiCallHandle = SteamUGC.CreateItem(SteamUtils.GetAppID(), EWorkshopFileType.k_EWorkshopFileTypeCommunity);
        UGCCreateItemCR.Set(apiCallHandle);
    }

    public void SubmitItem(UGCUpdateHandle_t handle, string changeNote)
    {
        SteamAPICall_t apiCallHandle = SteamUGC.SubmitItemUpdate(handle, changeNote);
        UGCSubmitItemCR.Set(apiCallHandle);
    }
}
