/*
 * Builds a prioritised list of places where the AI could fight one target civilization, and judges
 * whether its own ships could win there. EvaluateEngageTargets first caches the player's fleet
 * manager, civilization, universe, awareness and blackboard into fields, because the private
 * helpers read those fields. It then runs three steps in order. RefreshEngagePositions gathers
 * nodes from the target's known settlements and from the predicted positions of its visible
 * fleets. RefreshEngageTargets classifies each node and civilization pair, filters the pairs
 * through the engage profile for the target status, and sorts them. CheckCanMoveToEngageTargets
 * marks each target Unassigned, Possible or Accepted by comparing firepower. The engagePositions,
 * engageFleets and engageTargets fields are rebuilt on every evaluation.
 */
using Backend;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.Core;
using Backend.Civilizations;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using System;

namespace AI
{
	public class PredictEngageTargets
	{
		const float TRIM_FACTOR = 3;
		const float ENGAGE_CHANCES = 0.5f;
		AIPlayer player;
		Backend.Civilizations.Civilization targetCiv;
		EngageStatus targetStatus;
		FleetManager fm;
		Backend.Civilizations.Civilization myCiv;
		Universe u;
		Awareness aw;
		Blackboard bb;
		/// <summary>
		/// Ordered result of the latest evaluation. RefreshEngageTargets assigns a fresh list each
		/// time, so a list returned by an earlier call is not changed by later rebuilds.
		/// </summary>
		List<EngageTarget> engageTargets = new List<EngageTarget>();
		/// <summary>
		/// The target civilization's fleets, grouped by predicted node and limited to nodes our
		/// civilization knows. GetEngageType and IsTargetHandledByOrbitalDefenses use these as the
		/// hostile fleets at a node.
		/// </summary>
		Dictionary<NavigationNode, List<Fleet>> engageFleets = new Dictionary<NavigationNode, List<Fleet>>();
		/// <summary>
		/// A set, so a node holding both a target settlement and target fleets is evaluated only
		/// once.
		/// </summary>
		HashSet<NavigationNode> engagePositions = new HashSet<NavigationNode>();
		
		/// <summary>
		/// Only stores the per-target configuration; the cached subsystem fields stay unset until
		/// EvaluateEngageTargets runs.
		/// </summary>
		public PredictEngageTargets(
			AIPlayer player, 
			Backend.Civilizations.Civilization targetCiv,
			EngageStatus targetStatus)
		{
			this.player = player;
			this.targetCiv = targetCiv;
			this.targetStatus = targetStatus;
		}
		
		#region Private Methods
		
		float GetOwnOrbitalDefenseRating(NavigationNode node)
		{
			// Scales our own rating down by a quarter, so a raw rating of 40 counts as 30.
			const float OwnCounterWeight = 0.75f;
			
			return player.awareness.GetOrbitalDefenseRatingFromCiv(node, myCiv) * OwnCounterWeight;
		}
		
		/// <summary>
		/// Returns an empty list rather than null when the civilization has no settlement here, so
		/// callers can sum firepower or add the result to another list directly.
		/// </summary>
		List<Ship> GetOrbitalDefenseShipsFromCiv(NavigationNode node, Backend.Civilizations.Civilization civ)
		{
			Backend.Settlements.Settlement settlement = node.GetSettlementFrom(civ);
			
			if(settlement != null)
				return settlement.GetOrbitalDefenses();
			
			return new List<Ship>();
		}
		
		/// <summary>
		/// Every engageability check in this class reduces to this test, so only the single target
		/// civilization is ever considered.
		/// </summary>
		bool CanEngage(Backend.Civilizations.Civilization c)
		{
			return c == targetCiv;
		}
		
