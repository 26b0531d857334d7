/*
 * Runs the authoritative game session. It keeps the lobby's player table and match config, admits
 * and removes players, and turns lobby actions into config and player-list broadcasts. During play
 * it dispatches actions into the server universe and replicates them to players. Each Update pulls
 * packets from the network layer into OnPacket, then Tick advances the state machine, then
 * timedAction fires delayed sends. The players dictionary is the same instance handed to the
 * universe through SetPlayers, so adds and removes here are seen there. Race assignment compares
 * base race keys, which are keys with any "_custom" suffix removed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Backend;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Backend.MatchSetup;
using Backend.Civilizations;
using System;

namespace Backend.Core
{
    public class Server
    {
        private const int PING_INTERVAL = 5000;
        public const int CONNECTION_TIMEOUT = 30000;
        public Universe universe;
        
        public ConfigGame config = new ConfigGame();
        /// <summary>
        /// Keys of major civilizations flagged available, with the "race_random" placeholder
        /// appended last; it is the pool for race acquisition and is sent to clients with config
        /// and create-player packets.
        /// </summary>
        List<string> availableRaces = new List<string>();
        /// <summary>
        /// Keyed by playerID; holds human and AI players alike, and entries are removed only while
        /// in Prematch (see DisconnectPlayer).
        /// </summary>
        public Dictionary<int, Player> players = new Dictionary<int, Player>();
        Stopwatch tickTimer = new Stopwatch();
        /// <summary>
        /// Set when a player drops during PlayersStage; Tick consumes it once, calling
        /// ServerCheckForNextTurn and clearing it.
        /// </summary>
        public bool bPlayerStatusChanged;
        /// <summary>
        /// Last constructed instance; Get and GetUniverse read it, so they return null or throw
        /// before the constructor has run.
        /// </summary>
        private static Server self;
        /// <summary>
        /// Clamped to the number of availableRaces entries by SetMaxPlayers and SetAvailableRaces;
        /// the admission checks in this class read config.maxPlayers instead.
        /// </summary>
        private int maxPlayers = 8;

        private Core.ServerState state = ServerState.Prematch;

        /// <summary>
        /// Holds actions that arrive while the universe is running an action or simulating;
        /// ProcessActionQueue drains it after the next direct dispatch.
        /// </summary>
        Queue<GameAction> nestedActionQueue = new Queue<GameAction>();

        /// <summary>
        /// Delayed callbacks advanced from Update; StartGame uses it to send the Start packet 1000
        /// after the roster broadcast.
        /// </summary>
        private TimedAction timedAction = new TimedAction();

        /// <summary>
        /// Set by StartMigration and never cleared in this class; while set, client disconnects are
        /// ignored.
        /// </summary>
        private bool migrating = false;

        public Server(string sessionGUID)
        {
            // The stopwatch is started here but read nowhere in this class.
            tickTimer = new Stopwatch();
            tickTimer.Start();

            SetState(ServerState.Prematch);

            // Game data is initialized before the universe is built and before RaceType entries
            // are read below.
            Universe.InitializeGameData();

            universe = new Universe("Server", true, sessionGUID);
            // The universe shares this dictionary, so later player changes need no
            // re-registration.
            universe.SetPlayers(players);

            self = this;

            RaceType[] raceTypes;
            SerializedData<RaceType>.ToArray(out raceTypes);

            for (int i = 0; i < raceTypes.Length; i++)
            {
                // Only major civilizations flagged available enter the pool; pirates, monsters,
                // Orions and Antarans are added later as special AIs.
                if (raceTypes[i].type == MajorCivilization.TYPE && raceTypes[i].isAvailable == true)
                {
                    availableRaces.Add(raceTypes[i].key);
                }
            }

            // The placeholder is always present, so three available majors give four entries;
            // every race loop below skips it explicitly.
            availableRaces.Add("race_random");
        }

        public static Server Get()
        {
            return self;
        }

        public static Backend.Core.Universe GetUniverse()
        {
            return self.universe;
        }

        public bool ShouldLockForCombat(Player player)
        {
            // Locks only for a human player in a single-player session; a null player yields
            // false.
            return player != null && (Client.Get().IsSinglePlayer() && !player.IsAIPlayer());
        }

        public bool ShouldLockForDiplomacy(Player player)
        {
            // Any human player locks for diplomacy regardless of session type; null yields false.
            return player != null && !player.IsAIPlayer();
        }

        ~Server()
        {
        }

        /// <summary>
        /// For every human player, asks the universe to drop the AI civilization holding that
        /// player's race key.
        /// </summary>
        void RemoveAIsTakenByPlayers()
        {
            foreach (var player in players.Values)
            {
                if (player.type == PlayerType.Player)
                {
                    Client.Log("Removing AI as it is taken by a player: " + player.raceKey);
                    universe.RemoveAIByRaceKey(player.raceKey);
                }
            }
        }

        /// <summary>
        /// Resolves every "race_random" player to a concrete race; seeding with galaxySeed makes
        /// the picks repeat for the same seed and the same dictionary order.
        /// </summary>
        public void ReplaceRandomCivs(bool bBroadcast)
        {
            var r = new System.Random(config.galaxySeed);

            foreach (var player in players.Values)
            {
                if (player.raceKey == "race_random")
                {
                    // AIs avoid the config's unavailable list, while humans avoid their own skip
                    // list sent at connect time.
                    var skipRaceKeys = player.type == PlayerType.AI ? config.unavailableRaces : player.skipRaceKeys;
                    // Each pick updates raceKey before the next iteration, and AcquireRace
                    // excludes races held by any player, so two random players never draw the same
                    // base race; when nothing is left the key becomes null.
                    player.raceKey = AcquireRace(random: r, skipRaceKeys: skipRaceKeys);
                }
            }

            if (bBroadcast)
                UpdateConfigAndPlayers();
        }

        /// <summary>
        /// Adds an AI for every pool key that no player holds by exact key; CreateAIPlayer still
        /// applies its own max-player and race checks.
        /// </summary>
        void AutoFillAIs(bool bBroadcast)
        {
            // Iterates a copy of the pool rather than the field itself.
            var tmpRaceKeys = new List<string>(availableRaces);

            foreach (var raceKey in tmpRaceKeys)
            {
                if (IsRaceInUse(raceKey))
                    continue;

                Client.Log("AutoFill: adding " + raceKey);

                CreateAIPlayer(raceKey, bBroadcast); // add specific AI
            }
        }

        /// <summary>
        /// Only a RequestStart received while in Prematch does anything; any other state or request
        /// kind is ignored.
        /// </summary>
        void StartGame(ActionStartGame asg)
        {
            if (asg.state == ActionStartGame.State.RequestStart && state == ServerState.Prematch)
            {
                var cfg = asg.config;

                // a save that cannot be opened leaves the lobby as it was
                var sg = cfg.fromSave != null ? TimelineManager.Get().GetSaveGame(cfg.fromSave) : null;
                // The save is validated before any state change, so a bad save returns with the
                // lobby untouched.
                if (cfg.fromSave != null && sg == null)
                {
                    Client.LogError("[Server] unable to open savegame: " + cfg.fromSave);
                    return;
                }

                // Switching to WaitingForPlayers here makes the default action branch in OnPacket
                // drop gameplay actions until every human reports loaded.
                SetState(ServerState.WaitingForPlayers, true);

                // Tell clients server has acknowledge the request
                var ps = new ActionStartGame(ActionStartGame.State.Starting);
                SendAll(ps);

                // replace received config with the oficial server config
                config = GameSerializer.Clone<ConfigGame>(cfg);

                // Random civs are resolved before special AIs are added, so the special keys never
                // enter the random draw.
                ReplaceRandomCivs(bBroadcast:false);

                if (cfg.fromSave != null)
                {
                    // auto fill to fake connection for all available empires
                    AutoFillAIs(bBroadcast:false);
                }

                // Pirates, monsters, Antarans and Orions use special keys, so CreateAIPlayer adds
                // them even when the lobby is at config.maxPlayers.
                if (cfg.allowPirates)
                {
                    // add pirates AI
                    CreateAIPlayer(PirateCivilization.RACE_KEY, false);
                }


                if (cfg.allowMonsters)
                {
                    // add monsters AI
                    CreateAIPlayer(MonsterCivilization.RACE_KEY, false);
                }


                if (cfg.useAntaransVictoryCondition)
                {
                    // add Antarans AI
                    CreateAIPlayer(AntaranCivilization.RACE_KEY, false);
                }

                // add orions AI
                CreateAIPlayer(OrionCivilization.RACE_KEY, false);

                // The final roster, including the new AIs, reaches clients before the Start
                // packet.
                UpdateConfigAndPlayers();

                if (cfg.fromSave != null)
                {
                    // loading from save...

                    if (sg != null)
                    {
                        Client.Log("[Server] sending " + sg.lastTurnData.compressedData.Length / 1024 + " kb of universe data.");


                        // Compressed save data over 65536 bytes goes out chunked; for example
                        // 200,000 bytes takes the chunked path, 40,000 bytes a single packet.
                        bool chunked = sg.lastTurnData.compressedData.Length > 65536;

                        if (chunked)
                        {
                            // Both paths wait 1000 on timedAction, so the Start packet leaves a
                            // later Update rather than this call.
                            timedAction.Add(() => SendAllChunkedPacket(new ActionStartGame(ActionStartGame.State.Start, cfg, sg)), 1000);
                        }
                        else
                        {
                            timedAction.Add(() => SendAll(new ActionStartGame(ActionStartGame.State.Start, cfg, sg)), 1000);
                        }
                    }
                    else
                    {
                        Client.LogError("[Server] unable to open savegame: " + cfg.fromSave);
                        return;
                    }
                }
                else
                {
                    // A new game starts immediately with no save payload.
                    SendAll(new ActionStartGame(ActionStartGame.State.Start, cfg));
                }
            }
        }

        /// <summary>
        /// Entry point for every client packet; Connect is handled before the action gate, so
        /// connections are processed even while migrating.
        /// </summary>
        public void OnPacket(int connectionID, Packet packet)
        {
            // insert back senderID
            var p = GetPlayerFromConnection(connectionID);
            if (p != null)
            {
                // The sender ID is overwritten from the connection mapping; for an unknown
                // connection the packet keeps the ID it arrived with.
                packet.senderPlayerID = p.playerID;
            }

            switch (packet.packetType)
            {
                case PacketType.LoadingProgress:
                    if (players.ContainsKey(packet.senderPlayerID))
                    {
                        // Progress is stored per player and rebroadcast; WaitForPlayers treats a
                        // value of 2 or more as loaded.
                        players[packet.senderPlayerID].loadProgress = (packet as PacketLoadingStatus).loadProgress;
                        UpdatePlayers();
                    }

                    break;

                case PacketType.Connect:
                    var pc = packet as PacketConnect;
                    // Custom races are reloaded from config before race acquisition runs in
                    // ConnectPlayer.
                    UpdateCustomRaces();
                    Client.Log("Got Connect packet from "+connectionID+" id "+pc.playerID +" racekey "+pc.raceKey);
                    ConnectPlayer(connectionID, pc.playerID, pc.raceKey, pc.skipRaceKeys, pc.activeModIDs);
                    return;

                case PacketType.Action:
                    var action = packet as GameAction;
                    // While migrating, every action is dropped, lobby actions included.
                    if (!CanProcessActions())
                        return;

                    switch (action.actionType)
                    {
                        case ActionType.ChangeRace:
                            var a = action as ActionChangeRace;

                            // The lookup uses senderPlayerID, but the change is applied to
                            // sourcePlayerID.
                            if (a.sourcePlayerID == -1)
                            {
                                Client.LogError("ActionChangeRace didnt provided a playerID");
                            }
                            else if (players.ContainsKey(a.senderPlayerID))
                            {
                                var senderPlayer = players[a.senderPlayerID];

                                Client.Log("ActionChangeRace ID" + a.sourcePlayerID + " From:" + senderPlayer.raceKey + " To:" + a.newRaceKey + " hasCustom:" + ((a.customRace != null) ? "Yes" : "No"));

                                if (senderPlayer.raceKey == a.newRaceKey)
                                {
                                    break;
                                }

                                // Custom race cleanup happens only in a new multiplayer game; from
                                // a save or in single player the custom entry stays in config.
                                bool isNewGame = config.fromSave == null;
                                bool isMultiplayerGame = NetworkLayer.Get().IsMultiplayer();

                                if (isNewGame && isMultiplayerGame)
                                {
                                    RaceType prevRaceType = SerializedData<RaceType>.Get(p.raceKey);
                                    if (prevRaceType == null)
                                    {
                                        Client.LogWarning("Current player race does not exist.");
                                        break;
                                    }
                                    bool prevRaceCustom = senderPlayer.raceKey.Contains("_custom"); 
                                    bool canWipeCustomData = prevRaceType.stereotype != null && prevRaceType.stereotype.Length > 0;
                                    // Example: a custom key ending in "_custom" whose stereotype
                                    // is the base key, switching back to that base key, counts as
                                    // returning and drops the custom entry; IsRaceFree still
                                    // allows the base key because in-use checks compare exact
                                    // keys.
                                    bool isReturningToStereotype = (prevRaceCustom && canWipeCustomData && a.newRaceKey == prevRaceType.stereotype);

                                    if (prevRaceCustom)
                                    {
                                        // Switching from a custom race to any free race also drops
                                        // the custom entry; if the target is taken, the entry
                                        // stays.
                                        if (isReturningToStereotype || IsRaceFree(a.newRaceKey))
                                        {
                                            Client.Log("Removing custom race "+ p.raceKey);
                                            PlayerLeavesRace(a.sourcePlayerID);
                                        }
                                    }
                                }

                                // A custom race payload wins over newRaceKey.
                                if (a.customRace != null)
                                {
                                    SetPlayerAsCustomRace(a.sourcePlayerID, a.customRace);
                                }
                                else
                                {
                                    ChangePlayerRace(a.sourcePlayerID, a.newRaceKey);
                                }
                            }
                            break;

                        case ActionType.AddRemoveAI:
                            var pr = action as ActionAddRemoveAI;
                            // Adding without a race key creates a "race_random" AI that
                            // ReplaceRandomCivs resolves at start.
                            if (pr.bAdd)
                            {
                                CreateAIPlayer(pr.raceKey);
                            }
                            else
                            {
                                DisconnectPlayer(pr.playerIDToRemove);
                            }
                            break;

                        case ActionType.StartGame:
                            StartGame(action as ActionStartGame);
                            break;

                        case ActionType.ConfigGame:
                            var acfg = action as ActionConfigGame;
                            // The whole config is replaced by the client's copy; custom races are
                            // reloaded and surplus players trimmed before the action is
                            // re-broadcast.
                            config = acfg.config;
                            UpdateCustomRaces();
                            ValidatePlayersCount();
                            // The broadcast action carries the server's pool, not the client's.
                            acfg.availableRaces = availableRaces;
                            SendAll(action);
                            break;

                        case ActionType.SetPlayerName:
                            RunSetPlayerName(action as ActionSetPlayerName);
                            break;

                        case ActionType.SetReady:
                            bool ready = (action as ActionSetReady).ready;
                            // The sender must be in players; the dictionary indexer throws
                            // otherwise.
                            players[action.senderPlayerID].ready = ready;
                            UpdateConfigAndPlayers();
                            break;

                        case ActionType.DebugUniverse:
                            // Marks the local client out of sync and logs a checksum comparison
                            // between the received universe and the server's.
                            Client.Get().OutOfSync = true;
                            string debugUniversePlayerName = Localization.Get().GetText("GLOBAL_PLAYER");
                            debugUniversePlayerName = p.name;

                            Client.Log(" -- Begin Debug Universe for player ID: " + p.playerID + " name: " + debugUniversePlayerName + " -- ");

                            int difCount = CheckSum.CompareChecksum((action as ActionDebugUniverse).universe, universe, "Player-Remote Universe", "Server Universe");
                            if (difCount > 0)
                            {
                                Client.LogError("A total of " + difCount + " were found");
                            }
                            else
                            {
                                Client.Log("No differences were found.");
                            }

                            Client.Log(" -- End Debug Universe for player ID: " + p.playerID + " name: " + debugUniversePlayerName + " -- ");
                            break;

                        default:
                            // Gameplay actions arriving before all players have loaded are
                            // dropped, not queued.
                            if (state == ServerState.WaitingForPlayers)
                            {
                                Client.LogWarning("[Server] Got action while waiting for players, this should not happend. Ignoring " + action.actionType);
                            }
                            else
                            {
                                if (action.targetPlayerID != -1)
                                {
                                    // send to a specific player ID
                                    // used for direct client to client actions, like fleet transfer, colony transfer, treaty acceptance

                                    var targetPlayer = universe.GetPlayer(action.targetPlayerID);
                                    // Direct actions are relayed only to human players; an AI or
                                    // unknown target is logged and dropped.
                                    if (targetPlayer != null && targetPlayer.type == PlayerType.Player)
                                    {
                                        targetPlayer.Replicate(action);
                                    }
                                    else
                                    {
                                        Client.LogError("Client to client action sent to an invalid player ID: " + action.targetPlayerID);
                                    }
                                }
                                else
                                {
                                    // simple action: re-broadcast
                                    RunAndBroadcast(action);
                                }

                            }

                            break;
                    }
                    break;

            }
        }

        void RunSetPlayerName(ActionSetPlayerName a)
        {
            string name = a.name;
            // Names longer than 32 characters are cut; a 40-character name keeps its first 32.
            if (name.Length > 32)
            {
                name = name.Substring(0, 32);
            }

            // The sender must be in players; the indexer throws otherwise.
            players[a.senderPlayerID].name = name;
            UpdateConfigAndPlayers();
        }

        public void UpdateCustomRaces()
        {
            config.LoadCustomRaces();
        }

        public void Update()
        {
            // Packets are dispatched before Tick, so status changes from this call are seen by the
            // same Tick; delayed actions run last.
            NetworkLayer.Get().DispatchServerPackets();
            Tick();
            timedAction.Update();
        }

        /// <summary>
        /// Linear scan returning the first player bound to the connection, or null when none is.
        /// </summary>
        Player GetPlayerFromConnection(int connectionID)
        {
            foreach (var p in players.Values)
            {
                if (p.connectionID == connectionID)
                    return p;
            }

            return null;
        }

        public void OnClientDisconnected(int connectionID)
        {
            // During migration a dropped connection is ignored instead of turning the player into
            // an AI.
            if (IsMigrating())
                return;

            var player = GetPlayerFromConnection(connectionID);
            if (player != null)
                DisconnectPlayer(player.playerID);
        }

        
        /// <summary>
        /// Moves to PlayersStage once every human who has not left is connected with loadProgress
        /// of at least 2.
        /// </summary>
        void WaitForPlayers()
        {
            int ck = 0;
            int playersCount = 0;
            foreach (var player in players.Values)
            {
                if (player.type == PlayerType.Player && !player.left)
                {
                    playersCount++;
                    if (player.loadProgress >= 2 && player.status == PlayerStatus.Connected)
                    {
                        ck++;
                    }
                }
            }

            // With no humans counted the state never advances; for example, three humans with two
            // loaded keeps waiting.
            if (playersCount > 0)
            {
                if (playersCount == ck)
                {
                    Client.Log("[Server] All players are ready, turn begins.");
                    universe.isStarted = true;
                    // The universe is marked started before the state broadcast reaches clients.
                    SetState(ServerState.PlayersStage, true);
                } 
            }
        }

        /// <summary>
        /// Simulating and PostTurn do nothing here; other code moves the state out of them.
        /// </summary>
        void Tick()
        {
            switch (state)
            {
                case ServerState.WaitingForPlayers:
                    WaitForPlayers();
                    break;

                case ServerState.PlayersStage:
                    if (bPlayerStatusChanged == true)
                    {
                        universe.ServerCheckForNextTurn();
                        bPlayerStatusChanged = false;
                    }
                    // The multiplayer timer is checked on every tick of PlayersStage, while the
                    // next-turn check runs only after a status change.
                    universe.ServerCheckMultiplayerTimer();
                    break;

                case ServerState.Simulating:
                    break;

                case ServerState.AIStage:
                    universe.RunAI();
                    break;

                case ServerState.PostTurn:
                    break;

                case ServerState.PostTurnComplete:
                    // ServerFinishTurn is called on every tick while the state stays
                    // PostTurnComplete.
                    universe.ServerFinishTurn();
                    break;
            }
        }

        public ServerState GetState()
        {
            return state;
        }

        /// <summary>
        /// Without bBroadcast only the server's own state changes, and clients are not told.
        /// </summary>
        public void SetState(ServerState state, bool bBroadcast = false)
        {
            this.state = state;

            if (bBroadcast)
                SendAll(new PacketServerStatus(state));
        }

        public void StartMigration()
        {
            migrating = true;
            // While processing, only the flag is set and the state is left alone; disconnects are
            // still ignored through IsMigrating.
            if (!IsProcessing())
                SetState(ServerState.Migrating, true);

        }

        /// <summary>
        /// Flipping a human to an AI that is ready and connected keeps turn checks from waiting on
        /// the dropped player; the universe then adds AI players.
        /// </summary>
        void ReplacePlayerWithAI(Player player)
        {            
            player.ready = true;
            player.status = PlayerStatus.Connected;
            player.type = PlayerType.AI;

            universe.AddAIPlayers();
        }

        /// <summary>
        /// These keys skip both the max-player check and race acquisition in CreateAIPlayer.
        /// </summary>
        public bool IsSpecialRace(string racekey)
        {
            return (racekey == PirateCivilization.RACE_KEY ||
                    racekey == MonsterCivilization.RACE_KEY ||
                    racekey == OrionCivilization.RACE_KEY ||
                    racekey == "race_random" ||
                    racekey == "race_antaran");
        }

        public void CreateAIPlayer(string requestedRaceKey = null, bool bBroadcast = true)
        {
            string raceKey;

            // Special keys are taken verbatim, so several AIs can share one special key.
            if (requestedRaceKey != null && IsSpecialRace(requestedRaceKey))
            {
                // special case for contants
                raceKey = requestedRaceKey;
            }
            else
            {
                // Regular AIs count against config.maxPlayers, humans included.
                if (players.Count >= config.maxPlayers)
                {
                    Client.LogWarning("Max players reached, cannot add AI.");
                    return;
                }

                if (requestedRaceKey != null)
                {
                    // A named race must be free, or AcquireRace returns null and no AI is created.
                    raceKey = AcquireRace(requestedRaceKey);
                }
                else
                {
                    // Without a named race the AI gets the placeholder, which ReplaceRandomCivs
                    // resolves at game start.
                    raceKey = "race_random";
                }
            }

            if (raceKey == null)
            {
                Client.LogError("unable to create AI player, cannot acquire race: requestedRaceKey = " + requestedRaceKey);
                return;
            }

            var p = new Player(PlayerType.AI);
            p.ready = true;
            p.status = PlayerStatus.Connected;

            p.name = Localization.Get().GetText("GLOBAL_COMPUTER");
            p.raceKey = raceKey;
            players.Add(p.playerID, p);

            if (bBroadcast)
            {
                UpdateConfigAndPlayers();
            }
        }

        /// <summary>
        /// Trims players down to config.maxPlayers by removing AIs first (the first in dictionary
        /// order), then the highest-ID human who is not host.
        /// </summary>
        void ValidatePlayersCount()
        {
            while (players.Count > config.maxPlayers)
            {
                int countBefore = players.Count;
                int removePlayerID = -1;
                foreach (var p in players.Values)
                {
                    if (p.type == PlayerType.AI)
                    {
                        removePlayerID = p.playerID;
                        break;
                    }
                }

                if (removePlayerID != -1)
                {
                    DisconnectPlayer(removePlayerID);
                }
                else
                {
                    //! remove the player with greatest playerID different than zero (host).
                    foreach(var p in players.Values.OrderByDescending(m => m.playerID))
                    {
                        if(p.type != PlayerType.AI && !p.isHost)
                        {
                            removePlayerID = p.playerID;
                            break;
                        }                        
                    }

                    if(removePlayerID != -1)
                    {
                        DisconnectPlayer(removePlayerID);
                    }
                }

                // DisconnectPlayer removes entries only in Prematch; in other states a pass
                // removes nobody and the loop stops. Example: max 4 with six players, one of them
                // AI, removes the AI and then the highest-ID non-host human.
                if (players.Count == countBefore)
                    break;
            }
        }

        /// <summary>
        /// True only when at least one race is still free and every free race is in the joiner's
        /// skip list, which the kick reason uses to tell a missing DLC race from a full game.
        /// </summary>
        bool PlayerRequiresDLCToConnect(List<string> skipRaceKeys = null)
        {
            int availableRacesCount = 0;

            foreach (string racekey in availableRaces)
            {
                if (racekey == "race_random")
                    continue;

                if (!IsRaceFree(racekey))
                    continue;

                if (players.Values.Any(m => GetBaseRace(m.raceKey).Contains(GetBaseRace(racekey))))
                    continue;

                availableRacesCount++;

                // check against skipped races
                if (!skipRaceKeys.Contains(GetBaseRace(racekey)))
                    return false;
            }

            return availableRacesCount > 0;
        }

        /// <summary>
        /// A named race is returned only if free, and the skip list and random source are ignored.
        /// Otherwise a uniform pick is made from the free, unheld, non-skipped pool, or null is
        /// returned when none is left.
        /// </summary>
        string AcquireRace(string requestedRaceKey = null, List<string> skipRaceKeys = null, System.Random random = null)
        {
            if (requestedRaceKey != null)
            {
                if (IsRaceFree(requestedRaceKey))
                {
                    return requestedRaceKey;
                }
                else
                {
                    return null;
                }
            }

            List<string> availableRaces = new List<string>();

            foreach (string racekey in this.availableRaces)
            {
                if (racekey == "race_random")
                    continue;

                if (!IsRaceFree(racekey))
                    continue;

                // The held check uses substring containment on base keys, so a player on a custom
                // variant blocks its base race too.
                if (players.Values.Any(m => GetBaseRace(m.raceKey).Contains(GetBaseRace(racekey))))
                    continue;

                availableRaces.Add(racekey);
            }

            if (skipRaceKeys != null)
            {
                availableRaces.RemoveAll(m => skipRaceKeys.Contains(GetBaseRace(m)));
            }

            if (availableRaces.Count > 0)
            {
                if (random == null)
                {
                    // Without a supplied generator the pick is unseeded, unlike ReplaceRandomCivs.
                    random = new System.Random();
                }

                return availableRaces[random.Next(availableRaces.Count)];
            }

            return null;
        }

        /// <summary>
        /// Cuts the key at its first "_custom"; a key with "_custom2" after its base returns just
        /// the base part, and a key without the suffix is returned unchanged.
        /// </summary>
        string GetBaseRace(string racekey)
        {
            if (racekey.Contains("_custom"))
            {
                return racekey.Substring(0, racekey.IndexOf("_custom"));
            }
            return racekey;
        }

        /// <summary>
        /// The placeholder is always free; any other key needs its base in the pool and no player
        /// on the exact same key.
        /// </summary>
        bool IsRaceFree(string racekey)
        {
            if (racekey == "race_random")
            {
                return true;
            }

            if (!availableRaces.Select(m => GetBaseRace(m)).Contains(GetBaseRace(racekey)))
            {
                return false;
            }

            return !IsRaceInUse(racekey);
        }

        bool IsRaceInUse(string race_key)
        {
            return players.Values.Any(m => m.raceKey == race_key);
        }

        void SetPlayerAsCustomRace(int playerID, ConfigGame.ConfigCustomRace customRace)
        {
            // The custom race must be in config and reloaded before ChangePlayerRace, whose free
            // check relies on the custom key's base being in the pool.
            config.customRaces.Add(customRace);
            UpdateCustomRaces();
            ChangePlayerRace(playerID, customRace.raceKey);
        }

        /// <summary>
        /// Removes the config entry matching the player's current key and reloads custom races; the
        /// player's raceKey is left as it was.
        /// </summary>
        void PlayerLeavesRace(int playerID)
        {
            Player player = players[playerID];

            RaceType thisRaceType = SerializedData<RaceType>.Get(player.raceKey);

            ConfigGame.ConfigCustomRace customRaceToRemove = config.customRaces.Where(m => m.raceKey == player.raceKey).FirstOrDefault();
            if (customRaceToRemove == null)
                return;

            config.customRaces.Remove(customRaceToRemove);

            UpdateCustomRaces();
        }

        /// <summary>
        /// Reassigns a player's race if the player exists, the key differs and the new race is
        /// free, then broadcasts the roster; each failure only logs.
        /// </summary>
        void ChangePlayerRace(int playerID, string newRaceKey)
        {
            if (!players.ContainsKey(playerID))
            {
                Client.LogWarning("playerID not found");
                return;
            }

            var player = players[playerID];

            if (player.raceKey == newRaceKey)
                return;

            if (!IsRaceFree(newRaceKey))
            {
                Client.LogError("Cannot change race. Race " + newRaceKey + " is not available.");
                return;
            }

            players[playerID].raceKey = newRaceKey;

            RaceType raceType = SerializedData<RaceType>.Get(newRaceKey);

            UpdateConfigAndPlayers();
        }

        /// <summary>
        /// Moves the first player found on oldRaceKey to newRaceKey after the same free check, then
        /// broadcasts.
        /// </summary>
        void ChangePlayerRace(string oldRaceKey, string newRaceKey)
        {
            if (oldRaceKey == newRaceKey)
                return;

            if (!IsRaceFree(newRaceKey))
            {
                Client.LogError("Cannot change race to " + newRaceKey + ". Race is not available.");
                return;
            }

            var p = players.Values.Where(m => m.raceKey == oldRaceKey).FirstOrDefault();

            if (p == null)
            {
                Client.LogError("Cannot change race. There is no player using race " + oldRaceKey);
                return;
            }

            p.raceKey = newRaceKey;

            UpdateConfigAndPlayers();
        }


        public void SetHost(int playerID)
        {
            // The playerID must exist; the dictionary indexer throws otherwise.
            var p = players[playerID];
            p.isHost = true;
            UpdateConfigAndPlayers();
        }

        /// <summary>
        /// Returns false and sends a kick reason on every refusal; true means the connection is
        /// bound to a player and the client has been told its player ID.
        /// </summary>
        public bool ConnectPlayer(int connectionID, int playerID = 0, string raceKey = null, List<string> skipRaceKeys = null, List<string> activeModIDs = null)
        {
            Client.Log("Server.ConnectPlayer() with connectionID " + connectionID);
            // A nonzero known ID is a reconnect, which is allowed in any state, unlike new joins.
            bool playerExists = playerID != 0 && players.ContainsKey(playerID);
            if (playerExists)
            {
                Client.Log("Server.ConnectPlayer : player with playerID " + playerID + " is reconnecting.");

                var p = players[playerID];
                if (p.left)
                {
                    Client.LogWarning("Player " + p.name + " wants to reconnect, but has already leaved the game.");
                    SendTo(connectionID, new PacketKick(PacketKick.Reason.JoinFailedLeftTheGame));
                    return false;
                }

                p.connectionID = connectionID;
                p.status = PlayerStatus.Connected;

                // The player is passed by ref, so the network layer can replace the stored
                // reference.
                NetworkLayer.Get().StorePlayerAddress(connectionID, ref p);

                // recover Player
                UpdateConfigAndPlayers();

                // recover whole universe
                SendTo(connectionID, new PacketCreatePlayer(p.playerID, availableRaces, universe.gameID));
                // The reconnecting client gets the current state, so it can resume mid-game.
                SendTo(connectionID, new PacketServerStatus(state));
            }
            else
            {
                if (state != ServerState.Prematch)
                {
                    // new players only at Prematch
                    Client.Log("Server got a ConnectPlayer in an invalid state: " + state);
                    SendTo(connectionID, new PacketKick(PacketKick.Reason.JoinFailedGameAlreadyStarted));
                    return false;
                }

                // When full, the first AI in dictionary order is evicted before the recheck; that
                // AI stays removed even if a later check rejects the joiner.
                if (players.Count >= config.maxPlayers)
                {
                    Client.Log("Max players reached, attempt to remove an AI.");

                    foreach (var aiPlayer in players.Values)
                    {
                        if (aiPlayer.type == PlayerType.AI)
                        {
                            DisconnectPlayer(aiPlayer.playerID);
                            break;
                        }
                    }
                }

                if (players.Count >= config.maxPlayers)
                {
                    Client.LogWarning("Max players reached, cannot connect.");
                    SendTo(connectionID, new PacketKick(PacketKick.Reason.JoinFailedGameIsFull));
                    return false;
                }

                // new player
                var p = new Player(PlayerType.Player);
                p.name = Localization.Get().GetText("GLOBAL_PLAYER");

                var acquiredRaceKey = AcquireRace(raceKey, skipRaceKeys);

                // A taken requested race falls back to any free race, ignoring the skip list.
                if (raceKey != null && acquiredRaceKey == null)
                {
                    // try to give different race
                    acquiredRaceKey = AcquireRace(null);
                    Client.LogWarning("Player connect specified an unavailable race: " + raceKey + ". Giving " + acquiredRaceKey + " instead.");
                }
                else if (acquiredRaceKey != null)
                {
                    Client.Log("Player connected got requested race: " + acquiredRaceKey);
                }

                // add new player
                if (acquiredRaceKey == null)
                {
                    Client.LogError("no races available, cannot connect player.");

                    if (PlayerRequiresDLCToConnect(skipRaceKeys))
                    {
                        SendTo(connectionID, new PacketKick(PacketKick.Reason.JoinFailedRequiresDLC));
                    }
                    else
                    {
                        SendTo(connectionID, new PacketKick(PacketKick.Reason.JoinFailedGameIsFull));
                    }
                    return false;
                }

                List<string> hostModIDs = Client.Get().GetActiveModIDs();
                if(hostModIDs == null)
                {
                    hostModIDs = new List<string>();
                }

                if(activeModIDs == null)
                {
                    activeModIDs = new List<string>();
                }

                // Mod lists must match in count and order; for example, host mods [a, b] against
                // client mods [b, a] are rejected at index 0.
                if(hostModIDs.Count != activeModIDs.Count)
                {
                    // A host with no mods tells the client to disable its mods instead of listing
                    // the host's mods.
                    if (hostModIDs.Count == 0)
                    {
                        SendTo(connectionID, new PacketKick(PacketKick.Reason.JoinFailedDisableMods));
                    }
                    else
                    {
                        SendTo(connectionID, new PacketKick(PacketKick.Reason.JoinFailedModsMismatch, Client.Get().GetActiveModsToString()));
                    }

                    return false;
                }

                for (int i = 0; i < hostModIDs.Count; i++)
                {
                    if(hostModIDs[i] != activeModIDs[i])
                    {
                        SendTo(connectionID, new PacketKick(PacketKick.Reason.JoinFailedModsMismatch, Client.Get().GetActiveModsToString()));
                        return false;
                    }
                }

                // The race chosen above is committed only after the mod checks pass, so a mod kick
                // leaves players unchanged.
                p.raceKey = acquiredRaceKey;

                if (skipRaceKeys != null)
                {
                    // The skip list is copied, so later changes to the caller's list do not reach
                    // the player.
                    p.skipRaceKeys = new List<string>();
                    p.skipRaceKeys.AddRange(skipRaceKeys);
                }

                p.connectionID = connectionID;
                p.status = PlayerStatus.Connected;

                players.Add(p.playerID, p);

                NetworkLayer.Get().StorePlayerAddress(connectionID, ref p);

                UpdateConfigAndPlayers();
                SendTo(connectionID, new PacketCreatePlayer(p.playerID, availableRaces, universe.gameID));
            }

            return true;
        }

        /// <summary>
        /// Marks a player as left; a left player cannot reconnect and is not counted by
        /// WaitForPlayers.
        /// </summary>
        public void OnPlayerLeft(int playerID)
        {
            var player = universe.GetPlayer(playerID);

            if (player == null)
            {
                return;
            }

            player.left = true;

            UpdatePlayers();
        }

        public void DisconnectPlayer(int playerID)
        {
            if (!players.ContainsKey(playerID))
                return;

            var p = players[playerID];

            // An AI notice excludes the AI's own connection ID; a human notice goes to all
            // connected humans, the departing one included, since its status is still Connected
            // here.
            if (p.type == PlayerType.AI)
            {
                SendAllOther(p.connectionID, new PacketPlayerDisconnected(p.playerID));
            }
            else
            {
                Send(new PacketPlayerDisconnected(p.playerID), broadcast: true);
            }

            p.status = PlayerStatus.Disconnected;
            if (state == ServerState.Prematch)
            {
                // Only in Prematch is the entry deleted; after the lobby the player stays in the
                // table for the universe.
                players.Remove(playerID);
                UpdatePlayers();
            }
            else
            {
                // Live players become AIs, and ReplacePlayerWithAI sets the status back to
                // Connected.
                if (p.alive)
                {
                    // replace player with AI
                    ReplacePlayerWithAI(p);
                }

                UpdatePlayers();

                // Prompts the next Tick to recheck whether the turn can end without this player.
                if (state == ServerState.PlayersStage)
                    bPlayerStatusChanged = true;
            }
        }

        /// <summary>
        /// Sends the config with the pool and then the full player list marked with the true flag;
        /// UpdatePlayers sends the list without that flag.
        /// </summary>
        public void UpdateConfigAndPlayers()
        {
            SendAll(new ActionConfigGame(config, availableRaces, false));

            PacketPlayerList p = new PacketPlayerList(true);
            p.players = players;
            SendAll(p);
        }

        public void UpdatePlayers()
        {
            PacketPlayerList p = new PacketPlayerList();
            p.players = players;
            SendAll(p);
        }

        /// <summary>
        /// Unicast needs a real connection ID; broadcast goes to connected humans, skipping the
        /// given connection, and -1 excludes none of them.
        /// </summary>
        void Send(Packet packet, int connectionID = -1, bool broadcast = true)
        {
            if (!broadcast)
            {
                if (connectionID != -1)
                    NetworkSend(connectionID, packet);
            }
            else
            {
                foreach (var p in players.Values)
                {
                    if (p.type == PlayerType.Player && p.status == PlayerStatus.Connected && p.connectionID != connectionID)
                    {
                        NetworkSend(p.connectionID, packet);
                    }
                }
            }
        }

        public void NetworkSend(int connectionID, Packet p)
        {
            NetworkLayer.Get().SendToClient(connectionID, p);
        }

        public void SendTo(int connectionID, Packet packet)
        {
            Send(packet, connectionID, false);
        }

        void SendAllOther(int connectionID, Packet packet)
        {
            Send(packet, connectionID, true);
        }

        void SendAll(Packet packet)
        {
            Send(packet, -1);
        }

        /// <summary>
        /// Splits the serialized packet into 65536-byte chunks numbered from 1; for example 150,000
        /// bytes makes two full chunks plus 18,928 bytes, so three parts.
        /// </summary>
        void SendAllChunkedPacket(Packet packet)
        {
            using (MemoryStream ms = GameSerializer.ToStream(packet))
            {
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                int bytesCount = (int)ms.Length;
                int parts = (bytesCount / 65536) + ((bytesCount % 65536) > 0 ? 1 : 0);

                Client.Log("SendAllChunkedPacket: will send " + parts + " parts of 64kb [total = " + ms.Length + "kb ]");

                // One buffer is reused for every chunk, with the byte count passed alongside so
                // the last partial chunk is sized correctly.
                var readBytes = new byte[65536];
                int remainingBytes = bytesCount;
                for (int i = 0; i < parts; i++)
                {
                    int currentRead = Math.Min(remainingBytes, 65536);
                    
                    ms.Read(readBytes, 0, currentRead);

                    SendAll(new ChunckedAction(readBytes, currentRead, i+1, parts));
                    
                    remainingBytes -= currentRead;

                    if (remainingBytes == 0)
                        break;
                }
            }
        }

        /// <summary>
        /// Applies an action to the server universe and replicates it. While the universe is busy
        /// the action is queued, and it runs only when a later call finds the universe idle and
        /// drains the queue.
        /// </summary>
        public void RunAndBroadcast(GameAction a)
        {
            if (universe.runningAction != null ||
                universe.Simulating)
            {
                nestedActionQueue.Enqueue(a);
                return;
            }


            // The action is dispatched before broadcast, so a verify checksum reflects the
            // post-action universe.
            universe.DispatchAction(a);
            if (a.broadcast)
            {
                Broadcast(a);
            }

            ProcessActionQueue();
        }

        /// <summary>
        /// Drains queued actions in FIFO order, at most 1000 per call; actions queued during these
        /// dispatches are drained in the same loop, and any beyond the cap stay queued.
        /// </summary>
        public void ProcessActionQueue()
        {
            if (nestedActionQueue.Count == 0)
                return;

            int count = 0;

            while (nestedActionQueue.Count > 0 && count < 1000)
            {
                GameAction a = nestedActionQueue.Dequeue();

                universe.DispatchAction(a);
                if (a.broadcast)
                {
                    Broadcast(a);
                }

                count++;
            }

            if (count >= 1000)
            {
                Client.LogError("Nested Action Queue!");
            }
        }

        /// <summary>
        /// Replicates to every player, AIs included, followed by a checksum action when verify is
        /// set, carrying the universe checksum and objectIDIndex.
        /// </summary>
        public void Broadcast(GameAction a)
        {
            ActionVerifyChecksum actionChecksum = null;

            if (a.verify)
            {
                int checkVal = CheckSum.CalculateCheckSum(universe);
                int globalIndex = universe.objectIDIndex;
                actionChecksum = new ActionVerifyChecksum(a.actionType, a.actionID, checkVal, globalIndex);
            }

            foreach (var p in players.Values)
            {
                // Immediate actions skip the connection they came from.
                if (a.immediate && a.senderConnectionID == p.connectionID)
                    continue;

                p.Replicate(a);
                if (actionChecksum != null)
                    p.Replicate(actionChecksum);
            }
        }

        /// <summary>
        /// Unlike Send, this includes any human whose status is not Disconnected and routes through
        /// the static instance.
        /// </summary>
        void BroadcastPacket(Packet packet)
        {
            // broadcast to all connected players
            foreach (var p in players.Values)
            {
                if (p.type == PlayerType.Player && p.status != PlayerStatus.Disconnected)
                {
                    Server.Get().SendTo(p.connectionID, packet);
                }
            }
        }

        public void CreateUniverse()
        {
            // Civilizations are created from the roster before the build; config is passed by ref
            // and may be changed by the universe.
            universe.InitializeCivilizationsFromPlayers(ref config);

            universe.Build(config);

            universe.PostInitAllObjectsBase();

            UpdateConfigAndPlayers();
        }

        /// <summary>
        /// Example: requesting 8 with six pool entries gives 6, and the placeholder counts as an
        /// entry.
        /// </summary>
        public void SetMaxPlayers(int maxPlayers)
        {
            this.maxPlayers = maxPlayers;

            if (this.maxPlayers > availableRaces.Count)
                this.maxPlayers = availableRaces.Count;
        }

        public int GetAvailableRacesCount()
        {
            return this.availableRaces.Count;
        }

        public List<string> GetAvailableRaces()
        {
            return new List<string>(availableRaces);
        }

        public void SetAvailableRaces(List<string> availableRaces)
        {
            // The list is cloned, so the caller keeps no shared reference.
            this.availableRaces = GameSerializer.Clone(availableRaces);

            Client.Log("SetAvailableRaces --");
            foreach(string race in availableRaces)
            {
                Client.Log(race);
            }
            Client.Log("--");

            if (maxPlayers > availableRaces.Count)
                maxPlayers = availableRaces.Count;
        }

        public void LoadUniverse(Universe u)
        {
            // The server works on its own clone, so the caller's universe is not modified.
            universe = GameSerializer.Clone(u);
            universe.name = "Server";
            universe.IsServer = true;

            universe.PostInit();

            universe.SetLocalPlayerID(-1);
            universe.SetPlayers(players);

            foreach (var civ in universe.civilizations)
            {
                // All civilizations are unbound first, so only races held by current players get
                // rebound below.
                civ.playerID = -1;
            }

            foreach (var p in players.Values)
            {
                var civ = universe.GetCivilizationByRaceKey(p.raceKey);
                if (civ != null)
                {
                    p.civilizationID = civ.ID;
                    civ.playerID = p.playerID;
                }

                if (p.type == PlayerType.Player)
                {
                    // Humans restart at zero load progress, so WaitForPlayers waits for them to
                    // load again.
                    p.loadProgress = 0;

                    // remove AI taken by players...
                    universe.RemoveAIByRaceKey(p.raceKey);
                }
            }

            // AI players are added only after AIs holding human races are removed.
            universe.AddAIPlayers();

            universe.PostInitAllObjectsBase();
        }

        public void SetAsNewHost(bool bWaitForPlayers)
        {
            if (bWaitForPlayers)
            {
                // The state is set without a broadcast to clients.
                SetState(ServerState.WaitingForPlayers);
            }
            else
            {
                SetState(ServerState.PlayersStage);
            }
        }

        public bool IsProcessing()
        {
            // Busy means the universe is simulating or the state is a simulation or AI stage;
            // StartMigration defers its state change while this holds.
            return universe.Simulating ||
                state == ServerState.Simulating ||
                state == ServerState.AIStage ||
                state == ServerState.AIStageLocked;
        }

        public bool IsAILocked()
        {
            return state == ServerState.AIStageLocked || universe.HasAILocks();
        }

        public bool IsMigrating()
        {
            return migrating;
        }

        public bool CanProcessActions()
        {
            // Only the Migrating state blocks actions.
            return state != ServerState.Migrating;
        }
    }
}
