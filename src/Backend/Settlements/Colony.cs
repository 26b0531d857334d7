/*
 * A colony settlement on a planet, holding its citizens, production queue, morale and food
 * figures, and the espionage missions and effects aimed at it. The full constructor creates the
 * starting citizens, sets each one's gravity effect from the owner's race, and builds a shuffled
 * order of tile indices in strikeSequence. Morale adds up the race base, a tax penalty, and
 * structure, owner, resource, multi-race, blockade and leader terms, then rounds the total and
 * clamps it to 0..1; Strikers is derived from Morale. SetFoodDelta stores the per-turn food
 * change, and TurnFoodDelta filters it for time anomalies and food sabotage. Destroy notifies
 * missions, kills the owner's agents on the planet, refreshes other empires' revolt knowledge and
 * sends traffic messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Espionage;
using UnityEngine;

namespace Backend.Settlements
{
[GameData]
public partial class Colony : Settlement, Leader.IAssignment
{
	public const int PRODUCTION_QUEUE_CAP = 5;
	private const int EARLY_STAGE_POPULATION = 3;
	private const int EARLY_STAGE_MINIMUM_RESEARCH_POINTS = 2;
	private const int EARLY_STAGE_MINIMUM_LIFE_POINTS = 2;
	private const int EARLY_STAGE_MINIMUM_PRODUCTION_POINTS = 2;
	private const float POP_MATURITY_THRESHOLDDEPRECATED = 0.8f;

	public static float MORALE_TOLERANCE;

	/// <summary>
	/// Seeds accumLifePoints for every colony made with the full constructor.
	/// </summary>
	public static int STARTING_FOOD_SUPPLY;

	private float accumProductionPoints;

	private float accumLifePoints;

	private List<ProductionQueueItem> productionQueue = new List<ProductionQueueItem>();

	private Colony.FocusType focus = Colony.FocusType.Balanced;

	public Dictionary<string, QueueItem> workInProgress = new Dictionary<string, QueueItem>();

	private List<Citizen> population = new List<Citizen>();

	private bool unstableBiome;

	private bool productionBought;

	private bool governorAutoManage;

	private bool canMoveWorkers;

	private bool autobuild;

	private bool isInRevolt;

	private float marinesCount;

	private float armorCount;

	private float turnFoodDelta;

	public bool IsInRevolt
	{
		get
		{
			return isInRevolt;
		}
	}

	public int turnsSinceRevoltRoll;
	/// <summary>
	/// A random permutation of 0..val-1, built once in the full constructor. The parameterless
	/// constructor leaves it null.
	/// </summary>
	private List<int> strikeSequence;

	private bool isColonyProductionIdle;

	public bool isMatureStage;

	public Leader assignedLeader;

	[NonSerialized]
	public global::AI.StructureScore needs;

	private static CheckSum checksum;

	public float autoCleanupPollution;

	public bool isAutoCleanup;

	public int buildKey;

	public int revoltEndTurn;

	public Colony()
	{
	}

	public Colony(Planet homeWorld, Civilization owner, int populationSize = 1) : base(homeWorld, owner)
	{
		focus = Colony.FocusType.Balanced;
		// Every starting citizen uses the owner's race. Its gravity effect is 1 when
		// structure_gravity_generators is present; otherwise it is the race's natural multiplier
		// for this planet's gravity level.
		for (int i = 0; i < populationSize; i++)
		{
			population.Add(new Citizen(owner.race, owner));
			string racialPerkValue;
			// With perks allowed, the race's own gravity tolerance perk is used; otherwise the
			// race's default value is used.
			if (owner.universe.allowPerks)
			{
				racialPerkValue = (string)population[i].Race.GetRacialPerkValue("perk_gravity_tolerance");
			}
			else
			{
				racialPerkValue = (string)population[i].Race.GetDefaultRacialPerkValue("perk_gravity_tolerance");
			}
			population[i].GravityEffect = ((!HasStructure("structure_gravity_generators")) ? population[i].Race.GetNaturalGravityProductionMultiplier(ColonizedPlanet.GetGravityLevel(), racialPerkValue) : 1f);
		}
		// The tile count adds the smaller of the planet size level and the tech achievement value.
		// For example, maxTiles 10, level 3 and value 2 give 12.
		int val = ColonizedPlanet.Size.maxTiles + Math.Min(ColonizedPlanet.Size.level, (int)SerializedData<TechAchievement>.Get("techachievement_advanced_city_planning").value);
		List<int> list = new List<int>(val);
		for (int j = 0; j < val; j++)
		{
			list.Add(j);
		}
		GameRandom random = GetRandom(0);
		strikeSequence = new List<int>(val);
		// Each draw takes a random remaining index and removes it, so every index appears exactly
		// once. For example, with val 3 the list starts as [0,1,2]; drawing position 1 appends 1
		// and leaves [0,2].
		for (int k = 0; k < val; k++)
		{
			int index = random.Next(list.Count);
			strikeSequence.Add(list[index]);
			list.RemoveAt(index);
		}
		accumLifePoints = STARTING_FOOD_SUPPLY;
	}

	public static float POLLUTION_RATE = 0.2f;

	public static float CITIZEN_POLLUTION_RATE = 0.33f;

	public static float CLEANUP_RATE = 0.1f;

	public static float MIN_POPULATION_GROWTH_MULTIPLIER = 0.2f;

	public static float MAX_MARINE_COUNT_POPULATION_MULTIPLIER = 0.5f;

	public static float MAX_ARMOR_COUNT_POPULATION_MULTIPLIER = 0.25f;

	public static float GRAVITY_TOLERANT_MULTIPLIER_BONUS = 1f;

	public static float GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MIN = 0.5f;

	public static float GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MAX = 0.5f;

	public static float LINEAR_GROWTH_FACTOR = 6f;

	public static float INCREMENTAL_GROWTH_FACTOR = 1.8f;

	public static float TRADE_GOODS_FACTOR = 0.5f;

	public static float REVOLT_CHANCE = 0.2f;

	public static float REVOLT_TOLERANCE = 0.2f;

	public static float INFANTRY_REVOLT_SUPPRESSION = 0.05f;

	public static int REVOLT_ROLL_FREQUENCY = 1;

	public static float SHIELD_REGENERATION_RATE = 0.1f;

	public static float BASE_SECURITY_RATING = 0.5f;

	public static float DEPRECATED_BASE_SECURITY_FACTOR = 1f;

	public static float BUY_PRODUCTION_FACTOR = 2f;

	public static float TERRAFORM_COST_FACTOR = 1f;

	public static int BASE_RESEARCH_OUTPUT_PER_TILE = 1;

	public static float SAFETY_FOOD_SUPPLY = 0.5f;

	public static int MAX_BULK_COUNT = 100;

	public static bool GRAVITY_TOLERANT_HIGH_EXPANDED = true;

	public static int FOOD_SURPLUS = 0;

	public static float BLOCKADE_INCOME_HIT = 0.5f;

	public static bool TRANSPORT_MARINES_REQUIRED = true;

	public Planet ColonizedPlanet
	{
		get
		{
			return Placement as Planet;
		}
	}

	public bool IsColonyProductionIdle
	{
		get
		{
			return isColonyProductionIdle;
		}
		set
		{
			isColonyProductionIdle = value;
		}
	}

	private ProductionSquare.SquareType lastColonistAssignment = ProductionSquare.SquareType.None;
	private float shieldIntegrity = 1f;

	public ProductionSquare.SquareType LastColonistAssignment
	{
		get
		{
			return lastColonistAssignment;
		}
	}

	public ProductionQueueItem[] ProductionQueue
	{
		get
		{
			// Returns a copy, so callers cannot change the queue through this array.
			return productionQueue.ToArray();
		}
	}

	public bool Autobuild
	{
		get
		{
			return autobuild;
		}
	}

	public float AccumProductionPoints
	{
		get
		{
			return accumProductionPoints;
		}
	}

	public int Population
	{
		get
		{
			return population.Count;
		}
	}

		/// <summary>
		/// Returns the live list, so changes made by callers alter the population directly.
		/// </summary>
		public List<Citizen> Citizens
		{
			get
			{
				return population;
			}
		}

		public int Strikers
		{
			get
			{
				// The striker count is the population share missing from full morale, rounded
				// down. The 1E-06 stops float error from losing a whole striker. For example, 5
				// citizens at morale 0.6 give 5 × 0.4 = 2, even if the product comes out as
				// 1.9999998. Morale at 1 gives 0.
				return (Morale < 1f) ? ((int)Math.Floor((double)(population.Count * (1f - Morale)) + 1E-06)) : 0;
			}
		}

	public FocusType Focus
	{
		get
		{
			return focus;
		}
	}

	public float MarinesCount
	{
		get
		{
			// The getter floors the value while the setter stores it raw, so fractional amounts
			// carry over until they add up to a whole unit.
			return (float)Math.Floor(marinesCount);
		}
		set
		{
			marinesCount = value;
		}
	}

	public float ArmorCount
	{
		get
		{
			return (float)Math.Floor(armorCount);
		}
		set
		{
			armorCount = value;
		}
	}

	public bool HasActiveSpyEffects()
	{
		// True as soon as any civilization has a tracker entry, whatever that tracker holds.
		if (activeEffects.Count > 0)
		{
			return true;
		}
		return false;
	}

	public int MaxPopulation
	{
		get
		{
			// Pirate colonies are capped at one citizen whatever their tile count.
			if (Owner is PirateCivilization)
			{
				return 1;
			}
			return Backend.Galaxy.ProductionGrid.GetTotalAvailableTiles(ColonizedPlanet, Owner);
		}
	}

	public float Morale
	{
		get
		{
			// A revolt forces morale to 0 before anything else is read. A government that ignores
			// morale forces it to 1.
			if (isInRevolt)
			{
				return 0f;
			}
			GovernmentType government = Owner.Government;
			if (government.ignoreMorale)
			{
				return 1f;
			}
			float morale = Owner.race.moralBase;
			if (HasTaxingCapacity())
			{
				// The tax penalty applies only with taxing capacity. The taxation level cast to
				// int is divided by 10, so taxation 3 costs 0.3 morale.
				morale -= (float)Math.Round((double)((int)Owner.taxation / 10f), 3);
			}
			morale += GetStructuresMoraleBoost();
			morale += Owner.GetMoraleBonus();
			morale += GetMoraleFromResources();
			morale += GetMultiRacePenatly();
			if (IsBlockaded)
			{
				morale += Owner.race.moralBlockadedBonus;
			}
			// The leader bonus is given in percent, so it is divided by 100.
			morale += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_MORALE) / 100f;
			// The total is rounded to three decimals and then clamped, so 1.2 becomes 1 and -0.1
			// becomes 0.
			return Math.Max(Math.Min((float)Math.Round((double)morale, 3), 1f), 0f);
		}
	}

		public float GetStructuresMoraleBoost()
		{
			float moraleBoost = 0f;
			foreach (ColonyStructureType current in structures)
			{
				moraleBoost += current.moraleMultiplierBonus;
			}
			float systemMoraleBoost = 0f;
			// Every owner colony at the same star adds its structures' system bonus. That includes
			// this colony, so its own structures count both their local and their system bonus.
			foreach (Colony systemColony in from c in this.Owner.Colonies
				where c.ColonizedPlanet.GetStar() == this.ColonizedPlanet.GetStar()
				select c)
			{
				foreach (ColonyStructureType systemStructure in systemColony.structures)
				{
					systemMoraleBoost += systemStructure.moraleMultiplierBonusSystem;
				}
			}
			moraleBoost += systemMoraleBoost;
			return moraleBoost;
		}

		public float GetStructuresShipCostModifier()
		{
			// Starts at 1 and adds each structure's modifier, so two structures at -0.1 each give
			// 0.8. The result has no clamp.
			float costModifier = 1f;
			using (HashSet<ColonyStructureType>.Enumerator structureEnumerator = structures.GetEnumerator())
			{
				while (structureEnumerator.MoveNext())
				{
					ColonyStructureType current = structureEnumerator.Current;
					costModifier += current.shipCostModifier;
				}
				return costModifier;
			}
		}

		public float GetMoraleFromResources()
		{
			float resourceMorale = 0f;
			// A resource counts only if its amount is above zero, and it counts once however large
			// that amount is.
			IEnumerable<PlanetaryResourceType> enumerable = from pr in ColonizedPlanet.planetaryResources
				where pr.Value > 0
				select pr.Key;
			foreach (PlanetaryResourceType current in enumerable)
			{
				resourceMorale += current.moraleBonus;
			}
			return resourceMorale;
		}

	public float TurnFoodDelta
	{
		get
		{
			// A time anomaly zeroes the delta first. Sabotage then keeps deficits but removes
			// surpluses, so +3 becomes 0 and -2 stays -2. The stored value is left unchanged.
			if (inTimeAnomaly())
			{
				return 0f;
			}
			if (HasEffect(MissionEffect.SabotageFoodSurplus))
			{
				return Math.Min(turnFoodDelta, 0f);
			}
			return turnFoodDelta;
		}
	}

	public void SetFoodDelta(float value, bool reportToFrontEnd = true)
	{
		// The change deltaChanged is taken before assignment; refresh messages go out only on a client and
		// only when the value actually differs, while the achievement event fires on every call.
		bool deltaChanged = turnFoodDelta != value;
		turnFoodDelta = value;
		Owner.OnAchievementEvent(AchievementEventType.FOOD_OUTPUT_CHANGE);
		if (reportToFrontEnd && !universe.IsServer && deltaChanged)
		{
			universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
			universe.DispatchMessage(new MessageRefreshColony(ID, Owner.ID));
			universe.DispatchMessage(new MessageRefreshEmpire(Owner.ID));
		}
	}

	private Dictionary<MajorCivilization, List<Mission>> espionageMissions = new Dictionary<MajorCivilization, List<Mission>>();

	private Dictionary<MajorCivilization, MissionEffectTracker> activeEffects = new Dictionary<MajorCivilization, MissionEffectTracker>();

	private float GOVERNOR_POLLUTION_THRESHOLD = 0.8f;

	private float GOVERNOR_POLLUTION_THRESHOLD_LOWER_BOUND = 0.5f;

	private List<Citizen> newCitizens = new List<Citizen>();

	private List<Citizen> grabbedCitizens = new List<Citizen>();

	public override void Destroy(Settlement.LostReason reason, Civilization destroyer, List<Fleet> involvedFleets)
	{
		Colony colony = this;
		base.Destroy(reason, destroyer, involvedFleets);
		// Iterates over snapshots of the spying civilizations and their mission lists, so
		// OnColonyDestroyed can change those collections without breaking the loop. Each
		// civilization's missions are handled last to first.
		MajorCivilization[] spyingCivs = espionageMissions.Keys.ToArray<MajorCivilization>();
		for (int i = 0; i < spyingCivs.Length; i++)
		{
			Mission[] missions = espionageMissions[spyingCivs[i]].ToArray();
			for (int j = missions.Length - 1; j >= 0; j--)
			{
				missions[j].OnColonyDestroyed();
			}
		}
		if (Owner is MajorCivilization)
		{
			MajorCivilization majorCivilization = Owner as MajorCivilization;
			// The agent list is built before any kill, so the loop does not depend on the agent
			// collection while agents are removed.
			List<SpyAgent> list = new List<SpyAgent>(from agent in majorCivilization.GetSpyAgents()
				where !agent.IsDeleted() && agent.CurrentColonyLocation == this.Placement
				select agent);
			for (int k = 0; k < list.Count; k++)
			{
				list[k].KillAgent();
			}
		}
		// Only empires whose known data still shows this colony in revolt are refreshed with the
		// destroyed colony. The revolt-ended message naming the destroyer goes only to a local
		// empire on a client.
		foreach (MajorCivilization item in universe.MajorCivilizations)
		{
			KnownPlanetData knownPlanetData = item.GetKnownPlanetData(ColonizedPlanet);
			if (knownPlanetData != null && knownPlanetData.ColonyData != null && knownPlanetData.ColonyData.IsInRevolt)
			{
				knownPlanetData.RefreshSettlement(this, true);
				if (!universe.IsServer && item.IsLocal())
				{
					universe.DispatchMessage(new MessageColonyRevoltStatus(knownPlanetData, destroyer, MessageColonyRevoltStatus.Reason.RevoltEnded));
				}
			}
		}
		// An active export project means the star's traffic must be refreshed. An interplanetary
		// administration means the owner's traffic at that star is removed.
		if (IsCurrentProduction("colonyproject_export"))
		{
			universe.DispatchMessage(new MessageRefreshTraffic(ColonizedPlanet.homeStar));
		}
		if (HasStructure("structure_interplanetary_administration"))
		{
			universe.DispatchMessage(new MessageRemoveTraffic(ColonizedPlanet.homeStar, colony.Owner));
		}
	}

	public bool HasCapitol()
	{
		return HasStructure("structure_capitol");
	}
}
}