		void RefreshEngagePositions()
		{
			// Both collections are cleared together because each evaluation rebuilds them from
			// scratch.
			engagePositions.Clear();
			engageFleets.Clear();
			
			foreach(var kNode in myCiv.KnownNodes)
			{
				NavigationNode node = kNode.NodeBase;
				KnownSettlementData settlement = kNode.KnownSettlement;
				
				// The owner comes from our civilization's known settlement data, not from the live
				// settlement.
				if(settlement != null && CanEngage(settlement.Owner))
				{
					engagePositions.Add(node);
				}
			}
			
			var fleetArray = myCiv.GetFleetsInVisibilityRange();
			
			foreach(Fleet f in fleetArray)
			{
				if(f.IsDeleted() == true)
					continue;
				
				if(f.IsVisibleTo(myCiv) == false) 
				{
					Client.LogError("Fleet "+f+" appears in the visibility range, but is not visible.");
					continue;
				}
				
				// Fleets are grouped where they are expected to be, not where they currently
				// orbit, so fleets in transit count at their destination.
				NavigationNode currNode = f.PredictedPosition;
				
				if(CanEngage(f.owner) && currNode != null)
				{
					// Nodes our civilization has not discovered are skipped, because GetEngageType
					// would return None for them anyway.
					if(myCiv.GetKnownNode(currNode.ID) == null)
						continue;
					
					engagePositions.Add(currNode);
					List<Fleet> fleets = null;
					
					if(engageFleets.TryGetValue(currNode, out fleets))
					{
						fleets.Add(f);
					}
					else
					{
						fleets = new List<Fleet>();
						fleets.Add(f);
						engageFleets[currNode] = fleets;
					}
				}
			}
		}
		
		EngageType GetEngageType(NavigationNode node, Backend.Civilizations.Civilization engageableCiv)
		{
			// The order of the checks decides the result. Local-war bombard and invade on planets
			// or warpgates come first, then the local-war engage list, then settlements, then
			// fleets.
			KnownNodeData knownNode = myCiv.GetKnownNode(node.ID);
			
			if(knownNode == null)
				return EngageType.None;
			
			KnownSettlementData settlement = knownNode.KnownSettlement;
			List<Fleet> fleets = engageFleets.ContainsKey(node) ? 
				engageFleets[node].Where(f => f.owner == engageableCiv).ToList() : 
				new List<Fleet>();
			// Set when any visible fleet of engageableCiv carries military ships; the loop stops
			// at the first such fleet. hasEngageableFleets is set by any visible fleet at all.
			bool hasStaticDefenses = false;
			bool hasEngageableFleets = false;
			
			foreach(Fleet f in fleets)
			{
				if( f.IsVisibleTo(myCiv) )
				{
					hasEngageableFleets = true;
					
					if( f.HasMilitaryShips() )
					{
						hasStaticDefenses = true;
						break;
					}
				}
			}
			
			// A planet settled by engageableCiv in a system marked for a local-war bombard or
			// invade is switched to LocalWarEngage whenever it still has orbital defenses or
			// visible fleets.
			if(node is Backend.Galaxy.Planet && settlement != null && engageableCiv.IsSettlementOwner(settlement.SettlementBase))
			{
				// Local war
				if(player.blackboard.TargetLocalWarBombard.Contains(node.GetStar()))
				{
					if( settlement.GetOrbitalDefenseRating()>0 || hasEngageableFleets)
						return EngageType.LocalWarEngage;
					
					return EngageType.LocalWarBombard;
				}
				else if(player.blackboard.TargetLocalWarInvade.Contains(node.GetStar()))
				{
					if( settlement.GetOrbitalDefenseRating()>0 || hasEngageableFleets)
						return EngageType.LocalWarEngage;
					
					return EngageType.LocalWarInvade;
				}
			}
			else if(node is Backend.Galaxy.Warpgate)
			{
				// Local war
				if(player.blackboard.TargetLocalWarBombard.Contains(node.GetStar()))
				{
					if(settlement != null && engageableCiv.IsSettlementOwner(settlement.SettlementBase))
					{
						if( settlement.GetOrbitalDefenseRating()>0 || hasEngageableFleets)
							return EngageType.LocalWarEngage;
						
						return EngageType.LocalWarBombard;
					}
					
					return EngageType.LocalWarEngage;
				}
			}
			
			// If an owned settlement here is undefended and there are no fleets, this branch
			// returns nothing and control falls through to the settlement rules below.
			if(player.blackboard.TargetLocalWarEngage.Contains(node.GetStar()))
			{
				if(settlement != null && engageableCiv.IsSettlementOwner(settlement.SettlementBase))
				{
					if( settlement.GetOrbitalDefenseRating() > 0 || hasEngageableFleets)
						return EngageType.LocalWarEngage;
				}
				else
					return EngageType.LocalWarEngage;
			}
			
			// Settlements
			if(settlement != null && settlement.Owner == engageableCiv)
			{
				// Defended colonies become ColonyInvadeOrDestroy. Other defended settlements
				// become SettlementDefenses.
				if( settlement.GetOrbitalDefenseRating() > 0 || hasEngageableFleets)
				{
					if(settlement.SettlementBase is Colony)
						return EngageType.ColonyInvadeOrDestroy;
					
					return EngageType.SettlementDefenses;
				}
				
				// An undefended colony is invaded only if the blackboard lists it as an invade
				// target; otherwise it is destroyed. Any other undefended settlement is bombarded.
				if(settlement.SettlementBase is Colony)
				{
					if(bb.InvadeTargets.Contains((settlement.SettlementBase as Colony)))
					{
						return EngageType.ColonyInvadeOrDestroy;
					}
					else
					{
						return EngageType.ColonyDestroy;
					}
				}
				else
				{
					return EngageType.SettlementBombard;
				}
			}
			
			// Fleets
			if(hasStaticDefenses == false)
			{
				return EngageType.CivilianFleet;
			}
			else
			{
				// Armed fleets become DefensiveToFleet inside our empire, OffensiveToFleet where
				// the civilization has colonies in that system, and RogueFleet otherwise.
				if(aw.empire.Contains(node.GetStar()))
				{
					return EngageType.DefensiveToFleet;
				}
				else
				{
					if(node.GetStar().GetColonies(engageableCiv).Count() > 0)
						return EngageType.OffensiveToFleet;
					
					return EngageType.RogueFleet;
				}
			}
		}
		
