/*
 * Models a full empire on top of Civilization. It picks a personality, keeps a score, tracks
 * Antaran relic and portal progress, reacts to detections and first contacts, scraps ships or
 * structures to leave a credit deficit, runs espionage (agent training, missions, captured agents,
 * lasting effects) and drives auto-exploration. The turn hooks set the order of work: OnPreTurn
 * stores the starting credits and auto-explores for human players; OnTurn advances diplomacy,
 * agents, spy training and Antaran progress, then the base turn, then espionage; OnPostTurn scraps
 * until credits are non-negative, refreshes notifications and caches the score. Detection
 * responses and points of interest are queued in paired lists and flushed later in the same
 * update. Tuning values are static fields shared by every instance and overwritten by
 * DeSerializeGlobalMapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.AI;
using Backend.Espionage;
using AI;
using Backend.Achievements;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Backend.RandomEvents;
using Backend.Research;
using Backend.Settlements;
using QiHe.Yaml.Grammar;
using QiHe.Yaml;
using UnityEngine;


namespace Backend.Civilizations
{
	/// <summary>
	/// Major empire; as IActionHandler it also applies player actions through RunAction, after the
	/// base class has handled them.
	/// </summary>
	[GameData]
	public class MajorCivilization : Civilization, IActionHandler
	{
		#region Score
		/// <summary>
		/// Snapshot of empire statistics filled by CalculateScore, together with the rules that
		/// turn it into per-category and total scores. Being a struct, each copy is independent, so
		/// GetScore hands out a value that later turns do not change.
		/// </summary>
		[GameData]
		public struct Score {
			/// <summary>
			/// Whole billions of credits; CalculateScore truncates billionCredits to int.
			/// </summary>
			public int credits;
			/// <summary>
			/// Number of completed technologies, not counting tech-tree roots.
			/// </summary>
			public int research;
			public int population;
			/// <summary>
			/// Number of major civilizations whose destroyedBy equals this civilization's ID.
			/// </summary>
			public int exterminatedRaces;
			public int groundArmy;
			public int buildings;
			/// <summary>
			/// Known planets whose discoveredBy is this civilization.
			/// </summary>
			public int discoveredPlanets;
			/// <summary>
			/// 1 when the Orion reward technology is completed, otherwise 0.
			/// </summary>
			public int guardianDefeated;
			/// <summary>
			/// Non-deleted colonies in the whole universe, not only this empire's.
			/// </summary>
			public int totalColonies;
			/// <summary>
			/// This empire's own colony count; each colony adds COLONY_MILITARY_SCORE to the
			/// military part.
			/// </summary>
			public int colonies;
			/// <summary>
			/// Summed production cost of every ship blueprint in every fleet, rounded down.
			/// </summary>
			public int fleet;
			public float marketShare;
			/// <summary>
			/// CalculateScore sets this to 1; it multiplies the final total, so 0 would zero the
			/// total.
			/// </summary>
			public int perkMultiplier;
			public float gdpShare;
			/// <summary>
			/// Accumulated research points, less the cost of the Orion reward and Antaran portal
			/// technologies when those are completed.
			/// </summary>
			public float researchPoints;
			/// <summary>
			/// Production cost of the finished first scientific victory building, or 0 while it is
			/// unbuilt.
			/// </summary>
			public float techBuilding1;
			public float techBuilding2;
			public float techBuilding3;
			public float gdp;
			public int gmfShares;
			public float firepower;
			public int minorCivVotes;
			/// <summary>
			/// Sum of the best relic research progresses, at most RELICS_TO_BE_RESEARCHED planets,
			/// each capped at 1.
			/// </summary>
			public float antaranRelicProgress;
			/// <summary>
			/// Accumulated production on the portal while it is being built, or 1 once a colony has
			/// it.
			/// </summary>
			public float antaranPortalProgress;
			// added for score calc modifier:
			public float productionSpeed;
			public float populationGrowthSpeed;
			public float researchSpeed;
			public int gameTurn;
			public Difficulty gameDifficulty;
			public int planetCount;

			/// <summary>
			/// Scales a raw score through the TimelineManager using difficulty and galaxy planet
			/// count.
			/// </summary>
			public int GetModifiedScore (int score) {
				return TimelineManager.Get ().GetModifiedScore (gameDifficulty, planetCount, score);
			}
			/// <summary>
			/// Passes a planet count of 1, so galaxy size has no effect; the per-category scores
			/// use this.
			/// </summary>
			public int GetModifiedScoreIgnorePlanets (int score) {
				return TimelineManager.Get ().GetModifiedScore (gameDifficulty, 1, score);
			}
			/// <summary>
			/// Turn-based bonus or penalty from game speeds and the current turn, added to the
			/// total after scaling.
			/// </summary>
			public int GetTurnScoreAdjustment () {
				return TimelineManager.Get ().GetTurnScoreAdjustment (gameDifficulty, planetCount
				                                                        , productionSpeed, populationGrowthSpeed, researchSpeed, gameTurn);
			}
			/// <summary>
			/// Weighted sum of the fields the four category parts do not cover, truncated once at
			/// the end; with all default factors of 1, credits 250 and 12 discovered planets give
			/// 262.
			/// </summary>
			public int GetAdditionalExcellenceScore () {
				return (int)(credits * CREDITS_SCORE_FACTOR +
				             discoveredPlanets * DISCOVERED_PLANETS_SCORE_FACTOR +
				             exterminatedRaces * EXTERMINATION_SCORE_FACTOR +
				             groundArmy * GROUND_ARMY_SCORE_FACTOR +
				             buildings * BUILDINGS_SCORE_FACTOR +
				             guardianDefeated * GUARDIAN_DEFEATED_SCORE_FACTOR);
			}
			// The four parts below count disjoint fields; the excellence score adds the rest.
			// Parts are compared within one game, so only the total is scaled by planet count.
			private float MilitaryPoints () {
				// Defaults: fleet 1500 and 4 colonies give 1500 + 4 × 100 = 1900.
				return fleet * FLEET_SCORE_FACTOR + colonies * COLONY_MILITARY_SCORE;
			}
			private float ScientificPoints () {
				// Defaults: 40 techs give 40 × 25 = 1000; one finished victory building adds its
				// production cost × 1000, and full relic progress 3 adds 15000.
				return research * RESEARCH_SCORE_FACTOR + techBuilding1 * TECH_BUILDING_1_FACTOR + techBuilding2 * TECH_BUILDING_2_FACTOR +
				       techBuilding3 * TECH_BUILDING_3_FACTOR + antaranRelicProgress * ANTARAN_RELIC_SCORE_FACTOR + antaranPortalProgress * ANTARAN_PORTAL_SCORE_FACTOR;
			}
			private float DiplomaticPoints () {
				// Protected minor civilizations' votes count like population.
				return (population + minorCivVotes) * POPULATION_SCORE_FACTOR;
			}
			public int GetMilitaryScore () {
				// The float sum is truncated before scaling.
				return GetModifiedScoreIgnorePlanets ((int)MilitaryPoints ());
			}
			public int GetScientificScore () {
				return GetModifiedScoreIgnorePlanets ((int)ScientificPoints ());
			}
			public int GetDiplomaticScore () {
				return GetModifiedScoreIgnorePlanets ((int)DiplomaticPoints ());
			}
			public int GetEconomicScore () {
				// Credits appear here and in the excellence score; the total takes them only
				// through the excellence score.
				return GetModifiedScoreIgnorePlanets ((int)(credits * CREDITS_SCORE_FACTOR + gmfShares * GMF_SHARE_SCORE_FACTOR));
			}
			/// <summary>
			/// All parts, scaled by difficulty and galaxy size, less the turn penalty, times the
			/// perk multiplier.
			/// </summary>
			public int GetTotalScore () {
				// With the defaults, military 1900 + scientific 1000 + diplomatic 30 + 2 GMF
				// shares × 500 = 3930, plus excellence 262, gives 4192 before scaling.
				int points = (int)(MilitaryPoints () + ScientificPoints () + DiplomaticPoints () + gmfShares * GMF_SHARE_SCORE_FACTOR) + GetAdditionalExcellenceScore ();
				// The turn adjustment is added after difficulty and planet scaling, so it is not
				// scaled; the perk multiplier applies to both.
				return (GetModifiedScore (points) + GetTurnScoreAdjustment ()) * perkMultiplier;
			}
		}

		/// <summary>
		/// Default score weights. They are static, so one DeSerializeGlobalMapping call changes
		/// them for every civilization, and scores already cached keep the old weighting until
		/// recomputed.
		/// </summary>
		public static float CREDITS_SCORE_FACTOR = 1;
		public static float RESEARCH_SCORE_FACTOR = 25;
		public static float POPULATION_SCORE_FACTOR = 1;
		public static float EXTERMINATION_SCORE_FACTOR = 1;
		public static float FLEET_SCORE_FACTOR = 1;
		public static float GROUND_ARMY_SCORE_FACTOR = 1;
		public static float BUILDINGS_SCORE_FACTOR = 1;
		public static float DISCOVERED_PLANETS_SCORE_FACTOR = 1;
		public static float GUARDIAN_DEFEATED_SCORE_FACTOR = 1;
		public static float COLONY_MILITARY_SCORE = 100;
		public static float TECH_BUILDING_1_FACTOR = 1000;
		public static float TECH_BUILDING_2_FACTOR = 1000;
		public static float TECH_BUILDING_3_FACTOR = 1000;
		public static float GMF_SHARE_SCORE_FACTOR = 500;
		public static float ANTARAN_RELIC_SCORE_FACTOR = 5000;
		public static float ANTARAN_PORTAL_SCORE_FACTOR = 10000;
		#endregion

		/// <summary>
		/// Behaviour weights read elsewhere by AI logic; a race lists candidate personalities and
		/// the constructor picks one by weight.
		/// </summary>
		[GameData]
		public struct Personality {
			public float territoriality;
			public float honorable;
			public float irascible;
			public float pacifist;
			public float respectful;
			public float expansionist;
			public float opportunist;
			public float defensiveness;
			public float cohesivity;
			public float DEPRECATED_productivityInclination;
			public float DEPRECATED_growthInclination;
			public float heavyArmy;
			public float espionageAggressiveness;
			/// <summary>
			/// Matched exactly by the constructor with Single, so names within one race's list must
			/// be unique.
			/// </summary>
			public string name;
			/// <summary>
			/// Roulette weight for the constructor's selection; weights are relative, so 1 and 3
			/// give 25% and 75%.
			/// </summary>
			public float chance;
			public float diplomat;
			public float militarist;
			public float ecologist;
			public float industrialist;
			public float technologist;
			public float boldness;
			public float grateful;
			public float resentful;
			public float stellarConverterInclination;		// [0,1] Willingness to convert star in other civ space to Dyson sphere
			public float bioBombInclination;				// [0,1] Willingness to use bio bombs to destroy hostile planets rather than invade
			public float invasionInclination;				// [0,1] Willingness to invade rather than exterminate the enemy
			public float retreatInclination;				// [0,1] Willingness to retreat from battles
			public float tradeInclination;					// [0,1] Willingness to trade with other pers (higher value less likely. This is the threshold value hence "Inclination".)
		}

		//Constants
		[NonSerialized] const int MAX_AUTO_EXPLORATION_TARGETS = 10;
		/// <summary>
		/// The defaults below can be replaced by DeSerializeGlobalMapping; integer keys that fail
		/// to parse become 0.
		/// </summary>
		public static int RANDOM_EVENT_PERIODICITY = 30;
		public static int HOME_PLANET_INITIAL_POPULATION = 9;
		public static int EXCELLENCE_VICTORY_NOTIFICATION_TURNS_BEFORE_END = 20;
		/// <summary>
		/// Copied from the constant once at type initialisation, then independent of it; caps
		/// agentPool size for training and spawning.
		/// </summary>
		public static int MAXIMUM_SPY_COUNT = MAX_AUTO_EXPLORATION_TARGETS;
		public static float SPY_SPAWNING_FACTOR = 1;
		public static float BASE_ESPIONAGE_RATING = 1;
		public static float ESPIONAGE_SECURITY_FACTOR = 1;
		public static float ESPIONAGE_INFILTRATION_FACTOR = 1;
		/// <summary>
		/// Lower bound applied by GetMissionLengthModifier to ESPIONAGE_INFILTRATION_FACTOR.
		/// </summary>
		public static float ESPIONAGE_MIN_LENGTH_MODIFIER = 0.4f;
		public static float BASE_SPY_SECURITY = 1;
		/// <summary>
		/// Cap on how much assigned defensive agents add to GetCounterEspionageBonus.
		/// </summary>
		public static float MAX_SPY_SECURITY = 0.5f;
		/// <summary>
		/// Base turns to train an agent; GetAgentSpawnRate multiplies it by the colonies'
		/// generation rate.
		/// </summary>
		public static int BASE_SPY_TRAINING_TIME = 15;
		/// <summary>
		/// Fixed part of the agent training cost in GetAgentTrainingCost.
		/// </summary>
		public static int BASE_SPY_TRAINING_COST = 1;
		public static float SPY_TRAINING_COST_FACTOR = 1;
		/// <summary>
		/// Factor applied to research output while any sabotage-research effect is active; the
		/// default 1 leaves output unchanged.
		/// </summary>
		public static float SABOTAGE_RESEARCH_MODIFIER = 1;
		/// <summary>
		/// Scanner range before technology bonuses; an instance copies it into baseScannerRange
		/// when constructed.
		/// </summary>
		public static float SCANNER_RANGE_BASE = 2;

		//Static Properties
		public static string TYPE = "MajorCivilization";
		/// <summary>
		/// The next three values are set from the oathBreaker sub-mapping in
		/// DeSerializeGlobalMapping.
		/// </summary>
		public static float oathBreakDiscountRate = 0.05f;
		public static float promiseKeeperThreshold = 1f;
		public static float promiseBreakerThreshold = 2f;
		/// <summary>
		/// This value, peacemongerThreshold, warmongerThreshold and warmongerIncreaseValue come
		/// from the warmongerism sub-mapping.
		/// </summary>
		public static float warmongerDiscountRate = 0.01f;
		public static float peacemongerThreshold;
		public static float warmongerThreshold = 0.75f;
		/// <summary>
		/// Credits at the point OnTurn stores them; GetEarnedCredits reports the change since then.
		/// </summary>
		protected float lastBillionCredits = 0;
		/// <summary>
		/// Fixed amount added to the warmonger score by IncreaseWarmongerScore.
		/// </summary>
		public static float warmongerIncreaseValue = 0.6f;

		/// <summary>
		/// Set at the start of each RunAutoExplore; it decides whether systems offer one unexplored
		/// planet or all their exit connections as targets.
		/// </summary>
		[NonSerialized]
		private bool bHasDeepScan = false;

		//Serialized Properties
		public Personality personality;
		/// <summary>
		/// Filled on first contact; it backs HasMinorRelationshipWith and lets protected
		/// independents' capitals act as extra scanners in IsPositionVisible.
		/// </summary>
		public HashSet<IndependentCivilization> knownIndependentCivilizations = new HashSet<IndependentCivilization>();
		/// <summary>
		/// This empire's own agents. Dismissal, death, deficit recovery and the
		/// last-empire-standing rule remove entries.
		/// </summary>
		private List<SpyAgent> agentPool = new List<SpyAgent>();
		public float techVictoryBuildingsProgress = 0;
		/// <summary>
		/// Grows by one per generated agent and is passed to each new SpyAgent; never reset.
		/// </summary>
		public int agentIndex;
		/// <summary>
		/// Monsters already announced to this empire; the first sighting of each gives advice and a
		/// notification, and other empires not in this list receive the monster GNN event.
		/// </summary>
		public List<MonsterCivilization> knownMonsters = new List<MonsterCivilization>();
		public int finishedStructures = 0;
		/// <summary>
		/// Cached by PostInit and each OnPostTurn; GetScore returns it without recomputing.
		/// </summary>
		public Score currentScore;

		[NonSerialized]
		private List<Star> autoExploreOpenSet = new List<Star>();

		[NonSerialized]
		private List<NavigationNode> pointOfInterestLocation = new List<NavigationNode>();
		[NonSerialized]
		private List<IPositionScanner> pointOfInterestDetector = new List<IPositionScanner>();

		/// <summary>
		/// Moving enemy fleets whose response is deferred; parallel to fleetDetectorCache by index
		/// until ExecuteRemainingFleetDetectedResponce runs.
		/// </summary>
		[NonSerialized]
		private List<Fleet> fleetDetectionCache = new List<Fleet>();
		[NonSerialized]
		private List<IPositionScanner> fleetDetectorCache = new List<IPositionScanner>();

		[NonSerialized]
		private Dictionary<NavigationNode, float> autoExploreTargets = new Dictionary<NavigationNode, float>();

		[NonSerialized]
		private Dictionary<Fleet, Dictionary<NavigationNode, int>> AutoExploreETACache = new Dictionary<Fleet, Dictionary<NavigationNode, int>>();

		/// <summary>
		/// Planets this empire flagged that it does not own; OnColonyOwned removes a planet from
		/// every major empire's list once colonized.
		/// </summary>
		public List<Planet> flaggedPlanets = new List<Planet>();
		public List<Colony> flaggedColonies = new List<Colony>();
		/// <summary>
		/// -1 means no agent is training; a positive value counts down once per OnTurn, and the
		/// turn it reaches 0 an agent may spawn.
		/// </summary>
		public int turnsToSpawn = -1;
		public float baseScannerRange = SCANNER_RANGE_BASE;
		/// <summary>
		/// Missions of other empires caught in this empire, keyed by the empire that sent them;
		/// their agents are the captives.
		/// </summary>
		private Dictionary<MajorCivilization, List<Mission>> foiledMissions = new Dictionary<MajorCivilization, List<Mission>>();

		private Dictionary<KnownColonyData, List<MissionType>> DEPRECATED_unlockedMissions = new Dictionary<KnownColonyData, List<MissionType>>();
		/// <summary>
		/// Per colony ID, the mission types this empire may run there; cleared and rebuilt when the
		/// colony changes owner.
		/// </summary>
		private Dictionary<int, List<MissionType>> unlockedMissions = new Dictionary<int, List<MissionType>>();

		/// <summary>
		/// Starting term of GetEmpireSecurity; 0 unless configured.
		/// </summary>
		public static float BASE_EMPIRE_SECURITY;

		/// <summary>
		/// Empires this one has incited to revolt; each counts toward the achievement once.
		/// </summary>
		public List<MajorCivilization> victimsOfRevolt = new List<MajorCivilization>();
		/// <summary>
		/// Biomes already colonized; each new non-uber biome fires one achievement event.
		/// </summary>
		public List<PlanetBiomeType> colonizedBiomes = new List<PlanetBiomeType>();
		public List<Star> visitedStars = new List<Star>();
		/// <summary>
		/// Empires successfully spied on at least once; each new one fires one achievement event.
		/// </summary>
		public List<MajorCivilization> victimsOfEspionage = new List<MajorCivilization>();
		/// <summary>
		/// Missions in play, keyed by the empire that runs them. The entry for this empire holds
		/// its own defensive missions; the other entries hold foreign missions working inside this
		/// empire.
		/// </summary>
		private Dictionary<MajorCivilization, List<Mission>> localEspionageMissions = new Dictionary<MajorCivilization, List<Mission>>();
		/// <summary>
		/// Lasting effects of completed empire-level missions, keyed by the empire whose mission
		/// caused them, each with its remaining duration.
		/// </summary>
		private Dictionary<MajorCivilization, MissionEffectTracker> activeEffects = new Dictionary<MajorCivilization, MissionEffectTracker>();
		private List<Mission> activeMissions = new List<Mission>();

		public AchievementManager achievementManager;

		/// <summary>
		/// Per relic planet, research progress from 0 up to exactly 1.
		/// </summary>
		private Dictionary<Planet, float> relicResearchProgress = new Dictionary<Planet, float>();

		/// <summary>
		/// Latch so the all-relics-researched reward fires once.
		/// </summary>
		private bool relicResearchComplete = false;

		private bool alreadyBuildAntaranRelicReseachLab = false;
		private bool alreadyBuildAntaranPortal = false;

		/// <summary>
		/// Mirrors the score's portal progress: production so far while building, 1 once built, 0
		/// after demolition.
		/// </summary>
		private float antaranPortalProgress = 0;
		/// <summary>
		/// Relic planets found by a fleet, in discovery order; the count selects the first, second
		/// or third discovery GNN event.
		/// </summary>
		private List<Planet > antaranRelicDiscovered = new List<Planet> ();
		public bool ucpNotUsed;

		/// <summary>
		/// Credits at the start of the turn, captured by OnPreTurn and used by ProcessBalance to
		/// project the balance.
		/// </summary>
		private float startingBillionCredits;

		/// <summary>
		/// Leaves the state to the field initialisers; OnAchievementEvent creates the achievement
		/// manager on first use if it is still null.
		/// </summary>
		public MajorCivilization()
		{

		}
		/// <summary>
		/// Builds a new empire for a player and race, choosing its personality by weighted roll,
		/// showing the opening advice and adding structure blueprints.
		/// </summary>
		public MajorCivilization(Player player, string raceKey, Universe localUniverse, GameRandom randomizer, MatchSetup.GameStartPoint startPoint)
			: base(player, raceKey, localUniverse, randomizer, startPoint)
		{
			achievementManager = new AchievementManager(this);
			// A race with no personalities keeps a default struct, so every weight is 0 and the
			// name is null.
			if (this.race.personalities.Count > 0)
			{
				Dictionary<string, float> personalities = new Dictionary<string, float>();
				foreach (Personality p in this.race.personalities)
					personalities.Add(p.name, p.chance);
				ChanceRoulette chanceRoulette = new ChanceRoulette(personalities);
				string selectedPersonality = chanceRoulette.RollChance(randomizer);
				// Single throws if the rolled name matches no personality or more than one.
				this.personality = this.race.personalities.Where(m => m.name == selectedPersonality).Single();
			}
			else
			{
				this.personality = new Personality();
			}

			// The guided tutorial gets its own welcome advice key instead of the normal one.
			if (localUniverse.runningGuidedTutorial)
			{
				tutorials.ShowAdvice("advice_welcome_guided_tut");
			}
			else {
				tutorials.ShowAdvice("advice_welcome");
			}
			this.AddStructureBlueprints();

		}

		/// <summary>
		/// Runs each OnTurn after relic research. Until some colony has the portal structure,
		/// progress is the summed production of every colony currently building it; afterwards it
		/// is pinned to 1.
		/// </summary>
		private void ProcessAntaranPortalProgress() {
			if (!HasColonyStructureBuilding (AntaranCivilization.ANTARAN_PORTAL_STRUCTURE_KEY)) {
				antaranPortalProgress = GetColonyStructureBuildingProgress (AntaranCivilization.ANTARAN_PORTAL_STRUCTURE_KEY);
			} else {
				antaranPortalProgress = 1;
			}
		}

		/// <summary>
		/// Advances every relic planet that has a research lab by RELIC_RESEARCH_PER_TURN each turn
		/// until it reaches 1; at 0.25 per turn a lab finishes on its fourth turn. Each finish
		/// fires a per-planet event; once the best relics sum to the required count, the overall
		/// completion fires once.
		/// </summary>
		private void ProcessAntaranRelicResearch() {
			Planet lastResearchedPlanet = null;
			foreach (NodeDevelopment planetDev in 
			         developments.Where(m => m.Placement is Planet && ((Planet)m.Placement).IsAntaranRelic() && m.HasStructure(AntaranCivilization.RELIC_RESEARCH_LAB))) 
			{
				// Entries are created lazily the first turn a lab is seen, starting at 0.
				if (!relicResearchProgress.ContainsKey(planetDev.Placement as Planet)) 
					relicResearchProgress[planetDev.Placement as Planet] = 0;
				if (relicResearchProgress[planetDev.Placement as Planet] < 1) {
					relicResearchProgress[planetDev.Placement as Planet] = relicResearchProgress[planetDev.Placement as Planet] + AntaranCivilization.RELIC_RESEARCH_PER_TURN;
					// Clamps to exactly 1 so GetAntaranRelicsResearched, which counts values of at
					// least 1, includes the planet and the progress sum cannot overshoot.
					if (relicResearchProgress[planetDev.Placement as Planet] >= 1) {
						relicResearchProgress[planetDev.Placement as Planet] = 1;
						OnAntaranRelicProgressComplete(planetDev.Placement as Planet);
						// Only the last planet to finish this turn is kept, for focusing the
						// completion advice.
						lastResearchedPlanet = planetDev.Placement as Planet;
					}
				}
			}

			// Uses the capped top-N sum, so one overshooting lab cannot stand in for a missing
			// relic.
			if (GetTotalAntaranRelicProgress() >= AntaranCivilization.RELICS_TO_BE_RESEARCHED && !relicResearchComplete) {
				relicResearchComplete = true;
				OnAntaranRelicsResearchComplete(lastResearchedPlanet);
			}
		}

		/// <summary>
		/// Counts planets whose relic research has finished; 0 when there is no progress map.
		/// </summary>
		public int GetAntaranRelicsResearched() {
			int count = 0;
			if (relicResearchProgress != null) {
				count = relicResearchProgress.Where (m => m.Value >= 1).Count ();
			}
			return count;
		}

		/// <summary>
		/// Grants the portal technology through Reward unless it is already completed, then shows
		/// advice to the local player on a client.
		/// </summary>
		private void OnAntaranRelicsResearchComplete(Planet lastPlanet) {
			Technology portalTech = SerializedData<Technology>.Get(AntaranCivilization.PORTAL_TECHNOLOGY);
			if (!research.completedResearch.Contains(portalTech)) {
				Reward(RaceType.RewardTypeEnum.TECH, 1, -1, AntaranCivilization.PORTAL_TECHNOLOGY);
			}
			if (!universe.IsServer) {
				if (ID == universe.GetLocalPlayerCivilizationID()) 
					tutorials.ShowAdvice ("advice_antaran_portal_investigated", -1, lastPlanet.ID);
			}
		}

		/// <summary>
		/// Called when a portal structure is finished. With the Antaran victory active, it
		/// dispatches the portal GNN event (registered once per game), shows advice and sends an
		/// Antaran audience event to the local owner. Progress becomes 1 whatever the victory
		/// settings.
		/// </summary>
		public void OnAntaranPortalConstructionFinish(ColonyStructureType colonyStructureType, Colony colony) {
			if (universe.IsVictoryConditionActive (Universe.VictoryType.Antarans)) {
				// Dispatch GNN event (can only be once per game)
				string gnnKey = "gnn_event_d_portal";
				// Registration happens on server and client alike so both sides agree the event
				// was used; only a client builds and sends the message.
				if (universe.gnn.CanTriggerEvent(gnnKey)) {
					universe.gnn.RegistryGNNEventDispatched(gnnKey);
					if (!universe.IsServer) {
						string variant = string.Empty;
						// Next's upper bound is exclusive, so r is 0–3, one per variant.
						int r = universe.GetRandom(0).Next(0, 4);
						switch (r) {
							case 0:
								variant = "First Portal Built A";
								break;
							case 1:
								variant = "First Portal Built B";
								break;
							case 2:
								variant = "Additional Portal Built A";
								break;
							case 3:
								variant = "Additional Portal Built B";
								break;
						}
						
						GNNEvent.GNNEventContext context = new GNNEvent.GNNEventContext( race, null );
						GNNEvent.GNNEventData data = new GNNEvent.GNNEventData( gnnKey, variant, context );
						universe.DispatchMessage(new MessageGNNEvent(Client.GetLocalPlayer().civilizationID, data));
					}
				}
				// Give tutorial advice
				if (!universe.IsServer && ID == Client.GetLocalCivilizationID()) {
					// The audience event below is sent only to this empire's ID.
					Planet myPlanet = colony.Placement as global::Backend.Galaxy.Planet;
					Diplomacy.AudienceEvent.EventKey e = Diplomacy.AudienceEvent.EventKey.ANTARAN_PORTAL_BUILT;
					tutorials.ShowAdvice("advice_antaran_portal_construction_finished", -1, myPlanet.ID);
					// Notify AI Opponents
					AntaranCivilization antarans = Client.GetUniverse().GetAntaranCivilization();
					Backend.Diplomacy.AudienceEvent.TextContext context = new Diplomacy.AudienceEvent.TextContext(
						antarans.race.filename,
						antarans.race.Name,
						null,
						null,
						null
						);
					Diplomacy.AudienceEvent.AudienceEventData eData = new Diplomacy.AudienceEvent.AudienceEventData(
						e,
						Diplomacy.AudienceEvent.TypeKey.NEUTRAL,
						Diplomacy.AudienceEvent.ContextKey.DEFAULT,
						context);
					MessageAntaranEventFrontend dispatchMessage = new MessageAntaranEventFrontend(new int[] {this.ID }, eData);
					universe.DispatchMessage(dispatchMessage);
				}
			} 
			
			if (!alreadyBuildAntaranPortal) {
				alreadyBuildAntaranPortal = true;
			}
			// Any later demolition resets this through OnAntaranPortalDemolished.
			antaranPortalProgress = 1;
		}

		/// <summary>
		/// Advice for the first and second finished relic only, shown to the local player; the
		/// count already includes this planet because it was clamped to 1 first.
		/// </summary>
		private void OnAntaranRelicProgressComplete(Planet planet) {
			if (!(universe.IsVictoryConditionActive (Universe.VictoryType.Antarans)))
				return;
			
			if (!universe.IsServer) {
				if (universe.GetLocalPlayerCivilizationID () == this.ID) {
					string adviseKey = string.Empty;
					int researchedRelics = GetAntaranRelicsResearched();
					switch(researchedRelics) {
					case 1:
						adviseKey = "advice_antaran_relic_research_complete_1";
						break;
					case 2:
						adviseKey = "advice_antaran_relic_research_complete_2";
						break;
					}
					if (!string.IsNullOrEmpty(adviseKey))
						tutorials.ShowAdvice (adviseKey, -1, planet.ID);
				}
			}
		}

		/// <summary>
		/// Sorts relic planets by progress, keeps the best RELICS_TO_BE_RESEARCHED and sums them;
		/// with a limit of 3 and progresses 1, 1, 0.5 and 0.2 the result is 2.5, so extra labs past
		/// the limit add nothing.
		/// </summary>
		public float GetTotalAntaranRelicProgress() {
			return relicResearchProgress.Keys.OrderByDescending(m => GetAntaranRelicResearchProgress(m)).Take(AntaranCivilization.RELICS_TO_BE_RESEARCHED).Sum(m => GetAntaranRelicResearchProgress(m));
		}

		private float GetAntaranPortalProgress() {
			return antaranPortalProgress;
		}

		/// <summary>
		/// Planets with no lab record report 0.
		/// </summary>
		public float GetAntaranRelicResearchProgress(Planet p) {
			if (relicResearchProgress.ContainsKey(p))
				return relicResearchProgress[p];
			return 0f;
		}

		/// <summary>
		/// Finished relics keep their progress when the lab is lost; unfinished progress is
		/// dropped, so a rebuilt lab starts again from 0.
		/// </summary>
		public void OnAntaranRelicResearchLabLost(Planet planet) {

			if (relicResearchProgress != null && relicResearchProgress.ContainsKey (planet)) {
				// Completed research is permanent.
				if (relicResearchProgress[planet] >= 1)
					return;
				relicResearchProgress [planet] = 0;
				relicResearchProgress.Remove (planet);
			}	
		}

		/// <summary>
		/// Shows the first-lab advice once to the local player; the latch is set on every side so
		/// later labs stay silent.
		/// </summary>
		public void OnAntaranRuinLaboratoryConstructionFinished(global::Backend.Galaxy.Planet planet) {
			if (!universe.IsServer && universe.GetLocalPlayerCivilizationID() == this.ID && !alreadyBuildAntaranRelicReseachLab) {
				tutorials.ShowAdvice("advice_antaran_relic_construction_1", -1, planet.ID);
			}
			alreadyBuildAntaranRelicReseachLab = true;
		}

		/// <summary>
		/// Portal loss resets progress; the next ProcessAntaranPortalProgress recomputes it from
		/// any construction under way.
		/// </summary>
		public void OnAntaranPortalDemolished(string structureKey, Settlement.LostReason reason, Civilization remover, List<global::Backend.Fleets.Fleet> attackers = null) {
			antaranPortalProgress = 0;
		}

		/// <summary>
		/// After load, moves mission unlocks from the old KnownColonyData-keyed map into the
		/// colony-ID map, skipping ID -1 and IDs already present so newer data wins. It then nulls
		/// the old map so later loads skip the step, and drops foiled-mission entries whose list is
		/// null.
		/// </summary>
		[GameDataPostDeserializeCallback]
		public void PostDeserialize()
		{
			if(DEPRECATED_unlockedMissions == null)
				return;
			foreach (KnownColonyData k in DEPRECATED_unlockedMissions.Keys) {
				if (!(k.ColonyBase.ID == -1 || this.unlockedMissions.ContainsKey(k.ColonyBase.ID)))
					this.unlockedMissions.Add(k.ColonyBase.ID, DEPRECATED_unlockedMissions[k]);
			}
			DEPRECATED_unlockedMissions.Clear();
			DEPRECATED_unlockedMissions = null;

			// Keys are copied first because removing from a dictionary while enumerating it
			// throws.
			var keys = this.foiledMissions.Keys.ToArray ();
			foreach (var key in keys) {
				if (this.foiledMissions [key] == null) {
					this.foiledMissions.Remove (key);
				}
			}

			FixVersionCompatibility ();
		}

		private void FixVersionCompatibility ()
		{
			
		}

		/// <summary>
		/// Replaces null unlock lists with empty ones so later Contains and Clear calls never meet
		/// null.
		/// </summary>
		public override void UniversePostDeserialize()
		{
			// IDs are gathered first because assigning through the indexer while enumerating the
			// keys invalidates the enumerator.
			List<int> toCleanup = new List<int>();
			foreach(int i in unlockedMissions.Keys)
			{
				if(unlockedMissions[i] == null)
					toCleanup.Add(i);
			}
			foreach(int i in toCleanup)
				unlockedMissions[i] = new List<MissionType>();
		}

		public override bool IsMajorCivilization()
		{
			return true;
		}

		/// <summary>
		/// Before the base destruction, every mission in this empire (own, foreign and foiled) is
		/// told the empire is gone, and every agent is killed and the pool cleared. A non-custom
		/// race_alkari defeat then credits the attacker's achievement.
		/// </summary>
		public override void Destroy(Civilization attacker, Settlement.LostReason reason)
		{
			List<Mission> missionsToDelete = new List<Mission>();
			MajorCivilization[] missionKeys = localEspionageMissions.Keys.ToArray ();
			for (int i = 0; i < missionKeys.Length; i++)
			{
				missionsToDelete.AddRange(localEspionageMissions[missionKeys[i]]);
			}
			missionKeys = foiledMissions.Keys.ToArray ();
			for (int i = 0; i < missionKeys.Length; i++)
			{
				missionsToDelete.AddRange(foiledMissions[missionKeys[i]]);
			}
			// Runs over a snapshot, so missions may change the dictionaries while being notified.
			for(int i = missionsToDelete.Count - 1; i >= 0; i--)
				missionsToDelete[i].OnEmpireDestroyed();

			missionsToDelete.Clear();
			// Walks backwards so indices stay valid if killing an agent removes it from the pool.
			for (int i = agentPool.Count - 1; i >= 0; i--)
				agentPool[i].KillAgent();
			agentPool.Clear();
			base.Destroy(attacker, reason);

			if (!race.isCustom) {
				if (race.key == "race_alkari" && attacker != null)
					attacker.OnAchievementEvent(AchievementEventType.DEFEAT_ALKARI, 1);
			}

		}

		/// <summary>
		/// Majors go through the diplomacy component; independents are recorded and then told of
		/// the contact in turn. Other kinds of civilization create no relationship here.
		/// </summary>
		public override void ContactCivilization (Civilization newContact, IPositionScanner contactedBy, IPositionDetectable detected)
		{
			if (newContact is MajorCivilization) {
				diplomacy.ContactCivilization (newContact as MajorCivilization, contactedBy, detected);
			}
			else if (newContact is IndependentCivilization) {
				knownIndependentCivilizations.Add (newContact as IndependentCivilization);
				newContact.ContactCivilization (this, contactedBy, detected);
			}
		}

		/// <summary>
		/// Only majors can have a relationship, looked up by ID in the diplomacy relationships.
		/// </summary>
		public override bool HasRelationshipWith (Civilization target)
		{
			if (target is MajorCivilization)
				return diplomacy.relationships.ContainsKey (target.ID);
			return false;
		}

		public override bool HasMinorRelationshipWith (Civilization target)
		{
			return knownIndependentCivilizations.Contains (target as IndependentCivilization);
		}

		/// <summary>
		/// Stationary fleets are answered at once; moving ones are queued until
		/// ExecuteRemainingFleetDetectedResponce.
		/// </summary>
		public override void OnEnemyFleetDetected (Fleet fleet, IPositionScanner detectedBy, bool isFleetMoving)
		{
			base.OnEnemyFleetDetected (fleet, detectedBy, isFleetMoving);
			//A fleet moving close has priority above a fleet that is already detected and not moving or orbiting.
			if (isFleetMoving) {
				//Cache so I can do 1st those "static" fleet detections.
				fleetDetectionCache.Add (fleet);
				// Kept at the same index as the fleet.
				fleetDetectorCache.Add (detectedBy);
			} else {
				//Fleets are not moving and need responses
				DoFleetDetectionResponce (fleet, detectedBy);
			}
		}

		///Responses to fleet detections regarding starbase, technology, etc. are cached and ran at the end so that
		///new information can be "deducted" from the "detecting fleets" and only applying responce to fleets/enemy 
		///remaining.
		public void ExecuteRemainingFleetDetectedResponce ()
		{
			// Answers every queued detection in arrival order, then clears both paired lists so
			// none is answered twice.
			for (int i = 0; i < this.fleetDetectionCache.Count; i++) {
				DoFleetDetectionResponce (this.fleetDetectionCache [i], this.fleetDetectorCache [i]);
			}
			this.fleetDetectionCache.Clear ();
			this.fleetDetectorCache.Clear ();
		}

		/// <summary>
		/// Major fleets cause first contact only when seen by one of this empire's fleets and the
		/// owner is alive. Pirate fleets are announced only while exactly one of this empire's
		/// scanners sees them. Monsters are announced the first time their civilization is seen;
		/// their GNN event is considered on every detection and filtered there.
		/// </summary>
		private void DoFleetDetectionResponce (Fleet fleet, IPositionScanner detectedBy)
		{
			if (fleet.owner is MajorCivilization) {
				if (fleet.owner.IsAlive && !HasRelationshipWith (fleet.owner) && detectedBy is Fleet) {
					this.ContactCivilization (fleet.owner, detectedBy, fleet);
				}
			} else if (fleet.owner is PirateCivilization) {
				// Omniscient detection never produces notifications.
				if (!(detectedBy is OmniscientModule) && fleet.GetScannersCount (this, true) == 1) {
					AppendNotification (new NotificationPirateFleetDetected (universe, fleet), -1);
					tutorials.ShowAdvice("advice_compare_strength", -1, fleet.ID);
				}
			} else if (fleet.owner is MonsterCivilization) {
				MonsterCivilization monster = fleet.owner as MonsterCivilization;
				if (!(detectedBy is OmniscientModule) && !knownMonsters.Contains (monster))
				{
					this.tutorials.ShowAdvice ("advice_space_monster_detected", fleet.ID, fleet.ID);
					this.AppendNotification (new NotificationSpaceMonsterDetected (universe, fleet), fleet.ID);
					this.knownMonsters.Add (monster);
				}
				this.DispatchSpaceMonsterActivityDiscoveryGNNEvent (fleet);
			}
		}

		/// <summary>
		/// Sends the monster discovery GNN event to this empire and to every related empire that
		/// has not recorded this monster. The per-hull key stops the local player from getting it
		/// twice; a hull key of hull_monster_squid becomes MONSTER_SQUID, giving the key suffix
		/// _monster_squid and the text entry MONSTER_SQUID.
		/// </summary>
		private void DispatchSpaceMonsterActivityDiscoveryGNNEvent (Fleet fleet)
		{
			MonsterCivilization monsterCivilization = null;
			if (fleet.owner is MonsterCivilization)
				monsterCivilization = fleet.owner as MonsterCivilization;
			if (monsterCivilization == null)
				return;

			// Reads the first ship, so the fleet must have at least one.
			string hullKey = fleet.Ships [0].blueprint.hull.key;
			string key = "gnn_event_monster_activity_discovery";
			string cleanHullKey = hullKey.Replace ("hull_", string.Empty).ToUpper ();
			string eventKey = key + "_" + cleanHullKey.ToLower ();

			List<int> dest = new List<int> ();
			Relationship[] relationships = this.diplomacy.relationships.Values.ToArray ();
			for (int i = 0; i < relationships.Length; i++) {
				MajorCivilization majorCivilization = relationships [i].target; 
				if (!majorCivilization.knownMonsters.Contains (monsterCivilization))
					dest.Add (majorCivilization.ID);
			}
			dest.Add (this.ID);
			if (dest.Contains (Client.GetLocalCivilizationID())) {
				// The local player is dropped if this hull's event was already registered for its
				// civilization ID.
				if (!universe.gnn.CanTriggerEvent (eventKey + "_" + Client.GetLocalCivilizationID().ToString()))
					dest.Remove (Client.GetLocalCivilizationID());
			}
			if (dest.Count > 0) {
				string[] monsterNameKeys = {"ORION_GUARDIAN","MONSTER_AMOEBA", "MONSTER_SQUID", "MONSTER_EEL", "MONSTER_DRAGON", "MONSTER_LEVIATHAN", "MONSTER_IKAROA"};
				// Substring match, so the hull name only needs to be part of an entry; no match
				// leaves the text key null.
				string monsterKeyForText = monsterNameKeys.FirstOrDefault(m => m.Contains(cleanHullKey));
				GNNEvent.GNNEventContext context = new GNNEvent.GNNEventContext (this.race);
				context.SetSpaceMosterNameKey(monsterKeyForText);
				GNNEvent.GNNEventData data = new GNNEvent.GNNEventData (key, context);
				// The message is built only on a client.
				if (!this.universe.IsServer)
					this.universe.DispatchMessage (new MessageGNNEvent (dest, data));
			}

			// Registering after dispatch makes the next sighting of the same hull skip the local
			// player.
			if (dest.Contains (Client.GetLocalCivilizationID()))
				this.universe.gnn.RegistryGNNEventDispatched (eventKey + "_" + Client.GetLocalCivilizationID().ToString());
		}

		public override void OnNavigationNodeDiscovered (NavigationNode node, IPositionScanner scanner)
		{
			base.OnNavigationNodeDiscovered (node, scanner);
		}

		/// <summary>
		/// Remote scans of foreign colonies mark the settlement as scanned and queue a point of
		/// interest, unless the empire sees everything, has the deep scanner or has explored the
		/// planet. First contact with independents and majors happens only on explored planets seen
		/// by a fleet. Relic planets become points of interest when unexplored, or discoveries when
		/// a fleet sees them after exploration.
		/// </summary>
		public override void OnNavigationNodeDetection (NavigationNode node, IPositionScanner scanner)
		{
			base.OnNavigationNodeDetection (node, scanner);
			if (node is Planet) {
				Planet planet = node as Planet;
				if (planet.HasColony () && planet.Settlement.Owner.ID != ID) {
					if (!IsOmniscient () && !HasAchievement ("techachievement_deep_scanner") && !planet.WasExploredBy (this)) {
						//We are detecting the planet from afar. Which means we
						//do not know natives and colony data
						if (!planet.Settlement.DetectionStatus.Get (index)) {
							planet.Settlement.MarkAsScannedBy (this);
							PushPointOfInterest (planet, scanner);
						}
					}
					// Besides the contact, the universe gets a first-contact message and this
					// empire a discovery notification.
					if (planet.HasIndependentColony () && node.WasExploredBy (this) && scanner is Fleet) {
						IndependentCivilization independentCivilization = planet.Colony.Owner as IndependentCivilization;
						if (!this.HasMinorRelationshipWith (independentCivilization)) {
							this.ContactCivilization (independentCivilization, scanner, planet.Colony);
							universe.DispatchMessage (new MessageIndependentFirstContact (this, planet));
							AppendNotification (new NotificationIndependentPlanetDiscovered (universe, planet), -1);
						}
					}
					if (planet.WasExploredBy (this) && scanner is Fleet && planet.Settlement.Owner is MajorCivilization && !this.HasRelationshipWith (planet.Settlement.Owner)) {
						this.ContactCivilization (planet.Settlement.Owner, scanner, planet.Settlement);
					}
				}
				if (planet.IsAntaranRelic ()) {
					if (!planet.WasExploredBy (this)) {
						if (!IsOmniscient () && !HasAchievement ("techachievement_deep_scanner") && !planet.DetectionStatus.Get (index)) {
							// The bit is set before queuing, so each relic becomes a point of
							// interest once.
							planet.DetectionStatus.Set (index);
							PushPointOfInterest (planet, scanner);
						}
					} else if (scanner is Fleet && !antaranRelicDiscovered.Contains (planet)) {
						OnAntaranRelicDiscovered (planet);
					}
				}
			}
		}

		/// <summary>
		/// Idempotent: a relic is recorded and announced only the first time.
		/// </summary>
		private void OnAntaranRelicDiscovered(Planet planet) {
			if (antaranRelicDiscovered.Contains (planet))
				return;
			antaranRelicDiscovered.Add (planet);
			AntaranRelicDiscoverFeedback (planet);
		}

		/// <summary>
		/// For empires that do not see everything and with the Antaran victory active, shows
		/// first-discovery advice to the local player and dispatches the discovery GNN event for
		/// the first, second and third relics. The event key carries only the count, not the
		/// empire.
		/// </summary>
		private void AntaranRelicDiscoverFeedback(Planet planet) {
			if (IsOmniscient())
				return;

			if (universe.IsVictoryConditionActive (Universe.VictoryType.Antarans)) {
				string gnnKey = "gnn_event_antaran_ruin_discovery";
				string variant = "random";
				// 0 or 1, choosing the A or B variant.
				int r = universe.GetRandom(0).Next(0, 2);
				int researched = antaranRelicDiscovered.Count;
				if (!universe.IsServer) {
					if (ID == universe.GetLocalPlayerCivilizationID() && antaranRelicDiscovered.Count() == 1) {
						tutorials.ShowAdvice ("advice_antaran_relic_discover_1", -1, planet.ID);
					}
				}

				// Discoveries after the third get no GNN event.
				if (researched <= 3) {
					// Dispatch GNN event
					string myGNNKey = gnnKey + "_" + researched;

					if (universe.gnn.CanTriggerEvent(myGNNKey)) {
						universe.gnn.RegistryGNNEventDispatched(myGNNKey);
						if (!universe.IsServer) {
							switch(researched) {
							case 1:
								variant = r == 0 ? "Ruin Discovery 1 A" : "Ruin Discovery 1 B";
								break;
							case 2:
								variant = r == 0 ? "Ruin Discovery 2 A" : "Ruin Discovery 2 B";
								break;
							case 3:
								variant = r == 0 ? "Ruin Discovery 3 A" : "Ruin Discovery 3 B";
								break;
							}

							GNNEvent.GNNEventContext context = new GNNEvent.GNNEventContext( race, null );
							GNNEvent.GNNEventData data = new GNNEvent.GNNEventData( gnnKey, variant, context );
							universe.DispatchMessage(new MessageGNNEvent(Client.GetLocalPlayer().civilizationID, data));
						}
					}
				}
			}
		}

		/// <summary>
		/// False for null or non-relic planets.
		/// </summary>
		public bool IsAntaranRelicAlreadyDiscovered(Planet planet) {
			if (planet != null && planet.IsAntaranRelic ()) {
				return antaranRelicDiscovered.Any (m => m == planet);
			}
			return false;
		}

		/// <summary>
		/// Points of interest queued while scanning are dispatched together once the scan finishes.
		/// </summary>
		public override void ScanNavigationNodesInRange (IPositionScanner scanner)
		{
			base.ScanNavigationNodesInRange (scanner);
			PointOfInterestFlush ();
		}

		public float GetDispositionDiscountRateMultiplier ()
		{
			return 1f;
		}

		/// <summary>
		/// Counts only planets this empire discovered first, by comparing discoveredBy with its ID.
		/// </summary>
		public int GetDiscoveredPlanetCount ()
		{
			int count = 0;
			foreach (KnownPlanetData planet in this.GetKnownPlanets())
			{
				if (planet.PlanetBase.discoveredBy == this.ID)
					count++;
			}
			return count;
		}

		//This is overriden so that the specific function OnVisitColonizablePlanet(Planet, fleet) is called
		//instead of only the generalized OnNavigationNodeVisited.
		public override void OnNavigationNodeVisited (NavigationNode node, Fleet visiter)
		{
			// Runs for any visiting fleet, including other empires' fleets inside this empire's
			// view.
			base.OnNavigationNodeVisited (node, visiter);
			if (node is Planet) {
				Planet planet = node as Planet;
				// A colony ship at a colonizable planet leads to OnVisitColonizablePlanet, which
				// splits own and foreign visitors.
				Ship colonyShip = visiter.GetColonyShip ();
				if (colonyShip != null) {
					if (planet.IsColonizable (this)) {
						OnVisitColonizablePlanet (planet, visiter);	
					}
				}

				Ship freighterShip = visiter.GetFreighterShip ();
				if (freighterShip != null) {
					// Arrival is announced only once the freighter has stopped at one of this
					// empire's own colonies.
					if (planet.Colony != null && !freighterShip.CanMove () && planet.Colony.Owner.ID == this.ID) {
						this.AppendNotification (new NotificationScripted (
							SerializedData<NotificationType>.Get ("notification_transport_arrived"),
							node, new string[] { ((Planet)node).Name }) 
							{ msg = new MessageGoToObject (MessageGoToObject.ObjectType.Fleet, visiter.ID) }, -1);
					}
				}
			} else if (node is Anomaly && visiter.owner.ID == ID && node is Anomaly) { 
				(node as Anomaly).ConsumeReward(this, visiter);
			}
			// First contact is made for the visiting fleet's owner, not necessarily this empire,
			// when the node's blocker is unknown to it.
			Civilization blocker = node.Blocker;
			if (blocker != null && blocker != visiter.owner && visiter.owner.IsMajorCivilization ()
			    && !((MajorCivilization)visiter.owner).HasRelationshipWith (blocker)) {
				Client.UCPLog ("OnNavigationNodeVisited::FirstContact::" + blocker.Name + " by " + visiter.owner.Name);
				((MajorCivilization)visiter.owner).ContactCivilization (blocker, null, null);
			}
		}

		/// <summary>
		/// For an own fleet it shows good or bad colonization advice, notifies and fires the visit
		/// achievement. The planet is bad when gravity changes production, or, for lithovores, when
		/// minerals are ultra poor, or otherwise when farming is impossible. A foreign colony ship
		/// is reported to this empire's AI on the server.
		/// </summary>
		private void OnVisitColonizablePlanet (Planet planet, Fleet visiter)
		{
			Ship ship = visiter.GetColonyShip ();
			//Own fleet arrived at colonizable planet
			if (visiter.owner.ID == ID) {
				bool showBadColonizableAdvice = false;
				string gravityTolerance = (string)this.GetRacialPerkValue ("perk_gravity_tolerance");
				// |= accumulates, so one bad factor is enough.
				showBadColonizableAdvice |= this.race.GetNaturalGravityProductionMultiplier(planet.GetGravityLevel (), gravityTolerance) != 1;
				if ((bool)this.GetRacialPerkValue ("perk_lithovore")) {
					//Lithovore problems:
					//ultra poor and poor richness problems. Check for ultra poor only.
					showBadColonizableAdvice |= planet.mineralRichness.key == "planetmineralrichness_ultra_poor";
				} else {
					showBadColonizableAdvice |= planet.biome.viableFarmingFactor == 0;
				}

				if (showBadColonizableAdvice) {
					this.tutorials.ShowAdvice ("advice_bad_colonizable_planet_reached", ship.GetFleet ().ID, planet.ID);
				} else {
					this.tutorials.ShowAdvice ("advice_colonizable_planet_reached", ship.GetFleet ().ID, planet.ID);
				}

				AppendNotification (new NotificationColonyShipArrived (ship, planet), ID);
				visiter.owner.OnAchievementEvent (AchievementEventType.VISIT_COLONIZABLE_PLANET, 1);
			} else if (universe.IsServer && HasAIPlayer ()) {
				// The cast yields null when the ship's owner is not a major empire.
				MajorCivilization fleetOwner = ship.owner as MajorCivilization;
				universe.GetAIPlayerFor (this).OnForeignCivVisitColonizablePlanetInScanner (
					fleetOwner, planet);
			}
		}

		protected override void OnPlanetDiscovered (Planet planet, IPositionScanner discoveredBy = null)
		{
			base.OnPlanetDiscovered (planet, discoveredBy);
		}

		/// <summary>
		/// Queues the node with its detector and flags the known node as a point of interest right
		/// away; the advice and notifications wait for PointOfInterestFlush.
		/// </summary>
		private void PushPointOfInterest (NavigationNode interestingNode, IPositionScanner detector)
		{
			pointOfInterestLocation.Add (interestingNode);
			pointOfInterestDetector.Add (detector);
			KnownNodeData k = GetKnownNode (interestingNode.ID);
			if (k != null)
				k.SetAsPointOfInterest ();
		}

		/// <summary>
		/// Dispatches every queued point of interest in push order and clears both lists. The lists
		/// must stay the same length so each node keeps its detector.
		/// </summary>
		private void PointOfInterestFlush ()
		{
			if (pointOfInterestLocation.Count == 0)
				return;
			if (pointOfInterestDetector.Count != pointOfInterestLocation.Count && Reporter.LogError ("PointOfInterest Error: struct must be paired. some error here!"))
				return;
			for (int i = 0; i < pointOfInterestLocation.Count; i++) {
				if (pointOfInterestLocation [i] == null && Reporter.LogError (string.Empty))
					continue;
				PointOfInterestDispatch (pointOfInterestLocation [i], pointOfInterestDetector [i]);
			}
			pointOfInterestLocation.Clear ();
			pointOfInterestDetector.Clear ();
		}

		/// <summary>
		/// Shows the advice and notification for one point of interest; only the local empire also
		/// sends camera-focus and highlight messages for the node's root and the detector.
		/// </summary>
		private void PointOfInterestDispatch (NavigationNode interestingLocation, IPositionScanner discoveredBy)
		{
			tutorials.ShowAdvice ("advice_point_of_interest", discoveredBy != null ? discoveredBy.GetID () : -1, interestingLocation.ID);
			AppendNotification (new NotificationScripted (SerializedData<NotificationType>.Get ("notification_point_of_interest"), interestingLocation), -1);

			List<int> dest = new List<int> ();

			dest.Add (interestingLocation.Root.ID);
			if (discoveredBy != null)
				dest.Add (discoveredBy.GetID ());
			if (IsLocal ()) {
				universe.DispatchMessage (new MessageCameraFocuser (interestingLocation, dest));
				universe.DispatchMessage (new MessageFirstContactBling (interestingLocation, dest));
			}
		}

		/// <summary>
		/// Flushes points of interest queued during the base exploration, then shows the Orion
		/// advice when a fleet explores the Orion star.
		/// </summary>
		protected override void OnStarExplored (Star exploredStar, IPositionScanner exploredBy = null)
		{
			base.OnStarExplored (exploredStar, exploredBy);
			PointOfInterestFlush ();
			if (!IsOmniscient ()) {
				if (exploredStar.isOrionStar && exploredBy is Fleet)
					tutorials.ShowAdvice ("advice_orion", exploredBy.GetID (), exploredStar.ID);
			}
		}

		/// <summary>
		/// After the base exploration, refreshes star views and handles first contact with
		/// independents and majors, plus pirate-base discovery, for foreign colonies seen by a
		/// fleet. It also dispatches the Orion discovery GNN event once per game and records relic
		/// discoveries.
		/// </summary>
		protected override void OnPlanetExplored (Planet planet, IPositionScanner exploredBy = null)
		{
			base.OnPlanetExplored (planet, exploredBy);
			universe.DispatchMessage ( new MessageRefreshStars());
			// Assumes the known data for an explored planet exists.
			KnownPlanetData kpd = Get<KnownPlanetData> (planet.ID);
			if (kpd.HasColony)
			{
				if (kpd.knownColony.Owner.ID != this.ID) {
					if (planet.HasIndependentColony () && exploredBy is Fleet) {
						IndependentCivilization i = planet.Colony.Owner as IndependentCivilization;
						if (!this.HasMinorRelationshipWith (i))
						{
							this.ContactCivilization (i, exploredBy, planet.Colony);
							universe.DispatchMessage (new MessageIndependentFirstContact (this, planet));
							AppendNotification (new NotificationIndependentPlanetDiscovered (universe, planet), -1);
						}
					}
					if (planet.Settlement.Owner is MajorCivilization && !this.HasRelationshipWith (planet.Settlement.Owner) && exploredBy is Fleet)
					{
						this.ContactCivilization (planet.Settlement.Owner, exploredBy, planet.Settlement);
					}
					if (planet.HasPirateColony () && exploredBy is Fleet) {
						this.tutorials.ShowAdvice ("advice_pirate_colony_reached", exploredBy != null ? exploredBy.GetID () : -1, planet.ID);
						PirateCivilization pirateCiv = planet.Settlement.Owner as PirateCivilization;
						pirateCiv.DetectedByMajorCiv (planet);
						AppendNotification (new NotificationPirateBaseFound (universe, planet), -1);
					}
				}
			}
			if (planet.GetStar ().isOrionStar && exploredBy is Fleet)
			{
				string gnnKey = "gnn_event_orion_discovery";
				// The check and registration make this fire once per game for whichever empire
				// first explores there by fleet.
				if (universe.gnn.CanTriggerEvent(gnnKey)) {
					universe.gnn.RegistryGNNEventDispatched(gnnKey);
					universe.gnn.triggered = true;
					if (!universe.IsServer) {
						GNNEvent.GNNEventContext context = new GNNEvent.GNNEventContext( this.race, null );
						GNNEvent.GNNEventData data = new GNNEvent.GNNEventData( gnnKey, "random", context);
						universe.DispatchMessage(new MessageGNNEvent(Client.GetLocalPlayer().civilizationID, data));
					}
					universe.gnn.triggered = true;
				}
			}

			if (planet != null && planet.IsAntaranRelic () && exploredBy is Fleet) {
				OnAntaranRelicDiscovered (planet);
			}
		}

		/// <summary>
		/// Full production cost of the structure once it is built anywhere in the empire, otherwise
		/// 0; progress under construction does not count. A finished building costing 2000 adds
		/// 2000 × 1000 = 2,000,000 to the scientific part with the default factor.
		/// </summary>
		public float GetTechVictoryBuildingProgress (string structureKey)
		{
			float ProductionPointsCost = 0;
			if (this.HasBuiltStructure (structureKey)) {
				ColonyStructureType buildingReference = SerializedData<ColonyStructureType>.Get (structureKey);
				ProductionPointsCost += buildingReference.GetProductionCost (universe);
			}
			return ProductionPointsCost;
		}

		/// <summary>
		/// Speed of the first non-obsolete colonizing blueprint in knownBlueprints, times 1 plus
		/// the travel-speed perk; a perk of 0.25 turns speed 4 into 5. Returns -1 when no such
		/// blueprint exists.
		/// </summary>
		public float GetColonyTravelSpeed ()
		{
			List<ShipBlueprint> bps = knownBlueprints.Where (m => m.CanColonize () && !m.IsObsolete ()).ToList ();
			if (bps.Count == 0)
				return -1;

			float shipImprovementsLoveAlkaris = 1 + (float)GetRacialPerkValue ("perk_ship_improvements_travel_speed_bonus");

			return bps.First ().GetTravelSpeed () * shipImprovementsLoveAlkaris;
		}

		/// <summary>
		/// Independents that have this empire as their protector.
		/// </summary>
		public List<IndependentCivilization> GetAlliedIndependentCivilizations ()
		{
			List<IndependentCivilization> civs = new List<IndependentCivilization> ();
			foreach (IndependentCivilization civ in knownIndependentCivilizations) {
				if (civ.GetProtector () != null && civ.GetProtector ().ID == this.ID)
					civs.Add (civ);
			}
			return civs;
		}

		/// <summary>
		/// For each of the three victory buildings, adds the full production cost if built,
		/// otherwise the progress of the first colony found building it; a second colony building
		/// the same structure is not counted.
		/// </summary>
		public float GetTechVictoryBuildingsProgress ()
		{
			//Amount of production invested in victory buildings
			float ProductionPointsCost = 0;
			ColonyStructureType tempBuildingReference;
			if (this.HasBuiltStructure ("structure_scientific_victory_1")) {
				tempBuildingReference = SerializedData<ColonyStructureType>.Get ("structure_scientific_victory_1");
				ProductionPointsCost += tempBuildingReference.GetProductionCost (universe);
			} else {
				foreach (Colony colony in colonies) {
					if (colony.GetCurrentProductionBuildable () != null && colony.GetCurrentProductionBuildable ().GetIdentifierAsString () == "structure_scientific_victory_1") {
						ProductionPointsCost += colony.GetProductionProgress ();
						break;
					}
				}
			}
			if (this.HasBuiltStructure ("structure_scientific_victory_2")) {
				tempBuildingReference = SerializedData<ColonyStructureType>.Get ("structure_scientific_victory_2");
				ProductionPointsCost += tempBuildingReference.GetProductionCost (universe);
			} else {
				foreach (Colony colony in colonies) {
					if (colony.GetCurrentProductionBuildable () != null && colony.GetCurrentProductionBuildable ().GetIdentifierAsString () == "structure_scientific_victory_2") {
						ProductionPointsCost += colony.GetProductionProgress ();
						break;
					}
				}
			}
			if (this.HasBuiltStructure ("structure_scientific_victory_3")) {
				tempBuildingReference = SerializedData<ColonyStructureType>.Get ("structure_scientific_victory_3");
				ProductionPointsCost += tempBuildingReference.GetProductionCost (universe);
			} else {
				foreach (Colony colony in colonies) {
					if (colony.GetCurrentProductionBuildable () != null && colony.GetCurrentProductionBuildable ().GetIdentifierAsString () == "structure_scientific_victory_3") {
						ProductionPointsCost += colony.GetProductionProgress ();
						break;
					}
				}
			}
			return ProductionPointsCost;
		}

		/// <summary>
		/// True when any colony already has a structure with this key.
		/// </summary>
		public bool HasColonyStructureBuilding (string colonyStructureKey)
		{
			return this.colonies.Any (m => m.structures.Any (n => n.key == colonyStructureKey));
		}

		/// <summary>
		/// Adds the production progress of every colony whose current build is this structure, so
		/// parallel builds add up.
		/// </summary>
		public float GetColonyStructureBuildingProgress (string structureKey)
		{
			float ProductionPointsCost = 0;

			foreach (Colony colony in colonies) {
				if (colony.GetCurrentProductionBuildable () != null) {
					if (colony.GetCurrentProductionBuildable () is ColonyStructureType) {
						ColonyStructureType b = colony.GetCurrentProductionBuildable () as ColonyStructureType;
						if (b.key == structureKey) {
							ProductionPointsCost += colony.GetProductionProgress ();
						}
					}
				}
			}
			return ProductionPointsCost;
		}

		/// <summary>
		/// Determines whether this instance can reach the specified civilization.
		/// </summary>
		/// <returns><c>true</c> if this instance can reach the specified civ; otherwise, <c>false</c>.</returns>
		/// <param name="civ">Civ.</param>
		public bool CanReachCivilization (MajorCivilization civ)
		{
			// Takes only the first of this empire's colonies in each star.
			foreach (Colony myColony in GetColonizedStars().Select(m=> m.GetColonies(this).First())) {
				foreach (Star s in civ.GetColonizedStars ()) {
					if (universe.CanTravelTo (myColony.ColonizedPlanet, s, this))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Capitals of living independents that this empire protects act as extra scanners; the
		/// first one that sees the target becomes seenBy, otherwise the base visibility decides.
		/// </summary>
		protected override bool IsPositionVisible (IPositionDetectable detectable, out IPositionScanner seenBy)
		{
			seenBy = null;
			foreach (IndependentCivilization ic in knownIndependentCivilizations) {
				if (!ic.IsAlive)
					continue;
				if (!ic.IsProtector (this))
					continue;
				if (ic.capitalColony == null)
					continue;
				if (ic.CapitalColony.DetectPosition (detectable)) {
					seenBy = ic.CapitalColony;
					return true;
				}
			}
			return base.IsPositionVisible (detectable, out seenBy);
		}

		public int GetDestroyedCivilizations ()
		{
			int destroyedCiv = 0;
			foreach (MajorCivilization civ in universe.MajorCivilizations) {
				if (civ.destroyedBy == this.ID)
					destroyedCiv++;
			}
			return destroyedCiv;
		}

		/// <summary>
		/// Builds a fresh Score from the current empire and universe state; OnPostTurn and PostInit
		/// cache it, and the struct fields explain each value.
		/// </summary>
		public Score CalculateScore ()
		{
			Score score;
			score = new Score ();
			score.perkMultiplier = 1;
			score.credits = (int)billionCredits;
			score.research = this.research.completedResearch.Count (t => !t.isTechTreeRoot);
			score.population = (int)GetTotalPopulation ();
			score.exterminatedRaces = GetDestroyedCivilizations ();
			score.groundArmy = GetTotalMarines ();
			score.buildings = (int)GetTotalBuildingValue ();
			score.discoveredPlanets = GetDiscoveredPlanetCount ();
			// Counts once, however many guardians exist.
			score.guardianDefeated = (this.research.GetTechState (SerializedData<Technology>.Get ("technode_orion_reward")) == TechState.STATE_COMPLETED) ? 1 : 0;
			score.totalColonies = universe.objects.Values.Count (c => c is Colony && !c.IsDeleted ());

			score.colonies = colonies.Count;
			score.fleet = (int)Math.Floor (GetFleetValue ());
			score.marketShare = universe.GetGSMSharesPercentage (this);
			score.gdpShare = universe.GetGEOPercentage (this);
			score.gdp = GetInterstellarStockExchange ().GetGDP ();
			score.gmfShares = GetInterstellarStockExchange ().gmfShares;
			score.firepower = this.GetMilitaryRating ();
			float researchPoints = this.research.GetTotalAccumulatedResearchPoints ();
			if (this.research.GetTechState (SerializedData<Technology>.Get ("technode_orion_reward")) == TechState.STATE_COMPLETED) {
				// Reward technologies are granted, not researched, so their cost is taken back out
				// of research points.
				researchPoints -= (int)SerializedData<Technology>.Get ("technode_orion_reward").GetCost (universe);
			}
			if (this.research.GetTechState (SerializedData<Technology>.Get ("technode_antarans_portal")) == TechState.STATE_COMPLETED) {
				researchPoints -= (int)SerializedData<Technology>.Get ("technode_antarans_portal").GetCost (universe);
			}
			score.researchPoints = researchPoints;

			score.techBuilding1 = this.GetTechVictoryBuildingProgress ("structure_scientific_victory_1");
			score.techBuilding2 = this.GetTechVictoryBuildingProgress ("structure_scientific_victory_2");
			score.techBuilding3 = this.GetTechVictoryBuildingProgress ("structure_scientific_victory_3");

			score.antaranRelicProgress = GetTotalAntaranRelicProgress();
			score.antaranPortalProgress = GetAntaranPortalProgress();
			
			// Each protected independent gives its citizen count plus the base council votes; two
			// with 5 and 3 citizens give 8 plus twice the base.
			score.minorCivVotes = 0;
			foreach (IndependentCivilization ic in universe.IndependentCivilizations) {
				if (ic.GetProtector () == this)
					score.minorCivVotes += ic.Colonies.Sum (m => m.Citizens.Count ()) + IndependentCivilization.GALACTIC_COUNCIL_BASE_VOTES;				
			}

			// added for score calc modifier:
			score.productionSpeed = universe.productionSpeed.multiplier;
			score.populationGrowthSpeed = universe.populationGrowthSpeed.value;
			score.researchSpeed = universe.researchSpeed.multiplier;
			score.gameTurn = universe.turn;
			score.planetCount = universe.GetPlanetCount();
			score.gameDifficulty = universe.difficulty;
			return score;
		}

		/// <summary>
		/// Sums the blueprint production cost of every ship in every fleet.
		/// </summary>
		private float GetFleetValue () {
			float val = 0f;
			foreach (Fleet f in fleets) {
				foreach (var s in f.Ships) {
					val += s.blueprint.GetProductionCost (universe);
				}
			}
			return val;
		}

		/// <summary>
		/// Returns the score cached at the last OnPostTurn or PostInit, not a fresh calculation.
		/// </summary>
		public Score GetScore ()
		{
			return currentScore;
		}

		internal override void ForceMoveFleets ()
		{
			base.ForceMoveFleets ();
		}

		/// <summary>
		/// Stores the credits before anything of this turn changes them, for ProcessBalance.
		/// Auto-exploration runs here only for human players.
		/// </summary>
		internal override void OnPreTurn ()
		{
			startingBillionCredits = this.billionCredits;
			base.OnPreTurn ();
			if (player != null && player.type == PlayerType.Player) {
				RunAutoExplore ();
			}
		}

		/// <summary>
		/// Order matters: diplomacy and agents first, then the training countdown and possible
		/// spawn, the credit mark, Antaran progress, the base turn, and espionage last so missions
		/// see this turn's state.
		/// </summary>
		internal override void OnTurn()
		{
			if (tutorials.ShouldShowAgain ("advice_independent_planet")) {
				// The advice points at the main colony of the first living known independent.
				if (knownIndependentCivilizations.Any(i => i.IsAlive))
					tutorials.ShowAdvice ("advice_independent_planet", -1, knownIndependentCivilizations.Where (i => i.IsAlive).FirstOrDefault ().GetMainColony ().Placement.ID);
			}
			diplomacy.OnTurn();
			for(int i = 0; i < agentPool.Count; i++)
				agentPool[i].OnTurn();
			Colony spyCenter = GetSpyCenterLocation();
			// Counts down every turn; training of 15 turns spawns on the fifteenth OnTurn, when
			// the value reaches exactly 0.
			turnsToSpawn--;
			// With one major empire left, espionage has no targets, so every agent is deleted.
			if(universe.LiveMajorCivs.Count == 1)
			{
				if(agentPool.Count > 0)
				{
					for(int i = agentPool.Count - 1; i >= 0; i--)
						agentPool[i].Delete();
					agentPool.Clear();
				}
			}
			else if(spyCenter != null && agentPool.Count < MAXIMUM_SPY_COUNT && turnsToSpawn == 0)
				GenerateAgent(spyCenter);

			// GetEarnedCredits measures credit change from this point.
			lastBillionCredits = billionCredits;

			ProcessAntaranRelicResearch ();
			ProcessAntaranPortalProgress ();

			base.OnTurn();
			UpdateEspionage();
		}

		/// <summary>
		/// For player and AI empires, scraps one item per pass until credits are non-negative; if
		/// nothing useful is left, credits are set to 0. Then survival, notifications, turn-based
		/// advice, the cached score and the diplomacy discount rates are processed, in that order,
		/// before the base post-turn.
		/// </summary>
		internal override void OnPostTurn()
		{
			if (player != null) {
				if (player.type == PlayerType.Player || player.type == PlayerType.AI) {

					while (billionCredits < 0)
					{
						if (!RecoverDeficitFromHigh ()) {
							Debug.Log ("The game cannot recover from deficit, you are losing too much credits and have nothing left to scrap!!");
							this.billionCredits = 0;
							break;
						}
					}
				}
			}

			// Runs after scrapping so a starving empire is judged on its final state.
			CheckSurvival (null, Settlement.LostReason.Starved);
			UpdateNotifications();

			if (universe.turn == 29)
				tutorials.ShowAdvice ("advice_morale_general");
			if (universe.turn == 19)
				tutorials.ShowAdvice ("advice_taxes");

			if (universe.turn == diplomacy.diplomacyAdvisorTurn)
				tutorials.ShowAdvice("advice_diplomacy");

			// Computed after this turn's changes, so GetScore during the next turn shows the end
			// of this one.
			currentScore = CalculateScore ();
			diplomacy.ApplyDiscountRateOathBreakerScore();
			diplomacy.ApplyDiscountRateWarmongerScore();
            base.OnPostTurn();
		}

		/// <summary>
		/// Upkeep values are negative, so income plus upkeep is the net change; a negative net
		/// triggers the deficit advice.
		/// </summary>
		public override void CheckDeficit() {
			float constraint = CalculateTotalIncome() + CalculateTotalUpkeep();
			if (constraint < 0) { 
				tutorials.ShowAdvice("advice_deficit");
			}
		}

		/// <summary>
		/// Projects the start-of-turn credits plus this turn's net; if the result is negative,
		/// agents are dismissed first so their upkeep is gone before the base balance runs.
		/// Starting with 10 and a net of -15 gives a deficit of -5.
		/// </summary>
		public override void ProcessBalance() {
			float constraint = CalculateTotalIncome() + CalculateTotalUpkeep();
			if (startingBillionCredits + constraint < 0) {
				FireAgentsToRecover (startingBillionCredits + constraint);
			}
			base.ProcessBalance ();
		}

		/// <summary>
		/// Dismisses agents from cheapest maintenance upward until the deficit is covered or none
		/// remain; agents costing 2, 3 and 4 against -5 dismiss the 2 (leaving -3) and the 3
		/// (leaving 0) and keep the 4.
		/// </summary>
		private void FireAgentsToRecover (float deficit) {
			var colTemp = this;
			// A sorted copy, because DismissAgent removes from agentPool itself.
			List<SpyAgent> iter = agentPool.OrderBy (agent => agent.GetMaintenanceCost()).ToList();
			while (agentPool.Count > 0 && deficit < 0) {
				deficit += iter.First().GetMaintenanceCost();
				Client.UCPLog (iter.First().Name + " dismissed to recover from deficit");
				AppendNotification (new NotificationItemScrapped (this, iter.First().Name, colTemp.Name, NotificationItemScrapped.ScrapType.STRUCTURE), -1);
				this.DismissAgent(iter.First().ID);
				iter.RemoveAt (0);
			}
		}
			
		/// <summary>
		/// Research from colonies is scaled by SABOTAGE_RESEARCH_MODIFIER while a sabotage effect
		/// from any empire is active.
		/// </summary>
		protected override float GetColonialResearchOutput (List<PlagueEvent> plagueEventsForCiv, List<SupernovaEvent> supernovaEventsForCiv)
		{
			float result = base.GetColonialResearchOutput (plagueEventsForCiv, supernovaEventsForCiv);

			//Counter Espionage
			if (HasEffect (MissionEffect.SabotateResearch))
				result *= SABOTAGE_RESEARCH_MODIFIER;

			return result;
		}

		/// <summary>
		/// The same sabotage factor for research from node developments.
		/// </summary>
		protected override float GetDevelopmentResearchOutput (List<SupernovaEvent> supernovaEventsForCiv)
		{
			float result = base.GetDevelopmentResearchOutput (supernovaEventsForCiv);

			//Counter Espionage       
			if (HasEffect(MissionEffect.SabotateResearch))
				result *= SABOTAGE_RESEARCH_MODIFIER;

			return result;
		}

		/// <summary>
		/// Scraps one item to ease a deficit and says whether it found one. When fleet support is
		/// exceeded it first scraps the cheapest ship for its scrap value, or else a scrappable
		/// structure that provides ships. Otherwise, or when no such structure exists, it scraps a
		/// scrappable structure chosen mainly by higher maintenance.
		/// </summary>
		private bool RecoverDeficitFromHigh()
		{
			Settlement bioModCol = null;
			ColonyStructureType bioToScrap = null;
			List<ColonyStructureType> scrappable = null;

			// Support plus support cost below 0 means fleets cost more than the empire can
			// support.
			if (CalculateFleetSupport(true) + CalculateTotalFleetSupportCost() < 0) {
				if (fleets.Count > 0) {
					// find smallest scrappable ship
					Fleet scrappableFleet = null;
					Ship scrappableShip = null;
					foreach (Fleet f in fleets) {
						if (f.IsDeleted ())
							continue;
						
						foreach (Ship s in f.Ships) {
							if (s.IsDeleted ())
								continue;
							
							// Strict comparison keeps the first cheapest ship on ties.
							if (scrappableShip == null || s.blueprint.GetProductionCost(universe) < scrappableShip.blueprint.GetProductionCost(universe)) {
								scrappableFleet = f;
								scrappableShip = s;
							}
						}
					}

					// Delete the ship
					if (scrappableShip != null) {
						AppendNotification (new NotificationItemScrapped (this, scrappableShip.blueprint.GetName(), scrappableFleet.orbiting != null ? (scrappableFleet.orbiting as CelestialBody).Name : string.Empty, NotificationItemScrapped.ScrapType.SHIP), -1);
						if (player != null) {
							if (player.type == PlayerType.AI || player.automaticPlay) {
								if (!universe.IsServer)
									Client.Log ("Scrapping " + scrappableShip.blueprint.GetName () + " on " + Name + " AI. Obtained " + scrappableShip.blueprint.GetScrapValue() + " BCs.");
							}
						}

						// Credits the scrap value before the ship is destroyed.
						this.billionCredits += scrappableShip.blueprint.GetScrapValue ();
						scrappableFleet.DestroyShip(scrappableShip, this, Fleet.DestroyReason.Scrap);
						return true;
					}
				}

				// You are in a pickle, there are no ships left to scrap
				foreach (Colony colony in colonies) {
					// Only structures with a ship template affect fleet support here.
					scrappable = (colony.GetStructures().Where(s => s.shipTemplate != null).ToList());
					foreach (ColonyStructureType structure in scrappable) {
						if (!structure.CanBeScrapped())
							continue; 

						// Candidates are compared on fleet support bonus, production cost and
						// founding turn; colonies are checked before node developments.
						if (bioToScrap == null || structure.fleetSupportBonus < bioToScrap.fleetSupportBonus || colony.GetProductionCost(structure) < bioModCol.GetProductionCost(bioToScrap) || (colony.GetProductionCost(structure) == bioModCol.GetProductionCost(bioToScrap) && colony.TurnOfFoundation > bioModCol.TurnOfFoundation)) {
							bioModCol = colony;
							bioToScrap = structure;
						}
					}
				}
				foreach (NodeDevelopment development in developments) {
					scrappable = (development.GetStructures ().Where (s => s.shipTemplate != null).ToList ());
					foreach (ColonyStructureType structure in scrappable) {
						if (!structure.CanBeScrapped ())
							continue;

						if (bioToScrap == null || structure.fleetSupportBonus < bioToScrap.fleetSupportBonus || development.GetProductionCost (structure) < bioModCol.GetProductionCost (bioToScrap) || (development.GetProductionCost (structure) == bioModCol.GetProductionCost (bioToScrap) && development.TurnOfFoundation > bioModCol.TurnOfFoundation)) {
							bioModCol = development;
							bioToScrap = structure;
						}
					}
				}
				if (bioToScrap != null) {
					if (player != null && player.type == PlayerType.AI) {
						Debug.Log ("Scrapping " + bioToScrap.GetName () + " on " + Name + " AI");
					}
					AppendNotification (new NotificationItemScrapped (this, bioToScrap.GetName (), bioModCol.Placement.Name, NotificationItemScrapped.ScrapType.STRUCTURE), -1);
					bioModCol.ScrapStructure (bioToScrap.key);
					return true;
				}
			}
				
			// There is also deficit from structures upkeep, so scrap the cheapest highest upkeep structures
			bioModCol = null;
			bioToScrap = null;
			foreach (Colony colony in colonies) {
				scrappable = colony.GetStructures();
				foreach (ColonyStructureType structure in scrappable) {
					if (!structure.CanBeScrapped ())
						continue;

					// Higher maintenance saves more per turn, so it is preferred; founding turn
					// breaks ties between equal maintenance.
					if (bioToScrap == null || structure.fleetSupportBonus < bioToScrap.fleetSupportBonus || structure.GetMaintenanceCost() > bioToScrap.GetMaintenanceCost() || (structure.GetMaintenanceCost() == bioToScrap.GetMaintenanceCost() && colony.TurnOfFoundation > bioModCol.TurnOfFoundation)) {
						bioModCol = colony;
						bioToScrap = structure;
					}
				}
			}
			foreach (NodeDevelopment development in developments) {
				scrappable = development.GetStructures ();
				foreach (ColonyStructureType structure in scrappable) {
					if (!structure.CanBeScrapped ())
						continue;

					if (bioToScrap == null || structure.fleetSupportBonus < bioToScrap.fleetSupportBonus || structure.GetMaintenanceCost () > bioToScrap.GetMaintenanceCost () || (structure.GetMaintenanceCost () == bioToScrap.GetMaintenanceCost () && development.TurnOfFoundation > bioModCol.TurnOfFoundation)) {
						bioModCol = development;
						bioToScrap = structure;
					}
				}
			}
			// false makes OnPostTurn give up and set credits to 0.
			if (bioToScrap == null) {
				Debug.Log ("You are in a pickle, there are no ships or structures left to scrap that would help you!");
				return false;
			}

			if (player != null && player.type == PlayerType.AI) {
				Debug.Log ("Scrapping " + bioToScrap.GetName() + " on " + Name + " AI");
			}
			AppendNotification (new NotificationItemScrapped (this, bioToScrap.GetName(), bioModCol.Placement.Name, NotificationItemScrapped.ScrapType.STRUCTURE), -1);
			bioModCol.ScrapStructure (bioToScrap.key);
			return true;
		}

		/// <summary>
		/// Applies this empire's own actions after the base class: flags, queue visibility, spy
		/// training, dismissal, rally points and debug cheats.
		/// </summary>
		public override void RunAction (GameAction action)
		{
			base.RunAction (action);
			switch (action.actionType) {
				case ActionType.FlagPlanet:
				{
					ActionFlagPlanet castedAction = (ActionFlagPlanet)action;
					Planet planet = (Planet)universe.GetObject(castedAction.planetID);
					// Unsettled or foreign planets are flagged as planets; own colonies are
					// flagged as colonies.
					if (planet.Colony == null || planet.Colony.Owner != this)
					{
						flaggedPlanets.Add(planet);
					}
					else if (planet.Colony != null && planet.Colony.Owner == this)
					{
						flaggedColonies.Add(planet.Colony);
					}
				}
				break;
				case ActionType.UnflagPlanet:
				{
					ActionUnflagPlanet castedAction = (ActionUnflagPlanet)action;
					// Unflagging removes from both lists, so it works whichever kind was flagged.
					Planet planet = (Planet)universe.GetObject(castedAction.planetID);
					flaggedPlanets.Remove(planet);
					if (planet.Colony != null)
						flaggedColonies.Remove(planet.Colony);
				}
				break;
				case ActionType.VisibleQueue:
				{
					ActionVisibleQueue castedAction = (ActionVisibleQueue)action;
					visibleQueue = castedAction.visibleQueue;
				}
				break;
				case ActionType.TrainSpy:
				{
					ActionTrainSpy castedAction = (ActionTrainSpy)action;
					// Training starts only when none is running and the cost can be paid; the cost
					// is charged at once.
					if(!IsTrainingAgent() && CanAffordAgent())
					{
						turnsToSpawn = GetAgentSpawnRate();
						billionCredits -= GetAgentTrainingCost();
						if(IsLocal())
							universe.DispatchMessage(new MessageOnSpyTrainingStarted(this.ID));
					}
				}
				break;
				case ActionType.CancelSpyTraining:
				{
					ActionCancelSpyTraining castedAction = (ActionCancelSpyTraining)action;
					if(IsTrainingAgent())
					{
						// Cancelling only resets the counter; the cost paid at start is not
						// returned here.
						turnsToSpawn = -1;
						if(IsLocal())
						{
							universe.DispatchMessage(new MessageOnSpyTrainingStarted(this.ID));
							universe.DispatchMessage(new MessageRefreshEspionage(this.ID));
						}
					}
				}
				break;
				case ActionType.DismissSpy:
				{
					ActionDismissSpy castedAction = (ActionDismissSpy)action;
					DismissAgent(castedAction.agentID);
				}
				break;
				case ActionType.RallyPoint: {
					var castedAction = (ActionRallyPoint)action;
					// navID -1 clears the chosen rally point.
					NavigationNode rallyPoint = castedAction.navID == -1 ? null : (NavigationNode)universe.GetObject (castedAction.navID);
					if (castedAction.fleetRoute) {
						lastFleetDestination = rallyPoint;
					} else {
						lastPlanetDestination = rallyPoint;
					}
				} break;
				case ActionType.CheatVisitAll: {
					ucpCheatISeeAll ();
					break;
				}
				case ActionType.CheatCredits: {
					ucpCheatMoola();
					break;
				}
				case ActionType.CheatResearch: {
					ucpCheatEureka();
					break;
				}
			}
		}

		/// <summary>
		/// Deletes the agent and removes it from the pool if found; the empire refresh message is
		/// sent even when the ID matches no agent.
		/// </summary>
		private void DismissAgent (int agentID) {
			var colTemp = this;
			SpyAgent agent = agentPool.Find(spy => spy.ID == agentID);
			if (agent != null)
			{
				agent.Delete();
				agentPool.Remove(agent);
				if(IsLocal())
					universe.DispatchMessage(new MessageRefreshEspionage(this.ID));
			}
			universe.DispatchMessage(new MessageRefreshEmpire(colTemp.ID));
		}

		/// <summary>
		/// After the base handling, resets this empire's espionage unlocks for the colony, fires
		/// the alien-citizen achievement, removes the planet from every major empire's flags, and
		/// fires the colonize-system achievement when this is the empire's only colony in that
		/// star.
		/// </summary>
		public override void OnColonyOwned (Colony newColony)
		{
			base.OnColonyOwned ( newColony);
			ResetEspionageProgress( newColony.ID);
			if (newColony.HasAlienPopulation)
				OnAchievementEvent (AchievementEventType.ALIEN_CITIZEN, 1);
			foreach (MajorCivilization mj in universe.MajorCivilizations)
				mj.flaggedPlanets.Remove (newColony.ColonizedPlanet);
			if (!newColony.ColonizedPlanet.GetStar ().planets.Any (p => p != newColony.ColonizedPlanet && p.HasColony (this))) {
				OnAchievementEvent (AchievementEventType.COLONIZE_SYSTEM, 1);
			}
		}

		/// <summary>
		/// Agents without an assignment at the lost planet retreat; agents on missions stay.
		/// </summary>
		public override void OnColonyLost (Colony col, Settlement.LostReason reason, List<Fleet> attackerFleets)
		{
			base.OnColonyLost (col, reason, attackerFleets);
			flaggedColonies.Remove (col);

			for (int i = 0; i < agentPool.Count; i++)
			{
				if (agentPool[i].CurrentColonyLocation == col.ColonizedPlanet && agentPool[i].CurrentAssignment == null) {
					agentPool[i].Retreat();
				}
			}
		}

		/// <summary>
		/// Only records the achievement event; no base call is made.
		/// </summary>
		public override void OnWarDeclaration (Civilization against)
		{
			OnAchievementEvent (AchievementEventType.DECLARE_WAR, 1);
		}

		/// <summary>
		/// AI empires vote on the server; a local human empire gets the council screen, with true
		/// when no vote has yet taken place.
		/// </summary>
		public override void RequestVote ()
		{
			if (universe.IsServer && HasAIPlayer ()) {
				universe.GetAIPlayerFor (this).VoteForCouncil (universe.galacticCouncil);
			} else if (IsLocal () && !HasAIPlayer ()) {
				universe.DispatchMessage (new MessageGalacticCouncil (universe.galacticCouncil.lastVoteDate == -1));
			}
		}

		/// <summary>
		/// Uber biomes never count, and each other biome fires the achievement once.
		/// </summary>
		public void TrackColonyBiome (Planet planet)
		{
			if (!planet.biome.isUberBiome && !colonizedBiomes.Contains (planet.biome))
			{
				colonizedBiomes.Add (planet.biome);
				OnAchievementEvent (AchievementEventType.NEW_COLONIZED_BIOME, 1);
			}
		}

		/// <summary>
		/// Applies the side effects of newly unlocked technology achievements: deep scans, rebuilt
		/// production grids, updated worker output, a new scanner range, or missions marked dirty
		/// so their risk is rolled again.
		/// </summary>
		public override void OnAchievementUnlocked (TechAchievement achievement)
		{
			if (achievement.key == "techachievement_deep_scanner")
			{
				foreach (Fleet f in fleets)
					f.DeepScanOrbit ();
			}
			else if (achievement.key == "techachievement_advanced_city_planning" || achievement.key == "techachievement_biomorphic_fungi")
			{
				for (int i = 0; i < colonies.Count; i++)
					colonies [i].ColonizedPlanet.GenerateProductionGrid (true);
			}
			else if (achievement.key == "techachievement_virtual_reality_network")
			{
				for (int i = 0; i < colonies.Count; i++)
					colonies [i].UpdateWorkersProduction (true);
			}
			else if (achievement.key == "techachievement_hyperspace_sensors" || achievement.key == "techachievement_tachyon_scanner" || achievement.key == "techachievement_neutron_scanner" || achievement.key == "techachievement_space_scanner")
			{
				// Range is recomputed from all scanner achievements, then visibility is refreshed
				// to match.
				baseScannerRange = CalculateBaseScannerRange ();
				UpdateOverallVisibility ();
			}
			else if (achievement.key == "techachievement_neural_scanner" || achievement.key == "techachievement_psionics" || achievement.key == "techachievement_omnitron")
			{
				foreach (Colony colony in colonies)
					colony.FlagAllMissionsDirty();
			}
			else if (achievement.key == "techachievement_telepathic_training" || achievement.key == "techachievement_stealth_suit")
			{
				// Marking an assignment dirty makes its mission risk be rolled again with the new
				// bonuses.
				foreach (SpyAgent agent in agentPool)
				{
					if (agent.CurrentAssignment != null && agent.CurrentAssignment.MissionType != null)
						agent.CurrentAssignment.IsDirty = true;
				}
			}
			else if (achievement.key == "techachievement_cyber_security_link")
			{
				foreach (SpyAgent agent in agentPool)
				{
					agent.OnCyberLinkAcquired();
					if (agent.CurrentAssignment != null && agent.CurrentAssignment.MissionType != null)
						agent.CurrentAssignment.IsDirty = true;
				}
				foreach (Colony colony in colonies)
					colony.FlagAllMissionsDirty();
			}
		}

		/// <summary>
		/// SCANNER_RANGE_BASE plus the four scanner technology values.
		/// </summary>
		public float CalculateBaseScannerRange ()
		{
			float val = SCANNER_RANGE_BASE;
			val += GetAchievementValue ("techachievement_hyperspace_sensors");
			val += GetAchievementValue ("techachievement_tachyon_scanner");
			val += GetAchievementValue ("techachievement_neutron_scanner");
			val += GetAchievementValue ("techachievement_space_scanner");
			return val;
		}

		public override float GetBaseScannerRange ()
		{
			return baseScannerRange;
		}

		/// <summary>
		/// Keeps, per scanner ID, the set of fleets already seen, dropping fleets that leave range.
		/// It returns at most one newly seen hostile fleet per call, within guardDetectionETA turns
		/// when that is positive, and one not already reported this turn through the shared set.
		/// </summary>
		private Fleet CheckThreatFleetDetection (ref HashSet<int> threateningDetectedFleetsInTurn, IPositionScanner scanner)
		{
			Fleet fleet = null;
			// The per-scanner list is created when missing or null.
			if (!detectedFleetsByScanner.ContainsKey (scanner.GetID ())) {
				detectedFleetsByScanner.Add (scanner.GetID (), new List<Fleet> ());
			}
			List<Fleet> previouslyDetectedFleets = detectedFleetsByScanner [scanner.GetID ()];
			if (previouslyDetectedFleets == null) {
				detectedFleetsByScanner [scanner.GetID ()] = new List<Fleet> ();
				previouslyDetectedFleets = detectedFleetsByScanner [scanner.GetID ()];
			}
			foreach (Fleet f in GetFleetsInVisibilityRange())
			{
				if (f.owner.ID == ID)
					continue;
				
				bool isInRange = scanner.DetectPosition(f);
				if (isInRange && !previouslyDetectedFleets.Contains(f))
				{
					previouslyDetectedFleets.Add (f);
					// Once a threat is found, the loop still runs so the memory of every fleet is
					// updated.
					if (fleet != null)
						continue;
					if (!f.owner.IsHostileTo (this))
						continue;
					NavigationNode n = scanner.GetCurrentNavigationNode ();
					if (n == null)
						continue;
					if (guardDetectionETA > 0 && f.GetETAToNode (n) > guardDetectionETA)
						continue;
					//Already detected. Ignore it
					if (threateningDetectedFleetsInTurn.Contains (f.ID))
						continue;
					// Recorded in the set shared across this pass, so another scanner will not
					// report the same fleet.
					threateningDetectedFleetsInTurn.Add (f.ID);
					fleet = f;
				}
				else if (!isInRange && previouslyDetectedFleets.Contains(f))
					previouslyDetectedFleets.Remove(f);					
			}
			return fleet;
		}

		/// <summary>
		/// Checks every fleet and then every colony as a scanner, sharing one set so each hostile
		/// fleet is reported at most once per pass. A fleet scanner reports only while it is
		/// asleep.
		/// </summary>
		private void RefreshVisibleThreateningFleetNotifications ()
		{
			Fleet fleet = null;
			HashSet<int> threateningDetectedFleetsInTurn = new HashSet<int> ();
			foreach (Fleet f in fleets)
			{
				fleet = CheckThreatFleetDetection (ref threateningDetectedFleetsInTurn, f);
				if (fleet != null && f.CheckStatusAll(FleetStatus.Sleep)) {
					// space monster and orion guardian should never trigger a threat- there is code that raises raisealert flag 
					// when they are detected then disables the notification for a bit.
					if (fleet.owner is MonsterCivilization || fleet.owner is OrionCivilization) {
						Client.UCPLog ("ignoring Monster/Orion fleet from fleet detection");
					} else {
						AppendNotification (new NotificationThreateningFleetDetected (universe, fleet, f), -1);
					}
				}
			}
			foreach (Colony c in colonies)
			{
				fleet = CheckThreatFleetDetection (ref threateningDetectedFleetsInTurn, c);
				if (fleet != null) {
					if (fleet.owner is MonsterCivilization || fleet.owner is OrionCivilization) {
						Client.UCPDebugLog ("ignoring Monster/Orion fleet from colony detection", "Fleet");
					} else {
						AppendNotification (new NotificationThreateningFleetDetected (universe, fleet, c), -1);
					}
				}
			}
		}

		//Handle maintenance of spy agents
		public override float CalculateUpKeep ()
		{
			// Agent upkeep is negative and is added to the base upkeep.
			return base.CalculateUpKeep () + CalculateAgentUpkeep ();
		}

		/// <summary>
		/// Negative sum of agent maintenance: three agents costing 2 each give -6.
		/// </summary>
		public float CalculateAgentUpkeep ()
		{
			float total = 0f;
			foreach (SpyAgent s in agentPool) {
				total -= s.GetMaintenanceCost ();
			}
			return total;
		}

		/// <summary>
		/// True when any agent has infiltrated the given empire.
		/// </summary>
		public bool IsEmpireInfiltrated (int empireID)
		{
			bool isInfiltrated = false;

			foreach(SpyAgent agent in agentPool)
			{
				if (agent.GetInfiltratedEmpireID() == empireID)
				{
					isInfiltrated = true;
					break;
				}
			}

			return isInfiltrated;
		}

		public bool IsColonyInfiltrated (int colonyID)
		{
			bool isInfiltrated = false;

			foreach (SpyAgent agent in agentPool)
			{
				if (agent.GetInfiltratedColonyID() == colonyID)
				{
					isInfiltrated = true;
					break;
				}
			}

			return isInfiltrated;
		}

		/// <summary>
		/// Adds a new agent, consumes the training slot by resetting the countdown to -1, notifies,
		/// refreshes the spy centre's planet view and reports idle agents, the new one included.
		/// </summary>
		public void GenerateAgent(Colony spyCenter)
		{
			agentPool.Add(new SpyAgent(this, agentIndex));
			agentIndex++;
			turnsToSpawn = -1;
			AppendNotification(new NotificationSpyRecruited(universe, agentPool.Last()), -1);
			universe.DispatchMessage( new MessageOnPlanetSpiesChanged( spyCenter.Placement as Planet, this));
			tutorials.ShowAdvice("advice_spy_ready");
			ReportIdleAgents();
		}
		
		/// <summary>
		/// Files the mission under the empire that runs it, creating the list on first use.
		/// </summary>
		public void OnMissionBegun(Mission newMission)
		{
			if (!localEspionageMissions.ContainsKey(newMission.alegiance))
				localEspionageMissions.Add(newMission.alegiance, new List<Mission>());
			localEspionageMissions[newMission.alegiance].Add(newMission);
		}

		/// <summary>
		/// Removes the mission everywhere it is tracked and drops an allegiance whose list becomes
		/// empty.
		/// </summary>
		public void OnMissionCancelled(Mission cancelledMission)
		{
			activeMissions.Remove(cancelledMission);
			if (localEspionageMissions.ContainsKey(cancelledMission.alegiance))
			{
				localEspionageMissions[cancelledMission.alegiance].Remove(cancelledMission);
				if (localEspionageMissions[cancelledMission.alegiance].Count == 0)
					localEspionageMissions.Remove(cancelledMission.alegiance);
			}
		}

		/// <summary>
		/// Rolls risk again for foreign missions inside this empire that are marked dirty and have
		/// a type; this empire's own missions are skipped.
		/// </summary>
		public void RerollDirtyMissions()
		{
			foreach(MajorCivilization alegiance in localEspionageMissions.Keys)
			{
				if (alegiance == this)
					continue;
				foreach (Mission m in localEspionageMissions[alegiance])
				{
					if (m.IsDirty && m.MissionType != null)
						RollSecurityAgainst(m);
				}
			}
		}

		/// <summary>
		/// Only missions lasting at least 3 turns can fail. The roll is seeded from turn plus
		/// mission ID, so every peer gets the same result; below the mission's risk it picks a fail
		/// turn from 1 to ETA-2. ETA 5 with risk 0.3 and roll 0.2 fails on turn 1, 2 or 3.
		/// </summary>
		private void RollSecurityAgainst(Mission newMission)
		{
			//Infiltrations units do not get detected
			if (newMission.alegiance != this && newMission.GetETA() - 1 > 1)
			{
				GameRandom random = this.GetRandom(universe.turn + newMission.ID);
				float roll = (float)random.NextDouble();

				float failCondition = newMission.GetMissionRisk();

				if (roll < failCondition)
				{
					newMission.turnOfFail = random.Next(1, newMission.GetETA() - 1);
				}
			}

			// Cleared even when no roll was made, so the mission is not rolled again until marked
			// dirty.
			newMission.IsDirty = false;
		}
		
		/// <summary>
		/// Sum of the three security technology values.
		/// </summary>
		public float GetTencologicSecurityBonus()
		{
			float val = 0;

			val += GetAchievementValue("techachievement_neural_scanner");
			val += GetAchievementValue("techachievement_psionics");
			val += GetAchievementValue("techachievement_omnitron");

			return val;
		}

		/// <summary>
		/// Technology security, plus BASE_SPY_SECURITY times the level of the first agent of each
		/// of this empire's own missions, capped at MAX_SPY_SECURITY. Agents at levels 2 and 1 give
		/// 3, capped to 0.5 by default.
		/// </summary>
		public float GetCounterEspionageBonus()
		{
			float bonus = GetTencologicSecurityBonus();
			float currentSecurity = 0;
			if (activeEffects.ContainsKey(this) && activeEffects[this].ContainsKey(MissionEffect.IncreaseSecurity)
				|| localEspionageMissions.ContainsKey(this) && localEspionageMissions[this].Count > 0)
			{
				// The security effect outlasts its missions: with none left, their list is gone.
				if (localEspionageMissions.ContainsKey(this))
				{
					foreach (Mission m in localEspionageMissions[this])
					{
						if (m.assignedAgents.Count <= 0)
							continue;
						currentSecurity += BASE_SPY_SECURITY * (m.assignedAgents[0].AgentLevel);
					}
				}
				bonus += Math.Min(currentSecurity, MAX_SPY_SECURITY);
			}
			return bonus;
		}

		/// <summary>
		/// Sum of empireSecurityBonus over every structure in every colony.
		/// </summary>
		public float GetEmpireStructureSecurityBonus()
		{
			float val = 0;
			
			//Make a list of all structures with a security bonus
			List<ColonyStructureType> spyStructures = new List<ColonyStructureType>();
			foreach (Colony c in colonies)
				spyStructures.AddRange(c.structures.Where(m => m.empireSecurityBonus != 0));

			foreach (ColonyStructureType current in spyStructures)
				val += current.empireSecurityBonus;

			return val;
		}

		/// <summary>
		/// Adds base security, leader bonus (a percentage, so 20 becomes 0.2), structure, average
		/// colony, counter-espionage and racial perk terms, then multiplies by the espionage
		/// difficulty multiplier.
		/// </summary>
		public float GetEmpireSecurity()
		{
			MajorCivilization e = this; 
			float val = BASE_EMPIRE_SECURITY;

			//Leader bonuses
			val += GetGeneralLeaderBonusValue (LeaderBonus.TYPE_SECURITY) / 100;

			//Structure Bonuses
			val += GetEmpireStructureSecurityBonus();

			//Average colony security levels
			val += GetAverageColonialSecurity();

			//Add level rates from tech
			val += GetCounterEspionageBonus();

			//Racial Perks
			val += (float)GetRacialPerkValue ("perk_counterespionage_leveling_rate");

			val *= e.GetDifficultyMultiplier (Civilization.DifficultyMultiplierType.ESPIONAGE);


			return val;
		}

		/// <summary>
		/// Mean of the colonies' local security values.
		/// </summary>
		public float GetAverageColonialSecurity()
		{
			float avg = 0f;
			foreach (Colony c in colonies)
				avg += c.GetLocalSecuirityValue();
			return avg / colonies.Count;
		}
		
		/// <summary>
		/// Runs this empire's own missions, then the live, unfoiled foreign missions in it. It
		/// drops emptied lists of empires that have captured agents here and advances the duration
		/// of every active effect.
		/// </summary>
		private void UpdateEspionage()
		{
			//Update Local Missions
			if (localEspionageMissions.ContainsKey(this) && localEspionageMissions[this] != null)
			{
				foreach(Mission m in localEspionageMissions[this])
					m.OnTurn();
			}
			
			//Update Enemy Missions
			foreach (MajorCivilization alegiance in localEspionageMissions.Keys)
			{
				// Backwards, so a mission removing itself during OnTurn does not shift the ones
				// still to visit.
				for(int i = localEspionageMissions[alegiance].Count - 1; i >= 0; i--)
				{
					if (localEspionageMissions[alegiance][i] != null 
						&& !localEspionageMissions[alegiance][i].IsDeleted()
						&& !localEspionageMissions[alegiance][i].isFoiled
						&& alegiance != this)
						localEspionageMissions[alegiance][i].OnTurn();
				}
			}

			foreach (MajorCivilization alegiance in foiledMissions.Keys)
			{
				if (localEspionageMissions.ContainsKey(alegiance) && localEspionageMissions[alegiance].Count == 0)
					localEspionageMissions.Remove(alegiance);
			}

			if (this.activeEffects.Count > 0)
			{
				foreach(MajorCivilization current in this.activeEffects.Keys)
				{
					MissionEffect[] keys = this.activeEffects[current].Keys;
					for (int j = keys.Length - 1; j >= 0; j--)
					{
						//Apply relevant ongoing effects
					}
					
					//Update Duration
					keys = activeEffects[current].OnTurn();
					foreach(MissionEffect currentEffect in keys)
					{
						//Clear relevant effects
					}
				}
			}
		}

		public IEnumerable<SpyAgent> GetSpyAgents()
		{
			return this.agentPool.AsEnumerable();
		}

		/// <summary>
		/// Agents that can currently accept orders.
		/// </summary>
		public IEnumerable<SpyAgent> GetAvailableSpyAgents()
		{
			return this.agentPool.Where(s => s.CanReceiveOrders());
		}

		/// <summary>
		/// Targets of every relationship whose empire is alive.
		/// </summary>
		public IEnumerable<MajorCivilization> GetEspionageEligibleEmpires()
		{
			return this.diplomacy.relationships.Values.Where( 
				empire => 
				empire.target.IsAlive ).Select(
				relationship => 
				relationship.target);
		}

		/// <summary>
		/// Known planets holding a colony of another living major empire that is not in revolt; the
		/// array is built at once.
		/// </summary>
		public IEnumerable<KnownColonyData> GetAllEspionageEligibleColonies()
		{
			return GetKnownPlanets().Where(
				planet => 
				planet.ColonyData != null &&
				planet.ColonyData.Owner is MajorCivilization &&
				planet.ColonyData.Owner != this &&
				planet.ColonyData.Owner.IsAlive && 
				!planet.ColonyData.IsInRevolt).Select(
				planet => 
				planet.ColonyData).ToArray();
		}

		public IEnumerable<KnownColonyData> GetEspionageEligibleColonies(MajorCivilization targetCiv)
		{
			// Returns null rather than an empty sequence for a dead empire.
			if (!targetCiv.IsAlive)
				return null;
			
			return GetAllEspionageEligibleColonies().Where(
				colony => colony.Owner == targetCiv).ToArray();
		}

		/// <summary>
		/// ESPIONAGE_INFILTRATION_FACTOR floored at ESPIONAGE_MIN_LENGTH_MODIFIER; 0.2 becomes 0.4
		/// with the defaults.
		/// </summary>
		public float GetMissionLengthModifier()
		{
			return Math.Max(ESPIONAGE_INFILTRATION_FACTOR, ESPIONAGE_MIN_LENGTH_MODIFIER);
		}

		/// <summary>
		/// Starts from the stealth technology bonus. The perk value is added when the perk's last
		/// level is positive and subtracted otherwise, so the perk table fixes the sign. The result
		/// is scaled by the espionage difficulty multiplier.
		/// </summary>
		public float GetOffensiveRating()
		{
			MajorCivilization e = this;
			float offense = GetOffensiveEspionageTechBonus();
			float val = (float)GetRacialPerkValue ("perk_espionage_leveling_rate");

			RacialPerk levelPerks = SerializedData<RacialPerk>.Get ("perk_espionage_leveling_rate");

			if ((float)levelPerks.GetLevelValue (levelPerks.levels.Count - 1) > 0)
				offense += val;
			else
				offense -= val;

			return offense * e.GetDifficultyMultiplier (Civilization.DifficultyMultiplierType.ESPIONAGE);
		}

		/// <summary>
		/// True only when the colony has an unlock list and it contains the type.
		/// </summary>
		public bool IsMissionUnlocked(MissionType missionType, KnownColonyData missionTarget)
		{
			if (!unlockedMissions.ContainsKey(missionTarget.ColonyBase.ID))
				return false;
			if (!unlockedMissions[missionTarget.ColonyBase.ID].Contains(missionType))
				return false;
			return true;
		}

		/// <summary>
		/// Clears the colony's unlock list and, when the colony is known, refills it with the
		/// currently available types.
		/// </summary>
		private void ResetEspionageProgress(int colonyID)
		{
			KnownColonyData targetColony = GetKnownSettlements().FirstOrDefault(settlement => settlement.ID == colonyID) as KnownColonyData;
			if(unlockedMissions.ContainsKey(colonyID))
				unlockedMissions[colonyID].Clear();

			if (targetColony != null)
				InitializeUnlockedMissions(targetColony);
		}

		/// <summary>
		/// Empire-level mission types this empire can currently run against the target.
		/// </summary>
		public IEnumerable<MissionType> GetAvailableMissions(MajorCivilization targetCiv)
		{
			return SerializedData<MissionType>.ToArray().Where(
				mission =>
				mission.LocationType == MissionLocationType.Empire && mission.CanPerformMission(this, targetCiv)).ToArray();
		}

		/// <summary>
		/// Builds the colony's unlock list on first request, then filters it by what can run now.
		/// </summary>
		public IEnumerable<MissionType> GetAvailableMissions(KnownColonyData colonyData)
		{
			if (!unlockedMissions.ContainsKey (colonyData.ColonyBase.ID))
				InitializeUnlockedMissions (colonyData);

			return unlockedMissions[colonyData.ColonyBase.ID].Where(
				m => m.CanPerformMission(this, colonyData.ColonyBase));
		}

		public float GetOffensiveEspionageTechBonus()
		{
			float val = 0;
			
			val += GetAchievementValue("techachievement_stealth_suit");

			return val;
		}

		/// <summary>
		/// First colony with a spy centre, or null; training depends on it.
		/// </summary>
		public Colony GetSpyCenterLocation()
		{
			foreach(Colony col in this.colonies)
			{
				if (col.HasStructure ("structure_spy_center"))
					return col;
			}
			return null;
		}

		/// <summary>
		/// Product of every colony's rate, so 1 with no colonies and each colony scales it; rates
		/// of 0.8 and 0.9 give 0.72.
		/// </summary>
		public float GetSpyGenerationRate()
		{
			float spyBonusMultiplier = 1;
			for (int i = 0; i < colonies.Count; i++)
				spyBonusMultiplier *= colonies[i].GetSpyGenerationRate();
			
			return spyBonusMultiplier;
		}

		/// <summary>
		/// When an agent reaches a planet: an empty planet loses its unlocks; a matching settlement
		/// refreshes this empire's intel and sends an intel message. Unlocks are then created if
		/// missing, and idle agents reported.
		/// </summary>
		public void OnAgentArrived(SpyAgent spyAgent, Planet currentLocation)
		{
			KnownColonyData knownColony = GetKnownColony(currentLocation);

			if (knownColony == null)
				return;

			if (currentLocation.Settlement == null) {
				unlockedMissions.Remove (knownColony.ColonyBase.ID);
			} else if (knownColony.SettlementBase.ID == currentLocation.Settlement.ID) {
				knownColony.knownNode.RefreshSettlement (currentLocation.Settlement, true);
				this.universe.DispatchMessage (new MessageOnPlanetIntel (this,
				                                                         currentLocation));
			}

			if (!unlockedMissions.ContainsKey (knownColony.ColonyBase.ID))
				InitializeUnlockedMissions (knownColony);
			ReportIdleAgents ();
		}

		public void OnAgentKilled(SpyAgent deadAgent)
		{
			if (!agentPool.Remove(deadAgent))
				Debug.LogError("An agent was reported dead after being removed from the civ's agent pool");
		}

		/// <summary>
		/// Reports agents awaiting orders and awake whose assignment is missing, has no type, or
		/// has not run yet.
		/// </summary>
		public void ReportIdleAgents()
		{
			SpyAgent[] idleAgents = agentPool.Where(m => m.AwaitsOrders && !m.IsSleeping && (m.CurrentAssignment == null || m.CurrentAssignment.MissionType == null || m.CurrentAssignment.lastExecutedMission == null)).ToArray();
			if (idleAgents.Length > 0)
			{
				for (int i = 0; i < idleAgents.Length; i++)
					AppendNotification(new NotificationSpyIdle(universe, idleAgents[i]), -1);
			}
		}

		/// <summary>
		/// Turns left while training, the full training time when training is possible, else -1.
		/// </summary>
		public int GetETAToNextAgent()
		{
			if (IsTrainingAgent())
				return turnsToSpawn;
			else if (CanTrainAgents())
				return GetAgentSpawnRate();
			else
				return -1;
		}

		/// <summary>
		/// Fraction of training done: with a spawn rate of 15 and 5 turns left, (15 - 5) / 15 ≈
		/// 0.67. Uses the current spawn rate, which may differ from the one set when training
		/// began.
		/// </summary>
		public float GetAgentTrainingProgress()
		{
			if (!IsTrainingAgent())
				return -1;
			
			int timeToTrain = GetAgentSpawnRate();
			return (float)(timeToTrain - turnsToSpawn) / timeToTrain;
		}

		/// <summary>
		/// The same fraction one turn ahead: 11 / 15 for the example above.
		/// </summary>
		public float GetNextTurnTrainingProgress()
		{
			if (!IsTrainingAgent())
				return -1;
			
			int timeToTrain = GetAgentSpawnRate();
			return (float)(timeToTrain - (turnsToSpawn - 1)) / timeToTrain;
		}

		/// <summary>
		/// Ceiling of BASE_SPY_TRAINING_TIME times the colony rate, at least 1; 15 × 0.72 = 10.8
		/// gives 11. -1 without a spy centre or with a full pool.
		/// </summary>
		public int GetAgentSpawnRate()
		{
			Colony spyCenter = GetSpyCenterLocation();
			if (spyCenter != null && agentPool.Count < MAXIMUM_SPY_COUNT)
				return (int)Math.Max(Mathf.Ceil(BASE_SPY_TRAINING_TIME * GetSpyGenerationRate()), 1);
			return -1;
		}

		/// <summary>
		/// Ceiling of base cost plus agent count raised to SPY_TRAINING_COST_FACTOR, never below 0:
		/// with the defaults, 0 agents cost 1 and 3 agents cost 4.
		/// </summary>
		public int GetAgentTrainingCost()
		{
			var colTemp = this;
			return (int)Math.Max(Math.Ceiling(BASE_SPY_TRAINING_COST + Math.Pow(colTemp.GetAgentCount(), SPY_TRAINING_COST_FACTOR)), 0);
		}

		public int GetMaxAgentCount()
		{
			return MAXIMUM_SPY_COUNT;
		}

		public int GetAgentCount()
		{
			return agentPool.Count;
		}

		/// <summary>
		/// Called on the empire that ran the mission. Each effect of the mission type is applied to
		/// the target or gained here, and the first success against each empire fires an
		/// achievement.
		/// </summary>
		public void OnMissionSucceded(Mission completedMission)
		{
			if (completedMission.MissionType == null)
				Debug.LogError(completedMission.alegiance.Name + "'s mission " + completedMission.ID + " at " + this.Name + " succeeded with null mission type!");			

			// Effects are read even when the type is null, right after logging that case.
			foreach(MissionEffect effect in completedMission.MissionType.Effects)
			{
				if (effect == MissionEffect.BasicIntelligence)
					RevealVictimColonies(completedMission.TargetEmpire);
				else if (effect == MissionEffect.StealTech)
					StealTechApplication(completedMission.TargetEmpire, completedMission);
				else if (effect == MissionEffect.SabotageDiplomacy)
					completedMission.TargetEmpire.diplomacy.ApplyDiplomaticSabotage(completedMission.MissionType);
				else if (effect == MissionEffect.StealCharts)
					ExploreByStealCharts(completedMission.TargetEmpire, completedMission.TargetEmpire.ExploredStars);
				else if (effect == MissionEffect.Assassination)
					completedMission.TargetEmpire.AssassinateLeader(completedMission);
				else if (effect == MissionEffect.InciteRevolt) {
					if (!victimsOfRevolt.Contains (completedMission.TargetEmpire)) {
						victimsOfRevolt.Add (completedMission.TargetEmpire);
						OnAchievementEvent (AchievementEventType.INCITE_REVOLT, 1);
					}
				}
			}

			if (!victimsOfEspionage.Contains (completedMission.TargetEmpire)) {
				victimsOfEspionage.Add (completedMission.TargetEmpire);
				OnAchievementEvent (AchievementEventType.SPIED_ON_NEW_CIV, 1);
			}
		}

		/// <summary>
		/// Runs on the victim. With no leaders, or when a random leader's survivor bonus roll
		/// succeeds, the spying empire gets an aborted debrief; otherwise it gets a success
		/// debrief, or the local victim a victim message, and the leader is killed.
		/// </summary>
		private void AssassinateLeader(Mission completedMission)
		{
			GameRandom random = universe.GetRandom(this.ID);
			if (leaders.Count == 0)
			{
				if (completedMission.alegiance.IsLocal())
				{
					object[] lexParams = null;
					lexParams = new object[] { completedMission.assignedAgents[0].Name, this.Name };
					universe.DispatchMessage(new MessageMissionDebriefing(completedMission.assignedAgents[0], completedMission, MessageMissionDebriefing.MissionOutcome.Aborted , lexParams));
				}
				return;
			}

			Leader randomLeader = leaders[random.Next(0, leaders.Count)];

			//Escape chance
			if (randomLeader.HasApplicableBonus(LeaderBonus.TYPE_SURVIVER) &&
					random.NextFloat() < randomLeader.GetBonusValue(LeaderBonus.TYPE_SURVIVER))
			{
				if (completedMission.alegiance.IsLocal())
				{
					object[] lexParams = null;
					lexParams = new object[] { completedMission.assignedAgents[0].Name, this.Name };
					universe.DispatchMessage(new MessageMissionDebriefing(completedMission.assignedAgents[0], completedMission, MessageMissionDebriefing.MissionOutcome.Aborted , lexParams));
				}
				return;
			}

			if(completedMission.alegiance.IsLocal())
			{
				object[] lexParams = null;
				lexParams = new object[] { completedMission.assignedAgents[0].Name, randomLeader.Name, this.Name };
				universe.DispatchMessage(new MessageMissionDebriefing(completedMission.assignedAgents[0], completedMission, MessageMissionDebriefing.MissionOutcome.Success, lexParams));
			}
			else if(this.IsLocal())
				universe.DispatchMessage(new MessageEnemyMissionVictim(this, completedMission.MissionType, new object[] { randomLeader.Name }));
			universe.KillLeader(randomLeader, null);
		}

		/// <summary>
		/// Tracks the mission and fires the spying achievement when the number of distinct foreign
		/// empires targeted by agents' missions equals ACH_END_SPIES_QUANTITY.
		/// </summary>
		public void OnMissionAssigned(Mission newMission)
		{
			activeMissions.Add(newMission);

			if (this.agentPool.Count >= AchievementManager.ACH_END_SPIES_QUANTITY) {
				int missions = agentPool.Where (agent => agent.CurrentAssignment != null && agent.CurrentAssignment.TargetEmpire != this && agent.CurrentAssignment.MissionType != null)
					.Select (agent => agent.CurrentAssignment.TargetEmpire).Distinct ().Count();

				if (missions == AchievementManager.ACH_END_SPIES_QUANTITY) {
					OnAchievementEvent (AchievementEventType.SPYING_007, 1);
				}
			}
		}

		/// <summary>
		/// Explores each shared star for this empire and copies the source empire's known data for
		/// the star's child nodes. The share flag is set only for the duration, then visibility is
		/// updated once.
		/// </summary>
		public void ExploreByStealCharts(MajorCivilization from, IEnumerable<Star> sharedStars)
		{
			int unexploredNodes = 0;
			exploringByShareCharts = true;
			foreach (Star shared in sharedStars)
			{
				shared.Explore(null, this);
				foreach (NavigationNode childNode in shared.Childs)
				{
					KnownNodeData knownFromChild = from.GetKnownNode(childNode.ID);
					if(knownFromChild != null && OnSharedKnownData(knownFromChild))
						unexploredNodes++;
				}
			}
			exploringByShareCharts = false;
			UpdateOverallVisibility();
		}

		/// <summary>
		/// Removes stale known colonies of the victim whose real node has no settlement, then for
		/// every planet the victim holds a colony on refreshes or copies the known data and marks
		/// it explored. Unknown stars are explored too; finally the notification goes out and
		/// visibility is updated.
		/// </summary>
		private void RevealVictimColonies(MajorCivilization victim)
		{
			int unexploredNodes = 0;
			List<Star> stealChartsStars = victim.GetColonizedStars();

			KnownNodeData[] knownDataToBeClean = KnownNodes.Where(
				node => node.KnownSettlement != null 
				&& node.KnownSettlement.Owner == victim 
				&& node.KnownSettlement is KnownColonyData).ToArray();
			for(int i = 0; i < knownDataToBeClean.Length; i++)
			{
				if(knownDataToBeClean[i].NodeBase.GetSettlement() == null)
					knownDataToBeClean[i].RefreshSettlement(null, false);
			}
			
			exploringByShareCharts = true;	// without this, scanners get updated? Not a good idea
			for (int i = 0; i < stealChartsStars.Count; i++)
			{
				Star fromShared = stealChartsStars[i];
				
				for(int j = 0; j < fromShared.planets.Count; j++)
				{
					if (fromShared.planets[j].HasColony(victim))
					{
						Planet myPlanet = fromShared.planets[j];
						KnownPlanetData myKnownPlanet = GetKnownNode(myPlanet.ID) as KnownPlanetData;
						if (myKnownPlanet != null)
						{
							myKnownPlanet.Refresh();
							myKnownPlanet.RefreshSettlement(fromShared.planets[j].Colony, false);
							OnPlanetExplored(myPlanet);
						}
						else
						{
							// The victim's known data is deep-copied and given a new owner, so the
							// two empires never share one instance.
							KnownPlanetData shareKnown = victim.GetKnownPlanetData(myPlanet).DeepCopy() as KnownPlanetData;
							shareKnown.ChangeOwner(this);
							shareKnown.RefreshSettlement(fromShared.planets[j].Colony, false);
							myPlanet.DiscoverByShare(this);
							
							OnNavigationNodeDiscoveredByShareCharts(myPlanet, shareKnown);
							knownNavigationNodes[myPlanet.ID] = shareKnown;
							
							myPlanet.ExploreByShare(this);
						}

						if (!universe.IsServer && IsLocal())
							universe.DispatchMessage(new MessageOnNodeDetection(this, myPlanet, null));
						unexploredNodes++;
					}
				}
				if(!IsStarKnown(fromShared))
					fromShared.Explore(null, this);
			}
			exploringByShareCharts = false;

			AppendNotification(new NotificationScripted(SerializedData<NotificationType>.Get("notification_steal_colony_data"), null, new string[]{victim.Name}), -1);
			UpdateOverallVisibility();
		}

		/// <summary>
		/// After a conquest, may unlock one technology application the victim can share. Chance is
		/// min((structures + population) × candidates raised to the growth factor, times the base,
		/// and the maximum). Candidates are weighted by 1/cost, so cheaper ones are likelier; 4
		/// structures, 6 population and 3 candidates give a count of 30.
		/// </summary>
		public void ConquerTechApplication(Civilization victim, Settlement settlement, Colony colony)
		{
			Relationship rel = GetRelationshipWith(victim);
			TechApplication[] from = rel.GetInverseRelationship().GetOwnerTechnologyApplicationToShare();
			Dictionary<string, float> possibleSharingTechs = new Dictionary<string, float>();
			if (from.Length == 0)
				return;
			for (int i = 0; i < from.Length; i++)
			{
				float targetTechCost = research.GetTechCostFromApp (from[i]);
				// Free applications are skipped; a zero cost would give an infinite weight.
				if (targetTechCost == 0)
					continue;
				possibleSharingTechs.Add(from[i].key, 1f / targetTechCost);
			}
			int structCount = settlement.GetStructures().Count;
			structCount += colony.Population;
			structCount *= possibleSharingTechs.Count;
			float chance = Mathf.Min(Mathf.Pow(structCount, Settlement.INVADE_TECH_CHANCE_GROWTH_FACTOR) * Settlement.INVADE_TECH_CHANCE_BASE, Settlement.INVADE_TECH_CHANCE_MAXIMUM);
			float roll = settlement.GetRandom(0).NextFloat();

			Client.UCPDebugLog ("ConquerTechApplication: Chance = " + chance.ToString ()
			                    + ", Roll= " + roll.ToString (), "Tech");

			// Succeeds when the roll is at most the chance.
			if (chance < roll)
				return;

			ChanceRoulette chanceRoulette = new ChanceRoulette(possibleSharingTechs);
				
			List<TechApplication> selected = new List<TechApplication>();
			// The random stream is seeded with the candidate count.
			TechApplication techApply = SerializedData<TechApplication>.Get (chanceRoulette.RollChance(GetRandom(possibleSharingTechs.Count)));
			selected.Add (techApply);

			int techAppIndex = -1;
			Technology tech = ResearchComponent.FindUnlockingTechnologyByTechApp (techApply, victim, out techAppIndex);
			research.UnlockTech (new TreeNode (tech, this, techAppIndex), techAppIndex);

			if (IsLocal())
				universe.DispatchMessage(new MessageOnConquerTech(this, victim, techApply, settlement));
		}

		/// <summary>
		/// Like ConquerTechApplication but always steals one application weighted by 1/cost; with
		/// nothing to share, the spying empire gets an aborted debrief.
		/// </summary>
		private void StealTechApplication(MajorCivilization victim, Mission mission)
		{
			Relationship rel = GetRelationshipWith(victim);
			TechApplication[] from = rel.GetInverseRelationship().GetOwnerTechnologyApplicationToShare();
			Dictionary<string, float> possibleSharingTechs = new Dictionary<string, float>();
			if (from.Length == 0)
			{
				if (mission.alegiance.IsLocal())
				{
					object[] lexParams = null;
					lexParams = new object[] { mission.assignedAgents[0].Name, victim };
					universe.DispatchMessage(new MessageMissionDebriefing(mission.assignedAgents[0], mission, MessageMissionDebriefing.MissionOutcome.Aborted , lexParams));
				}
				return;
			}
			for (int i = 0; i < from.Length; i++)
			{
				float targetTechCost = research.GetTechCostFromApp (from[i]);
				if (targetTechCost == 0)
					continue;
				possibleSharingTechs.Add(from[i].key, 1f / targetTechCost);
			}

			ChanceRoulette chanceRoulette = new ChanceRoulette(possibleSharingTechs);
				
			List<TechApplication> selected = new List<TechApplication>();
			TechApplication techApply = SerializedData<TechApplication>.Get (chanceRoulette.RollChance(GetRandom(possibleSharingTechs.Count)));
			selected.Add (techApply);

			int techAppIndex = -1;
			Technology tech = ResearchComponent.FindUnlockingTechnologyByTechApp (techApply, victim, out techAppIndex);
			research.UnlockTech (new TreeNode (tech, this, techAppIndex), techAppIndex);
			AppendNotification(new NotificationEspionageReport(mission, tech.key, techApply.key, techAppIndex), -1);
			
			if (IsLocal())
				universe.DispatchMessage(new MessageMissionDebriefing(mission.assignedAgents[0], mission, MessageMissionDebriefing.MissionOutcome.Success, techApply.GetName()));
		}

		/// <summary>
		/// Runs on the empire that caught the mission. It reveals the mission to the relationship,
		/// worsens disposition, files the mission as captured, moves it out of the live lists,
		/// informs the UI, and breaks the spy's promise not to spy if one was made.
		/// </summary>
		public void OnMissionFoiled(Mission foiledMission)
		{
			MajorCivilization scapegoat = foiledMission.alegiance;
			Relationship rel = GetRelationshipWith(scapegoat);
			if(rel != null)
			{
				rel.DiscoverRivalMission(foiledMission);
				rel.AffectDisposition(Relationship.DispositionChangeReason.SPY_DISCOVERED, 1, dispatch: true);
			}
			
			if (foiledMissions.ContainsKey(foiledMission.alegiance))
				foiledMissions[foiledMission.alegiance].Add(foiledMission);
			else
			{
				List<Mission> temp = new List<Mission>();
				temp.Add(foiledMission);
				foiledMissions.Add(foiledMission.alegiance, temp);
			}

			//Remove from foreign to handle in diplomacy
			
			if(foiledMission.MissionType.LocationType == MissionLocationType.Empire)
			{
				// Empire missions leave the live list here; colony missions are handed to the
				// target colony.
				if (localEspionageMissions.ContainsKey(foiledMission.alegiance))
					localEspionageMissions[foiledMission.alegiance].Remove(foiledMission);
			}
			else if (foiledMission.MissionType.LocationType == MissionLocationType.Colony && foiledMission.target != null && foiledMission.target.ColonyBase != null)
				foiledMission.target.ColonyBase.OnMissionFoiled(foiledMission);
			
			if (IsLocal() && !HasAIPlayer())
				universe.DispatchMessage(new MessageEnemyMissionFoiled(foiledMission));
			
			if(rel != null && rel.TargetPromiseNotSpy())
				rel.GetInverseRelationship().BreakOwnerDealItem(typeof(EspionageWarning), rel.target);
		}

		/// <summary>
		/// On the server, an AI empire drops deleted captured missions and passes what remains per
		/// empire to its AI player. Every empire then gets one captive notification per live
		/// captured mission, naming the first agent.
		/// </summary>
		protected override void ProcessFoiledMissions()
		{
			MajorCivilization[] scapegoats = foiledMissions.Keys.ToArray();
			if (universe.IsServer && HasAIPlayer())
			{
				for (int i = 0; i < scapegoats.Length; i++)
				{
					for (int j = foiledMissions[scapegoats[i]].Count - 1; j >= 0; j--)
					{
						if (foiledMissions[scapegoats[i]][j].IsDeleted())
						{
							// Removes the empire's entry when its last mission goes, so the later
							// lookup is guarded by ContainsKey.
							foiledMissions[scapegoats[i]].RemoveAt(j);
							
							if (foiledMissions[scapegoats[i]].Count == 0)
								foiledMissions.Remove(scapegoats[i]);
						}
					}
					if(foiledMissions.ContainsKey(scapegoats[i]))
						universe.GetAIPlayerFor(this).OnMissionFoiled(scapegoats[i], foiledMissions[scapegoats[i]]);
				}
			}

			if (this.foiledMissions.Count > 0)
			{
				foreach (MajorCivilization alegiance in foiledMissions.Keys)
				{
					for (int i = 0; i < foiledMissions[alegiance].Count; i++)
					{
						if (foiledMissions[alegiance][i].IsDeleted())
							continue;
						AppendNotification(new NotificationEnemyAgentCaptive(universe, foiledMissions[alegiance][i].assignedAgents[0]), -1);
					}
				}
			}
		}

		public bool HasSpy(int planetID)
		{
			return false;
		}

		public MissionType GetActivityAt(int planetID)
		{
			if (!HasSpy(planetID))
				return null;
			return agentPool.Find(s => s.CurrentColonyTarget.ID == planetID && s.CurrentAssignment != null).CurrentAssignment.MissionType;
		}

		/// <summary>
		/// True when any agent sits at or targets the planet.
		/// </summary>
		public bool GetActivityAtUCP(Planet planet) {
			for (int i = 0; i < agentPool.Count; i++) {
				SpyAgent agent = agentPool [i];
				if (agent.CurrentColonyLocation == planet || agent.CurrentColonyTarget == planet)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Owner of the known settlement on the object if it is a major empire, otherwise null.
		/// </summary>
		public MajorCivilization GetAuthorityAt(int targetID)
		{
			KnownPlanetData planetData = GetKnownPlanetData(universe.GetObject(targetID) as Planet);
			return planetData.HasSettlement() ? planetData.KnownSettlement.Owner as MajorCivilization : null;
		}
		
		/// <summary>
		/// Resets the colony's list to every mission type not marked locked; the same list object
		/// is kept and refilled.
		/// </summary>
		public void InitializeUnlockedMissions(KnownColonyData colonyData)
		{
			if (!unlockedMissions.ContainsKey(colonyData.ColonyBase.ID))
				unlockedMissions.Add(colonyData.ColonyBase.ID, new List<MissionType>());
			MissionType[] spyMissionTypes = SerializedData<MissionType>.ToArray();
			List<MissionType> clean = new List<MissionType>();
			for (int i = 0; i < spyMissionTypes.Length; i++)
			{
				if (!spyMissionTypes[i].IsLocked)
					clean.Add(spyMissionTypes[i]);
			}
			unlockedMissions[colonyData.ColonyBase.ID].Clear();
			unlockedMissions[colonyData.ColonyBase.ID].AddRange(clean);
		}

		/// <summary>
		/// Removes the handled mission from the captives, dropping the empire's entry when it is
		/// empty.
		/// </summary>
		public void OnPrisonerHandled(MajorCivilization agency, Mission mission)
		{
			if (foiledMissions.ContainsKey(agency))
			{
				foiledMissions[agency].Remove(mission);
				if (foiledMissions[agency].Count == 0)
					foiledMissions.Remove(agency);
			}
			if(IsLocal())
				universe.DispatchMessage(new MessageOnPrisonerHandled(ID));
		}

		/// <summary>
		/// Agents of every captured mission, from every empire.
		/// </summary>
		public SpyAgent[] GetCapturedAgents()
		{
			List<SpyAgent> capturedAgents = new List<SpyAgent>();
			foreach(MajorCivilization key in foiledMissions.Keys)
			{
				foreach(Mission m in foiledMissions[key])
				{
					capturedAgents.AddRange(m.assignedAgents);
				}
			}

			return capturedAgents.ToArray();
		}

		/// <summary>
		/// Agents of the captured missions sent by the given empire; empty when there are none.
		/// </summary>
		public SpyAgent[] GetCapturedAgents(MajorCivilization target)
		{
			List<SpyAgent> capturedAgents = new List<SpyAgent>();

			if (foiledMissions.ContainsKey(target))
			{
				List<List<SpyAgent>> capturedMissionAgents = foiledMissions[target].Select(mission => mission.assignedAgents).ToList();
				foreach (List<SpyAgent> missionAgents in capturedMissionAgents)
				{
					capturedAgents.AddRange(missionAgents);
				}
			}

			return capturedAgents.ToArray();
		}

		public bool IsTrainingAgent()
		{
			return turnsToSpawn > 0;
		}

		/// <summary>
		/// Highest of 1, the cyber security link value and the training facility's starting level.
		/// </summary>
		public int GetStartingSpyLevel ()
		{
			int startLvl = 1;
			if (HasAchievement ("techachievement_cyber_security_link")) {
				startLvl = Math.Max (startLvl, (int)GetAchievementValue ("techachievement_cyber_security_link"));
			}
			if (HasBuiltStructure ("structure_espionage_training_facility")) {
				startLvl = Math.Max (startLvl,
					SerializedData<ColonyStructureType>.Get ("structure_espionage_training_facility").startingSpyLvl);
			}
			return startLvl;
		}

		/// <summary>
		/// Needs a spy centre and room in the pool; affordability is checked separately.
		/// </summary>
		public bool CanTrainAgents()
		{
			return GetSpyCenterLocation() != null && agentPool.Count < MAXIMUM_SPY_COUNT;
		}

		public bool CanAffordAgent()
		{
			return billionCredits >= GetAgentTrainingCost();
		}

		/// <summary>
		/// Colony missions are handed to their target colony. Empire missions record each effect
		/// under the sending empire with the type's duration; repeating an effect resets its
		/// duration rather than stacking.
		/// </summary>
		public void OnMissionCompleted(Mission mission)
		{
			if(mission.MissionType.LocationType == MissionLocationType.Colony && mission.target != null)
				mission.target.ColonyBase.OnMissionCompleted(mission);
			else if(mission.MissionType.LocationType == MissionLocationType.Empire)
			{
				if (!activeEffects.ContainsKey(mission.alegiance))
					activeEffects.Add(mission.alegiance, new MissionEffectTracker());
					
				foreach(MissionEffect effect in mission.MissionType.Effects)
				{
					if (!activeEffects[mission.alegiance].ContainsKey(effect))
						activeEffects[mission.alegiance].Add(effect, mission.MissionType.EffectsDuration);
					else
						activeEffects[mission.alegiance][effect] = mission.MissionType.EffectsDuration;
				}
			}
			else
				Debug.LogError("A completed mission does not fit effect application conditions regarding target type!");
		}

		/// <summary>
		/// True when the given empire's missions have this effect active here.
		/// </summary>
		public bool HasEffectForCiv(MissionEffect effectType, MajorCivilization source)
		{
			return activeEffects.ContainsKey(source) && activeEffects[source].ContainsKey(effectType);
		}
		
		/// <summary>
		/// True when any empire's missions have this effect active here.
		/// </summary>
		public bool HasEffect(MissionEffect effectType)
		{
			foreach(MissionEffectTracker tracker in activeEffects.Values)
			{
				if(tracker != null && tracker.ContainsKey(effectType))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Creates unlocks the first time a colony's data reaches this empire.
		/// </summary>
		public override void OnSettlementDataChanged(KnownNodeData updatedNode)
		{
			if(updatedNode.HasSettlement())
			{
				KnownColonyData knownColony = updatedNode.KnownSettlement as KnownColonyData;
				if(knownColony != null && !unlockedMissions.ContainsKey(knownColony.ColonyBase.ID))
					InitializeUnlockedMissions(knownColony);
			}
		}

		/// <summary>
		/// Refreshes threat and validity notifications, warns when three turns of the current net
		/// would push credits below 0 (20 credits with a net of -8 gives -4), asks for research
		/// when none is set, flags idle colonies and reports idle agents.
		/// </summary>
		public void UpdateNotifications()
		{
			RefreshVisibleThreateningFleetNotifications();
			RefreshNotificationValidity();

			float income = CalculateTotalIncome();
			float upKeep = CalculateTotalUpkeep();
			int turns = 3;
			if (billionCredits + (income + upKeep) * turns < 0) 
			{
				AppendNotification(new NotificationEmpireDeficit(this), -1);
				tutorials.ShowAdvice("advice_default");
			}
			if (this.research.CurrentResearch == null) 
			{
				AppendNotification(new NotificationResearchRequired(this, ResearchComponent.NewTechOrigin.NORMAL), -1);
			}

            foreach (Colony colony in colonies)
            {
                if (!colony.Autobuild && colony.GetQueueLength() == 0)
                {
                    AppendNotification(new NotificationColonyIsIdle(colony), -1);
                }
                // An autobuild colony with a build key whose queue yields nothing is also idle.
                if (colony.Autobuild && colony.buildKey != 0 && colony.GetBuildableFromAutoBuildQueue() == null)
                {
                    AppendNotification(new NotificationColonyIsIdle(colony), -1);
                }
            }

			ReportIdleAgents();
		}

		/// <summary>
		/// Checks if planet would be under the sphere of influence covered under the Non Settlement Pact
		/// </summary>
		/// <returns><c>true</c> if this instance checks if planet would be under non settlement pact the specified planet; otherwise, <c>false</c>.</returns>
		/// <param name="planet">Planet.</param>
		public bool CheckIfPlanetWouldBeUnderNonSettlementPact (Planet planet)
		{
			//Check Planet's atmosphere
			if (!planet.IsColonizable (this)) {
				// Planets this empire cannot colonize never count.
				return false;
			}
			bool isUnderSOI = false;
			Star planetStar = planet.GetStar ();

			//Check if star was already claimed or if civ had colony in star already
			if (claimedStars.Contains (planetStar)) 
			{
				isUnderSOI = true;
			} 
			else 
			{
				Civilization dominantOwner = planetStar.GetDominantCivilization ();
				if (dominantOwner != null && dominantOwner.ID == ID)
					isUnderSOI = true;
			}

			//Check if star has a settlement of ours at its warpgates
			if (this.HaSettlementInStarWarpgates (planet.GetStar ()))
				isUnderSOI = true;

				
			//Check if star could be claimed or if the planet fits in that region
			//Include already claimed or currently owned systems and sort by distance from
			IEnumerable<Star> nearStars = this.colonies.Select (m => m.Placement.GetStar ())
				.Where (m => m.GetDominantCivilization () != null 
					&& m.GetDominantCivilization ().ID == ID).Distinct ();
			//Add all the surrounding neighbours to that list
			IEnumerable<Star> willBeDominantStars = nearStars.SelectMany (m => m.GetNeighbouringStars(null))
				.Where (m => m.GetDominantCivilization () == null).Distinct ();
			//Check if that planet fits within that system:
			if (planetStar != null && willBeDominantStars.Contains (planetStar))
				isUnderSOI = true;
			return isUnderSOI;
		}

		/// <summary>
		/// True when any warpgate of the star has a settlement owned by this empire.
		/// </summary>
		public bool HaSettlementInStarWarpgates (Star star)
		{
			var warpgates = star.GetWarpgates ();
			foreach (Warpgate w in warpgates) {
				Settlement s = w.GetSettlement ();
				if (s != null && s.Owner.ID == ID)
					return true;
			}
			return false;
		}

		/// <summary>
		/// For an empire in contact, passes the claim to the AI on the server. Past two claims, it
		/// compares the claimer's claims with the larger of this empire's claims and the average,
		/// and worsens disposition by the excess when the ratio is over 1.5. Own 2, average 3 and
		/// claimer 6 give a ratio of 2 and a change of 1.
		/// </summary>
		public virtual void OnForeignClaimedSystem(MajorCivilization claimer, Star s)
		{
			//Neutral civ cannot claim systems...
			if (!HasRelationshipWith (claimer))
				return;
			
			if (universe.IsServer && HasAIPlayer())
				universe.GetAIPlayerFor(this).OnForeignClaimedSystem(claimer, s);

			if (claimer.claimedStars.Count <= 2)
				return;
			
			float myClaimsBaseline = (float)Math.Max(claimedStars.Count, universe.MajorCivilizations.Average(m=> m.claimedStars.Count));
			float claimormetric = claimer.claimedStars.Count / myClaimsBaseline;
			if (claimormetric > 1.5f)
				GetRelationshipWith (claimer).AffectDisposition (Relationship.DispositionChangeReason.EMPIRE_OVERSTRETCH_CLAIMING, claimormetric - 1, dispatch: true);
			return;
		}

		/// <summary>
		/// Breaks the colonizer's promise not to settle only when they are in contact, not at war,
		/// and the planet lies in this empire's sphere as judged by
		/// CheckIfPlanetWouldBeUnderNonSettlementPact.
		/// </summary>
		public virtual void OnForeignCivColonizePlanetInScanner(MajorCivilization colonizedBy, Planet planet)
		{
			Relationship r = GetRelationshipWith(colonizedBy);

			//Neutral civ cannot colonize planets...
			if (r == null)
				return;
			if (!CheckIfPlanetWouldBeUnderNonSettlementPact (planet))
				return;

			if (r.IsAtWar)
				return;
			//Foreign Civ broke promise by settling planet.
			if (r.TargetPromiseNotColonize ()) {
				r.GetInverseRelationship ().BreakOwnerDealItem (typeof(SettlementWarning), r.target);
			}
		}

		//Behavior System - oathbreaking/promisekeeping
		public void OnBrokePromise(float promiseBrokeValue)
		{
			this.diplomacy.AddOathBreaker(promiseBrokeValue);
		}

		public void OnKeepPromise(float promiseKeepValue)
		{
			this.diplomacy.AddOathBreaker(-promiseKeepValue);
		}

		public bool IsOathBreaker()
		{
			return this.diplomacy.IsOathBreaker();
		}

		public float GetOathBreakerScore()
		{
			return this.diplomacy.GetOathBreakerScore();
		}
		
		/// <summary>
		/// Adds the fixed warmongerIncreaseValue; OnPeacemonger subtracts a given amount.
		/// </summary>
		public void IncreaseWarmongerScore()
		{
			this.diplomacy.AddWarmonger(warmongerIncreaseValue);
		}

		public void OnPeacemonger(float peaceValue)
		{
			this.diplomacy.AddWarmonger(-peaceValue);
		}

		public float GetWarmongerScore()
		{
			return this.diplomacy.GetWarmongerScore();
		}

		/// <summary>
		/// Frontier: every not fully explored neighbour of an explored star, each once.
		/// </summary>
		public void CreateAutoExploreOpenSet ()
		{
			autoExploreOpenSet = new List<Star> ();
			foreach (var explored in ExploredStars) {
				foreach (Star star in explored.GetNeighbouringStars(null)) {
					if (!star.IsFullyExplored (this) && !autoExploreOpenSet.Contains (star))
						autoExploreOpenSet.Add (star);
				}
			}
		}

		/// <summary>
		/// Replaces fully explored frontier stars with their not fully explored neighbours,
		/// building a new list because the old one is being enumerated.
		/// </summary>
		public void UpdateAutoExploreOpenSet ()
		{
			List<Star> newOpenSet = new List<Star> (autoExploreOpenSet);
			foreach (Star s in autoExploreOpenSet) {
				if (s.IsFullyExplored (this)) {
					newOpenSet.Remove (s);
					foreach (Star newStar in s.GetNeighbouringStars(null)) {
						if (!newStar.IsFullyExplored (this) && !newOpenSet.Contains (newStar))
							newOpenSet.Add (newStar);
					}
				} 
			}
			autoExploreOpenSet = newOpenSet;
		}

		/// <summary>
		/// Gathers this turn's targets, then assigns auto-exploring ships; the deep-scan flag must
		/// be set first because target gathering reads it.
		/// </summary>
		public void RunAutoExplore (Fleet onlyThisFleet = null)
		{
			bHasDeepScan = HasAchievement("techachievement_deep_scanner");
			AE_GatherTargets ();
			AE_MoveToAutoExplore (onlyThisFleet);
	   }

		/// <summary>
		/// Rebuilds targets from unexplored planets, unexplored systems weighted by distance to the
		/// empire's colonized stars, and unconsumed anomalies; when a node is added twice the
		/// higher priority stays.
		/// </summary>
		private void AE_GatherTargets ()
		{
			HashSet<Star> empire = new HashSet<Star>();
			foreach (var col in Colonies) {
				empire.Add(col.ColonizedPlanet.GetStar ());
			}
			autoExploreTargets.Clear();
			AE_AddUnexploredPlanets ();
			AE_AddUnexploredSystems (empire);
			AE_AddAnomalies ();
		}

		/// <summary>
		/// Collects every ship set to auto-explore (optionally from one fleet), makes a one-ship
		/// list for each, keeps the ten best-scored destinations and lets the fleet manager match
		/// them using cached ETAs. Each single-ship assignment from an orbiting fleet becomes a
		/// move action.
		/// </summary>
		private void AE_MoveToAutoExplore (Fleet onlyThisFleet)
		{
			AutoExploreETACache.Clear();
			List<Ship> autoExploreShips = new List<Ship> ();
			foreach (Fleet f in fleets) {
				f.RefreshFleetStatus ();
				if (onlyThisFleet != null && f != onlyThisFleet)
					continue;
				if (!f.CheckStatusAny (FleetStatus.AutoExplore))
					continue;
				
				foreach (Ship s in f.Ships) {
					if (s.CheckStatus (FleetStatus.AutoExplore))
					{
						autoExploreShips.Add(s);
					}
				}
			}

			List<global::AI.ShipList> shipLists = new List<global::AI.ShipList> ();
			foreach (Ship s in autoExploreShips)
			{
				shipLists.Add(new global::AI.ShipList(s));
			}
			List<global::AI.Destination> dests = new List<global::AI.Destination> ();
			foreach (KeyValuePair<NavigationNode, float> kvp in autoExploreTargets)
			{
				dests.Add(new global::AI.Destination(kvp.Key, kvp.Value));
			}
			// Sorting before the cut keeps the highest priorities, so anomalies at 2.5 come before
			// systems at 1 or less.
			dests = dests.OrderByDescending(m => m.score).ToList();
			if (dests.Count > MAX_AUTO_EXPLORATION_TARGETS)
				dests = dests.GetRange(0, MAX_AUTO_EXPLORATION_TARGETS);

			List<global::AI.Assignment> assignments = global::AI.FleetManager.AssignTasksStatic(shipLists, dests, true, this.AE_GetCachedETA);
			// Dispatching actions replaces the universe's running action, so it is saved and
			// restored.
			GameAction oldRunningAction = this.universe.runningAction;
			foreach (global::AI.Assignment a in assignments)
			{
				if (a.sl.ships.Count != 1)
					continue;

				if (a.sl.GetFleet().orbiting != null) {
					ActionFleetMoveShips action = new ActionFleetMoveShips(a.sl.GetFleet(), a.destination, a.sl.GetShipIDs());

					action.senderPlayerID = this.playerID;
					action.bAutoExplore = true;
					//Execute and increment universe seed
					this.universe.DispatchAction(action);
				}
			}
			this.universe.runningAction = oldRunningAction;
		}

		/// <summary>
		/// Memoises predicted ETAs per fleet and destination for one pass. bUseKnownData is not
		/// part of the key, so the first call's setting decides the cached value.
		/// </summary>
		public int AE_GetCachedETA (Fleet f, NavigationNode destination, bool bUseKnownData = false)
		{
			int result;
			Dictionary<NavigationNode, int> dict;
			if (this.AutoExploreETACache.TryGetValue(f, out dict))
			{
				if (dict.TryGetValue(destination, out result))
					return result;
				result = f.GetPredictedETAToNode(destination, bUseKnownData);
				dict.Add(destination, result);
			}
			else
			{
				result = f.GetPredictedETAToNode(destination, bUseKnownData);
				dict = new Dictionary<NavigationNode, int>();
				dict.Add(destination, result);
				this.AutoExploreETACache.Add(f, dict);
			}
			return result;
		}

		/// <summary>
		/// Only explored stars whose connections are all discovered and that are not fully explored
		/// qualify; without the deep scanner each gives one unexplored planet, with it each gives
		/// its exits that lead to explored stars.
		/// </summary>
		private void AE_AddUnexploredPlanets()
		{
			foreach (Star star in ExploredStars)
			{
				if (!star.HasAllConnectionsDiscoveredBy(this)) // next time then
					continue;
				if (star.IsFullyExplored(this)) // no need to go there
					continue;
				if (!bHasDeepScan)
				{
					// just add a single unexplored planet from the system to the list
					this.AE_AddPlanetsFromSystem(star);
				}
				else
				{
					// gigantic task: must visit all planets for just minable hazards
					this.AE_AddAllConnectionsToExploredSytems(star);
				}
			}
		}

		/// <summary>
		/// True when a monster or Orion fleet orbits any planet of the star, so auto-explore keeps
		/// away.
		/// </summary>
		private bool AE_IsMonstersSystem (Star s)
		{
			foreach (Planet p in s.GetPlanets())
			{
				List<Fleet> fleetList = p.GetOrbitingFleets(null, false, null);
				if (fleetList.Where(m => m.owner is MonsterCivilization || m.owner is OrionCivilization).Any())
					return true;
			}

			return false;
		}
		
		/// <summary>
		/// Adds only the first unexplored planet, at priority 1, so one ship per system is enough.
		/// </summary>
		private void AE_AddPlanetsFromSystem(Star s)
		{
			if (AE_IsMonstersSystem(s))
				return;

			foreach(Planet p in s.GetPlanets())
			{
				if(!p.WasExploredBy(this))
				{
					AE_AddTarget(p, 1f);
					break;
				}
			}
		}

		/// <summary>
		/// Keeps the higher priority when a node is added more than once.
		/// </summary>
		private void AE_AddTarget(NavigationNode node, float priority)
		{
			float cur;
			if (autoExploreTargets.TryGetValue(node, out cur))
				priority = Mathf.Max(priority, cur);
			autoExploreTargets[node] = priority;
		}

		/// <summary>
		/// Each exit node of the star with at least one endpoint in an explored star becomes a
		/// target, once per exit.
		/// </summary>
		private void AE_AddAllConnectionsToExploredSytems(Star s)
		{
			foreach(NavigationNode nodeFromStar in s.GetNodesConnectedToOtherStars())
			{
				foreach (NavigationNode endNode in nodeFromStar.GetAllInterstelarEndPoints())
				{
					Star endStar = endNode.GetStar();
					if (endStar == null || !endStar.WasExploredBy(this))
						continue;
					
					AE_AddTarget(nodeFromStar, 1f);
					break;
				}
			}
		}

		/// <summary>
		/// Fewest jumps from any colonized star to the target, ignoring unreachable pairs; -1 when
		/// none is reachable or the empire has no stars.
		/// </summary>
		private int AE_GetMinDistanceToEmpire(Star target, HashSet<Star> empire)
		{
			int minDist = int.MaxValue;
			
			foreach (Star s in empire)
			{
				int dist = universe.GetStarSeparationLevels(s, target, this, true);
				if (dist < 0)
					continue;
				if (dist < minDist)
					minDist = dist;
			}
			
			if (minDist == int.MaxValue)
				return -1;
			return minDist;
		}
		
		/// <summary>
		/// For each endpoint star not yet explored or with undiscovered connections, adds the
		/// endpoint node. One jump away gives priority 1; other reachable distances give 1/(1 + d),
		/// so 3 jumps give 0.25. Unreachable stars are skipped.
		/// </summary>
		private void AE_AddUnexploredSystems(HashSet<Star> empire)
		{	
			foreach (Star s in ExploredStars)
			{
				if (!s.HasAllConnectionsDiscoveredBy(this))
					continue;
				
				foreach (NavigationNode nodeFromStar in s.GetNodesConnectedToOtherStars())
				{
					foreach (NavigationNode endNode in nodeFromStar.GetAllInterstelarEndPoints())
					{
						Star endStar = endNode.GetStar();
						if (endStar == null || (endStar.WasExploredBy(this) && endStar.HasAllConnectionsDiscoveredBy(this)))
							continue;
						
						int dist = AE_GetMinDistanceToEmpire(endStar, empire);	
						if (dist == 1)
						{
							AE_AddTarget(endNode, 1f);
						}
						else if (dist >= 0)
						{
							float priority = 1f / (1f + dist);
							AE_AddTarget(endNode, priority);
						}
					}
				}
			}
		}

		/// <summary>
		/// Unconsumed known anomalies at 2.5, above any system or planet target.
		/// </summary>
		private void AE_AddAnomalies()
		{
			foreach (Anomaly a in knownAnomalies)
			{
				if (a.consumed)
					continue;
				AE_AddTarget(a, 2.5f);
			}
		}

		/// <summary>
		/// Repeats rounds of one-ship moves until none happens, at most 25 rounds. Chosen
		/// destinations are reserved so fleets spread out; when every fleet is stuck once, star
		/// reservations are dropped and one more round is tried.
		/// </summary>
		public void RunAutoExplore_OLD (Fleet onlyThisFleet = null)
		{
			UpdateAutoExploreOpenSet();
			HashSet<NavigationNode> autoExplorationDestinations = new HashSet<NavigationNode>();
			List<Fleet> copy = new List<Fleet>(fleets);
			// Destinations of fleets already travelling are reserved first, stars by their star
			// and planets as themselves.
			foreach (var f in copy) {
				if (onlyThisFleet != null && f != onlyThisFleet)
					continue;
				if (f.IsDeleted () || !f.InTransit ())
					continue;
				NavigationNode target = f.FinalDestination;
				if (target == null)
					continue;
				if (target is Planet)
					autoExplorationDestinations.Add (target);
				else
					autoExplorationDestinations.Add (target.GetStar ());
			}

			bool moved = true;
			int ctr = 0;
			bool ignoreExisting = false;
			while (moved) {
				ctr++;
				if (ctr > 25) {
					Debug.LogWarning ("Warning, max iterations reached while auto-explore.");
					break;
				}
				moved = false;
				bool autoexploredSomething = false;
				copy = new List<Fleet> (fleets);
				foreach (var f in copy) {
					f.RefreshFleetStatus ();
					if (onlyThisFleet != null && f != onlyThisFleet)
						continue;
					if (!f.CanReceiveMoveAction ())
						continue;
					if (!f.CheckStatusAny (FleetStatus.AutoExplore))
						continue;
					// Counts ships still set to auto-explore that have not moved this turn.
					int selectiveCount = 0;
					foreach (Ship s in f.Ships)
						if (s.CheckStatus (FleetStatus.AutoExplore) && !s.CheckStatus (FleetStatus.AlreadyMoved))
							selectiveCount++;
					if (selectiveCount == 0)
						continue;
					//Cannot move before "entering" orbit
					Star fleetOrbiting = f.orbiting.GetStar ();
					NavigationNode target = fleetOrbiting.GetUnexploredPlanetForAutoExplore (f, this, autoExplorationDestinations);
					if (target != null && AutoExploreNode (f, target)) {
						moved = true;
						autoExplorationDestinations.Add (target);
						continue;
					}
					//Things left being explored? Keep moving if we are aware.
					//select closest undiscovered destination
					Star aboutToGo = null;
					aboutToGo = AutoExploreGetNextUnexploredStar (f, autoExplorationDestinations);
					if (aboutToGo != null) {
						bool isBlackHole = aboutToGo.IsBlackHole ();
						bool isInterstellar = aboutToGo != f.orbiting.Root;
						// A black hole in another system is travelled to directly; otherwise the
						// fleet heads for the closest usable warpgate into the star.
						NavigationNode good = (isBlackHole && isInterstellar ? aboutToGo : AutoExploreGetClosestWarpgateTo (f,f.orbiting.GetStar (), aboutToGo));
						// Unreachable stars are reserved so they are not picked again, and the
						// round repeats.
						if (good == null) {
							if (!autoExplorationDestinations.Contains (aboutToGo)) {
								autoExplorationDestinations.Add (aboutToGo);
								moved = true;
							}
							continue;
						} else if (AutoExploreNode (f, good)) {
							moved = true;
							autoExplorationDestinations.Add (aboutToGo);
							continue;
						}
					}
					// Marks a fleet that could not be given a move this round.
					autoexploredSomething = true;
				}

				if (!moved && autoexploredSomething && !ignoreExisting) {
					//we all idle with things to explore in open set and no target is valid.
					//ignore target existing this may cause bouce but is better than blocked system.
					//just for this first time in this method I guess
					ignoreExisting = true;
					moved = true;
					HashSet<NavigationNode> temp = new HashSet<NavigationNode>();
					foreach (var node in autoExplorationDestinations) {
						if (!(node is Star))
							temp.Add (node);
					}
					autoExplorationDestinations = temp;
				}
			}
		}

		/// <summary>
		/// Returns only the first eligible ship, so each move splits one ship off the fleet; null
		/// when none is eligible.
		/// </summary>
		private List<ShipInfo> GetAutoExploreSplitData (Fleet f)
		{
			List<ShipInfo> shipInfoList = new List<ShipInfo> ();
			foreach (var s in f.Ships) {
				if (s.CheckStatus (FleetStatus.AutoExplore) && !s.CheckStatus (FleetStatus.AlreadyMoved)) {
					shipInfoList.Add (new ShipInfo (s));
					break;
				}
			}
			if (shipInfoList.Count == 0)
				return null;			
			return shipInfoList;
		}

		/// <summary>
		/// Sends one eligible ship to the target; returns true once an action was dispatched and
		/// false when no ship was eligible.
		/// </summary>
		private bool AutoExploreNode (Fleet f, NavigationNode target)
		{
			List<ShipInfo> shipInfoList = null;
			shipInfoList = GetAutoExploreSplitData (f);
			if (shipInfoList == null)
				return false;
			ActionFleetMoveShips action = new ActionFleetMoveShips (f, target, shipInfoList);
			action.senderPlayerID = playerID;
			action.bAutoExplore = true;
			GameAction oldRunningAction = universe.runningAction;
			universe.DispatchAction (action);
			universe.runningAction = oldRunningAction;
			
			return true;
		}

		/// <summary>
		/// A star is allowed when it is the star of the fleet's own final destination or is not
		/// reserved.
		/// </summary>
		public bool AutoExploreShouldGoToStar (Fleet f, Star star, HashSet<NavigationNode> skipNodes)
		{
			NavigationNode finalDestinationChild = f.FinalDestination;
			if (finalDestinationChild != null)
				finalDestinationChild = finalDestinationChild.GetStar ();
			return star == finalDestinationChild || !skipNodes.Contains (star);
		}

		/// <summary>
		/// Requires a fleet in orbit, otherwise it throws. At a usable warpgate it first tries the
		/// connected star; then any neighbouring star still worth exploring, where the last one
		/// found wins; then the nearest star of the frontier.
		/// </summary>
		Star AutoExploreGetNextUnexploredStar (Fleet fleet, HashSet<NavigationNode> skipSystems = null)
		{
				MajorCivilization plyr = this;
				Universe u = plyr.universe;
				if (fleet == null || fleet.orbiting == null)
					throw new InvalidOperationException ("fleet in GetClosestUnexploredNodeFrom must be valid and orbiting a node");

				Star bestFound = null;


				// in this special case where we're in a warpgate, we just stargate

				if (fleet.orbiting != null && fleet.orbiting is Warpgate) {
					Warpgate w = fleet.orbiting as Warpgate;
					if (w.IsAvailableTo (plyr)) {
						Star toStar = (fleet.orbiting as Warpgate).GetConnectedStar ();
						if (!toStar.IsFullyExplored (plyr) || this.autoExploreOpenSet.Contains (toStar)) {
							if (AutoExploreShouldGoToStar (fleet, toStar, skipSystems) && fleet.CanTravelTo (toStar)) {
								if (IsUsefulToExploreStar (fleet, toStar))
									return toStar;
							}		
						}
					}
				}
				int examined = 0;
				foreach (Star star in fleet.orbiting.GetStar().GetNeighbouringStars(plyr)) {
					if (!AutoExploreShouldGoToStar (fleet, star, skipSystems))
						continue;
					if (!star.IsFullyExplored (plyr) || this.autoExploreOpenSet.Contains (star)) {
						if (fleet.CanTravelTo (star)) {
							if (IsUsefulToExploreStar (fleet, star))
								bestFound = star;
						}
					}
				}
				if (bestFound != null)
					return bestFound;

				int count = autoExploreOpenSet.Count;
				int bestDistance = int.MaxValue;
				for (int i = 0; i < count; i++)
				{
					Star s = autoExploreOpenSet[i];
					if (!AutoExploreShouldGoToStar (fleet, s, skipSystems))
						continue;
					if (s.IsFullyExplored(plyr) && s.IsFullyExplored (plyr))
						continue;
					int distance = u.GetStarSeparationLevels(fleet.orbiting.GetStar(), s, plyr, false);

					examined++;

					// Needs a strictly shorter distance, so ties keep the earlier frontier entry.
					if (distance < 0 || distance > bestDistance || distance >= bestDistance)
						continue;
					if (fleet.CanTravelTo (s) && IsUsefulToExploreStar (fleet, s)) {
						bestFound = s;
						bestDistance = distance;
					}
				}

				return bestFound;
		}

		/// <summary>
		/// Among the target star's fully explored neighbours, picks the one fewest jumps from the
		/// fleet's star and returns the target's warpgate to it, if the fleet can travel there;
		/// null when none fits.
		/// </summary>
		private NavigationNode AutoExploreGetClosestWarpgateTo (Fleet f,Star from, Star target) {
			int minSteps = int.MaxValue;
			NavigationNode w = null;
			foreach (Star neighbour in target.GetNeighbouringStars(null)) {

				if (!neighbour.IsFullyExplored (this))
					continue;
				int stepsToNeighbour = universe.GetStarSeparationLevels (from, neighbour, this, false);
				NavigationNode wg = target.GetWarpgateTo (neighbour);
				if (wg == null)
					continue;
				if (stepsToNeighbour >= 0 && stepsToNeighbour < minSteps) {
					//Avoid those gate we cannot travel from...
					if (f.CanTravelTo (wg)) {
						w = wg;
						minSteps = stepsToNeighbour;
					}
				}
			}
			return w;
		}

		/// <summary>
		/// Caches the first score and builds the auto-explore frontier, which is not serialized.
		/// </summary>
		internal override void PostInit ()
		{
			base.PostInit ();
			currentScore = CalculateScore ();

			CreateAutoExploreOpenSet ();
		}

		public bool HadDefensivePactWith (MajorCivilization targetCiv)
		{
			Relationship rel = GetRelationshipWith(targetCiv);
			if (rel != null)
				return rel.HasDefensivePact ();
			else
				return false;
		}

		public float GetInventoryCredits()
		{
			
			return this.billionCredits;
		}

		/// <summary>
		/// Credit change since OnTurn stored lastBillionCredits.
		/// </summary>
		public float GetEarnedCredits () {
			return billionCredits - lastBillionCredits;
		}

		public InterstellarStockExchange GetInterstellarStockExchange()
		{
			// Indexed by this empire's ID.
			return universe.interstellarStockExchanges[ID];
		}

		/// <summary>
		/// Per colony adds population, production points and structure cost times
		/// PRODUCTION_GEO_FACTOR, then development structures and total income, all times 1 plus
		/// the GDP perk; a perk of 0.1 turns 500 into 550. A dead empire gives 0.
		/// </summary>
		public float GetRawGDP()
		{
			float total = 0;
			if (IsAlive) {
				foreach (Colony col in Colonies) {
					total += col.Population;
					total += col.GetProductionPoints ();
					total += col.structures.Sum (s => s.GetProductionCost (universe) * PRODUCTION_GEO_FACTOR);
				}
				foreach (NodeDevelopment col in developments) {
					total += col.GetStructures ().Sum (s => s.GetProductionCost (universe) * PRODUCTION_GEO_FACTOR);
				}
				total += CalculateTotalIncome ();
			}
			return total * (1 + (float)GetRacialPerkValue ("perk_gdp_bonus"));
		}

		/// <summary>
		/// Creates the achievement manager on first use, covering empires built without the full
		/// constructor.
		/// </summary>
		public override void OnAchievementEvent (AchievementEventType achievementEventType, int quantity = 1)
		{
			if (achievementManager == null) { 
				achievementManager = new AchievementManager (this);
			}
			achievementManager.OnEvent (achievementEventType, quantity);
		}

		// --------------- Player Debug ---------------
		public string ucpDiplomacyDebug() {
			MajorCivilization me = this;
			string result = me.Name;
			foreach (Civilization other in Client.GetUniverse().civilizations) {
				if (other.IsMajorCivilization() && other.ID != me.ID && this.HasRelationshipWith(other) && other.IsAlive) {
					result += ", " + other.Name + " ";
					Relationship r = me.GetRelationshipWith(other);
					float disp = r.GetCurrentDisposition();
					result += disp.ToString("0.##");
					result += " " + r.GetDiplomaticTone().ToString().ToLower();
					if (r.IsAtWar) result += " War";
					if (r.IsAllied) result += " Allies";
					if (r.HasAcceptEmbassy()) result += " Embassy";
					if (r.HasOpenBorders()) result += " Open";
					if (r.HasDefensivePact()) result += " Defense";
					if (r.HasResearchTreaty()) result += " Research";
					if (r.HasTradeTreaty()) result += " Trade";
					if (r.HasNonAggressionPact()) result += " NonAggression";
					if (r.HasTruce()) result += " Truce";
				}
			}
			return result;
		}

		public void ucpCheatISeeAll() {
			MajorCivilization p = this;
			Client.UCPLog("cheat ISeeAll :: " + p.Name);
			p.ucpAddOmniscient();
		}

		public void ucpCheatMoola() {
			MajorCivilization p = this;
			Client.UCPLog("cheat Moola :: " + p.Name);
			// Grants 1000 credits at once.
			this.billionCredits += 1000;
			universe.DispatchMessage(new MessageRefreshEmpire(this.ID));
		}

		public void ucpCheatEureka() {
			MajorCivilization p = this;
			// Tops research stock up to the current technology's cost, only when short of it.
			float overCost = this.research.GetCurrentResearchCost() - this.research.stockPoints;
			if (overCost > 0) {
				Client.UCPLog("cheat Eureka :: " + p.Name);
				this.research.IncreaseStockPoints(overCost);
				universe.DispatchMessage(new MessageRefreshEmpire(this.ID));
			}
		}

		/// <summary>
		/// One-line summary of finances, research, military, security, agents and leader types.
		/// </summary>
		public string ucpOverviewDebug() {
			MajorCivilization n = this;
			string result = n.Name;
			result += ", balance " + this.billionCredits.ToString("0.##");
			result += ", income " + n.CalculateTotalIncome().ToString("0.##");
			result += ", upkeep " + base.CalculateTotalUpkeep().ToString("0.##");
			result += ", net " + (n.CalculateTotalIncome() + base.CalculateTotalUpkeep()).ToString("0.##");
			result += ", tax " + this.taxation.ToString();
			result += ", research " + this.CalculateResearchPoints().ToString("0.##");
			Technology curr = this.research.CurrentResearch;
			if (curr != null)
				result += "/" + ((int)curr.GetCost(this.universe)).ToString("0.##");
			else
				curr = this.research.LastResearch;
			// no tech has been selected and none is still being researched
			if (curr != null)
				result += " : " + curr.Name;
			result += ", militaty " + n.GetMilitaryRating().ToString("0.##");
			result += ", warFronts " + n.GetWarFrontsCount().ToString();
			result += ", security " + n.GetEmpireSecurity().ToString("0.##");
			result += ", agent# " + n.GetAgentCount().ToString();
			result += ", leaders# " + n.LeadersCount.ToString();
			if (n.LeadersCount != 0)
			foreach (var l in leaders) {
			    result += "^" + l.TypeKey;
			}
			return result;
		}

		public string ucpReservesDebug() {
			MajorCivilization p = this;
			string result = p.Name;

			// Reads the AI player's reserves, so this empire must have an AI player.
			var reservesDict = ((global::AI.AIPlayer)this.universe.GetAIPlayerFor(this)).economyManager.reserves;
			var required = ((global::AI.AIPlayer)this.universe.GetAIPlayerFor(this)).economyManager.GetRequiredReserves();

			result += " Reserves = " + required.ToString("0.00");

			result += ", General = " + reservesDict[global::AI.EconomyManager.ReserveType.GENERAL].ToString("0.00");

			result += ", Economic = " + reservesDict[global::AI.EconomyManager.ReserveType.ECONOMIC].ToString("0.00");

			result += ", Military = " + reservesDict[global::AI.EconomyManager.ReserveType.MILITARY].ToString("0.00");

			result += ", Diplomatic = " + reservesDict[global::AI.EconomyManager.ReserveType.DIPLOMATIC].ToString("0.00");

			result += ", Research = " + reservesDict[global::AI.EconomyManager.ReserveType.RESEARCH].ToString("0.00");

			result += ", Espionage = " + reservesDict[global::AI.EconomyManager.ReserveType.ESPIONAGE].ToString("0.00");

			result += ", Leadership = " + reservesDict[global::AI.EconomyManager.ReserveType.LEADERSHIP].ToString("0.00");



			return result;
		}
		
		public string ucpAgentDebug() {
			MajorCivilization p = this;
			int ctr;
			string result = p.Name + ", agents count ";
			ctr = agentPool.Count;
			result += ctr.ToString() + "\n";
			foreach (SpyAgent agent in agentPool) {
				result += agent.Name + ", level ";
				ctr = agent.AgentLevel;
				result += ctr.ToString() + ", state ";
				result += agent.GetAgentState().ToString() + ", location ";
				result += agent.GetLocationName() + ", assignment ";
				result += agent.GetCurrentMission() == null ? "N/A" : agent.GetCurrentMission().key;
				result += "\n";
			}
			return result;
		}

		public string ucpLeaderDebug() {
			MajorCivilization q = this;
			string result = q.Name + "\n";
			foreach (var l in leaders) {
				result += "  " + l.ucpLeaderDebug() + "\n";
			}
			return result;
		}

		/// <summary>
		/// Records the star and returns true the first time, false afterwards.
		/// </summary>
		public bool VisitStar(Star star)
		{
			if (visitedStars.Contains(star))
				return false;
			visitedStars.Add(star);
			return true;
		}

		/// <summary>
		/// Normal gravity always fits, and the All tolerance fits everything; otherwise Low or High
		/// fits only a perk of the same name.
		/// </summary>
		public bool IsGravityTolerantToPlanet (Planet p) {
			string tolerance = (string)GetRacialPerkValue ("perk_gravity_tolerance");
			if (p.gravityLevel == GravityTable.GravityLevels.Normal || tolerance == "All")
				return true;
			else if (p.gravityLevel == GravityTable.GravityLevels.Low && tolerance == GravityTable.GravityLevels.Low.ToString ())
				return true;
			else if (p.gravityLevel == GravityTable.GravityLevels.High && tolerance == GravityTable.GravityLevels.High.ToString ())
				return true;	
			return false;
		}

		///Since I cannot create a Ceasefire anymore due to making it
		///external, do it for when a war is forcebly unpacted (when
		/// losing a player...)
		public void OnCeaseFire (MajorCivilization to)
		{
			//Self colonies interrupt blockades.
			foreach (Colony c in colonies) {
				if (c.blockader == to)
					c.DoInterruptBlockade ();
			}
		}

		public KnownColonyData GetKnownColony (CelestialBody currentLocation)
		{
			// Returns the settlement of the known node with the body's ID when it is colony data,
			// otherwise null.
			return KnownNodes.ToList ().Find (node => node.ID == currentLocation.ID).KnownSettlement as KnownColonyData;
		}

		public override bool CanBeInvaded ()
		{
			return true;
		}

		/// <summary>
		/// Notifies a living empire that an independent no longer counts it as protector.
		/// </summary>
		internal void OnRemovingProtectorState (IndependentCivilization independentCivilization)
		{
			if (IsAlive)
				this.AppendNotification (new NotificationIndependentAllyChanged (independentCivilization), -1);
		}
		internal void OnBecomingProtectorState (IndependentCivilization independentCivilization)
		{
			if (IsAlive) {
				// The new protector ends its own blockade of the independent's capital.
				if (independentCivilization.CapitalColony != null && independentCivilization.CapitalColony.blockader == this) {
					independentCivilization.CapitalColony.DoInterruptBlockade ();
				}
				this.AppendNotification (new NotificationIndependentStatusChange (independentCivilization, true), -1);
			}
		}
		
		/// <summary>
		/// With the Antaran victory active, starting a relic research lab on a relic planet claims
		/// the first unused of three construction GNN events; esu records that one was claimed, and
		/// a client then sends it.
		/// </summary>
		public void OnNodeDevelopmentStartBuildStructure (NodeDevelopment nodeDevelopment, string structureKey, IBuildable buildeable, Backend.Fleets.Ship orker)
		{
			if (nodeDevelopment.Placement != null && nodeDevelopment.Placement is Planet) {
				Planet myPlanet = nodeDevelopment.Placement as Planet;
				if (myPlanet.IsAntaranRelic ()
					&& universe.IsVictoryConditionActive (Universe.VictoryType.Antarans)
					&& buildeable != null && structureKey == AntaranCivilization.RELIC_RESEARCH_LAB) {
					string gnnKey = "gnn_event_antaran_ruin_construction";
					
					
					string variant = "Ruin Construction 1 A";
					int r = universe.GetRandom(0).Next(0, 2);
					bool esu = false;
					if (universe.gnn.CanTriggerEvent(gnnKey + "_1")) {
						esu = true;
						variant = r == 0 ? "Ruin Construction 1 A" : "Ruin Construction 1 B";
						universe.gnn.RegistryGNNEventDispatched(gnnKey + "_1");
					} else if (universe.gnn.CanTriggerEvent(gnnKey + "_2")) {
						esu = true;
						variant = r == 0 ? "Ruin Construction 2 A" : "Ruin Construction 2 B";
						universe.gnn.RegistryGNNEventDispatched(gnnKey + "_2");
					} else if (universe.gnn.CanTriggerEvent(gnnKey + "_3")) {
						esu = true;
						variant = r == 0 ? "Ruin Construction 3 A" : "Ruin Construction 3 B";
						universe.gnn.RegistryGNNEventDispatched(gnnKey + "_3");
					}
					if (!universe.IsServer && esu) {
						GNNEvent.GNNEventContext context = new GNNEvent.GNNEventContext( this.race );
						GNNEvent.GNNEventData data = new GNNEvent.GNNEventData( gnnKey, variant, context);
						universe.DispatchMessage(new MessageGNNEvent(Client.GetLocalPlayer().civilizationID, data));
					}
				}

			}
		}

		/// <summary>
		/// Overwrites static tuning values from a mapping keyed by field name. oathBreaker and
		/// warmongerism are nested mappings, and unknown keys are logged and skipped. The values
		/// are shared by every empire, and ones copied earlier, such as baseScannerRange, keep the
		/// old value.
		/// </summary>
		public static void DeSerializeGlobalMapping (Mapping source)
		{
			if (source == null) {
				Debug.LogError ("Unable to deserialize null mapping");
				return;
			}
			foreach (var entry in source.Entries) {
				switch (((Scalar)entry.Key).Text) {
					case "CREDITS_SCORE_FACTOR":
						CREDITS_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "RESEARCH_SCORE_FACTOR":
						RESEARCH_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "POPULATION_SCORE_FACTOR":
						POPULATION_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "EXTERMINATION_SCORE_FACTOR":
						EXTERMINATION_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "FLEET_SCORE_FACTOR":
						FLEET_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "GROUND_ARMY_SCORE_FACTOR":
						GROUND_ARMY_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "BUILDINGS_SCORE_FACTOR":
						BUILDINGS_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "DISCOVERED_PLANETS_SCORE_FACTOR":
						DISCOVERED_PLANETS_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "GUARDIAN_DEFEATED_SCORE_FACTOR":
						GUARDIAN_DEFEATED_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "TECH_BUILDING_1_FACTOR":
						TECH_BUILDING_1_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "TECH_BUILDING_2_FACTOR":
						TECH_BUILDING_2_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "TECH_BUILDING_3_FACTOR":
						TECH_BUILDING_3_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "GMF_SHARE_SCORE_FACTOR":
						GMF_SHARE_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "ANTARAN_RELIC_SCORE_FACTOR":
						ANTARAN_RELIC_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "ANTARAN_PORTAL_SCORE_FACTOR":
						ANTARAN_PORTAL_SCORE_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "RANDOM_EVENT_PERIODICITY":
						// ParseInt's second argument is the fallback, so a bad value sets 0.
						RANDOM_EVENT_PERIODICITY = Utils.ParseInt (entry.Value.ToString (), 0);
						break;
					case "HOME_PLANET_INITIAL_POPULATION":
						HOME_PLANET_INITIAL_POPULATION = Utils.ParseInt (entry.Value.ToString (), 0);
						break;
					case "COLONY_MILITARY_SCORE":
						COLONY_MILITARY_SCORE = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "MAXIMUM_SPY_COUNT":
						MAXIMUM_SPY_COUNT = Utils.ParseInt (entry.Value.ToString (), 0);
						break;
					case "SPY_SPAWNING_FACTOR":
						SPY_SPAWNING_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "ESPIONAGE_SECURITY_FACTOR":
						ESPIONAGE_SECURITY_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "ESPIONAGE_INFILTRATION_FACTOR":
						ESPIONAGE_INFILTRATION_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "ESPIONAGE_MIN_LENGTH_MODIFIER":
						ESPIONAGE_MIN_LENGTH_MODIFIER = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "EXCELLENCE_VICTORY_NOTIFICATION_TURNS_BEFORE_END":
						EXCELLENCE_VICTORY_NOTIFICATION_TURNS_BEFORE_END = Utils.ParseInt (entry.Value.ToString (), 0);
						break;
					case "SCANNER_RANGE_BASE":
						SCANNER_RANGE_BASE = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "BASE_SPY_SECURITY":
						BASE_SPY_SECURITY = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "BASE_SPY_TRAINING_TIME":
						BASE_SPY_TRAINING_TIME = Utils.ParseInt (entry.Value.ToString (), 0);
						break;
					case "BASE_EMPIRE_SECURITY":
						BASE_EMPIRE_SECURITY = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "BASE_SPY_TRAINING_COST":
						BASE_SPY_TRAINING_COST = Utils.ParseInt (entry.Value.ToString (), 0);
						break;
					case "BASE_ESPIONAGE_RATING":
						BASE_ESPIONAGE_RATING = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "SPY_TRAINING_COST_FACTOR":
						SPY_TRAINING_COST_FACTOR = Utils.ParseFloat (entry.Value.ToString ());
						break;
					case "SABOTAGE_RESEARCH_MODIFIER":
						SABOTAGE_RESEARCH_MODIFIER = Utils.ParseFloat (entry.Value.ToString ());
						break;
					// Nested keys that are not recognised are skipped silently.
					case "oathBreaker":
						List<MappingEntry> values = ((Mapping)(entry.Value)).Entries;
						foreach (MappingEntry valueEntry in values) {
							switch (((Scalar)valueEntry.Key).Text) {
								case "oathBreakDiscountRate":
									oathBreakDiscountRate = Utils.ParseFloat (((Scalar)valueEntry.Value).Text);
									break;
								case "promiseKeeperThreshold":
									promiseKeeperThreshold = Utils.ParseFloat (((Scalar)valueEntry.Value).Text);
									break;
								case "promiseBreakerThreshold":
									promiseBreakerThreshold = Utils.ParseFloat (((Scalar)valueEntry.Value).Text);
									break;
							}
						}
						break;
					case "warmongerism":
						List<MappingEntry> values2 = ((Mapping)(entry.Value)).Entries;
						foreach (MappingEntry valueEntry in values2) {
							switch (((Scalar)valueEntry.Key).Text) {
								case "warmongerDiscountRate":
									warmongerDiscountRate = Utils.ParseFloat (((Scalar)valueEntry.Value).Text);
									break;
								case "peacemongerThreshold":
									peacemongerThreshold = Utils.ParseFloat (((Scalar)valueEntry.Value).Text);
									break;
								case "warmongerThreshold":
									warmongerThreshold = Utils.ParseFloat (((Scalar)valueEntry.Value).Text);
									break;
								case "warmongerIncreaseValue":
									warmongerIncreaseValue = Utils.ParseFloat (((Scalar)valueEntry.Value).Text);
									break;
							}
						}
						break;
					case "MAX_SPY_SECURITY":
						MAX_SPY_SECURITY = Utils.ParseFloat (entry.Value.ToString ());
						break;
					default:
						Debug.LogWarning ("Unknown field " + ((Scalar)entry.Key).Text);
						break;
				}
			}
		}

		/// <summary>
		/// 1 plus the spy-trainer perk, the telepathic training value and the leader bonus as a
		/// percentage; a perk of 0.2 and a leader bonus of 10 give 1.3.
		/// </summary>
		internal float GetSpyExperienceModifier()
		{
			var colTemp = this;
			float modifier = 1;

			modifier += (float)GetRacialPerkValue ("perk_spy_trainer");
			modifier += GetAchievementValue("techachievement_telepathic_training");
			modifier += colTemp.GetGeneralLeaderBonusValue (LeaderBonus.TYPE_SPIES_EXPERIENCE) / 100;

			return modifier;
		}
	}
}
