/*
 * Drives an AI player's expansion by settling new planets with colony ships and moving population
 * to weak colonies with civilian transports. Run takes the fleet manager into fm and resets it,
 * then runs the colony ship pass and then the civilian pass. The colony ship pass rebuilds the
 * blackboard's rating-sorted list of planets to colonize and queues colony ships at the colonies
 * that can deliver them soonest. It then sends free ships to targets by a direct move, an escorted
 * convoy, a request for assistance or colonizing on the spot. The civilian pass does the same for
 * underpopulated colonies listed on the blackboard. PlanetEntry and ColonyEntry status fields
 * record each outcome.
 */
namespace AI {
	using Backend;
	using Backend.Civilizations;
	using Backend.Core;
	using Backend.Fleets;
	using Backend.Galaxy;
	using Backend.Research;
	using Backend.Settlements;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using UnityEngine;

	[GameData]
	public partial class T_ColonizeWithinVicinity : Task {
		public int ETAlimitDELETED;

		/// <summary>
		/// Not serialized; Run assigns it at the start of every run, and SendConvoy and every move
		/// call in both handlers depend on that having happened.
		/// </summary>
		[NonSerialized]
		private FleetManager fm;

		/// <summary>
		/// Colonies whose population is at or above this value are never listed for migration in
		/// HandleCivilShips.
		/// </summary>
		private const int MINIMUM_POP_SUSTENTABILITY = 3;

		private const float PLANET_RATING_EARLY_GAME_THRESHOLD = 2f;

		private const float PERCENTAGE_OF_FLEET_FOR_ESCORTS = 0.3f;

		/// <summary>
		/// Caps existing plus queued colony ships: ordering starts only while the count is at most
		/// this and stops once a recount reaches it.
		/// </summary>
		private const int MAX_COLONY_SHIPS = 3;

		/// <summary>
		/// While true, HandleColonyShips may return after queuing production but before dispatching
		/// any ship; once cleared, nothing in this class sets it back.
		/// </summary>
		public bool FirstTimeWait = true;

		public T_ColonizeWithinVicinity() {

		}

		/// <summary>
		/// Returns the first known blueprint that can carry civilians and is not obsolete, or null
		/// when there is none.
		/// </summary>
		private ShipBlueprint GetCivilTransportBlueprint() {
			return planner.player.civilization.knownBlueprints.Where(s => s.CanTransportCivilians() && !s.IsObsolete()).FirstOrDefault();
		}

		/// <summary>
		/// Chooses the colony whose build time plus travel time to destination is lowest and queues
		/// one colony ship there; returns that colony, or null when no blueprint or no colony
		/// qualifies. Colonies with a non-positive production ETA or refused by the production
		/// manager are skipped. Starting at 100 means a total of 100 turns or more is never chosen:
		/// build 8 plus travel 5 (13) beats build 6 plus travel 9 (15).
		/// </summary>
		private Colony BuildColonyShip(Planet destination, List<Colony> colonies, ProductionPriority priority = ProductionPriority.Normal) {
			ShipBlueprint ucpCivilizationProblemChildreturn = planner.player.awareness.GetColonyShipBlueprint();
			if (ucpCivilizationProblemChildreturn == null) {
				return null;
			}
			int fewestTurns = 100;
			Colony colony = null;
			using (List<Colony>.Enumerator colonyEnumerator = colonies.GetEnumerator()) {
				while (colonyEnumerator.MoveNext()) {
					Colony current = colonyEnumerator.Current;
					int realProductionETA = current.GetRealProductionETA(ucpCivilizationProblemChildreturn);
					if (realProductionETA <= 0) {
						continue;
					}
					ProductionRequest productionRequest = new ProductionRequest(ucpCivilizationProblemChildreturn, ProductionTag.ColonyShip, priority, current);
					if (!planner.player.proMan.AllowProductionInColony(current, productionRequest)) {
						continue;
					}
					// Travel time runs along the path plotted from the colony's navigation node to
					// the destination, at the blueprint's travel speed.
					int totalTurns = realProductionETA + Fleet.GetETAatTravelSpeed(planner.player.civilization, planner.player.civilization.universe.PlotPath(current.GetCurrentNavigationNode(), destination, planner.player.civilization, false, false, true), ucpCivilizationProblemChildreturn.GetTravelSpeed());
					// Strict comparison keeps the earlier colony when two totals tie.
					if (fewestTurns <= totalTurns) {
						continue;
					}
					fewestTurns = totalTurns;
					colony = current;
				}
			}
			if (ucpCivilizationProblemChildreturn != null && colony != null) {
				planner.player.proMan.Request(ucpCivilizationProblemChildreturn, ProductionTag.ColonyShip, priority, colony);
				return colony;
			}
			return null;
		}

