/*
 * Client-side controller for a match, kept as a process-wide singleton that static helpers reach
 * through `self`. It holds the client universe and the working game config and moves its own state
 * from Initial through PreMatch to InGame. Packets from `NetworkLayer` enter through `OnPacket`
 * and become state changes, config updates, chat callbacks or actions dispatched into the
 * universe. When this process hosts, whether single player, multiplayer host or migrated host, it
 * also runs a `ServerThread` whose universe is a separate clone of the client's and is guarded by
 * `Lock`/`Unlock`. `Update` must be called each frame: it pumps the network, advances the
 * host-migration steps, fires the one pending timed callback, retries stat storage and keeps
 * unrolling UI states after a turn ends.
 */
using System;
using System.Collections.Generic;
using Backend;
using Backend.Civilizations;
using Backend.Diplomacy;
using Backend.Galaxy;
using Backend.MatchSetup;
using Backend.Notifications;
using Backend.Research;
using Backend.Settlements;
using Backend.Tactical;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Steamworks;
using Backend.Galaxy.GalaxyModels;

namespace Backend.Core
{
	public class Client : IMessageReceiver
	{
		/// <summary>
		/// Serializes calls to `OnUnityLogCallback`, because Unity's threaded log event can fire
		/// from any thread at the same time.
		/// </summary>
		private static object logLock = new object();

		/// <summary>
		/// Static, so `ProcessCommandLineArgs` runs at most once per process; the constructor
		/// clears it after the first call.
		/// </summary>
		private static bool processCommandArgs = true;
		/// <summary>
		/// Set by the first construction; any later construction throws
		/// `InvalidOperationException`.
		/// </summary>
		private static bool bClientCreated = false;
		/// <summary>
		/// Managed thread ID captured by the constructor. `IsMainThread` compares against it and
		/// the logging helpers use that test to decide whether to append a stack trace. While it is
		/// still -1, no thread counts as main.
		/// </summary>
		private static int mainThreadId = -1;
		/// <summary>
		/// The instance returned by `Get()` and read by every static accessor; the constructor
		/// assigns it before doing anything else.
		/// </summary>
		private static Client self;

        /// <summary>
        /// Set by `SetAchievement` and `SetStat`. `Update` keeps calling `StoreStats` each frame
        /// until the network reports a successful store, which clears it.
        /// </summary>
        private bool statsNeedStore = false;

		public UnityLogCallback OnUnityLogCallback;

        /// <summary>
        /// Game chosen by `OnJoinRequested`, kept so the browser UI can join it once that state is
        /// open.
        /// </summary>
        public GameInfo autoJoinGame = null;
		public Action CBOnHostDisconnected;
		public Action CBOnConnectedToServer;
		public DelegateOnJoinFailed CBOnJoinFailed;
		public Action CBOnCreateFailed;
		public Action CBOnPlayerListUpdate;
		public Action CBOnConfigChanged;
		public DelegateOnStartGame CBOnStartGame;
		public Action CBOnStartingGame;
		public Action CBOnGameListUpdated;
		public DelegateOnChat CBOnChat;
		/// <summary>
		/// Set by `AdvanceSimulation` when the multiplayer checksums disagree. While it is set,
		/// `AdvanceSimulation` does nothing and `NextTurn` refuses to pass the turn. Only
		/// `ResetGame` clears it.
		/// </summary>
		public bool OutOfSync;
		public BaseGame baseGame;
		/// <summary>
		/// Set after a universe is loaded, so the next `OnNewTurn` skips timeline storage and debug
		/// dumps; `OnNewTurn` clears it again.
		/// </summary>
		public bool GameJustLoaded = false;
		public Stopwatch playTime;
		public bool testRun = false;
		public Action CBOnModsCollected;

		/// <summary>
		/// `sessionConfig` holds the settings remembered between matches. `config` is the working
		/// copy for the current match: `ResetConfig` rebuilds it as a clone of `sessionConfig`, and
		/// server config and start actions later overwrite it.
		/// </summary>
		public ConfigGame sessionConfig = new ConfigGame();
		public ConfigGame config = new ConfigGame();
		public List<string> availableRaces = new List<string>();
		public bool multiplayerAvailable = true;
		public List<ModItem> mods = new List<ModItem>();


		/// <summary>
		/// Milliseconds a host migration may run, measured by `migratingTimeout`, before
		/// `CheckForHostMigration` aborts it.
		/// </summary>
		private const int MIGRATION_TIMEOUT = 15000;	// ms
		/// <summary>
		/// Paired platform DLC identifiers. The availability checkers below pass only the `_GOG`
		/// value of each pair to `IsDlcInstalled`.
		/// </summary>
		private const uint PIXEL_SHIPS_ID_STEAM = 456821;
		private const uint PIXEL_SHIPS_ID_GOG   = 1436385130; 
		private const uint TERRAN_KHANATE_ID_STEAM = 456820;
		private const uint TERRAN_KHANATE_ID_GOG   = 1240899991;
		private const uint GNOLAM_ID_STEAM      = 558302;
		private const uint GNOLAM_ID_GOG		= 1747479098;
		private const uint TRILARIAN_ID_STEAM   = 558300;
		private const uint TRILARIAN_ID_GOG     = 1972563305;
		private const uint ELERIAN_ID_STEAM     = 558301;
		private const uint ELERIAN_ID_GOG       = 1996972961;

		/// <summary>
		/// The client-side universe. `ResetGame` replaces it with an empty one, and loading, galaxy
		/// generation and join packets fill it.
		/// </summary>
		private Universe universe;
		private ClientState state;
		/// <summary>
		/// Last server state received in a `ServerStatus` packet. `OnPacket` acts on it only when
		/// it changes.
		/// </summary>
		private ServerState serverState;

		/// <summary>
		/// True while the migration "waiting for players" popup is shown, so that completion or
		/// abort hides it exactly once.
		/// </summary>
		private bool waitingForPlayersPopup;
		/// <summary>
		/// A single delayed callback. `RunTimedFunctions` counts `TimedFunctionTime` down in
		/// seconds, and assigning a new callback replaces any pending one.
		/// </summary>
		private Action TimedFunction;
		private float TimedFunctionTime;
		/// <summary>
		/// Exists only while this process runs a server: single player, multiplayer host or
		/// migrated host. `StopServer` closes it and sets it to null.
		/// </summary>
		private ServerThread localServer;
		/// <summary>
		/// Set by `NextTurn` once the turn-complete action is sent and cleared by `OnNewTurn`, so
		/// the turn cannot be passed twice.
		/// </summary>
		private bool waitingForNewTurn;
		/// <summary>
		/// Collects the data of a chunked action across packets until its last part arrives.
		/// </summary>
		private MemoryStream chunkedActionStream;
		private bool isPlayerTurn;
		private bool isPlayerReady;

        /// <summary>
        /// `OnTurnEnded` may need several frames to close UI states. `Update` keeps calling it
        /// while this flag is set, and `unrollStart` records when the unrolling began so it can
        /// stop after 5 seconds.
        /// </summary>
        private bool isUnrollingStates;
        private float unrollStart;
		/// <summary>
		/// Restarted on every Ping packet and when the server creates our player; reset on join
		/// failure, host disconnect and `ResetGame`.
		/// </summary>
		private Stopwatch serverPing = new Stopwatch();
		/// <summary>
		/// `CreateUniverse` starts this thread to fill `buildUniverse`; `InitializeUniverse` joins
		/// it and adopts the result as the client universe.
		/// </summary>
		private System.Threading.Thread galaxyGenerationThread = null;
		private Universe buildUniverse = null;
		private MessageSink msgSink = new MessageSink();
		/// <summary>
		/// Race key of the local player, refreshed from each player list and from player creation.
		/// </summary>
		private string localPlayerRaceKey = string.Empty;
        /// <summary>
        /// Race the local player name held in a save being hosted. `OnCreateSucceeded` sends it in
        /// `PacketConnect`.
        /// </summary>
        public string savePlayerRaceKey = string.Empty;

		// member data for host migration feature
		private int oldHostPlayerID;
		/// <summary>
		/// Both IDs are set by `SetNewHost`, and 0 means unset. `CheckForHostMigration` starts only
		/// when both are nonzero and `migrating` is false.
		/// </summary>
		private int newHostPlayerID;
		private bool migrating;
		private Stopwatch migratingTimeout;

        /// <summary>
        /// One substitution rule: a resource path containing `keyword` is redirected to
        /// `alternative` when `availabilityChecker` is null or returns false.
        /// </summary>
        private class ResourceShieldConfig
        {
            public string keyword;
            public string alternative;
            public Func<bool> availabilityChecker;

            public ResourceShieldConfig(string keyword, Func<bool> availabilityChecker, string alternative = null)
            {
                // The keyword is lowercased because `ShieldResource` matches it against a
                // lowercased path. `alternative` keeps its case.
                this.keyword = keyword.ToLower(); this.availabilityChecker = availabilityChecker; this.alternative = alternative;
            }
        }
        /// <summary>
        /// Rules are checked in the order they were added, and the first rule that applies decides
        /// the result.
        /// </summary>
        private List<ResourceShieldConfig> resourceShieldConfigs = new List<ResourceShieldConfig>();

		public Client(BaseGame baseGame)
		{
			self = this;

            // Registers the DLC substitution rules before anything else runs. For example, when
            // `RetroFleetsAvailable()` is false, any path containing "pixelships" has that part
            // replaced with "Ships".
            PushResourceShield("PixelShips", RetroFleetsAvailable, "Ships");
            PushResourceShield("Elerian", ElerianAvailable, "Darlok");
            PushResourceShield("Gnolam", GnolamAvailable, "Bulrathi");
            PushResourceShield("Trilarian", TrilarianAvailable, "Sakkra");
            PushResourceShield("Terran", TerranKhanateAvailable, "Human");

			// The network layer is created and initialized before the singleton guard below, so
			// the checks that follow can use `NetworkLayer.Get()`.
			NetworkLayer.Create();
			NetworkLayer.Get().Initialize();

			if((bClientCreated))
			{
				throw new InvalidOperationException("creating multiple times Client singleton");
			}

			bClientCreated = true;
			// The constructing thread becomes the main thread for `IsMainThread` and for the
			// logging helpers.
			mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

			this.baseGame = baseGame;

			// Must come before `ResetGame`, which calls `ResetConfig` and so clones
			// `sessionConfig` into `config`.
			sessionConfig.InitDefaults();
			ResetGame();

			// Every Unity log message, from any thread, is forwarded to `OnUnityLogCallback` under
			// `logLock`.
			UnityEngine.Application.logMessageReceivedThreaded += UnityLogCallback;
			// From here on, failed Unity assertions are logged instead of throwing.
			UnityEngine.Assertions.Assert.raiseExceptions = false;

            // `CBOnModsCollected` has not been set on a fresh instance, so the callback at the end
            // of `ReorderMods` does not fire here.
            CollectMods();

			if(processCommandArgs)
			{
				ProcessCommandLineArgs();
				processCommandArgs = false;
			}
		}

		public MessageSink MessageSink
		{
			get { return msgSink; }
		}

		public bool IsGuidedTutorialMatch
		{
			get { return Client.Config.showGuidedTutorial; }
		}

		public bool IsRunningGuidedTutorial
		{
			get { return (this.universe != null) && this.universe.runningGuidedTutorial; }
		}

		/// <summary>
		/// Static access to the singleton's working config. The setter replaces the whole object,
		/// so existing references to the old config keep seeing the old values.
		/// </summary>
		public static ConfigGame Config
		{
			get { return Client.self.config; }
			set { Client.self.config = value; }
		}

		public ServerState GetServerState()
		{
			return this.serverState;
		}

		public static Client Get()
		{
			return Client.self;
		}

		private bool DevContentAvailable()
		{
			return false;
		}

		/// <summary>
		/// Finalizer: the network layer and any local server are shut down when the instance is
		/// collected.
		/// </summary>
		~Client()
		{
			ShutdownClient();
		}

		public ClientState GetState()
		{
			return this.state;
		}

