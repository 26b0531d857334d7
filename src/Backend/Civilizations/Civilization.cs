/*
 * Models one empire, player or AI, in the galaxy. It owns its colonies, fleets, leaders,
 * notifications and lists of known technology. It delegates research, diplomacy, blueprints and
 * tutorials to components built in its constructor. The constructor takes a sequential index from
 * the universe and sets up those components in a fixed order. It then feeds research knowledge
 * back in and seeds base blueprints. Star knowledge is built by discovering every star and
 * exploring those tied to the home star, the capital, own fleets, or all of them when omniscient.
 * Remaining members derive values such as the main colony, war counts and colonized stars.
 */
using System;
using Backend.Core;
using Backend.Galaxy;
using Backend.MatchSetup;
using Backend.Settlements;
using Backend.Fleets;
using Backend.Leaders;
using Backend.Notifications;
using System.Linq;
using Backend.Research;
using Backend.Diplomacy;
using Backend.Tutorials;
using System.Collections.Generic;



namespace Backend.Civilizations
{
	[GameDataAttribute]
	public abstract partial class Civilization : ObjectBase, IActionHandler, IChecksum
	{

		/// <summary>
		/// Public static and not readonly, so these tuning values are shared by every civilization
		/// and changing one affects all instances at once.
		/// </summary>
		public static float COLONY_UPKEEP_MIN = 5;
		public static float COLONY_UPKEEP_FACTOR = 16;
		public static float STARBASE_UPKEEP_MIN = 5;
		public static float STARBASE_UPKEEP_FACTOR = 16;
		public static float UPKEEP_LOGARITMIC_BASE = 2;
		public static int PERK_MAX_SCORE = 100;
		public static float JUMP_GATE_TRAVEL_FACTOR = 1;
		public static float SCRAP_STRUCTURE_VALUE_FACTOR = 0.25f;
		public static float SCRAP_SHIP_VALUE_FACTOR = 0.25f;
		public static float PRODUCTION_GEO_FACTOR = 0.2f;
		public static int AUTO_EXPLORE_HOMESTAR = 1;
		/// <summary>
		/// Has no initializer, so it reads 0 until something assigns it.
		/// </summary>
		public static float BASE_FLEET_SUPPORT;
		/// <summary>
		/// Null until assigned; GetInitialBlueprintTemplates hands this list to the ship builder
		/// for civilizations not controlled by AI.
		/// </summary>
		public static List<ShipBlueprintTemplate> PLAYER_BLUEPRINT_TEMPLATES;

		public abstract bool IsMajorCivilization();
		public abstract bool HasRelationshipWith(Civilization target);
		public abstract bool HasMinorRelationshipWith(Civilization target);
		public abstract void ContactCivilization(Civilization newContact, IPositionScanner contactedBy, IPositionDetectable detected);

		/// <summary>
		/// Stays -1 when the parameterless constructor is used; the full constructor replaces it
		/// with the universe's running counter.
		/// </summary>
		public int index = -1;
		public int destroyedBy = -1;
		public List<Colony> colonies = new List<Colony>();
		public List<NodeDevelopment> developments = new List<NodeDevelopment>();

		public List<Leader> leaders = new List<Leader>();
		public List<Fleet> fleets = new List<Fleet>();
		public List<Notification> notifications = new List<Notification>();

		/// <summary>
		/// if object can't be seen with actual or discovered by vision 100% (like seen sattelite by drones over
		/// enemy colony) this hash is empty in PostUpdate, still set it though during the the turn
		/// </summary>
		protected HashSet<ObjectBase> objectsInVisibilityRange = new HashSet<ObjectBase>();
		public List<Settlements.Settlement> blockadingSettlements = new List<Settlements.Settlement>();
		/// <summary>
		/// because of the ghost scan mechanic with last turn data, only remember list of own fleet who detected us
		/// stored in difference. there is only an entry for each sensor. so at the end of the turn (Update) you will
		/// only hold information of fleets detected in the current turn
		/// Int - scanningFleetId, List - Fleets
		/// </summary>
		public Dictionary<int, List<Fleet>> detectedFleetsByScanner = new Dictionary<int, List<Fleet>>();
		public Dictionary<int, List<Notification>> notificationHistory = new Dictionary<int, List<Notification>>();
		public List<Star> claimedStars = new List<Star>();

