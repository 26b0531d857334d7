/*
 * Holds the whole game state and drives it turn by turn: registered objects by ID, stars,
 * civilizations, players, AI players, leaders, random events and the stock exchanges of the major
 * civilizations. Build generates a galaxy from a match config and seeds starting fleets, exchanges
 * and hostilities. It calls PostInit to create the path finders and spatial data that territory
 * and travel queries depend on. Actions enter through DispatchAction: target ID 0 runs
 * RunUniverseAction, and any other ID goes to the registered object. On the server, completed
 * player turns lead through ServerCheckForNextTurn to the AI stage (RunAI, paused while AI locks
 * are held) and then ServerFinishTurn, which runs AdvanceSimulation and broadcasts the resulting
 * checksum that clients pass to their own advance. Outgoing events go through DispatchMessage to a
 * single listener.
 */
using AI;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using GameCore.Utils;
using System;
using ProtoBuf;
using AStar;
using System.Collections.Concurrent;
using UnityEngine;
using Backend.Research;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.RandomEvents;
using Backend.MatchSetup;
using Backend.Tactical;
using Backend.Leaders;
using Backend.Diplomacy;
using Backend.Achievements;
using Backend.Notifications;
using System.Globalization;

namespace Backend.Core
{
  [GameData]
  public partial class Universe : IChecksum
  {
    /// <summary>
    /// CurrentYear adds the turn counter to this base, so turn 0 reads as 2300 and turn 25 as 2325.
    /// </summary>
    private const int INITIAL_YEAR = 2300;
    public const int MAX_CIVILIZATIONS = 30; // used for hostilities bitmask

    // Telemetry data
    VictoryType telemetryVictoryType;
    /// <summary>
    /// Record of one pending AI lock. PushAILock fills lockId from GlobalLockID and PopAILock
    /// removes the record by that ID; while any record exists, RunAI stops and the server stays in
    /// AIStageLocked. civId is the civilization the lock was pushed for.
    /// </summary>
    public class AILock
    {
      public int lockId;
      public int civId;
    }

    /// <summary>
    /// Cache key for GetStarSeparationLevels. Equals compares only the GetHashCode results, which
    /// mix the two stars' hashes as (from * 397) ^ target, so the order of the stars changes the
    /// key in general.
    /// </summary>
    public struct GetStarSeparationLevelsParams
    {
      public Star from;
      public Star target;

      public GetStarSeparationLevelsParams(Star from, Star target)
      {
        this.from = from;
        this.target = target;
      }

      public override bool Equals(object obj)
      {
        return GetHashCode() == obj.GetHashCode();
      }

      public override int GetHashCode()
      {
        int hash = from.GetHashCode();
        hash = (hash * 397) ^ target.GetHashCode();
        return hash;
      }
    }

    public int civilizationIndex;
    public int starIndex;
    /// <summary>
    /// Not saved. The constructor seeds it with 0, Build with the galaxy seed, and every
    /// AdvanceSimulation replaces it with GetRandom(), whose seed depends only on initialSeed and
    /// turn.
    /// </summary>
    [NonSerialized]
    private GameRandom randomizer;
    /// <summary>
    /// Created at the end of Build, after hostilities are set.
    /// </summary>
    public GalacticCouncil galacticCouncil = null;
    public int turn;
    /// <summary>
    /// Set to true by PostInit.
    /// </summary>
    [NonSerialized]
    public bool isStarted = false;
    [NonSerialized]
    private IMessageReceiver messageListener;
    [NonSerialized]
    public SpatialData spatialData;

    /// <summary>
    /// Created lazily by PushAILock; HasAILocks treats null and empty alike as no lock held.
    /// </summary>
    [NonSerialized]
    public List<AILock> AILocks = null;

    /// <summary>
    /// Holds the action only while DispatchAction runs it and is reset to null afterwards, also
    /// when the handler throws.
    /// </summary>
    [NonSerialized]
    public GameAction runningAction;

    public string name;
    public bool IsServer;
    public int initialSeed;
    /// <summary>
    /// Computed once in Build from the anomaly percentage and the star count; Anomaly.OnTurn runs
    /// each turn only while it is positive.
    /// </summary>
    public int anomaliesCount = 0;
    public int nextInterval = 0;
    /// <summary>
    /// Percent chance compared against a 0-99 roll in ProcessRandomEvents: it grows by
    /// RandomEvent.chancePerTurn on misses and returns to RandomEvent.initialChance when an event
    /// fires. nextAvailableEventTurn is the global cooldown set at the same moment.
    /// </summary>
    public int currentEventChance;
    public int nextAvailableEventTurn;

    /// <summary>
    /// Filled by CalculateSize from the star bounding box plus a margin; size is the mean of the
    /// two widths.
    /// </summary>
    public float sizeX;
    public float sizeY;
    public float size;

    /// <summary>
    /// Recounted by UpdateStatsCache in PostInit and at the end of each AdvanceSimulation; only
    /// occupied orbit slots count.
    /// </summary>
    [NonSerialized]
    public int totalPlanets; // cached value

    public bool showAllPlanets;
    public bool showAnomalies;
    /// <summary>
    /// Turns true in CheckForInterstellarStockExchange and is never cleared there; economic victory
    /// and the economic ranking wait for it.
    /// </summary>
    public bool isISEActive = false;

    /// <summary>
    /// True only from the start of a turn's simulation, after Cleanup, until its end.
    /// </summary>
    [NonSerialized]
    public bool Simulating = false;
    /// <summary>
    /// Server-side battle instance created by a tactical AttackFleet and destroyed in
    /// RunTacticalBattleResolution; tactical actions other than the resolution are dropped while it
    /// is null.
    /// </summary>
    [NonSerialized]
    public Battlefield battlefield = null;

    public bool allowRandomEvents;
    public bool allowPerks;

    public Difficulty difficulty;

    public int MultiplayerTurnTime; // turn limit in seconds, 0 = unlimited
    /// <summary>
    /// Created lazily by StartTurnTimer or ResetTurnTimer; ServerCheckMultiplayerTimer compares its
    /// elapsed milliseconds with MultiplayerTurnTime * 1000.
    /// </summary>
    [NonSerialized]
    public Stopwatch multiplayerTimer = null; // Timer used to count machine time towards tunr limit

    public ResearchSpeed researchSpeed;

    public ProductionSpeed productionSpeed;

    public PopulationGrowthSpeed populationGrowthSpeed;

    public TimelineSaveMode timelineSaveMode;

    public GameSpeed gameSpeed;

    /// <summary>
    /// Copied from the config in Build and cleared by ActionFinishGuidedTutorial.
    /// </summary>
    public bool runningGuidedTutorial = false;

    /// <summary>
    /// File time (DateTime.ToFileTime) taken when Build starts.
    /// </summary>
    long firstTimePlayed = 0;
    bool isSandboxMode = false;

    [NonSerialized]
    public Stopwatch stopwatch = new Stopwatch();

    public int CURRENT_VERSION = 1;

    /// <summary>
    /// Keyed by player ID and replaced as a whole by SetPlayers. Both local IDs stay -1 until
    /// SetLocalPlayerID or AddCivilization binds them.
    /// </summary>
    Dictionary<int, Player> players = new Dictionary<int, Player>();
    int localPlayerID = -1;
    int localCivilizationID = -1;

    /// <summary>
    /// Every registered object by ID. Deleted objects stay here until Cleanup unregisters them;
    /// GetObject hides them in the meantime.
    /// </summary>
    public Dictionary<int, ObjectBase> objects = new Dictionary<int, ObjectBase>();

    /// <summary>
    /// Drained under a lock by ProcessMessages, which hands each entry to the listener and then
    /// clears the list.
    /// </summary>
    [NonSerialized]
    List<Message> messageQueue = new List<Message>();

    public List<Star> stars = new List<Star>();
    public List<Civilization> civilizations = new List<Civilization>();
    /// <summary>
    /// Next ID Register hands out. Starting at 1 keeps 0 free as the universe's own target in
    /// DispatchAction; VerifyChecksum compares it with the server's value.
    /// </summary>
    public int objectIDIndex = 1;
    public GNN gnn = new GNN();

    /// <summary>
    /// One AI per AI-controlled civilization, added by AddAIPlayers or EnableAutoPlay; RunAI
    /// iterates them during the AI stage.
    /// </summary>
    public List<Backend.AI.AIPlayerBase> AIPlayers = new List<Backend.AI.AIPlayerBase>();

    public int GlobalTaskID = 1;
    /// <summary>
    /// Source of AILock IDs; incremented once per PushAILock.
    /// </summary>
    public int GlobalLockID = 1;
    public bool AIEnabled = true;

    public AntaranSpawnPortal antaranSpawnPortal = null;

    /// <summary>
    /// anomalyLocations and lastAnomalySpawn sit next to the list; lastAnomalySpawn and the anomaly
    /// count are part of the checksum.
    /// </summary>
    public List<Anomaly> anomalies = new List<Anomaly>();
    public List<Vec3> anomalyLocations = new List<Vec3>();
    public int lastAnomalySpawn = -1;

    public List<RandomEventBase> activeRandomEvents = new List<RandomEventBase>();

    /// <summary>
    /// AnomalyHop is 60 percent of this distance: 6.0 gives 3.6.
    /// </summary>
    public float hopDistance = 6.0f;
    public float AnomalyHop { get { return hopDistance * 0.6f; } }

    /// <summary>
    /// Not saved. PostInit gives this one a GalaxyMap over navigation nodes and starPathFinder a
    /// StarGraph over stars; until then their graphs are null, which IsPathfinderAvailable and
    /// PlotPath check.
    /// </summary>
    [NonSerialized]
    public PathFinder nodePathFinder = new PathFinder();
    [NonSerialized]
    public PathFinder starPathFinder = new PathFinder();

    public bool allowShipDesign = true;
    public bool allowTacticalCombat = true;
    /// <summary>
    /// Filled by Build, which always adds Military; IsVictoryConditionEnabled reads it unless
    /// sandbox mode is on.
    /// </summary>
    public HashSet<VictoryType> enabledVictoryConditions = new HashSet<VictoryType>();

    /// <summary>
    /// Keyed by civilization ID. Build creates one for each major civilization; the economic checks
    /// index it directly by ID.
    /// </summary>
    public Dictionary<int, InterstellarStockExchange> interstellarStockExchanges = new Dictionary<int, InterstellarStockExchange>();

    /// <summary>
    /// Consulted by GetRaceByKey only when the key is not in the loaded race data.
    /// </summary>
    public Dictionary<string, RaceType> customRaces = new Dictionary<string, RaceType>();

    public string gameID = string.Empty;
    public bool isCreated = true;

    /// <summary>
    /// Filled by FillResearchCostDictionary with the total research cost behind each unlocked item.
    /// </summary>
    public Dictionary<string, uint> researchCosts = new Dictionary<string, uint>();

    public int CURRENT_MAJOR_VERSION = 2;
    public int CURRENT_REVISION_VERSION = GameVersion.REVISION;
    /// <summary>
    /// Replaced by config.maxTurns in Build; the excellence checks count down to it.
    /// </summary>
    public int ExcellenceVictoryTurnLimit = 500;

    /// <summary>
    /// Build replaces both values: single player saves every timelineStep turns, multiplayer
    /// disables the timeline.
    /// </summary>
    public TimelineMode timelineMode = TimelineMode.AllTurns;
    public int timelineStep = 1;

    /// <summary>
    /// leaders holds every leader of the match, leadersPool those still waiting to contact a
    /// civilization. Contacts take from the pool and ReturnLeaderToPool puts leaders back;
    /// leadersMatchMax is replaced by CalcLeadersMatchMax in InitializeLeaders.
    /// </summary>
    private List<Leader> leaders = new List<Leader>();
    private int leadersMatchMax = 5;
    private List<Leader> leadersPool = new List<Leader>();
    // The supernova, comet, time anomaly and hyperspace flux events' cooldown, kept by each universe (the client's and
    // the server's) for itself. Declared last: the save numbers the fields in their order.
    public int supernovaNextTurnAvailable;

    public Universe()
    {
    }

    /// <summary>
    /// Seeds the generator with 0 until Build reseeds it from the galaxy seed; a null gameID gets a
    /// new GUID string.
    /// </summary>
    public Universe(string name, bool IsServer, string gameID = null)
    {
      this.name = name;
      this.IsServer = IsServer;
      SetRandomSeed(0);

      if (gameID == null)
        this.gameID = Guid.NewGuid().ToString();
      else
        this.gameID = gameID;
    }

    /// <summary>
    /// Runs after loading and calls UniversePostDeserialize on every registered object, deleted
    /// ones included.
    /// </summary>
    [GameDataPostDeserializeCallback]
    public void PostDeserialize()
    {
      foreach (var universeObject in objects.Values)
        universeObject.UniversePostDeserialize();
    }

    /// <summary>
    /// Null while localPlayerID is -1 or not found among the players.
    /// </summary>
    public Player localPlayer { get { return GetPlayer(localPlayerID); } }

    /// <summary>
    /// Linear scan of all players; the first match is returned and null when none matches.
    /// </summary>
    public Player GetPlayerFromOnlineID(ulong onlineID)
    {
      foreach (Player player in players.Values)
      {
        if (player.onlineUserID == onlineID)
          return player;
      }

      return null;
    }

    public Player GetPlayerFromConnection(int connectionID)
    {
      foreach (Player player in players.Values)
      {
        if (player.connectionID == connectionID)
          return player;
      }

      return null;
    }

    public int GetLocalCivID()
    {
      return localCivilizationID;
    }

    public bool IsVictoryConditionEnabled(VictoryType type)
    {
      if (isSandboxMode) { return false; } // Forcing conditions off in sandbox
      return enabledVictoryConditions.Contains(type);
    }

    /// <summary>
    /// A condition must be enabled and currently reachable: diplomatic needs an operational
    /// council, economic and military need at least two live majors, and Antarans need an Antaran
    /// civilization that is not defeated. Excellence and scientific are reachable whenever they are
    /// enabled.
    /// </summary>
    public bool IsVictoryConditionActive(VictoryType type)
    {
      if (!IsVictoryConditionEnabled(type))
        return false;

      switch (type)
      {
        case VictoryType.Diplomatic:
          return (galacticCouncil != null && galacticCouncil.IsGalacticCouncilOperational());
        case VictoryType.Economic:
          return LiveMajorCivs.Count() >= 2;
        case VictoryType.Excellence:
          return true;
        case VictoryType.Military:
          return LiveMajorCivs.Count() >= 2;
        case VictoryType.Scientific:
          return true;
        case VictoryType.Antarans:
          return (GetAntaranCivilization() != null && !GetAntaranCivilization().IsDefeated());
        default:
          Client.LogError("Invalid Victory Condition!");
          break;
      }

      return false;
    }

    public void EnableVictoryCondition(VictoryType type)
    {
      enabledVictoryConditions.Add(type);
    }

    public int GetLocalPlayerID()
    {
      return localPlayerID;
    }

    /// <summary>
    /// Binds the local player and its civilization both ways, but only when the player exists and
    /// its civilizationID resolves to a non-deleted Civilization; otherwise localCivilizationID
    /// keeps its previous value.
    /// </summary>
    private void RefreshLocalPlayer()
    {
      Player player = this.GetPlayer(this.localPlayerID);
      if (player != null)
      {
        var civ = this.GetObject(player.civilizationID) as Civilization;
        if (civ != null)
        {
          this.localCivilizationID = player.civilizationID;
          civ.playerID = this.localPlayerID;
        }
      }
    }

    public void SetLocalPlayerID(int newID)
    {
      localPlayerID = newID;
      RefreshLocalPlayer();
    }

    public Dictionary<int, Player> GetPlayers()
    {
      return players;
    }

    public void SetPlayers(Dictionary<int, Player> players)
    {
      this.players = players;
    }

    /// <summary>
    /// Replaces the shared generator and returns it so callers can draw from it right away.
    /// </summary>
    public GameRandom SetRandomSeed(int seed)
    {
      randomizer = new GameRandom(seed);
      return randomizer;
    }

    public int GetInitialSeed()
    {
      return initialSeed;
    }

    public List<Star> Stars
    {
      get { return stars; }
    }

    /// <summary>
    /// Counts orbit slots as GetPlanets reports them, empty ones included, whereas totalPlanets
    /// skips empty slots.
    /// </summary>
    public int GetPlanetCount()
    {
      var count = 0;

      foreach (Star star in stars)
      {
        count += star.GetPlanets().Count;
      }

      return count;
    }

    public List<Anomaly> Anomalies
    {
      get { return anomalies; }
    }

    /// <summary>
    /// Builds a new list on every access with only the fleets that are not deleted, so callers may
    /// change it without touching the civilizations.
    /// </summary>
    public List<Fleet> Fleets
    {
      get
      {
        var l = new List<Fleet>();
        foreach (var civ in civilizations)
          foreach (var fleet in civ.fleets)
            if (!fleet.IsDeleted()) l.Add(fleet);
        return l;
      }
    }

    public List<Colony> Colonies
    {
      get
      {
        var l = new List<Colony>();
        foreach (var civ in civilizations)
          foreach (var colony in civ.Colonies)
            if (!colony.IsDeleted()) l.Add(colony);
        return l;
      }
    }

    public List<Civilization> Civilizations
    {
      get { return civilizations; }
    }

    /// <summary>
    /// Lazy: the filter runs again on every enumeration. Cast throws InvalidCastException if a
    /// civilization reports IsMajorCivilization without being a MajorCivilization.
    /// </summary>
    public IEnumerable<MajorCivilization> MajorCivilizations
    {
      get { return civilizations.Where(m => m.IsMajorCivilization()).Cast<MajorCivilization>(); }
    }

    public List<IndependentCivilization> IndependentCivilizations
    {
      get { return civilizations.Where(m => m is IndependentCivilization).Cast<IndependentCivilization>().ToList(); }
    }

    /// <summary>
    /// A snapshot list of majors that are alive, built on every access.
    /// </summary>
    public List<MajorCivilization> LiveMajorCivs
    {
      get { return civilizations.Where(civ => civ is MajorCivilization && civ.IsAlive).Cast<MajorCivilization>().ToList(); }
    }

    public List<Civilization> OmniscientCivilizations
    {
      get { return civilizations.Where(m => m.IsOmniscient()).ToList(); }
    }

    /// <summary>
    /// Exact match on the race key, first civilization wins. Custom races are not mapped through
    /// their stereotype here, unlike GetCivilizationByStereotypedRaceKey.
    /// </summary>
    public Backend.Civilizations.Civilization GetCivilizationByRaceKey(string race_key)
    {
      foreach (var civilization in this.civilizations)
      {
        if (civilization.race.key == race_key)
        {
          return civilization;
        }
      }

      return null;
    }

