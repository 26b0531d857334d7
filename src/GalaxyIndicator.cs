/*
 * Kinds of galaxy event indicator, with None first.
 */
using GameCore;
using UnityEngine;
using UnityEngine.Assertions;

public enum GalaxyIndicator
{
	None,
	AlienFleetSpotted,
	PirateFleetSpotted,
	ColonyShipArrived,
	PopulationGrowth,
	PopulationDied,
	BuildDone,
	EspionageTarget,

	/// <summary>
	/// Value 8, the number of entries above it, None included.
	/// </summary>
	Count
}