		public bool IsAlive = true;

		public List<NavigationNode> jumpNodes = new List<NavigationNode>();

		public TaxationLevels taxation = TaxationLevels.Thirty;
		public Colony.FocusType empireFocus = Colony.FocusType.Balanced;

		/// <summary>
		/// Kept private so callers only read it, through ExploredStars and KnownStarsCount.
		/// </summary>
		private List<Star> exploredStars = new List<Star>();


		public int KnownStarsCount
		{
			get
			{
				return this.exploredStars.Count;
			}
		}

		public IEnumerable<Star> ExploredStars
		{
			get
			{
				return this.exploredStars;
			}
		}

		public IEnumerable<KnownNodeData> KnownNodes
		{
			get
			{
				return this.knownNavigationNodes.Values;
			}
		}

		protected Dictionary<int, KnownNodeData> knownNavigationNodes = new Dictionary<int, KnownNodeData>();
		public List<ShipModuleModType> knownShipModuleMods_DEPRECATED = new List<ShipModuleModType>();
		public List<ShipModule> knownShipModules = new List<ShipModule>();
		public List<ShipHullType> knownShipHulls = new List<ShipHullType>();
		public HashSet<ColonyStructureType> knownStructures = new HashSet<ColonyStructureType>();
		public List<PlanetDefense> knownPlanetDefenses = new List<PlanetDefense>();
		public HashSet<TechAchievement> knownTechAchievements = new HashSet<TechAchievement>();
		public List<Miniaturization> knownMiniaturizations = new List<Miniaturization>();
		public List<ColonyProject> knownProjects = new List<ColonyProject>();
		public List<Anomaly> knownAnomalies = new List<Anomaly>();
		public List<ShipBlueprint> availableBaseBlueprints = new List<ShipBlueprint>();
		private string starSystemNameWhenDestroyed = String.Empty;
		public List<ShipModule> knownModulesWithModifiersEnabled = new List<ShipModule>();


		/// <summary>
		/// Holds -1 while not a member; the IsISEMember setter writes it through ISEBuiltFromTurn.
		/// </summary>
		public int iseBuiltFromTurn = -1;

		public List<Leader> contactedLeaders = new List<Leader>();

		public NavigationNode lastFleetDestination = null;
		public NavigationNode lastPlanetDestination = null;


		/// <summary>
		/// Leaves every field at its initializer value, for example index -1 and no components.
		/// </summary>
		public Civilization()
			: base()
		{
		}

		public Civilization(Player player, string raceKey, Universe localUniverse, GameRandom randomizer, GameStartPoint startPoint = null)
			: base(localUniverse)
		{
			// The universe counter is incremented even when the check below throws. With 30
			// civilizations created, they get 0 through 29, and a 31st gets 30 and fails.
			index = localUniverse.civilizationIndex++;
			if (index < 0 || index >= 30)
			{
				throw new InvalidOperationException("Invalid civilization index, max index = " + (30 - 1).ToString() + " value = " + index.ToString());
			}
			// -1 marks a civilization with no player.
			playerID = player == null ? -1 : player.playerID;
			race = universe.GetRaceByKey(raceKey);
			// No player or an AI player gets a random name from the race list; a human keeps their
			// own name and gets a visible queue.
			if (player == null || player.IsAIPlayer())
			{
				emperorName = race.emperorNames[randomizer.Next(race.emperorNames.Length)];
			}
			else
			{
				emperorName = player.name;
				visibleQueue = true;
			}

			billionCredits = startPoint != null ? startPoint.startingWealth : race.initialCredits;
			// Components must exist before UpdateKnowledge, which reads
			// research.knownApplications, so research is created first.
			tutorials = new Backend.Tutorials.TutorialManager(this);
			shipBuilder = new ShipBlueprintBuilderComponent(this, universe, this.GetInitialBlueprintTemplates());
			diplomacy = new DiplomacyComponent(this);
			research = new ResearchComponent(this, startPoint);

			if (IsOmniscient())
				omniscientModule = new OmniscientModule(this);
			UpdateKnowledge(research.knownApplications);
			// Only major civilizations run the research tutorial check.
			if (this is MajorCivilization)
			{
				CheckResearchTutorials(false);
			}

			// The four fighter-type blueprints are added once per constructed civilization; the
			// parameterless constructor skips them.
			AddFighterBlueprints();
			lastFleetDestination = null;
			lastPlanetDestination = null;
		}