		EngagePosition GetEngagePosition(NavigationNode target, Backend.Civilizations.Civilization civ)
		{
			// Any distance value not listed falls through to Distant.
			switch(aw.GetSystemDistance(target.GetStar()))
			{
			case SystemDistance.InsideEmpire:
				return EngagePosition.Empire;
			case SystemDistance.Neighbour:
				return EngagePosition.Neighbors;
			case SystemDistance.Distant:
				return EngagePosition.Distant;
			}
			
			return EngagePosition.Distant;
		}
		
		/// <summary>
		/// Sorts a separation in systems into buckets. CanAcceptTarget compares the result to a
		/// threshold with &gt;, so it relies on the declared order of the enum.
		/// </summary>
		EngageDistance GetEngageDistance(NavigationNode source, NavigationNode target)
		{
			if(source == target)
			{
				return EngageDistance.Inplace;
			}
			
			int dist = player.GetStarSeparationFromNodes(source, target, myCiv, true);
			
			if(dist < 0)
			{
				// Unreachable
				return EngageDistance.Unreachable;
			}
			
			if(dist == 0)
			{
				// Same system
				return EngageDistance.LocalSystem;
			}
			
			if(dist == 1)
			{
				// Same neighbour
				return EngageDistance.Neighbor;
			}
			
			// Integer division, so a maxSystemSeparation of 9 gives 4. A distance of 3 is then
			// Close, and a distance of 4 is Any.
			int maxSep = u.spatialData.maxSystemSeparation / 2;
			
			if(dist < maxSep)
			{
				return EngageDistance.Close;
			}
			
			
			return EngageDistance.Any;
		}
		
		/// <summary>
		/// Uses player.civilization instead of the cached myCiv, so it works before
		/// EvaluateEngageTargets has run. Both checks require targetCiv, so the set holds at most
		/// that one civilization.
		/// </summary>
		public HashSet<Backend.Civilizations.Civilization> GetEngageablePresence(NavigationNode node)
		{
			HashSet<Backend.Civilizations.Civilization> presence = new HashSet<Backend.Civilizations.Civilization>();
			
			foreach(Fleet f in node.OrbitingFleets)
			{
				if(f.IsDeleted())
					continue;
				
				if(f.owner == player.civilization)
					continue;
				
				if(f.IsVisibleTo(player.civilization) == false)
					continue;
				
				if(f.owner != targetCiv)
					continue;
				
				presence.Add(f.owner);
			}
			
			KnownNodeData knownNode = player.civilization.GetKnownNode(node.ID);
			
			if(knownNode != null)
			{
				if(
					knownNode.KnownSettlement != null &&
					knownNode.KnownSettlement.Owner == targetCiv
				)
				{
					presence.Add(knownNode.KnownSettlement.Owner);
				}
			}
			
			return presence;
		}
		
