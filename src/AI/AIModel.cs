using System;
using System.Linq;
using GameCore;
using Backend.Core;
using Backend.Civilizations;
using Backend;
using GameCore.Utils;
using Backend.Galaxy;
using Avro;
using Backend.AI;

namespace AI
{
	[GameData]
	public enum ShipUsage
	{
		Exploration,
		Colonization,
		Military,
		Invade
	}

	/// <summary>
	/// A higher number means a higher priority; Trivial is 0, which is also the default value.
	/// </summary>
	public enum ProductionPriority
	{
		Top = 5,
		High = 4,
		Normal = 3,
		BelowNormal = 2,
		Low = 1,
		Trivial = 0,
	}

	/// <summary>
	/// Only Exploration is pinned to 0; the rest follow implicitly, up to Structure = 5.
	/// </summary>
	public enum ProductionTag
	{
		Exploration = 0,
		WarShip,
		ColonyShip,
		Invasion,
		Factories,
		Structure,
	}

	/// <summary>
	/// Cover has no explicit value and takes 1, filling the gap before Explore = 2; all the other
	/// numbers are fixed.
	/// </summary>
	public enum MoveType
	{
		Retreat = 0,

		/// <summary>
		/// Like retreat, but tries to stay on the same path as the target fleet in order to provide cover in the upcoming system
		/// </summary>
		Cover,

		Explore = 2,


		/// <summary>
		/// Same as explore but will attempt to visit as many priority nodes as possible
		/// </summary>
		ExplorePriorityNodes = 3,

		/// <summary>
		/// Same as explore, but will focus on AoE-Based nodes
		/// </summary>
		VisitAnomaly = 4,

		/// <summary>
		/// Same as explore, but will only cross systemsf where one orthogonal bit is open
		/// </summary>
		ExploreMilitary = 5,

		MoveToProtect = 6,

		Bombard = 7,

		EngageOffensive = 8,

		Invade = 9,

		Gather = 10,

		BombardPriority = 11,

		Regroup = 12,

		EngageDefensive = 13,

		Colonize = 14,

		Build = 15,

		MilitaryRetreat = 16,

		/// <summary>
		/// Gather but with extra SL1
		/// </summary>
		Join = 17,

		Blockade = 18,

		Assist = 19,

		Migrate = 20,
	}

	/// <summary>
	/// Levels rise with the number, from None = 0 to Full = 5, so they can be compared with &lt;
	/// and &gt;.
	/// </summary>
	public enum DefenseLevel
	{
		None = 0,
		Minimal = 1,
		Single = 2,
		Split = 3,
		Distributed = 4,
		Full = 5
	}

	[Flags]
	public enum SelectFlags
	{
		None = 0,
		EngageShips = 1 << 0,
		OffensiveOnly = 1 << 1,
		DefensiveOnly = 1 << 2,
		ColonyShips = 1 << 3,
		Bombard = 1 << 4,
		Invade = 1 << 5,
		Direct = 1 << 6,
		/// <summary>
		/// Ignores eventual worker ships in the fleet. ColonyShips flag only
		/// </summary>
		IgnoreWorkers = 1 << 7,
		CivilianOnly = 1 << 8,
		OnlyMovable = 1 << 9,
		/// <summary>
		/// Written with raw shifts: 1 | 16 | 32 = 49, i.e. EngageShips | Bombard | Invade.
		/// </summary>
		AllMilitary = EngageShips | 1 << 4 | 1 << 5
	}

	[Flags]
	public enum MoveFlags
	{
		/// <summary>
		/// Flags combine, e.g. Report | AvoidHostiles = 17.
		/// </summary>
		None = 0,
		Report = 1 << 0,
		AllowIncompletePath = 1 << 1,
		IgnoreSelfPreservation = 1 << 2,
		/// <summary>
		/// If set, the move operation will use known data even if there's current visibility
		/// </summary>
		UseKnownData = 1 << 3,
		AvoidHostiles = 1 << 4
	}

	/// <summary>
	/// None is 0, the default of an unset SystemDistance.
	/// </summary>
	public enum SystemDistance
	{
		None,
		InsideEmpire,
		Neighbour,
		Distant
	}
}

//Used by the AI and in the UI
public enum EngagePriority
{
	///<summary>Don't engage the target.</summary>
	Skip,
	///<summary>The lowest priority.</summary>
	Low,
	///<summary>A normal priority for any target.</summary>
	Medium,
	///<summary>A priority that is higher than most.</summary>
	High,
	///<summary>The highest prority, higher than any other.</summary>
	Top,
}

//Used in the AI and the UI
public enum EngageStatus
{
	None,
	DoNotEngage,
	ColdWar,
	DefensiveWar,
	War,
	PirateWar,
	MonstersWar,
	AntaranWar,
}

public enum EngageType
{
	None,
	/// <summary>
	/// Engaging fleets that are moving within our territory and attacking our trade routes.
	/// </summary>
	CivilianFleet,
	/// <summary>
	/// Engaging pirates/monsters wherever they are.
	/// </summary>
	RogueFleet,
	/// <summary>
	/// Defensive forces defending a national border, or defend a planet from attack.
	/// </summary>
	DefensiveToFleet,
	/// <summary>
	/// Offensive forces that have been assigned to engage an enemy fleet
	/// </summary>
	OffensiveToFleet,
	/// <summary>
	/// Members below take implicit values, so removing or inserting an entry here renumbers all of
	/// them.
	/// </summary>
	ColonyDefenses_DEPRECATED,
	/// <summary>
	/// Offensive to attack and destroy the target colony
	/// </summary>
	ColonyDestroy,
	/// <summary>
	/// Offensive to attack a colony, either to invade it or to destroy it
	/// </summary>
	ColonyInvadeOrDestroy,
	/// <summary>
	/// Defensive forces that protect an outpost, base or colonized stargate (new gen)
	/// </summary>
	SettlementDefenses,
	/// <summary>
	/// Offensive to bombard a settlement and some balance of neutralization and demolishing
	/// </summary>
	SettlementBombard,
	LocalWarEngage,
	LocalWarBombard,
	LocalWarInvade,
	Blockade,
	EngageToBlockade,
	BlockingFleet,
	ColonyInvadeOnly
}

[Flags]
public enum EngageRequirements
{
	/// <summary>
	/// All three requirements combined give 7.
	/// </summary>
	None = 0,
	EngageShips = 1 << 0,
	BombardShips = 1 << 1,
	InvadeShips = 1 << 2
}

/// <summary>
/// Unreachable is 0, so an unset EngageDistance reads as Unreachable.
/// </summary>
public enum EngageDistance
{
	/// <summary>Not in the empire and not connected</summary>
	Unreachable,
	Inplace,
	LocalSystem,
	Neighbor,
	Close,
	Any,
}

public enum EngagePosition
{
	Empire,
	Neighbors,
	Distant,
}

namespace AI
{
	public enum HeuristicType
	{
		Army,
		Exploration,
		Colonies,
		Economy,
		Morale
	}

	public enum HeuristicDirective
	{
		Ignore,
		Keep,
		Decrease,
		Increase
	}
}