		/// <summary>
		/// Picks a colony the same way as BuildColonyShip, but over all of the player's colonies
		/// and for the civilian transport blueprint. The request is a race-specific production item
		/// rather than the bare blueprint.
		/// </summary>
		private void BuildCivilTransport(Planet destination, ProductionPriority priority = ProductionPriority.Low) {
			ShipBlueprint civilTransportBlueprint = GetCivilTransportBlueprint();
			if (civilTransportBlueprint == null) {
				return;
			}
			// Pairs the transport blueprint with the player's own race for the production request.
			ShipRaceProductionItem shipRaceProductionItem = new ShipRaceProductionItem(civilTransportBlueprint, SerializedData<RaceType>.Get(planner.player.civilization.race.key));
			int fewestTurns = 100;
			Colony colony = null;
			foreach (Colony current in planner.player.civilization.Colonies) {
				int realProductionETA = current.GetRealProductionETA(civilTransportBlueprint);
				if (realProductionETA <= 0) {
					continue;
				}
				ProductionRequest productionRequest = new ProductionRequest(civilTransportBlueprint, ProductionTag.ColonyShip, priority, current);
				if (!planner.player.proMan.AllowProductionInColony(current, productionRequest)) {
					continue;
				}
				int total = realProductionETA + Fleet.GetETAatTravelSpeed(planner.player.civilization, planner.player.civilization.universe.PlotPath(current.GetCurrentNavigationNode(), destination, planner.player.civilization, false, false, true), civilTransportBlueprint.GetTravelSpeed());
				if (fewestTurns <= total) {
					continue;
				}
				fewestTurns = total;
				colony = current;
			}
			if (civilTransportBlueprint != null && shipRaceProductionItem != null) {
				planner.player.proMan.Request(shipRaceProductionItem, ProductionTag.ColonyShip, priority, colony);
			}
		}