		void RefreshEngageTargets()
		{
			List<EngageTarget> evaluationTargets = new List<EngageTarget>();
			
			foreach(NavigationNode node in engagePositions)
			{
				HashSet<Backend.Civilizations.Civilization> present = GetEngageablePresence(node);
				
				// Adds the owners of fleets predicted to arrive at this node, even if
				// GetEngageablePresence did not see them orbiting.
				if(engageFleets.ContainsKey(node))
				{
					foreach(Fleet f in engageFleets[node])
					{
						present.Add(f.owner);
					}
				}
				
				foreach(Backend.Civilizations.Civilization civ in present)
				{
					var et = new EngageTarget(node);
					et.type = GetEngageType(node, civ);
					EngageRules rules = player.engageProfile[targetStatus];
					
					// Types with no action in the profile are dropped, including None for unknown
					// nodes.
					if(rules.actions.ContainsKey(et.type) == false)
						continue;
					
					EngageAction action = rules.actions[et.type];
					et.position = GetEngagePosition(node, civ);
					
					// Drops targets farther out than the action allows. This relies on the order
					// of the EngagePosition enum, from Empire through Neighbors to Distant.
					if(et.position > action.position)
						continue;
					
					et.civ = civ;
					et.priority = action.priority;
					et.distanceThreshold = action.distance;
					et.engageFlags = action.flags;
					
					evaluationTargets.Add(et);
				}
			}
			
			// Highest priority first. Ties put the blackboard's target enemies first, because true
			// sorts before false when descending. LINQ ordering is stable, so other ties keep the
			// node iteration order.
			engageTargets = evaluationTargets
				.OrderByDescending(m => m.priority)
				.ThenByDescending(m => m.civ is MajorCivilization && bb.TargetEnemies.Contains(m.civ as MajorCivilization))
				.ToList();
		}

		ShipList GetRequiredShips(ShipList input, EngageTarget et)
		{
			// Returns null for an empty selection, so callers need to check only for null.
			ShipList selected = input.SelectByType(et.IsEngage(), et.IsBombard(), et.IsInvade());
			
			if(selected == null || selected.ships.Count == 0)
				return null;
			
			return selected;
		}

		/// <summary>
		/// Sorts strongest first, then drops the weakest ship while the rest still pass
		/// ShouldEngage, returning the smallest passing set. With four ships that pass at four,
		/// three and two but fail at one, it returns two. If even the full list fails, it returns
		/// the full list.
		/// </summary>
		ShipList TrimAttacker(List<Ship> orbitalDefenses, List<Ship> attacker, List<Ship> hostiles)
		{
			attacker = attacker.OrderByDescending(m => FleetCombatHelper.GetShipMilitaryFirepower(m)).ToList();
			
			List<Ship> lastValid = new List<Ship>(attacker);
			List<Ship> candidate = new List<Ship>(attacker);
			
			while(true)
			{
				if(ShouldEngage(orbitalDefenses, candidate, hostiles) == false)
				{
					return new ShipList(lastValid);
				}
				
				lastValid = new List<Ship>(candidate);
				
				if(candidate.Count > 1)
				{
					candidate.RemoveAt(candidate.Count-1);
				}
				else
					break;
			}
			
			return new ShipList(candidate);
		}

		bool ShouldEngage(List<Ship> orbitalDefenses, List<Ship> attacker, List<Ship> hostiles)
		{
			// Works on a copy, so adding orbital defenses never changes the caller's attacker
			// list.
			List<Ship> defenders = new List<Ship>(attacker);
			
			if(orbitalDefenses != null)
			{
				defenders.AddRange(orbitalDefenses);
			}
			
			// The required win chance rises from 0.55 to 0.75 when the hostile ships resolve to an
			// owning civilization. A chance of 0.6 therefore passes against ownerless hostiles but
			// fails against owned ones.
			float chances_default = 0.55f;

			Backend.Civilizations.Civilization hostileCiv = FleetHelper.GetShipListOwner(hostiles);
			
			if(hostileCiv != null)
			{
				chances_default = 0.75f;
			}
			
			float chances_out = FleetCombatHelper.GetChancesAgainst(defenders, hostiles, null);
			
			return chances_out >= chances_default;
		}
		
