/*
 * Plans and carries out one AI civilization's fighting each turn. RefreshEngagePositions collects
 * nodes where engageable civilizations have known settlements or visible fleets.
 * BuildEngageTargets turns each node and civilization into an EngageTarget from the player's
 * engage profile. ProcessEngageTargets may add blockade, blocking-fleet and Antaran portal
 * targets, adjusts priorities and keeps the sorted list in the blackboard. In the Start state
 * fleets are then sent to defend and assigned to targets through the FleetManager, and in both
 * states ExecuteEngageTargets ends by attacking, bombarding or invading where ships already are,
 * using references Run caches first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using System.Linq;
using Backend;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Diplomacy;
using Backend.AI;

namespace AI
{
	/// <summary>
	/// Every instance field below is NonSerialized and is reassigned or cleared and refilled during
	/// Run, so the engage state is rebuilt from the live game each turn rather than carried in the
	/// saved object.
	/// </summary>
	[GameData]
	public class T_Engage : Task
	{
		/// <summary>
		/// These five references are assigned at the top of Run from planner.player (fleetMan,
		/// civilization, civilization.universe, awareness, blackboard); the helpers below
		/// dereference them directly, so they must only run after Run has set them.
		/// </summary>
		[NonSerialized] FleetManager fm;
		[NonSerialized] Civilization myCiv;
		[NonSerialized] Universe u;
		[NonSerialized] Awareness aw;
		[NonSerialized] Blackboard bb;
		/// <summary>
		/// Visible engageable fleets grouped by the node they are predicted to reach, rebuilt by
		/// RefreshEngagePositions. A list may hold fleets of several civilizations, so readers such
		/// as CreateEngageTargetFromNode filter by owner; ProcessEngageTargets also uses the keys
		/// to find siege positions.
		/// </summary>
		[NonSerialized] private Dictionary<NavigationNode, List<Fleet>> engageFleets = new Dictionary<NavigationNode, List<Fleet>>();
		/// <summary>
		/// Every key of engageFleets is also added here, but settlement nodes are added without a
		/// fleet list, so this set can be larger than engageFleets' keys.
		/// </summary>
		[NonSerialized] private HashSet<NavigationNode> engagePositions = new HashSet<NavigationNode>();

		public T_Engage()
		{
		}


		public override string ToString()
		{
			return "Engage";
		}

		private const int ENGAGE_FLEET_MAX_TRAVEL = 8;
		/// <summary>
		/// Used in CanFleetAcceptTarget: when the selected ships outgun the target's estimate they
		/// are trimmed to this multiple of it, e.g. an estimate of 20 trims toward 60 FP.
		/// </summary>
		private const float TRIM_FACTOR = 3f; // 300% of engage fleet to enemy
		/// <summary>
		/// Multiplied by the personality's retreatInclination in GetTacticalProfile to get the hull
		/// fraction at which ships may retreat.
		/// </summary>
		private const float RETREAT_MAX_THRESHOLD = 0.5f;

		/// <summary>
		/// IdentifyBlockedNodes takes at most this many entries from each of exploreTargets,
		/// PlanetsToColonize and engageTargets, so at most 12 distinct nodes are path-checked.
		/// </summary>
		private const int MAX_POINTS_OF_INTEREST_PER_TYPE = 4;

		private float GetOwnOrbitalDefenseRating(NavigationNode node)
		{
			float penaltyFactor = 0.75f; // discount FP

			return planner.player.awareness.GetOrbitalDefenseRatingFromCiv(node, myCiv) * penaltyFactor;
		}

		/// <summary>
		/// Returns a new empty list when the civ has no settlement at the node, so callers can
		/// AddRange it or measure its firepower without a null check.
		/// </summary>
		private List<Ship> GetOrbitalDefenseShipsFromCiv(NavigationNode node, Civilization civ)
		{
			Settlement s = node.GetSettlementFrom(civ);
			if (s != null) {
				return s.GetOrbitalDefenses();
			}

			return new List<Ship>();
		}

		/// <summary>
		/// Before ordering the attack, every fleet of my civ orbiting the source's node is marked
		/// RequestSent, which is what the CheckStatusAll guard tests to stop a repeated request
		/// from that group. When the server reports that combat with the target's player needs a
		/// lock, an AI lock is pushed for the target owner and the attack is queued as a request
		/// carrying the lock ID; otherwise the attack action is sent immediately.
		/// </summary>
		private void AttackFleet(Fleet source, Fleet target, TacticalProfile tp)
		{
			if (source.CheckStatusAll(FleetStatus.RequestSent)) { // source is not ready
				return;
			}

			foreach (Fleet f in source.orbiting.GetOrbitingFleets(planner.player.civilization, false, null)) {
				f.AssignStatus(FleetStatus.RequestSent);
			}

			if (Server.Get().ShouldLockForCombat(target.owner.player)) {
				int lockID = planner.player.civilization.universe.PushAILock(target.owner.ID);
				planner.player.EnqueueAction(new ActionFleetAttackRequest(source, target, lockID, tp));
			} else {
				planner.player.Send(new ActionFleetAttack(source, target, tp));
			}
		}

		/// <summary>
		/// Same flow as AttackFleet, but the lock decision uses the settlement's Owner and both
		/// action forms carry a null target fleet; the settlement object itself is not placed in
		/// the action.
		/// </summary>
		private void AttackSettlement(Fleet source, Settlement target, TacticalProfile tp)
		{
			if (source.CheckStatusAll(FleetStatus.RequestSent)) { // source is not ready
				return;
			}

			foreach (Fleet f in source.orbiting.GetOrbitingFleets(planner.player.civilization, false, null)) {
				f.AssignStatus(FleetStatus.RequestSent);
			}

			if (Server.Get().ShouldLockForCombat(target.Owner.player)) {
				int lockID = planner.player.civilization.universe.PushAILock(target.Owner.ID);
				planner.player.EnqueueAction(new ActionFleetAttackRequest(source, null, lockID, tp));
			} else {
				planner.player.Send(new ActionFleetAttack(source, null, tp));
			}
		}
		
		/// <summary>
		/// Membership in Awareness.engageableCivs is the test RefreshEngagePositions applies to
		/// both settlement owners and fleet owners.
		/// </summary>
		private bool CanEngage(Civilization c)
		{
			return aw.engageableCivs.Contains(c);
		}

		// Get all positions where my civ can engage
		private void RefreshEngagePositions()
		{
			Client.UCPDebugLog("T_Engage :: RefreshEngagePositions(" + planner.player.state.ToString() + ") :: " + myCiv.Name, "T_Engage");
			// Both collections are cleared together because they describe only this turn's
			// snapshot and engageFleets is read later under the assumption that its nodes are also
			// engage positions.
			engagePositions.Clear();
			engageFleets.Clear();

			// Settlements come from my civ's known node data, so a remembered engageable
			// settlement becomes a position even while it is not currently observed.
			foreach (KnownNodeData nd in myCiv.KnownNodes) {			
				NavigationNode node = nd.NodeBase;
				KnownSettlementData ksd = nd.KnownSettlement;

				if ((ksd != null) && CanEngage(ksd.Owner)) {
					engagePositions.Add(node);
				}
			}



			// Fleets are placed at PredictedPosition rather than where they are now, so a moving
			// fleet is targeted where it is expected to be; a null prediction skips the fleet.
			foreach (Fleet f in myCiv.GetFleetsInVisibilityRange()) {

				if (f.IsDeleted()) {
					continue;
				}

				if (!f.IsVisibleTo(myCiv)) {
					Client.LogError("Fleet " + f + " appears in the visibility range, but is not visible.");
					continue;
				}

				NavigationNode node = f.PredictedPosition;

				if (CanEngage(f.owner) && node != null) {
					// Unknown nodes are skipped because CreateEngageTargetFromNode can only
					// classify nodes my civ has known data for.
					if (myCiv.GetKnownNode(node.ID) == null) {
						continue;
					}

					engagePositions.Add(node);

					List<Fleet> fleets = null;
					// Appends to the node's list, creating it on first use, so several fleets
					// predicted at one node share one entry.
					if (engageFleets.TryGetValue(node, out fleets)) {
						fleets.Add(f);
					} else {
						fleets = new List<Fleet>();
						fleets.Add(f);
						engageFleets[node] = fleets;
					}
				}
			}
		}
		
		/// <summary>
		/// Returns true only when both civs are major with a relationship, the current disposition
		/// is at or above a threshold that grows with territoriality and shrinks with pacifism, and
		/// no visible fleet in the list carries anything besides scouts. Fleets not visible to my
		/// civ are ignored, so an empty list or one with only unseen fleets also returns true once
		/// the disposition test passes. Any other civilization pairing returns false, so its scouts
		/// are targeted.
		/// </summary>
		private bool IgnoreScouts(List<Fleet> fleets, Civilization engageableCiv)
		{
			if ((myCiv is MajorCivilization) && (engageableCiv is MajorCivilization) && ((MajorCivilization) myCiv).HasRelationshipWith(engageableCiv)) {
				MajorCivilization myMaj = (MajorCivilization) myCiv;
				float dispositionFactor = myMaj.GetRelationshipWith(engageableCiv).GetCurrentDisposition();
				float pacifistFactor = (myMaj.personality.territoriality - myMaj.personality.pacifist) / 10; // larger when territorial
				float thresholdFactor = T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_KILL_SCOUTS; // peacefulness threshold
				
				// A disposition below the personality-adjusted threshold means scouts are not
				// spared.
				if (dispositionFactor < (pacifistFactor + thresholdFactor)) {
					return false;
				}

				// check the presence of scouts
				
				foreach (Fleet fleet in fleets) {
					if (fleet.IsVisibleTo(myCiv) && !fleet.OnlyScoutShips()) {
						return false;
					}
				}
				
				return true;
			}

			return false;
		}
		
		// Create an EngageTarget based on the properties of the target node
		private EngageTarget CreateEngageTargetFromNode(NavigationNode node, Civilization engageableCiv)
		{
			// The target starts as type None and is returned that way when the node is unknown;
			// AcquireEngageTarget then drops it unless the engage rules define a None action.
			EngageTarget et = new EngageTarget(node);
			et.type = EngageType.None;

			KnownNodeData nodeData = myCiv.GetKnownNode(node.ID);
			if (nodeData == null) {
				return et;
			}

			KnownSettlementData setData = nodeData.KnownSettlement;

			float orbitalDefenseFP = 0f;
			// Inside scanner range, or when omniscient, the live settlement's defense rating is
			// read; otherwise the last remembered rating is used.
			bool scanRed = (myCiv.IsOmniscient() || node.IsInScannerRange(myCiv));

			if (setData != null) {
				if (scanRed) {
					orbitalDefenseFP = setData.SettlementBase.GetOrbitalDefenseRating(); // current defenses
				} else {
					orbitalDefenseFP = setData.GetOrbitalDefenseRating(); // last known defenses
				}
			}

			List<Fleet> enemyFleets;

			if (engageFleets.ContainsKey(node)) {
				// engageFleets mixes owners, so only the fleets of the civilization being
				// classified are kept.
				enemyFleets = engageFleets[node].Where(f => f.owner == engageableCiv).ToList(); // only fleets of this civ
			} else {
				enemyFleets = new List<Fleet>();
			}

			bool hasMilitaryShips = false;
			bool hasVisibleFleet = false;
			// The loop breaks at the first visible fleet with military ships, so hasVisibleFleet
			// is always true whenever hasMilitaryShips is.
			foreach (Fleet f in enemyFleets) {
				if (f.IsVisibleTo(myCiv)) {
					hasVisibleFleet = true;
					if (f.HasMilitaryShips()) {
						hasMilitaryShips = true;
						break;
					}
				}
			}

			// Visible enemy warships inside my empire take precedence over every other
			// classification, including local war and colony rules below.
			if (hasMilitaryShips && aw.empire.Contains(node.GetStar())) {
				et.type = EngageType.DefensiveToFleet;
				et.requirements = EngageRequirements.EngageShips;
				return et;
			}

			// Local war rules apply only to planets holding a settlement of this civ.
			// Bombard-listed stars are tested before invade-listed ones, so a star in both lists
			// is handled as bombard, and any defenses or visible fleet turn either case into
			// LocalWarEngage first.
			if ((node is Planet) && (setData != null) && engageableCiv.IsSettlementOwner(setData.SettlementBase)) {
				if (planner.player.blackboard.TargetLocalWarBombard.Contains(node.GetStar())) {
					if (orbitalDefenseFP > 0f || hasVisibleFleet) {
						et.type = EngageType.LocalWarEngage;
						et.requirements = EngageRequirements.EngageShips;
						return et;
					}

					et.type = EngageType.LocalWarBombard;
					et.requirements = EngageRequirements.EngageShips | EngageRequirements.BombardShips;
					return et;
				} else if (planner.player.blackboard.TargetLocalWarInvade.Contains(node.GetStar())) {
					if (orbitalDefenseFP > 0f || hasVisibleFleet) {
						et.type = EngageType.LocalWarEngage;
						et.requirements = EngageRequirements.EngageShips | EngageRequirements.InvadeShips;
						return et;
					}

					et.type = EngageType.LocalWarInvade;
					et.requirements = EngageRequirements.EngageShips | EngageRequirements.InvadeShips;
					return et;
				}
			}
			
			// WARPGATES

			if ((node is Warpgate) && planner.player.blackboard.TargetLocalWarBombard.Contains(node.GetStar())) {
				if (setData != null && engageableCiv.IsSettlementOwner(setData.SettlementBase)) {
					if (orbitalDefenseFP > 0f || hasVisibleFleet) {
						et.type = EngageType.LocalWarEngage;
						et.requirements = EngageRequirements.EngageShips | EngageRequirements.BombardShips;
						return et;
					}

					et.type = EngageType.LocalWarBombard;
					et.requirements = EngageRequirements.BombardShips;
					return et;
				}

				et.type = EngageType.LocalWarEngage;
				et.requirements = EngageRequirements.EngageShips;
				return et;
			}

			// In an engage-listed system, a node without this civ's settlement becomes
			// LocalWarEngage, while an undefended settlement of this civ with no visible fleet
			// falls through to the colony rules below.
			if (planner.player.blackboard.TargetLocalWarEngage.Contains(node.GetStar())) {
				if ((setData != null) && engageableCiv.IsSettlementOwner(setData.SettlementBase)) {
					if (orbitalDefenseFP > 0f || hasVisibleFleet) {
						et.type = EngageType.LocalWarEngage;
						et.requirements = EngageRequirements.EngageShips;
						return et;
					}
				} else {
					et.type = EngageType.LocalWarEngage;
					et.requirements = EngageRequirements.EngageShips;
					return et;
				}
			}

			// COLONIES

			if ((setData != null) && (setData.Owner == engageableCiv)) {
				// With defenses or a visible fleet every colony type demands EngageShips; in the
				// undefended branch only ColonyDestroy and SettlementBombard drop that
				// requirement, while invade types keep the full set.
				if ((orbitalDefenseFP > 0f) || hasVisibleFleet) {
					Colony col;

					col = setData.SettlementBase as Colony;
					if (col != null) {
						if (setData.Owner.CanBeInvaded()) {
							if (aw.IsInvadeTarget(col)) {
								et.type = EngageType.ColonyInvadeOnly;
								et.requirements = EngageRequirements.EngageShips | EngageRequirements.BombardShips | EngageRequirements.InvadeShips; 
								return et;
							} else {
								et.type = EngageType.ColonyInvadeOrDestroy;
								et.requirements = EngageRequirements.EngageShips | EngageRequirements.BombardShips | EngageRequirements.InvadeShips; 
								return et;
							}
						} else {
							et.type = EngageType.ColonyDestroy;
							et.requirements = EngageRequirements.EngageShips | EngageRequirements.BombardShips; 
							return et;
						}
					} else {
						et.type = EngageType.SettlementDefenses;
						et.requirements = EngageRequirements.EngageShips;
						return et;
					}
				} else {
					Colony col;

					col = setData.SettlementBase as Colony;
					if (col != null) {
						if (col.Owner.CanBeInvaded()) {
							if (aw.IsInvadeTarget(col)) {
								et.type = EngageType.ColonyInvadeOnly;
								et.requirements = EngageRequirements.EngageShips | EngageRequirements.BombardShips | EngageRequirements.InvadeShips;
								return et;
							} else {
								et.type = EngageType.ColonyInvadeOrDestroy;
								et.requirements = EngageRequirements.EngageShips | EngageRequirements.BombardShips | EngageRequirements.InvadeShips;
								return et;
							}
						} else {
							et.type = EngageType.ColonyDestroy;
							et.requirements = EngageRequirements.BombardShips; // no need to engage, colony has no defenses
							return et;
						}
					} else {
						et.type = EngageType.SettlementBombard;
						et.requirements = EngageRequirements.BombardShips; // no need to engage, settlement has no defenses
						return et;
					}
				}
			}

			// Remaining warships are classified by where they sit: my empire gives
			// DefensiveToFleet, a system where this civ has colonies gives OffensiveToFleet,
			// anywhere else gives RogueFleet.
			if (hasMilitaryShips) {
				if (aw.empire.Contains(node.GetStar())) {
					et.type = EngageType.DefensiveToFleet;
					et.requirements = EngageRequirements.EngageShips;
					return et;
				} else if (node.GetStar().GetColonies(engageableCiv).Count() > 0) {
					et.type = EngageType.OffensiveToFleet;
					et.requirements = EngageRequirements.EngageShips;
					return et;
				} else {
					et.type = EngageType.RogueFleet;
					et.requirements = EngageRequirements.EngageShips;
					return et;
				}
			}

			// Non-military presence that IgnoreScouts spares yields None with no requirements;
			// otherwise, including when this civ has no fleets at the node, the target becomes a
			// CivilianFleet.
			if (IgnoreScouts(enemyFleets, engageableCiv)) {
				et.type = EngageType.None;
				et.requirements = EngageRequirements.None;
				return et;
			}

			et.type = EngageType.CivilianFleet;
			et.requirements = EngageRequirements.EngageShips;

			return et;
		}

		// Get the engage position based on the ownership
		private EngagePosition GetEngagePosition(NavigationNode target, Civilization civ)
		{
			// Awareness' SystemDistance of the target's star is mapped onto EngagePosition, with
			// any unlisted value treated as Distant; BuildEngageTargets and IdentifyBlockedNodes
			// drop candidates whose position compares greater than the action's allowed position.
			SystemDistance systemDist = aw.GetSystemDistance(target.GetStar());

			switch (systemDist) {
				case SystemDistance.InsideEmpire:
					return EngagePosition.Empire;
				case SystemDistance.Neighbour:
					return EngagePosition.Neighbors;
				case SystemDistance.Distant:
					return EngagePosition.Distant;
				default:
					return EngagePosition.Distant;
			}
		}

		// Get the distance concept used by the engage profile based on the target/source node data
		private EngageDistance GetEngageDistance(NavigationNode source, NavigationNode target)
		{
			if (source == target) {
				return EngageDistance.Inplace;
			}

			int starSeparation = planner.player.GetStarSeparationFromNodes(source, target, myCiv, true);

			if (starSeparation < 0) {
				return EngageDistance.Unreachable;
			}

			if (starSeparation == 0) {
				return EngageDistance.LocalSystem;
			}

			if (starSeparation == 1) {
				return EngageDistance.Neighbor;
			}

			int maxSystemSeparationThreshold = u.spatialData.maxSystemSeparation / 2;
			if (starSeparation < maxSystemSeparationThreshold) {
				return EngageDistance.Close;
			}

			return EngageDistance.Any;
		}

		// given the position, civ and target node create an engage target and assign the highest priority if the target is in empire
		private EngageTarget AcquireEngageTarget(Civilization c, NavigationNode node)
		{
			EngageTarget et = CreateEngageTargetFromNode(node, c);

			// Rules are looked up by the blackboard's engageStatus for this civ; a target type
			// without an action in those rules yields null, which BuildEngageTargets skips.
			EngageRules er = planner.player.engageProfile[bb.engageStatus[c]];
			if (!er.actions.ContainsKey(et.type)) {
				return null;
			}

			EngageAction act = er.actions[et.type];

			if (act.IsWarDeclarationForbidden() && (c is MajorCivilization) && myCiv.HasRelationshipWith(c)) { // prevents AI from attacking a Major Civilization without a prior war declaration
				Relationship rel = myCiv.GetRelationshipWith(c);
				if (!rel.isAtWar && rel.AttackImpliesWarDeclaration(node.GetSettlement())) {
					return null;
				}
			}

			// Unlike the other candidate builders, this path does not compare the position with
			// the action's allowed position.
			et.position = GetEngagePosition(node, c);
			et.civ = c;
			et.priority = act.priority;
			et.distanceThreshold = act.distance;
			et.engageFlags = act.flags;
			// The estimate comes from Awareness' memory for the node and civ; for the Antaran civ
			// it is replaced by the total military firepower of all its attack fleets.
			et.estimatedFP = aw.GetMemoryFP(node, c);

			if (c is AntaranCivilization) {
				et.estimatedFP = FleetCombatHelper.GetFleetsMilitaryFirepower(u.GetAntaranCivilization().GetAttackFleets(), false);
			}

			// The override is unconditional and runs last, so any target inside my empire ends at
			// High whatever the action assigned.
			if (aw.empire.Contains(node.GetStar())) { // bc need for retaliation if attacked
				et.priority = EngagePriority.High;
			}

			return et;
		}

		// Determines what nodes should my civ engage in the current turn
		private void BuildEngageTargets()
		{

			Client.UCPDebugLog("T_Engage :: BuildEngageTargets(" + planner.player.state.ToString() + ") :: " + myCiv.Name, "T_Engage");
			List<EngageTarget> et = new List<EngageTarget>();

			foreach (NavigationNode engagePosition in engagePositions) {
				// Candidate civs are those Awareness reports present at the node plus the owners
				// of fleets predicted there, so each node can produce one target per civ.
				HashSet<Civilization> candidateCivs = aw.GetEngageablePresence(engagePosition);
				
				if (engageFleets.ContainsKey(engagePosition)) {
					foreach (Fleet f in engageFleets[engagePosition]) {
						candidateCivs.Add(f.owner);
					}
				}

				foreach (Civilization engageable in candidateCivs) {
					EngageTarget etCandidate = AcquireEngageTarget(engageable, engagePosition);

					if (etCandidate == null) {
						continue;
					}

					et.Add(etCandidate);
				}
			}

			// Engage pirates in nearby systems
			foreach (Star neighbour in aw.empireNeighbours) {
				foreach (Planet targetPlanet in neighbour.GetPlanetsWithPirateColonies()) {
					Civilization targetCiv = targetPlanet.Colony.Owner;

					// Any existing target on the node, whatever its civ, blocks this pass, so a
					// node classified from its own data keeps that classification.
					if (et.Where(m => m.node == targetPlanet).Any()) {
						continue;
					}

					// These pirate candidates are forced to ColonyDestroy needing only bombers,
					// and estimatedFP is left unset; ProcessEngageTargets fills it for every
					// target later.
					EngageTarget etCandidate = new EngageTarget(targetPlanet);
					etCandidate.type = EngageType.ColonyDestroy;
					etCandidate.requirements = EngageRequirements.BombardShips;

					EngageRules er = planner.player.engageProfile[bb.engageStatus[targetCiv]];
					if (!er.actions.ContainsKey(etCandidate.type)) {
						continue;
					}

					EngageAction act = er.actions[etCandidate.type];

					if (act.IsWarDeclarationForbidden() && (targetCiv is MajorCivilization) && myCiv.HasRelationshipWith(targetCiv)) { 
						Relationship rel = myCiv.GetRelationshipWith(targetCiv);
						if (!rel.isAtWar && rel.AttackImpliesWarDeclaration(targetPlanet.GetSettlement())) {
							continue;
						}
					}

					etCandidate.position = GetEngagePosition(targetPlanet, targetCiv);

					// Dropped when the colony lies farther out than the action permits.
					if (etCandidate.position > act.position) {
						continue;
					}

					etCandidate.civ = targetCiv;
					etCandidate.priority = act.priority;
					etCandidate.distanceThreshold = act.distance;
					etCandidate.engageFlags = act.flags;

					et.Add(etCandidate);
				}
			}
			
			// Engage colonies and blocking warpgates of engageable major civilizations not yet targeted
			foreach (MajorCivilization engageableMajorCiv in aw.engageableCivs.Where(m => m is MajorCivilization)) {
				foreach (Colony colony in engageableMajorCiv.Colonies) {
					NavigationNode target = colony.Placement;

					if (et.Where(m => m.node == target).Any()) {
						continue;
					}

					EngageTarget etCandidate = new EngageTarget(target);

					// Awareness' invade-target flag picks ColonyInvadeOnly over
					// ColonyInvadeOrDestroy; both demand engage, bombard and invade ships.
					if (aw.IsInvadeTarget(colony)) {
						etCandidate.type = EngageType.ColonyInvadeOnly;
					} else {
						etCandidate.type = EngageType.ColonyInvadeOrDestroy;
					}
					
					etCandidate.requirements = EngageRequirements.EngageShips | EngageRequirements.BombardShips | EngageRequirements.InvadeShips; 

					EngageRules er = planner.player.engageProfile[bb.engageStatus[engageableMajorCiv]];
					if (!er.actions.ContainsKey(etCandidate.type)) {
						continue;
					}

					EngageAction act = er.actions[etCandidate.type];

					if (act.IsWarDeclarationForbidden() && (engageableMajorCiv is MajorCivilization) && myCiv.HasRelationshipWith(engageableMajorCiv)) { 
						Relationship rel = myCiv.GetRelationshipWith(engageableMajorCiv);
						if (!rel.isAtWar && rel.AttackImpliesWarDeclaration(target.GetSettlement())) {
							continue;
						}
					}

					etCandidate.position = GetEngagePosition(target, engageableMajorCiv);

					if (etCandidate.position > act.position) {
						continue;
					}

					etCandidate.civ = engageableMajorCiv;
					etCandidate.priority = act.priority;
					etCandidate.distanceThreshold = act.distance;
					etCandidate.engageFlags = act.flags;

					et.Add(etCandidate);
				}

				foreach (Settlement settlement in engageableMajorCiv.developments) { // scanning for warpgates, as they won't be covered by predecessor loop
					// Only settlements with a blocking structure placed on a warpgate become
					// SettlementDefenses targets here.
					if (!settlement.HaveBlockingStructure()) {
						continue;
					}
					
					NavigationNode target = settlement.Placement;

					if (!(target is Warpgate)) {
						continue;
					}

					// The node check also sees targets added earlier in this loop and the colony
					// loop, so one node never gets a second target from these passes.
					if (et.Where(m => m.node == target).Any()) {
						continue;
					}

					EngageTarget etCandidate = new EngageTarget(target);
					etCandidate.type = EngageType.SettlementDefenses;
					etCandidate.requirements = EngageRequirements.EngageShips;

					EngageRules er = planner.player.engageProfile[bb.engageStatus[engageableMajorCiv]];
					if (!er.actions.ContainsKey(etCandidate.type)) {
						continue;
					}

					EngageAction act = er.actions[etCandidate.type];

					if (act.IsWarDeclarationForbidden() && (engageableMajorCiv is MajorCivilization) && myCiv.HasRelationshipWith(engageableMajorCiv)) { 
						Relationship rel = myCiv.GetRelationshipWith(engageableMajorCiv);
						if (!rel.isAtWar && rel.AttackImpliesWarDeclaration(target.GetSettlement())) {
							continue;
						}
					}

					etCandidate.position = GetEngagePosition(target, engageableMajorCiv);

					if (etCandidate.position > act.position) {
						continue;
					}

					etCandidate.civ = engageableMajorCiv;
					etCandidate.priority = act.priority;
					etCandidate.distanceThreshold = act.distance;
					etCandidate.engageFlags = act.flags;

					et.Add(etCandidate);
				}
			}

			// Sorting before storing lets the later passes walk targets in priority order.
			bb.engageTargets = GetSortedEngageTargets(et);
		}
		
		/// <summary>
		/// Orders by priority, then priorityBias, then targets owned by a current war enemy ahead
		/// of others, and finally by ascending node ID so ties resolve the same way every turn.
		/// LINQ ordering returns a new list and leaves the input untouched.
		/// </summary>
		private List<EngageTarget> GetSortedEngageTargets(List<EngageTarget> targets)
		{
			return targets.OrderByDescending(m => m.priority).ThenByDescending(m => m.priorityBias).ThenByDescending(m => 
																																										 (m.civ is MajorCivilization) && 
																																											bb.TargetEnemies.Contains((m.civ as MajorCivilization))
																																						 ).ThenBy(m => m.node.ID).ToList(); // fixed order by node ID
		}
		
		private void ucpEngageTargetsDebug(IEnumerable<EngageTarget> A_0, string header)
		{
			// Output is built only when UCP logging is on and the showDebugLogs setting contains
			// the text T_Engage.
			if ((UserSettings.GetSettings(UserSettings.Type.UCP).GetBool("logOn", false)) && (UserSettings.GetSettings(UserSettings.Type.UCP).GetString("showDebugLogs", "").IndexOf("T_Engage") != -1)) {	
				string s = "T_Engage::" + header + myCiv.Name + "\n";
				
				foreach (EngageTarget et in A_0) {
					s += et.ToString() + "\n";
				}
				
				Client.UCPLog(s);
			} 
		}

		
		// Boost medium priority for planets with colonies
		private void ucpBoostPriorityOfSettlementsTargets()
		{
			bool changed = false;
			// Every target on a planet with a colony is checked against the colony owner's
			// ColonyInvadeOrDestroy action, even when the target's own civ is someone else, such
			// as a fleet orbiting there.
			foreach (EngageTarget et in bb.engageTargets) {
				if (et.node is Planet) {
					Colony col = (et.node as Planet).Colony;

					if (col != null) {
						Civilization owner = col.Owner;
						EngageRules er = planner.player.engageProfile[bb.engageStatus[owner]];
						if (!er.actions.ContainsKey(EngageType.ColonyInvadeOrDestroy)) {
							continue;
						}

						EngageAction act = er.actions[EngageType.ColonyInvadeOrDestroy];

						if (act.IsWarDeclarationForbidden() && (owner is MajorCivilization) && myCiv.HasRelationshipWith(owner)) { 
							Relationship rel = myCiv.GetRelationshipWith(owner);
							if (!rel.isAtWar && rel.AttackImpliesWarDeclaration((et.node as Planet).GetSettlement())) {
								continue;
							}
						}
						
						// Each qualifying target gains 2 bias; if the action's priority is higher,
						// the target is also handed to the colony owner with that priority and
						// distance, while its type stays as it was.
						et.priorityBias += 2;
						changed = true;
						if (et.priority < act.priority) {
							et.civ = owner;
							et.priority = act.priority;
							et.distanceThreshold = act.distance;
						}
					}
				}
			}

			// Re-sorting only when a bias changed avoids reordering an already sorted list.
			if (changed) {
				bb.engageTargets = GetSortedEngageTargets(bb.engageTargets);
			}
		}

		private EngageTarget GetHighestPriorityEngageTargetInSystem(Star star)
		{
			IEnumerable<EngageTarget> engageTargetsInSystem = bb.engageTargets.Where(m => m.node.GetStar() == star);

			if (engageTargetsInSystem.Count() == 0) {
				return null;
			}

			// Among targets tied at the system's top priority, the first in bb.engageTargets is
			// returned; a system with no targets gives null.
			return engageTargetsInSystem.Where(m => m.priority == engageTargetsInSystem.Max(n => n.priority)).First();
		}

		/// <summary>
		/// Retreat is allowed at a hull threshold of retreatInclination times 0.5, e.g. 0.4 gives
		/// 0.2, and ships target by attack rating. Defending against a fleet switches targeting to
		/// bombers, and when my own settlement at the node is a colony retreat is disabled so the
		/// ships hold.
		/// </summary>
		private TacticalProfile GetTacticalProfile(EngageTarget target)
		{
			float retreatInc = (myCiv as MajorCivilization).personality.retreatInclination;
			
			float retreatHPThreshold = retreatInc * RETREAT_MAX_THRESHOLD;
			
			TacticalProfile tp = new TacticalProfile(true, retreatHPThreshold, TacticalProfile.Priority.AttackRating);

			Settlement s = target.node.GetSettlementFrom(planner.player.civilization);
			if (target.type == EngageType.DefensiveToFleet) {
				if (s != null && s is Colony) {
					tp.canRetreat = false;
				}
				tp.priority = TacticalProfile.Priority.Bombers; // prioritize bombers when defending
			}

			return tp;
		}

		// RunActionsOnEngageTarget checks and process the information stored in the ShipList and EngageTarget
		private bool RunActionsOnEngageTarget(ShipList sl, EngageTarget et)
		{
			// The portal attack branch is taken only in the Start state, when Awareness is ready
			// to engage Antarans and the target node is their portal.
			if (planner.player.state == AIState.Start && aw.ReadyToEngageAntarans() && (et.civ.race.key == AntaranCivilization.RACE_KEY) && (et.node == aw.GetAntaransPortal())) {
				return AttackAntaransPortal(et);
			}

			// if AI has a truce OR ceasefire agreement with the attacker, skip it
			if (myCiv.HasRelationshipWith(et.civ) && myCiv.GetRelationshipWith(et.civ).HasTruce()) {
				return false;
			}

			// Engagement runs first; a target that is also bombard or invade then tries that step
			// with the same ship list in the same call. The return is true whenever the truce
			// check passes, even if neither step acted.
			if (et.IsEngage() && sl.GetFP() > 0f) {
				RunEngage(sl, et);
			}

			if (et.IsBombard() || et.IsInvade()) {
				RunBombardInvade(sl, et);
			}
			 
			return true;
		}
		
		// Orders an attack to Antaran's portal. Only called during the START state
		private bool AttackAntaransPortal(EngageTarget et)
		{
			// The attacker list includes my orbital defenses at the portal node as well as my
			// fleets' ships.
			List<Ship> attacker = GrabShipsAtNode(et.node, myCiv);
			List<Ship> hostilesWithDefenses = new List<Ship>();

			AntaranCivilization antaranCiv = u.GetAntaranCivilization();

			List<ShipBlueprint> defensiveBlueprints = antaranCiv.GetDefensiveBlueprints();

			// The portal's defenders are modelled from the Antaran defensive blueprints as
			// full-hull Ship objects so combat odds can be estimated with ShouldEngage.
			foreach (ShipBlueprint sb in defensiveBlueprints) {
				Ship s = new Ship();
				s.blueprint = sb;
				s.hullIntegrity = 1f;
				hostilesWithDefenses.Add(s);
			}

			if (attacker.Count == 0 || hostilesWithDefenses.Count == 0) {
				return false;
			}

			if (!ShouldEngage(null, attacker, hostilesWithDefenses)) {
				return false;
			}
			
			Client.Log("AI " + planner.player.civilization.Name + " attacking antaran portal ***");
			// The attack is sent with the fleet of the first ship in the attacker list.
			planner.player.Send(new ActionAttackAntares(antaranCiv, attacker[0].GetFleet()));
			return true;
		}
		
		// Based on ShouldEngage checks and calls AttackFleet or AttackSettlement
		private bool RunEngage(ShipList sl, EngageTarget et)
		{
			// Both sides include orbiting fleet ships and that civ's orbital defenses at the node,
			// matching what a fight there would involve.
			List<Ship> attacker = GrabShipsAtNode(et.node, myCiv);
			List<Ship> hostiles = GrabShipsAtNode(et.node, et.civ);
			
			if (attacker.Count == 0 || hostiles.Count == 0) {
				return false;
			}

			// Outside my empire the offensive odds bound applies; inside it the lower defensive
			// bound lets defenders fight at worse odds.
			if (!aw.empire.Contains(et.node.GetStar())) { // offensive actions, use lower bound
				if (!ShouldEngage(null, attacker, hostiles)) {
					return false;
				}

			} else if (!ShouldEngageDefendingEmpire(null, attacker, hostiles)) { // defensive actions
				return false;
			}

			Settlement targetSettlement = et.node.GetSettlementFrom(et.civ);

			// A defended settlement of the target civ is attacked as a settlement; otherwise the
			// first of my fleets attacks the first of theirs.
			if (targetSettlement != null && targetSettlement.GetOrbitalDefenseRating() > 0f) {
				// When the attack would declare war on a major civ whose declaration is on hold,
				// the target is marked executionHold and one more planner iteration is requested
				// instead of attacking.
				if ((et.civ is MajorCivilization) && myCiv.GetRelationshipWith(et.civ).AttackImpliesWarDeclaration(targetSettlement) && bb.HoldWarDeclaration.Contains(et.civ as MajorCivilization)) { 
					et.executionHold = true;
					planner.player.SetAdditionalIterations(1);
				} else {
					AttackSettlement(sl.GetFleet(), targetSettlement, GetTacticalProfile(et));
				}
			} else {
				List<Fleet> attackFleets = et.node.GetOrbitingFleets(myCiv, false, null);
				List<Fleet> targetFleets = et.node.GetOrbitingFleets(et.civ, false, null);

				if (attackFleets.Count > 0 && targetFleets.Count > 0) {
					if ((et.civ is MajorCivilization) && myCiv.GetRelationshipWith(et.civ).AttackImpliesWarDeclaration(targetSettlement) && bb.HoldWarDeclaration.Contains(et.civ as MajorCivilization)) { // prevents Major vs Major hostilities while the war declaration is on hold
						et.executionHold = true;
						planner.player.SetAdditionalIterations(1);
					} else {
						AttackFleet(attackFleets[0], targetFleets[0], GetTacticalProfile(et));
					}
				}
			}

			return true;
		}
		/// <summary>
		/// A settlement is vulnerable only when its owner has no live fleet orbiting its node and
		/// it has no orbital defenses; null is never vulnerable.
		/// </summary>
		public bool IsSettlementVulnerable(Settlement s)
		{
			if (s == null) {
				return false;
			}

			List<Fleet> fleets = s.Placement.GetOrbitingFleets(s.Owner, false, null);

			// no orbiting fleets for this settlement
			foreach (Fleet f in fleets) {
				if (!f.IsDeleted()) {
					return false;
				}
			}

			// has fortresses
			if (s.HasOrbitalDefenses()) {
				return false;
			}

			return true;
		}
		/// <summary>
		/// Only colonies can be invaded, and only while IsSettlementVulnerable holds.
		/// </summary>
		public bool CanInvade(Settlement s)
		{
			if (!(s is Colony)) {
				return false;
			}

			return IsSettlementVulnerable(s);
		}

		/// <summary>
		/// Acts on the target civ's settlement at the node only when it is vulnerable and the ship
		/// list yields a fleet. It returns false on those early exits, on missing capabilities and
		/// when bombing would never finish; otherwise it returns true, including when the attack is
		/// held or no order is sent.
		/// </summary>
		private bool RunBombardInvade(ShipList sl, EngageTarget et)
		{
			Settlement settlement = et.node.GetSettlementFrom(et.civ);
			if (settlement == null) { // erroneous destroy targets (e.g. point of interest with starbase)
				return false;
			}

			if (!IsSettlementVulnerable(settlement)) {
				return false;
			}

			// A target flagged both bombard and invade sets neither flag, so both capability
			// checks below are skipped for it.
			bool noInvasion = et.IsBombard() && !et.IsInvade();
			bool noBombing = et.IsInvade() && !et.IsBombard();

			Fleet fleet = sl.GetFleet();
			if (fleet == null) {
				return false;
			}

			if (noInvasion) {
				if (!fleet.CanBombardAny() || !fleet.HasBombingCapabilities(ColonyAttackType.AnyBomb, false)) {
					return false;
				}
			}

			if (noBombing && sl.GetInvasionShipsCount() == 0) {
				return false;
			}

			if ((et.civ is MajorCivilization) && myCiv.GetRelationshipWith(et.civ).AttackImpliesWarDeclaration(settlement) && bb.HoldWarDeclaration.Contains(et.civ as MajorCivilization)) { // prevents Major vs Major hostilities while the war declaration is on hold
				et.executionHold = true;
				planner.player.SetAdditionalIterations(1);
			} else {
				bool invade = false;
				ColonyAttackType bomb = ColonyAttackType.None;

				// set when the fleet can invade through a mind attack
				bool onlyMoral = false;
				
				if (et.IsInvade() && settlement is Colony) {
					Colony col = (Colony) settlement;

					// Invasion needs at least one ready transport and at least Awareness'
					// estimate: 3 ready against an estimate of 4 does not invade, 4 does.
					int invasionDeck = sl.GetReadyToInvadeShips();
					int internalAdvantage = aw.EstimateRequiredInvasionShips(col);
					
					if (invasionDeck > 0 && invasionDeck >= internalAdvantage) {
						invade = true;
					}

					// A mind attack capability forces invasion regardless of transports and
					// replaces the troop actions below.
					if (FleetCombatHelper.GetMindAttackHability(fleet, col.Owner)) {
						invade = true;
						onlyMoral = true;
					}
				}

				// Nuclear bombs are added only for bombard targets, while biological bombs are
				// added whenever the personality's bioBombInclination is exactly 1 and such bombs
				// are available.
				if (et.IsBombard() && fleet.GetAvailableBombs(ColonyAttackType.NuclearBomb, false).Count > 0) {
					bomb |= ColonyAttackType.NuclearBomb;
				}
				
				if ((myCiv as MajorCivilization).personality.bioBombInclination == 1f && fleet.GetAvailableBombs(ColonyAttackType.BiologicalBomb, false).Count > 0) {
					bomb |= ColonyAttackType.BiologicalBomb;
				}

				// Without an invasion, a bombard target is abandoned when neither bombing method
				// has a positive estimate under 1000 turns.
				if (!invade && et.IsBombard() && !ShouldBombardLowerBound(sl.ships, settlement)) {
					return false;
				}

				if (invade) {
					List<ColonyAttackType> actions = new List<ColonyAttackType>();
					bool invasionExpected = true;

					if (onlyMoral) {
						actions.Add(ColonyAttackType.MindAttack);
					} else {
						int deck = sl.GetReadyToInvadeShips();

						// One TroopTransport action is queued per ready invasion ship.
						for (int i = 0; i < deck; i++) {
							actions.Add(ColonyAttackType.TroopTransport);
						}
						
						// ColonyAttackResult simulates the attack; only a simulated failure clears
						// invasionExpected, so an exception in the estimate leaves it set and the
						// invasion is still sent.
						try {
							ColonyAttackResult colRes = new ColonyAttackResult(sl.GetFleet(), actions); // simulate the invasion before sending it
							
							if (!colRes.colonyInvaded) {
								invasionExpected = false;
							}
						}
						catch (Exception e) {
							Client.LogWarning("Exception while estimating invasion fleet, something wrong in ColonyAttackResult?\n" + e.Message);
						}
					}
					
					// A sent invasion returns at once, so no bombs are dropped in the same call; a
					// failed simulation falls through to bombing.
					if (invasionExpected) {
						Client.LogWarning(planner.player.civilization.universe.turn + " *** Invading Settlement: " + et.ToStringShort());
						planner.player.Send(new ActionAttackSettlement(fleet, actions));
						return true;
					}
				}

				if (bomb != ColonyAttackType.None) {
					planner.player.Send(new ActionAttackSettlement(fleet, bomb));
				}
			}

			return true;
		}

		/// <summary>
		/// Derives the FleetManager move type and ship selection flags for a target. Offensive-only
		/// selection is added unless the target lies in my empire or the action allows defensive
		/// ships. Bombard and invade types add the matching selection flags, and unlisted types,
		/// including None, map to Retreat.
		/// </summary>
		private void GetMoveParamsForEngage(EngageTarget et, out MoveType mt, out SelectFlags sf)
		{
			sf = SelectFlags.None;

			bool inEmpire = aw.empire.Contains(et.node.GetStar());

			if (((et.engageFlags & EngageAction.Flags.AllowDefensiveShips) != 0) || inEmpire) {
				sf = SelectFlags.EngageShips;
			} else {
				sf = SelectFlags.EngageShips | SelectFlags.OffensiveOnly;
			}
			
			switch (et.type) {
				case EngageType.DefensiveToFleet:
					mt = MoveType.EngageDefensive;
					break;
				case EngageType.BlockingFleet:
					mt = MoveType.EngageOffensive; // ignores self preservation
					break;
				case EngageType.CivilianFleet:
					mt = MoveType.EngageOffensive;
					break;
				case EngageType.ColonyDestroy:
					mt = MoveType.Bombard;
					sf = sf | SelectFlags.Bombard;
					break;
				case EngageType.ColonyInvadeOrDestroy:
					mt = MoveType.Invade;
					sf = sf | SelectFlags.Bombard | SelectFlags.Invade;
					break;
				case EngageType.ColonyInvadeOnly:
					mt = MoveType.Invade;
					sf = sf | SelectFlags.Bombard | SelectFlags.Invade;
					break;
				case EngageType.OffensiveToFleet: // ignores self preservation
					mt = MoveType.EngageOffensive;
					break;
				case EngageType.RogueFleet: // ignores self preservation
					mt = MoveType.EngageOffensive;
					break;
				case EngageType.SettlementBombard:
					mt = MoveType.Bombard;
					sf = sf | SelectFlags.Bombard;
					break;
				case EngageType.SettlementDefenses: // engage offensive to ignore self preservation
					mt = MoveType.EngageOffensive;
					break;
				case EngageType.LocalWarBombard:
					mt = MoveType.Bombard;
					sf = sf | SelectFlags.Bombard;
					break;
				case EngageType.LocalWarInvade:
					mt = MoveType.Invade;
					sf = sf | SelectFlags.Bombard | SelectFlags.Invade;
					break;
				case EngageType.LocalWarEngage:
					mt = MoveType.EngageOffensive;
					break;

				case EngageType.Blockade: // colonies that are not currently engaging and may be invaded/bombed in the future
					mt = MoveType.Blockade;
					break;
				case EngageType.EngageToBlockade: // colonies that are being blockaded, so that the blockades are always destroyed
					mt = MoveType.EngageOffensive;
					break;
				default:
					mt = MoveType.Retreat; // does nothing
					break;
			}
		}
		
		private ShipList GetRequiredShips(ShipList input, EngageTarget et)
		{
			// Keeps only ships matching the target's required roles and returns null when none
			// remain, or when a bombard or invade target has no bombarding ship, so invade targets
			// also need at least one bomber.
			ShipList sl = input.SelectByType(et.IsEngage(), et.IsBombard(), et.IsInvade());

			if (sl == null || sl.ships.Count == 0) {
				return null;
			}

			if (et.IsInvade()) {
				if (sl.GetBombardingShipsCount() == 0) {
					return null;
				}
			} else if (et.IsBombard() && sl.GetBombardingShipsCount() == 0) {
				return null;
			}

			return sl;
		}

		/// <summary>
		/// Bombing counts as worthwhile when conventional or biological bombing is estimated to
		/// finish in under 15 turns; a null settlement never qualifies.
		/// </summary>
		private bool ShouldBombard(List<Ship> attacker, Settlement settlement)
		{
			if (settlement == null) {
				return false;
			}

			float turnsToDestroy = FleetCombatHelper.GetTurnsToDestroy(attacker, settlement, 1f);
			float turnsToDestroyBiological = FleetCombatHelper.GetTurnsToDestroyBiological(attacker, settlement, 1f);

			return turnsToDestroy < 15 || turnsToDestroyBiological < 15;
		}

		/// <summary>
		/// Looser than ShouldBombard: a positive estimate under 1000 turns for either method
		/// passes, so 200 turns passes here but fails there, and a zero estimate passes neither.
		/// </summary>
		private bool ShouldBombardLowerBound(List<Ship> attacker, Settlement settlement)
		{
			if (settlement == null) {
				return false;
			}

			float turnsToDestroy = FleetCombatHelper.GetTurnsToDestroy(attacker, settlement, 1f);
			float turnsToDestroyBiological = FleetCombatHelper.GetTurnsToDestroyBiological(attacker, settlement, 1f);

			return (turnsToDestroy > 0f && turnsToDestroy < 1000) || (turnsToDestroyBiological > 0f && turnsToDestroyBiological < 1000);
		}

		// Engage when the chances against the hostiles reach the success bound
		private bool ShouldEngage(List<Ship> orbitalDefenses, List<Ship> attacker, List<Ship> hostiles)
		{
			if (hostiles.Count == 0 || FleetCombatHelper.GetShipMilitaryFirepower(hostiles, true, false) == 0f) {
				return true;
			}

			List<Ship> myShips;
			float successBound = 0.55f;

			Civilization cHostiles = FleetHelper.GetShipListOwner(hostiles);

			if (cHostiles != null) {
				if ((cHostiles is MonsterCivilization) || (cHostiles is OrionCivilization)) {
					successBound = 0.75f;
				} else if (cHostiles is AntaranCivilization) {
					successBound = 0.70f;
				}
			}

			myShips = new List<Ship>(attacker);

			if (orbitalDefenses != null) {
				myShips.AddRange(orbitalDefenses);
			}

			return FleetCombatHelper.GetChancesAgainst(myShips, hostiles, null) >= successBound;
		}

		// Override the decision to engage when is defending the empire
		private bool ShouldEngageDefendingEmpire(List<Ship> orbitalDefenses, List<Ship> attacker, List<Ship> hostiles)
		{
			// If there are no hostiles or they have no firepower I should engage
			if (hostiles.Count == 0 || FleetCombatHelper.GetShipMilitaryFirepower(hostiles, true, false) == 0f) {
				return true;
			}

			// Defending uses lower bounds: 0.2 by default, 0.55 against Antarans and 0.75 against
			// monsters or Orion. Odds of 0.3 against a major civ pass here but fail the 0.55
			// offensive bound in ShouldEngage.
			List<Ship> myShips = new List<Ship>(attacker);
			float successBound = 0.2f;

			Civilization cHostiles = FleetHelper.GetShipListOwner(hostiles);

			if (cHostiles is AntaranCivilization) {
				successBound = 0.55f;
			} else if ((cHostiles is MonsterCivilization) || (cHostiles is OrionCivilization)) {
				successBound = 0.75f;
			}

			if (orbitalDefenses != null) {
				myShips.AddRange(orbitalDefenses);
			}
			
			return FleetCombatHelper.GetChancesAgainst(myShips, hostiles, null) >= successBound;
		}

		private bool ShouldBombardUpperBound(List<Ship> attacker, Settlement settlement)
		{
			float turnsToDestroy = FleetCombatHelper.GetTurnsToDestroy(attacker, settlement, 1f);

			return turnsToDestroy < 2f;
		}

		// Only returns yes when the chances reach Awareness.ENGAGE_CHANCES_UPPERBOUND
		private bool ShouldEngageUpperBound(List<Ship> orbitalDefenses, List<Ship> attacker, List<Ship> hostiles)
		{
			if (hostiles.Count == 0 || FleetCombatHelper.GetShipMilitaryFirepower(hostiles, true, false) == 0f) {
				return true;
			}

			List<Ship> myShips = new List<Ship>(attacker);

			if (orbitalDefenses != null) {
				myShips.AddRange(orbitalDefenses);
			}

			return FleetCombatHelper.GetChancesAgainst(myShips, hostiles, null) >= Awareness.ENGAGE_CHANCES_UPPERBOUND;
		}

		// Select all military ships in the system the engage position is
		private ShipList GetAllMilitaryShipsInSystem(NavigationNode engagePosition, MoveType order, SelectFlags selectFlags)
		{
			// Collects, from each valid FleetManager node group in the target's star system that
			// has firepower and can travel to the position, the ships the FleetManager would
			// select for this move, keeping only military ships. Returns null when the node has no
			// star or nothing qualifies.
			Star star = engagePosition.GetStar();

			if (star == null) {
				return null;
			}

			ShipList sl = new ShipList();
			foreach (KeyValuePair<NavigationNode, ShipList> pair in fm.shipsByNode) {
				if(!pair.Value.IsValid()) {
					continue;
				}

				if (pair.Key.GetStar() != engagePosition.GetStar()) {
					continue;
				}

				ShipList tempSl = pair.Value;

				if (!tempSl.IsValid()) {
					continue;
				}

				// trivial criteria
				float fp = tempSl.GetFP();

				if (fp == 0) {
					continue;
				}

				Fleet fleet = tempSl.GetFleet();

				// engagePosition cannot be reached from this node
				if (!fleet.AI_CanTravelTo(engagePosition)) {
					continue;
				}

				tempSl = fm.GetSelectedShips(tempSl, order, selectFlags, false);

				if (tempSl == null) {
					continue;
				}
				
				sl.Add(tempSl.SelectMilitary().ships);
			}

			if (sl.ships.Count == 0) {
				return null;
			}

			return sl;
		}
		
		private float GetPotentialFP(NavigationNode atNode, Civilization targetCiv)
		{
			float totalFP = aw.GetPredictedHostileFirepower(atNode, false); // hostile fleets in system

			totalFP = Mathf.Max(totalFP, FleetCombatHelper.GetFleetsMilitaryFirepower(atNode.GetOrbitingFleets(targetCiv, false, myCiv), false));

			Star star = atNode.GetStar();

			if (star != null) {
				bool hasMyColonies = star.HaveColonies(myCiv) || star.HasAnyOrbitingFleet(myCiv) != null;

				if (star.aiStar != null && !hasMyColonies) {
					totalFP = Mathf.Max(totalFP, aw.GetDynamicFP(star, targetCiv));
				}
			}

			totalFP += planner.player.awareness.GetOrbitalDefenseRatingFromCiv(atNode, targetCiv); // add orbital defenses

			return totalFP;
		}

		/// <summary>
		/// Live ships of the civ's live fleets at the node, plus that civ's orbital defenses there;
		/// combat odds throughout this class are computed on this combined list.
		/// </summary>
		private List<Ship> GrabShipsAtNode(NavigationNode node, Civilization civ)
		{
			List<Fleet> l = node.GetOrbitingFleets(civ, false, null);
			List<Ship> ships = new List<Ship>();
			foreach (Fleet f in l) {
				if (f.IsDeleted()) {
					continue;
				}

				foreach (Ship s in f.Ships) {
					if (s.IsDeleted()) {
						continue;
					}

					ships.Add(s);
				}
			}

			List<Ship> dps = GetOrbitalDefenseShipsFromCiv(node, civ);
			if (dps != null) {
				ships.AddRange(dps);
			}

			return ships;
		}

		private bool IsTargetHandledByOrbitalDefenses(EngageTarget et)
		{
			if (et.type == EngageType.DefensiveToFleet || et.type == EngageType.LocalWarEngage) {
				// Check orbital defenses
				List<Ship> orbitalDefense = GetOrbitalDefenseShipsFromCiv(et.node, myCiv);
				float firepower = FleetCombatHelper.GetShipMilitaryFirepower(orbitalDefense, true, false);

				if (firepower == 0) {
					return false;
				}
				if (!engageFleets.ContainsKey(et.node)) {
					return false;
				}
				List<Fleet> fleets = engageFleets[et.node];
				ShipList hostile = new ShipList();

				foreach (Fleet f in fleets) {
					if (f.IsDeleted()) {
						continue;
					}

					hostile.Add(f.Ships);
				}

				if (!ShouldEngage(orbitalDefense, new List<Ship>(), hostile.ships)) {
					return false;
				}

				return true;
			}

			return false;
		}

		// move a defending fleet to a defensive target
		private void MoveToDefend()
		{
			string h = "T_Engage::MoveToDefend::" + "\n";

			// Targets with state None or priority Skip are ignored; for the rest, the fleets
			// Awareness lists as closer are tried in order and only the first that
			// CanFleetAcceptTarget accepts in defensive mode is sent.
			foreach (EngageTarget et in bb.engageTargets.Where(m => m.type == EngageType.DefensiveToFleet)) {
				if ((et.state == EngageTarget.State.None) || (et.priority == EngagePriority.Skip)) {
					continue;
				}

				List<Fleet> closestFleets = aw.GetFleetsCloserTo(et.node, false);

				foreach (Fleet bestAttacker in closestFleets) {
					ShipList sl = CanFleetAcceptTarget(bestAttacker, et, true);

					if (sl == null) {
						continue;
					}

					et.state = EngageTarget.State.Accepted;
					
					MoveType mt;
					SelectFlags sf;
					GetMoveParamsForEngage(et, out mt, out sf);
					
					// The move uses SelectFlags.Direct on the ships CanFleetAcceptTarget already
					// chose rather than the flags from GetMoveParamsForEngage, and ignores
					// self-preservation.
					fm.Move(sl, et.node, mt, MoveFlags.IgnoreSelfPreservation, SelectFlags.Direct, et.type, 0f); // move fleet to Defend
					
					if (Client.isUCPLogOn()) {
						h += et.ToString() + "\n";
					}
					
					break;
				}
			}

			Client.UCPDebugLog(h, "T_Engage");
		}

		/// <summary>
		/// Priority maps to 2.5, 2, 1 or 0.5, Skip returns 0, and priorityBias adds a hundredth per
		/// point: High with bias 3 scores 2.03. Small biases therefore only separate targets of
		/// equal priority.
		/// </summary>
		private float GetScoreForEngageTarget(EngageTarget et)
		{
			float scorePriority = 0f;
			switch (et.priority) {
				case EngagePriority.Top:
					scorePriority += 2.5f;
					break;
				case EngagePriority.High:
					scorePriority += 2f;
					break;
				case EngagePriority.Medium:
					scorePriority += 1f;
					break;
				case EngagePriority.Low:
					scorePriority += 0.5f;
					break;
				case EngagePriority.Skip:
					return 0f;
			}

			return scorePriority + et.priorityBias / 100f;
		}

		// Build a list of destinations and a list of ship lists, let the FleetManager assign them and move the assigned fleets
		private void MoveToEngageTargets()
		{
			string header = "T_Engage::MoveToEngageTargets()::" + myCiv.Name + "\n";
			long ucpCloserFleetsTime = 0L;
			long ucpCanFleetAcceptTime = 0L;

			List<Destination> dests = new List<Destination>();
			List<ShipList> slist = new List<ShipList>();
			foreach (EngageTarget et in bb.engageTargets) {
				if ((et.state == EngageTarget.State.None) || (et.priority == EngagePriority.Skip)) {
					continue;
				}

				// Bombard targets without a settlement of the target civ at the node are skipped,
				// since no ships could bombard there.
				if (et.IsBombard() && et.node.GetSettlementFrom(et.civ) == null) { // erroneous destroy targets (e.g. point of interest with starbase)
					continue;
				}

				// here we create the Destination
				Destination d = new Destination(et.node, GetScoreForEngageTarget(et));
				d.context = et; // used as first parameter for AssignTasks
				d.acceptList = new HashSet<ShipList>();


				Stopwatch st = Client.UCPStartTimer();
				// Candidate fleets come from Awareness, filtered with the target's estimated
				// firepower; each call to CanFleetAcceptTarget builds a new ShipList, so a fleet
				// qualifying for several targets offers a separate list to each.
				List<Fleet> closestFleets = aw.GetFleetsCloserToWithFirePower(et.node, true, et.estimatedFP);
				st.Stop();
				ucpCloserFleetsTime += st.ElapsedMilliseconds;

				bool hasDestinations = false;

				foreach (Fleet f in closestFleets) {
					st = Client.UCPStartTimer();
					ShipList sl = CanFleetAcceptTarget(f, et, false);
					st.Stop();
					ucpCanFleetAcceptTime += st.ElapsedMilliseconds;
					if (sl == null) {
						continue;
					}

					// Adds to the Destination's list of accepted ShipLists, and adds this ShipList to the buffer list
					d.acceptList.Add(sl);
					slist.Add(sl);

					hasDestinations = true;
				}

				// A destination with no accepting fleet is left out so AssignTasks only sees
				// reachable targets.
				if (hasDestinations) {
					dests.Add(d);
				}

			}

			float time = ucpCloserFleetsTime / 1000f;

			// Timings are logged only when the accumulated time reaches a quarter of a second.
			if (time >= 0.25f) {
				Client.UCPDebugLog("T_Engage::MoveToEngageTargets::GetFleetsCloserTo time = " + time.ToString(), "BasicTimings");
			}

			time = ucpCanFleetAcceptTime / 1000f;

			if (time >= 0.25f) {
				Client.UCPDebugLog("T_Engage::MoveToEngageTargets::CanFleetAcceptTarget time = " + time.ToString(), "BasicTimings");
			}

			// The FleetManager pairs ship lists with destinations, and each assignment carries
			// back the destination's context, which is the EngageTarget.
			List<Assignment> assignments = fm.AssignTasks(slist, dests, true, true);

			foreach (Assignment a in assignments) {
				EngageTarget et = a.context as EngageTarget; // context was set as the EngageTarget
				MoveType mt;
				SelectFlags sf;
				GetMoveParamsForEngage(et, out mt, out sf);

				ShipList appliedShipList = fm.GetSelectedShips(a.sl, mt, sf, false);

				// The move is issued only when reselecting with the target's move type and flags
				// keeps every assigned ship; a partial match leaves the target without a move.
				if ((appliedShipList != null) && (appliedShipList.ships.Count == a.sl.ships.Count)) {
					// Offensive moves use known data for pathing, unlike defensive moves, which
					// ignore self-preservation.
					fm.Move(a.sl, a.destination, mt, MoveFlags.UseKnownData, SelectFlags.Direct, et.type, 0f); // move fleet to attack
					
					if (Client.isUCPLogOn()) {
						int count = appliedShipList.ships.Count;
						header = header + et.ToString() + " ships = ";

						header = header + count.ToString() + "\n   ";

						header = header + appliedShipList.ToString() + "\n";
					}
				}
			}

			Client.UCPDebugLog(header, "T_Engage");
		}

		// Get the ShipList of the fleet that can accept the target
		private ShipList CanFleetAcceptTarget(Fleet f, EngageTarget et, bool defensiveAction)
		{
			MoveType mt;
			SelectFlags sf;
			// Returns the part of fleet f to send, or null. After the distance check it selects
			// ships, then either checks live combat odds when the target is scanned and at most
			// one turn away, or compares estimated firepower, and finally checks bombard
			// feasibility, trims and tests threats along the path.
			GetMoveParamsForEngage(et, out mt, out sf);

			// Distance is measured from where the fleet is predicted to be, matching how enemy
			// fleets are positioned.
			NavigationNode sourceNode = f.PredictedPosition;

			if (GetEngageDistance(sourceNode, et.node) > et.distanceThreshold) {
				return null;
			}

			ShipList sl = new ShipList();
			bool atSameNode = (sourceNode == et.node);

			foreach (Ship s in f.Ships.OrderBy(m => m.ID)) {
				if (s.IsDeleted()) {
					continue;
				}

				// A ship is eligible when the fleet already sits at the target, the FleetManager
				// says it can move for this move type, or its AI destination is already the
				// target; the FleetManager then decides whether to select it.
				if (atSameNode || fm.CanMove(s, mt) || s.aiship.destination == et.node) {
					if (fm.SelectShip(s, mt, sf, false)) {
						sl.Add(s);
					} 
				}
			}

			sl = GetRequiredShips(sl, et);

			if (sl == null) {
				return null;
			}

			List<Ship> orbitalDefense = GetOrbitalDefenseShipsFromCiv(et.node, myCiv);

			// A fleet at the target has ETA 0; a negative cached ETA skips the live check and
			// falls to the estimate path.
			int nodeEta = atSameNode ? 0 : fm.GetCachedETA(f, et.node, false);

			bool scanRed = myCiv.IsOmniscient() || et.node.IsInScannerRange(myCiv);
			
			// The live odds are computed on all of the fleet's ships plus my orbital defenses, not
			// only on the selected list.
			if (scanRed && nodeEta >= 0 && nodeEta <= 1) {
				List<Ship> hostiles = GrabShipsAtNode(et.node, et.civ);

				if (!defensiveAction) {
					if (ShouldEngage(orbitalDefense, f.Ships, hostiles)) {
						return sl;
					}
				} else if (ShouldEngageDefendingEmpire(orbitalDefense, f.Ships, hostiles)) {
					
					float systemFP = et.node.GetStar().GetFleetMilitaryFirepowerByCiv(et.civ); // using the FP sum of fleets in system
					float hostileVisibleFP = FleetCombatHelper.GetShipMilitaryFirepower(hostiles, true, false); // FP of fleets that are being observed this turn

					// A defensive fleet is committed only when the visible hostiles exceed a
					// quarter of the civ's firepower in the system: with 100 FP in the system,
					// more than 25 must be visible.
					if (hostileVisibleFP > (systemFP * 0.25f)) {
						return sl;
					}
				}

				return null;
			}
			
			// Estimate path: my orbital defenses at the target plus the selected ships' firepower
			// are weighed against estimatedFP, with the defensive comparison for non-environmental
			// defensive actions and the upper-bound threshold for monsters and Orion.
			float dFP = FleetCombatHelper.GetShipMilitaryFirepower(orbitalDefense, true, false);
			float adjustedF = dFP + sl.GetFP();

			bool hostileIsEnvironmental = (et.civ is MonsterCivilization) || (et.civ is OrionCivilization); 
			bool threatBound = hostileIsEnvironmental; // use upper bound for native fight estimate
			float hostileFP = et.estimatedFP;

			if (!hostileIsEnvironmental && defensiveAction) {
				if (!aw.ShouldEngageDefensiveness(adjustedF, hostileFP)) {
					return null;
				}
			} else if (!aw.ShouldEngage(adjustedF, hostileFP, threatBound)) {
				return null;
			}

			if (et.IsBombard()) {
				Settlement settlement = et.node.GetSettlementFrom(et.civ);
				if (!ShouldBombard(sl.ships, settlement)) {
					return null;
				}
			}

			float fp = sl.GetFP();
			// With 90 FP selected against an estimate of 20, an allowed trim cuts the list toward
			// 60 FP so the remaining ships stay free for other targets.
			if (fp > hostileFP && AllowTrim(et)) {
				sl = sl.Trim(hostileFP * TRIM_FACTOR);
			}
			
			// The path check uses the trimmed list's firepower, so trimming can make a fleet fail
			// it.
			float pathFleetFP = aw.GetPathHostileFirepower(f, et.node);
			
			if (!hostileIsEnvironmental && defensiveAction) {
				if (!aw.ShouldEngageDefensiveness(sl.GetFP(), pathFleetFP)) { // avoid threats along the path
					return null;
				}
			} else if (!aw.ShouldEngage(sl.GetFP(), pathFleetFP, false)) {
				return null;
			}
			
			return sl;
		}

		private bool AllowTrim(EngageTarget et) {
			 // Only fleet-defense and civilian-fleet targets allow trimming, so every other target
			 // type keeps all selected ships.
			 return (et.type == EngageType.DefensiveToFleet || et.type == EngageType.CivilianFleet);
		}

		private int GetColoniesCount(Star s)
		{
			if (s == null) {
				return 0;
			}

			int number = 0;
			foreach (Planet planet in s.GetPlanets()) {
				if (planet == null) {
					continue;
				}

				if (planet.GetColony(planner.player.civilization) != null) {
					number++;
				}
			}

			return number;
		}

		private float GetColoniesOrbitalFP(Star s)
		{
			if (s == null) {
				return 0f;
			}

			float number = 0;
			foreach (Planet planet in s.GetPlanets()) {
				if (planet == null) {
					continue;
				}

				Colony col = planet.GetColony(planner.player.civilization);
				if (col == null) {
					continue;
				}

				number += col.GetOrbitalDefenseRating();
			}

			return number;
		}

		// True when no target in the same system has a higher assigned score
		private bool isTargetLocalMax(EngageTarget target)
		{
			// Stars are compared by ID and the target itself is included, so the result is true
			// when every target in the system has an assignedScore at most this one's; tied
			// targets are all local maxima.
			bool ret = true;

			foreach (EngageTarget t in bb.engageTargets) {
				if (target.node.GetStar().ID == t.node.GetStar().ID) {
					if (!(t.assignedScore <= target.assignedScore)) {
						ret = false;
						break;
					}
				}
			}

			return ret;
		}

		// Execute the actions on the acquired EngageTargets
		private void ExecuteEngageTargets()
		{

			Client.UCPDebugLog("T_Engage :: ExecuteEngageTargets(" + planner.player.state.ToString() + ") :: " + myCiv.Name, "T_Engage");

			foreach (EngageTarget et in bb.engageTargets) {
				// Only targets where the FleetManager already has a ship group at the node can
				// act; outside the Start state each of them is run, in Start only targets no other
				// target in the system outscores.
				if (fm.shipsByNode.ContainsKey(et.node)) {
					if ((planner.player.state != AIState.Start) || isTargetLocalMax(et)) {
						ShipList sl = fm.shipsByNode[et.node];

						if (!sl.IsValid()) {
							continue;
						}
						
						// A true result marks the target Accepted.
						if (RunActionsOnEngageTarget(sl, et)) {
							et.state = EngageTarget.State.Accepted;
						}
					}
				}
			}
		}

		/// <summary>
		/// Counts DefensiveToFleet targets whose node lies in the given system.
		/// </summary>
		private int GetDefensiveToFleetCount(Star s)
		{
			int count = 0;

			foreach (EngageTarget nt in bb.engageTargets) {
				if (nt.type == EngageType.DefensiveToFleet) {
					if (nt.node.GetStar() == s) {
						count++;
					}
				}
			}

			return count;
		}
		
		// Goes over the engage targets checks if any should be defended by the current fleet
		private void DefendEmpire()
		{
			string header = "T_Engage :: DefendEmpire() ::" + myCiv.Name + "\n";

			List<EngageTarget> orderedEngageTargets = bb.engageTargets; // sorted by priority
			
			foreach (EngageTarget et in orderedEngageTargets) {
				if ((et.state == EngageTarget.State.None) || (et.priority == EngagePriority.Skip)) {
					continue;
				}

				if (et.type != EngageType.DefensiveToFleet) {
					continue;
				}

				// Systems with more than one DefensiveToFleet target are skipped here;
				// MoveToDefend still handles each of those targets.
				if (GetDefensiveToFleetCount(et.node.GetStar()) > 1) {
					continue;
				}

				List<Ship> hostiles = GrabShipsAtNode(et.node, et.civ);
				
				// When no Antaran ships sit at the node, all Antaran attack fleets' tactical ships
				// stand as the hostiles for the odds check.
				if (et.civ is AntaranCivilization && hostiles.Count == 0) {
					hostiles = FleetCombatHelper.GetTacticalShips(u.GetAntaranCivilization().GetAttackFleets());
				}

				MoveType mt;
				SelectFlags sf;
				GetMoveParamsForEngage(et, out mt, out sf);
				ShipList sl = GetAllMilitaryShipsInSystem(et.node, mt, sf);
				if (sl == null) {
					continue;
				}

				// If there is a settlement and it's owned by my civ, should engage
				if (et.node.GetSettlementFrom(myCiv) != null) {
					// My orbital defenses at the node join the gathered ships for the odds, and a
					// passing check moves every gathered ship with self-preservation ignored.
					if (!ShouldEngageDefendingEmpire(GetOrbitalDefenseShipsFromCiv(et.node, myCiv), sl.ships, hostiles)) {
						continue;
					}
					
					fm.Move(sl, et.node, mt, MoveFlags.IgnoreSelfPreservation, sf, et.type, 0f); // move fleet to Defend
					
					if (Client.isUCPLogOn()) {
						header = header + et.ToString() + "\n";
					}
					
					et.state = EngageTarget.State.Accepted;
				}
			}

			Client.UCPDebugLog(header, "T_Engage");
		}

		private void ProcessEngageTargets()
		{
			Client.UCPDebugLog("T_Engage :: ProcessEngageTargets(" + planner.player.state.ToString() + ") :: " + myCiv.Name, "T_Engage");

			List<EngageTarget> enemyTargets = new List<EngageTarget>();

			// Each ColonyDestroy target on a major civ's settlement spawns a follow-up: Blockade
			// when no hostile fleet orbits the node, otherwise EngageToBlockade against the first
			// hostile fleet's owner, unless an equal target already exists.
			foreach (EngageTarget et in bb.engageTargets) {
				if (et.type != EngageType.ColonyDestroy) {
					continue;
				}

				Settlement settlement = et.node.GetSettlementFrom(et.civ);
				if (settlement == null) {
					continue;
				}
				
				if (!(et.civ is MajorCivilization)) {
					continue;
				}

				List<Fleet> fleets = et.node.AI_GetOrbitingHostileFleets(myCiv);

				if (fleets.Count == 0) {
					EngageTarget newET = new EngageTarget(et);
					newET.type = EngageType.Blockade;
					newET.requirements = EngageRequirements.EngageShips;
					if (!bb.engageTargets.Contains(newET)) {
						enemyTargets.Add(newET);
					}
				} else {
					EngageTarget newET = new EngageTarget(et);
					newET.civ = fleets[0].owner;
					newET.requirements = EngageRequirements.EngageShips;
					newET.type = EngageType.EngageToBlockade;
					if (!bb.engageTargets.Contains(newET)) {
						enemyTargets.Add(newET);
					}
				}
			}

			// The follow-ups are appended after the loop because adding to bb.engageTargets while
			// enumerating it would throw.
			bb.engageTargets.AddRange(enemyTargets);

			// For each system outside my empire, targets at nodes where engage fleets were
			// predicted take the system's top priority and a bias set to 1, overwriting any
			// earlier bias, so fleets guarding the system rank with its main target.
			foreach (Star star in bb.engageTargets.Select(m => m.node.GetStar()).Distinct()) {
				if (aw.empire.Contains(star)) {
					continue;
				}

				EngageTarget et = GetHighestPriorityEngageTargetInSystem(star);
				if (et == null) {
					continue;
				}

				// Siege Fleet
				foreach (NavigationNode fleetPositions in engageFleets.Select(m => m.Key).Where(m => m.GetStar() == star)) {
					foreach (EngageTarget etf in bb.engageTargets.Where(m => m.node == fleetPositions)) {
						etf.priority = et.priority;
						etf.priorityBias = 1;
					}
				}
			}
			
			// Both boosts re-sort the list when they change it, and the blocking boost reads the
			// priorities the settlement boost has just raised.
			ucpBoostPriorityOfSettlementsTargets();
			BoostPriorityOfBlockingSettlements();

			// Under major war (TargetEnemies.Count) threats become a low priority target
			if (bb.TargetEnemies.Count > 0) {	
				foreach (EngageTarget et in bb.engageTargets) {
					// Independents are skipped, monsters are skipped while planets wait to be
					// colonized, current war enemies keep their priority, and other non-defensive
					// targets at Medium or below drop to Low with a shorter reach: Neighbor at
					// most for pirates and monsters, LocalSystem for the rest.
					if (et.civ is IndependentCivilization) { // special case for skipping
						et.priority = EngagePriority.Skip;
					} else if ((et.civ is MonsterCivilization) && (bb.PlanetsToColonize.Count != 0)) { // special case for skipping
						et.priority = EngagePriority.Skip;
					} else if ((et.civ is MajorCivilization) && bb.TargetEnemies.Contains((et.civ as MajorCivilization))) {
						// current war targets keep their priority
					} else if ((et.priority <= EngagePriority.Medium) && et.type != EngageType.DefensiveToFleet) { // threats become low priority as a result of the wars
						if ((et.civ is PirateCivilization) || (et.civ is MonsterCivilization)) {
							if (et.distanceThreshold > EngageDistance.Neighbor) {
								et.distanceThreshold = EngageDistance.Neighbor;
							}
						} else {
							et.distanceThreshold = EngageDistance.LocalSystem;
						}
						et.priority = EngagePriority.Low;
					}
				}
			}

			// Runs before the sort below because it appends BlockingFleet targets.
			IdentifyBlockedNodes();

			AntaranCivilization antaranCiv = u.GetAntaranCivilization();

			bb.engageTargets = GetSortedEngageTargets(bb.engageTargets);

			// Assign the estimated fp
			foreach (EngageTarget et in bb.engageTargets) {
				// Recomputed for every target, which fills the estimate for candidates
				// BuildEngageTargets added without one; an Antaran target remembered at zero falls
				// back to the total of its attack fleets.
				et.estimatedFP = aw.GetMemoryFP(et.node, et.civ);

				if (et.civ is AntaranCivilization && et.estimatedFP == 0)
				{
					et.estimatedFP = FleetCombatHelper.GetFleetsMilitaryFirepower(u.GetAntaranCivilization().GetAttackFleets(), false);
				}
			}

			bool HasDefensiveWar = aw.HasDefensiveWar();

			// Cleared each turn and set again only during a defensive war, when the Antarans'
			// current attack target holds my settlement.
			bb.EvacuateNode = null;

			if (HasDefensiveWar) {
				foreach (EngageTarget et in bb.engageTargets) {
					if (et.civ is AntaranCivilization) { // don't attack antaran portals if I'm under attack
						et.priority = EngagePriority.Skip;
					}
				}

				// evacuate the node the antarans are going to attack
				if (antaranCiv != null) {
					NavigationNode antaranRallyNode = antaranCiv.GetCurrentAttackTarget();

					if (antaranRallyNode != null && antaranRallyNode.GetSettlementFrom(myCiv) != null) {
						bb.EvacuateNode = antaranRallyNode;
					}
				}
			}

			// Add engage target for the antaran portal
			if (aw.ReadyToEngageAntarans()) {
				NavigationNode antaransPortalNode = aw.GetAntaransPortal();
				if (antaransPortalNode != null) {
					EngageTarget et = new EngageTarget(antaransPortalNode);
					et.civ = antaranCiv;
					et.requirements = EngageRequirements.EngageShips;
					et.type = EngageType.OffensiveToFleet;
					et.distanceThreshold = EngageDistance.Any;
					et.position = EngagePosition.Empire;
					et.priority = EngagePriority.Medium;
					et.estimatedFP = antaranCiv.GetDefenseFleetFirepower();
					if ((et.estimatedFP * 1.5f) < myCiv.GetFleetMilitaryRating()) {
						et.priority = EngagePriority.Top;
					}
					bb.engageTargets.Insert(0, et);
				}
			}
			
			ucpEngageTargetsDebug(bb.engageTargets, "ProcessEngageTargets::GetSortedEngageTargets:: "); // just to see order
		}
		
		private void IdentifyBlockedNodes()
		{
			// Only major civs without open borders toward my civ can block; with none, no blocking
			// targets are added.
			HashSet<MajorCivilization> majorCivs = new HashSet<MajorCivilization>();
			foreach (MajorCivilization major in u.MajorCivilizations) {
				if (major == myCiv) {
					continue;
				}

				if (!major.HasOpenBordersWith(myCiv)) {
					majorCivs.Add(major);
				}
			}

			if (majorCivs.Count == 0) {
				return;
			}

			HashSet<NavigationNode> blockedNodes = new HashSet<NavigationNode>();
			foreach (KnownNodeData data in myCiv.KnownNodes) {
				// Planets, anomalies and nodes with a known settlement are never treated as
				// blocked nodes.
				if (data.NodeBase is Planet || data.NodeBase is Anomaly) {
					continue;
				}

				if (data.KnownSettlement != null) {
					continue;
				}

				if (data.Blocker != null && data.Blocker != myCiv && data.Blocker is MajorCivilization && majorCivs.Contains(data.Blocker as MajorCivilization)) {
					blockedNodes.Add(data.NodeBase);
				}
			}

			if (blockedNodes.Count == 0) {
				return;
			}

			HashSet<NavigationNode> targetNodes = new HashSet<NavigationNode>();

			// add the top MAX_POINTS_OF_INTEREST_PER_TYPE destinations of each type
			int points = 0;
			foreach (Destination d in bb.exploreTargets) {
				targetNodes.Add(d.node);

				points++;
				if (points >= MAX_POINTS_OF_INTEREST_PER_TYPE) {
					break;
				}
			}

			points = 0;
			foreach (PlanetEntry pe in bb.PlanetsToColonize) {
				targetNodes.Add(pe.kpd.NodeBase);

				points++;
				if (points >= MAX_POINTS_OF_INTEREST_PER_TYPE) {
					break;
				}
			}

			points = 0;
			foreach (EngageTarget et in bb.engageTargets) {
				targetNodes.Add(et.node);

				points++;
				if (points >= MAX_POINTS_OF_INTEREST_PER_TYPE) {
					break;
				}
			}

			// Paths run from my main colony's node to each point of interest; the first blocked
			// node on a path, or the target itself when it is blocked, becomes the blocking node.
			NavigationNode home = myCiv.GetMainColony().Placement;

			foreach (NavigationNode target in targetNodes) {
				NavigationNode blockingNode = null;
				// check if target is in blocked nodes
				if (blockedNodes.Contains(target)) {
					blockingNode = target;
				} else {
					// check if the path contains some blocked nodes
					List<NavigationNode> path = u.PlotPath(home, target, myCiv, false, false, true);
					foreach (NavigationNode n in path) {
						if (blockedNodes.Contains(n)) {
							blockingNode = n;
							break;
						}
					}
				}

				if (blockingNode != null) {
					KnownNodeData knd = myCiv.GetKnownNode(blockingNode.ID);
					if (knd == null) {
						continue;
					}

					// if already exists, not attack it again
					if (bb.engageTargets.Where(m => m.node == knd.NodeBase && m.type == EngageType.BlockingFleet).Any()) {
						continue;
					}

					Civilization targetCiv = knd.Blocker;

					EngageTarget candidate = new EngageTarget(knd.NodeBase);
					candidate.type = EngageType.BlockingFleet;
					candidate.requirements = EngageRequirements.EngageShips;

					EngageRules er = planner.player.engageProfile[bb.engageStatus[targetCiv]];
					if (!er.actions.ContainsKey(candidate.type)) {
						continue;
					}

					EngageAction act = er.actions[candidate.type];

					if (act.IsWarDeclarationForbidden() && (targetCiv is MajorCivilization) && myCiv.HasRelationshipWith(targetCiv)) { 
						Relationship rel = myCiv.GetRelationshipWith(targetCiv);
						// No settlement is involved, so the war-declaration test is made with
						// null.
						if (!rel.isAtWar && rel.AttackImpliesWarDeclaration(null)) {
							continue;
						}
					}

					candidate.position = GetEngagePosition(knd.NodeBase, targetCiv);

					if (candidate.position > act.position) {
						continue;
					}

					candidate.civ = targetCiv;
					candidate.priority = act.priority;
					// A bias of 1 ranks blocking targets above equal-priority targets without
					// bias.
					candidate.priorityBias = 1;
					candidate.distanceThreshold = act.distance;
					candidate.engageFlags = act.flags;

					bb.engageTargets.Add(candidate);
				}
			}
		}

		private void BoostPriorityOfBlockingSettlements()
		{
			// For each colony or blockade target the path from my main colony's planet is walked,
			// and every target on a path node whose civ has a blocking structure there, blocked by
			// a civ other than mine, is raised to at least that target's priority.
			NavigationNode home = myCiv.GetMainColony().ColonizedPlanet;

			// first cycle finds who is being blocked
			foreach (EngageTarget et in bb.engageTargets) {
				if (et.type == EngageType.ColonyDestroy || et.type == EngageType.ColonyInvadeOrDestroy || et.type == EngageType.ColonyInvadeOnly || et.type == EngageType.Blockade) {
					List<NavigationNode> path = myCiv.universe.PlotPath(home, et.node, myCiv, true, true, false);

					foreach (NavigationNode n in path) {
						// boost blocking settlements along the path
						foreach (EngageTarget target in bb.engageTargets.Where(m => m.node == n)) {
							Settlement s = n.GetSettlementFrom(target.civ);

							if (s == null || !s.HaveBlockingStructure()) {
								continue;
							}
							if (s.Placement.Blocker == null || s.Placement.Blocker == myCiv) {
								continue;
							}
							
							if (target.priority < et.priority) {
								target.priority = et.priority;
							} 

							// The bias accumulates per crossing path: a blocker on the routes to
							// three colony targets gains 3.
							target.priorityBias += 1;
						}
					}
				}
			}

			bb.engageTargets = GetSortedEngageTargets(bb.engageTargets);
		}

		public void RefreshHoldWarDeclaration()
		{
			// The set is rebuilt from scratch: each known major civ is held unless my civ is
			// already at war with it or its diplomacy task reports RivalRejectedLastWarBailout.
			planner.player.blackboard.HoldWarDeclaration.Clear();

			foreach (MajorCivilization major in myCiv.GetKnownMajorCivilizations()) {
				bool addToBlackboard = true;
				if (planner.player.diplomacyPlanner.GetDiplomacyMajorCivTask(major).RivalRejectedLastWarBailout()) {
					addToBlackboard = false;
				}

				if (myCiv.diplomacy.AtWarWith(major)) {
					addToBlackboard = false;
				}

				if (addToBlackboard) {
					planner.player.blackboard.HoldWarDeclaration.Add(major);
				}
			}
		}

		// Main Loop.
		public override void Run()
		{
			fm = planner.player.fleetMan;

			// Reset the cache variables at the FleetManager before processing any Fleet
			fm.Reset();

			// aliasing variables for shorter code
			myCiv = planner.player.civilization;
			u = myCiv.universe;
			aw = planner.player.awareness;
			bb = planner.player.blackboard;

			// Stop if I don't know any Civilization I can engage
			if (aw.engageableCivs.Count == 0) {
				return;
			}

			// Refreshed before any attack decision so RunEngage and RunBombardInvade test this
			// turn's hold set.
			RefreshHoldWarDeclaration();

			// Outside the Start state targets are rebuilt and only in-place actions are taken; no
			// fleet is moved.
			if (planner.player.state != AIState.Start) {
				Client.UCPDebugLog("T_Engage::Run() != AIState.Start", "T_Engage");
				Stopwatch st = Client.UCPStartTimer();

				// Refreshes the list of enemies with targetable operations at the engagePositions field
				RefreshEngagePositions();

				Client.UCPEndTimer(st, "T_Engage::Run()::RefreshEngagePositions.1", "BasicTimings");

				// refresh
				st = Client.UCPStartTimer();

				// Builds the engage targets from the engage positions, nearby pirate colonies and enemy colonies
				BuildEngageTargets();

				Client.UCPEndTimer(st, "T_Engage::Run()::BuildEngageTargets.1", "BasicTimings");

				// process
				st = Client.UCPStartTimer();

				// Set priorities and biases for the targets
				ProcessEngageTargets();

				Client.UCPEndTimer(st, "T_Engage::Run()::ProcessEngageTargets.1", "BasicTimings");

				// execute
				st = Client.UCPStartTimer();

				// Executes necessary targets
				ExecuteEngageTargets();

				Client.UCPEndTimer(st, "T_Engage::Run()::ExecuteEngageTargets.1", "BasicTimings");

				st = Client.UCPStartTimer();
				return;
			}

			// In the Start state the full pipeline runs, with defensive moves issued before
			// MoveToEngageTargets assigns fleets to targets.
			Client.UCPDebugLog("T_Engage::Run()", "T_Engage");

			Stopwatch s = Client.UCPStartTimer();
			RefreshEngagePositions();
			Client.UCPEndTimer(s, "T_Engage::Run()::RefreshEngagePositions.2", "BasicTimings");

			s = Client.UCPStartTimer();
			BuildEngageTargets();
			Client.UCPEndTimer(s, "T_Engage::Run()::BuildEngageTargets.2", "BasicTimings");

			s = Client.UCPStartTimer();
			ProcessEngageTargets();
			Client.UCPEndTimer(s, "T_Engage::Run()::ProcessEngageTargets.2", "BasicTimings");

			// Send nearby fleets to defend back home
			s = Client.UCPStartTimer();
			DefendEmpire();
			Client.UCPEndTimer(s, "T_Engage::Run()::DefendEmpire.2", "BasicTimings");

			// Move fleets that are closer to defend
			s = Client.UCPStartTimer();
			MoveToDefend();
			Client.UCPEndTimer(s, "T_Engage::Run()::MoveToDefend.2", "BasicTimings");

			s = Client.UCPStartTimer();
			MoveToEngageTargets();
			Client.UCPEndTimer(s, "T_Engage::Run()::MoveToEngageTargets.2", "BasicTimings");

			s = Client.UCPStartTimer();
			// ExecuteEngageTargets runs last in both branches, after all move orders of this run
			// have been issued.
			ExecuteEngageTargets();
			Client.UCPEndTimer(s, "T_Engage::Run()::ExecuteEngageTargets.2", "BasicTimings");

		}
	}
}