		/// <summary>
		/// True when the entry's rating is at least 70% of the home planet's rating; a home rating
		/// of 10 needs 7 or more. A null entry gives false, which covers an empty target list.
		/// </summary>
		private bool IsThereAGoodPlanetAvailable(PlanetEntry p) {
			if (p != null && p.rating >= planner.player.awareness.GetPlanetRating(planner.player.civilization.homePlanet, true) * 0.7f) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Escorts colonyShip from the node its fleet orbits with offensive, movable ships that fm
		/// lists there. Returns false when the fleet is not orbiting, fm has no valid list for that
		/// node, selection gives null, or the selected firepower is below requiredFP. With a
		/// requiredFP of zero, any non-null selection passes.
		/// </summary>
		private bool SendConvoy(float requiredFP, Ship colonyShip, NavigationNode destination) {
			Client.UCPDebugLog(string.Concat("T_ColonizeWithinVicinity :: SendConvoy() :: " + planner.player.civilization.Name, " :: ", destination.ToStringShort()), "T_ColonizeWithinVicinity");
			Fleet fleet = colonyShip.GetFleet();
			if (fleet.orbiting == null) {
				return false;
			}
			NavigationNode navigationNode = fleet.orbiting;
			if (!this.fm.shipsByNode.ContainsKey(navigationNode)) {
				return false;
			}
			ShipList item = this.fm.shipsByNode[navigationNode];
			if (!item.IsValid()) {
				return false;
			}
			ShipList shipLists = this.fm.GetSelectedShips(item, MoveType.Colonize, SelectFlags.EngageShips | SelectFlags.OffensiveOnly | SelectFlags.OnlyMovable, false);
			if (shipLists == null) {
				return false;
			}
			if (FleetCombatHelper.GetShipMilitaryFirepower(shipLists.ships, true, false) >= requiredFP) {
				// Trim is given twice the required firepower, so 40 required passes 80; the colony
				// ship then joins the escorts and they move together.
				shipLists = shipLists.Trim(requiredFP * 2f, null);
				shipLists.Add(colonyShip);
				this.fm.Move(shipLists, destination, MoveType.Colonize, MoveFlags.Report, SelectFlags.Direct, EngageType.None, 0f);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks the three best targets: if the civilization is gravity tolerant to any of them,
		/// nothing happens. Otherwise it requests the gravity generator application unless it is
		/// already known. With fewer than three targets nothing is requested, and the cast assumes
		/// a MajorCivilization.
		/// </summary>
		private void CheckGravityGeneratorRequest(List<PlanetEntry> targets) {
			if (targets == null || targets.Count < 3) {
				return;
			}
			bool item = true;
			for (int i = 0; i < 3; i++) {
				item = (this.planner.player.civilization as MajorCivilization).IsGravityTolerantToPlanet(targets[i].kpd.PlanetBase);
				if (item) {
					return;
				}
			}
			if (!(this.planner.player.civilization as MajorCivilization).research.knownApplications.Contains(SerializedData<TechApplication>.Get("techapp_gravity_generators"))) {
				this.planner.player.blackboard.RequestTechApplication(SerializedData<TechApplication>.Get("techapp_gravity_generators"));
			}
		}

		/// <summary>
		/// Counts only the known planets that are explored; the early-wait check compares this with
		/// 10.
		/// </summary>
		private int GetKnownPlanetCount() {
			int exploredCount = 0;
			foreach (KnownPlanetData knownPlanet in planner.player.civilization.GetKnownPlanets()) {
				if (knownPlanet.IsExplored()) {
					exploredCount++;
				}
			}
			return exploredCount;
		}

		/// <summary>
		/// Works in three phases: queuing colony ships for the top three targets, dispatching
		/// existing ships to targets, and ordering arrivals to colonize. Returns at once when there
		/// is no colony ship blueprint.
		/// </summary>
		private void HandleColonyShips() {
			float supportCostFactor;
			// Holds the monster or Orion nodes already logged, so each is logged once per call.
			HashSet<NavigationNode> navigationNodes = new HashSet<NavigationNode>();
			Client.UCPDebugLog("T_ColonizeWithinVicinity :: HandleColonyShips() :: " + planner.player.civilization.Name, "T_ColonizeWithinVicinity");
			ShipBlueprint colonyShipBlueprint = planner.player.awareness.GetColonyShipBlueprint();
			if (colonyShipBlueprint == null) {
				return;
			}
			List<Ship> colonyShips = planner.player.awareness.GetColonyShips();
			int freeColonyShipCount = colonyShips.Count<Ship>((Ship m) => {
				if (m.aiship.destination == null) {
					return true;
				}
				return m.aiship.destination.GetSettlement() != null;
			});
			bool assistanceRequested = false;
			// Rebuilt on every call from awareness and sorted by rating, best first; list keeps
			// the top three for production and the early-wait check.
			planner.player.blackboard.PlanetsToColonize = (
				from m in planner.player.awareness.GetPlanetsToColonize(null, 0)
				orderby m.rating descending
				select m).ToList<PlanetEntry>();
			List<PlanetEntry> list = planner.player.blackboard.PlanetsToColonize.Take<PlanetEntry>(3).ToList<PlanetEntry>();
			float hullLifeSupportBonus = 0f;
			// Sums the life-support bonus of the structures the hull adds on colonization,
			// counting only structures the civilization knows, matched by key. A sum of 1 or more
			// later lets food-poor planets be colonized.
			foreach (ColonyStructureType baseLifeSupportBonus in colonyShipBlueprint.hull.colonizationStructuresToAdd) {
				ColonyStructureType cst = baseLifeSupportBonus;
				if (!planner.player.civilization.knownStructures.Any<ColonyStructureType>((ColonyStructureType s) => s.key == cst.key)) {
					continue;
				}
				hullLifeSupportBonus += cst.baseLifeSupportBonus;
			}
			List<Colony> sourceColonies = planner.player.civilization.Colonies.ToList<Colony>();
			Colony colony = null;
			// Existing colony ships plus in-progress production requests whose blueprint uses the
			// current colony ship hull.
			int colonyShipCount = colonyShips.Count<Ship>() + Enumerable.Count<KeyValuePair<int, ProductionRequest>>(
				from p in planner.player.proMan.inProgress
				where p.Value != null && p.Value.Item != null && p.Value.Item is ShipBlueprint && (p.Value.Item as ShipBlueprint).hull != null && (p.Value.Item as ShipBlueprint).hull == colonyShipBlueprint.hull
				select p
			);
			// Production runs only while ships number fewer than the positive-rated targets and at
			// most MAX_COLONY_SHIPS; a count of exactly 3 still enters.
			if (list != null && colonyShipCount < Enumerable.Count<PlanetEntry>(
				from p in planner.player.blackboard.PlanetsToColonize
				where p.rating > 0f
				select p
			) && colonyShipCount <= MAX_COLONY_SHIPS) {
				// Mean rating over all known planets, used as the yardstick for each target.
				// Average throws on an empty sequence, so this relies on at least one known
				// planet.
				float averageRating = (
					from p in planner.player.civilization.GetKnownPlanets()
					select this.planner.player.awareness.GetPlanetRating(p.PlanetBase, true)).Average();
				foreach (PlanetEntry planetEntry in list) {
					float planetRating = this.planner.player.awareness.GetPlanetRating(planetEntry.kpd.PlanetBase, true);
					ProductionPriority productionPriority = ProductionPriority.High;
					float count = this.planner.player.civilization.Colonies.Count;
					float positiveTargetCount = Enumerable.Count<PlanetEntry>(
						from p in planner.player.blackboard.PlanetsToColonize
						where p.rating > 0f
						select p
					);
					// Shifts the personality value so 0.5 maps to zero; at exactly zero the score
					// is just the capped relative quality.
					float expansionist = (this.planner.player.civilization as MajorCivilization).personality.expansionist - 0.5f;
					// Quality relative to the average, capped at 2, so a planet rated three times
					// the average counts as 2.
					float relativeQuality = Mathf.Min(planetRating / averageRating, 2f);
					float score = relativeQuality;
					float curveSteepness = 7f;
					if (expansionist != 0f) {
						// A normalized exponential curve that reaches 1 at a relative quality of
						// 2. With expansionist 1 (shifted to 0.5) and quality 1: (1 − e^−1.75) /
						// (1 − e^−3.5) = 0.826 / 0.970 ≈ 0.85, so positive values lift middling
						// planets.
						score = (1f - Mathf.Exp(-expansionist * relativeQuality * curveSteepness / 2f)) / (1f - Mathf.Exp(-expansionist * curveSteepness));
						// Fleet support cost per colony divided by 10, clamped to 0.1–1; a cost of
						// 30 over 5 colonies gives 0.6. Blended 30/70 with the curve: (0.6·3 +
						// 0.85·7) / 10 ≈ 0.78, which is High.
						supportCostFactor = Mathf.Abs(this.planner.player.civilization.CalculateTotalFleetSupportCost() / count) / 10f;
						supportCostFactor = Mathf.Min(Mathf.Max(supportCostFactor, 0.1f), 1f);
						score = (supportCostFactor * 3f + score * 7f) / 10f;
					}
					// Bands: 0.9 or more is Top, 0.6 or more High, below 0.4 BelowNormal, anything
					// else Normal.
					if (score >= 0.9f) {
						productionPriority = ProductionPriority.Top;
					} else if (score >= 0.6f) {
						productionPriority = ProductionPriority.High;
					} else if (score < 0.4f) {
						productionPriority = ProductionPriority.BelowNormal;
					} else {
						productionPriority = ProductionPriority.Normal;
					}
					// Priority is worked out first, but targets rated zero or below get no ship.
					if (planetRating <= 0f) {
						continue;
					}
					colony = this.BuildColonyShip(planetEntry.kpd.PlanetBase, sourceColonies, productionPriority);
					if (colony == null) {
						continue;
					}
					// Removing the chosen colony gives each colony at most one colony ship order
					// per call.
					sourceColonies.Remove(colony);
					colonyShipCount = Enumerable.Count<Ship>(colonyShips);
					colonyShipCount += Enumerable.Count<KeyValuePair<int, ProductionRequest>>(
						from p in planner.player.proMan.inProgress
						where p.Value != null && p.Value.Item != null && p.Value.Item is ShipBlueprint && (p.Value.Item as ShipBlueprint).hull != null && (p.Value.Item as ShipBlueprint).hull == colonyShipBlueprint.hull
						select p
					);
					// The cap matches the entry condition above. Between them they keep
					// existing and queued colony ships near MAX_COLONY_SHIPS.
					if (colonyShipCount >= MAX_COLONY_SHIPS) {
						break;
					}
				}
			}
			// During the first 10 turns, with fewer than 10 explored planets and no top target at
			// 70% of the home rating, dispatch is skipped. The flag clears the first time any of
			// these fails.
			if (this.FirstTimeWait) {
				if (planner.player.civilization.universe.turn < 10 && this.GetKnownPlanetCount() < 10 && !this.IsThereAGoodPlanetAvailable(list.FirstOrDefault<PlanetEntry>())) {
					return;
				}
				this.FirstTimeWait = false;
			}
			this.CheckGravityGeneratorRequest(planner.player.blackboard.PlanetsToColonize);
			// Ships given a task in this call. The list also goes to ucpColonizeLocal, and every
			// ship in it is left out of the candidate lists below.
			List<Ship> ships = new List<Ship>();
			this.ucpColonizeLocal(ships, hullLifeSupportBonus);
			string name = "T_ColonizeWithinVicinity :: ucpColonizeLocal() :: completed";
			Client.UCPDebugLog(name, "T_ColonizeWithinVicinity");
			// Targets are taken in rating order; entries whose status is anything but NONE are
			// skipped.
			foreach (PlanetEntry planetEntry1 in 
				from p in planner.player.blackboard.PlanetsToColonize
				where p.rating > 0f
				select p) {
				if (planetEntry1.status != PlanetEntry.PlanetEntryStatus.NONE) {
					continue;
				}
				KnownPlanetData planetBase = planetEntry1.kpd;
				// Untasked colony ships, nearest first by predicted ETA to this planet.
				List<Ship> candidateShips = (
					from m in planner.player.awareness.GetColonyShips().Except<Ship>(ships)
					orderby m.GetFleet().AI_GetPredictedETAToNode(planetBase.PlanetBase, false)
					select m).ToList<Ship>();
				// With no free ship left, the remaining targets are not looked at.
				if (candidateShips.Count == 0) {
					break;
				}
				// When the food consumption perk is below 1, planets yielding under 1 food point
				// are skipped unless the hull's life-support bonus is at least 1.
				if ((float)planner.player.civilization.GetRacialPerkValue("perk_food_consumption_modifier") < 1f) {
					float totalProductionPoints = ProductionGrid.GetTotalProductionPoints(planetEntry1.kpd.PlanetBase, ProductionSquare.SquareType.Food, planner.player.civilization);
					if (totalProductionPoints < 1f && hullLifeSupportBonus < 1f) {
						continue;
					}
				}
				foreach (Ship ship in candidateShips) {
					Fleet fleet = ship.GetFleet();
					if (fleet == null) {
						continue;
					}
					NavigationNode navNode = planetBase.NavNode;
					// A ship already on a colonize move to another listed target, more than 10
					// turns from this planet, keeps its course while the target is not accepted;
					// it is only marked as tasked.
					if (Enumerable.FirstOrDefault<PlanetEntry>(
						from p in planner.player.blackboard.PlanetsToColonize
						where p.kpd.NavNode == ship.aiship.destination
						select p) != null && ship.aiship.moveCommand != null && ship.aiship.moveCommand.type == MoveType.Colonize && planetEntry1.status != PlanetEntry.PlanetEntryStatus.ACCEPTED && ship.aiship != null && ship.aiship.destination != null && ship.aiship.destination != navNode && fleet.AI_GetPredictedETAToNode(navNode, false) > 10) {
						ships.Add(ship);
					} else if (fleet.orbiting != navNode) {
						// Hostile firepower along the path decides between a direct move, a convoy
						// or an assistance request.
						float pathHostileFirepower = planner.player.awareness.GetPathHostileFirepower(fleet, navNode);
						Star star = navNode.GetStar();
						// Monster systems and Orion stars double the requirement, so 50 becomes
						// 100.
						if (star != null && (star.IsMonsterSystem() || star.isOrionStar)) {
							pathHostileFirepower = pathHostileFirepower * 2f;
							if (!navigationNodes.Contains(navNode)) {
								string ucpCivilizationProblemChildnavNode = string.Concat(string.Concat("T_ColonizeWithinVicinity :: HandleColonyShips :: " + planner.player.civilization.Name, " :: ", navNode.ToStringShort(), " :: FPNeeded+ = "), pathHostileFirepower.ToString());
								Client.UCPDebugLog(ucpCivilizationProblemChildnavNode, "T_ColonizeWithinVicinity");
								navigationNodes.Add(navNode);
							}
						}
						// With no hostiles the ship moves alone. If fm refuses, the target is
						// marked unreachable and the code still falls through to SendConvoy with a
						// requirement of zero.
						if (pathHostileFirepower == 0f) {
							if (this.fm.Move(new ShipList(ship), navNode, MoveType.Colonize, MoveFlags.Report, SelectFlags.ColonyShips, EngageType.None, 0f)) {
								ships.Add(ship);
								planner.player.awareness.extendedEmpire.Add(planetEntry1.kpd.HomeStar);
								planetEntry1.status = PlanetEntry.PlanetEntryStatus.ACCEPTED;
								break;
							} else {
								planetEntry1.status = PlanetEntry.PlanetEntryStatus.REJECTED_UNREACHABLE;
							}
						}
						if (this.SendConvoy(pathHostileFirepower, ship, navNode)) {
							ships.Add(ship);
							planner.player.awareness.extendedEmpire.Add(planetEntry1.kpd.HomeStar);
							planetEntry1.status = PlanetEntry.PlanetEntryStatus.ACCEPTED;
							break;
						}
						// Own firepower at the fleet's predicted position is subtracted to get the
						// shortfall: 100 hostile minus 60 own leaves 40, which a fleet rating of
						// 200 (limit 60) allows to be requested.
						pathHostileFirepower -= planner.player.fleetMan.GetOwnFirepowerAtNode(fleet.PredictedPosition);
						// Help is requested only when the shortfall is positive and below 30% of
						// the fleet rating, and only once per run, guarded by assistanceRequested.
						if (pathHostileFirepower > 0f && pathHostileFirepower < planner.player.civilization.GetFleetMilitaryRating() * 0.3f && !assistanceRequested) {
							planner.player.fleetMan.RequestAssistance(pathHostileFirepower, fleet.PredictedPosition, false);
							ships.Add(ship);
							planetEntry1.status = PlanetEntry.PlanetEntryStatus.AWAITING_ASSISTANCE;
							assistanceRequested = true;
							break;
						} else {
							// The target is rejected, but the next candidate ship is still tried
							// and may overwrite this status.
							planetEntry1.status = PlanetEntry.PlanetEntryStatus.REJECTED_ENEMIES_PRESENT;
						}
					} else if (fleet.orbiting == navNode) {
						planner.player.Send(new ActionColonize(ship, planetBase.PlanetBase));
						ships.Add(ship);
						planetEntry1.status = PlanetEntry.PlanetEntryStatus.COLONIZED;
						break;
					}
				}
			}
			// Any colony ship on a colonize move whose predicted ETA to its planet is zero is
			// ordered to colonize, whether or not it was tasked in this call.
			foreach (Ship arrivingShip in (
				from m in planner.player.awareness.GetColonyShips()
				where m.aiship.destination != null && m.aiship.destination is Planet && m.aiship.moveCommand != null && m.aiship.moveCommand.type == MoveType.Colonize && m.GetFleet().AI_GetPredictedETAToNode(m.aiship.destination, false) == 0
				select m).ToList<Ship>()) {
				planner.player.Send(new ActionColonize(arrivingShip, arrivingShip.aiship.destination as Planet));
			}
		}

		/// <summary>
		/// Rebuilds the migration list and queues one transport when ships are short. It then sends
		/// a transport to each listed colony, or unloads population when a transport already orbits
		/// it.
		/// </summary>
		private void HandleCivilShips() {
			// Cleared on every call, so entries and their statuses are rebuilt from the current
			// colonies.
			planner.player.blackboard.ColoniesToMigrate.Clear();
			foreach (Colony colony in 
				from c in planner.player.civilization.Colonies
				where !c.IsDeleted()
				select c) {
				// A colony is a migration target only if its population is below both a third of
				// its maximum and MINIMUM_POP_SUSTENTABILITY, and it is not already listed.
				if (colony.Population >= colony.MaxPopulation / 3 || colony.Population >= MINIMUM_POP_SUSTENTABILITY || Enumerable.FirstOrDefault<ColonyEntry>(
					from k in planner.player.blackboard.ColoniesToMigrate.Keys
					where k.colony == colony
					select k) != null) {
					continue;
				}
				ColonyEntry colonyEntry = new ColonyEntry() {
					colony = colony
				};
				// Normal priority when the colony grows more food than it eats, otherwise
				// BelowNormal.
				planner.player.blackboard.ColoniesToMigrate.Add(colonyEntry, (colony.GetFoodConsumption() < colony.GetFoodProduction() ? ProductionPriority.Normal : ProductionPriority.BelowNormal));
			}
			// MIGRATED entries are gathered first and removed afterwards, because removing keys
			// while enumerating them would throw.
			List<ColonyEntry> colonyEntries = new List<ColonyEntry>();
			foreach (ColonyEntry key in planner.player.blackboard.ColoniesToMigrate.Keys) {
				if (key.status != ColonyEntry.ColonyEntryStatus.MIGRATED) {
					continue;
				}
				colonyEntries.Add(key);
			}
			foreach (ColonyEntry colonyEntry1 in colonyEntries) {
				planner.player.blackboard.ColoniesToMigrate.Remove(colonyEntry1);
			}
			Colony colonizedPlanet = null;
			ProductionPriority productionPriority = ProductionPriority.Trivial;
			// The highest-priority entry gives the transport destination and its priority. The
			// count check matters because a default pair has a null key.
			if (planner.player.blackboard.ColoniesToMigrate.Count > 0) {
				colonizedPlanet = (
					from m in planner.player.blackboard.ColoniesToMigrate
					orderby m.Value descending
					select m).FirstOrDefault<KeyValuePair<ColonyEntry, ProductionPriority>>().Key.colony;
				ProductionPriority? value = (
					from m in planner.player.blackboard.ColoniesToMigrate
					orderby m.Value descending
					select m).FirstOrDefault<KeyValuePair<ColonyEntry, ProductionPriority>>().Value;
				if (value.HasValue) {
					productionPriority = value.Value;
				}
			}
			List<Ship> civilShips = planner.player.awareness.GetCivilShips();
			// A transport is idle when it has no destination or its destination is its current
			// node.
			bool hasIdleCivilShip = civilShips.Any<Ship>((Ship m) => {
				if (m.aiship.destination == null) {
					return true;
				}
				return m.aiship.destination == m.GetFleet().GetCurrentNavigationNode();
			});
			// A transport is queued only when there are fewer civil ships than entries and none is
			// idle; one busy ship with two entries triggers an order.
			if (colonizedPlanet != null && Enumerable.Count<Ship>(civilShips) < Enumerable.Count<KeyValuePair<ColonyEntry, ProductionPriority>>(planner.player.blackboard.ColoniesToMigrate) && !hasIdleCivilShip) {
				this.BuildCivilTransport(colonizedPlanet.ColonizedPlanet, productionPriority);
			}
			foreach (Ship civilShip in civilShips) {
				civilShip.GetFleet();
			}
			// Transports given a task in this call, left out of later candidate lists.
			List<Ship> ships = new List<Ship>();
			foreach (ColonyEntry current in planner.player.blackboard.ColoniesToMigrate.Keys) {
				Colony colony1 = current.colony;
				List<Ship> list = (
					from m in planner.player.awareness.GetCivilShips().Except<Ship>(ships)
					orderby m.GetFleet().AI_GetPredictedETAToNode(colony1.ColonizedPlanet, false)
					select m).ToList<Ship>();
				if (list.Count == 0) {
					current.status = ColonyEntry.ColonyEntryStatus.REJECTED_NO_CIVIL_SHIP;
				} else {
					bool handled = false;
					// When no ship handles the entry, these counts set its final status.
					int enemyBlockedCount = 0;
					int unreachableCount = 0;
					using (List<Ship>.Enumerator shipEnumerator = list.GetEnumerator()) {
						while (shipEnumerator.MoveNext()) {
							Ship ship = shipEnumerator.Current;
							Fleet fleet = ship.GetFleet();
							if (fleet == null) {
								continue;
							}
							NavigationNode currentNavigationNode = colony1.GetCurrentNavigationNode();
							if (fleet.orbiting != currentNavigationNode) {
								float pathHostileFirepower = planner.player.awareness.GetPathHostileFirepower(fleet, currentNavigationNode);
								// Hostiles stronger than 30% of the army value stop the search
								// over ships for this entry.
								if (pathHostileFirepower > planner.player.civilization.armyValue * 0.3f) {
									current.status = ColonyEntry.ColonyEntryStatus.REJECTED_ENEMIES_PRESENT;
									break;
								}
								// An omniscient civilization treats every node as in scanner
								// range.
								bool inScannerRange = (planner.player.civilization.IsOmniscient() ? true : currentNavigationNode.IsInScannerRange(planner.player.civilization));
								// An escort is needed when hostiles are known, or when none are
								// seen but the node is out of scanner range. In that case the
								// pirate civilization's current base firepower is assumed.
								if (pathHostileFirepower > 0f || (pathHostileFirepower == 0f && !inScannerRange)) {
									if (pathHostileFirepower == 0f) {
										pathHostileFirepower = planner.player.civilization.universe.GetPirateCivilization().GetCurrentBaseFP();
									}
									if (this.SendConvoy(pathHostileFirepower, ship, currentNavigationNode)) {
										ships.Add(ship);
										current.status = ColonyEntry.ColonyEntryStatus.ACCEPTED;
										handled = true;
										break;
									} else {
										// Same shortfall rule as for colony ships, but with no
										// once-per-call limit on assistance requests.
										pathHostileFirepower -= planner.player.fleetMan.GetOwnFirepowerAtNode(fleet.PredictedPosition);
										if (pathHostileFirepower > 0f && pathHostileFirepower < planner.player.civilization.GetFleetMilitaryRating() * 0.3f) {
											planner.player.fleetMan.RequestAssistance(pathHostileFirepower, fleet.PredictedPosition, false);
											ships.Add(ship);
											current.status = ColonyEntry.ColonyEntryStatus.AWAITING_ASSISTANCE;
											handled = true;
											break;
										} else {
											enemyBlockedCount++;
										}
									}
								} else {
									// Reached with a zero reading inside scanner range, which
									// moves the ship alone on a Migrate move; a negative reading
									// counts as unreachable.
									if (pathHostileFirepower == 0f) {
										this.fm.Move(new ShipList(ship), currentNavigationNode, MoveType.Migrate, MoveFlags.Report, SelectFlags.None, EngageType.None, 0f);
										ships.Add(ship);
										current.status = ColonyEntry.ColonyEntryStatus.ACCEPTED;
										handled = true;
										break;
									} else {
										unreachableCount++;
									}
								}
							} else if (fleet.orbiting == currentNavigationNode) {
								// A transport already orbiting unloads its population; the
								// MIGRATED entry is dropped on the next call.
								planner.player.Send(new ActionUnshipPopulation(colony1, fleet, ship));
								ships.Add(ship);
								current.status = ColonyEntry.ColonyEntryStatus.MIGRATED;
								handled = true;
								break;
							}
						}
					}
					if (handled) {
						continue;
					}
					// Enemy blocking takes precedence over unreachability; with neither, the entry
					// returns to NONE for the next run.
					if (enemyBlockedCount > 0) {
						current.status = ColonyEntry.ColonyEntryStatus.REJECTED_ENEMIES_PRESENT;
					} else if (unreachableCount > 0) {
						current.status = ColonyEntry.ColonyEntryStatus.REJECTED_UNREACHABLE;
					} else {
						current.status = ColonyEntry.ColonyEntryStatus.NONE;
					}
				}
			}
		}

		/// <summary>
		/// Sets fm and resets it once per run before either handler moves ships; colony ships are
		/// handled before civilian transports.
		/// </summary>
		public override void Run() {
			this.fm = planner.player.fleetMan;
			this.fm.Reset();
			this.HandleColonyShips();
			this.HandleCivilShips();
		}

		public override string ToString() {
			return "Colonize";
		}
	}
}