		/// <summary>
		/// Gathers the military ships of every fleet-manager ship group in the target's star system
		/// that has firepower and can travel to the node. Returns null when nothing qualifies.
		/// </summary>
		ShipList GetAllMilitaryShipsInSystem(NavigationNode engagePosition, MoveType order, SelectFlags selectFlags)
		{
			Star star = engagePosition.GetStar();

			if(star == null)
				return null;
			
			ShipList res = new ShipList();
			
			foreach(var kvp in fm.shipsByNode)
			{
				if(kvp.Value.IsValid() == false)
					continue;
				
				if(kvp.Key.GetStar() != engagePosition.GetStar())
					continue;
				
				ShipList list = kvp.Value;
				
				if(list.IsValid() == false)
					continue;
				
				float possibleFP = list.GetFP();

				if(possibleFP == 0)
					continue;

				Fleet srcFleet = list.GetFleet();
				
				if(srcFleet.AI_CanTravelTo(engagePosition) == false)
					continue;
				
				list = fm.GetSelectedShips(list, order, selectFlags, false);

				if(list == null)
					continue;
				
				res.Add(list.SelectMilitary().ships);
			}
			
			if(res.ships.Count == 0)
				return null;
			
			return res;
		}


		/// <summary>
		/// An estimate for nodes outside scanner range. It takes the largest of predicted hostile
		/// firepower, visible orbiting firepower and, where we have no presence at the star, the
		/// awareness dynamic estimate, then adds the target's orbital defense rating. For example,
		/// values of 50, 30 and 80 plus a rating of 20 give 100.
		/// </summary>
		float GetPotentialFP(NavigationNode atNode, Backend.Civilizations.Civilization targetCiv)
		{
			float fp = player.awareness.GetPredictedHostileFirepower(atNode);
			fp = Mathf.Max(fp, FleetCombatHelper.GetFleetsMilitaryFirepower(atNode.GetOrbitingFleets(targetCiv, false, myCiv), false));
			Star star = atNode.GetStar();
			
			if(star != null)
			{
				bool haveMyPresence = star.HaveColonies(myCiv) || star.HasAnyOrbitingFleet(myCiv) != null;
				
				if(star.aiStar != null && haveMyPresence == false)
				{
					fp = Mathf.Max(fp, aw.GetDynamicFP(star, targetCiv));
				}
			}

			fp += player.awareness.GetOrbitalDefenseRatingFromCiv(atNode, targetCiv);
			
			return fp;
		}

		/// <summary>
		/// Returns the civilization's non-deleted ships orbiting the node, plus its orbital defense
		/// ships there.
		/// </summary>
		List<Ship> GrabShipsAtNode(NavigationNode node, Backend.Civilizations.Civilization civ)
		{
			List<Fleet> flArray = node.GetOrbitingFleets(civ);
			List<Ship> hostiles = new List<Backend.Fleets.Ship>();
			
			foreach(Fleet fl in flArray)
			{
				if(fl.IsDeleted())
					continue;
				
				foreach(Ship s in fl.Ships)
				{
					if(s.IsDeleted())
						continue;
					
					hostiles.Add(s);
				}
			}
			
			List<Ship> orbitalDefenses = GetOrbitalDefenseShipsFromCiv(node, civ);
			
			if(orbitalDefenses != null)
				hostiles.AddRange(orbitalDefenses);
			
			return hostiles;
		}
		