		/// <summary>
		/// Attaches a new `BaseGame` and drops all message observers. It clears five of the
		/// callbacks; `CBOnJoinFailed`, `CBOnCreateFailed`, `CBOnStartingGame`,
		/// `CBOnGameListUpdated`, `CBOnChat` and `CBOnModsCollected` keep their handlers.
		/// </summary>
		public void Rebind(BaseGame baseGame)
		{
			this.baseGame = baseGame;

			CBOnHostDisconnected = null;
			CBOnConnectedToServer = null;
			CBOnPlayerListUpdate = null;
			CBOnConfigChanged = null;
			CBOnStartGame = null;

			this.msgSink.Reset();
		}

		public void RegisterMessageObserver<T>(IMessageReceiver receiver, int baseObjectID = -1) where T:Message
		{
			this.msgSink.RegisterObserver<T>(receiver, baseObjectID);
		}

		public void UnregisterMessageObserver<T>(IMessageReceiver receiver, int baseObjectID = -1) where T:Message
		{
			this.msgSink.UnregisterObserver<T>(receiver, baseObjectID);
		}

		
		public void DispatchMessage(Message msg)
		{
			this.msgSink.Dispatch(msg);
		}

		
		/// <summary>
		/// Universes given `SetMessageListener(this)` deliver their messages here. The messages are
		/// dispatched again to the observers registered on `msgSink`.
		/// </summary>
		public void OnMessage(Message msg)
		{
			this.msgSink.Dispatch(msg);
		}

		/// <summary>
		/// Runs on whatever thread logged the message, which is why the forward happens under the
		/// static lock.
		/// </summary>
		public void UnityLogCallback(string message, string trace, UnityEngine.LogType type)
		{
			if(null != OnUnityLogCallback)
			{
				lock (logLock)
				{
					OnUnityLogCallback(message, trace, type);
				}
			}
		}

		public bool IsSinglePlayer()
		{
			return NetworkLayer.Get().IsSinglePlayer();
		}

		public bool IsLAN()
		{
			return false;
		}

		public bool IsOnline()
		{
			return NetworkLayer.Get().IsMultiplayer();
		}

		public void DevCreateFromConfig(ConfigGame config)
		{
			throw new InvalidOperationException("TODO");
		}

		public bool IsHost()
		{
			return NetworkLayer.Get().IsHost();
		}

		/// <summary>
		/// Replaces the client universe with a clone of `source` but keeps the current player list.
		/// Each player is then relinked to the civilization that has the same race key, so a
		/// civilization with no matching player stays at `playerID` -1.
		/// </summary>
		public void LoadGameClient(Universe source)
		{
			// Read before the universe is replaced, because the clone carries its own player
			// table. The local ID must exist in the current list, or the method throws.
			int playerID = this.universe.GetLocalPlayerID();

			Dictionary<int, Player> players = this.universe.GetPlayers();
			if(!players.ContainsKey(playerID))
			{
				throw new InvalidOperationException("[Client] invalid player ID");
			}

			this.universe = GameSerializer.Clone(source);
			this.universe.PostInit();
			this.universe.name = "Client";
			this.universe.IsServer = false;
			// The client copy keeps no AI player entries; the server copies built elsewhere in
			// this class call `AddAIPlayers` instead.
			this.universe.AIPlayers.Clear();

			this.universe.SetPlayers(players);

			//clear civ IDs to make it obvious if the civilization is present in savegame,
			//but not present in player list
			foreach(Civilization civ in this.universe.civilizations)
			{
				civ.playerID = -1;
			}

			foreach(Player player in players.Values)
			{
				Civilization civ = this.universe.GetCivilizationByRaceKey(player.raceKey);
				if(civ != null)
				{
					player.civilizationID = civ.ID;
					civ.playerID = player.playerID;
				}
			}

			this.universe.SetLocalPlayerID(playerID);
			this.universe.SetMessageListener(this);
			this.universe.PostInitAllObjectsBase();

			GameJustLoaded = true;
			UIVersion.Ref.SetSeed(Get().config.galaxySeed.ToString());

			Telemetry.Instance.RegistryClientStartGameTelemetryEvent(universe);
		}

		/// <summary>
		/// The server thread loads the save first, then the client side builds its own copy from
		/// the same source.
		/// </summary>
		public void LoadGameHost(Universe source)
		{
			localServer.LoadUniverse(source);
			LoadGameClient(source);
		}

		/// <summary>
		/// Counts AI-controlled players but leaves out the monster, pirate and Orion race keys. For
		/// example, 3 AI empires plus pirates and monsters gives 3.
		/// </summary>
		public int GetNumberOfAI()
		{
			int result = 0;
			foreach(Player player in universe.GetPlayers().Values)
			{
				if((player.type == PlayerType.AI) && 
					(player.raceKey != MonsterCivilization.RACE_KEY) &&
					(player.raceKey != PirateCivilization.RACE_KEY) &&
					(player.raceKey != OrionCivilization.RACE_KEY))
				{
					result++;
				}
			}
			return result;
		}

		public void LoadGameSinglePlayer(Universe source, ConfigGame saveConfig)
		{
			Client.Log("-- LoadGameSinglePlayer --");

			// Stops any previous server and rebuilds `config` from `sessionConfig`. When a save
			// config is supplied, a clone of it then replaces the working config.
			ResetGame();

			if(saveConfig != null)
			{
				Config = GameSerializer.Clone(saveConfig);
			}

			SetState(ClientState.PreMatch);
			NetworkLayer.Get().StartSinglePlayer();

			// Uses the game ID of the empty universe that `ResetGame` just created.
			localServer = new ServerThread(universe.gameID);
			localServer.SetConfig(config);

			Universe.InitializeGameData();

			// This local variable, not the field used by the generation thread, holds the server
			// copy. The server copy is built first, and the client copy is cloned from it after AI
			// players are added, so both start identical.
			Universe buildUniverse = GameSerializer.Clone(source);
			buildUniverse.name = "Server";
			buildUniverse.IsServer = true;
			buildUniverse.SetLocalPlayerID(-1);

			buildUniverse.AddAIPlayers();
			buildUniverse.PostInit();

			// The first human player found in enumeration order becomes the local player, and
			// every other human player is marked as spectating. For example, if human players 2
			// and 5 are enumerated in that order, 2 plays and 5 spectates.
			int localPlayerID = -1;
			foreach(Player player in buildUniverse.GetPlayers().Values)
			{
				if((player.type == PlayerType.Player) && (localPlayerID == -1))
				{
					localPlayerID = player.playerID;
					player.loadProgress = 0;
				}
				else if(player.type == PlayerType.Player)
				{
					player.spectating = true;
				}
			}

			universe = GameSerializer.Clone(buildUniverse);
			universe.name = "Client";
			universe.IsServer = false;
			universe.PostInit();

			// In the server copy, the local player's connection ID is set to 1, the same value
			// that every other server copy built in this class uses.
			buildUniverse.GetPlayers()[localPlayerID].connectionID = 1;
			localServer.SetUniverse(buildUniverse);

			universe.SetLocalPlayerID(localPlayerID);
			universe.SetMessageListener(this);

			GameJustLoaded = true;

			universe.PostInitAllObjectsBase();
			buildUniverse.PostInitAllObjectsBase();
			
			// The server starts in `WaitingForPlayers` and moves on from there through its own
			// state reports.
			localServer.GetServer().SetState(ServerState.WaitingForPlayers);
			localServer.Start();

			if(UIVersion.Ref != null)
			{
				UIVersion.Ref.SetSeed(Get().config.galaxySeed.ToString());
			}

			Telemetry.Instance.RegistryClientStartGameTelemetryEvent(universe);
		}

		/// <summary>
		/// Must follow `CreateUniverse`. `Join` blocks until the worker thread ends, and its
		/// `buildUniverse` then becomes the client universe.
		/// </summary>
		public void InitializeUniverse()
		{
			galaxyGenerationThread.Join();
			
			galaxyGenerationThread = null;
			
			universe = buildUniverse;
			buildUniverse = null;
			
			// Only the host builds the server copy. The server lock is held while the server
			// universe and player list are swapped in, because the server thread may be running.
			if(IsHost())
			{
				localServer.Lock();
				Universe buildUniverse  = GameSerializer.Clone(this.universe);
				buildUniverse.SetLocalPlayerID(-1);
				buildUniverse.name = "Server";
				buildUniverse.IsServer = true;
				buildUniverse.AddAIPlayers();
				buildUniverse.PostInit();
				
				buildUniverse.PostInitAllObjectsBase();
				
				// Updated universe set to playerList update
				buildUniverse.SetPlayers(localServer.GetServer().players);
				
				localServer.SetUniverse(buildUniverse);
				// Players and civilizations are relinked after the server's player list is
				// installed.
				buildUniverse.RebindPlayersAndCivs();
				localServer.Unlock();
			}
			
			universe.name = "Client";
			universe.IsServer = false;
			universe.SetMessageListener(this);
			universe.PostInit();
			universe.PostInitAllObjectsBase();
			
			// Only the host has both universes, so only the host checks that generation was
			// deterministic. Any difference throws, and the game does not start.
			if(IsHost())
			{
				localServer.Lock();
				int diff = CheckSum.CompareChecksum(universe, localServer.UNSAFE_GetUniverse());
				localServer.Unlock();
				
				if(diff > 0)
				{
					LogError("Universes are different (" + diff +" differences)");
					throw new InvalidOperationException("universes are different, check ConfigGame, Universe.Build and deterministic randoms");
				}
			}
			
			// The timeline starts empty for a freshly generated galaxy.
			TimelineManager.Get().Reset();
			
			// Initialized UIVersion seed
			try
			{
				// `UIVersion.Ref` may be missing. Any failure here only logs a warning and does
				// not stop the initialization.
				UIVersion.Ref.SetSeed(Get().config.galaxySeed.ToString());
			}
			catch(Exception)
			{
				UnityEngine.Debug.LogWarning("Error setting UIVersion seed. No Client and/or Universe?");
			}

			// game is loaded, register telemetry event for start game
			Telemetry.Instance.RegistryClientStartGameTelemetryEvent(universe);

			// log active mods
			if(GetActiveModIDs().Count > 0)
			{
				Log("*** Active mods: " + GetActiveModsToString());
			}
			else
			{
				Log("*** Game has no mods.");
			}
		}

		/// <summary>
		/// Loads the baked galaxy data on the calling thread before the worker starts, then returns
		/// at once. The caller must later call `InitializeUniverse` to wait for the result.
		/// </summary>
		internal void CreateUniverse()
		{
			AdvancedGalaxyGenerator.GetGalaxyModel(this.config.galaxyModel, this.config.galaxySize).LoadBakedData();
			this.galaxyGenerationThread = new System.Threading.Thread(this.BuildUniverseThreaded);
			this.galaxyGenerationThread.Start();
		}

		/// <summary>
		/// Runs on the worker thread, so the log helpers append stack traces. Exceptions are only
		/// logged, and the thread still ends, so the `Join` in `InitializeUniverse` returns.
		/// </summary>
		public void BuildUniverseThreaded()
		{
			try
			{
				//Generate galaxy in this thread
				this.buildUniverse = new Universe("Server", true, this.universe.gameID);
				this.buildUniverse.SetPlayers(this.universe.GetPlayers());
				this.buildUniverse.SetLocalPlayerID(this.universe.GetLocalPlayerID());
				// Receives `config` by reference, so civilization setup can change the client's
				// working config.
				this.buildUniverse.InitializeCivilizationsFromPlayers(ref this.config);
				this.buildUniverse.Build(this.config);
			}
			catch(Exception ex)
			{
				LogException(ex);
			}
		}

		/// <summary>
		/// Compares the underlying enum values: `InGame` and every state whose value is higher
		/// count as started.
		/// </summary>
		public bool IsGameStarted()
		{
			bool result = (int)this.state >= (int)ClientState.InGame;
			return result;
		}

		/// <summary>
		/// Does nothing when the state is unchanged, so only real transitions are logged.
		/// </summary>
		public void SetState(ClientState newstate)
		{
			if(this.state == newstate)
			{
				return;
			}

			Client.Log("Client state = " + newstate);
			this.state = newstate;
		}