		public List<Colony> Colonies
		{
			get { return colonies; }
		}

		public Player player
		{
			get
			{
				return universe.GetPlayer(playerID);
			}
		}

		public List<ShipBlueprint> knownBaseBlueprints
		{
			get
			{
				return this.availableBaseBlueprints;
			}
		}

		public virtual List<ShipBlueprint> knownBlueprints
		{
			get
			{
				return this.shipBuilder.availableBlueprints;
			}
		}

		public List<Notification> TurnNotifications
		{
			get
			{
				return this.notifications;
			}
		}

		/// <summary>
		/// AI civilizations start from their race's templates; all others share the static player
		/// list.
		/// </summary>
		public virtual List<ShipBlueprintTemplate> GetInitialBlueprintTemplates()
		{
			if (this.IsAIControlled())
			{
				return race.availableBlueprintTemplates;
			}
			else
			{
				return PLAYER_BLUEPRINT_TEMPLATES;
			}
		}

		internal override void PostInit()
		{
			// Integrity is checked before the base post-init runs.
			CheckPostTypeIntegrity();
			base.PostInit();
		}

		public string EmperorName
		{
			get
			{
				// Each read strips these seven characters and writes the result back to the field,
				// so the stored name changes on first access. For example, "Ka|r<on" becomes
				// "Karon".
				emperorName = emperorName.Replace("|", string.Empty);
				emperorName = emperorName.Replace("^", string.Empty);
				emperorName = emperorName.Replace("~", string.Empty);
				emperorName = emperorName.Replace("@", string.Empty);
				emperorName = emperorName.Replace("?", string.Empty);
				emperorName = emperorName.Replace("<", string.Empty);
				emperorName = emperorName.Replace(">", string.Empty);
				return this.emperorName;
			}
		}
		
		/// <summary>
		/// Guarded so the module is created once; star knowledge is then rebuilt with the
		/// omniscient rules.
		/// </summary>
		public void ucpAddOmniscient()
		{
			if (omniscientModule == null)
			{
				omniscientModule = new OmniscientModule(this);
				InitializeStarKnowledge();
			}
		}

		public void InitializeStarKnowledge()
		{
			// Every star is discovered. A star is also explored when omniscient, when it is the
			// home star or the capital's star, or when HasAnyFleet returns non-null for this
			// civilization.
			foreach (Star star in universe.stars)
			{
				star.Discover(null, this);
				if (IsOmniscient() || star == homeStar || (capitalColony != null && capitalColony.ColonizedPlanet.GetStar() == star || star.HasAnyFleet(this) != null))
				{
					star.Explore(null, this);
					star.DiscoverChildren(this);
					// Omniscient civilizations also explore the star's navigation nodes. Otherwise
					// the capital planet is explored, once for each qualifying star.
					if (IsOmniscient())
					{
						star.ExploreChildren<NavigationNode>(null, this);
					}
					else if (capitalColony != null)
					{
						capitalColony.ColonizedPlanet.Explore(null, this);
					}
				}
			}

			// A nonzero flag gives the home star a deep scan on top of exploration.
			if (AUTO_EXPLORE_HOMESTAR != 0 && homeStar != null)
			{
				homeStar.DeepScan(null, this);
			}
			// Refreshed last so visibility reflects all the discovery above.
			UpdateOverallVisibility();
		}