    public int CurrentYear
    {
      get { return INITIAL_YEAR + turn; }
    }

    public int InitialYear
    {
      get { return INITIAL_YEAR; }
    }

    public bool IsSandboxMode
    {
      get
      {
        return isSandboxMode;
      }
      set
      {
        isSandboxMode = value;
      }
    }


    /// <summary>
    /// Process-wide guard shared by all universes, so game data is loaded once per process by
    /// InitializeGameData.
    /// </summary>
    [NonSerialized]
    static bool gameDataInitialized = false;

    [NonSerialized]
    public static float scale = 0.0f;

    /* tables used to calculate the per-turn rand() */
    [NonSerialized]
    private static int[] shuffleTable = new int[] { 113, 127, 13, 131, 137, 139, 17 };

    [NonSerialized]
    public static long visibilityMS = 0;

    [NonSerialized]
    public static Stopwatch visibilitySW = new Stopwatch();

    /// <summary>
    /// Sets the invariant culture on the calling thread on every call, before the guard, so number
    /// formatting and parsing do not follow the machine's locale. The data files load only on the
    /// first call; LoadYAMLs can be called directly to load again.
    /// </summary>
    public static void InitializeGameData()
    {
      System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

      if (gameDataInitialized) return;

      LoadYAMLs();
      gameDataInitialized = true;
    }

    /// <summary>
    /// Loads the core data files in list order, so a file that another depends on must appear
    /// before it. Modded localization is reloaded first, and active mod data files are appended
    /// after the core ones unless the tutorial is loading or no client exists.
    /// </summary>
    public static void LoadYAMLs(bool isTutorial = false)
    {
      var core_yamls = new List<string>()
            {
                "GameplayData/Globals",
                "GameplayData/GlobalsAI",
                "GameplayData/AI/PlanetRating",
                "GameplayData/GalaxyGenerationTables/ModelledGalaxyData",
                "GameplayData/GalaxyGenerationTables/GalaxyAges",
                "GameplayData/GalaxyGenerationTables/GameStartPoints",
                "GameplayData/Difficulties",
                "GameplayData/GameSpeeds",
                "GameplayData/ResearchSpeeds",
                "GameplayData/ProductionSpeeds",
                "GameplayData/PopulationGrowthSpeeds",
                "GameplayData/TimelineSaveModes",
                "GameplayData/GalaxyGenerationTables/BiomeChances",
                "GameplayData/GalaxyGenerationTables/PlanetSizeChances",
                "GameplayData/GalaxyGenerationTables/PlanetaryDensityPackages",
                "GameplayData/StarTypes",
                "GameplayData/PlanetaryResourceTypes",
                "GameplayData/GalaxyGenerationTables/TradeableResourceChances",
                "GameplayData/ShipData/TacticalScenarioDesign",
                "GameplayData/ShipData/TacticalShipDesign",
                "GameplayData/ShipData/FormationTypes",
                "GameplayData/TacticalObstacleTypes",
                "GameplayData/BattlefieldHazardsConfig",
                "GameplayData/TacticalNotificationTypes",
                "GameplayData/PlanetData/PlanetSizeTypes",
                "GameplayData/PlanetData/PlanetBiomeTypes",
                "GameplayData/PlanetData/PlanetMineralRichnessTypes",
                "GameplayData/GalaxyGenerationTables/GravityTable",
                "GameplayData/ShipData/ShipHullTypes",
                "GameplayData/ShipData/ShipHullModels",
                "GameplayData/ShipData/ShipSlots",
                "GameplayData/ShipData/ShipModuleModTypes",
                "GameplayData/ShipData/WeaponTypes",  // this must be read before ship modules
                "GameplayData/ShipData/ShipModules",
                "GameplayData/ShipData/ShipBlueprintTemplates",
                "GameplayData/ShipData/ShipHullModelConfigTypes",
                "GameplayData/ColonyStructureTypes",
                "GameplayData/ColonyProjects",
                "GameplayData/PlanetDefenses",
                "GameplayData/Miniaturizations",
                "GameplayData/TechAchievements",
                "GameplayData/TechApps",
                "GameplayData/RacialBiases",
                "GameplayData/RacialPerks",
                "GameplayData/RaceTypes",
                "GameplayData/GovernmentTypes",
                "GameplayData/TechTree",
                "GameplayData/EspionageMissions",
                "GameplayData/RandomEvents",
                "GameplayData/GNNEvent",
                "GameplayData/GNNRankings",
                "GameplayData/NotificationType",
                "GameplayData/AudienceEvent",
                "GameplayData/AudienceEventPlaylist",
                "GameplayData/Tutorials",
                "GameplayData/TriggerableActions",
                "GameplayData/MentatResearchEvent",
                "GameplayData/Subtitles",
                "GameplayData/RaceTypesDLC",
                "GameplayData/GNNEventDLC",
                "GameplayData/AntaranSettings",
                "GameplayData/AntaranAudienceEvent",
                "GameplayData/SubtitlesDLC",
                "GameplayData/LeaderTypes",
                "GameplayData/LeaderBonuses",
                "GameplayData/MinorCivClasses"
            };

      Localization.Get().ReloadModdedLocalizationFiles();

      if (Client.Get() != null && !isTutorial)
      {
        core_yamls.AddRange(Client.Get().GetActiveModPaths("yaml", true));
      }

      // Mod files come last in the list and therefore load after every core file.
      YamlHelper.LoadYamls(core_yamls);

      // Runs only after every file, mods included, has been loaded.
      ShipHullType.UpdateData();
    }

    /// <summary>
    /// Matches each player to the first civilization whose race key equals the player's, and links
    /// them both ways; players with no matching civilization keep their old binding.
    /// </summary>
    internal void RebindPlayersAndCivs()
    {
      foreach (var player in players.Values)
      {
        var p = player;
        Civilization aux = civilizations.Where(m => m.race.key == p.raceKey).FirstOrDefault();

        if (aux != null)
        {
          player.civilizationID = aux.ID;
          aux.playerID = player.playerID;
        }
      }
    }

    /// <summary>
    /// Rebuilds config.civilizations from scratch with one entry per player, in the dictionary's
    /// enumeration order; only the race key and the AI flag are filled in.
    /// </summary>
    public void InitializeCivilizationsFromPlayers(ref Backend.MatchSetup.ConfigGame config)
    {
      config.civilizations = new List<ConfigGame.ConfigCivilization>();
      foreach (Player player in players.Values)
      {
        ConfigGame.ConfigCivilization cc = new ConfigGame.ConfigCivilization();
        cc.raceKey = player.raceKey;

        if (player.type == PlayerType.AI)
          cc.AI = true;

        config.civilizations.Add(cc);
      }
    }

    /// <summary>
    /// Builds a new generator on each call from initialSeed, the turn multiplied by one of the
    /// seven shuffleTable entries picked by turn % 7, and the offset. For turn 3 and offset 0: 3 %
    /// 7 = 3, shuffleTable[3] = 131, seed = initialSeed + 393. The same turn and offset always give
    /// the same seed, so repeated calls within a turn do not continue one sequence.
    /// </summary>
    public GameRandom GetRandom(int seedOffset = 0)
    {
      return new GameRandom(initialSeed + (turn * shuffleTable[Mathf.Abs(turn) % 7]) + seedOffset);
    }
    /// <summary>
    /// Scales a single draw into the range: from 2, to 5 and a draw of 0.5 give 0.5 * 3 + 2 = 3.5.
    /// </summary>
    public float GetRandomFloat(float from, float to, int seedOffset = 0)
    {
      return ((float)GetRandom(seedOffset).NextDouble() * (to - from)) + from;
    }

    /// <summary>
    /// Measures the bounding box of the stars' x and y positions and pads each side by a solar
    /// system radius plus twice the warpgate orbit offset. Stars with x from -40 to 60 give sizeX =
    /// 100 + 2 * (radius + 2 * offset); size is the mean of sizeX and sizeY.
    /// </summary>
    private void CalculateSize()
    {
      float X_MAX = float.MinValue;
      float X_MIN = float.MaxValue;

      float Y_MAX = float.MinValue;
      float Y_MIN = float.MaxValue;

      foreach (var star in Stars)
      {
        var x = star.position.x;
        var y = star.position.y;

        if (x > X_MAX)
          X_MAX = x;

        if (y > Y_MAX)
          Y_MAX = y;

        if (x < X_MIN)
          X_MIN = x;

        if (y < Y_MIN)
          Y_MIN = y;
      }

      sizeX = (X_MAX - X_MIN) + (2 * (SolarSystemGenerator.GetSolarSystemRadius() + (2 * SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET)));
      sizeY = (Y_MAX - Y_MIN) + (2 * (SolarSystemGenerator.GetSolarSystemRadius() + (2 * SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET)));
      size = (sizeX + sizeY) * 0.5f;
    }

    /// <summary>
    /// Creates a new match from the config. Order matters: settings and victory conditions, then
    /// the seed and data tables the generator reads, the galaxy itself, starting fleets and
    /// exchanges, leaders, then PostInit, which creates the path finders and the spatial data
    /// UpdateSpatialMaps needs, and finally hostilities and the council. isCreated stays false
    /// until the galaxy exists.
    /// </summary>
    public void Build(Backend.MatchSetup.ConfigGame config)
    {
      isCreated = false;

      this.firstTimePlayed = DateTime.Now.ToFileTime();
      InitializeGameData();

      // Single player saves timeline snapshots every N turns, with N taken from the save mode
      // below; multiplayer starts with step 0 and no timeline.
      if (NetworkLayer.Get().IsSinglePlayer())
      {
        this.timelineMode = TimelineMode.EveryNTurn;
      }
      else
      {
        this.timelineMode = TimelineMode.Disabled;
        this.timelineStep = 0;
      }

      allowShipDesign = true;
      this.showAllPlanets = config.showAllPlanets;
      this.showAnomalies = config.showAnomalies;
      allowTacticalCombat = true;
      this.allowRandomEvents = config.allowRandomEvents;
      this.allowPerks = config.allowPerks;

      // Military victory is enabled in every match; the others follow the config.
      EnableVictoryCondition(VictoryType.Military);
      if (config.useExcellenceCondition) EnableVictoryCondition(VictoryType.Excellence);
      // Diplomatic Victory not supported in Multiplayer
      if (config.useDiplomaticCondition && NetworkLayer.Get().IsSinglePlayer()) EnableVictoryCondition(VictoryType.Diplomatic);
      if (config.useEconomicCondition) EnableVictoryCondition(VictoryType.Economic);
      if (config.useScientificCondition) EnableVictoryCondition(VictoryType.Scientific);
      if (config.useAntaransVictoryCondition) EnableVictoryCondition(VictoryType.Antarans);

      // The shared generator and initialSeed both take the galaxy seed, so later per-turn seeds
      // from GetRandom derive from it.
      SetRandomSeed(config.galaxySeed);

      initialSeed = config.galaxySeed;

      difficulty = SerializedData<Difficulty>.Get(config.difficulty);
      researchSpeed = SerializedData<ResearchSpeed>.Get(config.researchSpeed);
      productionSpeed = SerializedData<ProductionSpeed>.Get(config.productionSpeed);
      populationGrowthSpeed = SerializedData<PopulationGrowthSpeed>.Get(config.populationGrowthSpeed);
      timelineSaveMode = SerializedData<TimelineSaveMode>.Get(config.timelineSaveMode);
      gameSpeed = SerializedData<GameSpeed>.Get(config.gameSpeed);
      runningGuidedTutorial = config.showGuidedTutorial;

      // Multiplayer already set the step to 0, so the check below only changes a single player
      // match whose chosen save mode has a frequency of 0.
      if (this.timelineMode == TimelineMode.EveryNTurn)
      {
        this.timelineStep = this.timelineSaveMode.frequency;
      }
      if (this.timelineStep == 0) { this.timelineMode = TimelineMode.Disabled; }

      var galaxySettings = new AdvancedGalaxySettings();

      galaxySettings.bigBangSeed = config.galaxySeed;
      galaxySettings.galaxyModel = config.galaxyModel;
      galaxySettings.galaxyAge = config.galaxyAge;
      galaxySettings.galaxySize = config.galaxySize;
      galaxySettings.majorCivilizations = config.civilizations;
      galaxySettings.spawnPirates = config.allowPirates;
      galaxySettings.spawnMonsters = config.allowMonsters;
      galaxySettings.spawnAntarans = config.useAntaransVictoryCondition;
      // Independent planets spawn only when they are allowed and their configured count is not 0.
      galaxySettings.spawnIndependentPlanets = config.allowIndependentPlanets && config.independentPlanetsCount != 0;
      galaxySettings.spawnAnomalies = true;
      galaxySettings.createRandomEvents = config.allowRandomEvents;
      galaxySettings.useTutorialData = config.showGuidedTutorial;
      galaxySettings.usePerks = config.allowPerks;

      galaxySettings.spawnEarlyGamePlanets = config.spawnEarlyGamePlanets;
      galaxySettings.gameStartPoint = SerializedData<GameStartPoint>.Get(config.startPoint);
      galaxySettings.planetaryDensity = config.planetaryDensity;

      stars = AdvancedGalaxyGenerator.GenerateGalaxy(this, galaxySettings);

      // Rounds up the share of stars that should still get anomalies: a percentage of 10, no
      // anomalies yet and 55 stars give ceil(10 / 100 * 55) = ceil(5.5) = 6.
      anomaliesCount = (int)System.Math.Ceiling((float)(Anomaly.anomaliesOverStarsPercentage - anomalies.Count) / 100 * stars.Count);

      ExcellenceVictoryTurnLimit = config.maxTurns;
      MultiplayerTurnTime = config.multiplayerTurnTime;

      isCreated = true;

      // Star knowledge is set up for every civilization before any starting fleet is placed.
      foreach (var civ in this.Civilizations)
      {
        civ.InitializeStarKnowledge();
      }

      // Starting assets: pirates and monsters get nothing here, Orions get their race's blueprint
      // templates at their home planet and nothing else, majors get an exchange, and any other
      // civilization with a capital gets the start point's home-world fleet plus the ships the
      // config lists for its race. A missing capital is logged for every civilization except the
      // Antarans.
      foreach(var civ in this.Civilizations)
      {
        if (civ.race.key == PirateCivilization.RACE_KEY)
          continue;
        if (civ.race.key == OrionCivilization.RACE_KEY)
        {
          FleetHelper.AddShipsToOrbitingFleet(civ, civ.homePlanet, civ.race.availableBlueprintTemplates);
          continue;
        }
        if (civ.race.key == MonsterCivilization.RACE_KEY)
          continue;

        if (civ is MajorCivilization)
        {
          AddInterstellarStockExchange(civ);
        }

        if (civ.capitalColony != null)
        {
          FleetHelper.AddShipsToOrbitingFleet(civ, civ.capitalColony.ColonizedPlanet, galaxySettings.gameStartPoint.homeWorldFleet);

          var cc = config.civilizations.Find(c => { return c.raceKey == civ.race.key; });

          if (cc != null)
            FleetHelper.AddShipsToOrbitingFleet(civ, civ.capitalColony.ColonizedPlanet,
              ConfigGame.GetShipTypeList(ref cc.homeworldShips).Select(m => SerializedData<ShipBlueprintTemplate>.Get(m)).ToList()
            );
        }
        else
        {
          if (civ.GetType() != typeof(AntaranCivilization))
          {
            string sError = "[Universe] Build() Civilization: [{0}] has NULL CapitalColony. Please Check this!";
            sError = StringEnrichment.Format(sError, civ.ToString());
            Client.LogError(sError);
          }
        }
      }

      // Needs the generator seeded and gameSpeed set, both done above.
      InitializeLeaders();

      PostInit();

      CalculateSize();
      // UpdateSpatialMaps uses the spatialData that PostInit has just created.
      UpdateSpatialMaps();

      //
      // Hostilities are all set during universe generation, but the hostility ids are still not set
      //

      int piratesID = -1;
      // Pirates, monsters and Orions each become hostile to all MAX_CIVILIZATIONS indexes except
      // their own, and every major is then marked hostile to each of them. Civilizations without a
      // player are skipped, and a faction that does not exist keeps -1, so the second loop sets
      // nothing for it.
      int monstersID = -1;
      int orionsID = -1;

      foreach (var civ in civilizations)
      {
        if (civ.player == null)
          continue;

        if (civ.player.raceKey == PirateCivilization.RACE_KEY)
        {
          piratesID = civ.index;
          civ.hostiles.EnableBits(MAX_CIVILIZATIONS);
          civ.hostiles.Clear(civ.index);
        }

        if (civ.player.raceKey == MonsterCivilization.RACE_KEY)
        {
          monstersID = civ.index;
          civ.hostiles.EnableBits(MAX_CIVILIZATIONS);
          civ.hostiles.Clear(civ.index);
        }

        if (civ.player.raceKey == OrionCivilization.RACE_KEY)
        {
          orionsID = civ.index;
          civ.hostiles.EnableBits(MAX_CIVILIZATIONS);
          civ.hostiles.Clear(civ.index);
        }
      }

      foreach (var civ in civilizations)
      {
        if (!(civ is MajorCivilization))
          continue;

        if (piratesID != -1)
          civ.hostiles.Set(piratesID);
        if (monstersID != -1)
          civ.hostiles.Set(monstersID);
        if (orionsID != -1)
          civ.hostiles.Set(orionsID);
      }

      galacticCouncil = new GalacticCouncil(this);

      // Random events start from the configured chance and first allowed turn; the supernova
      // cooldown starts open.
      currentEventChance = RandomEvent.initialChance;
      nextAvailableEventTurn = RandomEvent.fromTurn;
      supernovaNextTurnAvailable = 0;

      CalculateSize();
    }

