/*
 * Presents the galaxy's navigation nodes as an A* graph for the universe's shared path finder. A
 * Prepare overload must run before each search, to record the traveler, the start, the
 * destination, the speed and the routing flags. GetNeighbors passes neighbour generation on to
 * NavigationNode with the destination and the previous node. The heuristic is straight-line
 * distance divided by travel speed, so it estimates travel time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Fleets;
using Backend.Civilizations;
using Backend.Leaders;
using Backend.Galaxy;

namespace Backend.Galaxy
{
	public class GalaxyMap : AStar.IGraph
	{
		public Fleet travelerFleet = null;
		public Civilization traveler = null;
		public NavigationNode orbiting = null;
		public NavigationNode lastSafe = null;
		public float travelSpeed = 0;
		public NavigationNode startingPoint;
		public NavigationNode destination;
		public List<NavigationNode> navigationNodes = new List<NavigationNode>();
		public Universe universe;
		public bool bIgnoreAdvancedWarpgates;
		public bool bIgnoreBlocks;
		public bool bUseKnownData;
		public bool bConnectionOmniscient;
		public float hostilesThreshold;

		public GalaxyMap()
		{
		}

		/// <summary>
		/// Collects every NavigationNode in the universe. It then sets this map as the path
		/// finder's graph, so the most recently built GalaxyMap replaces any earlier one.
		/// </summary>
		public GalaxyMap (Universe localUniverse)
		{
			this.universe = localUniverse;
			this.navigationNodes.Clear ();
			this.navigationNodes.AddRange (universe.objects.OfType<NavigationNode>());

			universe.nodePathFinder.graph = this;
		}

		/// <summary>
		/// Takes the start from the fleet's last node and the speed from the fleet's travel speed,
		/// so heuristics come out in that fleet's time units.
		/// </summary>
		public void Prepare(Fleet f, NavigationNode destination, bool bIgnoreAdvancedWarpgates = false, bool bIgnoreBlocks = false, bool bUseKnownData = false, bool connectionOmniscient = false, float hostilesThreshold=0)
		{
			this.travelerFleet = f;
			this.traveler = f.owner;
			this.startingPoint = f.lastNode;
			this.orbiting = f.orbiting;
			this.lastSafe = f.LastSafeNode;
			this.travelSpeed = f.GetFleetTravelSpeed();
			this.destination = destination;
			this.bIgnoreAdvancedWarpgates = bIgnoreAdvancedWarpgates;
			this.bIgnoreBlocks = bIgnoreBlocks;
			this.bUseKnownData = bUseKnownData;
			this.bConnectionOmniscient = connectionOmniscient;
			this.hostilesThreshold = hostilesThreshold;
		}

		/// <summary>
		/// Used for a route with no fleet. A speed of 1 makes the heuristic equal to plain
		/// distance, and the start serves as both the orbited node and the last safe node.
		/// </summary>
		public void Prepare(Civilization c, NavigationNode start, NavigationNode destination, bool bIgnoreAdvancedWarpgates = false, 
			bool bIgnoreBlocks = false, bool bUseKnownData = false, bool connectionOmniscient = false, float hostilesThreshold=0)
		{
			this.travelerFleet = null;
			this.orbiting = start;
			this.lastSafe = start;
			this.travelSpeed = 1f;
			this.traveler = c;
			this.startingPoint = start;
			this.destination = destination;
			this.bIgnoreAdvancedWarpgates = bIgnoreAdvancedWarpgates;
			this.bIgnoreBlocks = bIgnoreBlocks;
			this.bUseKnownData = bUseKnownData;
			this.bConnectionOmniscient = connectionOmniscient;
			this.hostilesThreshold = hostilesThreshold;
		}

		public IEnumerable<AStar.Neighbor> GetNeighbors (AStar.ICell cell, AStar.ICell lastCell)
		{
			// Both casts treat the cells as NavigationNodes; last is null when there is no
			// previous cell.
			var node = cell as NavigationNode;
			var last = lastCell as NavigationNode;

			foreach (var n in node.GetNeighbors(this.destination, last)) 
			{
				yield return n;
			}
		}

		public float GetHeuristic (AStar.ICell from, AStar.ICell to)
		{
			var f = from as NavigationNode;
			var t = to as NavigationNode;

			// A speed of zero or below falls back to 1 and logs an error. Otherwise, for example,
			// distance 10 at speed 2 gives 5.
			float s = this.travelSpeed;
			if (s <= 0) {
				s = 1;
				UnityEngine.Debug.LogError ("invalid traveler speed");
			}

			float h = (t.position - f.position).Length () / s;

			return h;
		}
	}
}
