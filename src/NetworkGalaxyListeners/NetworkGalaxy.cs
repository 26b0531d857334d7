/*
 * Connects the game's INetwork interface to the GOG Galaxy SDK. NetworkGalaxy signs in, creates,
 * lists and joins lobbies, sends packets peer to peer and reads and writes user stats, while the
 * listener classes pass SDK callbacks back to it and to NetworkLayer and Client. Init must succeed
 * before most calls do anything. Update must run every frame so SDK callbacks and waiting packets
 * get processed. Remote peers are kept in a map from local connection IDs to Galaxy user IDs;
 * RefreshGameList filters lobbies by the lobby data the host writes when it enters its own lobby.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.IO;

using Galaxy.Api;
using Backend.Core;
using NetworkGalaxyListeners;


public class NetworkGalaxy : INetwork {
    /// <summary>
    /// Becomes true only after InitLocal succeeds; Shutdown checks it so it never disposes
    /// listeners that were not built.
    /// </summary>
    private bool            initialized = false;
    /// <summary>
    /// Set only by OnAuthSuccess, so IsLoggedOn stays false between Init and the auth callback even
    /// though SignIn was already sent.
    /// </summary>
    private bool            signedIn = false;

    private List<GameInfo>  gameList = new List<GameInfo>();

	/// <summary>
	/// Stays 0 until auth succeeds; every stats read wraps it in a GalaxyID.
	/// </summary>
	private ulong			localUserID = 0;
    /// <summary>
    /// Null while outside a lobby. LobbyEnteredListener sets it; Reset, OnLobbyLeft and the local
    /// member's own leave event clear it.
    /// </summary>
    private GalaxyID        currentLobbyID = null;

    /// <summary>
    /// Keys are local connection IDs and values are Galaxy user IDs. A lookup by user ID scans
    /// every entry.
    /// </summary>
    private Dictionary<int, ulong> connections = new Dictionary<int, ulong>();
    /// <summary>
    /// Next ID to hand out. It starts at 1000, so generated IDs stay positive and never equal 1,
    /// which StorePlayerAddress treats as the local player. It also never equals the -1 that
    /// GetConnectionID returns on a miss.
    /// </summary>
    private int             connectionGlobalID = 1000;

    /// <summary>
    /// 0 means no known host; it is filled from the lobby owner on join or by MigrateChangeHost.
    /// </summary>
    private ulong           hostUserID = 0;
    private bool            bHost = false;

    private string          gameName = null;
    /// <summary>
    /// Guards against a second CreateLobby request while one is waiting for its callback.
    /// </summary>
    private bool            bCreatingLobby = false;

    string                  gameGalaxyType = string.Empty;
    string                  gameGalaxySize = string.Empty;
    string                  gameGalaxyAge = string.Empty;

    /* User stats */
	private bool            	requestedStats = false;
	/// <summary>
	/// Reset to false by Init and changed afterwards only through the StatsValid setter;
	/// CanSetAchievementsAndStats returns it.
	/// </summary>
	private bool            	statsValid = false;

    private string localUserName = string.Empty;

    // these are to keep c# from garbage collecting: 
	private AuthListener authListener = null;
    private LobbyCreatedListener lobbyCreatedListener = null;
    private LobbyEnteredListener lobbyEnteredListener = null;
    private LobbyLeftListener lobbyLeftListener = null;
    private LobbyMemberStateChangedListener lobbyMemberStateChangedListener = null;
    private LobbyMatchListListener lobbyMatchListListener = null;
    private LobbyDataListener lobbyDatatListener = null;
    private OperationalStateChangeListener operationalStateChangeListener = null;
    private EncryptedAppTicketListener encryptedAppTicketListener = null;
    private GameJoinRequestedListener gameJoinRequestedListener = null;
	private UserStatsReceivedListener userStatsAndAchievsReceivedListener = null;
	private UserStatsStoredListener userStatsAndAchievsStoredListener = null;


    public List<GameInfo> GameList { get { return gameList; } }

	public ulong LocalUserID { get { return localUserID;} set { localUserID = value;} }
    public GalaxyID CurrentLobbyID { get { return currentLobbyID; } set { currentLobbyID = value; } }
    
    public ulong            HostUserID { get { return hostUserID; } set { hostUserID = value; } }
    public         bool     IsHost { get { return bHost; } }
    public string           GameName { get { return gameName; } set { gameName = value; } }
    public string           GameGalaxyType { get { return gameGalaxyType; } set { gameGalaxyType = value; } }
    public string           GameGalaxySize { get { return gameGalaxySize; } set { gameGalaxySize = value; } }
    public string           GameGalaxyAge { get { return gameGalaxyAge; } set { gameGalaxyAge = value; } }
    public bool   CreatingLobby { set { bCreatingLobby = value; } }
    
    public bool              StatsValid { set { statsValid = value; } }
    public bool              RequestedStats { set { requestedStats = value; } }


    /// <summary>
    /// Builds a copy of source with each UTF-16 code unit moved by s. When the sum leaves the 0 to
    /// 0xFFFF range it is folded back by 0xFFFF before being turned into a char; for example 'b'
    /// (98) with s = -1 becomes 'a' (97). Init runs two joined string pairs through it to get the
    /// values passed to InitLocal.
    /// </summary>
    private string Get(string source, short s) {
        int max = System.Convert.ToInt32('\uffff');
        int min = System.Convert.ToInt32('\x0000');

        char[] buffer = source.ToCharArray();
        for (int i = 0; i < buffer.Length; i++) {
            int shifted = System.Convert.ToInt32(buffer[i]) + s;

            if (shifted > max) {
                shifted -= max;
            } else if (shifted < min) {
                shifted += max;
            }

            buffer[i] = System.Convert.ToChar(shifted);
        }
        return new string(buffer);
    }

    /*
     *  Initialize
     */
	public override bool Init() {
		// Repeat calls return early, so the listeners are never built twice.
		if ( initialized )
			return true;
		
		try {
			// Get path to local GOG Galaxy dll directory
			string resourceFolder = Application.dataPath+"/../";
			resourceFolder = Application.dataPath + "/Plugins/";

            // If InitLocal throws, Init returns before any listener is created and initialized
            // stays false.
            GalaxyInstance.InitLocal(Get(GetA() + GetB(), GetE()), Get(GetC() + GetD(), GetE()), resourceFolder);
			initialized = true;
        }
		catch (System.Exception e) {
			Debug.LogError("GalaxyError: " + e.ToString());
			initialized = false;
			return false;
		}

		// construct our listeners
		this.authListener        = new AuthListener        (this);
        // Each listener keeps this instance and forwards its SDK callbacks here. Shutdown disposes
        // this same set.
        this.lobbyCreatedListener = new LobbyCreatedListener(this);
        this.lobbyEnteredListener = new LobbyEnteredListener(this);
        this.lobbyLeftListener = new LobbyLeftListener(this);
        this.lobbyMemberStateChangedListener = new LobbyMemberStateChangedListener(this);
        this.lobbyMatchListListener = new LobbyMatchListListener(this);
        this.lobbyDatatListener = new LobbyDataListener(this);
        this.operationalStateChangeListener = new OperationalStateChangeListener(this);
        this.encryptedAppTicketListener = new EncryptedAppTicketListener(this);
        this.gameJoinRequestedListener = new GameJoinRequestedListener(this);
		this.userStatsAndAchievsReceivedListener = new UserStatsReceivedListener(this);
		this.userStatsAndAchievsStoredListener = new UserStatsStoredListener(this);

        try {
            // Sign-in is asynchronous and its outcome arrives through AuthListener. An exception
            // here does not fail Init, which still returns true.
            GalaxyInstance.User().SignIn();
        }
        catch (System.Exception e) {
            Debug.LogError("GalaxyError: " + e.ToString());
            signedIn = false;
        }

		// Clearing both flags makes Update request stats again after the next logon.
		requestedStats = false;
		statsValid = false;
		return initialized;
	}

	/// <summary>
	/// Called from AuthListener.OnAuthSuccess. It fills the name and ID before NetworkLayer is
	/// told, so handlers of OnLoggedOn can read GetPlayerName and GetPlayerID.
	/// </summary>
	public void OnAuthSuccess()
	{
		// User is signed in
		localUserName = GalaxyInstance.Friends().GetPersonaName();
		localUserID = GalaxyInstance.User().GetGalaxyID().ToUint64();
		signedIn = true;
		NetworkLayer.Get().OnLoggedOn();
	}

    /* 
     * Shutdown
     */
    public override void Shutdown() {
        if ( !initialized ) 
            return;

        // de-allocate our listeners
        this.authListener.Dispose();
        this.lobbyCreatedListener.Dispose();
        this.lobbyEnteredListener.Dispose();
        this.lobbyLeftListener.Dispose();
        this.lobbyMemberStateChangedListener.Dispose();
        this.lobbyMatchListListener.Dispose();
        this.lobbyDatatListener.Dispose();
        this.operationalStateChangeListener.Dispose();
        this.encryptedAppTicketListener.Dispose();
        this.gameJoinRequestedListener.Dispose();
		this.userStatsAndAchievsReceivedListener.Dispose();
		this.userStatsAndAchievsStoredListener.Dispose();

        try {
            GalaxyInstance.Shutdown();
        }
        catch (System.Exception e) {
            Debug.LogError("GalaxyError: " + e.ToString());
        }

        // With both flags cleared, a later Init starts from scratch.
        signedIn = false;
        initialized = false;
    }


     /* 
     * Per-frame update, allow callback/queue processing
     */
    public override void Update() {
        if (!initialized)
            return;

        try {
			// Requests stats once per Init, on the first frame where the user is logged on.
			if (!requestedStats && IsLoggedOn()) {
				GalaxyInstance.Stats().RequestUserStatsAndAchievements(new GalaxyID(localUserID));
				requestedStats = true;
			}

            // Pumps the SDK so callbacks waiting for the listeners are handled on this thread.
            GalaxyInstance.ProcessData();
        }
        catch (System.Exception e) {
            Debug.LogError("GalaxyError: " + e.ToString());
        }

        // Sits outside the try, so packets are still drained on a frame where an SDK call above
        // threw.
        DispatchP2PPackets();
    }
    

    /* 
     * Resets everything to the default state as though a game session just ended
     */
    public override void Reset() {
        if ( !initialized )
            return;

        // Connections are closed while bHost and currentLobbyID still hold their old values, so
        // CloseConnection reports each disconnect according to the role being left.
        CloseAllConnections();
  
        bHost = false;
        if ( currentLobbyID != null ) {
            try {
                GalaxyInstance.Matchmaking().LeaveLobby(currentLobbyID);
            }
            catch (System.Exception e) {
                Debug.LogError("GalaxyError: " + e.ToString());
            }
            // Cleared even when LeaveLobby threw.
            currentLobbyID = null;
        }
        hostUserID = 0;
    }

    /*
     *  Create new listen server
     */
    public override bool CreateHost(string gameName, string gameGalaxyType, string gameGalaxySize, string gameGalaxyAge,
                                    bool isPrivate, int maxPlayers) {
        if ( !initialized )
            return false;

        // Only one lobby creation may be in flight. The flag is cleared in OnLobbyCreated,
        // whatever the result, or below if CreateLobby throws.
        if (bCreatingLobby)
            return false;

        // The name and galaxy settings are kept so LobbyEnteredListener can write them into the
        // lobby data once the lobby exists.
        bHost = true;
        this.gameName = gameName;
        this.gameGalaxyType = gameGalaxyType;
        this.gameGalaxySize = gameGalaxySize;
        this.gameGalaxyAge = gameGalaxyAge;

        bCreatingLobby = true;
        try {
			// A private game gets a private lobby, which lobby lists leave out. Setting the
			// name and state data waits for OnLobbyEntered.
			GalaxyInstance.Matchmaking().CreateLobby(isPrivate ? LobbyType.LOBBY_TYPE_PRIVATE : LobbyType.LOBBY_TYPE_PUBLIC, (uint)maxPlayers);
		}
        catch (System.Exception e) {
            Debug.LogError("GalaxyError: " + e.ToString());
            bCreatingLobby = false;
            return false;
        }
        // Returns true once the request is sent, because the outcome arrives later through the
        // lobby callbacks.
        return true;
    }

    public override bool CanCreateHost()
    {
        // False while a CreateHost request waits for OnLobbyCreated.
        return !bCreatingLobby;
    }
    
    public override void CreateClient() {
    }

   
	/* 
     * Populate internal game list
	 */
	public override void RefreshGameList() {
		if ( !initialized )
			return;

        try {
            // Must match the version the host writes in OnLobbyEntered. With MAJOR 1 and MINOR 4
            // the value is "1.4", so lobbies from a build of a different minor version are
            // filtered out.
            string lobbyVersion = GameVersion.MAJOR + "." + GameVersion.MINOR;

            GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter("version", lobbyVersion, LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            // Hosts write "open" on entering their lobby and StartGame changes it to "started", so
            // games already under way drop out of the list.
            GalaxyInstance.Matchmaking().AddRequestLobbyListStringFilter("state", "open", LobbyComparisonType.LOBBY_COMPARISON_TYPE_EQUAL);
            GalaxyInstance.Matchmaking().RequestLobbyList();
        }
        catch (System.Exception e) {
            Debug.LogError("GalaxyError: " + e.ToString());
        }
	}

    public override List<GameInfo> GetGameList() {
		return gameList;
	}

	/*
	 *  Join lobby by GameInfo
	 */
	public override bool Join(GameInfo gi) {
		if( !initialized )
			return false;

        // A lobby ID of 0 marks a GameInfo with no lobby to join.
        if ( gi.onlineLobbyID == 0 )
            return false;

        try {
            GalaxyInstance.Matchmaking().JoinLobby(new GalaxyID(gi.onlineLobbyID));
        }
        catch (System.Exception e) {
            Debug.LogError("GalaxyError: " + e.ToString());
        }

        // The result is false even after the request is sent; success or failure is reported later
        // through OnLobbyEntered.
        return false;
	}

	/*
	 *  Send to server
	 */
	public override bool SendToHost(Packet packet) {
		return SendP2P(hostUserID, packet);
	}
    
    public override bool SendToClient(int connectionID, Packet packet) {
        // An unknown connection ID yields 0, and the send is skipped.
        ulong userID = GetGalaxyUserID(connectionID);
        if (userID == 0)
            return false;

        return SendP2P(userID, packet);
    }
    
    public override string GetPlayerName() {
		return localUserName;
	}

	public override ulong GetPlayerID() {
		return localUserID;
	}

    public override void StartGame()
    {
        // Only the host of a current lobby marks it started, and the list is then refreshed.
        if (bHost && currentLobbyID != null) {
            try {
                GalaxyInstance.Matchmaking().SetLobbyData(currentLobbyID, "state", "started");
                RefreshGameList();
            }
            catch (System.Exception e) {
                Debug.LogError("GalaxyError: " + e.ToString());
            }
        }
    }

    /*
     *  Migrate becomes host
     */
    public override void MigrateBecomeHost(List<Player> newClients) {
        Client.Log("MigrateBecomeHost");

        // The old host connection is closed without reporting, so no OnHostDisconnected fires
        // during migration.
        CloseConnection(GetConnectionID(hostUserID, false), false);
        hostUserID = 0;

        bHost = true;

        // create connections for all clients
        foreach( Player p in newClients ) {
            // CreateConnection does not check for duplicates, so already connected players are
            // skipped here.
            if( !IsConnected(p.onlineUserID) )
                CreateConnection(p.onlineUserID);
        }
    }

    /*
     *  Migrate becomes client
     */
    public override void MigrateBecomeClient() {
        Client.Log("MigrateBecomeClient");

        bHost = false;
    }

    /*
     *  Migrate to another host
     */
    public override void MigrateChangeHost(Player newHost) {
        Client.Log("MigrateChangeHost.  HostUserID = " + hostUserID);
        // A hostUserID of 0 means there is no old host connection to close.
        if ( hostUserID != 0 )
            CloseConnection(GetConnectionID(hostUserID, false), false);

        hostUserID = newHost.onlineUserID;
        Client.Log("MigrateChangeHost: should connect now to '" + hostUserID + "'");
        // A connection to the new host is needed before incoming packets from it can be matched in
        // DispatchP2PPackets.
        CreateConnection(hostUserID);
        NetworkLayer.Get().OnGameJoined();
    }

    public override void StopListening() {
    }

    public override void StorePlayerAddress(int connectionID, ref Player player) {
        // Connection ID 1 stands for the local player, whose address is its own Galaxy ID.
        if( connectionID == 1 ) {
            player.onlineUserID = localUserID;
            return;
        }
        else
        {
            if (!connections.ContainsKey(connectionID)) {
                Client.LogWarning("NetworkSteam.StorePlayerAddress: cannot store player address, connection is invalid.");
                return;
            }

            player.onlineUserID = connections[connectionID];
        }
        Client.Log("Address for player " + player.name + " = " + player.onlineUserID);
    }

    public override void SetMaxPlayers(int maxPlayers) {
    }



    
    /**
     * P2P Networking
     **/
    public	bool  		SendP2P(   ulong galaxyUserID, Packet packet){

        // serialize the packet
        using( MemoryStream stream = GameSerializer.ToStream(packet) ) {

            // The packet is serialized with GameSerializer, and the whole stream becomes the
            // payload.
            byte[] data = stream.ToArray();
            bool bSuccess = false;
            try {
                // Sent reliably to the single peer. A false result or an exception both make this
                // method log and return false.
                bSuccess = GalaxyInstance.Networking().SendP2PPacket(new GalaxyID(galaxyUserID), data, (uint)data.Length, P2PSendType.P2P_SEND_RELIABLE);
            }
            catch (System.Exception e) {
                Debug.LogError("GalaxyError: " + e.ToString());
                bSuccess = false;
            }

            if( !bSuccess ) {
                Client.LogError("[NetworkGalaxy] : failed to send packet " + packet.GetType().ToString() + 
                                " size = " + data.Length + ", to user id: " + galaxyUserID);
                return false;
            }
        }
		return true;
	}

    /// <summary>
    /// Reads at most one packet. It first asks the SDK whether a packet waits and how long it is,
    /// then reads it into a buffer of that size and deserializes it. It returns false when nothing
    /// is waiting, when a read fails, or when deserialization fails.
    /// </summary>
    public bool     ReceiveP2P(out Packet packet, out ulong userID) {
		packet = null;
		userID = 0;
		uint msgLength = 0;
		bool bReceived = false;
		try {
			// Fills msgLength with the size of the next waiting packet.
			bReceived = GalaxyInstance.Networking().IsP2PPacketAvailable(ref msgLength);
		}
		catch (System.Exception e) {
			Debug.LogError("GalaxyError: " + e.ToString());
			bReceived = false;
		}

		if (!bReceived)
			return false;

		// Sized from the length reported above, so ReadP2PPacket gets a buffer that fits the whole
		// packet.
		byte[] data = new byte[msgLength];
		uint msgLengthRead = 0;
		GalaxyID remoteID = new GalaxyID();
		try {
			bReceived = GalaxyInstance.Networking().ReadP2PPacket(data, msgLength, ref msgLengthRead, ref remoteID);
		}
		catch (System.Exception e) {
			Debug.LogError("GalaxyError: " + e.ToString());
			bReceived = false;
		}

		if (!bReceived)
			return false;


		// convert to packet
		using( MemoryStream stream = new MemoryStream(data)) {
			try {
				// A failure here returns false. That ends the DispatchP2PPackets loop for this
				// frame, and any later packets wait until the next Update.
				packet = GameSerializer.FromStream<Packet>(stream);
				userID = remoteID.ToUint64();
				return true;
			}
			catch(Exception e) {
				Debug.LogException(e);
				return false;
			}
		}
    }

    private void GotPacketDebug(Packet p)
    {
        if (p is GameAction)
            Client.Log("Got GameAction from ConnectionID " + p.senderConnectionID + " Player " + p.senderPlayerID + " " + ((GameAction)p).actionType);
        else
            Client.Log("Got Packet from ConnectionID " + p.senderConnectionID + " Player " + p.senderPlayerID + " " + p.packetType);
    }
    /// <summary>
    /// Drains every readable packet each frame and hands it to NetworkLayer under the sender's
    /// connection ID.
    /// </summary>
    private void DispatchP2PPackets() {
		Packet packet;
		ulong userID;

		while (ReceiveP2P(out packet, out userID)) {
            // get the connecitonID
            int connectionID = GetConnectionID(userID);
            // GetConnectionID returns -1 for a sender with no connection, and such packets are
            // logged and dropped.
            if (connectionID > 0) {
                packet.senderConnectionID = connectionID;
                NetworkLayer.Get().OnIncomingRemotePacket(connectionID, packet);
            }
            else
                Client.LogError("got message from unknown user: " + userID);
		}
	}



    /*
     *  Connections
     */
    public int CreateConnection(ulong galaxyUserID) {        
        // Post-increment hands out the current value, so the first call returns 1000 and the next
        // 1001.
        int connectionID = connectionGlobalID++;
        Client.Log("NetworkGalaxy.CreateConnection for user '" + galaxyUserID + "' = " + connectionID);

        // Keys are unique because of the counter, but one user can get two entries unless callers
        // check IsConnected first.
        connections.Add(connectionID, galaxyUserID);
        return connectionID;
    }

    /// <summary>
    /// Removes the mapping and, when bReport is set and a lobby is current, tells NetworkLayer. A
    /// host reports any remote client and never itself. A client reports only the loss of its host.
    /// </summary>
    public void CloseConnection(int connectionID, bool bReport = true) {
        if ( !connections.ContainsKey(connectionID ) ) {
            Client.LogError("cannot close connection, invalid connectionID : " + connectionID);
            return;
        }

        ulong userID = connections[connectionID];
        Client.Log("Closing connection for user '" + userID + "' = " + connectionID);
        
        connections.Remove(connectionID);

        if( bReport && currentLobbyID != null ) {
            if ( bHost ) {
                if ( userID != localUserID)
                    NetworkLayer.Get().OnClientDisconnected(connectionID);
            }
            else {
                if ( userID == hostUserID )
                    NetworkLayer.Get().OnHostDisconnected();
            }
        }
    }
    public void CloseAllConnections() {
        Client.Log("NetworkGalaxy.RemoveAllConnections");

        // The keys are copied first because CloseConnection removes entries, and removing during
        // enumeration of the dictionary would throw.
        List<int> keys = new List<int>(connections.Keys);
        foreach (int key in keys)
            CloseConnection(key);
    }

    /// <summary>
    /// Returns 0 for an unknown connection ID, and callers treat 0 as no user.
    /// </summary>
    public ulong GetGalaxyUserID(int connectionID) {
        ulong id;
        if ( !connections.TryGetValue(connectionID, out id) ) {
            Client.LogError("Invalid connectionID: " + connectionID);
            return 0;
        }

        return id;
    }

    /// <summary>
    /// Returns the first connection mapped to the user, or -1 when there is none; bVerbose only
    /// controls the error log.
    /// </summary>
    public int GetConnectionID(ulong galaxyUserID, bool bVerbose = true) {
        foreach ( KeyValuePair<int,ulong> pair in connections ) {
            if ( pair.Value == galaxyUserID )
                return pair.Key;
        }

        if( bVerbose )
            Client.LogError("cannot get connectionID for steamUserID: " + galaxyUserID);

        return -1;
    }

    public bool IsConnected(ulong galaxyUserID) {
        // Relies on every generated connection ID being positive.
        return GetConnectionID(galaxyUserID, false) > 0;
    }

     /*
     * Set the Game Config member
     */
    public override void UpdateGameConfig(string galaxyType, string galaxySize, string galaxyAge) {
        gameGalaxyType = galaxyType;
        gameGalaxySize = galaxySize;
        gameGalaxyAge = galaxyAge;

        // Every peer stores the new settings locally, but only the host writes them into the lobby
        // data.
        if (IsHost) {
            try {
                GalaxyInstance.Matchmaking().SetLobbyData(currentLobbyID, "galaxyType", GameGalaxyType);
                GalaxyInstance.Matchmaking().SetLobbyData(currentLobbyID, "galaxySize", GameGalaxySize);
                GalaxyInstance.Matchmaking().SetLobbyData(currentLobbyID, "galaxyAge", GameGalaxyAge);
            }
            catch (System.Exception e) {
                Debug.LogError("GalaxyError: " + e.ToString());
            }
        }
    }

    string  GetATest() {
        return "<CLIENT_ID_PART_A>";
    }
    string  GetBTest() {
        return "<CLIENT_ID_PART_B>";
    }
    string  GetCTest() {
        return "<CLIENT_SECRET_PART_A>";
    }
    string  GetDTest() {
        return "<CLIENT_SECRET_PART_B>";
    }
    short   GetETest() {
        int test = -((int)Mathf.Floor(Mathf.Sin(0.0017453292f) * 10000));
        return (short)test;
    }

    string  GetA() {
        return "<CLIENT_ID_PART_A>";
    }
    string  GetB() {
        return "<CLIENT_ID_PART_B>";
    }
    string  GetC() {
        return "<CLIENT_SECRET_PART_A>";
    }
    string  GetD() {
        return "<CLIENT_SECRET_PART_B>";
    }
    short   GetE() {
        int test = -((int)Mathf.Floor(Mathf.Sin(0.0017453292f) * 10000));
        return (short)test;
    }



    public AuthListener GetAuthListener() {
        return authListener;
    }

    public EncryptedAppTicketListener GetEncryptedAppTicketListener() {
        return encryptedAppTicketListener;
    }

    string  GetTestClientID() {
        return "<CLIENT_ID>";
    }

    string  GetTestClientSecret() {
        return "<CLIENT_SECRET>";
    }

    public override void ShowInviteDialog() {
        if ( currentLobbyID == null )
            return;

        // The lobby ID is passed to the invite overlay as its string form.
        GalaxyInstance.Friends().ShowOverlayInviteDialog(currentLobbyID.ToString());
    }

    /// <summary>
    /// True only when Init succeeded, auth succeeded and the SDK still reports the user as logged
    /// on. An exception counts as logged off.
    /// </summary>
    public override bool IsLoggedOn() {
        if ( !initialized )
            return false;

        if ( !signedIn )
            return false;

        try {
            return GalaxyInstance.User().IsLoggedOn();
        } catch(System.Exception e) {
            Debug.LogException(e);
        }
        return false;
    }

    // User stats
    public  override bool   CanSetAchievementsAndStats() {
		// Returns the value last given through StatsValid, and false after Init.
		return statsValid;
	}

	public  override bool	GetAchievement(string id) {
		// Stays false if the call throws.
		bool achieved = false;
		try {
			uint unlockTime = 0;
			GalaxyInstance.Stats().GetAchievement(id, ref achieved, ref unlockTime, new GalaxyID(localUserID));
		}
		catch(Exception e) {
			Debug.LogException(e);
		}
		return achieved;
	}

	public  override void	SetAchievement(string id) {
		try {
			GalaxyInstance.Stats().SetAchievement(id);
		}
		catch(Exception e) {
			Debug.LogException(e);
		}
	}

	public  override void	SetStat(string name, float value) {
		try {
			GalaxyInstance.Stats().SetStatFloat(name, value);
		}
		catch(Exception e) {
			Debug.LogException(e);
		}
	}

	public  override void	SetStat(string name, int value) {
		try {
			GalaxyInstance.Stats().SetStatInt(name, value);
		}
		catch(Exception e) {
			Debug.LogException(e);
		}
	}

    public  override void 	UpdateAvgRateStat(string name, float sessionValue, double sessionLength) {
		try {
			GalaxyInstance.Stats().UpdateAvgRateStat(name, sessionValue, sessionLength);
		}
		catch(Exception e) {
			Debug.LogException(e);
		}
	}

    public override void 	GetStat(string name, out float value) {
        try
        {
			value = GalaxyInstance.Stats().GetStatFloat(name, new GalaxyID(localUserID));
        }
        catch (Exception e)
        {
            // An out value must be assigned on every path, so errors yield 0.
            value = 0;
            Debug.LogException(e);
        }
    }

    public override void 	GetStat(string name, out int value) {
        try {
			value = GalaxyInstance.Stats().GetStatInt(name, new GalaxyID(localUserID));
        }
        catch (Exception e) {
            value = 0;
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// True means the call did not throw, nothing more.
    /// </summary>
    public override bool    StoreStats() {
		try {
			GalaxyInstance.Stats().StoreStatsAndAchievements();
			return true;
		}
		catch(Exception e) {
			Debug.LogException(e);
		}
		return false;
	}

	public override bool	ResetStats(bool achievementsToo) {
		try {
			GalaxyInstance.Stats().ResetStatsAndAchievements();
			return true;
		}
		catch(Exception e) {
			Debug.LogException(e);
		}
		return false;
	}
	
	/// <summary>
	/// Errors are logged and treated as not installed.
	/// </summary>
	public override bool	IsDlcInstalled(uint id) {
		try {
			return GalaxyInstance.Apps().IsDlcInstalled(id);
		}
		catch(Exception e) {
			Debug.LogException(e);
			return false;
		}
	}
}


namespace NetworkGalaxyListeners
{
    /// <summary>
    /// Handles sign-in results. On success it fills NetworkGalaxy's identity and runs an optional
    /// callback; on failure it marks multiplayer unavailable.
    /// </summary>
    public class AuthListener : GlobalAuthListener {
        private NetworkGalaxy gog;
        private Action OnAuthSuccessCallback;
        public AuthListener(NetworkGalaxy gog) {
            this.gog = gog;
        }
        public override void OnAuthFailure(IAuthListener.FailureReason reason) {
            Debug.Log("OnAuthFailure - Reason: " + reason);
            // The main menu is refreshed only when its UI state exists, so its buttons reflect the
            // lost multiplayer option.
            Client.Get().multiplayerAvailable = false;
			if (UIManager.Get().GetState<UIStateMainMenu>() != null)
				UIManager.Get().GetState<UIStateMainMenu>().GetSWF<SWFMainMenu>().RefreshButtonAvailability();
        }

        public override void OnAuthLost() {
            Debug.Log("OnAuthLost");
        }

        public override void OnAuthSuccess() {
            // Runs first so the name and ID logged below, and any callback, see the signed-in
            // values.
            gog.OnAuthSuccess();

            Debug.Log("OnAuthSuccess");
            Debug.Log("Signed in as " + gog.GetPlayerName());
            Debug.Log("Logged on: " + GalaxyInstance.User().IsLoggedOn());
            Debug.Log("ID: " + gog.LocalUserID);
            // Only one callback is held, and a later SetOnAuthSuccessCallback replaces it; null
            // means none.
            if( OnAuthSuccessCallback != null ) {
                OnAuthSuccessCallback();
            }
        }

        public void SetOnAuthSuccessCallback(Action OnAuthSuccessCallback) {
            this.OnAuthSuccessCallback = OnAuthSuccessCallback;
        }
    }

    public class LobbyCreatedListener : GlobalLobbyCreatedListener {
        private NetworkGalaxy gog;

        public LobbyCreatedListener(NetworkGalaxy gog) {
            this.gog = gog;
        }

        /// <summary>
        /// Only tells Client the result. Lobby data is written later, when OnLobbyEntered fires for
        /// the creator.
        /// </summary>
        public override void OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult _result) {

            gog.CreatingLobby = false;

            Client.Log("NetworkGalaxy.OnLobbyCreated - Lobby ID: " + lobbyID + " Result: " + _result);
            if ( _result == LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS ) {
                Client.Get().OnCreateSucceeded();
            }
            else {
                Client.Get().OnCreateFailed();
            }
        }
    }

    public class LobbyEnteredListener : GlobalLobbyEnteredListener {
        private NetworkGalaxy gog;

        public LobbyEnteredListener(NetworkGalaxy gog) {
            this.gog = gog;
        }

        public override void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult _result) {
            Client.Log("NetworkGalaxy.OnLobbyEnter");

            // Stored before the result is checked, so it is also set when entering failed.
            gog.CurrentLobbyID = lobbyID;
            bool success = (_result == LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS);

            // IsHost was set by CreateHost, so the creator takes this branch and a joiner takes
            // the other.
            if( gog.IsHost ) {
                if( !success ) {
                    Client.Get().OnCreateFailed();
                    return;
                }

                try {
                    // update some lobby data
                    if (gog.GameName == null || gog.GameName.Length == 0) {
                        gog.GameName = StringEnrichment.Format(Localization.Get().GetText("FE_MULTIPLAYER_LOBBY_NAME"), NetworkLayer.GetSecurePlayerName(GalaxyInstance.Friends().GetPersonaName()));
                    }
                    GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "name", gog.GameName);
                    GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "galaxyType", gog.GameGalaxyType);
                    GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "galaxySize", gog.GameGalaxySize);
                    GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "galaxyAge", gog.GameGalaxyAge);
                    // The state and version keys written here are what RefreshGameList filters on.
                    GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "state", "open");
                    string lobbyVersion = GameVersion.MAJOR + "." + GameVersion.MINOR;
                    GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "version", lobbyVersion);
                }
                catch (System.Exception e) {
                    Debug.LogError("GalaxyError: " + e.ToString());
                }
            }
            else {
                if( !success ) {
                    Client.Get().OnJoinFailed(PacketKick.Reason.Unknown, null);
                    return;
                }

                try {
                    // The lobby owner is the host. Mapping it to a connection lets SendToHost work
                    // and lets packets from it pass DispatchP2PPackets.
                    GalaxyID owner = GalaxyInstance.Matchmaking().GetLobbyOwner(lobbyID);
                    gog.HostUserID = owner.ToUint64();

                    // create the host connection
                    gog.CreateConnection(gog.HostUserID);

                    NetworkLayer.Get().OnGameJoined();
                }
                catch (System.Exception e) {
                    Debug.LogError("GalaxyError: " + e.ToString());
                    // Any failure while setting up the host connection is reported as a failed
                    // join.
                    Client.Get().OnJoinFailed(PacketKick.Reason.Unknown, null);
                }
            }
        }
    }

    public class LobbyLeftListener : GlobalLobbyLeftListener {
        private NetworkGalaxy gog;

        public LobbyLeftListener(NetworkGalaxy gog) {
            this.gog = gog;
        }

        public override void OnLobbyLeft(GalaxyID lobbyID, bool ioFailure) {
            Client.Log("NetworkGalaxy.OnLobbyLeft");

            // Leave events for other lobbies are ignored.
            if ( gog.CurrentLobbyID != lobbyID )
                return;
            
            // Connections are closed while CurrentLobbyID is still set, so CloseConnection reports
            // the disconnects before the lobby is cleared.
            gog.CloseAllConnections();
            gog.CurrentLobbyID = null;
        }
    }

    public class LobbyMemberStateChangedListener : GlobalLobbyMemberStateListener {
        private NetworkGalaxy gog;

        public LobbyMemberStateChangedListener(NetworkGalaxy gog) {
            this.gog = gog;
        }

        public override void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange) {
            Client.Log("NetworkGalaxy.OnLobbyMemberStateChanged - " + memberStateChange);

            ulong userID = memberID.ToUint64();

            // ignore lobbies other than our own
            if( gog.CurrentLobbyID != lobbyID ) {
                Client.LogWarning("Got lobby update from an unknown lobby.");
                return;
            }

            // host, and the member is entering, create the connection for them
            if( gog.IsHost && memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_ENTERED && !gog.IsConnected(userID)) {
                int connectionID = gog.CreateConnection(userID);
                Client.Log("A new user has joined the game: " + connectionID);
                NetworkLayer.Get().OnClientConnected(connectionID);
            }
            else
            {
                // user left
                bool bLeftLobby = (memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_LEFT) ||
                                  (memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED) ||
                                  (memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_BANNED) ||
                                  (memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_KICKED);

                if ( bLeftLobby ) {
                    // NetworkLayer is told about every leaving member, the local user included.
                    NetworkLayer.Get().OnPlayerLeft(userID);
                    // if *I* left the lobby, forget the lobby
                    if (userID == gog.LocalUserID) {
                        // When the local user leaves, the lobby is forgotten but its connections
                        // are left in place.
                        gog.CurrentLobbyID = null;
                    }
                    else  {
                        // if someone else left, close their connection
                        if (userID != gog.LocalUserID && gog.IsConnected(userID))
                            gog.CloseConnection(gog.GetConnectionID(userID));
                    }
                }
            }
        }
    }
}