    /// <summary>
    /// Creates the runtime state that is not saved: both path finder graphs, spatial data, army
    /// values and the planet count, then runs each AI's PostInit. It also fills null settings with
    /// the default entry of each table, marks the space-factory advice as seen for majors that
    /// already own a buildable blueprint, and removes invalid leaders from their owner, the pool
    /// and the leader list.
    /// </summary>
    public void PostInit()
    {
      isStarted = true;
      nodePathFinder.graph = new GalaxyMap(this);
      starPathFinder.graph = new StarGraph();

      spatialData = new SpatialData(this);

      UpdateArmyValues();

      UpdateStatsCache();

      foreach (var ai in AIPlayers )
      {
        if(ai != null)
        {
          ai.PostInit();
        }
      }

      // forced default values for null settings
      if (this.difficulty == null) this.difficulty = SerializedData<Difficulty>.ToArray().First(d => d.isDefault);
      // First throws InvalidOperationException when a table has no entry marked isDefault.
      if (this.researchSpeed == null) this.researchSpeed = SerializedData<ResearchSpeed>.ToArray().First(s => s.isDefault);
      if (this.productionSpeed == null) this.productionSpeed = SerializedData<ProductionSpeed>.ToArray().First(s => s.isDefault);
      if (this.populationGrowthSpeed == null) this.populationGrowthSpeed = SerializedData<PopulationGrowthSpeed>.ToArray().First(s => s.isDefault);
      if (this.timelineSaveMode == null) this.timelineSaveMode = SerializedData<TimelineSaveMode>.ToArray().First(t => t.isDefault);
      if (this.gameSpeed == null) this.gameSpeed = SerializedData<GameSpeed>.ToArray().First(g => g.isDefault);

      // checks if new player has valid objects to build on spaceports
      foreach (var civ in MajorCivilizations)
      {
        if (civ.fleets.Any(f => f.Ships.Any(s => s.blueprint.CanBuild())))
        {
          // remove messages about space factory introduction
          civ.tutorials.DontShowAgain("advice_space_factory");
          civ.tutorials.DontShowAgain("advice_build_space_factory");
        }

        // Debug statistics run only on clients.
        if (!IsServer && civ != null && civ.achievementManager != null)
          civ.achievementManager.DebugMasterOfOrionStats();
      }

      // Iterates a copy because invalid leaders are removed from leaders inside the loop.
      List<Leader> leaderlist = new List<Leader>(leaders);

      foreach (var leader in leaderlist)
      {
        if (leader.Valid)
          continue;
        
        if (leader.Owner != null)
          leader.Owner.RemoveLeader(leader);

        if(leadersPool.Contains(leader))
          leadersPool.Remove(leader);

        leaders.Remove(leader);
      }
    }

    public void PostInitAllObjectsBase()
    {
      // Iterating the dictionary itself while PostInit adds objects would throw; the copy also
      // leaves objects created here out of this pass.
      var objs = objects.Values.ToList(); // PostInit can generate new objects
      foreach (var universeObject in objs)
        universeObject.PostInit();
    }

    /// <summary>
    /// Gives an AI to every live civilization with no player or an AI player that does not already
    /// have one. The AI class follows the civilization type; types not listed, such as independent
    /// civilizations, get none. New AIs are started and post-initialized at once.
    /// </summary>
    public void AddAIPlayers()
    {
      foreach (var civ in civilizations)
      {
        if (!civ.IsAlive)
          continue;

        var pl = civ.player;

        if (AIPlayers.Any(w => w.civilization.ID == civ.ID))
        {
          continue;
        }

        if (pl == null || pl.type == PlayerType.AI) // don't ever ask me why the AI mod works like this
        {
          Backend.AI.AIPlayerBase cur = null;
          if (civ.IsMajorCivilization())
          {
            cur = new global::AI.AIPlayer(civ);
          }
          else if (civ is PirateCivilization)
            cur = new global::AI.AIPirate(civ as PirateCivilization);
          else if (civ is MonsterCivilization)
            cur = new global::AI.AISpaceMonster(civ as MonsterCivilization);
          else if (civ is OrionCivilization)
            cur = new global::AI.AIOrion(civ as OrionCivilization);
          else if (civ is AntaranCivilization)
            cur = new global::AI.AIAntaran(civ as AntaranCivilization);

          if (cur != null)
          {
            Client.Log("Creating NEW AI player for civ " + civ.Name);
            AIPlayers.Add(cur);
            cur.Start();
            cur.PostInit();
          }
        }
      }
    }

    /// <summary>
    /// The flag changes on every side, but only the server creates or removes the AI. Disabling
    /// removes every AI whose civilization matches the player's.
    /// </summary>
    public void EnableAutoPlay(int playerID, bool bEnable)
    {
      Player player = GetPlayer(playerID);
      player.automaticPlay = bEnable;
      if (IsServer)
      {
        if (bEnable)
        {
          Civilization civ = GetObject(player.civilizationID) as Civilization;

          var ai = new global::AI.AIPlayer(civ);
          AIPlayers.Add(ai);
          ai.Start();
          ai.PostInit();
        }
        else
        {
          AIPlayers.RemoveAll(ai => ai.civilization.ID == player.civilizationID);
        }
      }
    }

    public void RemoveAIByRaceKey(string racekey)
    {
      AIPlayers.RemoveAll(ai => ai.civilization.race.key == racekey);
    }

    /// <summary>
    /// Null also when the object exists but is not of type T.
    /// </summary>
    public T GetObject<T>(int id) where T : ObjectBase
    {
      return GetObject(id) as T;
    }

    /// <summary>
    /// Null for negative IDs, unknown IDs, and objects flagged as deleted that Cleanup has not yet
    /// unregistered.
    /// </summary>
    public ObjectBase GetObject(int id)
    {
      if (id < 0)
        return null;

      ObjectBase universeObject = null;
      objects.TryGetValue(id, out universeObject);

      if (universeObject == null || universeObject.IsDeleted())
        return null;

      return universeObject;
    }

    /// <summary>
    /// IDs come from objectIDIndex, which starts at 1 and only grows, so 0 stays the universe's
    /// action target and -1 marks an object without ID. An object that already has an ID is
    /// rejected before the counter moves; a zero or duplicate ID throws after it has moved.
    /// Civilizations are also appended to civilizations in registration order.
    /// </summary>
    public void Register(ObjectBase newObject)
    {
      if (newObject.ID != -1) throw new System.InvalidOperationException("cannot add new object, object already has an ID");
      newObject.AssignID(objectIDIndex++);

      if (newObject.ID == 0) throw new System.InvalidOperationException("something went really wrong (id wraparound?), new object ID cannot be 0");
      if (objects.ContainsKey(newObject.ID)) throw new System.InvalidOperationException("cannot add new object to map, ID is already registered");

      objects.Add(newObject.ID, newObject);

      if (newObject is Civilization)
        civilizations.Add((Civilization)newObject);
    }

    /// <summary>
    /// Chooses the civilization class from the race type; an unknown type is logged and the player
    /// stays unbound. Each constructor receives the shared generator.
    /// </summary>
    public void AddCivilization(Player player, GameStartPoint startPoint)
    {
      Civilization civ = null;
      RaceType raceType = GetRaceByKey(player.raceKey);

      if (raceType.type == PirateCivilization.TYPE)
      {
        civ = new PirateCivilization(player, this, randomizer, startPoint.piratesStartingShipsSpawnTurn);
      }
      else if (raceType.type == MonsterCivilization.TYPE)
      {
        civ = new MonsterCivilization(player, this, randomizer);
      }
      else if (raceType.type == OrionCivilization.TYPE)
      {
        civ = new OrionCivilization(player, this, randomizer);
      }
      else if (raceType.type == AntaranCivilization.TYPE)
      {
        civ = new AntaranCivilization(player, this, randomizer);
      }
      else if (raceType.type == MajorCivilization.TYPE)
      {
        civ = new MajorCivilization(player, player.raceKey, this, randomizer, startPoint);
      }
      else
      {
        Client.LogError("Invalid race type for race " + player.raceKey + ", type is " + raceType.type);
        return;
      }

      // Binds the local civilization when this player is the local one.
      if (localPlayerID == player.playerID)
      {
        localCivilizationID = civ.ID;
      }

      player.civilizationID = civ.ID;
    }

    /// <summary>
    /// With replaceRandom an existing star is picked with a generator separate from the universe's,
    /// and only its type changes; name and position are ignored. Otherwise a new star is created,
    /// named, placed and appended to stars.
    /// </summary>
    public Star AddCustomStar(Vec3 position, string name, StarType type, bool replaceRandom = false)
    {
      Star newStar = null;

      if (replaceRandom)
      {
        // Replace a random star by the new custom star
        int r = new GameRandom().Next(this.stars.Count);

        newStar = this.stars[r];
      }
      else
      {
        newStar = new Star(this);
        newStar.Name = name;
        newStar.position = position;

        stars.Add(newStar);
      }

      newStar.starType = type;

      return newStar;
    }

    /// <summary>
    /// An occupied orbit returns its current planet, so calling twice for the same orbit does not
    /// create a second one.
    /// </summary>
    public Planet AddCustomPlanet(Star star, int orbit, float orbitDistance)
    {
      if (star.GetPlanets()[orbit] != null)
      {
        return star.GetPlanets()[orbit];
      }

      star.AddPlanet(new Planet(star, orbit, orbitDistance, this), orbit, orbitDistance);

      var orb = star.GetPlanets()[orbit];

      return orb;
    }

    /// <summary>
    /// Deletes the planet object first and then empties the slot; an empty slot is left as it is.
    /// </summary>
    public void RemovePlanetFromOrbit(Star star, int orbit)
    {
      if (star.GetPlanets()[orbit] == null)
        return;

      star.GetPlanets()[orbit].Delete();
      star.GetPlanets()[orbit] = null;
    }

    /// <summary>
    /// Highest base scanner range among major civilizations; 0 when there are none.
    /// </summary>
    public float GetMaximumScannerRange()
    {
      float val = 0.0f;
      foreach (var civ in MajorCivilizations)
      {
        val = Math.Max(val, civ.CalculateBaseScannerRange());
      }
      return val;
    }