		public string Name
		{
			get
			{
				// Any non-null custom name wins, even an empty one.
				if (this.customName != null)
				{
					return this.customName;
				}
				else
				{
					return this.race.Name;
				}
			}
		}

		public void CreateStartingColony(Planet homeworld, int RNGSeed, GameStartPoint startPoint = null)
		{
			// A randomizer built from the seed makes the same seed populate the same homeworld.
			GameRandom randomizer = new GameRandom(RNGSeed);
			Planet.PopulateHomeworld(randomizer.Next(), homeworld, this);
			// The start point's population is used when given; otherwise the major-civilization
			// constant is used.
			homeworld.CreateColony(this, startPoint != null ? startPoint.startingPopulation : MajorCivilization.HOME_PLANET_INITIAL_POPULATION, false);
			this.homePlanet = homeworld;
			homeStar = homeworld.homeStar;

			// Capital structures are added only with a start point, and the list chosen depends on
			// major or minor status.
			if (startPoint != null)
			{
				if (this is MajorCivilization)
				{
					homeworld.Colony.AddCapitalStructures(startPoint.majorStartingStructures);
				}
				else
				{
					homeworld.Colony.AddCapitalStructures(startPoint.minorStartingStructures);
				}
			}
		}

		protected void AddStructureBlueprints()
		{
			// Adds one base blueprint per defending structure type and skips templates already
			// present, so repeated calls add no duplicates.
			List<ColonyStructureType> defenseStructures = ColonyStructureType.ToArray().Where(s => s.CanDefend()).ToList();
			for (int i = 0; i < defenseStructures.Count; i++)
			{
				ShipBlueprintTemplate structureTemplate = defenseStructures[i].shipTemplate;
				if (!availableBaseBlueprints.Any(b => b.template == structureTemplate))
				{
					availableBaseBlueprints.Add(new ShipBlueprint(structureTemplate, universe, this));
				}
			}
		}

		private void AddFighterBlueprints()
		{
			ShipBlueprint fighter = ShipBlueprintTemplate.CreateBlueprint(universe, ShipBlueprintTemplate.Get(ShipBlueprintTemplate.FIGHTER), this);
			availableBaseBlueprints.Add(fighter);
			ShipBlueprint bomber = ShipBlueprintTemplate.CreateBlueprint(universe, ShipBlueprintTemplate.Get(ShipBlueprintTemplate.BOMBER), this);
			availableBaseBlueprints.Add(bomber);
			ShipBlueprint heavyFighter = ShipBlueprintTemplate.CreateBlueprint(universe, ShipBlueprintTemplate.Get(ShipBlueprintTemplate.HEAVY_FIGHTER), this);
			availableBaseBlueprints.Add(heavyFighter);
			ShipBlueprint repairDrone = ShipBlueprintTemplate.CreateBlueprint(universe, ShipBlueprintTemplate.Get(ShipBlueprintTemplate.REPAIR_DRONE), this);
			availableBaseBlueprints.Add(repairDrone);
		}

		public ShipBlueprint FindAvailableBaseBlueprint(ShipBlueprintTemplate template)
		{
			// Returns the first non-obsolete blueprint for the template, or null when none
			// matches.
			return availableBaseBlueprints.Where(b => !b.IsObsolete() && b.template == template).FirstOrDefault();
		}

		public Star homeStar;
		public Planet homePlanet;

		public RaceType race;
		public string customName;
		public float billionCredits;
		private string emperorName;
		public int emperorPortrait;
		public Colony capitalColony;
		public int guardDetectionETA;
		public Backend.Tutorials.TutorialManager tutorials;

		public int playerID;

		public BitField hostiles;
		public bool isISEMember;
		public bool hasVisitedInvestmentScreen;
		public bool needToUpgrade;
		/// <summary>
		/// Not serialized, so it is lost on save and load.
		/// </summary>
		[NonSerialized]
		public float armyValue;