		public void Start()
		{
			Client.Log("----- Client game started -----");

			SetState(ClientState.InGame);

			if(self.universe.localPlayer == null ||
				self.universe.GetObject(self.universe.localPlayer.civilizationID) == null ||
				self.universe.GetLocalPlayerCivilizationID() == -1)
			{
				Client.LogError("No local player / local civilization. Client is not ready to start the game.");
			}
			
			// Queues a research-required notification for the local civilization and an idle
			// notification for each of its colonies before the first `OnNewTurn`.
			self.universe.GetLocalPlayerCivilization().AppendNotification(new NotificationResearchRequired(self.universe.GetLocalPlayerCivilization(), ResearchComponent.NewTechOrigin.NORMAL));

            foreach (Colony colony in self.universe.GetLocalPlayerCivilization().Colonies)
                self.universe.GetLocalPlayerCivilization().AppendNotification(new NotificationColonyIsIdle(colony));

			this.playTime = new Stopwatch();
			this.playTime.Start();
			
			OnNewTurn();
		}

		/// <summary>
		/// Lists every file in every mod folder, whether the mod is active or not.
		/// </summary>
		public List<string> GetModPaths()
		{
			List<string> modPaths = new List<string>();
			foreach(ModItem item in this.mods)
			{
				modPaths.AddRange(Directory.GetFiles(item.folder, "*.*", SearchOption.AllDirectories));
			}
			return modPaths;
		}

		/// <summary>
		/// Lists files of active mods that match the extension. With "yaml", "Mods/A/x.yaml"
		/// becomes "Mods/A/x" when extensions are removed. `Replace` strips every occurrence of
		/// ".yaml" in the path, not only the final one.
		/// </summary>
		public List<string> GetActiveModPaths(string desiredExtension = "*", bool removeExtensions = true)
		{
			List<string> modPaths = new List<string>();
			foreach(ModItem mod in this.mods.Where(m => m.active))
			{
				modPaths.AddRange(Directory.GetFiles(mod.folder, "*." + desiredExtension, SearchOption.AllDirectories));
			}
			
			if(removeExtensions)
			{
				for(int i = 0; i < modPaths.Count; ++i)
				{
					modPaths[i] = modPaths[i].Replace("." + desiredExtension, string.Empty);
				}
			}
			
			return modPaths;
		}

		/// <summary>
		/// IDs of the active mods in their current priority order. Create and connect requests send
		/// this list to the host.
		/// </summary>
		public List<string> GetActiveModIDs()
		{
			List<string> modIDs = new List<string>();
			
			modIDs.AddRange(from m in this.mods where m.active select m.id);
			
			return modIDs;
		}

		/// <summary>
		/// Joins the titles of active mods with ", ". For example, mods A (active), B (inactive)
		/// and C (active) give "A, C".
		/// </summary>
		public string GetActiveModsToString()
		{
			string modsToString = string.Empty;
			for(int i = 0; i < this.mods.Count; ++i)
			{
				if(!this.mods[i].active)
				{
					continue;
				}
				
				if(modsToString.Length > 0)
				{
					modsToString += ", ";
				}
				modsToString += this.mods[i].title;
			}
			return modsToString;
		}

		/// <summary>
		/// Rebuilds the mod list from the subfolders of the Mods folder under the user's Documents
		/// directory, restores each mod's priority and active flag from user settings, then sorts
		/// and saves.
		/// </summary>
		public void CollectMods()
		{
			this.mods.Clear();

			// Mac "~/Documents/Master of Orion/Mods" || PC "C:\Users\<user>\Documents\Master of Orion\Mods"
			string moduleFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/Master of Orion/Mods";

			// Create "Master of Orion/Mods" in "User/Documents"
			if(!Directory.Exists(moduleFolder))
			{
				Directory.CreateDirectory(moduleFolder);
			}

			string[] modFolders = Directory.GetDirectories(moduleFolder);
			SettingsGroup group = UserSettings.GetSettings(UserSettings.Type.Mods);
			for(int f = 0; f < modFolders.Length; f++)
			{
				// Backslashes are normalized so that `LastIndexOf("/")` isolates the folder name
				// used as the title.
				string folder = modFolders[f].Replace("\\", "/");
				
				ModItem mod = new ModItem();
				mod.publishedID = 0;
				mod.title = folder.Substring(folder.LastIndexOf("/") + 1);
				mod.description = File.Exists(folder + "/description.txt") ? AssetManager.Get().Resource<string>(folder + "/description.txt", true) : string.Empty;
				mod.ownerID = 0;
				mod.folder = folder;
				
				// Sums the string hash codes of all .yaml contents with wrapping int arithmetic,
				// then appends the sum in hex to the title. A sum of 255 gives "MyModff", and a
				// sum of -1 gives "MyModffffffff".
				int checkSum = 0;
				foreach(string file in Directory.GetFiles(mod.folder, "*.yaml", SearchOption.AllDirectories))
				{
					string content = AssetManager.Get().Resource<string>(file, true);
					checkSum += content.GetHashCode();
				}
				mod.id = mod.title + checkSum.ToString("x");

				mod.configName = mod.title + "(Local)";

				// Reads the "priority,active" pair written by `SaveModsConfig`. With exactly two
				// values, for example "2,False", the mod gets priority 2 and is inactive.
				// Otherwise the mod is new: priority `int.MaxValue` and active. Values that do not
				// parse throw.
				List<string> modConfigValues = group.GetValues(mod.configName);
				if(modConfigValues.Count == 2)
				{
					mod.priority = int.Parse(modConfigValues[0]);
					mod.active = bool.Parse(modConfigValues[1]);
				}
				else
				{
					mod.priority = int.MaxValue;
					mod.active = true;
				}
				this.mods.Add(mod);
			}

            // Sorts and renumbers, writes the settings back, and notifies `CBOnModsCollected`.
            ReorderMods();
		}

		/// <summary>
		/// The workshop answered a query about the subscribed items: the mod list is collected
		/// again.
		/// </summary>
		public void OnUGCQueryCompleted(SteamUGCQueryCompleted_t data)
		{
			CollectMods();
		}

		/// <summary>
		/// The settings group is cleared before writing, so mods whose folders are gone lose their
		/// entries.
		/// </summary>
		public void SaveModsConfig()
		{
			SettingsGroup group = UserSettings.GetSettings(UserSettings.Type.Mods);
			group.Clear();

			for(int i = 0; i < this.mods.Count; ++i)
			{
				ModItem mod = this.mods[i];
				string key = mod.configName;
				// Produces values such as "0,True". `bool.Parse` reads that capitalized form back
				// in `CollectMods`.
				string value = mod.priority + "," + mod.active;
				group.Set(key, value);
			}
			
			UserSettings.Save();
		}

        /// <summary>
        /// `OrderBy` is stable, so mods with equal priority keep their folder order. Priorities are
        /// then renumbered 0..n-1. For example, priorities 5, MaxValue, 2 become order 2, 5,
        /// MaxValue and are renumbered 0, 1, 2, so new mods go last.
        /// </summary>
        private void ReorderMods()
        {
            this.mods = this.mods.OrderBy(m => m.priority).ToList();

            for (int i = 0; i < this.mods.Count; ++i)
            {
                ModItem mod = this.mods[i];
                mod.priority = i;
            }

            SaveModsConfig();

			if(this.CBOnModsCollected != null)
			{
				this.CBOnModsCollected();
			}
        }

        public bool ClientCanPassTurn()
        {
            if (this.waitingForNewTurn == true)
            {
                return false;
            }

            return true;
        }

		/// <summary>
		/// Refuses to pass the turn after the game has ended, while `baseGame` forbids it, after a
		/// desync, or while a previous turn-complete is still waiting. Otherwise it marks the
		/// player ready and sends the current turn number to the host.
		/// </summary>
		public bool NextTurn()
		{
			if(this.GetState() == ClientState.GameEnded)
			{
				return false;
			}

			if(!this.baseGame.CanPassTurn())
			{
				Client.Log("Cannot pass turn yet!");
				return false;
			}

			if(OutOfSync == true)
			{
				Client.LogWarning("Cannot continue, game went out of sync: current turn is " + this.universe.turn);
				return false;
			}

			if(this.waitingForNewTurn == true)
			{
				Client.LogWarning("cannot execute next turn, still waiting for server response");
				return false;
			}

			this.waitingForNewTurn = true;
			this.isPlayerReady = true;
			Send(new ActionTurnComplete(this.universe.turn));
			return true;
		}