    /// <summary>
    /// True as soon as any major's scanner, omniscient modules excepted, detects the position;
    /// false when none does.
    /// </summary>
    public bool IsPositionVisible(Vec3 position)
    {
      foreach (var civ in MajorCivilizations)
      {
        List<IPositionScanner> posScanner = civ.GetAllScanners();
        for (int i = 0; i < posScanner.Count; i++)
        {
          if (posScanner[i] is OmniscientModule)
            continue;

          if (posScanner[i].DetectPosition(position))
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Removes the ID from the map and then marks the object deleted.
    /// </summary>
    protected void Unregister(ObjectBase o)
    {
      objects.Remove(o.ID);
      o.Delete();
    }

    /// <summary>
    /// Only major civilizations get an army value; it is refreshed in PostInit and at the start of
    /// each AI stage.
    /// </summary>
    private void UpdateArmyValues()
    {
      foreach (Civilization civ in civilizations)
      {
        if (civ.IsMajorCivilization())
        {
          civ.armyValue = civ.GetFleetMilitaryRating();
        }
      }
    }

    private void UpdateStatsCache()
    {
      totalPlanets = 0;
      foreach (var star in Stars)
        foreach (var planet in star.GetPlanets())
          if (planet != null) totalPlanets++;
    }

    /// <summary>
    /// Counts only human players that are currently playing.
    /// </summary>
    int GetPlayersPlayingCount()
    {
      int count = 0;
      foreach (var player in players.Values)
      {
        if (player.type == PlayerType.Player && player.IsPlaying())
          count++;
      }

      return count;
    }

    /// <summary>
    /// Starts the turn clock only for multiplayer games with a limit and at least two humans
    /// playing; otherwise an existing timer is left unchanged.
    /// </summary>
    public void StartTurnTimer()
    {
      if (this.MultiplayerTurnTime == 0) return;
      if (!NetworkLayer.Get().IsMultiplayer()) return;
      if (this.GetPlayersPlayingCount() < 2) return;

      if (multiplayerTimer == null) multiplayerTimer = new Stopwatch();
      multiplayerTimer.Reset();
      multiplayerTimer.Start();
    }

    /// <summary>
    /// Leaves the timer at zero and stopped, creating it first when needed.
    /// </summary>
    public void ResetTurnTimer()
    {
      if (this.MultiplayerTurnTime == 0) return;
      if (multiplayerTimer == null) multiplayerTimer = new Stopwatch();
      multiplayerTimer.Reset();
      multiplayerTimer.Stop();
    }

    /// <summary>
    /// Simulates one turn: purge deleted objects, reseed, pre-turn hooks, random events, fleet
    /// moves and merges, civilization turns, planets, post-turn hooks, mission rerolls, territory,
    /// deportations, anomalies, the exchange opening, victory checks and leaders. Only then does
    /// the turn counter advance, followed by visibility, the planet count and the news rankings, so
    /// the checks above see the turn before the increment.
    /// </summary>
    public void AdvanceSimulation()
    {
      var analythicTimer = Client.UCPStartTimer();

      Cleanup();
      Simulating = true;

      // The seed depends only on initialSeed and turn, so it is the same for every universe at the
      // same turn.
      randomizer = GetRandom();

      foreach (Civilization civ in civilizations)
      {
        civ.OnPreTurn();
      }

      if (allowRandomEvents)
        ProcessRandomEvents();

      foreach (var fleet in Fleets)
      {
        if (!fleet.IsDeleted())
        {
          fleet.OnTurn();
        }
      }

      AutoMergeFleets();

      foreach (var civ in this.civilizations)
      {
        if (civ.IsAlive)
          civ.OnTurn();
      }

      foreach (var planet in Stars.SelectMany(m => m.GetPlanets()))
      {
        planet.OnTurn();
      }

      foreach (var civ in this.civilizations)
      {
        if (civ.IsAlive)
          civ.OnPostTurn();
      }

      foreach (var major in this.MajorCivilizations)
      {
        major.RerollDirtyMissions();
      }

      foreach (var colony in objects.Values.Where(obj => obj is Colony).Cast<Colony>())
      {
        colony.RerollDirtyMissions();
      }

      UpdateSpatialMaps();

      DeportFleets();

      if (anomaliesCount > 0)
        Anomaly.OnTurn(this);

      if (!this.isISEActive)
      {
        this.CheckForInterstellarStockExchange();
      }

      // Military, economic and excellence victories are checked in that order and each runs only
      // while no earlier one reported a win; the excellence notice and the scientific check always
      // run.
      bool alreadyWon = false;

      CheckExcellenceWinner();
      alreadyWon = CheckMilitaryVictoryCondition();
      if (!alreadyWon) { alreadyWon = CheckEconomicCondition(); }
      if (!alreadyWon) { alreadyWon = CheckExcellenceCondition(); }
      CheckScientificCondition();

      ProvideLeadersExperience();
      ProcessLeadersContacts();

      turn++;

      // Every player starts the new turn not ready.
      foreach (Player player in players.Values)
        player.turnComplete = false;

      foreach (var c in civilizations)
      {
        if (c.IsDeleted() || !c.IsAlive)
          continue;
        c.RefreshVisibleKnownNodes();
      }

      UpdateStatsCache();
      Simulating = false;

      this.CheckGNNRankings();

      Client.UCPEndTimer(analythicTimer, "Universe::AdvanceSimulation()", "BasicTimings");
    }


    [NonSerialized]
    Dictionary<GetStarSeparationLevelsParams, int> cachGetStarSeparationCache = new Dictionary<GetStarSeparationLevelsParams, int>();

    /// <summary>
    /// Counts jumps between two stars on the star graph: a path [A, B, C] gives 2. The same star
    /// gives 0, a missing graph 0, and no usable path -1. Only calls without a civilization are
    /// cached, since a traveler changes which routes count; the traveler and bAvailableConnections
    /// are written into the shared graph and stay there after the call.
    /// </summary>
    public int GetStarSeparationLevels(Star source, Star target, Civilization civ = null, bool bAvailableConnections = false)
    {
      if (source.ID == target.ID) { return 0; }


      int value = -1;

      var query = new GetStarSeparationLevelsParams(source, target);

      if (civ == null && this.cachGetStarSeparationCache.TryGetValue(query, out value))
      {
        return value;
      }
      else
      {
        if (((StarGraph)this.starPathFinder.graph) == null)
        {
          return 0;
        }

        ((StarGraph)this.starPathFinder.graph).traveler = civ;
        ((StarGraph)this.starPathFinder.graph).bAvailableConnections = bAvailableConnections;

        float pathLen;
        int pathSize;
        List<ICell> path;

        bool foundPath = starPathFinder.FindPath(source, target, out path, out pathLen, out pathSize);

        // check if path was found by either any way or beeing the root warpgate for the target star
        bool bFoundValidPath = foundPath || ((NavigationNode)path[path.Count - 1]).Root == target;
        // A path counts when FindPath succeeded or when the last node it reached has the target as
        // its root.
        if (!bFoundValidPath)
        {
          value = -1;
        }
        else if (path.Count > 0)
        {
          value = path.Count - 1;
        }

        if (civ == null)
          cachGetStarSeparationCache.Add(query, value);
      }

      return value;
    }

    public int LeadersMatchMax { get { return leadersMatchMax; } }

    /// <summary>
    /// Fills the pool with one leader per leader type that is not antisocial and whose race is in
    /// the match, matched through the stereotype for custom races. The pool is shuffled with the
    /// universe generator and leaders starts as a copy. Each major's first contact turn is a roll
    /// in the TURNS_TO_FIRST range scaled by (1 - leadersAppearenceSpeed): a roll of 20 with a
    /// speed of 0.25 gives 15.
    /// </summary>
    private void InitializeLeaders()
    {
      leadersPool.Clear();

      LeaderType[] leaderTypes = SerializedData<LeaderType>.ToArray();
      foreach (LeaderType leaderType in leaderTypes)
      {
        if (leaderType.Disposition != Leader.DispositionType.Antisocial && GetCivilizationByStereotypedRaceKey(leaderType.Race.key) != null)
          leadersPool.Add(new Leader(this, leaderType));
      }

      Unity3dExt.ShuffleWithGameRandom(leadersPool, randomizer);
      leaders = new List<Leader>(leadersPool);

      foreach (var civ in MajorCivilizations)
      {
        civ.turnToNextLeader = (int)(randomizer.Next(Leader.TURNS_TO_FIRST_MIN, Leader.TURNS_TO_FIRST_MAX) * (1f - gameSpeed.leadersAppearenceSpeed));
      }

      leadersMatchMax = CalcLeadersMatchMax();
    }

    /// <summary>
    /// Custom races match on their stereotype key, other races on their own key; the first match is
    /// returned, null when none matches.
    /// </summary>
    private Civilization GetCivilizationByStereotypedRaceKey(string key)
    {
      foreach (var civ in civilizations)
      {
        if (civ.race.isCustom)
        {
          if (civ.race.stereotype == key)
            return civ;
        }
        else if (civ.race.key == key)
        {
          return civ;
        }
      }

      return null;
    }

    /// <summary>
    /// Interpolates between MATCH_MAX_COUNT_MIN and MATCH_MAX_COUNT_MAX by a ratio built from the
    /// star count and the number of independent and major civilizations, each multiplied by its
    /// cancel factor, and rounds the result. A ratio of 0 gives the minimum and 1 the maximum; the
    /// ratio is not clamped, so values outside 0 to 1 land outside that range.
    /// </summary>
    private int CalcLeadersMatchMax()
    {
      float starsFactor = stars.Count * Leader.MATCH_MAX_STARS_CANCEL_FACTOR;
      float civsFactor = (IndependentCivilizations.Count + MajorCivilizations.Count()) * Leader.MATCH_MAX_CIVS_CANCEL_FACTOR;
      float ratio = (starsFactor + civsFactor - 1f) / (Leader.MATCH_MAX_STARS_MAX + Leader.MATCH_MAX_CIVS_MAX - 1);

      return (int)Math.Round(Leader.MATCH_MAX_COUNT_MIN + (Leader.MATCH_MAX_COUNT_MAX - Leader.MATCH_MAX_COUNT_MIN) * ratio);
    }

    /// <summary>
    /// For each live major: pending leaders are handled first, then civilizations at the cap are
    /// skipped. A turnToNextLeader of 0 means no turn is scheduled and becomes the current turn
    /// plus a fresh roll; once the turn reaches it, a contact is forced and the next turn
    /// scheduled.
    /// </summary>
    private void ProcessLeadersContacts()
    {
      foreach (var civ in MajorCivilizations)
      {
        if (!civ.IsAlive)
          continue;

        civ.ProcessUnhandledLeaders();

        if (civ.LeadersCount >= LeadersMatchMax)
          continue;

        if (civ.turnToNextLeader == 0)
          civ.turnToNextLeader = turn + (int)(randomizer.Next(Leader.TURNS_TO_FIRST_MIN, Leader.TURNS_TO_FIRST_MAX) * (1f - gameSpeed.leadersAppearenceSpeed));

        if (turn >= civ.turnToNextLeader)
          ForceNextLeaderContact(civ);
      }
    }

    /// <summary>
    /// Unhired leaders get the base rate; hired leaders without a post or still travelling get the
    /// hired rate; colony governors get the colony rate plus system population times
    /// XP_SYSTEM_POPULATION_FACTOR; ship posts get the ship rate. A leader matching none of these
    /// receives 0, and deleted leaders get nothing.
    /// </summary>
    private void ProvideLeadersExperience()
    {
      foreach (var leader in leaders)
      {
        if (leader.deleted)
          continue;

        float experience = 0f;

        if (!leader.Hired)
        {
          experience = Leader.LEADERS_XP_PER_TURN;
        }
        else if (!leader.HasPostAssigned || leader.IsTravelling)
        {
          experience = Leader.LEADERS_XP_PER_TURN_HIRED;
        }
        else if (leader.PostTypeAllowed == Leader.PostType.Colony)
        {
          var colony = leader.PostAssigned as Colony;
          experience = Leader.LEADERS_XP_PER_TURN_ASSIGNED_COLONY + colony.GetSystemPopulation() * Leader.XP_SYSTEM_POPULATION_FACTOR;
        }
        else if (leader.PostTypeAllowed == Leader.PostType.Ship)
        {
          experience = Leader.LEADERS_XP_PER_TURN_ASSIGNED_SHIP;
        }

        leader.ProvideExperience(experience);
      }
    }

    /// <summary>
    /// A leader the civilization fails to contact goes back to the pool. The next contact turn
    /// scales the roll by both the leader-appearance bonus, a percentage, and the game speed: a
    /// bonus of 20 gives 0.2, so a roll of 10 at speed 0 gives 10 * 0.8 = 8 turns from now.
    /// </summary>
    private void ForceNextLeaderContact(MajorCivilization civ)
    {
      Leader leader = GetNextMatchedLeaderToContact(civ);
      if (leader != null && !civ.DoLeaderContact(leader))
        ReturnLeaderToPool(leader);

      float appearanceBonus = civ.GetGeneralLeaderBonusValue(LeaderBonus.TYPE_LEADERS_APPEARANCE, 0f) / 100f;
      civ.turnToNextLeader = turn + (int)(randomizer.Next(Leader.TURNS_TO_NEXT_MIN, Leader.TURNS_TO_NEXT_MAX) * (1f - appearanceBonus) * (1f - gameSpeed.leadersAppearenceSpeed));
    }

    /// <summary>
    /// Takes from the pool the first leader that would serve the civilization: a loyal leader
    /// serves its own race, a rebel any other race, a neutral one anybody.
    /// </summary>
    private Leader GetNextMatchedLeaderToContact(MajorCivilization civ)
    {
      // Custom races are matched on their stereotype. In the test below, a loyal leader of the
      // same race gives true == true, a loyal one of another race false; a rebel of the same race
      // gives false == true, a rebel of another race false == false, which passes.
      string raceKey = civ.race.isCustom ? civ.race.stereotype : civ.race.key;
      Leader leader = leadersPool.FirstOrDefault(l =>
        l.Disposition == Leader.DispositionType.Neutral || (l.Disposition == Leader.DispositionType.Loyal) == (l.Race.key == raceKey));
      if (leader != null)
        leadersPool.Remove(leader);
      return leader;
    }

    /// <summary>
    /// The leader is appended, so it comes after those already waiting in the pool.
    /// </summary>
    public void ReturnLeaderToPool(Leader leader)
    {
      leader.OnArriveToUniversePool();
      leadersPool.Add(leader);
    }

    public void KillLeader(Leader leader, MessageOnLeaderKilled.LostReason reason)
    {
      // Unhired leaders cannot be killed. A hired leader without a post is deleted as well.
      if (!leader.Hired)
        return;

      // The post and the owner are told before Delete, and the message goes out last.
      if (leader.HasPostAssigned)
        leader.PostAssigned.OnLeaderRemoved();
      leader.Owner.OnLeaderLost(leader);
      leader.Delete();

      DispatchMessage(new MessageOnLeaderKilled(leader, reason));
    }

    /// <summary>
    /// Consistency check only: compares the blocker recorded on each star and on each of its child
    /// nodes with the civilization actually guarding it, and reports mismatches as warnings without
    /// changing anything.
    /// </summary>
    private void GuardingSafeChecks_UltraBrutalForce()
    {
      foreach (var star in stars)
      {
        GuardingSafeCheck_UltraBruteForce(star);
        foreach (NavigationNode child in star.Childs)
          GuardingSafeCheck_UltraBruteForce(child);
      }
    }

    /// <summary>
    /// Warpgates and stars compare the blocker and require a blocker when territory is claimed; a
    /// planet with a colony compares the blockader; a planet with any other settlement must have no
    /// guard; an empty planet compares the blocker.
    /// </summary>
    private void GuardingSafeCheck_UltraBruteForce(NavigationNode node)
    {
      if (node == null)
        return;

      Civilization guardingCiv = GetGuardingCivilizationAtNode(node);

      if (node is Warpgate || node is Star)
      {
        if (node.Blocker != guardingCiv)
          ReportWarning("There is a blocker and doesn't match with the guarding fleet or settlement owner (" + guardingCiv + ")." + node.DebugShortName());

        if (node.blockerClaimsTerritory && node.Blocker == null)
          ReportWarning("There is a territory claiming and there is no blocker in the node! " + node.DebugShortName());
      }
      else if (node is Planet)
      {
        var planet = node as Planet;
        if (planet.Colony != null)
        {
          if (planet.Colony.blockader != guardingCiv)
            ReportWarning("There is a blockade and doesn't match with the guarding fleet owner (" + guardingCiv + "). " + node.DebugShortName());
        }
        else if (planet.Settlement != null)
        {
          if (guardingCiv != null)
            ReportWarning("Can't be a blocker in a NodeDevelopment over a planet.");
        }
        else if (node.Blocker != guardingCiv)
        {
          ReportWarning("There is a blocker and doesn't match with the guarding fleet or settlement owner (" + guardingCiv + ")." + node.DebugShortName());
        }
      }
    }

    /// <summary>
    /// Starts from the owner of a settlement that has a blocking structure, then takes the owner of
    /// guarding fleets. Fleets guarding their own colony are ignored; a second civilization
    /// guarding the same node only produces a warning and the first one is kept.
    /// </summary>
    private Civilization GetGuardingCivilizationAtNode(NavigationNode node)
    {
      if (node == null)
        return null;

      Civilization guardingCiv = null;
      Settlement settlement = (node as CelestialBody).Settlement;
      if (settlement != null && settlement.HaveBlockingStructure())
        guardingCiv = settlement.Owner;

      foreach (var fleet in node.OrbitingFleets)
      {
        if (fleet.IsDeleted())
          continue;

        if (fleet.CheckStatusAny(FleetStatus.Guard))
        {
          if (settlement is Colony && settlement.Owner == fleet.owner)
            continue;

          if (guardingCiv == null || guardingCiv == fleet.owner)
            guardingCiv = fleet.owner;
          else
            ReportWarning("GuardingSafeCheck: More than one civ guarding the same node? " + node.DebugShortName());
        }
      }

      return guardingCiv;
    }

    /// <summary>
    /// Runs unless the game has ended or the local player is on auto play, and reads the ranking
    /// types scheduled for this turn. Each return inside the loop ends the check for every
    /// remaining ranking of the turn, not just the current one. Rankings that compare civilizations
    /// need two live majors, the diplomatic one a past council vote, the economic one an open
    /// exchange, and the intro runs once; only clients send the event.
    /// </summary>
    private void CheckGNNRankings()
    {
      if (Client.Get().GetState() == ClientState.GameEnded)
        return;

      if (Client.GetLocalPlayer().automaticPlay)
        return;

      IEnumerable<string> rankings = SerializedData<GNNRankings>.Get("gnn_rankings").GetRankingTypeByTurn(turn);
      if (rankings == null || rankings.Count() == 0)
        return;

      foreach (string ranking in rankings)
      {
        if (ranking == string.Empty)
          continue;

        string rankingKey = ranking.ToLower();

        if (rankingKey == "diplomatic_affinity" || rankingKey == "economic_power" || rankingKey == "space_fleet_strenghts" ||
            rankingKey == "colonies_number" || rankingKey == "advanced_technology" || rankingKey == "empire_population")
        {
          if (LiveMajorCivs.Count <= 1)
            return;
        }

        if (rankingKey == "diplomatic_affinity")
        {
          if (galacticCouncil.lastVoteDate < 0)
            return;
        }
        else if (rankingKey == "gnn_intro")
        {
          if (gnn.triggered)
            return;
        }
        else if (rankingKey == "economic_power" && !isISEActive)
        {
          return;
        }

        gnn.triggered = true;

        if (!IsServer)
        {
          var context = new GNNEvent.GNNEventContext(null, null);
          var eventData = new GNNEvent.GNNEventData("gnn_event_rankings", ranking.ToString().ToLower(), context, -1, null);
          DispatchMessage(new MessageGNNEvent(Client.GetLocalCivilizationID(), eventData));
        }
      }
    }

    /// <summary>
    /// For every ordered pair of different majors that are not hostile and have no open borders,
    /// the first deports the second's fleets, so both directions are handled.
    /// </summary>
    private void DeportFleets()
    {
      foreach (var civ in civilizations)
      {
        if (!civ.IsMajorCivilization())
          continue;

        var civsToDeport = new List<Civilization>();
        foreach (var other in civilizations)
        {
          if (other == civ)
            continue;

          if (other.IsMajorCivilization() && !civ.IsHostileTo(other) && !civ.HasOpenBordersWith(other))
            civsToDeport.Add(other);
        }

        if (civsToDeport.Count == 0)
          continue;

        foreach (var other in civsToDeport)
          civ.DeportAllFleetsFrom(other);
      }
    }

    public bool isHyperspaceFluxActive()
    {
      bool active = false;
      foreach (var randomEvent in activeRandomEvents)
      {
        if (randomEvent is HyperspaceFluxEvent)
        {
          active = true;
          break;
        }
      }
      return active;
    }

    /// <summary>
    /// Candidates are majors whose own event cooldown has passed. An event is tried when the global
    /// cooldown allows it and a 0-99 roll is below currentEventChance: its sign is rolled first,
    /// then a weighted pick runs among eligible events. A success resets the chance and starts the
    /// cooldown, an event rejected for its target raises the chance, and no event or no fitting
    /// candidate leaves it unchanged. Afterwards every active event is processed and finished ones
    /// are removed.
    /// </summary>
    private void ProcessRandomEvents()
    {
      List<MajorCivilization> candidates = MajorCivilizations.Where(m => m.nextPossibleRandomEventTurn <= turn).ToList();
      string debugText = null;

      if (candidates.Count > 0)
      {
        // The cooldown test uses turn + 1: with nextAvailableEventTurn 10, events can first be
        // tried on turn 9.
        bool triggerEvent = turn + 1 >= nextAvailableEventTurn;
        int roll = randomizer.Next(0, 100);
        triggerEvent &= roll < currentEventChance;

        if (triggerEvent)
        {
          // Positive when the roll is at most positiveEventChance, so a value of 30 accepts 31 of
          // the 100 rolls.
          bool positive = randomizer.Next(0, 100) <= RandomEvent.positiveEventChance;
          List<RandomEvent> possibleEvents = RandomEvent.GetAllEvents().Where(e => e.isPositive == positive && e.RequirementsMet(this)).ToList();
          RandomEvent randomEvent = null;

          if (possibleEvents.Count > 0)
          {
            // Cumulative weights: chances 10 and 30 give a total of 40; a pick from 0 to 10
            // selects the first event, because accumulated 10 >= pick, and 11 to 39 the second.
            int totalChance = possibleEvents.Sum(e => e.chance);
            int pick = randomizer.Next(0, totalChance);
            int accumulated = 0;

            for (int i = 0; i < possibleEvents.Count; i++)
            {
              accumulated += possibleEvents[i].chance;
              if (accumulated >= pick)
              {
                randomEvent = possibleEvents[i];
                break;
              }
            }
          }

          if (randomEvent != null)
          {
            debugText = "ProcessRandomEvents() :: " + randomEvent.key;
            Client.UCPDebugLog(debugText, "RandomEvent");
            // Only candidates that meet the chosen event's own requirements stay.
            candidates = candidates.Where(c => randomEvent.RequirementsMet(c)).ToList();
          }
          else
          {
            candidates = new List<MajorCivilization>();
          }

          if (candidates.Count > 0)
          {
            Civilization targetCiv = candidates[randomizer.Next(0, candidates.Count)];
            debugText = debugText + " :: targetCiv = " + targetCiv.Name;
            Client.UCPDebugLog(debugText, "RandomEvent");

            bool activate = true;
            // A civilization with any luck never receives a negative event: a luck roll below the
            // perk value swaps it for a random positive event it qualifies for, or drops it when
            // none fits, and a higher roll drops it as well.
            float luck = (float)targetCiv.GetRacialPerkValue("perk_lucky");
            if (luck > 0f && !randomEvent.isPositive)
            {
              if (randomizer.NextFloat() < luck)
              {
                List<RandomEvent> luckyEvents = RandomEvent.GetAllEvents().Where(e => e.isPositive && e.RequirementsMet(this) && e.RequirementsMet(targetCiv)).ToList();
                if (luckyEvents.Count == 0)
                {
                  Client.UCPDebugLog(debugText + " :: I'm lucky but no positive events do I qualify for so dropping it", "RandomEvent");
                  activate = false;
                }
                else
                {
                  randomEvent = luckyEvents[randomizer.Next(0, luckyEvents.Count)];
                  debugText = debugText + " :: I'm Lucky, new event = " + randomEvent.key;
                  Client.UCPDebugLog(debugText, "RandomEvent");
                }
              }
              else
              {
                activate = false;
              }
            }

            // AI-controlled civilizations never receive the plague or comet events.
            if (targetCiv.IsAIControlled() && randomEvent.key == "randomevent_plague")
              activate = false;
            else if (targetCiv.IsAIControlled() && randomEvent.key == "randomevent_comet")
              activate = false;

            if (randomEvent != null && activate)
            {
              Colony colony = null;

              // Colony events pick a random qualifying colony and do not fire without one; the
              // science event needs research left to do, and the computer virus needs a current
              // research project.
              if (randomEvent.target == RandomEvent.TargetType.Colony)
              {
                List<Colony> colonies = targetCiv.Colonies.Where(c => !c.IsDeleted() && randomEvent.RequirementsMet(c)).ToList();
                if (colonies.Count > 0)
                {
                  colony = colonies[randomizer.Next(0, colonies.Count)];
                  debugText = debugText + " :: colony = " + colony.ColonizedPlanet.Name;
                  Client.UCPDebugLog(debugText, "RandomEvent");
                }
                else
                {
                  activate = false;
                }
              }
              else if (randomEvent.key == "randomevent_science")
              {
                if (targetCiv.research.availableTechnologies.Count == 0 && targetCiv.research.CurrentResearch == null)
                  activate = false;
              }
              else if (randomEvent.key == "randomevent_computer_virus")
              {
                if (targetCiv.research.CurrentResearch == null)
                  activate = false;
              }
              else if (randomEvent.key == "randomevent_supernova" && colony != null && colony.Placement.GetStar().IsAntaranPortal())
              {
                activate = false;
              }

              if (activate)
              {
                Client.UCPDebugLog(debugText + " :: passed all checks activating", "RandomEvent");
                // The event receives the roll and the chance that let it fire.
                RandomEventBase createdEvent = randomEvent.Create(this, roll, currentEventChance, targetCiv, colony);
                activeRandomEvents.Add(createdEvent);
                currentEventChance = RandomEvent.initialChance;
                nextAvailableEventTurn = turn + RandomEvent.cooldown;

                if (colony != null)
                  colony.OnRandomEvent(createdEvent);
              }
              else
              {
                currentEventChance += RandomEvent.chancePerTurn;
              }
            }
            else
            {
              currentEventChance += RandomEvent.chancePerTurn;
            }
          }
        }
        else if (turn + 1 >= nextAvailableEventTurn)
        {
          currentEventChance += RandomEvent.chancePerTurn;
        }
      }

      // Iterates a copy because finished events are removed from activeRandomEvents inside the
      // loop.
      RandomEventBase[] eventsToProcess = new RandomEventBase[activeRandomEvents.Count];
      activeRandomEvents.CopyTo(eventsToProcess);

      foreach (var activeEvent in eventsToProcess)
      {
        if (activeEvent.ProcessEvent())
        {
          Client.UCPDebugLog("RandomEvent is ending " + activeEvent.GetType().Name, "RandomEvent");

          // A supernova that ends with its conversion countdown at or below zero, or a comet that
          // ends with points remaining, has its failure handler run before removal.
          if (activeEvent is SupernovaEvent && ((SupernovaEvent)activeEvent).turnsToConversion <= 0)
            ((SupernovaEvent)activeEvent).OnFailed();

          if (activeEvent is CometEvent && ((CometEvent)activeEvent).RemainingPoints > 0)
            ((CometEvent)activeEvent).OnFailed();

          activeRandomEvents.Remove(activeEvent);
        }
      }
    }

    public void UpdateSpatialMaps()
    {
      BuildTerritoryAndDispatchChanges();
    }

    /// <summary>
    /// Target ID 0 runs a universe action; any other ID is resolved to a live object that must
    /// handle actions. Exceptions are logged and not rethrown, so one bad action does not stop the
    /// action flow.
    /// </summary>
    public void DispatchAction(GameAction action)
    {
      runningAction = action;
      int targetID = action.targetID;

      if (targetID == 0)
      {
        try
        {
          RunUniverseAction(action);
        }
        catch (Exception e)
        {
          Client.LogError(e.StackTrace);
          Client.LogError("Exception while running universe action: " + action.actionType);
          Client.LogException(e);
        }
      }
      else
      {
        ObjectBase target = GetObject(targetID);
        if (target == null)
        {
          Client.LogError(name + ".Universe.DispatchAction: object id not found " + targetID + " while running " + action.actionType);
        }
        else
        {
          IActionHandler handler = target as IActionHandler;
          if (handler == null)
            Client.LogError(name + " - target object " + target.GetType().ToString() + " [ " + targetID + " ] does not handle actions (" + action.actionType + ")");

          try
          {
            handler.RunAction(action);
          }
          catch (Exception e)
          {
            Client.LogError("Exception while running action " + action.actionType);
            Client.LogException(e);
          }
        }
      }

      runningAction = null;
    }

    /// <summary>
    /// Fleet lists are cleaned right after merging, since merges can leave fleets deleted.
    /// </summary>
    public void AutoMergeFleets()
    {
      foreach (var civ in civilizations)
        civ.AutoMergeFleets();

      CleanupFleets();
    }

    /// <summary>
    /// Writes tab-separated rows labeled STATS with one column per civilization: a header of names
    /// on turn 0, then population, colony count, credits, military rating and war count for the
    /// turn.
    /// </summary>
    private void LogStats()
    {
      string line;

      if (turn == 0)
      {
        line = "STATS\t_\t_\t";
        foreach (var civ in civilizations)
          line = line + civ.Name + "\t";
        Client.Log(line);
      }

      line = "STATS\tPOP\t" + turn + "\t";
      foreach (var civ in civilizations)
        line = line + civ.GetTotalPopulation() + "\t";
      Client.Log(line);

      line = "STATS\tCOLONIES\t" + turn + "\t";
      foreach (var civ in civilizations)
        line = line + civ.Colonies.Count + "\t";
      Client.Log(line);

      line = "STATS\tCREDITS\t" + turn + "\t";
      foreach (var civ in civilizations)
        line = line + civ.billionCredits + "\t";
      Client.Log(line);

      line = "STATS\tMILPOWER\t" + turn + "\t";
      foreach (var civ in civilizations)
        line = line + civ.GetMilitaryRating() + "\t";
      Client.Log(line);

      line = "STATS\tWARFRONTS\t" + turn + "\t";
      foreach (var civ in civilizations)
        line = line + civ.GetCivilizationsAtWarWith().Count + "\t";
      Client.Log(line);
    }

    public void CleanupFleets()
    {
      foreach (var civ in civilizations)
        Utils.CleanupList<Fleet>(ref civ.fleets);
    }

    /// <summary>
    /// Runs each object's cleanup, then collects deleted objects into a separate list before
    /// unregistering them, because removing entries while enumerating the dictionary would throw.
    /// </summary>
    public void Cleanup()
    {
      CleanupFleets();

      foreach (var universeObject in objects.Values)
        universeObject.Cleanup();

      var deletedObjects = new List<ObjectBase>();
      foreach (var universeObject in objects.Values)
      {
        if (universeObject.IsDeleted())
          deletedObjects.Add(universeObject);
      }

      foreach (var deletedObject in deletedObjects)
        Unregister(deletedObject);
    }

    public void SetMessageListener(IMessageReceiver listener)
    {
      messageListener = listener;
    }

    /// <summary>
    /// Messages are dropped when no listener is set. A listener exception is logged and swallowed,
    /// so the caller, often the turn simulation, carries on.
    /// </summary>
    public void DispatchMessage(Message msg)
    {
      if (messageListener != null)
      {
        try
        {
          messageListener.OnMessage(msg);
        }
        catch (Exception e)
        {
          Client.LogException(e);
        }
      }
    }

    /// <summary>
    /// The lock guards the queue while it is drained and cleared.
    /// </summary>
    public void ProcessMessages()
    {
      lock (messageQueue)
      {
        foreach (var msg in messageQueue)
          messageListener.OnMessage(msg);

        messageQueue.Clear();
      }
    }

    public int GetLocalPlayerCivilizationID()
    {
      return localCivilizationID;
    }

    public Civilization GetLocalPlayerCivilization()
    {
      return GetCivilizationByID(localCivilizationID);
    }

    public Civilization GetCivilizationByID(int civilizationID)
    {
      return GetObject(civilizationID) as Civilization;
    }

    /// <summary>
    /// Won when exactly one major is alive and the match had more than one, so a match that started
    /// with a single major never ends this way.
    /// </summary>
    public bool CheckMilitaryVictoryCondition()
    {
      if (!IsVictoryConditionEnabled(VictoryType.Military))
        return false;

      if (LiveMajorCivs.Count() == 1 && MajorCivilizations.Count() > 1)
      {
        OnVictoryAchieved(LiveMajorCivs.Single(), VictoryType.Military);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Sends the cinematic and victory messages. In single player the game then switches to sandbox
    /// mode, which makes IsVictoryConditionEnabled false for every type, so no later victory fires;
    /// the server also runs and broadcasts the victory report.
    /// </summary>
    public void OnVictoryAchieved(Civilization winnerCivilization, VictoryType victoryType)
    {
      DispatchMessage(new MessageCinematicVictory(winnerCivilization, victoryType));
      DispatchMessage(new MessagePlayerVictorius(winnerCivilization, victoryType));

      isSandboxMode = !NetworkLayer.Get().IsMultiplayer();

      if (IsServer)
        Server.Get().RunAndBroadcast(new ReportVictory(winnerCivilization, victoryType));
    }

    /// <summary>
    /// Needs more than one live major. For each live major it looks for a scientific victory
    /// structure under construction, stage 1 first, then 2, then 3, and tells every major which
    /// empire is building which stage and where. It returns false in every case.
    /// </summary>
    private bool CheckScientificCondition()
    {
      if (!IsVictoryConditionEnabled(VictoryType.Scientific))
        return false;

      if (MajorCivilizations.Where(c => c.IsAlive && !c.IsDeleted()).Count() <= 1)
        return false;

      for (int i = 0; i < civilizations.Count; i++)
      {
        Civilization civ = civilizations[i];
        if (civ.IsDeleted())
          continue;
        if (!civ.IsMajorCivilization())
          continue;
        if (!civ.IsAlive)
          continue;

        string structureKey = "structure_scientific_victory_1";
        Colony colony = civ.IsBuildingStructureAt(structureKey);
        if (colony == null)
        {
          structureKey = "structure_scientific_victory_2";
          colony = civ.IsBuildingStructureAt(structureKey);
          if (colony == null)
          {
            structureKey = "structure_scientific_victory_3";
            colony = civ.IsBuildingStructureAt(structureKey);
            if (colony == null)
              continue;
          }
        }

        foreach (var major in civ.universe.MajorCivilizations)
        {
          major.AppendNotification(new NotificationScripted(SerializedData<NotificationType>.Get("notification_path_to_scientific_victory"), null,
            new string[] { Localization.Get().GetText(colony.Owner.race.empireName), SerializedData<ColonyStructureType>.Get(structureKey).GetName(), colony.ColonizedPlanet.Name }), -1);
        }
      }

      return false;
    }

    /// <summary>
    /// Needs more than one live major. A civilization whose exchange recorded an accomplishment
    /// turn wins once GDP_ACCOMPLISHED_TURNS have passed with the exchange open; until then every
    /// major is told the turns left. Recorded on turn 100 and checked on turn 103 with N required
    /// turns: 3 have passed, it wins when N &lt;= 3, otherwise N - 3 remain.
    /// </summary>
    private bool CheckEconomicCondition()
    {
      if (!IsVictoryConditionEnabled(VictoryType.Economic))
        return false;

      if (MajorCivilizations.Where(c => c.IsAlive && !c.IsDeleted()).Count() <= 1)
        return false;

      for (int i = 0; i < civilizations.Count; i++)
      {
        Civilization civ = civilizations[i];
        if (civ.IsDeleted())
          continue;
        if (!civ.IsMajorCivilization())
          continue;
        if (!civ.IsAlive)
          continue;

        InterstellarStockExchange ise = interstellarStockExchanges[civ.ID];
        if (ise.economicVictoryAccomplishedTurn > 0)
        {
          bool accomplished = turn - ise.economicVictoryAccomplishedTurn >= InterstellarStockExchange.GDP_ACCOMPLISHED_TURNS;
          if (isISEActive && accomplished)
          {
            OnVictoryAchieved(civ, VictoryType.Economic);
            return true;
          }

          int turnsLeft = InterstellarStockExchange.GDP_ACCOMPLISHED_TURNS - (turn - ise.economicVictoryAccomplishedTurn);
          foreach (var major in civ.universe.MajorCivilizations)
          {
            major.AppendNotification(new NotificationScripted(SerializedData<NotificationType>.Get("notification_path_to_economic_victory"), null,
              new string[] { civ.race.Name, turnsLeft.ToString() }), -1);
          }
        }
      }

      return false;
    }

    /// <summary>
    /// EXCELLENCE_VICTORY_NOTIFICATION_TURNS_BEFORE_END turns before the excellence limit, tells
    /// every live major civilization who leads on score.
    /// </summary>
    private void CheckExcellenceWinner()
    {
      if (!IsVictoryConditionEnabled(VictoryType.Excellence) || turn != ExcellenceVictoryTurnLimit - MajorCivilization.EXCELLENCE_VICTORY_NOTIFICATION_TURNS_BEFORE_END)
        return;

      MajorCivilization leader = LiveMajorCivs.OrderByDescending(civ => civ.GetScore().GetTotalScore()).FirstOrDefault();
      if (leader == null)
        return;
      foreach (MajorCivilization civ in LiveMajorCivs)
        civ.AppendNotification(new NotificationExcellenceVictorySoon(civ, leader), -1);
    }

    /// <summary>
    /// From turn ExcellenceVictoryTurnLimit - 1 on, which is 499 for a limit of 500 and the last
    /// turn before the counter reaches it, the live major with the highest total score wins. On a
    /// tie the earlier civilization in the list stays best. It returns false after declaring the
    /// winner.
    /// </summary>
    private bool CheckExcellenceCondition()
    {
      if (!IsVictoryConditionEnabled(VictoryType.Excellence))
        return false;

      if (turn < ExcellenceVictoryTurnLimit - 1)
        return false;

      MajorCivilization best = null;
      MajorCivilization[] candidates = MajorCivilizations.Where(civ => !civ.IsDeleted() && civ.IsAlive).ToArray();
      for (int i = 0; i < candidates.Length; i++)
      {
        if (best != null && candidates[i].GetScore().GetTotalScore() <= best.GetScore().GetTotalScore())
          continue;

        best = candidates[i];
      }

      OnVictoryAchieved(best, VictoryType.Excellence);
      return false;
    }

    /// <summary>
    /// Linear scan; the first AI bound to the civilization's ID, null when none is.
    /// </summary>
    public Backend.AI.AIPlayerBase GetAIPlayerFor(Civilization civilization)
    {
      foreach (var ai in AIPlayers)
      {
        if (ai.civilization.ID == civilization.ID)
          return ai;
      }
      return null;
    }

    /// <summary>
    /// Tactical actions: a battle resolution runs on every side, other tactical actions go to the
    /// battlefield only on the server and only while one exists. Everything else is switched on its
    /// action type, and unlisted types do nothing.
    /// </summary>
    public void RunUniverseAction(GameAction action)
    {
      if (action == null)
        throw new System.InvalidOperationException("null action in Universe.RunUniverseAction");

      if (action is ActionTacticalBase)
      {
        if (action.actionType == ActionType.TacticalBattleResolution)
        {
          RunTacticalBattleResolution(action as ActionTacticalBattleResolution);
          return;
        }

        if (!IsServer)
          return;
        if (battlefield == null)
          return;

        battlefield.RunAction(action);
        return;
      }

      switch (action.actionType)
      {
        case ActionType.VerifyChecksum:
          {
            // A mismatch in the checksum or in objectIDIndex is only logged; when the server's
            // universe came along, the field differences are counted too.
            var verify = action as ActionVerifyChecksum;
            int localChecksum = CheckSum.CalculateCheckSum(this);
            if (localChecksum != verify.checksum || objectIDIndex != verify.objectIDindex)
            {
              Client.LogError("Universe checksum failed, last action was " + verify.lastAction + " id = " + verify.lastActionID);
              if (verify.serverUniverse != null)
              {
                int differences = CheckSum.CompareChecksum(this, verify.serverUniverse, string.Empty, string.Empty);
                if (differences > 0)
                  Client.LogError("Universes are different (" + differences + " differences)");
              }
            }
            break;
          }
        case ActionType.NewHost:
          {
            var newHost = action as ActionNewHost;
            // The server starts a host migration; clients record the old and new host players.
            if (IsServer)
              Server.Get().StartMigration();
            else
              Client.Get().SetNewHost(newHost.oldHostPlayerID, newHost.newHostPlayerID);
            break;
          }
        case ActionType.TurnComplete:
          {
            // A completion sent for another turn is ignored.
            int turnNum = (action as ActionTurnComplete).turnNum;
            if (turn != turnNum)
              return;

            SetPlayerTurnComplete(action.senderPlayerID, true);
            break;
          }
        case ActionType.NewTurn:
          {
            var newTurn = action as ActionNewTurn;
            if (!IsServer)
            {
              switch (newTurn.status)
              {
                case ServerStatus.Processing:
                  {
                    // Current civilization 0 while processing means the player stage is over, so
                    // every human player is shown as done.
                    if (newTurn.currentCivID == 0)
                    {
                      foreach (var player in players.Values)
                      {
                        if (player.type == PlayerType.Player)
                          player.turnComplete = true;
                      }
                    }

                    Civilization currentCiv = GetCivilizationByID(newTurn.currentCivID);
                    currentCiv.research.ClearRecentDiscoveries();
                    Client.Get().DispatchMessage(new MessageServerStatusChanged(newTurn.status, currentCiv));
                    break;
                  }
                // Clients advance their own universe and pass along the server's checksum.
                case ServerStatus.ProcessingComplete:
                  Client.Get().AdvanceSimulation(newTurn.universeChecksum);
                  break;
                case ServerStatus.TurnComplete:
                  Client.Get().OnNewTurn();
                  break;
                case ServerStatus.AdvanceUniverseTurn:
                  Client.Get().DispatchMessage(new MessageServerStatusChanged(newTurn.status, null));
                  break;
                case ServerStatus.PlayerStageCompleted:
                  Client.Get().OnTurnEnded();
                  Client.Get().DispatchMessage(new MessageServerStatusChanged(newTurn.status, null));
                  break;
              }
            }
            else if (newTurn.status == ServerStatus.Processing)
            {
              // The server only clears the current civilization's recent discoveries.
              GetCivilizationByID(newTurn.currentCivID).research.ClearRecentDiscoveries();
            }
            break;
          }
        case ActionType.ActionTurnTimer:
          {
            var turnTimer = action as ActionTurnTimer;
            if (turnTimer.state == ActionTurnTimer.State.TimerStarted)
            {
              StartTurnTimer();
              if (!IsServer)
                Client.Get().DispatchMessage(new MessageOnMultiplayerTimer(MessageOnMultiplayerTimer.State.Started));
            }
            else if (turnTimer.state == ActionTurnTimer.State.TimerEnded)
            {
              ResetTurnTimer();
              // The server marks every playing human done with bCheckTimer false, so finishing
              // turns this way never restarts the timer.
              if (IsServer)
              {
                foreach (var player in players.Values)
                {
                  if (player.type == PlayerType.Player && player.IsPlaying())
                    SetPlayerTurnComplete(player.playerID, false);
                }
              }
              else
              {
                Client.Get().DispatchMessage(new MessageOnMultiplayerTimer(MessageOnMultiplayerTimer.State.Ended));
              }
            }
            break;
          }
        case ActionType.Chat:
          {
            if (!IsServer)
              Client.Log("Player " + action.senderPlayerID + " : " + (action as ActionChat).message);
            break;
          }
        // Validates the attack and then resolves it: invalid attacks send an invalidated-combat
        // message, valid ones may declare war on the server and then run tactical or auto-resolved
        // combat. Large attacks count toward the engagement achievement.
        case ActionType.AttackFleet:
          {
            var attack = action as ActionFleetAttack;
            List<Fleet> attackerFleets = attack.fleetIDs.Select(id => GetObject(id) as Fleet).ToList();
            List<Fleet> defenderFleets = attack.targetFleetIDs.Select(id => GetObject(id) as Fleet).ToList();

            bool attackerHasShips = attackerFleets.Count > 0 && attackerFleets[0] != null && FleetCombatHelper.FleetGroupHaveShips(attackerFleets);
            bool defenderHasShips = defenderFleets.Count > 0 && defenderFleets[0] != null && FleetCombatHelper.FleetGroupHaveShips(defenderFleets);
            Settlement orbitingSettlement = attackerHasShips ? attackerFleets[0].GetOrbitingSettlement() : null;
            bool attackingSettlement = attackerHasShips && orbitingSettlement != null && orbitingSettlement.Owner.ID != attackerFleets[0].owner.ID && orbitingSettlement.GetOrbitalDefenses().Count > 0;
            // && binds tighter than ||, so the attack is valid when both sides have ships or the
            // attacker targets a foreign settlement with orbital defenses.
            bool isValidAttack = attackerHasShips && defenderHasShips || attackingSettlement;

            // The first attacker fleet is null when the ID list is empty or that fleet was deleted,
            // and the attack is then reported as invalid.
            Fleet attackerFleet = attackerFleets.Count > 0 ? attackerFleets[0] : null;
            Settlement settlement = attackerFleet != null ? attackerFleet.GetOrbitingSettlement() : null;
            Fleet defenderFleet = defenderFleets.Count > 0 ? defenderFleets[0] : null;
            Civilization defenderCiv = defenderFleet != null ? defenderFleet.owner : settlement != null ? settlement.GetOwner() : null;
            Civilization attackerCiv = attackerFleet != null ? attackerFleet.GetOwner() : null;

            // A truce between the two civilizations invalidates the attack.
            if (attackerCiv != null && attackerCiv.HasRelationshipWith(defenderCiv) && attackerCiv.GetRelationshipWith(defenderCiv).HasTruce())
            {
              Client.LogError("ATTACK FLEET INVALID DUE TO DIPLOMATIC STATE!");
              isValidAttack = false;
            }

            if (attackerFleet != null && defenderFleet != null && defenderFleet.orbiting != attackerFleet.orbiting)
            {
              Client.LogWarning("Attacking a fleet from a different node");
              isValidAttack = false;
            }

            // Also invalid: no attacker or an attacker not in orbit, a defender fleet not in
            // orbit, or no defender fleet with either no settlement or the attacker's own
            // settlement.
            if (attackerFleet == null || attackerFleet.orbiting == null || (defenderFleet != null && defenderFleet.orbiting == null || defenderFleet == null && (settlement == null || settlement.GetOwner() == attackerFleet.owner)))
            {
              Client.LogWarning("Cannot attack a null or not orbiting fleet.");
              isValidAttack = false;
            }

            // IDs the attack could not resolve are sent as -1.
            if (!isValidAttack)
            {
              Client.LogWarning(name + " invalid attack.");
              var invalidCombat = new MessageOnCombat();
              invalidCombat.combatType = MessageCombatType.InvalidatedCombat;
              invalidCombat.combatID = attack.combatID;
              invalidCombat.attacker.civilizationID = attackerCiv != null ? attackerCiv.ID : -1;
              invalidCombat.defender.civilizationID = defenderCiv != null ? defenderCiv.ID : -1;
              invalidCombat.targetNavNode = attackerFleet != null ? (attackerFleet.GetLastOrbiting() != null ? attackerFleet.GetLastOrbiting().ID : -1) : -1;
              DispatchMessage(invalidCombat);
              break;
            }

            // On the server, an attack that implies war makes the attacker declare war on the
            // defender first; a refused declaration is only logged.
            if (IsServer && attackerCiv.HasRelationshipWith(defenderCiv) && attackerCiv.GetRelationshipWith(defenderCiv).AttackImpliesWarDeclaration(settlement))
            {
              if (attackerCiv.diplomacy.SendWarDeclaration(defenderCiv, new WarDeclarationInformation(Relationship.WarDeclarationType.INVALID, true, -1, -1, false, false, true)))
                Client.Log("Trying to attack a fleet that is not my enemy. Automatically Declare War.");
              else
                Client.LogError("AttackFleet is invalid: " + attackerCiv.Name + " can't declare war to " + defenderCiv.Name);
            }

            if (attack.tacticalCombat)
            {
              // Without a defender fleet, the defenders are every fleet the defender owns at the
              // battle node, or none when there is no node.
              NavigationNode battleNode = settlement != null ? settlement.Placement : defenderFleet.orbiting;
              defenderFleets = defenderFleet != null ? defenderFleets : battleNode != null ? FleetCombatHelper.GetNavNodeFleets(battleNode, defenderCiv) : new List<Fleet>();

              try
              {
                // Only the server builds the battlefield; if construction throws, the attack falls
                // back to auto-resolved combat and reporting.
                if (IsServer)
                  battlefield = new Battlefield(this, attackerFleets, defenderFleets, battleNode, attack);
              }
              catch (Exception e)
              {
                Client.LogException(e);
                Client.Log("Simulating combat...");
                attackerFleet.RunAction(action);
                FleetCombatHelper.ReportAttack(attackerFleet, defenderFleet, settlement);
                break;
              }

              // AI combats are resolved right away on the server and stop here on clients. Player
              // combats notify the UI, and a simulated one is resolved at once as well.
              if (attack.iaCombat)
              {
                if (!IsServer)
                  break;

                TacticalRealtime.RunBattles(this);
              }
              else
              {
                DispatchMessage(new MessageOnTacticalCombat(attackerFleet.owner.ID, defenderCiv.ID, attack.tacticalSimulate));
                if (attack.tacticalSimulate)
                  TacticalRealtime.RunBattles(this);
              }
            }
            else
            {
              attackerFleet.RunAction(action);
              FleetCombatHelper.ReportAttack(attackerFleet, defenderFleet, settlement);
            }

            // Counts ships across all attacking fleets against the achievement threshold.
            if (attackerFleets.Sum(fleet => fleet.Ships.Count) >= AchievementManager.ACH_MID_ENGAGE_COMBAT_QUANTITY)
              attackerCiv.OnAchievementEvent(AchievementEventType.ENGAGE_COMBAT_20, 1);
            break;
          }
        // Marks the attacking fleet as having moved, and clients show the pre-combat message. When
        // the fleet is gone or not in orbit, the server releases the AI lock the request carried,
        // since RunAI stays paused while any lock is held.
        case ActionType.AttackFleetRequest:
          {
            var request = action as ActionFleetAttackRequest;
            Fleet fleet = GetObject(request.fleetID) as Fleet;
            if (fleet == null || fleet.orbiting == null)
            {
              if (IsServer)
                PopAILock(request.AILockID);
              else
                Client.LogWarning("AttackFleetRequest - Trying to attack with a null fleet or orbiting null");
              return;
            }

            fleet.AssignStatus(FleetStatus.AlreadyMoved);

            if (!IsServer)
              DispatchOnCombatMessageFromAttackRequest(request);
            break;
          }
        case ActionType.AttackFleetResult:
          {
            // The server turns the chosen result into a full ActionFleetAttack and runs and
            // broadcasts it.
            var result = action as ActionFleetAttackResult;
            if (IsServer)
              Server.Get().RunAndBroadcast(new ActionFleetAttack(GetObject(result.fleetID) as Fleet, GetObject(result.targetFleet) as Fleet, result.tacticalProfile, result.tacticalCombat, false, result.tacticalSimulate, false, result.tacticalRetreat));
            break;
          }
        case ActionType.ReleaseAILock:
          {
            var release = action as ActionReleaseAILock;
            if (IsServer)
              PopAILock(release.lockID);
            break;
          }
        case ActionType.ActionFinishGuidedTutorial:
          runningGuidedTutorial = false;
          break;
        // Builds a test blueprint on the requested hull from the civilization's default
        // blueprints, adds one weapon slot per module with a facing other than -1 together with
        // its modifier, and spawns quantity ships at the civilization's home planet. The message
        // carries the fleet ID of the last ship added, or -1 when quantity is 0; an unknown
        // civilization name picks a random civilization.
        case ActionType.TacticalDebug:
          {
            var debugAction = action as ActionTacticalDebug;
            var weaponSlots = new List<WeaponSlot>();

            for (int i = debugAction.modules.Count - 1; i >= 0; i--)
            {
              TacticalModuleOptions options = debugAction.modules[i];
              ShipModule module = SerializedData<ShipModule>.Get(options.shipModuleKey);
              if (options.facing == -1)
                continue;

              var slot = new WeaponSlot();
              slot.module = module;
              slot.facing = (TacticalShip.Side)options.facing;
              slot.count = options.count;

              if (options.modifiers == TacticalModuleOptions.Modifiers.PointDefense)
                slot.enabledMods.Add(SerializedData<ShipModuleModType>.Get("modifier_point_defense"));
              else if (options.modifiers == TacticalModuleOptions.Modifiers.HeavyMount)
                slot.enabledMods.Add(SerializedData<ShipModuleModType>.Get("modifier_heavy_mount"));
              else if (options.modifiers == TacticalModuleOptions.Modifiers.Enveloping)
                slot.enabledMods.Add(SerializedData<ShipModuleModType>.Get("modifier_enveloping"));

              slot.CalculateFactors();
              weaponSlots.Add(slot);
            }

            Civilization debugCiv = civilizations.Find(c => c.Name == debugAction.civName);
            if (debugCiv == null)
              debugCiv = civilizations[randomizer.Next(0, civilizations.Count - 1)];

            var blueprint = new ShipBlueprint(debugCiv.shipBuilder.defaultBlueprints.Find(s => s.hull.key == debugAction.blueprintHullKey).template, this, debugCiv);
            blueprint.name = debugAction.blueprintName;
            blueprint.weapons.AddRange(weaponSlots);

            int fleetID = -1;
            for (int i = 0; i < debugAction.quantity; i++)
              fleetID = FleetHelper.AddShipToOrbitingFleet(debugCiv, debugCiv.homePlanet, blueprint, null).GetFleet().ID;

            DispatchMessage(new MessageTacticalDebug(debugAction.attacker, fleetID));
            break;
          }
        case ActionType.TacticalQuickBattle:
          {
            var quickBattle = action as ActionTacticalQuickBattle;
            var scenario = new TacticalScenarioDebug(this);
            scenario.StartScenario(quickBattle);
            break;
          }
      }
    }

    /// <summary>
    /// Marks the player done and clears any council election. The server forces the player's fleet
    /// moves unless on auto play, checks whether the turn can advance and clears the player's
    /// recent discoveries; clients clear discoveries and refresh the player list. With the timer
    /// check, the clock starts when exactly one of at least two playing humans is left: 3 playing
    /// with 2 done leaves 1.
    /// </summary>
    private void SetPlayerTurnComplete(int playerID, bool bCheckTimer)
    {
      if (!players.ContainsKey(playerID))
      {
        Client.LogWarning("Player with ID " + playerID + " not found.");
        return;
      }

      Player player = players[playerID];
      galacticCouncil.ClearElection();
      player.turnComplete = true;

      if (IsServer)
      {
        if (!player.automaticPlay)
          Server.Get().RunAndBroadcast(new ForceFleetMovement(player.civilizationID));

        ServerCheckForNextTurn();

        Civilization civ = GetCivilizationByID(player.civilizationID);
        civ.research.ClearRecentDiscoveries();

        if (bCheckTimer && CountUnreadyPlayers() == 1 && GetPlayersPlayingCount() >= 2 && MultiplayerTurnTime > 0)
          Server.Get().RunAndBroadcast(new ActionTurnTimer(ActionTurnTimer.State.TimerStarted));
      }
      else
      {
        Civilization civ = GetCivilizationByID(player.civilizationID);
        civ.research.ClearRecentDiscoveries();
        DispatchMessage(new MessageRefreshPlayerList());
      }
    }

    public bool ReportLog(string message)
    {
      Reporter.Log(message);
      return true;
    }

    public bool ReportWarning(string message = "")
    {
      Reporter.LogWarning(message);
      return true;
    }

    public bool ReportError(string message)
    {
      Reporter.LogError(message);
      return true;
    }

    /// <summary>
    /// Applies a finished tactical battle: resolves the ships and fleets by ID, sends the combat
    /// message, records achievements and war history between majors, sets hull integrity, destroys
    /// and retreats ships, tears down the battlefield and tells both civilizations who won. Hull
    /// values are applied to every resolved ship before any destruction.
    /// </summary>
    private void RunTacticalBattleResolution(ActionTacticalBattleResolution action)
    {
      Client.Log(name + " - RunTacticalBattleResolution");

      NavigationNode battleNode = GetObject<NavigationNode>(action.battleNodeID);

      List<Ship> destroyedAttackers = action.attackerResolutions.Where(r => r.destroyed).Select(r => GetObject<Ship>(r.shipID)).ToList();
      List<Ship> destroyedDefenders = action.defenderResolutions.Where(r => r.destroyed).Select(r => GetObject<Ship>(r.shipID)).ToList();
      // A ship shot down as it jumped out is in both; it is destroyed, not moved.
      List<Ship> retreatedAttackers = action.attackerResolutions.Where(r => r.retreated && !r.destroyed).Select(r => GetObject<Ship>(r.shipID)).ToList();
      List<Ship> retreatedDefenders = action.defenderResolutions.Where(r => r.retreated && !r.destroyed).Select(r => GetObject<Ship>(r.shipID)).ToList();

      // Statistics entry 0 belongs to the attacker and entry 1 to the defender.
      var attackerStats = action.tacticalProcessedResult.stats[0];
      var defenderStats = action.tacticalProcessedResult.stats[1];
      Civilization attackerCiv = GetObject<Civilization>(attackerStats.ownerID);
      Civilization defenderCiv = GetObject<Civilization>(defenderStats.ownerID);

      var attackerFleets = new List<Fleet>();
      var defenderFleets = new List<Fleet>();
      for (int i = 0; i < action.attackerFleetsInvolved.Count; i++)
        attackerFleets.Add(GetObject<Fleet>(action.attackerFleetsInvolved[i]));
      for (int i = 0; i < action.defenderFleetsInvolved.Count; i++)
        defenderFleets.Add(GetObject<Fleet>(action.defenderFleetsInvolved[i]));

      Fleet attackerFleet = null;
      Fleet defenderFleet = null;
      // First throws on an empty attacker list; the exception is logged and attackerFleet stays
      // null.
      try
      {
        attackerFleet = attackerFleets.First();
        defenderFleet = defenderFleets.FirstOrDefault();
      }
      catch (Exception e)
      {
        Client.LogException(e);
      }

      MessageOnCombat combatMessage = GenerateCombatMessage(attackerFleet, defenderFleet, false, -1, null);
      combatMessage.tacticalResolution = new MessageTacticalBattleEnded(action.isSimulating, action.winnerCivID, destroyedAttackers, destroyedDefenders, action.tacticalProcessedResult);
      combatMessage.isTacticalSimulated = action.isSimulating;
      DispatchMessage(combatMessage);

      foreach (var fleet in attackerFleets)
        fleet.ChangeStatus(FleetStatus.AlreadyMoved | FleetStatus.AlreadyAttackedFleet, FleetStatus.Sleep | FleetStatus.Skipping);

      FleetCombatHelper.ReportAttack(attackerFleet, defenderFleet, battleNode.GetSettlement());

      bool attackerWon = action.attackerWon;

      var attackerShips = new List<Ship>();
      attackerShips.AddRange(attackerFleets.SelectMany(m => m.Ships));
      var defenderShips = new List<Ship>();
      defenderShips.AddRange(defenderFleets.SelectMany(m => m.Ships));

      // Win achievements count only for battles that were not simulated and were fought between
      // different civilizations.
      if (!action.isSimulating && attackerCiv != defenderCiv)
      {
        if (attackerWon)
          attackerCiv.OnAchievementEvent(AchievementEventType.WIN_TBATTLE, 1);
        else
          defenderCiv.OnAchievementEvent(AchievementEventType.WIN_TBATTLE, 1);
      }

      // War history is kept only between two different major civilizations. Ships are tallied by
      // blueprint name, so three ships of one blueprint give that name a count of 3 in each table.
      if (attackerCiv != defenderCiv && attackerCiv.IsMajorCivilization() && defenderCiv.IsMajorCivilization())
      {
        var battleInfo = new BattleInfo(turn, battleNode, attackerCiv, defenderCiv);

        foreach (var ship in attackerShips)
        {
          string shipName = ship.blueprint.GetName();
          if (battleInfo.attackerShips.ContainsKey(shipName))
            battleInfo.attackerShips[shipName] = battleInfo.attackerShips[shipName] + 1;
          else
            battleInfo.attackerShips[shipName] = 1;
        }

        foreach (var ship in defenderShips)
        {
          string shipName = ship.blueprint.GetName();
          if (battleInfo.defenderShips.ContainsKey(shipName))
            battleInfo.defenderShips[shipName] = battleInfo.defenderShips[shipName] + 1;
          else
            battleInfo.defenderShips[shipName] = 1;
        }

        foreach (var ship in destroyedAttackers)
        {
          string shipName = ship.blueprint.GetName();
          if (battleInfo.destroyedAttackerShips.ContainsKey(shipName))
            battleInfo.destroyedAttackerShips[shipName] = battleInfo.destroyedAttackerShips[shipName] + 1;
          else
            battleInfo.destroyedAttackerShips[shipName] = 1;
        }

        foreach (var ship in destroyedDefenders)
        {
          string shipName = ship.blueprint.GetName();
          if (battleInfo.destroyedDefenderShips.ContainsKey(shipName))
            battleInfo.destroyedDefenderShips[shipName] = battleInfo.destroyedDefenderShips[shipName] + 1;
          else
            battleInfo.destroyedDefenderShips[shipName] = 1;
        }

        battleInfo.attackerShipsFirepower = FleetCombatHelper.GetShipMilitaryFirepower(attackerShips, false, false);
        battleInfo.defenderShipsFirepower = FleetCombatHelper.GetShipMilitaryFirepower(defenderShips, false, false);
        battleInfo.destroyedAttackerShipsFirepower = FleetCombatHelper.GetShipMilitaryFirepower(destroyedAttackers, false, false);
        battleInfo.destroyedDefenderShipsFirepower = FleetCombatHelper.GetShipMilitaryFirepower(destroyedDefenders, false, false);

        Relationship relationship = attackerCiv.GetRelationshipWith(defenderCiv);
        if (relationship != null)
          relationship.RegistryWarEventInfo(battleInfo);
      }

      Settlement settlement = battleNode.GetSettlement();
      if (settlement != null && settlement.Owner == defenderCiv && attackerCiv != settlement.Owner && defenderCiv.IsSettlementOwner(settlement) && defenderCiv != attackerCiv)
        defenderCiv.OnSettlementAttacked(attackerCiv);

      var resolutions = new List<Battlefield.BattleResolutionInfo>(action.attackerResolutions);
      resolutions.AddRange(action.defenderResolutions);
      resolutions.ForEach(r =>
      {
        Ship resolvedShip = GetObject<Ship>(r.shipID);
        if (resolvedShip != null)
          resolvedShip.hullIntegrity = r.hullIntegrity;
        else
          Client.LogError("Tactical Battle Resolution got null ship, ID: " + r.shipID);
      });

      // Ships are credited to the other side: destroyed attackers to the defender fleets,
      // destroyed defenders to the attacker fleets.
      for (int i = 0; i < destroyedAttackers.Count; i++)
        DestroyShip(destroyedAttackers[i].ID, battleNode, defenderFleets);

      for (int i = 0; i < destroyedDefenders.Count; i++)
        DestroyShip(destroyedDefenders[i].ID, battleNode, attackerFleets);

      var allFleets = new List<Fleet>(attackerFleets);
      allFleets.AddRange(defenderFleets);
      // Fleets deleted by the destruction above get no update message.
      for (int i = 0; i < allFleets.Count; i++)
      {
        if (allFleets[i].IsDeleted())
          continue;

        DispatchMessage(new MessageOnFleetAltered(allFleets[i], null));
      }

      if (retreatedAttackers.Count > 0)
        RetreatShips(retreatedAttackers, battleNode, defenderCiv);

      if (retreatedDefenders.Count > 0)
        RetreatShips(retreatedDefenders, battleNode, attackerCiv);

      if (battlefield != null)
      {
        battlefield.Destroy();
        battlefield = null;
      }

      if (attackerWon)
      {
        attackerCiv.OnTacticalBattleWon(defenderCiv, battleNode);
        defenderCiv.OnTacticalBattleLose(attackerCiv, battleNode);
      }
      else
      {
        attackerCiv.OnTacticalBattleLose(defenderCiv, battleNode);
        defenderCiv.OnTacticalBattleWon(attackerCiv, battleNode);
      }
    }

    /// <summary>
    /// The destroyer is the owner of the first opposing fleet, or the settlement owner when there
    /// is none. Structure hulls are orbital defenses and are demolished from the settlement instead
    /// of removed from a fleet.
    /// </summary>
    private void DestroyShip(int id, NavigationNode battleNode, List<Fleet> attackerFleet)
    {
      Ship ship = GetObject<Ship>(id);
      Civilization destroyer = attackerFleet.Count > 0 ? attackerFleet[0].owner : battleNode.GetSettlement().Owner;

      if (ship.blueprint.hull.isStructure)
        FleetCombatHelper.DemolishOrbitalDefenses(ship, battleNode.GetSettlement(), Settlement.LostReason.LostInCombat, attackerFleet);
      else
        ship.GetFleet().DestroyShip(ship, destroyer, Fleet.DestroyReason.LostInCombat, true, null);
    }

    /// <summary>
    /// Groups the ship IDs by fleet, so each fleet moves all of its retreating ships to its own
    /// retreat node in one call.
    /// </summary>
    public void RetreatShips(List<Ship> retreatedShips, NavigationNode battleNode, Civilization attackerCiv)
    {
      var shipsByFleet = new Dictionary<Fleet, List<int>>();

      for (int i = retreatedShips.Count - 1; i >= 0; i--)
      {
        Ship ship = retreatedShips[i];
        Fleet fleet = ship.GetFleet();
        if (!shipsByFleet.ContainsKey(fleet))
          shipsByFleet.Add(fleet, new List<int>());

        shipsByFleet[fleet].Add(ship.ID);
      }

      foreach (var fleet in shipsByFleet.Keys)
        fleet.DoMoveShips(fleet.GetRetreatNavNode(battleNode), shipsByFleet[fleet], null, false);
    }

    /// <summary>
    /// Counts a player only when human, playing and alive, and when its civilization is alive or
    /// not found; the first such player ends the scan.
    /// </summary>
    private bool HasAlivePlayers()
    {
      foreach (var player in players.Values)
      {
        Civilization civ = GetCivilizationByID(player.civilizationID);
        if (civ != null && !civ.IsAlive)
          continue;

        if (player.type != PlayerType.Player || !player.IsPlaying() || !player.alive)
          continue;

        return true;
      }
      return false;
    }

    /// <summary>
    /// Uses the same filter as HasAlivePlayers and returns playing minus ready: two playing humans
    /// with one done give 1, while AI players and players of dead civilizations are ignored.
    /// </summary>
    private int CountUnreadyPlayers()
    {
      int playing = 0;
      int ready = 0;

      foreach (var player in players.Values)
      {
        Civilization civ = GetCivilizationByID(player.civilizationID);
        if (civ != null && !civ.IsAlive)
          continue;

        if (player.type != PlayerType.Player || !player.IsPlaying() || !player.alive)
          continue;

        playing++;
        if (player.turnComplete)
          ready++;
      }

      return playing - ready;
    }

    /// <summary>
    /// The limit is in seconds and the timer in milliseconds: a 90-second limit ends the turn at
    /// 90000 ms. Nothing fires during host migration.
    /// </summary>
    public void ServerCheckMultiplayerTimer()
    {
      if (!IsServer)
        return;

      if (MultiplayerTurnTime > 0 && !Server.Get().IsMigrating() && multiplayerTimer != null && multiplayerTimer.ElapsedMilliseconds >= MultiplayerTurnTime * 1000)
      {
        ResetTurnTimer();
        Server.Get().RunAndBroadcast(new ActionTurnTimer(ActionTurnTimer.State.TimerEnded));
      }
    }

    /// <summary>
    /// When no eligible human is left unready, it announces the end of the player stage, stops the
    /// clock, and moves on to the AI stage, or straight to the end of the turn when there are no
    /// AIs. Without any living human player it does nothing.
    /// </summary>
    public void ServerCheckForNextTurn()
    {
      if (!IsServer)
        return;

      if (!HasAlivePlayers())
        return;

      int unreadyPlayers = CountUnreadyPlayers();
      if (unreadyPlayers == 0)
      {
        Server.Get().Broadcast(new ActionNewTurn(ServerStatus.PlayerStageCompleted));
        ResetTurnTimer();

        if (AIPlayers.Count > 0)
          StartAIStage();
        else
          ServerFinishTurn();
      }
    }

    private void DispatchOnCombatMessageFromAttackRequest(ActionFleetAttackRequest far)
    {
      Fleet attackerFleet = GetObject<Fleet>(far.fleetID);
      Fleet defenderFleet = GetObject<Fleet>(far.targetFleet);
      MessageOnCombat combatMessage = GenerateCombatMessage(attackerFleet, defenderFleet, true, far.AILockID, far.tacticalProfile);
      DispatchMessage(combatMessage);
    }

    /// <summary>
    /// Describes a prospective or finished combat: the defender is the defender fleet's owner or
    /// else the owner of the settlement the attacker orbits. Orbital defenses at the node join the
    /// defender, and join the attacker unless it orbits its own colony. Ships are sorted strongest
    /// first by firepower plus production cost / 1000, computed once per blueprint: firepower 12
    /// and cost 500 give 12.5.
    /// </summary>
    public MessageOnCombat GenerateCombatMessage(Fleet attackerFleet, Fleet defenderFleet, bool isPreCombat = false, int aiLockID = -1, TacticalProfile tacticalProfile = null)
    {
      var message = new MessageOnCombat();
      Settlement settlement = attackerFleet.GetOrbitingSettlement();
      bool isOwnColony = false;

      message.combatType = MessageCombatType.AttackFleet;
      message.attacker.fleetID = attackerFleet.ID;
      message.attacker.civilizationID = attackerFleet.owner.ID;

      Civilization defenderCiv = null;
      if (defenderFleet != null)
      {
        defenderCiv = defenderFleet.owner;
        message.defender.fleetID = defenderFleet.ID;
        message.defender.civilizationID = defenderCiv.ID;
        message.targetNavNode = defenderFleet.orbiting.ID;
        message.visibility = defenderFleet.orbiting.Visibility;
      }
      else if (settlement != null)
      {
        defenderCiv = settlement.Owner;
        if (settlement is Colony)
          isOwnColony = settlement.Owner == attackerFleet.owner;

        message.defender.civilizationID = defenderCiv.ID;
        message.targetNavNode = settlement.Placement.ID;
        message.visibility = settlement.Placement.Visibility;
      }

      message.aiLockID = aiLockID;
      message.isPreCombat = isPreCombat;
      message.tacticalProfile = tacticalProfile;

      List<Fleet> attackingFleets = attackerFleet.GetAttackingFleets();
      List<Fleet> defendingFleets = defenderFleet != null ? defenderFleet.GetFleetGroup() : null;
      if (defendingFleets == null && settlement != null)
        defendingFleets = FleetCombatHelper.GetNavNodeFleets(settlement.GetCurrentNavigationNode(), defenderCiv);

      List<Ship> attackerShips = Fleet.GetShips(attackingFleets, null);
      List<Ship> defenderShips = Fleet.GetShips(defendingFleets, null);
      List<Ship> attackerMilitaryShips = FleetCombatHelper.GetMilitaryShips(attackingFleets, null);
      List<Ship> defenderMilitaryShips = FleetCombatHelper.GetMilitaryShips(defendingFleets, null);

      if (!isOwnColony)
      {
        attackerShips = FleetCombatHelper.AddOrbitalDefensesToShips(attackerFleet.orbiting, ref attackerShips, attackerFleet.owner);
        attackerMilitaryShips = FleetCombatHelper.AddOrbitalDefensesToShips(attackerFleet.orbiting, ref attackerMilitaryShips, attackerFleet.owner);
      }
      defenderShips = FleetCombatHelper.AddOrbitalDefensesToShips(attackerFleet.orbiting, ref defenderShips, defenderCiv);
      defenderMilitaryShips = FleetCombatHelper.AddOrbitalDefensesToShips(attackerFleet.orbiting, ref defenderMilitaryShips, defenderCiv);

      var myBlueprintCosts = new Dictionary<int, float>();
      var enemyBlueprintCosts = new Dictionary<int, float>();

      for (int i = 0; i < attackerShips.Count; i++)
      {
        Ship ship = attackerShips[i];
        if (myBlueprintCosts.ContainsKey(ship.blueprint.ID))
          continue;

        myBlueprintCosts[ship.blueprint.ID] = FleetCombatHelper.GetShipMilitaryFirepower(ship, true) + ship.blueprint.GetProductionCost(this) / 1000f;
      }

      for (int i = 0; i < defenderShips.Count; i++)
      {
        Ship ship = defenderShips[i];
        if (enemyBlueprintCosts.ContainsKey(ship.blueprint.ID))
          continue;

        enemyBlueprintCosts[ship.blueprint.ID] = FleetCombatHelper.GetShipMilitaryFirepower(ship, true) + ship.blueprint.GetProductionCost(this) / 1000f;
      }

      attackerShips = attackerShips.OrderByDescending(s => myBlueprintCosts[s.blueprint.ID]).ToList();
      defenderShips = defenderShips.OrderByDescending(s => enemyBlueprintCosts[s.blueprint.ID]).ToList();

      message.CountShipTypes(attackerShips, true);
      message.CountShipTypes(defenderShips, false);
      message.victoryChances = FleetCombatHelper.GetChancesAgainst(attackerShips, defenderShips, null);
      message.ParseQueueableTargets();

      return message;
    }

    /// <summary>
    /// Switches the server to the AI stage, refreshes army values, and resets every AI to Start
    /// with no iterations.
    /// </summary>
    private void StartAIStage()
    {
      Server.Get().SetState(ServerState.AIStage, false);
      UpdateArmyValues();

      foreach (var ai in AIPlayers)
      {
        ai.state = Backend.AI.AIState.Start;
        ai.iterations = 0;
      }
    }

    /// <summary>
    /// Runs on the server once per call until a step needs waiting. Majors go first; each AI gets
    /// one iteration and the call returns while that AI is not done, unless it passed
    /// MAX_ITERATIONS, in which case it is finished and the next AI starts. A held AI lock pauses
    /// the stage; when every enabled live AI is done, the turn ends.
    /// </summary>
    public void RunAI()
    {
      if (!IsServer)
        return;

      int activePlayers = 0;
      int donePlayers = 0;

      do
      {
        foreach (var ai in AIPlayers.OrderBy(m => m.civilization is MajorCivilization ? 0 : 1))
        {
          if (!ai.bEnabled)
            continue;
          if (!ai.civilization.IsAlive)
            continue;
          if (ai.state == Backend.AI.AIState.Done)
            continue;

          // The first iteration of a turn announces the civilization's turn and forces its fleet
          // moves, pirates excepted.
          if (ai.state == Backend.AI.AIState.Start)
          {
            ai.additionalIterations = 0;
            ai.additionalIterationsPerformed = 0;
            Server.Get().Broadcast(new ActionNewTurn(ai.civilization.ID));

            if (!(ai.civilization is PirateCivilization))
              Server.Get().RunAndBroadcast(new ForceFleetMovement(ai.civilization.ID));

            ai.totalTime = 0;
          }

          ai.performedActionsCount = 0;
          ai.iterations++;

          if (AIEnabled)
          {
            ai.Play();
            ai.FinishIteration();
          }

          int performedActions = ai.performedActionsCount;

          if (ai.state == Backend.AI.AIState.Start)
            ai.state = Backend.AI.AIState.Running;

          // An iteration without actions finishes the AI unless it still has granted extra
          // iterations, each of which is counted here.
          if (performedActions == 0)
          {
            if (ai.additionalIterations == 0 || ai.additionalIterationsPerformed >= ai.additionalIterations)
              ai.Finish();
            else if (ai.additionalIterations > 0)
              ai.additionalIterationsPerformed++;
          }

          // A lock taken during the iteration pauses the stage; PopAILock resumes it once no lock
          // is left.
          if (AILocks != null && AILocks.Count > 0)
          {
            ai.iterations = 0;
            ai.additionalIterations = 0;
            Server.Get().SetState(ServerState.AIStageLocked, false);
            return;
          }

          if (ai.state != Backend.AI.AIState.Done)
          {
            if (ai.iterations > Backend.AI.AIPlayerBase.MAX_ITERATIONS)
            {
              ai.Finish();
              continue;
            }
            return;
          }
        }

        activePlayers = 0;
        donePlayers = 0;
        foreach (var ai in AIPlayers)
        {
          if (!ai.bEnabled || !ai.civilization.IsAlive)
            continue;

          activePlayers++;
          if (ai.state == Backend.AI.AIState.Done)
            donePlayers++;
        }
      } while (activePlayers != donePlayers);

      ServerFinishTurn();
    }

    /// <summary>
    /// With diplomatic victory enabled in single player, a council session that is due takes over
    /// and the turn waits for it. Otherwise the server simulates the turn, computes the checksum,
    /// returns to the player stage, tells clients to simulate with that checksum, processes queued
    /// actions and then announces the new turn.
    /// </summary>
    public void ServerFinishTurn()
    {
      if (!IsServer)
        return;

      if (IsVictoryConditionEnabled(VictoryType.Diplomatic) && NetworkLayer.Get().IsSinglePlayer() && galacticCouncil.UpdateCouncil())
      {
        Server.Get().SetState(ServerState.PostTurn, false);
        galacticCouncil.ServerStartCouncil();
        return;
      }

      Server.Get().Broadcast(new ActionNewTurn(ServerStatus.AdvanceUniverseTurn));
      Server.Get().SetState(ServerState.Simulating, false);

      AdvanceSimulation();

      int universeChecksum = CheckSum.CalculateCheckSum(this);
      Server.Get().SetState(ServerState.PlayersStage, false);
      Server.Get().RunAndBroadcast(new ActionNewTurn(universeChecksum, ServerStatus.ProcessingComplete));
      Server.Get().ProcessActionQueue();
      Server.Get().RunAndBroadcast(new ActionNewTurn(universeChecksum, ServerStatus.TurnComplete));

      if (Server.Get().IsMigrating())
        Server.Get().SetState(ServerState.Migrating, true);
    }

    public Player GetPlayer(int playerID)
    {
      if (players.ContainsKey(playerID))
        return players[playerID];

      return null;
    }

    public PlayerType GetPlayerType(int playerID)
    {
      if (players.ContainsKey(playerID))
        return players[playerID].type;

      return PlayerType.None;
    }

    /// <summary>
    /// Returns the race key of the first live major whose emperor name matches, or an empty string;
    /// every name checked is written to the Unity log.
    /// </summary>
    public string GetRaceByPlayerName(string playerName)
    {
      string raceKey = string.Empty;

      foreach (var civ in civilizations)
      {
        if (civ.IsAlive && civ is MajorCivilization)
        {
          UnityEngine.Debug.Log(civ.EmperorName);
          if (civ.EmperorName == playerName)
          {
            raceKey = civ.race.key;
            break;
          }
        }
      }

      return raceKey;
    }

    /// <summary>
    /// Loaded race data is searched before custom races; an unknown key is logged and returns null.
    /// </summary>
    public RaceType GetRaceByKey(string raceKey)
    {
      RaceType race = null;

      if (SerializedData<RaceType>.Has(raceKey))
        race = SerializedData<RaceType>.Get(raceKey);
      else if (customRaces.ContainsKey(raceKey))
        race = customRaces[raceKey];
      else
        Client.LogError("The race " + raceKey + " does not exist.");

      return race;
    }

    /// <summary>
    /// On the server these hooks forward the event to the civilization's AI when it has one.
    /// </summary>
    public void OnNavigationConnectionsChanged(Civilization civ)
    {
      if (IsServer)
      {
        var ai = GetAIPlayerFor(civ);
        if (ai != null)
          ai.OnNavigationConnectionsChanged();
      }
    }

    public void OnShipConstructionFinished(Ship ship, Colony colony)
    {
      if (IsServer)
      {
        var ai = GetAIPlayerFor(colony.Owner);
        if (ai != null)
          ai.OnShipConstructionFinished(ship, colony);
      }
    }

    public void OnStructureConstructionFinished(ColonyStructureType cst, Settlement colony)
    {
      if (IsServer)
      {
        var ai = GetAIPlayerFor(colony.Owner);
        if (ai != null)
          ai.OnStructureConstructionFinished(cst, colony);
      }
    }

    /// <summary>
    /// Clients post the war notice to every major. When the local civilization is not involved, the
    /// news flag is set everywhere and clients also send a war news event.
    /// </summary>
    public void OnWarDeclared(MajorCivilization deffender, MajorCivilization attacker)
    {
      if (!IsServer)
      {
        var notification = new NotificationScripted(SerializedData<NotificationType>.Get("notification_war_declaration"), null, new string[] { deffender.Name, attacker.Name });
        foreach (var civ in MajorCivilizations)
          civ.AppendNotification(notification, -2);
      }

      int localCivID = GetLocalPlayerCivilizationID();
      if (deffender.ID != localCivID && attacker.ID != localCivID)
      {
        gnn.triggered = true;
        if (!IsServer)
        {
          var context = new GNNEvent.GNNEventContext(attacker.race, deffender.race);
          var eventData = new GNNEvent.GNNEventData("gnn_event_war_declaration", "random", context, -1, null);
          DispatchMessage(new MessageGNNEvent(localCivID, eventData));
        }
      }
    }

    /// <summary>
    /// The same notification object is appended to every major civilization.
    /// </summary>
    public void OnTruceSigned(MajorCivilization civA, MajorCivilization civB)
    {
      var notification = new NotificationScripted(SerializedData<NotificationType>.Get("notification_truce"), null, new string[] { civA.Name, civB.Name });
      foreach (var civ in MajorCivilizations)
        civ.AppendNotification(notification, -2);
    }

    /// <summary>
    /// Server only. The lock ID comes from GlobalLockID and the civilization's description is
    /// logged.
    /// </summary>
    public int PushAILock(int targetCivID)
    {
      if (!IsServer)
        throw new System.InvalidOperationException("server only function called from client");

      var aiLock = new AILock();
      aiLock.lockId = GlobalLockID++;
      aiLock.civId = targetCivID;

      if (AILocks == null)
        AILocks = new List<AILock>();

      Client.Log("Pushed AILock - lockId:" + aiLock.lockId + " targetCivId:" + GetObject(targetCivID).ToString());
      AILocks.Add(aiLock);
      return aiLock.lockId;
    }

    /// <summary>
    /// Server only. Removes the first lock with the ID and returns at once, which keeps the removal
    /// from disturbing the loop; an unknown ID is ignored. Releasing the last lock resumes a paused
    /// AI stage.
    /// </summary>
    public void PopAILock(int lockID)
    {
      if (!IsServer)
        throw new System.InvalidOperationException("server only function called from client");

      if (AILocks == null)
        return;

      foreach (var aiLock in AILocks)
      {
        if (aiLock.lockId == lockID)
        {
          Client.Log("Lifted AILock " + lockID);
          AILocks.Remove(aiLock);

          if (AILocks.Count == 0 && Server.Get().GetState() == ServerState.AIStageLocked)
            Server.Get().SetState(ServerState.AIStage, false);

          return;
        }
      }
    }


    /// <summary>
    /// Stars need a full path check. Other nodes only need overlapping region bits: masks 0101 and
    /// 0100 share a bit and pass, 0101 and 1010 do not.
    /// </summary>
    public bool AI_CanTravelTo(NavigationNode from, NavigationNode destination, Civilization civ)
    {
      if (destination is Star)
      {
        return this.CanTravelTo(from, destination, civ);
      }
      else
      {
        // must reach a star that gives the warp gate another targets, note that this causes traveling outside the current guiding star region, but to allow anomalies to be searched, this condition is relaxed
        return (from.regionCacheMask & destination.regionCacheMask) != 0;
      }
    }

    /// <summary>
    /// Prepares the shared node graph for this traveler and these options, then searches for a
    /// path. An explored black hole or Antaran portal needs the search itself to succeed; any other
    /// star counts as reachable when the last node reached has that star as its root. Other
    /// destinations need the search to succeed.
    /// </summary>
    public bool CanTravelTo(NavigationNode from, NavigationNode to, Civilization civ, bool bIgnoreAdvancedWarpgates = false, bool bIgnoreBlocks = false, bool bUseKnownData = false)
    {
      GalaxyMap graph = this.nodePathFinder.graph as GalaxyMap;

      graph.Prepare(civ, from, to, bIgnoreAdvancedWarpgates, bIgnoreBlocks, bUseKnownData);

      float pathLen;
      int pathSize;
      List<ICell> path;

      bool foundPath = this.nodePathFinder.FindPath(from, to, out path, out pathLen, out pathSize, from);

      if (to is Star)
      {
        bool isBlackHole = ((Star)to).IsBlackHole();
        bool isExplored = ((Star)to).WasExploredBy(civ);
        bool isAntaran = ((Star)to).IsAntaranPortal();

        if (isBlackHole && isExplored) { return foundPath; }
        else if (isAntaran && isExplored) { return foundPath; }
        else
        {
          return ((NavigationNode)path[path.Count - 1]).Root == to;
        }
      }
      else
      {
        return foundPath;
      }
    }

    public bool IsPathfinderAvailable()
    {
      return this.nodePathFinder.graph != null;
    }

    /// <summary>
    /// An absent graph gives an empty list; otherwise the graph is prepared as in CanTravelTo and
    /// the nodes found are returned in order.
    /// </summary>
    public List<NavigationNode> PlotPath(NavigationNode from, NavigationNode to, Civilization civ, bool bIgnoreAdvancedWarpgates = false, bool bIgnoreBlocks = false, bool bUseKnownData = false)
    {
      var graph = this.nodePathFinder.graph as GalaxyMap;
      if (graph == null)
      {
        Client.LogWarning("GalaxyMap is null - returning empty path");
        return new List<NavigationNode>();
      }

      graph.Prepare(civ, from, to, bIgnoreAdvancedWarpgates, bIgnoreBlocks, bUseKnownData);

      nodePathFinder.FindPath(from, to, out var pathCells, out var pathLength, out var pathSize, from);

      return pathCells.Cast<NavigationNode>().ToList();
    }

    /// <summary>
    /// Dictionary.Add throws when the owner already has an exchange.
    /// </summary>
    public void AddInterstellarStockExchange(Civilization owner)
    {
      interstellarStockExchanges.Add(owner.ID, new InterstellarStockExchange(owner, this));
    }

    /// <summary>
    /// Raw GDP of live majors plus minor GDP of live independent civilizations.
    /// </summary>
    public float GetGEOValue()
    {
      var geoValue = 0.0f;

      foreach (MajorCivilization civ in MajorCivilizations)
      {
        if (civ.IsAlive)
          geoValue += civ.GetRawGDP();
      }

      foreach (IndependentCivilization civ in IndependentCivilizations)
      {
        if (civ.IsAlive)
          geoValue += civ.GetMinorGDP();
      }

      return geoValue;
    }

    /// <summary>
    /// A fraction, not a percentage: an exchange GDP of 50 against a total of 200 gives 0.25. A
    /// civilization without an exchange makes the lookup throw, which yields 0.
    /// </summary>
    public float GetGEOPercentage(Civilization civ)
    {
      float percent;

      try
      {
        percent = this.interstellarStockExchanges[civ.ID].GetGDP() / this.GetGEOValue();
      }
      catch (Exception)
      {
        percent = 0.0f; // Civ without ISE...
      }

      return percent;
    }

    /// <summary>
    /// Share of all fund shares held by live owners: 30 of 120 gives 0.25. A zero total or a dead
    /// civilization gives 0.
    /// </summary>
    public float GetGSMSharesPercentage(Civilization civ)
    {
      var globalSharesMarket = this.GetGSMTotalShares();

      if (globalSharesMarket == 0 || !civ.IsAlive)
        return 0;

      var ise = this.interstellarStockExchanges[civ.ID];
      var percentage = ise.gmfShares / (float)globalSharesMarket;

      return percentage;
    }

    /// <summary>
    /// SingleOrDefault throws when more than one civilization of the type exists; these lookups
    /// return null when there is none.
    /// </summary>
    public AntaranCivilization GetAntaranCivilization()
    {
      return civilizations.SingleOrDefault(m => m is AntaranCivilization) as AntaranCivilization;
    }

    public PirateCivilization GetPirateCivilization()
    {
      return civilizations.SingleOrDefault(m => m is PirateCivilization) as PirateCivilization;
    }

    public MonsterCivilization GetMonsterCivilization()
    {
      return civilizations.SingleOrDefault(m => m is MonsterCivilization) as MonsterCivilization;
    }

    public OrionCivilization GetOrionCivilization()
    {
      return civilizations.SingleOrDefault(m => m is OrionCivilization) as OrionCivilization;
    }

    /// <summary>
    /// Snapshots each major's claimed stars, rebuilds territory, and reports only the stars each
    /// one gained; stars lost are not reported. Borders are refreshed afterwards.
    /// </summary>
    public void BuildTerritoryAndDispatchChanges()
    {
      Dictionary<MajorCivilization, List<Star>> oldClaimedStars = new Dictionary<MajorCivilization, List<Star>>();

      foreach (var mc in this.MajorCivilizations)
      {
        oldClaimedStars[mc] = mc.claimedStars.ToList();
      }

      spatialData.BuildTerritory(this);

      // dispatch events for new claimed stars

      foreach (var mc in this.MajorCivilizations)
      {
        var newClaimedStars = mc.claimedStars.Except(oldClaimedStars[mc]);
        foreach (var star in newClaimedStars)
        {
          ReportClaimedStar(mc, star);
        }
      }

      DispatchMessage(new MessageRefreshBorders());
    }

    /// <summary>
    /// The exchange opens on turn ISE_ACTIVE_TURNS and stays open.
    /// </summary>
    private void CheckForInterstellarStockExchange()
    {
      if (turn < InterstellarStockExchange.ISE_ACTIVE_TURNS)
        return;
      // Called only while the exchange is closed, so the opening notice goes out once, on the
      // first simulated turn at or after ISE_ACTIVE_TURNS.
      isISEActive = true;
      foreach (MajorCivilization civ in LiveMajorCivs)
        civ.AppendNotification(new NotificationISEOpen(this), -1);
    }

    /// <summary>
    /// A purchase changes the buyer's share of the fund, so its economic victory is checked again.
    /// </summary>
    public void OnSharesBought(Civilization buyer)
    {
      interstellarStockExchanges[buyer.ID].CheckEconomicVictoryAccomplishment();
    }

    /// <summary>
    /// Gives the notification to every live major civilization.
    /// </summary>
    public void AppendNotification(Notification notification, int targetID = -1)
    {
      foreach (MajorCivilization civ in LiveMajorCivs)
        civ.AppendNotification(notification, targetID);
    }

    /// <summary>
    /// Shows the node to the local player: the camera goes there and the node is highlighted.
    /// </summary>
    public void AnimPointOfInterest(NavigationNode node)
    {
      if (IsServer)
        return;
      List<int> targets = new List<int> { node.Root.ID };
      DispatchMessage(new MessageCameraFocuser(node, targets));
      DispatchMessage(new MessageFirstContactBling(node, targets));
    }

    /// <summary>
    /// Every live major except the claimer is told about the claim.
    /// </summary>
    public void ReportClaimedStar(MajorCivilization claimer, Star star)
    {
      foreach (MajorCivilization mc in this.LiveMajorCivs)
      {
        if (claimer.ID == mc.ID)
          continue;

        mc.OnForeignClaimedSystem(claimer, star);
      }
    }

    /// <summary>
    /// For each technology, or each of its branches when it has any, every unlocked application is
    /// mapped to the total cost of the technology and all its prerequisites. The key is the
    /// application's first unlock target, or the application's own key when it has no target;
    /// Dictionary.Add throws if two unlocks map to the same key.
    /// </summary>
    private void FillResearchCostDictionary()
    {
      var technologies = SerializedData<Technology>.ToArray();
      var techApps = SerializedData<TechApplication>.ToArray().ToList();

      foreach (var tech in technologies)
      {
        if (tech.branches.Count > 0)
        {
          foreach (var branch in tech.branches)
          {
            AddUnlocksToDictionary(techApps, branch.unlocks, tech);
          }
        }
        else
        {
          AddUnlocksToDictionary(techApps, tech.unlocks, tech);
        }
      }
    }

    private void AddUnlocksToDictionary(List<TechApplication> techapps, List<TechApplication> unlocks, Technology tech)
    {
      foreach (var unlock in unlocks)
      {
        var a = techapps.Find(p => p.key == unlock.key).unlocks;
        string target = a != null && a.Length > 0 ? a[0] : null;

        if (target != null)
        {
          researchCosts.Add(target, GetTechTotalCost(tech));
        }
        else
        {
          researchCosts.Add(unlock.key, GetTechTotalCost(tech));
        }
      }
    }

    /// <summary>
    /// Searches technologies in data order and returns the tier of the first one that unlocks the
    /// application, checking each branch in turn; -1 when none does.
    /// </summary>
    public int GetTechLevel(string techApp)
    {
      var technologies = SerializedData<Technology>.ToArray();
      var techApps = SerializedData<TechApplication>.ToArray().ToList();

      int level = -1;

      foreach (var tech in technologies)
      {
        if (tech.branches.Count > 0)
        {
          foreach (var branch in tech.branches)
          {
            level = IsUnlockedBy(techApps, branch.unlocks, tech, techApp);
            if (level != -1)
              break;
          }
        }
        else
        {
          level = IsUnlockedBy(techApps, tech.unlocks, tech, techApp);
        }

        if (level != -1)
          break;
      }

      return level;
    }

    /// <summary>
    /// The tech's tier (1 for a tech that requires none, else one more than its highest
    /// requirement) when it unlocks the application, directly or as the target of one of its
    /// unlocks; -1 otherwise.
    /// </summary>
    private int IsUnlockedBy(List<TechApplication> techApps, List<TechApplication> unlocks, Technology tech, string techApp)
    {
      bool unlocked = unlocks.Any(u => u.key == techApp || techApps.Find(p => p.key == u.key).unlocks.Contains(techApp));
      return unlocked ? GetTechTier(tech) : -1;
    }

    /// <summary>
    /// Recurses through the prerequisites: a technology requiring A (tier 1) and B (tier 2) has
    /// tier 1 + 2 = 3.
    /// </summary>
    private static int GetTechTier(Technology tech)
    {
      return 1 + (tech.requires.Count == 0 ? 0 : tech.requires.Max(r => GetTechTier(r)));
    }

    /// <summary>
    /// Sums the cost of the technology and every prerequisite, each counted once.
    /// </summary>
    private uint GetTechTotalCost(Technology tech)
    {
      uint total = 0;

      foreach (Technology technology in this.GetRequiredTechs(tech))
      {
        total += technology.GetCost(this);
      }

      return total;
    }

    /// <summary>
    /// Walks the prerequisites level by level from the technology itself, adding each technology
    /// the first time its key appears, and returns them sorted by x and then by y. If C requires B
    /// and B requires A, the list holds A, B and C.
    /// </summary>
    public List<Technology> GetRequiredTechs(Technology tech)
    {
      if (tech == null)
        throw new System.InvalidOperationException("NULL argument");

      List<Technology> techs = new List<Technology>();
      List<Technology> requiredTechs = tech.requires;
      techs.Add(tech);
      List<Technology> systemTechs;

      while (requiredTechs.Count > 0)
      {
        systemTechs = new List<Technology>();

        foreach (var rtech in requiredTechs)
        {
          var rtechref = rtech;

          if (techs.Where(a => a.key == rtechref.key).Count() == 0)
          {
            techs.Add(rtech);
            systemTechs.AddRange(rtech.requires);
          }
        }

        requiredTechs = systemTechs;
      }

      return techs.Distinct().OrderBy(m => m.x).ThenBy(m => m.y).ToList();
    }

    /// <summary>
    /// Built on first use and shared by every Universe instance; it names the checked fields and
    /// the anomaly count method.
    /// </summary>
    private static CheckSum checksum;
    public CheckSum GetChecksumObject()
    {
      if (checksum == null)
      {
        checksum = new CheckSum();
        checksum.AddField(this, "objectIDIndex");
        checksum.AddField(this, "turn");
        checksum.AddField(this, "initialSeed");
        checksum.AddField(this, "anomaliesCount");
        checksum.AddField(this, "lastAnomalySpawn");
        checksum.AddField(this, "nextInterval");
        checksum.AddMethod(this, "CS_anomalies");
      }
      return checksum;
    }

    public int CS_anomalies()
    {
      return anomalies.Count;
    }

    /// <summary>
    /// Sub-checksums go in a fixed order: civilizations, then stars, then anomalies.
    /// </summary>
    public List<IChecksum> GetSubChecksums()
    {
      var subChecksums = new List<IChecksum>();

      foreach (var civ in civilizations)
      {
        subChecksums.Add(civ);
      }
      foreach (var star in stars)
      {
        subChecksums.Add(star);
      }
      foreach (var anomaly in anomalies)
      {
        subChecksums.Add(anomaly);
      }

      return subChecksums;
    }

    public string GetChecksumName()
    {
      return StringEnrichment.Format("{0}:{1}", Localization.Get().GetText("GLOBAL_UNIVERSE"), name);
    }

    /// <summary>
    /// Each configured civilization is created for the first player with the same race key.
    /// </summary>
    public void AddCivilizations(List<ConfigGame.ConfigCivilization> matchCivilizations, GameStartPoint startPoint)
    {
      foreach (ConfigGame.ConfigCivilization civ in matchCivilizations)
      {
        Player player = new List<Player>(this.players.Values).Find(p => { return p.raceKey == civ.raceKey; });
        AddCivilization(player, startPoint);
      }
    }

    public void ExecuteRemainingFleetDetectedResponce()
    {
      foreach (var civ in MajorCivilizations)
      {
        civ.ExecuteRemainingFleetDetectedResponce();
      }
    }

    public bool HasAILocks()
    {
      return AILocks != null && AILocks.Count > 0;
    }

    /// <summary>
    /// These totals count only exchanges whose owner is alive; the other three sums read the shares
    /// of one, two and three turns back.
    /// </summary>
    public float GetGSMTotalShares()
    {
      var sharesList = interstellarStockExchanges
          .Where(i => i.Value.owner.IsAlive)
          .Select(i => i.Value)
          .ToList();

      return sharesList.Sum(i => i.gmfShares);
    }

    public float GetGSMSharesLastTurn()
    {
      var sharesList = interstellarStockExchanges
          .Where(i => i.Value.owner.IsAlive)
          .Select(i => i.Value)
          .ToList();


      return sharesList.Sum(i => i.gmfSharesLastTurn);
    }

    public float GetGSMSharesBeforeLastTurn()
    {
      var sharesList = interstellarStockExchanges
          .Where(i => i.Value.owner.IsAlive)
          .Select(i => i.Value)
          .ToList();

      return sharesList.Sum(i => i.gmfSharesBeforeLastTurn);
    }

    public float GetGSMSharesBeforeBeforeLastTurn()
    {
      var sharesList = interstellarStockExchanges
          .Where(i => i.Value.owner.IsAlive)
          .Select(i => i.Value)
          .ToList();

      return sharesList.Sum(i => i.gmfSharesBeforeBeforeLastTurn);
    }

    /// <summary>
    /// Returns the full gmf variable
    /// </summary>
    /// <returns></returns>
    public float GetGMFVariable(Civilization civ)
    {
      var gsmTurnShares = InterstellarStockExchange.GMF_VARIABLE_TURN_MULTIPLIER * this.GetGSMSharesLastTurn();
      var gsmPrevTurnShares = InterstellarStockExchange.GMF_VARIABLE_PREV_TURN_MULTIPLIER * this.GetGSMSharesBeforeLastTurn();
      var gsmPrevPrevTurnShares = InterstellarStockExchange.GMF_VARIABLE_PREV_PREV_TURN_MULTIPLIER * this.GetGSMSharesBeforeBeforeLastTurn();
      var valueInPercentiles = (float)Math.Ceiling(InterstellarStockExchange.GMF_VARIABLE_BASE_MULTIPLIER * (gsmTurnShares + gsmPrevTurnShares + gsmPrevPrevTurnShares));

      var baseValue = InterstellarStockExchange.GMF_VARIABLE_FACTOR;
      baseValue += (float)civ.GetRacialPerkValue("perk_gmf_shares_discount");

      return (baseValue + (valueInPercentiles / 100));
    }

    public long GetFirstTimePlayed()
    {
      return firstTimePlayed;
    }


    /// <summary>
    /// The three stages CheckScientificCondition looks for, in the same order.
    /// </summary>
    public static List<ColonyStructureType> GetRequiredScientificVictoryStructures()
    {
      return new List<ColonyStructureType>
      {
        SerializedData<ColonyStructureType>.Get("structure_scientific_victory_1"),
        SerializedData<ColonyStructureType>.Get("structure_scientific_victory_2"),
        SerializedData<ColonyStructureType>.Get("structure_scientific_victory_3")
      };
    }

    /// <summary>
    /// Phases carried by NewTurn actions; RunUniverseAction on clients reacts to each.
    /// </summary>
    public enum ServerStatus
    {
      Processing = 0,
      ProcessingComplete = 1,
      TurnComplete = 2,
      AdvanceUniverseTurn = 3,
      PlayerStageCompleted = 4,
    }

    /// <summary>
    /// None has no case in IsVictoryConditionActive, which logs an error for it and returns false.
    /// </summary>
    public enum VictoryType
    {
      Excellence = 0,
      Military = 1,
      Scientific = 2,
      Diplomatic = 3,
      Economic = 4,
      Antarans = 5,
      None = 6,
    }
  }
}