		/// <summary>
		/// Works in two stages. If the pooled ships of all our fleets, together with our orbital
		/// defenses, could beat the hostiles, the target is Possible. It becomes Accepted only when
		/// one closer fleet inside the distance threshold can reach the node and win on its own.
		/// </summary>
		EngageTarget.State CanAcceptTarget(EngageTarget et, MoveType moveType, MoveFlags moveFlags, SelectFlags selectFlags, ShipList allShips)
		{
			EngageTarget.State currentState = EngageTarget.State.Unassigned;
			
			if(allShips.ships.Count == 0)
				return currentState;
			
			List<Ship> hostiles = null;
			float hostilesFp = 0;
			
			// Exact hostile ships are used only when the node can be seen. Otherwise only an
			// estimated firepower is available, and the awareness firepower comparison is used
			// instead.
			if(myCiv.IsOmniscient() || et.node.IsInScannerRange(myCiv))
			{
				hostiles = GrabShipsAtNode(et.node, et.civ);
				hostilesFp = FleetCombatHelper.GetShipMilitaryFirepower(hostiles, true, false);
			}
			else
			{
				hostilesFp = GetPotentialFP(et.node, et.civ);
			}
			
			float myOrbitalDefFp;
			
			// Stored before the next query because it sets the minimum firepower that the closer
			// fleets must have.
			et.estimatedFP = hostilesFp;
			List<Backend.Fleets.Ship> myOrbitalDefenses = GetOrbitalDefenseShipsFromCiv(et.node, myCiv);
			myOrbitalDefFp = FleetCombatHelper.GetShipMilitaryFirepower(myOrbitalDefenses);
			
			// Check which support fleets have the minimum firepower to engage
			List<Fleet> closerFleets = aw.GetFleetsCloserToWithFirePower(
				et.node, 
				false,
				et.estimatedFP
			);
			
			// Are we needing a stack to engage or are the orbital defenses enough?
			if(hostiles == null)
			{
				float ta = myOrbitalDefFp + allShips.GetFP();
				float td = hostilesFp;
				
				if(aw.ShouldEngage(ta, td, false) == false)
					return EngageTarget.State.Unassigned;
				else
					currentState = EngageTarget.State.Possible;
			}
			else
			{
				if(ShouldEngage(myOrbitalDefenses, allShips.ships, hostiles) == false)
					return EngageTarget.State.Unassigned;
				else
					currentState = EngageTarget.State.Possible;
			}
			
			foreach(Fleet fleet in closerFleets)
			{
				NavigationNode fleetPredictedNode = fleet.PredictedPosition;
				
				if(GetEngageDistance(fleetPredictedNode, et.node) > et.distanceThreshold)
				{
					continue;
				}
				
				// A fleet already predicted at the node skips the travel check.
				bool flagInplace = fleetPredictedNode == et.node;
				
				if(flagInplace == false && fleet.AI_CanTravelTo(et.node) == false)
					continue;
				
				ShipList engageFleetSelectedShips = new ShipList();
				
				// Ships are taken in ID order, so the selection is the same from run to run.
				foreach(Ship s in fleet.Ships.OrderBy(m => m.ID))
				{
					if( s.IsDeleted() )
						continue;
					
					if( fm.SelectShip(s, moveType, selectFlags, true) )
					{
						engageFleetSelectedShips.Add(s);
					}
				}
				
				engageFleetSelectedShips = GetRequiredShips(engageFleetSelectedShips, et);
				
				if(engageFleetSelectedShips == null)
					continue;
				
				if(hostiles == null)
				{
					float ta = myOrbitalDefFp + engageFleetSelectedShips.GetFP();
					float td = hostilesFp;
					
					if(aw.ShouldEngage(ta, td, false) == false)
						continue;
				}
				else
				{
					if(ShouldEngage(myOrbitalDefenses, engageFleetSelectedShips.ships, hostiles) == false)
						continue;
				}
				
				// The first fleet that passes wins, so the order returned by awareness decides
				// which fleet is found.
				return EngageTarget.State.Accepted;
			}
			
			return currentState;
		}

		/// <summary>
		/// Only DefensiveToFleet and LocalWarEngage targets qualify. Our orbital defenses alone,
		/// with an empty attacker list, must beat every ship of the predicted hostile fleets at the
		/// node.
		/// </summary>
		bool IsTargetHandledByOrbitalDefenses(EngageTarget et)
		{
			// Check if orbital defense alone is taking care of this target
			if(et.type == EngageType.DefensiveToFleet || et.type == EngageType.LocalWarEngage)
			{
				List<Ship> myOrbitalDefenses = GetOrbitalDefenseShipsFromCiv(et.node, myCiv);
				float myOrbitalDefFp = FleetCombatHelper.GetShipMilitaryFirepower(myOrbitalDefenses);
				
				if(myOrbitalDefFp == 0)
				{
					return false;
				}

				if(engageFleets.ContainsKey(et.node) == false)
				{
					return false;
				}
				
				List<Fleet> hostileFleet = engageFleets[et.node];
				ShipList hostiles = new ShipList();
				
				foreach(Fleet f in hostileFleet)
				{
					if( f.IsDeleted() )
						continue;

					hostiles.Add(f.Ships);
				}

				if(ShouldEngage(myOrbitalDefenses, new List<Ship>(), hostiles.ships) == false)
				{
					// Not enough to engage
					return false;
				}
				
				return true;
			}
			
			return false;
		}