		/// <summary>
		/// With `bCheckLocalPlayer`, returns false until the local player has finished their turn.
		/// After that, returns true if any other connected human player has not finished. AI
		/// players, disconnected players and the local player are skipped.
		/// </summary>
		public bool IsWaitingForPlayers(bool bCheckLocalPlayer = true)
		{
			if(bCheckLocalPlayer == true && Client.GetLocalPlayer().turnComplete == false)
			{
				return false;
			}

			// check if player turn is complete
			foreach(Player p in this.universe.GetPlayers().Values)
			{
				if(p.type != PlayerType.Player)
				{
					continue;
				}

				if(p.playerID == this.universe.GetLocalPlayerID())
				{
					continue;
				}

				if(p.status != PlayerStatus.Connected)
				{
					continue;
				}

				if(p.turnComplete == false)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Advances the local simulation one step, then compares its checksum with the checksum the
		/// server sent. Nothing happens once `OutOfSync` has been set.
		/// </summary>
		public void AdvanceSimulation(int serverChecksum)
		{
			if(this.OutOfSync == true)
			{
				return;
			}
			
			this.universe.AdvanceSimulation();
			
			int localChecksum = CheckSum.CalculateCheckSum(this.universe);
			if(localChecksum != serverChecksum)
			{
				// Always false, so a desync in single player takes the recovery branch below.
				bool verboseCheckSummary = false;

				// Error logging and server side comparision pop-up
				if(NetworkLayer.Get().IsMultiplayer() || verboseCheckSummary == true)
				{
					Client.LogError(StringEnrichment.Format("Client.AdvanceSimulation: game out of sync, local checksum = {0:X} server checksum = {1:X}" , localChecksum, serverChecksum));

					//UI to show that the game went out of sync
					if(IsHost() == true)
					{
						localServer.Lock();

						Client.LogError("------ Server <-> Client Universe ------");
						int diff = CheckSum.CompareChecksum(this.universe, localServer.UNSAFE_GetUniverse());
						localServer.Unlock();

						if(diff > 0)
						{
							Client.LogError("A total of " + diff + " were found");
						}
						else
						{
							Client.Log("No differences were found.");
						}
					}
					else if(UnityEngine.Debug.isDebugBuild)
					{
						Client.LogError("Sending client universe to server, because of out of sync");
						Send(new ActionDebugUniverse(this.universe));
					}

					this.OutOfSync = true;
				}
				else
				{
					//if no multiplayer, force the client to reassume lead of the game
					Client.LogWarning("Attempt to recover from out of sync on turn " + this.universe.turn);
					Client.LogError(StringEnrichment.Format("Client.AdvanceSimulation: game out of sync, local checksum = {0:X} server checksum = {1:X}" , localChecksum, serverChecksum));

					localServer.Lock();
					int diff = CheckSum.CompareChecksum(this.universe, localServer.UNSAFE_GetUniverse());
					if(diff > 0)
					{
						Client.LogError("A total of " + diff + " were found");
					}
					else
					{
						Client.Log("No differences were found.");
					}

					Universe newUniverse = GameSerializer.Clone(this.universe);
					newUniverse.name = "Server";
					newUniverse.isStarted = true;
					newUniverse.IsServer = true;

					newUniverse.PostInit();
					newUniverse.PostInitAllObjectsBase();
					newUniverse.AddAIPlayers();

					newUniverse.GetPlayer(GetLocalPlayer().playerID).connectionID = 1;
					localServer.SetUniverse(newUniverse);
					localServer.Unlock();
				}
			}
		}

		/// <summary>
		/// Runs only when the `showDebugLogs` setting contains "OnNewTurn". It builds a report over
		/// the living major civilizations other than the local one, and `UCPLog` prints it only
		/// when `logOn` is set. The sibling methods below follow the same pattern.
		/// </summary>
		public void ucpCivilizationDiplomacyDebug(string log)
		{
			if(-1 != log.IndexOf("OnNewTurn"))
			{
				string result;
				
				Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
				result = "ucpCivilizationDiplomacyDebug: " + localCiv.Name + "\n";
				
				foreach(Civilization civ in GetUniverse().civilizations)
				{
					if(civ.IsMajorCivilization() && civ.IsAlive && localCiv.ID != civ.ID)
					{
						result += ((MajorCivilization)civ).ucpDiplomacyDebug() + "\n";
					}
				}

				UCPLog(result);
			}
		}

		public void ucpCivilizationOverviewDebug(string log)
		{
			if(-1 != log.IndexOf("OnNewTurn"))
			{
				string result;

				Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
				result = "ucpCivilizationOverviewDebug: " + localCiv.Name + "\n";

				foreach(Civilization civ in GetUniverse().civilizations)
				{
					if(civ.IsMajorCivilization() && civ.IsAlive)
					{
						result += ((MajorCivilization)civ).ucpOverviewDebug() + "\n";
					}
				}
				UCPLog(result);
			}
		}

		public void ucpCivilizationAgentDebug(string log)
		{
			if(-1 != log.IndexOf("OnNewTurn"))
			{
				string result;

				Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
				result = "ucpCivilizationAgentDebug: " + localCiv.Name + "\n";

				foreach(Civilization civ in GetUniverse().civilizations)
				{
					if(civ.IsMajorCivilization() && civ.IsAlive)
					{
						result += ((MajorCivilization)civ).ucpAgentDebug() + "\n";
					}
				}
				
				UCPLog(result);
			}
		}

		public void ucpCivilizationLeaderDebug(string log)
		{
			if(-1 != log.IndexOf("OnNewTurn"))
			{
				string result;

				Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
				result = "ucpCivilizationLeaderDebug: " + localCiv.Name + "\n";

				foreach(Civilization civ in GetUniverse().civilizations)
				{
					if(civ.IsMajorCivilization() && civ.IsAlive)
					{
						result += ((MajorCivilization)civ).ucpLeaderDebug() + "\n";
					}
				}
				
				UCPLog(result);
			}
		}

		public void ucpCivilizationReservesDebug(string log)
		{
			if(-1 != log.IndexOf("OnNewTurn"))
			{
				string result;

				Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
				result = "ucpCivilizationReservesDebug: " + localCiv.Name + "\n";

				foreach(Civilization civ in GetUniverse().civilizations)
				{
					// Unlike the other reports, this one lists only AI-controlled major
					// civilizations.
					if(civ.IsMajorCivilization() && civ.IsAlive && civ.IsAIControlled())
					{
						result += ((MajorCivilization)civ).ucpReservesDebug() + "\n";
					}
				}
				UCPLog(result);
			}
		}

		/// <summary>
		/// Has no "OnNewTurn" gate and is not called from `OnNewTurn`. It always builds the
		/// research report for every living major civilization.
		/// </summary>
		public void ucpCivilizationTechDebug()
		{
			string result;

			Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
			result = "ucpCivilizationTechDebug: " + localCiv.Name + "\n";

			foreach(Civilization civ in GetUniverse().civilizations)
			{
				if(civ.IsMajorCivilization() && civ.IsAlive)
				{
					result += civ.Name + ", ";
					result += civ.research.ucpResearchDebug() + "\n\n";
				}
			}

			UCPLog(result);
		}

		public void ucpCivilizationFleetDebug(string log)
		{
			if(-1 != log.IndexOf("OnNewTurn"))
			{
				string result;
				
				Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
				result = "ucpCivilizationFleetDebug: " + localCiv.Name + "\n";
				
				foreach(Civilization civ in GetUniverse().civilizations)
				{
					if(civ.IsMajorCivilization() && civ.IsAlive)
					{
						result += civ.ucpFleetDebug() + "\n";
					}
				}
				UCPLog(result);
			}
		}

		public void ucpCivilizationBlueprintDebug(string log)
		{
			if(-1 != log.IndexOf("OnNewTurn"))
			{
				string result;

				Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
				result = "ucpCivilizationBlueprintDebug: " + localCiv.Name + "\n";

				foreach(Civilization civ in GetUniverse().civilizations)
				{
					// Includes every living civilization, not only the major ones.
					if(civ.IsAlive)
					{
						result += civ.ucpBlueprintDebug() + "\n";
					}
				}
				UCPLog(result);
			}
		}

		public void ucpCivilizationColoniesDebug(string log)
		{
			if(-1 != log.IndexOf("OnNewTurn"))
			{
				string result;

				Civilization localCiv = GetUniverse().GetCivilizationByID(GetLocalCivilizationID());
				result = "ucpCivilizationColoniesDebug: " + localCiv.Name + "\n";

				foreach(Civilization civ in GetUniverse().civilizations)
				{
					if(civ.IsMajorCivilization() && civ.IsAlive)
					{
						result += civ.ucpColonyDebug() + "\n";
					}
				}
				UCPLog(result);
			}
		}

		/// <summary>
		/// Starts a new turn on the client. It resets the turn flags and, when a game is running
		/// and the local civilization is alive, stores the turn in the timeline and emits the debug
		/// reports. It then notifies observers.
		/// </summary>
		public void OnNewTurn()
		{
			Client.Log("--- New turn : " + this.universe.turn + " ---");

			this.isPlayerReady = false;
			this.isPlayerTurn = true;
			this.universe.isStarted = true;

			// Skipped on the first turn after a load, and when the local civilization is missing
			// or dead.
			if(GameJustLoaded == false && Client.GetLocalPlayerCivilization() != null && Client.GetLocalPlayerCivilization().IsAlive)
			{
				if(OutOfSync == true && NetworkLayer.Get().IsMultiplayer())
				{
					TimelineManager.Get().StoreOOS();
				}

				bool checkAlive = true;
				bool saveTimeline = true;
				
				// Decides whether this turn's snapshot is saved. For example, with `EveryNTurn`
				// and a step of 5, turn 10 is saved and turn 11 is not.
				switch(this.universe.timelineMode)
				{
					case TimelineMode.Disabled:
					saveTimeline = false;
					break;
					
					case TimelineMode.AllTurns:
					saveTimeline = true;
					break;
					
					case TimelineMode.EveryNTurn:
					saveTimeline = (this.universe.turn % this.universe.timelineStep == 0);
					break;
				}
				
				// After a multiplayer game has ended, or during the guided tutorial, only
				// statistics are pushed and no turn is stored.
				if(NetworkLayer.Get().IsMultiplayer() && this.state == ClientState.GameEnded)
				{
					checkAlive = false;
				}

				if(this.universe.runningGuidedTutorial)
				{
					checkAlive = false;
				}
				
				if(checkAlive == true)
				{
					// Store turn
					TimelineManager.Get().PushTurn(saveTimeline);

					// The debug-log selector is read once and passed to each report, and each
					// report checks it for "OnNewTurn".
					string debugLog = UserSettings.GetSettings(UserSettings.Type.UCP).GetString("showDebugLogs", "");
					
					ucpCivilizationDiplomacyDebug(debugLog);
					ucpCivilizationOverviewDebug(debugLog);
					ucpCivilizationColoniesDebug(debugLog);
					ucpCivilizationFleetDebug(debugLog);
					ucpCivilizationBlueprintDebug(debugLog);
					ucpCivilizationAgentDebug(debugLog);
					ucpCivilizationLeaderDebug(debugLog);
				}
				else
				{
					TimelineManager.Get().current.PushStats();
				}
			}

			// Cleared only after the timeline work, so that work can still see that the game was
			// just loaded.
			GameJustLoaded = false;
			waitingForNewTurn = false;

			// The client-level status message goes out first, then the universe announces the new
			// turn and a player-list refresh.
			Get().DispatchMessage(new MessageServerStatusChanged(Universe.ServerStatus.TurnComplete, null));

			universe.DispatchMessage(new MessageOnNewTurn(universe.turn));
			universe.DispatchMessage(new MessageRefreshPlayerList());
		}

		public void EndPlayerTurn()
		{
			Get().DispatchMessage(new MessageOnPlayerTurnEnded());
			
			isPlayerTurn = false;
		}

		public bool IsPlayerReady()
		{
			return this.isPlayerReady;
		}
		
		/// <summary>
		/// Does nothing without a `UIManager`. The first call ends the turn timer and the player
		/// turn. In multiplayer, UI states are then force-closed until the galaxy state is on top.
		/// </summary>
		internal void OnTurnEnded()
		{
			if(UIManager.Get() == null)
			{
				return;
			}
			
			if(isUnrollingStates == false)
			{
				this.unrollStart = UnityEngine.Time.realtimeSinceStartup;

				DispatchMessage(new MessageOnMultiplayerTimer(MessageOnMultiplayerTimer.State.Ended));

				EndPlayerTurn();
			}

			if(NetworkLayer.Get().IsSinglePlayer() == false)
			{
				isUnrollingStates = true;
				
				int maxStepTries = 10;

				while(UIManager.Get().GetCurrentState().GetType() != typeof(UIStateGalaxy))
				{
					// When a state refuses to close, the method returns, and `Update` calls it
					// again on later frames because `isUnrollingStates` is still set. After 5
					// seconds it gives up and leaves whatever state is on top.
					if(UIManager.Get().GetCurrentState().ForceClose() == false)
					{
						if((UnityEngine.Time.realtimeSinceStartup - this.unrollStart) > 5.0f)
						{
							// Unrolling clean to galaxy UIState is not succesfull, exit the loop even if we are not on Galaxy UIState
							break;
						}
						
						// Not Forced Exit, not 5 seconds in Unrolling app thread breaks for performance.
						return;
					}
					else
					{
						// At most 10 successful force-closes happen in one call. For example, 3
						// states above the galaxy use 3 tries and the loop ends normally.
						--maxStepTries;
						if(maxStepTries <= 0)
						{
							Client.LogWarning("OnTurnEnded.Unrolling failed.");
							break;
						}
					}
				}

				isUnrollingStates = false;
				unrollStart = 0;
			}
		}

		/// <summary>
		/// Starts a hosted game, either new or from a save. Returns false if the network cannot
		/// host, or if the save cannot be read or has fewer than two playable races.
		/// </summary>
		public bool CreateHost(string gameName = null, string fromSave = null, bool isPrivate = false)
		{
            this.savePlayerRaceKey = string.Empty;
			
			if(!NetworkLayer.Get().CanCreateHost())
			{
				return false;
			}
			
			SetState(ClientState.PreMatch);
			
			Client.Log("Client: creating game (host)");
			
			List<string> savedMajors = null;
			
			if(fromSave != null)
			{
				Savegame loadedGame = null;
				Universe loadedUniverse = null;
				try
				{
					loadedGame = TimelineManager.Get().GetSaveGame(fromSave);
					if(loadedGame != null)
					{
						loadedUniverse = TimelineManager.Get().GetUniverseFromSave(loadedGame);
					}
				}
				catch(Exception ex)
				{
					UnityEngine.Debug.LogException(ex);
					return false;
				}
				
				if((loadedGame == null || loadedUniverse == null))
				{
					Client.LogError("cannot load save file");
					return false;
				}
				
				loadedGame.config.LoadCustomRaces();
				
				savedMajors = new List<string>();
				
				// `maxPlayers` is recounted as the number of available major races whose
				// civilization is still alive in the save. For example, 4 majors with 3 alive
				// gives 3, which also limits which races the server offers.
				loadedGame.config.maxPlayers = 0;
				
				foreach(ConfigGame.ConfigCivilization civ in loadedGame.config.civilizations)
				{
					RaceType race = SerializedData<RaceType>.Get(civ.raceKey);
					if(race == null)
					{
						continue;
					}
					
					if(race.type == MajorCivilization.TYPE && race.isAvailable)
					{
						Civilization c = loadedUniverse.GetCivilizationByRaceKey(race.key);
						if(c == null || c.IsAlive == false)
						{
							continue;
						}
						
						savedMajors.Add(race.key);
						loadedGame.config.maxPlayers++;
					}
				}

				if(savedMajors.Count < 2)
				{
					LogWarning("Savegame contains " + savedMajors.Count + " available races, cannot create game.");
					return false;
				}
				
				this.config = loadedGame.config;
                // The local player's race is looked up by their network name in the saved
                // universe, so they can reclaim it on connect.
                this.savePlayerRaceKey = loadedUniverse.GetRaceByPlayerName(NetworkLayer.Get().GetPlayerName());
			}
			
			this.config.fromSave = fromSave;
			
			this.localServer = new ServerThread(GetGameID());
			this.localServer.SetConfig(this.config);
			if(savedMajors != null)
			{
				this.localServer.SetAvailableRaces(savedMajors);
			}
			// The lobby size is the smaller of the races the server can offer and `maxPlayers`.
			// For example, 5 races and `maxPlayers` 3 gives 3.
			int numberOfPlayers = UnityEngine.Mathf.Min(this.localServer.GetServer().GetAvailableRacesCount(), this.config.maxPlayers);
			
			this.localServer.Start();
			NetworkLayer.Get().StartHost(gameName, this.config.galaxyModel, this.config.galaxySize, this.config.galaxyAge, isPrivate, numberOfPlayers);
			
			return true;
		}

		public void PushResourceShield(string keyword, Func<bool> availabilityChecker, string alternative = null)
		{
			this.resourceShieldConfigs.Add(new ResourceShieldConfig(keyword, availabilityChecker, alternative));
		}

		public bool IsResourceShielded(string path, bool allowInMP = true)
		{
			string newPath;
			return ShieldResource(path, out newPath, allowInMP);
		}

		public string ShieldResource(string path, bool allowInMP = true)
		{
			string newPath = path;
			ShieldResource(path, out newPath, allowInMP);
			return newPath;
		}

		/// <summary>
		/// Returns true and a rewritten path when a rule applies. When `allowInMP` is true and the
		/// game is online, it returns false and leaves the path unchanged. The rewritten path is
		/// the lowercased input: "Textures/PixelShips/a.png" becomes "textures/Ships/a.png".
		/// </summary>
		public bool ShieldResource(string path, out string newPath, bool allowInMP = true)
		{
			newPath = path;

			if(allowInMP && IsOnline())
			{
				return false;
			}

			string p = path.ToLower();
			for(int i = 0; i < resourceShieldConfigs.Count; i++)
			{
				ResourceShieldConfig config = resourceShieldConfigs[i];

				if(p.Contains(config.keyword))
				{
					if(config.availabilityChecker == null || !config.availabilityChecker())
					{
						newPath = p.Replace(config.keyword, config.alternative);
						return true;
					}
				}
			}

			return false;
		}

        /// <summary>
        /// Each availability check returns false when there is no network; otherwise it asks the
        /// network whether that DLC ID is installed.
        /// </summary>
        public bool RetroFleetsAvailable()
        {
			INetwork network = NetworkLayer.Get().GetNetwork();
			if(network == null) return false;

			uint id = PIXEL_SHIPS_ID_GOG;

			return network.IsDlcInstalled(id);
		}

		public bool TerranKhanateAvailable()
		{
			INetwork network = NetworkLayer.Get().GetNetwork();
			if(network == null) return false;

			uint id = TERRAN_KHANATE_ID_GOG;

			return network.IsDlcInstalled(id);
		}

		public bool GnolamAvailable()
		{
			INetwork network = NetworkLayer.Get().GetNetwork();
			if(network == null) return false;

			uint id = GNOLAM_ID_GOG;

			return network.IsDlcInstalled(id);
		}

		public bool ElerianAvailable()
		{
			INetwork network = NetworkLayer.Get().GetNetwork();
			if(network == null) return false;

			uint id = ELERIAN_ID_GOG;

			return network.IsDlcInstalled(id);
		}

		public bool TrilarianAvailable()
		{
			INetwork network = NetworkLayer.Get().GetNetwork();
			if(network == null) return false;

			uint id = TRILARIAN_ID_GOG;

			return network.IsDlcInstalled(id);
		}

		/// <summary>
		/// Both join paths clear any previous game first, then enter `PreMatch` before asking the
		/// network layer to connect.
		/// </summary>
		public void JoinGame(int gameID)
		{
			ResetGame();
			SetState(ClientState.PreMatch);
			Client.Log("Client: creating online client");
			NetworkLayer.Get().Join(gameID);
		}

		public void CreateClientFromGameInfo(GameInfo gi)
		{
			ResetGame();
			SetState(ClientState.PreMatch);
			Client.Log("Client: creating online client");
			NetworkLayer.Get().Join(gi);
		}

		public void OnConnectedToServer()
		{
			Client.Log("Client.OnConnectedToServer state = " + state);
			if(CBOnConnectedToServer != null)
			{
				CBOnConnectedToServer();
			}
		}

		public bool IsInMainMenu()
		{
			return UIManager.Get().GetState<UIStateMainMenu>() != null;
		}

		/// <summary>
		/// Joins started from outside the main menu are refused with a popup. Otherwise any open
		/// match setup is escaped, the game is remembered in `autoJoinGame`, and the multiplayer
		/// browser is opened if it is not already on the stack.
		/// </summary>
		public void OnJoinRequested(GameInfo gi)
		{
			Client.Log("Client.OnJoinRequested");
			if(IsInMainMenu() == false)
			{
				string header = Localization.Get().GetText("FE_MULTIPLAYER_GAME");
				string body = Localization.Get().GetText("FE_JOINREQUEST_MAINMENU_REQUIRED");
				ButtonData okButton = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");
				UIManager.Get().ShowPopup(header, body, okButton);
				return;
			}
			
			if(UIManager.Get().GetState<UIStateMatchSetup>() != null)
			{
				UIManager.Get().GetState<UIStateMatchSetup>().OnEscape();
			}
			
			autoJoinGame = gi;
			
			UIStateBrowser state = UIManager.Get().GetState<UIStateBrowser>();
			if(state == null)
			{
				UIManager.Get().PushState(new UIState("multiplayer"));
				UIManager.Get().GetCurrentState().Clear();
				MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Browser);
			}
		}

		/// <summary>
		/// Builds the list of unavailable DLC race keys, which stays null when all four are
		/// installed. It then sends the host the save race key, that list and the active mod IDs.
		/// </summary>
		public void OnCreateSucceeded()
		{
			Client.Log("Client.OnCreateSucceeded");

			List<string> unavailableRaces = null;

			if(!TerranKhanateAvailable())
			{
				if(unavailableRaces == null)
				{
					unavailableRaces = new List<string>();
				}

				unavailableRaces.Add("race_terran");
			}

			if(!GnolamAvailable())
			{
				if(unavailableRaces == null)
				{
					unavailableRaces = new List<string>();
				}

				unavailableRaces.Add("race_gnolam");
			}

			if(!ElerianAvailable())
			{
				if(unavailableRaces == null)
				{
					unavailableRaces = new List<string>();
				}

				unavailableRaces.Add("race_elerians");
			}

			if(!TrilarianAvailable())
			{
				if(unavailableRaces == null)
				{
					unavailableRaces = new List<string>();
				}

				unavailableRaces.Add("race_trilarians");
			}

            NetworkLayer.Get().SendToHost(new PacketConnect(this.savePlayerRaceKey, unavailableRaces, GetActiveModIDs()));
		}

		public void OnCreateFailed()
		{
			Client.Log("Client.OnCreateFailed");

			if(CBOnCreateFailed != null)
			{
				CBOnCreateFailed();
			}
		}

		public void OnJoinFailed(PacketKick.Reason reason = PacketKick.Reason.Unknown, string message = null)
		{
			serverPing.Reset();

			Client.Log("Client.OnJoinGameFailed");

			if(CBOnJoinFailed != null)
			{
				CBOnJoinFailed(reason, message);
			}
		}

		/// <summary>
		/// If a match is under way, play continues offline on a fresh local server. Before the
		/// match, only the callback reacts.
		/// </summary>
		public void OnHostDisconnected()
		{
			Log("Client.OnHostDisconnected");
			serverPing.Reset();
			
			if(CBOnHostDisconnected != null)
			{
				CBOnHostDisconnected();
			}

			if(state == ClientState.InGame)
			{
				Log("Starting single player (offline) mode.");
				StartNewHostSinglePlayer();
			}
		}

		/// <summary>
		/// The network is pumped first, so packets that set migration IDs or server state are
		/// handled before the migration check in the same frame.
		/// </summary>
		public void Update()
		{
			NetworkLayer.Get().Update();
			
			CheckForHostMigration();
			
			RunTimedFunctions();

            if (statsNeedStore == true)
            {
                StoreStats();
            }

            if (isUnrollingStates)
            {
                OnTurnEnded();
            }
		}

		public void OnPacket(int connectionID, Packet packet)
		{
			switch(packet.packetType)
			{
				case PacketType.Kick:
				// Kicks matter only to non-hosts. Join-failure reasons go to `OnJoinFailed`, and
				// any other reason is treated as a lost host.
				if(!IsHost())
				{
					PacketKick p = packet as PacketKick;
					Client.Log("Host has kicked us out from the game, reason: " + p.reason);
					
					switch(p.reason)
					{
						case PacketKick.Reason.JoinFailedGameAlreadyStarted:
						case PacketKick.Reason.JoinFailedGameIsFull:
						case PacketKick.Reason.JoinFailedLeftTheGame:
						case PacketKick.Reason.JoinFailedRequiresDLC:
						case PacketKick.Reason.JoinFailedModsMismatch:
						case PacketKick.Reason.JoinFailedDisableMods:
						OnJoinFailed(p.reason, p.message);
						break;
						
						default:
						OnHostDisconnected();
						break;
					}
				}
				break;
				
				// Each ping restarts the server-activity stopwatch and is answered with a pong.
				case PacketType.Ping:
				serverPing.Reset();
				serverPing.Start();
				
				Send(new Packet(PacketType.Pong));
				break;
				
				case PacketType.ServerStatus:
				// Acts only on a change of state. Reaching `PlayersStage` puts the client in game,
				// and if a migration is in progress it completes the migration.
				ServerState newState = (packet as PacketServerStatus).state;
				if(newState != serverState)
				{
					serverState = newState;
					// Client got new server state
					Client.Log("Client got new server state : " + serverState);
					
					if(serverState == ServerState.PlayersStage)
					{
						SetState(ClientState.InGame);
						baseGame.OnEnteredPlayersStage();
						
						if(migrating == true)
						{
							// we were migrating and now server found new host
							OnMigrationComplete();
						}
					}
				}
				break;
				
				case PacketType.CreatePlayer:
				PacketCreatePlayer pcp = packet as PacketCreatePlayer;
				CreateLocalPlayer(pcp);
				break;

				case PacketType.PlayerList:
				PacketPlayerList ppl = packet as PacketPlayerList;
				// The server's list replaces the local player table, then the cached local race
				// key is refreshed before the callbacks run.
				universe.SetPlayers(ppl.players);
				UpdateLocalPlayer();

				if(CBOnConfigChanged != null && ppl.bNotifyConfigChanged == true)
				{
					CBOnConfigChanged();
				}
				if(CBOnPlayerListUpdate != null)
				{
					CBOnPlayerListUpdate();
				}
				break;
				
				case PacketType.PlayerDisconnected:
				PacketPlayerDisconnected pdc = packet as PacketPlayerDisconnected;

				if(universe.GetPlayers().ContainsKey(pdc.disconnectedPlayerID))
				{
					Player disconnectedPlayer = universe.GetPlayers()[pdc.disconnectedPlayerID];            

					// A disconnect of our own player confirms that we left; a non-host treats it
					// as losing the host. Another player's disconnect only raises a notification
					// while in game.
					if(disconnectedPlayer.playerID == GetLocalPlayer().playerID)
					{
						//disconnect request confirmed
						Client.Log("We have been disconnected from the game.");

						if(IsHost() == false)
						{
							OnHostDisconnected();
						}
					}
					else
					{
						Client.Log("Player '" + disconnectedPlayer.name + "' disconnected");

						// Player did not left to main menu (and not timed out)
						if(state == ClientState.InGame)
						{
							GetLocalPlayerCivilization().AppendNotification(new NotificationPlayerStatus(NotificationPlayerStatus.Status.Disconnected, disconnectedPlayer.name));
						}
					}
				}
				break;
				
				case PacketType.Action:
				GameAction action = packet as GameAction;
				
				// Every action marks the timeline as changed. Telemetry failures only log a
				// warning and do not stop the action from being handled.
				TimelineManager.Get().SetAsGameChanged();

				if(Telemetry.UseTelemetry())
				{
					try
					{
						Telemetry.Instance.AddEvent(action.GetTelemetryClientEvent(universe));
					}
					catch(Exception)
					{
						LogWarning("Unable to send telemetry data from " + action.ToString());		
					}
				}
				
				switch(action.actionType)
				{
					case ActionType.Chat:
					ActionChat chat = action as ActionChat;
					if(CBOnChat != null)
					{
						CBOnChat(chat.message, universe.GetPlayer(chat.senderPlayerID));
					}
					break;
					
					case ActionType.StartGame:
					OnStartGameAction(action as ActionStartGame);
					break;
					
					case ActionType.ChunkedAction:
					OnChunkedAction(connectionID, action as ChunckedAction);
					break;
					
					case ActionType.ConfigGame:
					ActionConfigGame cg = action as ActionConfigGame;
					this.config = cg.config;
					
					// Non-hosts register the custom races again from the received config. A null
					// race list from the server throws.
					if(IsHost() == false)
					{
						this.config.LoadCustomRaces(); //re-register custom races
					}
					
					this.availableRaces = cg.availableRaces;
					if(this.availableRaces == null)
					{
						throw new InvalidOperationException("no available races from server.");
					}
					
					if(CBOnConfigChanged != null && cg.bNotify == true)
					{
						CBOnConfigChanged();
					}
					break;
					
					default:
					// Any action not handled here is game logic and is dispatched into the client
					// universe.
					universe.DispatchAction(packet as GameAction);
					break;
				}
				break;
			}
		}

		/// <summary>
		/// Reassembles an action sent in parts numbered from 1, which are expected in order: part 1
		/// starts a new buffer, and each part is appended. When the last part arrives, for example
		/// part 3 of 3, the stream is deserialized and fed back into `OnPacket`.
		/// </summary>
		private void OnChunkedAction(int connectionID, ChunckedAction ca)
		{
			Client.Log("Got ChunckedAction " + ca.currentPart + " / " + ca.totalParts + "...");
			
			if((this.chunkedActionStream == null) || (ca.currentPart == 1))
			{
				this.chunkedActionStream = new MemoryStream();
			}
			
			this.chunkedActionStream.Write(ca.data, 0, ca.data.Length);         
			
			if(ca.currentPart == ca.totalParts)
			{
				Client.Log("ChunkedAction is complete.");
				this.chunkedActionStream.Seek(0, SeekOrigin.Begin);
				GameAction action = GameSerializer.FromStream<GameAction>(this.chunkedActionStream);
				Client.Log("ChunkedAction got: " + action.GetType());
				OnPacket(connectionID, action);
				this.chunkedActionStream = null;
			}
		}

		/// <summary>
		/// Host only. It recomputes the lobby size the same way as `CreateHost`, applies it to the
		/// network session when hosting online, and broadcasts the updated config.
		/// </summary>
		internal void SetMaxPlayers(int maxPlayers)
		{
			if(IsHost() == false)
			{
				return;
			}
			
			Client.Log("Client.SetMaxPlayers = " + maxPlayers);
			
			this.config.maxPlayers = maxPlayers;
			int numberOfPlayers = UnityEngine.Mathf.Min(this.localServer.GetServer().GetAvailableRacesCount(), this.config.maxPlayers);
			
			if(NetworkLayer.Get().IsMultiplayerHost())
			{
				NetworkLayer.Get().SetMaxPlayers(numberOfPlayers);
			}
			
			Send(new ActionConfigGame(Client.Config));
		}

		public void CreateSinglePlayer(string raceKey = null, ConfigGame configGame = null)
		{
			Log("Client.CreateSinglePlayer()");

			// The supplied config is cloned before `ResetGame`, because `ResetGame` rebuilds
			// `config`. Passing `Client.Config` itself therefore still works.
			ConfigGame copyConfigGame = null;
			if (configGame != null)
			{
				copyConfigGame = GameSerializer.Clone(configGame);
			}

			ResetGame();

			if (copyConfigGame != null)
			{
				Client.Config = copyConfigGame;
			}

			SetState(ClientState.PreMatch);
			NetworkLayer.Get().StartSinglePlayer();

			// Missing DLC races are added to the config's unavailable list, and that list is sent
			// in `PacketConnect` below.
			if(!TerranKhanateAvailable())
			{
				this.config.unavailableRaces.Add("race_terran");
			}

			if(!GnolamAvailable())
			{
				this.config.unavailableRaces.Add("race_gnolam");
			}

			if(!ElerianAvailable())
			{
				this.config.unavailableRaces.Add("race_elerians");
			}

			if(!TrilarianAvailable())
			{
				this.config.unavailableRaces.Add("race_trilarians");
			}

			localServer = new ServerThread(universe.gameID);
			localServer.SetConfig(config);
			localServer.Start();
            
			Client.Log("PacketConnect with raceKey = " + raceKey);
			NetworkLayer.Get().SendToHost(new PacketConnect(raceKey, this.config.unavailableRaces, GetActiveModIDs()));
		}

		/// <summary>
		/// Returns the client to `Initial`: config from `sessionConfig`, turn and migration flags
		/// cleared, network reset, local server stopped, and an empty universe.
		/// </summary>
		public void ResetGame()
		{
			Client.Log("[Client] ResetGame");
			
			SetState(ClientState.Initial);

			ResetConfig();

			GameJustLoaded	= false;
			serverState	 	= ServerState.Initial;
			oldHostPlayerID 	= 0;
			newHostPlayerID 	= 0;
			migrating       	= false;
			
			if(migratingTimeout != null)
			{
				migratingTimeout.Stop();
				migratingTimeout = null;
			}
			
			waitingForPlayersPopup  = false;
			TimedFunction   	= null;
			TimedFunctionTime   = 0;
			waitingForNewTurn       = false;
			OutOfSync               = false;
			isPlayerTurn	 	= false;
			isPlayerReady   	= false;
			
			NetworkLayer.Get().Reset();
			
			serverState = ServerState.Initial;
			serverPing.Reset();
			
			StopServer();
			
			universe = new Universe("Client", false);
			availableRaces.Clear();
			playTime = null;
			
			localPlayerRaceKey = string.Empty;
			this.savePlayerRaceKey = string.Empty;
		}

		public void InitGame()
		{
			RaceType.ClearCustomRaces();
		}

		public void ShutdownClient()
		{
			NetworkLayer.Get().Shutdown();

			if(this.localServer != null)
			{
				this.localServer.Close();
				this.localServer = null;
			}
		}

		/// <summary>
		/// Only used in multiplayer. The player is marked as left, and the host also tells its
		/// server.
		/// </summary>
		public void OnPlayerLeft(ulong onlineID)
		{
			if(!NetworkLayer.Get().IsMultiplayer())
			{
				return;
			}

			Player leftPlayer = universe.GetPlayerFromOnlineID(onlineID);
			if(leftPlayer != null)
			{
				leftPlayer.left = true;
				Client.LogWarning("Player " + leftPlayer.name + " has left the game ***.");
				
				if(NetworkLayer.Get().IsMultiplayerHost())
				{
					localServer.OnPlayerLeft(leftPlayer.playerID);
				}
			}
		}

		public void OnClientDisconnected(int connectionID)
		{
			if(this.localServer != null)
			{
				this.localServer.OnClientDisconnected(connectionID);
			}
		}

		public void ReportLoadingProgress(float progress)
		{
			Send(new PacketLoadingStatus(progress));
		}

        /// <summary>
        /// A single-player victory records the emperor in the hall of fame, and if the score
        /// qualifies, saves it and shows the score popup. A defeat while hosting online starts host
        /// migration unless the server has already ended.
        /// </summary>
        public void OnGameEnded(bool playerVictory)
        {
            Client client = this;
            if (client.IsSinglePlayer() && playerVictory)
            {
                Universe universe = Client.GetUniverse();
                Civilization playerCiv = universe.GetCivilizationByID(Client.GetLocalCivilizationID());
                HallOfFamePlayer hofPlayer = PlayerAchievements.Get().AddPlayer(playerCiv.EmperorName, playerCiv.emperorPortrait, playerCiv.race.name, playerCiv.race.filename, universe.difficulty.key);
                MajorCivilization.Score playerScore = (playerCiv as MajorCivilization).GetScore();
                if (PlayerAchievements.Get().PlayerQualifies(playerScore.GetTotalScore()))
                {
                    float totalScore = playerScore.GetTotalScore();
                    HallOfFameDifficulty hofDifficultyData = PlayerAchievements.Get().GetDifficultyData(universe.difficulty.key);
                    hofDifficultyData.AddPlayer(hofPlayer, totalScore);
                    hofPlayer.SetScore(totalScore);
                    PlayerAchievements.Get().ConsolidatePlayerList();
                    int playerRank = hofDifficultyData.GetPlayerRank(hofPlayer);
                    if (0 > playerRank)
                        Log("Added player " + playerCiv.EmperorName + " at rank " + playerRank);

                    PlayerAchievements.Get().SavePlayerAchievements();

                    UIManager.Get().ShowPopup("FE_HALL_OF_FAME", hofPlayer.GetScorePopup(), new ButtonData[]
                    {
                        new ButtonData("FE_CLOSE", "OnPopupCancel", null, null, false)
                    });
                }
            }
            
            if (playerVictory == false)
            {
                if (NetworkLayer.Get().IsMultiplayerHost())
                {
                    if (GetServerState() != ServerState.GameEnded)
                    {
                        SendHostMigration();
                    }
                }
            }
        }

		public string GetGameID()
		{
			if (this.universe != null)
			{
				return this.universe.gameID;
			}
			return string.Empty;
		}

		//host knows about all timeouts, so if anything happens before game starts, he should report it
		public bool ShouldReportTimeouts()
		{
			// True only before the match.
			return (state == ClientState.PreMatch);
		}

		//if client timeouts and the host is busy (e.g. generation a galaxy), we don't want to spam
		//the "slow" warning box, so only game in progress is slow
		public bool IsClientReady()
		{
			// False while the server waits for players or migrates, and while this client waits
			// for players.
			return (serverState != ServerState.WaitingForPlayers &&
				        serverState != ServerState.Migrating &&
				        state != ClientState.WaitingForPlayers);
		}

		public bool IsPlayerTurn()
		{
			return isPlayerTurn;
		}

		public void SetNewHost(int oldHostID, int newHostID)
		{
			Client.Log("Client.SetNewHost: from "+oldHostID+" to "+newHostID);
			oldHostPlayerID = oldHostID;
			newHostPlayerID = newHostID;
		}

		/// <summary>
		/// Picks the first connected, living human player other than ourselves, in enumeration
		/// order. If there is none, the migration completes at once and the game ends here.
		/// </summary>
		public void SendHostMigration()
		{
			int oldHostID = GetLocalPlayer().playerID;
			int newHostID = 0;
			
			foreach(Player p in universe.GetPlayers().Values)
			{
				if(p.status == PlayerStatus.Connected && p.alive && p.type == PlayerType.Player && p.playerID != oldHostID)
				{
					if(newHostID == 0)
					{
						//just get first player
						newHostID = p.playerID;
					}
				}
			}
			
			if(newHostID != 0)
			{
				Client.Log("Started host migration from player ID " + oldHostID + " to playerID " + newHostID);
				Send(new ActionNewHost(0, oldHostID, newHostID));
			}
			else
			{
				Client.Log("there are no more players, game ends here.");
				OnMigrationComplete(); //no one is left, finish game
			}
		}

		private void ProcessCommandLineArgs()
		{
		}

		/// <summary>
		/// Replaces any server with a fresh local one built from a clone of the client universe.
		/// Other human players are disconnected on it, AI players are kept, and the server is
		/// started as a plain single-player host.
		/// </summary>
		private void StartNewHostSinglePlayer()
		{
			NetworkLayer.Get().Reset();
			NetworkLayer.Get().StartSinglePlayer();
			if(this.localServer != null)
			{
				this.localServer.Close();
				this.localServer = null;
			}
			this.serverState = ServerState.Initial;

			this.localServer = new ServerThread(this.universe.gameID);
			this.localServer.SetConfig(this.config);

			Universe newUniverse = GameSerializer.Clone(GetUniverse());
			newUniverse.name = "Server";
			newUniverse.IsServer = true;
			newUniverse.SetMessageListener(null);
			
			this.localServer.SetUniverse(newUniverse);
			this.localServer.SetAsNewHost(false);

			//reset connection ID of local player
			int localPlayerID = GetLocalPlayer().playerID;
			this.localServer.UNSAFE_GetUniverse().GetPlayer(localPlayerID).connectionID = 1;
			
			foreach(Player p in universe.GetPlayers().Values)
			{
				if(p.playerID == localPlayerID)
				{
					//keep
				}
				else
				{
					if(p.type == PlayerType.AI)
					{
						continue;
					}

					p.isHost = false;
					this.localServer.DisconnectPlayer(p.playerID);
				}
			}

			newUniverse.AddAIPlayers();
			newUniverse.PostInit();

			newUniverse.PostInitAllObjectsBase();
			
			localServer.Start();
			
			if(CBOnConnectedToServer != null)
			{
				CBOnConnectedToServer();
			}

			//continue in single player notification here

			GetLocalPlayerCivilization().AppendNotification(new NotificationPlayerStatus(NotificationPlayerStatus.Status.HostDisconnected, null));
			// Flags the player-status change on the running server.
			Server.Get().bPlayerStatusChanged = true;
		}

		private void StopServer()
		{
			if(this.localServer != null)
			{
				this.localServer.Close();
				this.localServer = null;
			}
		}

		/// <summary>
		/// "Starting" shows a wait popup. "Start" adopts the server's config, reports loading
		/// progress 0, clears the UI states, and launches either the included save or a new game
		/// with an empty timeline.
		/// </summary>
		private void OnStartGameAction(ActionStartGame action)
		{
			if(action.state == ActionStartGame.State.Starting)
			{
				string header = Localization.Get().GetText("FE_PLEASE_WAIT");
				string body = Localization.Get().GetText("FE_STARTING_GAME");
				UIManager.Get().ShowGlobalPopup(header, body);
				
				if(CBOnStartingGame != null)
				{
					CBOnStartingGame();
				}
			}
			else if(action.state == ActionStartGame.State.Start)
			{
				UIManager.Get().HideGlobalPopup();
				NetworkLayer.Get().StartGame();
				
				this.config = action.config;
				
				if(CBOnStartGame != null)
				{
					CBOnStartGame(this.config);
				}
				
				Send(new PacketLoadingStatus(0));
				UIManager.Get().ClearStates();

				if(action.savegame != null)
				{
					// load saved game from timeline
					TimelineManager.Get().current = action.savegame;
					TimelineManager.Get().current.localRaceKey = GetLocalPlayer().raceKey;
					try
					{
						// Failures while launching the saved game are logged and not rethrown.
						VelnotoGame.Get().LaunchLoadGame(action.savegame);
					}
					catch(Exception ex)
					{
						UnityEngine.Debug.LogException(ex);
					}
				}
				else
				{
					TimelineManager.Get().Reset();

					VelnotoGame.Get().LaunchGame(null);
				}
			}
		}

		/// <summary>
		/// A packet carrying our current player ID is a reconnect: the ID is kept, and a
		/// `Reconnecting` client moves to `WaitingForPlayers`. Otherwise the new ID is adopted; a
		/// host also marks itself as the server's host and ready, and then the player name is sent.
		/// </summary>
		private void CreateLocalPlayer(PacketCreatePlayer pcp)
		{
			universe.gameID = pcp.gameID;
			serverPing.Reset();
			serverPing.Start();
			
			int existingPlayerID = universe.GetLocalPlayerID();
			
			if(pcp.newPlayerID == existingPlayerID)
			{
				//this is a reconnect, keep player ID
				if(state == ClientState.Reconnecting)
				{
					SetState(ClientState.WaitingForPlayers);
				}
				
				Client.Log("Reconnection successful.");
			}
			else
			{
				int newID = pcp.newPlayerID;
				universe.SetLocalPlayerID(newID);
				localPlayerRaceKey = universe.GetPlayer(newID).raceKey;
				
				if(IsHost())
				{
					localServer.SetHost(newID);
					
					Send(new ActionSetReady(true));
				}
				
				string playerName = NetworkLayer.Get().GetPlayerName();
				Send(new ActionSetPlayerName(playerName));
				
				this.availableRaces = pcp.availableRaces;
				
				OnConnectedToServer();
			}
		}

		private void UpdateLocalPlayer()
		{
			if(universe != null)
			{
				Player local = universe.GetPlayer(universe.GetLocalPlayerID());
				if(local != null)
				{
					localPlayerRaceKey = local.raceKey;
				}
			}
		}

		/// <summary>
		/// Fires the pending callback once its countdown, reduced by each frame's `deltaTime`,
		/// reaches zero. For example, 0.5 s at 60 frames per second takes about 30 frames.
		/// </summary>
		private void RunTimedFunctions()
		{
			if(TimedFunction != null && TimedFunctionTime > 0)
			{
				TimedFunctionTime -= UnityEngine.Time.deltaTime;
				if(TimedFunctionTime <= 0)
				{
					TimedFunction();
					TimedFunctionTime = 0;
				}
			}
		}

		//this client should be the new host
		private void ClientStartNewHost()
		{
			Client.Log("Client.ClientStartNewHost");
			
			// The local player becomes host. Other human players are marked disconnected, and
			// those who were connected are passed to the network layer so the new server can wait
			// for them.
			int localPlayer = GetLocalPlayer().playerID;
			
			List<Player> players = new List<Player>();
			foreach(Player p in universe.GetPlayers().Values)
			{
				if(p.playerID == localPlayer)
				{
					p.isHost = true;
				}
				else if(p.type == PlayerType.Player)
				{
					//store players that were connected before, so when host started,
					//he can wait for them for some time to re-connect
					if(p.status == PlayerStatus.Connected)
					{
						players.Add(p);
					}

					// all others are marked as unavailable
					p.isHost = false;
					p.status = PlayerStatus.Disconnected;
				}
			}
			
			//start server
			NetworkLayer.Get().MigrateBecomeHost(players);
			localServer = new ServerThread(universe.gameID);
			localServer.SetConfig(config);
			// The client universe and its server clone both get seed 0, so they continue from the
			// same random state.
			GetUniverse().SetRandomSeed(0);
			
			Universe newUniverse = GameSerializer.Clone(GetUniverse());
			newUniverse.SetRandomSeed(0);
			localServer.SetUniverse(newUniverse);

			newUniverse.name = "Server";
			newUniverse.IsServer = true;
			newUniverse.SetMessageListener(null);
			newUniverse.GetPlayer(localPlayer).connectionID = 1;
			newUniverse.AddAIPlayers();
			newUniverse.PostInit();
			
			newUniverse.PostInitAllObjectsBase();
			
			// The server is marked as a new host before it starts, and the client waits for
			// players.
			localServer.SetAsNewHost(true);
			localServer.Start();
			
			SetState(ClientState.WaitingForPlayers);
			
			Client.Log("New host started, waiting for " + players.Count + " players to connect.");
		}

		//this client should change his host
		private void ClientChangesHost()
		{
			Client.Log("Client.ClientChangesHost");
			// Reconnects to the new host's player entry and sets state to `Reconnecting`, which
			// `CreateLocalPlayer` later resolves.
			SetState(ClientState.Reconnecting);
			NetworkLayer.Get().MigrateChangeHost(universe.GetPlayer(newHostPlayerID));
		}

		/// <summary>
		/// Stops the timeout, clears the migration IDs, hides the popup if shown, and tells the
		/// game.
		/// </summary>
		private void OnMigrationComplete()
		{
			Client.Log("--- OnMigrationComplete ---");
			
			if(migratingTimeout != null)
			{
				migratingTimeout.Stop();
				migratingTimeout = null;
			}
			
			migrating = false;
			oldHostPlayerID = 0;
			newHostPlayerID = 0;
			
			if(waitingForPlayersPopup == true)
			{
				UIManager.Get().HideGlobalPopup();
				waitingForPlayersPopup = false;
			}

			baseGame.OnMigrationComplete();
		}

		/// <summary>
		/// Called when the migration exceeds its timeout. Clears the migration state like
		/// completion does, then continues offline on a local single-player server and shows a
		/// failure popup.
		/// </summary>
		private void AbortMigration()
		{
			Client.LogError("** Migration aborted **");
			Client.Log("Game can continue as single player. Last multiplayer save can be recovered as last_multiplayer.");
			
			if(migratingTimeout != null)
			{
				migratingTimeout.Stop();
				migratingTimeout = null;
			}
			
			migrating = false;
			oldHostPlayerID = 0;
			newHostPlayerID = 0;
			
			if(waitingForPlayersPopup == true)
			{
				UIManager.Get().HideGlobalPopup();
				waitingForPlayersPopup = false;
			}

			SetState(ClientState.InGame);
			StartNewHostSinglePlayer();

			baseGame.OnMigrationComplete();
			
			string header = Localization.Get().GetText("FE_MULTIPLAYER_GAME");
			string body =  Localization.Get().GetText("FE_MIGRATION_FAILED");
			ButtonData okButton = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");
			UIManager.Get().ShowPopup(header, body, okButton);
		}

		/// <summary>
		/// The timeout is checked first. A migration starts when the server reports `Migrating` and
		/// both host IDs are known. The old host stops its server and reconnects after 1 s. The new
		/// host starts a server, after 0.5 s on TCP or at once otherwise. Other clients reconnect
		/// after 1 s.
		/// </summary>
		private void CheckForHostMigration()
		{
			if(migratingTimeout != null)
			{
				if(migratingTimeout.ElapsedMilliseconds > MIGRATION_TIMEOUT)
				{
					// something is wrong with migration, let's abort it
					migratingTimeout.Stop();
					migratingTimeout = null;
					AbortMigration();
				}
			}
			
			bool migrationStarted = (GetServerState() == ServerState.Migrating &&
			                                  !migrating &&
			                                  oldHostPlayerID != 0 &&
			                                  newHostPlayerID != 0);
			
			if(!migrationStarted)
			{
				return;
			}
			
			migrating = true;
			migratingTimeout = new Stopwatch();
			migratingTimeout.Start();
			
			Client.Log("Client.CheckForHostMigration: Ready to start migration!");

			if(GetLocalPlayer().playerID == oldHostPlayerID)
			{
				Client.Log("I was the old host and I will close my server and reconnect to the new host.");
				
				string header = Localization.Get().GetText("FE_MULTIPLAYER_GAME");
				string body =  Localization.Get().GetText("FE_WAITING_FOR_PLAYERS_MESSAGE");
				UIManager.Get().ShowGlobalPopup(header, body);
				waitingForPlayersPopup = true;
				
				NetworkLayer.Get().MigrateBecomeClient();
				StopServer();
				
				TimedFunction = ClientChangesHost;
				TimedFunctionTime = 1.0f;
			}
			else
			{
				string header = Localization.Get().GetText("FE_MULTIPLAYER_GAME");
				string body =  Localization.Get().GetText("FE_WAITING_FOR_PLAYERS_MESSAGE");
				UIManager.Get().ShowGlobalPopup(header, body);
				waitingForPlayersPopup = true;
				
				if(GetLocalPlayer().playerID == newHostPlayerID)
				{
					Client.Log("I am a client, but I will be the new host.");
					
					// while creating sockets, http request is dispatched asynchronously. Wait 0.5s here before start to
					// let other clients ask for new host (TCP only).
					if(NetworkLayer.Get().HaveNetwork() && NetworkLayer.Get().GetNetwork() is NetworkTCP)
					{
						TimedFunction = ClientStartNewHost;
						TimedFunctionTime = 0.5f;
					}
					else
					{
						ClientStartNewHost();
					}
				}
				else
				{
					Client.Log("I am a client, I will reconnect to the new host.");
					TimedFunction = ClientChangesHost;
					TimedFunctionTime = 1.0f;
				}
			}
		}



		/// <summary>
		/// On other threads the message carries a stack trace so its origin can be found; the same
		/// rule holds for `LogWarning` and `LogError` below.
		/// </summary>
		public static void Log(string message)
		{
			if(IsMainThread() == true)
			{
				UnityEngine.Debug.Log(message);
			}
			else
			{
				UnityEngine.Debug.Log(message + "\n" + UnityEngine.StackTraceUtility.ExtractStackTrace());
			}
		}

		public static bool isUCPLogOn()
		{
			return UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("logOn", false);
		}
		
		/// <summary>
		/// Matches by substring. With `logOn` set and `showDebugLogs` "OnNewTurn,Fleet", the logger
		/// "Fleet" returns true.
		/// </summary>
		public static bool isUCPLogOn(string logger)
		{
			if(false == UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("logOn", false))
			{
				return false;
			}
			
			if(-1 == UserSettings.GetSettings(UserSettings.Type.UCP).GetString("showDebugLogs", "").IndexOf(logger))
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Only prints when `logOn` is set. The prefix is "client" on the main thread and "server"
		/// on any other thread.
		/// </summary>
		public static void UCPLog(string message)
		{
			if(UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("logOn", false))
			{
				if(IsMainThread() == true)
				{
					UnityEngine.Debug.Log("ucp :: client :: " + message);
				}
				else
				{
					UnityEngine.Debug.Log("ucp :: server :: " + message);
				}
			}
		}

		public static void UCPDebugLog(string message, string logLevel)
		{
			if(-1 != UserSettings.GetSettings(UserSettings.Type.UCP).GetString("showDebugLogs", "").IndexOf(logLevel))
			{
				UCPLog(message);
			}
		}
		
		public static Stopwatch UCPStartTimer()
		{
			Stopwatch timer = new Stopwatch();
			timer.Start();
			
			return timer;
		}
		
		/// <summary>
		/// Logs only when the catalog is "BasicTimings" and the time reached 0.25 s. For example,
		/// 300 ms logs "0.3", and 200 ms logs nothing.
		/// </summary>
		public static void UCPEndTimer(Stopwatch timer, string timerName, string debugCatalog)
		{
			timer.Stop();
			float actionTime = timer.ElapsedMilliseconds / 1000.0f;
			
			if(0.25f <= actionTime)
			{
				if("BasicTimings" == debugCatalog)
				{
					UCPLog(timerName + " time = " + actionTime);
				}
			}
		}
		
		public static string UCPEndTimerString(Stopwatch timer)
		{
			timer.Stop();
			float time = timer.ElapsedMilliseconds / 1000.0f;
			
			return time.ToString();
		}

		/// <summary>
		/// Compiled out unless DEBUG_BRILALIO is defined. When active, it logs and throws on
		/// failure on any thread.
		/// </summary>
		[Conditional("DEBUG_BRILALIO")]
		public static void Assert(bool IsTrue, string message = null)
		{
			if(IsTrue != false)
			{
				return;
			}
			
			if(IsMainThread() == true)
			{
				if(message != null)
				{
					UnityEngine.Debug.LogError("Assertion failed: " + message);
				}
				else
				{
					UnityEngine.Debug.LogError("Assertion failed!");
				}
				
				throw new InvalidOperationException("Assertion failed!");
			}
			else
			{
				if(message != null)
				{
					UnityEngine.Debug.LogError("Assertion failed: " + message + "\n" + UnityEngine.StackTraceUtility.ExtractStackTrace());
				}
				else
				{
					UnityEngine.Debug.LogError("Assertion failed!\n" + UnityEngine.StackTraceUtility.ExtractStackTrace());
				}
				
				throw new InvalidOperationException("Assertion failed!");
			}
		}
		
		public static void LogWarning(string message)
		{
			if(IsMainThread() == true)
			{
				UnityEngine.Debug.LogWarning(message);
			}
			else
			{
				UnityEngine.Debug.LogWarning(message + "\n" + UnityEngine.StackTraceUtility.ExtractStackTrace());
			}
		}
		
		public static void LogError(string message)
		{
			if(IsMainThread() == true)
			{
				UnityEngine.Debug.LogError(message);
			}
			else
			{
				UnityEngine.Debug.LogError(message + "\n" + UnityEngine.StackTraceUtility.ExtractStackTrace());
			}
		}
		
		/// <summary>
		/// Logs with the exception's own stack trace, whatever thread it runs on.
		/// </summary>
		public static void LogException(Exception e)
		{
			UnityEngine.Debug.LogError(e.Message + "\n" + e.StackTrace);
		}
		
		public static Universe GetUniverse()
		{
			return Client.self.universe;
		}

		/// <summary>
		/// False as soon as any player slot is null or has no civilization object in the client
		/// universe.
		/// </summary>
		public static bool AllPlayersReady()
		{
			foreach(Player player in Client.GetUniverse().GetPlayers().Values)
			{
				if(player == null)
				{
					return false;
				}
				
				ObjectBase Civilization = Client.GetUniverse().GetObject(player.civilizationID);
				if(Civilization == null)
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Requires a running local server; `localServer` is null otherwise.
		/// </summary>
		public static void LockServer()
		{
			Client.Get().localServer.Lock();
		}
		
		public static void UnlockServer()
		{
			Client.Get().localServer.Unlock();
		}
		
		public static void Send(Packet packet)
		{
			NetworkLayer.Get().SendToHost(packet);
		}
		
		public static bool IsMainThread()
		{
			return (mainThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId);
		}

		public static void ResetSessionConfig()
		{
			Client.self.sessionConfig.InitDefaults();
			Client.ResetConfig();
		}

		/// <summary>
		/// Clones `sessionConfig`, so edits to the working config do not leak back into the
		/// remembered settings.
		/// </summary>
		public static void ResetConfig()
		{
			Client.self.config = GameSerializer.Clone(Client.self.sessionConfig);
		}

		/// <summary>
		/// Copies only the listed match options back into `sessionConfig`. Fields such as
		/// `maxPlayers` and the civilization list are not carried over.
		/// </summary>
		public static void StoreSessionConfig()
		{
			Client.self.sessionConfig.galaxyAge = Client.self.config.galaxyAge;
			Client.self.sessionConfig.galaxySize = Client.self.config.galaxySize;
			Client.self.sessionConfig.difficulty = Client.self.config.difficulty;
			Client.self.sessionConfig.gameSpeed = Client.self.config.gameSpeed;
			Client.self.sessionConfig.startPoint = Client.self.config.startPoint;
			Client.self.sessionConfig.galaxyModel = Client.self.config.galaxyModel;
			Client.self.sessionConfig.galaxySeed = Client.self.config.galaxySeed;
			Client.self.sessionConfig.allowPirates = Client.self.config.allowPirates;
			Client.self.sessionConfig.allowIndependentPlanets = Client.self.config.allowIndependentPlanets;
			Client.self.sessionConfig.allowMonsters = Client.self.config.allowMonsters;
			Client.self.sessionConfig.allowTacticalCombat = Client.self.config.allowTacticalCombat;
			Client.self.sessionConfig.allowShipDesign = Client.self.config.allowShipDesign;
			Client.self.sessionConfig.showAllPlanets = Client.self.config.showAllPlanets;
			Client.self.sessionConfig.showAnomalies = Client.self.config.showAnomalies;
			Client.self.sessionConfig.showGuidedTutorial = Client.self.config.showGuidedTutorial;
			Client.self.sessionConfig.useExcellenceCondition = Client.self.config.useExcellenceCondition;
			Client.self.sessionConfig.useDiplomaticCondition = Client.self.config.useDiplomaticCondition;
			Client.self.sessionConfig.useEconomicCondition = Client.self.config.useEconomicCondition;
			Client.self.sessionConfig.useScientificCondition = Client.self.config.useScientificCondition;
			Client.self.sessionConfig.showResources = Client.self.config.showResources;
			Client.self.sessionConfig.buildRandomized = Client.self.config.buildRandomized;
			Client.self.sessionConfig.allowRandomEvents = Client.self.config.allowRandomEvents;
			Client.self.sessionConfig.allowPerks = Client.self.config.allowPerks;
			Client.self.sessionConfig.useScientificCondition = Client.self.config.useScientificCondition;
			Client.self.sessionConfig.spawnEarlyGamePlanets = Client.self.config.spawnEarlyGamePlanets;
			Client.self.sessionConfig.timelineSaveMode = Client.self.config.timelineSaveMode;
			Client.self.sessionConfig.useAntaransVictoryCondition = Client.self.config.useAntaransVictoryCondition;
		}

		public static Player GetLocalPlayer()
		{
			return Client.self.universe.GetPlayer(Client.self.universe.GetLocalPlayerID());
		}
		
		public static string GetLocalPlayerRaceKey()
		{
			return Client.self.localPlayerRaceKey;
		}

		public static int GetLocalCivilizationID()
		{
			int civID = Client.self.universe.GetLocalCivID();
			return civID;
		}

		public static Civilization GetLocalPlayerCivilization()
		{
			return Client.self.universe.GetObject(GetLocalCivilizationID()) as Civilization;
		}
		
		/// <summary>
		/// Returns -1 when the galaxy model lists no sizes or the configured size key is not among
		/// them.
		/// </summary>
		public static int GetMaxPlayersForCurrentConfig()
		{
			List<ModelledGalaxyData> sizes = SerializedData<GalaxyType>.Get(Client.Config.galaxyModel).GalaxySizes.ToList();
			if(sizes.Count == 0)
			{
				return -1;
			}
			int sizeIndex = sizes.FindIndex(g => g.Key == Client.Config.galaxySize);
			if(sizeIndex >= 0 && sizeIndex < sizes.Count)
			{
				return sizes[sizeIndex].MaxPlayerCount;
			}
			return -1;
		}
		
		public static int GetRecommendedPlayersForCurrentConfig()
		{
			List<ModelledGalaxyData> sizes = SerializedData<GalaxyType>.Get(Client.Config.galaxyModel).GalaxySizes.ToList();
			if(sizes.Count == 0)
			{
				return -1;
			}
			int sizeIndex = sizes.FindIndex(g => g.Key == Client.Config.galaxySize);
			if(sizeIndex >= 0 && sizeIndex < sizes.Count)
			{
				return sizes[sizeIndex].RecommendedPlayerCount;
			}
			return -1;
		}

		public void AssertUniverseIsInServer(Universe universe)
		{
		}

        /// <summary>
        /// Requires a logged-on network that accepts achievements. A successful set marks the stats
        /// for storage in the next `Update`.
        /// </summary>
        public void SetAchievement(Achievements.AchievementType achievement)
        {
            if (!NetworkLayer.Get().IsLoggedOn())
                return;

            INetwork network = NetworkLayer.Get().GetNetwork();
            if (!network.CanSetAchievementsAndStats())
                return;

            string name = achievement.ToString();
            network.SetAchievement(name);
            statsNeedStore = true;
        }

        /// <summary>
        /// Adds `value` to the stored stat instead of replacing it. For example, a stored 4 plus 1
        /// becomes 5.
        /// </summary>
        public void SetStat(Achievements.StatType stat, int value)
        {
            if (!NetworkLayer.Get().IsLoggedOn())
                return;

            INetwork network = NetworkLayer.Get().GetNetwork();
            if (!network.CanSetAchievementsAndStats())
                return;

            string name = stat.ToString();
            int oldValue = 0;
            network.GetStat(name, out oldValue);
            network.SetStat(name, value + oldValue);
            
            OnStatSet(stat);

            statsNeedStore = true;
        }

        public int GetStat(Achievements.StatType stat)
        {
            if (!NetworkLayer.Get().IsLoggedOn())
                return 0;

            INetwork network = NetworkLayer.Get().GetNetwork();
            if (!network.CanSetAchievementsAndStats())
                return 0;

            string name = stat.ToString();
            int oldValue = 0;
            network.GetStat(name, out oldValue);
            return oldValue;

        }

        public bool GetAchievement(Achievements.AchievementType achievement)
        {
            if (!NetworkLayer.Get().IsLoggedOn())
                return false;

            INetwork network = NetworkLayer.Get().GetNetwork();
            if (!network.CanSetAchievementsAndStats())
                return false;

            return network.GetAchievement(achievement.ToString());
        }

        /// <summary>
        /// Leaves `statsNeedStore` set when the store fails, so `Update` tries again next frame.
        /// </summary>
        private void StoreStats()
        {
            if (!NetworkLayer.Get().IsLoggedOn())
                return;

            INetwork network = NetworkLayer.Get().GetNetwork();
            if (network.StoreStats())
                statsNeedStore = false;
        }

        private void OnStatSet(Achievements.StatType stat)
        {
        }

        public void ResetAchievements()
        {
        }

    }
}