		public ResearchComponent research;
		public DiplomacyComponent diplomacy;
		public ShipBlueprintBuilderComponent shipBuilder;
		public int nextPossibleRandomEventTurn;
		public int lastNotificationIDAssigned;

		public bool startedFirstSciVicBuilding;
		public bool startedThirdSciVicBuilding;
		[NonSerialized]
		protected bool exploringByShareCharts;

		public float staticMax;
		public float otherDynamicMax;
		public float otherStaticMax;
		[NonSerialized]
		public float dynamicMax;

		public bool visibleQueue;

		private float totalProductionAgg;
		private float totalProductionAggNoTrade;
		private float totalFoodProductionAgg;
		private float cachedCalculatedNetFleetUpkeep;
		public float cachedFleetSupportCostReduction;
		public int turnToNextLeader;

		private OmniscientModule omniscientModule;

		public Leader.DispositionType traits
		{
			get;
			protected set;
		}

		private static CheckSum checksum;

		public override void Cleanup()
		{
			base.Cleanup();

			// The fleet list is cleaned after the base cleanup.
			Utils.CleanupList<Fleet>(ref fleets);
		}

		public override string ToString()
		{
			// Dead civilizations get "(D)" appended.
			return Name + (IsAlive ? string.Empty : "(D)");
		}

		public bool IsISEMember
		{
			get
			{
				return isISEMember;
			}
			set
			{
				// Joining records the current turn; leaving resets it to -1.
				isISEMember = value;
				if (isISEMember)
				{
					ISEBuiltFromTurn = universe.turn;
				}
				else
				{
					ISEBuiltFromTurn = -1;
				}
			}
		}

		public int ISEBuiltFromTurn
		{
			get { return iseBuiltFromTurn; }
			set
			{
				iseBuiltFromTurn = value;
			}
		}

		public Colony CapitalColony
		{
			get
			{
				return this.capitalColony;
			}
			set
			{
				// Changing the capital makes every colony recompute its worker production.
				this.capitalColony = value;
				for (int index = 0; index < this.colonies.Count; index++)
				{
					colonies[index].UpdateWorkersProduction(true);
				}
			}
		}

		public Colony GetMainColony()
		{
			// The capital is used only while populated. Otherwise the most populous colony is
			// returned, and ties go to the earlier one in the list. For example, if the capital is
			// at 0 and other colonies are at 3 and 5, the one at 5 is chosen. With no colonies,
			// the result is null.
			if (capitalColony != null && capitalColony.Population > 0)
			{
				return capitalColony;
			}
			return colonies.OrderByDescending(m => m.Population).FirstOrDefault();
		}

		public List<Civilization> GetCivilizationsAtWarWith()
		{
			List<Civilization> result = new List<Civilization>();

			foreach(Civilization civ in universe.civilizations)
			{
				// Only major civilizations count; GetWarFrontsCount uses the same test and returns
				// the count.
				if (civ.IsMajorCivilization() && IsHostileTo(civ))
				{
					result.Add(civ);
				}
			}

			return result;
		}

		public float GetFutureTechBonus()
		{
			float futureTechLevel = research.GetFutureTechLevel();

			// Levels below 1 give no bonus. Otherwise the result is the achievement value times
			// the level, negated and divided by 10. For example, a value of 5 at level 2 gives -1.
			if (futureTechLevel >= 1f)
			{
				return TechAchievement.Get("techachievement_future_technologies").value * futureTechLevel * -1f / 10f;
			}

			return 0.0f;
		}

		public int GetWarFrontsCount()
		{
			int result = 0;

			foreach (Civilization civ in universe.civilizations)
			{
				if (civ.IsMajorCivilization() && IsHostileTo(civ))
				{
					result++;
				}
			}

			return result;
		}

		public List<Star> GetColonizedStars()
		{
			List<Star> stars = new List<Star>();
			if (colonies != null)
			{
				foreach (Colony c in colonies)
				{
					stars.Add(c.ColonizedPlanet.homeStar);
				}
				// Distinct makes a star with several colonies appear once.
				stars = stars.Distinct().ToList();
			}
			return stars;
		}
	}
}