		void CheckCanMoveToEngageTargets()
		{
			var eTargets = engageTargets;
			
			// All our fleets are pooled into one list, which gives the best case for the Possible
			// check.
			ShipList allShips = new ShipList();
			
			foreach(var f in player.civilization.fleets)
			{
				if(f.IsDeleted() == false)
					allShips.Add(f.Ships);
			}
			
			// With no ships at all, every target keeps the state it was created with.
			if(allShips.ships.Count == 0)
				return;

			foreach(var et in eTargets)
			{
				if(et.state == EngageTarget.State.Accepted)
					continue;

				// Targets our orbital defenses can handle alone keep their current state and are
				// not checked further.
				if(IsTargetHandledByOrbitalDefenses(et) == true)
					continue;

				MoveType moveType;
				SelectFlags selectFlags;

				GetMoveParamsForEngage(et, out moveType, out selectFlags);

				et.state = CanAcceptTarget(et, moveType, MoveFlags.IgnoreSelfPreservation, selectFlags, allShips);
			}
		}
		
		void GetMoveParamsForEngage(EngageTarget et, out MoveType mt, out SelectFlags sf)
		{
			// Defensive ships may be used only when the action allows it; otherwise the selection
			// is limited to offensive ships.
			sf = SelectFlags.None;
			
			if((et.engageFlags&EngageAction.Flags.AllowDefensiveShips) != 0)
			{
				sf = SelectFlags.EngageShips;
			}
			else
			{
				sf = SelectFlags.EngageShips|SelectFlags.OffensiveOnly;
			}
			
			// Destroy and bombard types bombard, invade types invade, and only DefensiveToFleet
			// engages defensively. Other engage types engage offensively, and anything unlisted,
			// such as None, retreats.
			switch(et.type)
			{
			case EngageType.DefensiveToFleet:
				mt = MoveType.EngageDefensive;
				break;
			case EngageType.CivilianFleet:
				mt = MoveType.EngageOffensive;
				break;
				case EngageType.ColonyDestroy:
				mt = MoveType.Bombard;
				break;
				case EngageType.ColonyInvadeOrDestroy:
				mt = MoveType.Invade;
				break;
			case EngageType.OffensiveToFleet:
				mt = MoveType.EngageOffensive;
				break;
			case EngageType.RogueFleet:
				mt = MoveType.EngageOffensive;
				break;
				case EngageType.SettlementBombard:
				mt = MoveType.Bombard;
				break;
			case EngageType.SettlementDefenses:
				mt = MoveType.EngageOffensive;
				break;
			case EngageType.LocalWarBombard:
				mt = MoveType.Bombard;
				break;
			case EngageType.LocalWarInvade:
				mt = MoveType.Invade;
				break;
			case EngageType.LocalWarEngage:
				mt = MoveType.EngageOffensive;
				break;
			default:
				mt = MoveType.Retreat;
				break;
			}
		}

		#endregion
		
		#region Public Methods

		public List<EngageTarget> EvaluateEngageTargets()
		{
			// Caching must come first because RefreshEngagePositions reads myCiv. The three
			// refresh steps then depend on each other in the order shown.
			fm = player.fleetMan;
			fm.Reset();
			myCiv = player.civilization;
			u = myCiv.universe;
			aw = player.awareness;
			bb = player.blackboard;
			
			RefreshEngagePositions();
			RefreshEngageTargets();
			CheckCanMoveToEngageTargets();
			
			return engageTargets;
		}
		
		/// <summary>
		/// Returns 0 for a null star. A star with three planets, two of them holding our colonies,
		/// gives 2.
		/// </summary>
		int GetColoniesCount(Backend.Galaxy.Star s)
		{
			if(s == null)
				return 0;
			
			int count = 0;
			
			foreach(var p in s.GetPlanets())
			{
				if(p != null && p.GetColony(player.civilization) != null)
				{
					count++;
				}
			}
			
			return count;
		}
		
		/// <summary>
		/// Sums the orbital defense rating of our colonies in the system. For example, colonies
		/// rated 10 and 15 give 25, and a null star gives 0.
		/// </summary>
		float GetColoniesOrbitalFP(Backend.Galaxy.Star s)
		{
			if(s == null)
				return 0;
			
			float orb = 0;
			
			foreach(var p in s.GetPlanets())
			{
				if(p == null)
					continue;
				
				Colony c = p.GetColony(player.civilization);
				
				if(c == null)
					continue;
				
				orb += c.GetOrbitalDefenseRating();
			}
			
			return orb;
		}
		
		#endregion
	}
}
