/*
 * Value bundle for one fleet move: id, FTL and black-hole modes, ETA, destination, progress range,
 * path and endpoint visibility.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;

public struct FleetMoveData
{
	public int fleetID;
	public bool useFTLEngines;
	public bool isBlackHoleTravel;
	public int eta;
	public GameCore.Utils.Vec3 destPos;
	public float progressInitial;
	public float progressFinal;
	public int travelPathIndex;
	/// <summary>
	/// Copies of this struct share this list and the dictionary below, since only references are
	/// copied.
	/// </summary>
	public List<Backend.Galaxy.NavigationNode> travelPath;
	public Dictionary<Backend.Galaxy.NavigationNode, int> estimatedPath;
	public Backend.Galaxy.NavigationNode nodeSrc;
	public Backend.Galaxy.NavigationNode nodeDst;
	public BitField visibilitySrc;
	public BitField visibilityDst;
}
