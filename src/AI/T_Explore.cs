/*
 * Drives an AI player's exploration at the start of each turn. Run refreshes the cached
 * civilization, universe, fleet manager and tech flags, requests scout production, and may ask for
 * advanced navigation research. It then collects every auto-exploring ship and rebuilds the scored
 * target map from unexplored planets, systems and connections, anomalies and stale engage targets.
 * Finally it hands the highest-scoring destinations to the fleet manager. The helpers read the
 * non-serialized fields, so they only work after Run has set those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Core;
using UnityEngine;


namespace AI
{
	[GameData]
	public class T_Explore : Task
	{
		const int TIME_TO_REFRESH_NODES = 30;
		const int MAX_EXPLORATION_TARGETS = 10;
		const int MAX_REFRESH_ENGAGE_TARGETS = 5;
		/// <summary>
		/// Number of consecutive start-of-turn runs without scouts after which BuildScouts raises
		/// the scout request to Normal priority.
		/// </summary>
		const int WITHOUT_SCOUT_THRESHOLD = 15;

		// DEPRECATED: for deserializing old games
		List<Star> openSet_DEPRECATED;
		int depthPriority_DEPRECATED = 0;
		int depthPriorityIncrement_DEPRECATED = 0;

		/// <summary>
		/// Serialized, so the count survives saves. Run increments it when no scouts exist and
		/// resets it when some do; BuildScouts runs first, so it reads the previous run's value.
		/// </summary>
		int timeWithoutScouts = 0;

		/// <summary>
		/// Maps each node to its exploration score. GatherTargets clears it each run, and AddTarget
		/// keeps the larger score when a node is added twice.
		/// </summary>
		[NonSerialized] Dictionary<NavigationNode, float> targets = new Dictionary<NavigationNode, float>();
		[NonSerialized] List<Ship> explorationShips = null;
		[NonSerialized] FleetManager fm;
		[NonSerialized] Civilization civ;
		[NonSerialized] Universe u;
		[NonSerialized] bool bHasAdvancedNavigation;
		[NonSerialized] bool bHasDeepScan;


		public override string ToString()
		{
			return "Explore";
		}

		public override string GetStatusString()
		{
			return "Targets=" + targets.Count;
		}

		public override void OnBegin() { }

		void BuildScouts()
		{
			// For example, on turn 60 two scouts are wanted, but an exploration awareness above
			// 0.9 caps that at one.
			int wanted = 1;
			var turn = planner.player.civilization.universe.turn;
			if (turn > 50) //build second scout after turn 50
				wanted = 2;
			if (planner.player.awareness.Exploration.value > 0.9f)
				wanted = Mathf.Min(1, wanted);
			planner.player.blackboard.ScoutsWanted = wanted;

			// Uses the same filter as GatherShips: live ships whose blueprint can auto-explore, in
			// live fleets.
			int numScouts = 0;
			foreach (var f in planner.player.civilization.fleets.Where(m=>!m.IsDeleted()))
			{
				foreach (var s in f.Ships.Where(m => !m.IsDeleted() && m.blueprint.CanAutoExplore()))
				{
					++numScouts;
				}
			}
			if (numScouts < wanted)
			{
				// Low priority while some scouts exist and BelowNormal when there are none. Normal
				// applies only once timeWithoutScouts exceeds 15, that is from the 16th scoutless
				// run.
				ProductionPriority priority = ProductionPriority.Low;
				if (numScouts == 0)
					priority = ProductionPriority.BelowNormal;
				ShipBlueprint bp = null;
				// Takes the first non-obsolete auto-exploring blueprint in knownBlueprints order;
				// if there is none, no request is made.
				foreach (var tmpbp in planner.player.civilization.knownBlueprints)
				{
					if (tmpbp.IsObsolete())
						continue;
					if (tmpbp.CanAutoExplore())
					{
						bp = tmpbp;
						break;
					}
				}
				if (timeWithoutScouts > WITHOUT_SCOUT_THRESHOLD)
				{
					priority = ProductionPriority.Normal;
				}
				if (bp != null)
					planner.player.proMan.Request(bp, ProductionTag.Exploration, priority, null);
			}
		}

		bool GatherShips()
		{
			// Rebuilt from scratch on each call, so ships lost since the last run drop out.
			explorationShips = new List<Ship>();
			foreach (var f in civ.fleets.Where(m => !m.IsDeleted()))
			{
				foreach (var s in f.Ships.Where(m => !m.IsDeleted() && m.blueprint.CanAutoExplore()))
				{
					explorationShips.Add(s);
				}
			}
			if (explorationShips == null || explorationShips.Count == 0)
				return false;
			return true;
		}

		bool IsMonstersSystem(Star s)
		{
			foreach (var p in s.GetPlanets())
			{
				// A system counts as a monster system if any of its planets has an orbiting fleet
				// owned by a monster or Orion civilization.
				var orbitingMonster = p.GetOrbitingFleets().Where(m => m.owner is MonsterCivilization || m.owner is OrionCivilization).Any();
				if (orbitingMonster)
					return true;
			}
			return false;
		}

		void AddPlanetsFromSystem(Star s)
		{
			if (IsMonstersSystem(s))
				return;
			// Stops at the first unexplored planet, so each system adds at most one planet target,
			// at score 1.
			foreach (var p in s.GetPlanets())
			{
				if (!p.WasExploredBy(civ))
				{
					AddTarget(p, 1);
					break;
				}
			}
		}

		void AddTarget(NavigationNode node, float priority)
		{
			float existing = 0;
			// Example: an anomaly added at 2.5 and later at 1 keeps 2.5.
			if (targets.TryGetValue(node, out existing))
				priority = Mathf.Max(priority, existing);
			targets[node] = priority;
		}

		bool SystemHasTargets(Star s)
		{
			// True if any planet has a colony hostile to this civilization, or if any blackboard
			// engage target lies on this star.
			foreach (var p in s.GetPlanets())
			{
				if (p.HasHostileColonyTo(civ))
					return true;
			}
			var engageTarget = planner.player.blackboard.engageTargets.Where(m => m.node.GetStar() == s).Any();
			if (engageTarget)
				return true;
			return false;
		}

		bool IsPrioritySystem(Star s)
		{
			return SystemHasTargets(s);
		}

		bool NodeRequiresRefresh(NavigationNode node)
		{
			// A node the civilization has no data for always needs a refresh. Otherwise, with a
			// last refresh on turn 100, turn 131 gives 31 > 30, so it needs one.
			var data = civ.GetKnownNode(node.ID);
			if (data == null)
				return true;
			var diff = u.turn - data.LastRefreshTurn;
			return diff > TIME_TO_REFRESH_NODES;
		}

		#region Universe filters

		bool StarHasKnownAdvancedWarpgates(Star s)
		{
			foreach (var node in s.GetNodesConnectedToOtherStars())
			{
				if (node is Warpgate && (node as Warpgate).IsAdvanced() && node.WasDiscovered(civ))
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		void CheckAdvancedNavigation()
		{
			// Skipped if the navigation achievement is already held or the tech is already
			// targeted. Otherwise it is requested once any explored star shows a discovered
			// advanced warpgate.
			if (bHasAdvancedNavigation)
				return;
			var app = SerializedData<Backend.Research.TechApplication>.Get("techapp_advanced_navigation");
			if (planner.player.blackboard.TargetTechApp.Contains(app))
				return;
			foreach (var s in civ.ExploredStars)
			{
				if (StarHasKnownAdvancedWarpgates(s))
				{
					planner.player.blackboard.RequestTechApplication(app);
					break;
				}
			}
		}

		void AddUnexploredPlanets()
		{
			foreach (var s in civ.ExploredStars)
			{
				// Only stars with all connections discovered are used. With deep scan, the star's
				// connection nodes leading to explored systems are targeted instead of individual
				// planets.
				if (!s.HasAllConnectionsDiscoveredBy(civ))
					continue;
				if (!s.IsFullyExplored(civ))
				{
					if (!bHasDeepScan)
						AddPlanetsFromSystem(s);
					else
						AddAllConnectionsToExploredSytems(s);
				}
			}
		}

		void AddAllConnectionsToExploredSytems(Star s)
		{
			foreach (var node in s.GetNodesConnectedToOtherStars())
			{
				var endpoints = node.GetAllInterstelarEndPoints();
				foreach (var endpoint in endpoints)
				{
					var ns = endpoint.GetStar();
					if (ns == null || !ns.WasExploredBy(civ))
						continue;
					// The break adds each connection node once, at score 1, as soon as one
					// endpoint reaches an explored star.
					AddTarget(node, 1);
					break;
				}
			}
		}

		void AddUnexploredSystems()
		{
			foreach (var s in civ.ExploredStars)
			{
				if (!s.HasAllConnectionsDiscoveredBy(civ))
					continue;
				foreach (var node in s.GetNodesConnectedToOtherStars())
				{
					//find the destination star
					var endpoints = node.GetAllInterstelarEndPoints();
					foreach (var endpoint in endpoints)
					{
						var ns = endpoint.GetStar();
						// Skips endpoints in systems that are explored and have all their
						// connections discovered.
						if (ns == null || (ns.WasExploredBy(civ) && ns.HasAllConnectionsDiscoveredBy(civ)))
							continue;
						var distance = planner.player.awareness.GetSystemDistance(ns);
						if (distance == SystemDistance.Neighbour)
						{
							AddTarget(endpoint, 1);
						}
						else
						{
							// Neighbouring systems score 1. Farther ones score 1/(1+minDistance),
							// so a distance of 3 gives 0.25; a negative distance is skipped.
							int minDistance = planner.player.awareness.MinDistanceToOurEmpire(ns, false);
							if (minDistance < 0)
								continue;
							var priority = 1.0f / (1 + minDistance);
							AddTarget(endpoint, priority);
						}
					}
				}
			}
		}

		void AddAnomalies()
		{
			foreach (var a in civ.knownAnomalies)
			{
				if (a.consumed)
					continue;
				// Unconsumed anomalies get 2.5, the highest fixed score here.
				AddTarget(a, 2.5f);
			}
		}

		void AddEngageTargets()
		{
			int exhaustedRefreshes = 0;
			// The list is sorted in descending order, so the break on the first target below
			// Medium drops every lower one.
			var engageTargets = planner.player.blackboard.engageTargets.OrderByDescending(m => m.priority);
			foreach (var et in engageTargets)
			{
				if (et.priority < EngagePriority.Medium)
					break;
				//engaging a star doesn't mean we don't have to refresh it
				if (!NodeRequiresRefresh(et.node))
					continue;
				// Engage targets that need a refresh score 2. At most five are added per run.
				AddTarget(et.node, 2);
				++exhaustedRefreshes;
				if (exhaustedRefreshes >= MAX_REFRESH_ENGAGE_TARGETS)
					break;
			}
		}

		void GatherTargets()
		{
			// The order of the calls below does not change the scores, because AddTarget always
			// keeps the maximum.
			targets.Clear();
			AddUnexploredPlanets();
			AddUnexploredSystems();
			AddAnomalies();
			AddEngageTargets();
		}

		void MoveToExplore()
		{
			List<ShipList> moveList = new List<ShipList>();
			foreach (var a in explorationShips)
				moveList.Add(new ShipList(a));
			List<Destination> destinations = new List<Destination>();
			foreach (var dest in targets)
				destinations.Add(new Destination(dest.Key, dest.Value));
			// Sorted by score and cut to the top ten. The list is published to the blackboard
			// before ships are assigned.
			destinations = destinations.OrderByDescending(m => m.score).ToList();
			if (destinations.Count > MAX_EXPLORATION_TARGETS)
				destinations = destinations.GetRange(0, MAX_EXPLORATION_TARGETS);

			planner.player.blackboard.exploreTargets = destinations;

			// Each ship forms its own ShipList. Each pairing that AssignTasks returns is moved as
			// an exploration move that ignores self-preservation and uses known data.
			var list = fm.AssignTasks(moveList, destinations, true, false);
			foreach (var a in list)
				fm.Move(a.sl, a.destination, MoveType.Explore, 
					        MoveFlags.IgnoreSelfPreservation | MoveFlags.UseKnownData, 
					        SelectFlags.None, EngageType.None, 0
				);
		}

		/// <summary>
		/// Runs only in the first iteration of the turn. Deep-scan and navigation flags are refreshed each
		/// run because they are not serialized.
		/// </summary>
		public override void Run()
		{
			if (planner.player.state != Backend.AI.AIState.Start)
				return;
			fm = planner.player.fleetMan;
			// Reset before any tasks are assigned in this run.
			fm.Reset();
			civ = planner.player.civilization;
			u = civ.universe;
			bHasDeepScan = civ.HasAchievement("techachievement_deep_scanner");
			bHasAdvancedNavigation = civ.HasAchievement("techachievement_advanced_navigation");
			BuildScouts();
			CheckAdvancedNavigation();
			// Must precede GatherTargets and MoveToExplore, since MoveToExplore iterates
			// explorationShips.
			if (GatherShips())
				timeWithoutScouts = 0;
			else
			{
				++timeWithoutScouts;
				return;
			}
			GatherTargets();
			MoveToExplore();
		}
	}
}
