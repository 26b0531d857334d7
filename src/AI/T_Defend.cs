/*
 * Decides, on each AI pass, how the civilization's warships defend its territory. Run fills the
 * cached fields that every helper reads, requests fleet-support structures, and picks a defence
 * level on the blackboard. It then turns that level into a defenseQuota for each star, marks ships
 * Defensive up to each quota, and finally issues moves that gather, cover or retreat. The per-star
 * AIStarCivInfo quotas are the shared state: the level methods reset and set them, the later steps
 * only raise them, and the movement steps read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.AI;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using UnityEngine;

namespace AI
{
	[GameData]
	public class T_Defend : Task
	{
		/// <summary>
		/// These three fields are set at the start of each Run that passes the state check and are
		/// not saved. All the private helpers read them, so they may only be called after Run has
		/// assigned them.
		/// </summary>
		[NonSerialized]
		private FleetManager fm;

		[NonSerialized]
		private Awareness aw;

		[NonSerialized]
		private Civilization civ;

		public override string ToString()
		{
			return "Defend";
		}

		public override void OnBegin()
		{
			base.OnBegin();
		}

		/// <summary>
		/// Prefers the safest colony's placement and falls back to the main colony when awareness
		/// has no safest colony. Either result passes through DestinationFilter so that an
		/// evacuated node is avoided.
		/// </summary>
		private NavigationNode GetSafeRetreatLocation()
		{
			return (aw.safestColony == null) ? DestinationFilter(this.planner.player.civilization.GetMainColony().Placement) : DestinationFilter(aw.safestColony.Placement);
		}

		/// <summary>
		/// The retreat point for warships is the defensive position (a guarded colony or a
		/// warpgate) at the primary defence point, or the safe retreat location when there is no
		/// primary point.
		/// </summary>
		private NavigationNode GetMilitaryRetreatLocation()
		{
			NavigationNode navigationNode;
			if (aw.primaryDefensePoint != null)
			{
				NavigationNode defensivePositionInStar = GetDefensivePositionInStar(aw.primaryDefensePoint);
				navigationNode = DestinationFilter(defensivePositionInStar);
			}
			else
			{
				navigationNode = GetSafeRetreatLocation();
			}
			return navigationNode;
		}

		/// <summary>
		/// Picks the extended-empire star with the lowest hostile dynamic firepower and keeps the
		/// first on ties, so values 30, 10, 10 pick the second star. Empire neighbours are searched
		/// only when no extended-empire star was picked, and the main colony is the last resort.
		/// </summary>
		private NavigationNode GetAlternativeRetreatLocation()
		{
			// Starting at float.MaxValue lets any finite value win the first comparison.
			float lowestHostileFP = 3.40282347E+38f;
			Backend.Galaxy.Star star = null;
			foreach (Backend.Galaxy.Star star2 in aw.extendedEmpire)
			{
				float hostilesDynamicFP = star2.aiStar.ByCiv(civ).hostilesDynamicFP;
				if (hostilesDynamicFP < lowestHostileFP)
				{
					lowestHostileFP = hostilesDynamicFP;
					star = star2;
				}
			}
			if (star == null)
			{
				foreach (Backend.Galaxy.Star star3 in aw.empireNeighbours)
				{
					float hostilesDynamicFP2 = star3.aiStar.ByCiv(civ).hostilesDynamicFP;
					if (hostilesDynamicFP2 < lowestHostileFP)
					{
						lowestHostileFP = hostilesDynamicFP2;
						star = star3;
					}
				}
			}
			return (star == null) ? DestinationFilter(this.planner.player.civilization.GetMainColony().Placement) : DestinationFilter(GetDefensivePositionInStar(star));
		}

		/// <summary>
		/// Finds where a node's warships are heading so that transports can follow them. The first
		/// live ship that can attack sets the default to the list's orbiting node; the first such
		/// ship with a move command replaces it with that command's destination and ends the
		/// search. Returns null when the list has no live attacking ship.
		/// </summary>
		private NavigationNode GetTransportDestination(ShipList ships)
		{
			NavigationNode navigationNode = null;
			foreach (Ship ship in ships.ships)
			{
				if (!ship.IsDeleted() && ship.blueprint.CanAttack())
				{
					if (navigationNode == null)
					{
						navigationNode = ships.GetOrbiting();
					}
					if (ship.aiship.moveCommand != null)
					{
						navigationNode = ship.aiship.moveCommand.destination;
						break;
					}
				}
			}
			return navigationNode;
		}

		/// <summary>
		/// Tries up to three destinations in order, each only if it is non-null and the previous
		/// fm.Move returned false. Normally the order is the guarded colony in the current star,
		/// then firstNode, then secondNode; for invasion selections, firstNode and the guarded
		/// colony swap places.
		/// </summary>
		private void RetreatToNodes(ShipList shipList, NavigationNode currentNode, NavigationNode firstNode, NavigationNode secondNode, MoveType moveType, MoveFlags moveFlags, SelectFlags selectFlags)
		{
			NavigationNode guardedNode = null;
			// The guarded colony is offered only when the current location counts as safe, so
			// ships at an unsafe node go straight to the given retreat points.
			if (fm.IsLocationSafe(currentNode, true))
			{
				Colony mostHeavilyGuardedColonyInSystem = aw.GetMostHeavilyGuardedColonyInSystem(currentNode.GetStar());
				if (mostHeavilyGuardedColonyInSystem != null)
				{
					guardedNode = mostHeavilyGuardedColonyInSystem.ColonizedPlanet;
				}
			}
			NavigationNode primaryNode = guardedNode;
			NavigationNode fallbackNode = firstNode;
			if (selectFlags == SelectFlags.Invade)
			{
				primaryNode = firstNode;
				fallbackNode = guardedNode;
			}
			if (primaryNode == null || !fm.Move(shipList, primaryNode, moveType, moveFlags, selectFlags, EngageType.None, 0f))
			{
				if (fallbackNode == null || !fm.Move(shipList, fallbackNode, moveType, moveFlags, selectFlags, EngageType.None, 0f))
				{
					if (secondNode != null)
					{
						fm.Move(shipList, secondNode, moveType, moveFlags, selectFlags, EngageType.None, 0f);
					}
				}
			}
		}

		/// <summary>
		/// The three retreat points are computed once per call and shared by all nodes. Each node's
		/// ships get two calls: the first uses MoveType.Retreat with no selection flags; the second
		/// selects ship-engaging and bombarding ships for the military retreat point. Both calls
		/// fall back to the alternative location.
		/// </summary>
		private void Retreat()
		{
			Client.UCPDebugLog("T_Defend::Retreat:: " + civ.Name, "T_Defend");
			NavigationNode safeRetreatLocation = GetSafeRetreatLocation();
			NavigationNode alternativeRetreatLocation = GetAlternativeRetreatLocation();
			NavigationNode militaryRetreatLocation = GetMilitaryRetreatLocation();
			Dictionary<NavigationNode, ShipList>.Enumerator retreatEnumerator = fm.shipsByNode.GetEnumerator();
			while (retreatEnumerator.MoveNext())
			{
				KeyValuePair<NavigationNode, ShipList> nodeShips = retreatEnumerator.Current;
				RetreatToNodes(nodeShips.Value, nodeShips.Key, safeRetreatLocation, alternativeRetreatLocation, MoveType.Retreat, MoveFlags.Report | MoveFlags.AvoidHostiles, SelectFlags.None);
				RetreatToNodes(nodeShips.Value, nodeShips.Key, militaryRetreatLocation, alternativeRetreatLocation, MoveType.MilitaryRetreat, MoveFlags.Report | MoveFlags.AvoidHostiles, SelectFlags.EngageShips | SelectFlags.Bombard);
			}
			// A second pass over all nodes handles transports: nodes with ships ready to invade
			// follow their own warships' destination and fall back to the safe retreat location.
			Dictionary<NavigationNode, ShipList>.Enumerator transportEnumerator = fm.shipsByNode.GetEnumerator();
			while (transportEnumerator.MoveNext())
			{
				KeyValuePair<NavigationNode, ShipList> nodeShips = transportEnumerator.Current;
				if (nodeShips.Value.GetReadyToInvadeShips() != 0)
				{
					NavigationNode transportDestination = GetTransportDestination(nodeShips.Value);
					RetreatToNodes(nodeShips.Value, nodeShips.Key, transportDestination, safeRetreatLocation, MoveType.MilitaryRetreat, MoveFlags.Report | MoveFlags.AvoidHostiles, SelectFlags.Invade);
				}
			}
		}

		private bool IsBiggestFleetMovingHere(NavigationNode current, NavigationNode check)
		{
			ShipList shipList;
			if (!fm.shipsByNode.TryGetValue(check, out shipList))
			{
				return false;
			}
			float firepowerHeadingHere = 0f;
			float firepowerHeadingElsewhere = 0f;
			foreach (Ship ship in shipList.ships)
			{
				if (!ship.IsDeleted() && ship.blueprint.CanAttack() && ship.aiship.HasMoved())
				{
					if (ship.aiship.moveCommand.destination == current)
					{
						firepowerHeadingHere += FleetCombatHelper.GetShipMilitaryFirepower(ship, false);
					}
					else
					{
						firepowerHeadingElsewhere += FleetCombatHelper.GetShipMilitaryFirepower(ship, false);
					}
				}
			}
			return firepowerHeadingHere > firepowerHeadingElsewhere;
		}

		/// <summary>
		/// Finds the node whose valid ship list has the largest GetFP, strictly above zero, so when
		/// no node has firepower nothing moves.
		/// </summary>
		private void JoinBiggestFleet()
		{
			Client.UCPDebugLog("T_Defend :: JoinBiggestFleet :: " + civ.Name, "T_Defend");
			NavigationNode navigationNode = null;
			float biggestFP = 0f;
			foreach (KeyValuePair<NavigationNode, ShipList> nodeShips in fm.shipsByNode)
			{
				if (nodeShips.Value.IsValid())
				{
					float nodeFP = nodeShips.Value.GetFP();
					if (nodeFP > biggestFP)
					{
						biggestFP = nodeFP;
						navigationNode = nodeShips.Key;
					}
				}
			}
			if (navigationNode != null)
			{
				// If the predicted hostile firepower at that node exceeds this civilization's
				// firepower there, for example 120 against 90, the whole group is first ordered
				// back to the military retreat point.
				float predictedHostileFirepower = aw.GetPredictedHostileFirepower(navigationNode, false);
				if (predictedHostileFirepower > fm.GetFirepowerAtNode(navigationNode))
				{
					fm.Move(fm.shipsByNode[navigationNode], GetMilitaryRetreatLocation(), MoveType.Retreat, MoveFlags.Report, SelectFlags.OffensiveOnly, EngageType.None, 0f);
				}
			}
			if (navigationNode != null)
			{
				foreach (KeyValuePair<NavigationNode, ShipList> otherNodeShips in fm.shipsByNode)
				{
					// This is recomputed on each iteration, after any retreat order above. The
					// rally point is where the biggest group's warships are heading, or its own
					// node when none has a move command. Every other node gets a Join move there,
					// including the biggest group's own node when that group is heading elsewhere.
					NavigationNode navigationNode2 = GetTransportDestination(fm.shipsByNode[navigationNode]);
					if (navigationNode2 == null)
					{
						navigationNode2 = navigationNode;
					}
					if (otherNodeShips.Key != navigationNode2)
					{
						fm.Move(otherNodeShips.Value, navigationNode2, MoveType.Join, MoveFlags.None, SelectFlags.EngageShips | SelectFlags.OffensiveOnly | SelectFlags.Bombard | SelectFlags.Invade, EngageType.None, 0f);
					}
				}
			}
		}

		/// <summary>
		/// Returns false when there is no primary defence point. Otherwise the threat is the larger
		/// of two values: the predicted hostile firepower, and the observed hostile dynamic
		/// firepower scaled by defensiveness clamped to 0..1. For example, predicted 40, hostiles
		/// 100 and defensiveness 0.6 give max(40, 60) = 60, which is a threat when defensiveFP is
		/// below 60.
		/// </summary>
		private bool EmpireUnderThreat()
		{
			int index = this.planner.player.civilization.index;
			if (aw.primaryDefensePoint == null)
			{
				return false;
			}
			AIStarCivInfo aistarCivInfo = aw.primaryDefensePoint.aiStar.ByCiv(index);
			float clampedDefensiveness = Mathf.Clamp01((this.planner.player.civilization as MajorCivilization).personality.defensiveness);
			// Within Run this check comes before AssignDefensiveShips rewrites defensiveFP, so the
			// value compared is the one left from before this pass.
			return Mathf.Max(aw.GetPredictedHostileFirepower(aw.primaryDefensePoint, false), aistarCivInfo.hostilesDynamicFP * clampedDefensiveness) > aistarCivInfo.defensiveFP;
		}

		/// <summary>
		/// The primary defence point comes first, then stars by descending quota; stars with a
		/// quota of zero or less are skipped.
		/// </summary>
		private void MoveToProtect()
		{
			Client.UCPDebugLog("T_Defend :: MoveToProtect :: " + civ.Name, "T_Defend");
			IOrderedEnumerable<Backend.Galaxy.Star> OrderdStars = this.planner.player.awareness.extendedEmpire
				.OrderByDescending(m => m == this.planner.player.awareness.primaryDefensePoint)
				.ThenByDescending(m => m.aiStar.ByCiv(this.planner.player.civilization).defenseQuota);
			// ToList snapshots the ordering before any ship is moved.
			foreach (Backend.Galaxy.Star star in OrderdStars.ToList())
			{
				if (star.aiStar == null)
				{
					continue;
				}
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(this.planner.player.civilization);
				if (aistarCivInfo == null)
				{
					continue;
				}
				float defenseQuota = aistarCivInfo.defenseQuota;
				if (defenseQuota <= 0f)
				{
					continue;
				}
				// Each remaining star asks for ships up to its quota, handled in the sorted order
				// so that higher-priority stars issue their moves first.
				this.MoveFleetToProtect(defenseQuota, star);
			}
		}

		/// <summary>
		/// Prefers the planet of the most heavily guarded colony in the star. Otherwise it returns
		/// the first warpgate connected to any star of the empire or, if none is, the last warpgate
		/// enumerated. It returns null when the star has no warpgates.
		/// </summary>
		private NavigationNode GetDefensivePositionInStar(Backend.Galaxy.Star star)
		{
			Colony mostHeavilyGuardedColonyInSystem = this.planner.player.awareness.GetMostHeavilyGuardedColonyInSystem(star);
			if (mostHeavilyGuardedColonyInSystem != null)
			{
				return mostHeavilyGuardedColonyInSystem.ColonizedPlanet;
			}
			Warpgate warpgate = null;
			foreach (Warpgate warpgate2 in star.GetWarpgates())
			{
				warpgate = warpgate2;
				foreach (Backend.Galaxy.Star star2 in warpgate2.GetConnectedStars())
				{
					if (this.planner.player.awareness.empire.Contains(star2))
					{
						return warpgate2;
					}
				}
			}
			return warpgate;
		}

		/// <summary>
		/// Gathers ships until their firepower exceeds targetFP, then sends them all in one move.
		/// Fleets are taken in the order GetFleetsCloserTo returns them, and each fleet's ships by
		/// ascending ID. A ship counts if it is live and either movable for MoveToProtect or
		/// already bound for this destination; zero-firepower ships are skipped. For example, a
		/// target of 100 with ships of 60, 0 and 50 takes the first and third ships, 110 in total,
		/// and stops.
		/// </summary>
		private void MoveFleetToProtect(float targetFP, Backend.Galaxy.Star star)
		{
			Client.UCPDebugLog("T_Defend :: MoveFleetToProtect :: " + civ.Name, "T_Defend");
			NavigationNode destination = DestinationFilter(GetDefensivePositionInStar(star));
			List<Fleet> fleetsCloserTo = aw.GetFleetsCloserTo(destination, false);
			ShipList shipList = new ShipList();
			float gatheredFP = 0f;
			using (List<Fleet>.Enumerator fleetEnumerator = fleetsCloserTo.GetEnumerator())
			{
				while (fleetEnumerator.MoveNext())
				{
					Fleet fleet = fleetEnumerator.Current;
					IOrderedEnumerable<Ship> orderedEnumerable = from m in fleet.Ships.ToList<Ship>()
						orderby m.ID
						select m;
					foreach (Ship ship in orderedEnumerable.ToList<Ship>())
					{
						if (!ship.IsDeleted())
						{
							if (this.fm.CanMove(ship, MoveType.MoveToProtect) || ship.aiship.destination == destination)
							{
								float shipMilitaryFirepower = FleetCombatHelper.GetShipMilitaryFirepower(ship, true);
								if (shipMilitaryFirepower == 0f)
								{
									continue;
								}
								gatheredFP += shipMilitaryFirepower;
								shipList.Add(ship);
								if (gatheredFP > targetFP)
								{
									break;
								}
							}
						}
					}
					// The inner break only leaves the current fleet; this check also stops the
					// outer loop once the target is passed.
					if (gatheredFP > targetFP)
					{
						break;
					}
				}
			}
			this.fm.Move(shipList, destination, MoveType.MoveToProtect, MoveFlags.AvoidHostiles, SelectFlags.AllMilitary, EngageType.None, 0f);
		}

		/// <summary>
		/// For each empire star that has both a guarded colony and ships present, orders the star's
		/// ships to that colony's planet, selecting defensive ships only.
		/// </summary>
		private void Cover()
		{
			Client.UCPDebugLog("T_Defend :: Cover :: " + civ.Name, "T_Defend");
			foreach (Backend.Galaxy.Star star in this.planner.player.awareness.empire)
			{
				Colony mostHeavilyGuardedColonyInSystem = this.planner.player.awareness.GetMostHeavilyGuardedColonyInSystem(star);
				if (mostHeavilyGuardedColonyInSystem == null)
				{
					continue;
				}
				NavigationNode destination = DestinationFilter(mostHeavilyGuardedColonyInSystem.ColonizedPlanet);
				if (!this.fm.shipsByStar.ContainsKey(star))
				{
					continue;
				}
				this.fm.Move(this.fm.shipsByStar[star], destination, MoveType.Cover, MoveFlags.None, SelectFlags.EngageShips | SelectFlags.DefensiveOnly | SelectFlags.Bombard | SelectFlags.Invade, EngageType.None, 0f);
			}
		}

		private void ApplyDefenseLevel()
		{
			// All quotas are zeroed first so that none carry over from an earlier level; the
			// Distributed level leaves some stars untouched and relies on this. Then at most one
			// level sets quotas, and the last two steps can only raise them because both use
			// Mathf.Max.
			this.ApplyDefenseLevelNone();
			DefenseLevel defenseLevel = this.planner.player.blackboard.defenseLevel;
			Client.UCPDebugLog("T_Defend :: ApplyDefenseLevel :: " + this.civ.Name + " defenseLevel " + defenseLevel, "T_Defend");
			if (defenseLevel == DefenseLevel.Minimal)
			{
				this.ApplyDefenseLevelMinimal();
			}
			else if (defenseLevel == DefenseLevel.Single)
			{
				this.ApplyDefenseLevelSingle();
			}
			else if (defenseLevel == DefenseLevel.Split)
			{
				this.ApplyDefenseLevelSplit();
			}
			else if (defenseLevel == DefenseLevel.Distributed)
			{
				this.ApplyDefenseLevelDistributed();
			}
			else if (defenseLevel == DefenseLevel.Full)
			{
				this.ApplyDefenseLevelFull();
			}
			this.KeepFleetsOnHostilesPresence();
			this.ApplyPirateDefensesForVulnerableSystems();
		}

		/// <summary>
		/// Raises each star's quota to at least 1.25 times the predicted hostile firepower there
		/// and never lowers it. Predicted 80 gives 100, so a quota of 60 becomes 100 and a quota of
		/// 150 stays.
		/// </summary>
		private void KeepFleetsOnHostilesPresence()
		{
			int civIndex = this.civ.index;
			foreach (Backend.Galaxy.Star star in this.aw.extendedEmpire)
			{
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(civIndex);
				if (aistarCivInfo == null)
				{
					continue;
				}
				aistarCivInfo.defenseQuota = Mathf.Max(this.aw.GetPredictedHostileFirepower(star, false) * 1.25f, aistarCivInfo.defenseQuota);
			}
		}

		private void ApplyDefenseLevelNone()
		{
			int index = this.civ.index;
			foreach (Backend.Galaxy.Star star in this.aw.extendedEmpire)
			{
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(index);
				if (aistarCivInfo == null)
				{
					continue;
				}
				aistarCivInfo.defenseQuota = 0f;
			}
		}

		private void ApplyDefenseLevelMinimal()
		{
			float clampedDefensiveness = Mathf.Clamp01((this.planner.player.civilization as MajorCivilization).personality.defensiveness);
			int index = this.civ.index;
			foreach (Backend.Galaxy.Star star in this.aw.extendedEmpire)
			{
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(index);
				if (aistarCivInfo == null)
				{
					continue;
				}
				if (star == this.aw.primaryDefensePoint)
				{
					// The floor of 1 keeps a positive quota here even when no hostiles are seen,
					// so MoveToProtect does not skip this star.
					aistarCivInfo.defenseQuota = Mathf.Max(1f, aistarCivInfo.hostilesDynamicFP * clampedDefensiveness);
				}
				else if (star == this.aw.secondaryDefensePoint)
				{
					// For example, hostiles 200 and defensiveness 0.5 give max(1, 200 × 0.1 × 0.5)
					// = 10 here, against 100 at the primary point.
					aistarCivInfo.defenseQuota = Mathf.Max(1f, aistarCivInfo.hostilesDynamicFP * 0.1f * clampedDefensiveness);
				}
				else
				{
					aistarCivInfo.defenseQuota = 0f;
				}
			}
		}

		private void ApplyDefenseLevelSingle()
		{
			int index = this.civ.index;
			foreach (Backend.Galaxy.Star star in this.aw.extendedEmpire)
			{
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(index);
				if (aistarCivInfo == null)
				{
					continue;
				}
				if (star == this.aw.primaryDefensePoint)
				{
					// Unlike Minimal, this level does not apply defensiveness: the primary point
					// takes the larger of the other and hostile dynamic firepower, e.g. max(70,
					// 120) = 120.
					aistarCivInfo.defenseQuota = Mathf.Max(aistarCivInfo.otherDynamicFP, aistarCivInfo.hostilesDynamicFP);
				}
				else if (star == this.aw.secondaryDefensePoint)
				{
					aistarCivInfo.defenseQuota = Mathf.Max(1f, aistarCivInfo.hostilesDynamicFP * 0.1f);
				}
				else
				{
					aistarCivInfo.defenseQuota = 0f;
				}
			}
		}

		private void ApplyDefenseLevelSplit()
		{
			int index = this.civ.index;
			foreach (Backend.Galaxy.Star star in this.aw.extendedEmpire)
			{
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(index);
				if (aistarCivInfo == null)
				{
					continue;
				}
				if (star == this.aw.primaryDefensePoint || star == this.aw.secondaryDefensePoint)
				{
					// Both defence points take otherDynamicFP as their quota, and every other star
					// is left at zero.
					aistarCivInfo.defenseQuota = aistarCivInfo.otherDynamicFP;
				}
				else
				{
					aistarCivInfo.defenseQuota = 0f;
				}
			}
		}

		private void ApplyDefenseLevelDistributed()
		{
			int index = this.civ.index;
			foreach (Backend.Galaxy.Star star in this.aw.extendedEmpire)
			{
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(index);
				if (aistarCivInfo == null)
				{
					continue;
				}
				if (star == this.aw.primaryDefensePoint || star == this.aw.secondaryDefensePoint)
				{
					aistarCivInfo.defenseQuota = aistarCivInfo.otherDynamicFP;
				}
				else if (this.aw.IsInnerSystem(star))
				{
					aistarCivInfo.defenseQuota = 0f;
				}
				else
				{
					// Outer stars with any quantized threat get a token quota of 1% of the
					// civilization's otherDynamicMax, at least 1: 500 gives 5, and 50 gives 1.
					// Stars with zero threat are not written and keep the zero set by
					// ApplyDefenseLevelNone.
					if (this.aw.CalculateQuantizedThreat0to5(star) > 0)
					{
						aistarCivInfo.defenseQuota = Mathf.Max(1f, this.civ.otherDynamicMax * 0.01f);
					}
				}
			}
		}

		/// <summary>
		/// Uses the first pirate civilization found and does nothing without one. A star qualifies
		/// when it meets three conditions: it is in the extended empire but not claimed by this
		/// civilization, it borders at least one unclaimed star, and it holds a colony of this
		/// civilization without orbital defences. Its quota is then raised to the pirates' current
		/// base firepower.
		/// </summary>
		private void ApplyPirateDefensesForVulnerableSystems()
		{
			PirateCivilization pirateCivilization = this.civ.universe.civilizations.Where((Backend.Civilizations.Civilization c) => c is PirateCivilization).FirstOrDefault<Backend.Civilizations.Civilization>() as PirateCivilization;
			if (pirateCivilization == null)
			{
				return;
			}
			foreach (Backend.Galaxy.Star star in from s in this.aw.extendedEmpire
				where !s.ClaimedBy(this.aw.player.civilization)
				select s)
			{
				if (star.GetNeighbouringStars(null).Where((Backend.Galaxy.Star n) => !n.ClaimedBy(this.aw.player.civilization)).Any<Backend.Galaxy.Star>())
				{
					if (star.GetColonies(this.aw.player.civilization).Where((Colony c) => !c.HasOrbitalDefenses()).Any<Colony>())
					{
						int index = this.civ.index;
						AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(index);
						if (aistarCivInfo == null)
						{
							continue;
						}
						float b = (float)pirateCivilization.GetCurrentBaseFP();
						aistarCivInfo.defenseQuota = Mathf.Max(aistarCivInfo.defenseQuota, b);
					}
				}
			}
		}

		private void ApplyDefenseLevelFull()
		{
			int index = this.civ.index;
			foreach (Backend.Galaxy.Star star in this.aw.extendedEmpire)
			{
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(index);
				if (aistarCivInfo == null)
				{
					continue;
				}
				// Inner systems get no quota, and every other star asks for its otherDynamicFP.
				if (this.aw.IsInnerSystem(star))
				{
					aistarCivInfo.defenseQuota = 0f;
				}
				else
				{
					aistarCivInfo.defenseQuota = aistarCivInfo.otherDynamicFP;
				}
			}
		}

		private bool IsShipMovingToProtectAnotherSystem(Ship ship, Backend.Galaxy.Star star)
		{
			return ship.aiship != null && ship.aiship.lastMoveCommand != null && ship.aiship.lastMoveCommand.type == MoveType.MoveToProtect && ship.aiship.destination != null && ship.aiship.destination.GetStar() != star;
		}

		/// <summary>
		/// Clears the Defensive state from every ship first, so ships not reassigned below end up
		/// non-defensive. For each star, a running total starts at the weakest colony orbital
		/// defence there, and ships are marked Defensive while that total is below the star's
		/// quota. The star's defensiveFP and offensiveFP are then rewritten for later passes.
		/// </summary>
		public void AssignDefensiveShips()
		{
			int index = this.civ.index;
			foreach (Fleet fleet in this.civ.fleets)
			{
				foreach (Ship ship in fleet.Ships)
				{
					ship.aiship.ClearState(AIShip.State.Defensive);
				}
			}
			foreach (Backend.Galaxy.Star star in this.aw.extendedEmpire)
			{
				float minColonyOrbitalDefenseInSystem = this.aw.GetMinColonyOrbitalDefenseInSystem(star);
				AIStarCivInfo aistarCivInfo = star.aiStar.ByCiv(index);
				float defenseQuota = aistarCivInfo.defenseQuota;
				Client.UCPDebugLog(aistarCivInfo.ToDebug(star, this.civ), "T_Defend");
				float defensiveFirepower = minColonyOrbitalDefenseInSystem;
				float offensiveFirepower = 0f;
				if (this.fm.shipsByStar.ContainsKey(star))
				{
					List<Ship> ships = this.fm.shipsByStar[star].ships;
					// Ships that cannot bombard come first (false sorts before true), then ships
					// sort by ID, so once the quota is met the ships left offensive are the later
					// ones in this order.
					IOrderedEnumerable<Ship> orderedEnumerable = ships.OrderBy((Ship m) => m.blueprint.CanBombard(ColonyAttackType.AnyBomb)).ThenBy((Ship m) => m.ID);
					foreach (Ship ship2 in orderedEnumerable.ToList<Ship>())
					{
						if (!ship2.IsValid())
						{
							continue;
						}
						float shipMilitaryFirepower = FleetCombatHelper.GetShipMilitaryFirepower(ship2, true);
						// The check uses the total before this ship is added, so the last defender
						// can overshoot. With orbital defence 30, quota 100 and ships of 40 each,
						// the total goes to 70, then 110, and the third ship stays offensive,
						// giving defensiveFP 110 and offensiveFP 40. Ships that cannot attack also
						// count as offensive.
						if (ship2.blueprint.CanAttack() && shipMilitaryFirepower > 0f && minColonyOrbitalDefenseInSystem < defenseQuota)
						{
							ship2.aiship.SetState(AIShip.State.Defensive);
							minColonyOrbitalDefenseInSystem += shipMilitaryFirepower;
							defensiveFirepower += shipMilitaryFirepower;
						}
						else
						{
							offensiveFirepower += shipMilitaryFirepower;
						}
					}
				}
				star.aiStar.ByCiv(index).defensiveFP = defensiveFirepower;
				star.aiStar.ByCiv(index).offensiveFP = offensiveFirepower;
			}
		}

		/// <summary>
		/// Defaults to Distributed. A threat at the primary defence point selects Single, and
		/// having target enemies selects Minimal only when there is no threat, so Single takes
		/// precedence. The chosen level is then applied to the quotas at once.
		/// </summary>
		private void UpdateDefenseLevel()
		{
			bool underThreat = EmpireUnderThreat();
			this.planner.player.blackboard.defenseLevel = DefenseLevel.Distributed;
			if (underThreat)
			{
				this.planner.player.blackboard.defenseLevel = DefenseLevel.Single;
			}
			if (this.planner.player.blackboard.TargetEnemies.Count<MajorCivilization>() > 0 && !underThreat)
			{
				this.planner.player.blackboard.defenseLevel = DefenseLevel.Minimal;
			}
			this.ApplyDefenseLevel();
		}

		/// <summary>
		/// Priority is High when at war, targeting enemies or facing threats, and Normal otherwise.
		/// Each colony past the early stage requests its available fleet-support structure with the
		/// smallest positive bonus, so bonuses of 2 and 5 request the 2; colonies with no such
		/// structure request nothing.
		/// </summary>
		private void RequestFleetSupport()
		{
			ProductionPriority productionPriority = ProductionPriority.Normal;
			if (this.planner.player.civilization.diplomacy.IsAtWar || this.planner.player.blackboard.TargetEnemies.Count<MajorCivilization>() > 0 || this.planner.player.blackboard.Threats.Count<MajorCivilization>() > 0)
			{
				productionPriority = ProductionPriority.High;
			}
			foreach (Colony colony in this.planner.player.civilization.Colonies)
			{
				if (Awareness.IsEarlyStage(colony))
				{
					continue;
				}
				Backend.Settlements.ColonyStructureType colonyStructureType = (from m in colony.GetAvailableStructures(false)
					where m.fleetSupportBonus > 0f
					orderby m.fleetSupportBonus
					select m).FirstOrDefault<Backend.Settlements.ColonyStructureType>();
				if (colonyStructureType != null)
				{
					if (this.planner.player.proMan.Request(colonyStructureType, ProductionTag.Structure, productionPriority, colony))
					{
						continue;
					}
				}
			}
		}

		/// <summary>
		/// Only non-deleted fleets that are currently orbiting are considered, and the biggest is
		/// chosen by military firepower. With no such fleet the answer is true, so Run does not
		/// retreat. Otherwise the answer is true only if that fleet can travel to some engage
		/// target of High priority or above, and false when there are no such targets.
		/// </summary>
		private bool CanBiggestFleetCanReachTargets()
		{
			float biggestFP = 0f;
			Fleet fleet = null;
			foreach (Fleet fleet2 in this.civ.fleets)
			{
				if (!fleet2.IsDeleted() && fleet2.orbiting != null)
				{
					float fleetMilitaryFirepower = FleetCombatHelper.GetFleetMilitaryFirepower(fleet2, false);
					if (fleetMilitaryFirepower > biggestFP)
					{
						biggestFP = fleetMilitaryFirepower;
						fleet = fleet2;
					}
				}
			}
			if (fleet == null)
			{
				return true;
			}
			foreach (EngageTarget engageTarget in this.planner.player.blackboard.engageTargets.Where((EngageTarget m) => m.priority >= EngagePriority.High))
			{
				if (fleet.AI_CanTravelTo(engageTarget.node))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Leaves every node except the blackboard's evacuate node unchanged. For that node it
		/// returns the first connection in the same star holding a colony of this civilization,
		/// else the first same-star connection, else the node itself.
		/// </summary>
		private NavigationNode DestinationFilter(NavigationNode node)
		{
			if (this.planner.player.blackboard.EvacuateNode == null || node != this.planner.player.blackboard.EvacuateNode)
			{
				return node;
			}
			foreach (NavigationNode navigationNode in node.connections)
			{
				if (!(navigationNode.GetStar() != node.GetStar()))
				{
					Settlement settlementFrom = navigationNode.GetSettlementFrom(this.civ);
					if (settlementFrom != null && settlementFrom is Colony)
					{
						return navigationNode;
					}
				}
			}
			using (List<NavigationNode>.Enumerator connectionEnumerator = node.connections.GetEnumerator())
			{
				while (connectionEnumerator.MoveNext())
				{
					NavigationNode navigationNode2 = connectionEnumerator.Current;
					if (!(navigationNode2.GetStar() != node.GetStar()))
					{
						return navigationNode2;
					}
				}
			}
			return node;
		}

		/// <summary>
		/// Does nothing unless the player is in the Start state. The fleet manager is reset before
		/// any step, and the order matters: quotas must be set before AssignDefensiveShips reads
		/// them, and ships must be marked before the movement steps. Under Minimal, the
		/// civilization retreats only when its biggest orbiting fleet cannot reach a high-priority
		/// engage target; the final branch always ends with Retreat.
		/// </summary>
		public override void Run()
		{
			if (this.planner.player.state != AIState.Start)
			{
				return;
			}
			this.fm = this.planner.player.fleetMan;
			this.fm.Reset();
			this.aw = this.planner.player.awareness;
			this.civ = this.planner.player.civilization;
			Client.UCPDebugLog("T_Defend::Run:: " + this.civ.Name, "T_Defend");
			this.RequestFleetSupport();
			this.UpdateDefenseLevel();
			this.AssignDefensiveShips();
			if (this.planner.player.blackboard.defenseLevel == DefenseLevel.Full)
			{
				this.JoinBiggestFleet();
				this.Cover();
			}
			else if (this.planner.player.blackboard.defenseLevel == DefenseLevel.Minimal)
			{
				this.MoveToProtect();
				this.JoinBiggestFleet();
				this.Cover();
				if (!this.CanBiggestFleetCanReachTargets())
				{
					this.Retreat();
				}
			}
			else
			{
				this.MoveToProtect();
				this.Cover();
				this.Retreat();
			}
		}
	}
}
