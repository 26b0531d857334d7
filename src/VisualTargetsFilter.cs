using Backend;
using UnityEngine;
using Backend.Galaxy;

/// <summary>
/// Bit 0 is unused (Stars is 2), and no member has the value 0.
/// </summary>
[System.Flags]
public enum VisualTargetsFilter
{
	/// <summary>
	/// This class supports stars only.
	/// </summary>
	Stars				= 1 << 1,

	/// <summary>
	/// This class support planets only.
	/// </summary>
	Planets				= 1 << 2,

	/// <summary>
	/// This class suppors anomalies only.
	/// </summary>
	Anomalies			= 1 << 3,

	/// <summary>
	/// This class supports warp nodes only.
	/// </summary>
	WarpNodes			= 1 << 4,
	/// <summary>
	/// Same bit as WarpNodes (16); ToString may show either name.
	/// </summary>
	Wormholes           = WarpNodes,

	/// <summary>
	/// This class supports fleets in system view only.
	/// </summary>
	FleetsStarView		= 1 << 5,

	/// <summary>
	/// This class supports fleets in galaxy view only.
	/// </summary>
	FleetsGalaxy		= 1 << 6,

	/// <summary>
	/// Only the Auto* combinations include this bit (128): AutoTraveleable = 158, AutoFleets = 224,
	/// AutoAll = 254.
	/// </summary>
	AutoContext			= 1 << 7,

	/// <summary>
	/// This class supports planets, anomalies and warp nodes traveleable.
	/// </summary>
	SystemViewTraveleable				= Planets | Anomalies | WarpNodes,

	/// <summary>
	/// This class supports stars, anomalies and warp nodes traveleable.
	/// </summary>
	GalaxyViewTraveleable= Stars | Anomalies | WarpNodes,

	/// <summary>
	/// This class supports all system view targets, fleets included
	/// </summary>
	SystemViewAll		= SystemViewTraveleable | FleetsStarView,

	/// <summary>
	/// This class supports all galaxy view targets, fleets included
	/// </summary>
	GalaxyViewAll		= GalaxyViewTraveleable | FleetsGalaxy,

	/// <summary>
	/// This class supports all traveleable nodes, depending on the context
	/// </summary>
	AutoTraveleable		= AutoContext | SystemViewTraveleable | GalaxyViewTraveleable,

	/// <summary>
	/// This class supports all the fleets views, depending on the context
	/// </summary>
	AutoFleets		= AutoContext | FleetsStarView | FleetsGalaxy,

	/// <summary>
	/// This class supports everything
	/// </summary>
	AutoAll				= AutoTraveleable | WarpNodes | Anomalies | AutoFleets
}
