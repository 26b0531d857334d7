/*
 * Answers a civilization's questions about its colonies, its science-victory buildings, its
 * tradeable resources and what it has explored, and raises the matching news and notifications.
 * Jump-node methods keep a fully connected set of this civilization's gates, add or remove them in
 * the galaxy map's navigation nodes and reroute fleets whose paths crossed a removed node.
 * Checksum support builds one descriptor shared by all civilizations, naming a field and the CS_
 * methods, and lists child objects to checksum in a fixed order. Shared star charts go through
 * ExploreByShareCharts, which hands each child node to OnSharedKnownData to merge it into
 * knownNavigationNodes. DeSerializeGlobalMapping sets the class's static tuning values from a YAML
 * mapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QiHe.Yaml.Grammar;
using System.Linq;
using UnityEngine;
using Backend.Core;

namespace Backend.Civilizations
{
	public abstract partial class Civilization : ObjectBase, Backend.Core.IActionHandler, IChecksum
	{
		/// <summary>
		/// True on the first colony building the structure; colonies in revolt are skipped.
		/// </summary>
		public bool IsBuildingStructure(Settlements.ColonyStructureType structure)
		{
			foreach (Settlements.Colony colony in colonies.Where(m => !m.IsInRevolt))
			{
				if (colony.IsBuildingStructure(structure)) return true;
			}
			return false;
		}

		/// <summary>
		/// A colony building the structure, or null.
		/// </summary>
		public Settlements.Colony IsBuildingStructureAt(string structureKey)
		{
			Settlements.ColonyStructureType structure = SerializedData<Settlements.ColonyStructureType>.Get(structureKey);
			// Returns the first colony not in revolt that is building the structure, or null if
			// there is none.
			return colonies.FirstOrDefault(m => !m.IsInRevolt && m.IsBuildingStructure(structure));
		}

		/// <summary>
		/// Reads otherThan.ID for each colony not in revolt, so otherThan must not be null whenever
		/// such a colony exists.
		/// </summary>
		public bool HasBuildableInQueue(string key, Settlements.Colony otherThan)
		{
			foreach (var colony in colonies.Where(m => !m.IsInRevolt))
			{
				if (colony.ID == otherThan.ID)
					continue;

				if (colony.HasBuildableInQueue(key))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Counts how many of the three keyed victory structures are built, so the result runs from
		/// 0 to 3.
		/// </summary>
		public int GetScienceBuildingCount()
		{
			var first = HasBuiltStructure("structure_scientific_victory_1");
			var second = HasBuiltStructure("structure_scientific_victory_2");
			var third = HasBuiltStructure("structure_scientific_victory_3");
			int count = 0;
			if (first) { ++count; }
			if (second) { ++count; }
			if (third) { ++count; }
			return count;
		}

		/// <summary>
		/// The first major civilization to reach a colony-count milestone (GNN) makes the news,
		/// with the colony that took it there.
		/// </summary>
		public void CheckGNNColoniesInPlanetsEvent(Settlements.Colony colony)
		{
			// The milestone is keyed by the current colony count; with 5 colonies it only fires if
			// GNN has a 5-colony achievement that nobody has claimed yet.
			int count = colonies.Count;
			if (!IsMajorCivilization() || !universe.gnn.HasAchievementFor(count) || universe.gnn.HasAnyoneAchieved(count))
				return;
			// Claiming the achievement before dispatching means any later civilization reaching
			// the same count finds HasAnyoneAchieved true and returns early.
			universe.gnn.Achieve(count);
			universe.gnn.triggered = true;
			GNNEvent.GNNEventContext gnnContext = new GNNEvent.GNNEventContext(this.race, null);
			gnnContext.SetColonyNameKey(colony.ColonizedPlanet.GetNameKey());
			gnnContext.SetColonyNameSuffixKey(colony.ColonizedPlanet.GetNameSuffixKey());
			gnnContext.SetNumberContext(count.ToString());
			// The achievement and triggered flag are recorded on server and client alike; only the
			// message is limited to non-server instances.
			if (!universe.IsServer)
				universe.DispatchMessage(new MessageGNNEvent(ID, new GNNEvent.GNNEventData(GNNEvent.GNN_EVENT_GROWTH, "random", gnnContext, -1)));
		}

		public void ScienceBuildingStarted(string buildingKey)
		{
			// First time first science building is started
			if (GetScienceBuildingCount() == 0 && !startedFirstSciVicBuilding)
			{
				startedFirstSciVicBuilding = true;
				this.universe.gnn.triggered = true;
				GNNEvent.GNNEventContext gnnContext = new GNNEvent.GNNEventContext(this.race, null);
				GNNEvent.GNNEventData gnnData = new GNNEvent.GNNEventData("gnn_event_science", "random", gnnContext, -1);
				// On a server the method returns here, so the third-building check below is not
				// reached in that call; the flag above is already set.
				if (this.universe.IsServer) return;
				this.universe.DispatchMessage(new MessageGNNEvent(ID, gnnData));
			}


			//// First time the third science building is started
			if (  GetScienceBuildingCount() == 2 && !startedThirdSciVicBuilding)
			{
				// Set before the loop, so it stays set even when the Orion civilization has no
				// fleets and no notification is made.
				startedThirdSciVicBuilding = true;

				// Only the first fleet of the Orion guardians is used; the loop exits after one
				// notification.
				foreach (Fleets.Fleet fleet in this.universe.GetOrionCivilization().fleets)
				{
					Notifications.NotificationType type =
						SerializedData<Notifications.NotificationType>.
						Get("notification_fleet_location");
					Notifications.NotificationGNNEvent notificationGNNEvent =
						new Notifications.NotificationGNNEvent(
							fleet.orbiting, type, new GNNEvent.GNNEventContext(this.race, null));
					notificationGNNEvent.priorityNumber = -1;
					this.universe.AppendNotification(notificationGNNEvent);
					this.universe.AnimPointOfInterest(fleet.orbiting);
					break;
				}
			}
		}

		public float GetMiniaturizationCostModifier(Fleets.ShipModule mod)
		{
			// Modules are matched by key. Decrease factors add up: miniaturizations of 0.1 and
			// 0.15 on the same module give 1 - 0.25 = 0.75. The result is not clamped.
			float decrease = knownMiniaturizations.Where(m =>  m.affectedModules.Any(a => a.key == mod.key)).Sum(s => s.costDecreaseFactor);
			return 1 - decrease;
		}
		public float GetMiniaturizationSpaceModifier(Fleets.ShipModule mod)
		{
			// Unlike the cost modifier, modules are matched here with Contains, the list's own
			// equality for ShipModule, not by key.
			float decrease = knownMiniaturizations.Where(m => m.affectedModules.Contains(mod)).Sum(s => s.spaceDecreaseFactor);
			return 1 - decrease;
		}
		public int GetKnownMajorCivilizationsCount()
		{
			int count = 0;
			// Counts the same relationships that GetKnownMajorCivilizations returns, without
			// building a list.
			foreach (Diplomacy.Relationship relation in diplomacy.relationships.Values)
			{
				if ( !relation.target.IsMajorCivilization() ) continue;
				count++;
			}
			return count;
		}

		public List<MajorCivilization> GetKnownMajorCivilizations()
		{	
			return diplomacy.relationships.Values.Where(r => r.target.IsMajorCivilization()).Select(m => m.target).ToList();
		}
		public List<MajorCivilization> GetKnownMajorCivilizationsAliveOnly()
		{
			var knownCivilizations = new List<MajorCivilization>();
			var knownMajorCivs = GetKnownMajorCivilizations();
			
			for (var i = 0; i < knownMajorCivs.Count(); i++) {
				// Keeps only known major civilizations that are still alive, in relationship
				// order.
				if (knownMajorCivs[i].IsAlive) {
					knownCivilizations.Add(knownMajorCivs[i]);
				}
			}
			return knownCivilizations;
		}
		public List<MajorCivilization> GetMajorHostilesCivilizations()
		{
			// Hostility is checked from the target's side (target.IsHostileTo(this)) and only
			// among civilizations this one has a relationship with.
			return diplomacy.relationships.Values.Where
				(r => r.target.IsMajorCivilization() && r.target.IsHostileTo(this))
				.Select(m => m.target).ToList();
		}

		public List<Civilization> GetHostilesCivilizations()
		{
			// Covers every civilization in the universe, known or not, and checks hostility from
			// this civilization's side.
			return universe.Civilizations.Where(m => this.IsHostileTo(m)).ToList();
		}

		public bool HasTradeableResource(Galaxy.PlanetaryResourceType resource)
		{
			return GetTradeableResourceCount(resource) > 0;
		}

		public int GetTradeableResourceCount(Galaxy.PlanetaryResourceType resource)
		{
			// Net holding: producing 3, importing 1 and exporting 2 gives 2.
			return GetRawTradeableResourceProduction(resource) + GetTradeableResourceImports(resource) - GetTradeableResourceExports(resource);
		}

		public int GetAvailableTradeableResourceForTrading(Galaxy.PlanetaryResourceType resource)
		{
			// Imports are left out, so only this civilization's own production, less what it
			// already exports, can be offered in a deal.
			return GetRawTradeableResourceProduction(resource) - GetTradeableResourceExports(resource);
		}
		
		public int GetRawTradeableResourceProduction(Galaxy.PlanetaryResourceType resource)
		{
			int count = 0;
			foreach (var colony in Colonies)
			{
				// A blockaded colony contributes none of its planet's resources.
				if (colony.ColonizedPlanet.TradeableResources.ContainsKey(resource) && !colony.IsBlockaded)
				{
					count += colony.ColonizedPlanet.TradeableResources[resource];
				}
			}

			foreach (var development in this.developments)
			{
				// A development counts only if it sits on a planet that has the resource, is not
				// blockaded, and has at least one structure able to extract resources.
				if (development.Placement is Galaxy.Planet && ((Galaxy.Planet)development.Placement).TradeableResources.ContainsKey(resource)
				    && !development.IsBlockaded)
				{
					if (development.structures.Where(t => t.canExtractResources).Count() > 0)
					{
						count += ((Galaxy.Planet)development.Placement).TradeableResources[resource];
					}
				}
			}

			return count;
		}

		public int GetTradeableResourceExports(Galaxy.PlanetaryResourceType resource)
		{
			// Sums the amounts of every active resource-exchange deal item, across all
			// relationships, that this civilization sends.
			return diplomacy.relationships.Values.SelectMany(m => m.GetActiveDealItems())
				.Where(m => m is Diplomacy.TradeableResourceExchange && m.fromID == ID && (m as Diplomacy.TradeableResourceExchange).resource == resource).Sum(m => (m as Diplomacy.TradeableResourceExchange).amount);
		}

		public int GetTradeableResourceImports(Galaxy.PlanetaryResourceType resource)
		{
			// Same sum as for exports, but for items this civilization receives.
			return diplomacy.relationships.Values.SelectMany(m => m.GetActiveDealItems())
				.Where(m => m is Diplomacy.TradeableResourceExchange && m.toID == ID && (m as Diplomacy.TradeableResourceExchange).resource == resource).Sum(m => (m as Diplomacy.TradeableResourceExchange).amount);
		}

		public float GetTradeableResourceCostModifier(Fleets.ShipModule shipModule)
		{
			// The discount needs both a required resource on the module and a positive net count
			// of it held by this civilization.
			if (shipModule.requiredResource != null && this.HasTradeableResource(shipModule.requiredResource))
			{
				return Fleets.ShipModule.TRADEABLE_RESOURCE_COST_MODIFIER;
			}

			return 1.0f;
		}

		public float GetTradeableResourceCostModifier(Fleets.ShipModule shipModule, Galaxy.PlanetaryResourceType resource)
		{
			// This overload only checks that the module requires the given resource; it does not
			// check whether the civilization holds it.
			if (shipModule.requiredResource != null && shipModule.requiredResource == resource)
			{
				return Fleets.ShipModule.TRADEABLE_RESOURCE_COST_MODIFIER;
			}

			return 1.0f;
		}

		public void AddJumpNode(Galaxy.NavigationNode node)
		{
			// Links the new node to every gate already listed, so this civilization's jump nodes
			// stay fully connected to each other.
			foreach (Galaxy.NavigationNode otherNode in jumpNodes)
			{
				Galaxy.NavigationNode.ConnectNodes(otherNode, node);
			}

			Galaxy.GalaxyMap map = this.universe.nodePathFinder.graph as Galaxy.GalaxyMap;
			// The map and the jumpNodes list each get the node once, even if it is added again.
			if ( !map.navigationNodes.Contains(node))
			{
				map.navigationNodes.Add(node);
			}

			if ( !jumpNodes.Contains(node))
			{
				jumpNodes.Add(node);
			}
		}
		public void RemoveJumpNode(Galaxy.NavigationNode node, List<Fleets.Fleet> attackers = null)
		{
			// Removing the node from the list first keeps the loop from disconnecting the node
			// from itself.
			jumpNodes.Remove(node);
			foreach (Galaxy.NavigationNode otherNode in jumpNodes)
			{
				Galaxy.NavigationNode.DisconnectNodes(otherNode, node);
			}

			Galaxy.GalaxyMap map = (this.universe.nodePathFinder.graph as Galaxy.GalaxyMap);
			map.navigationNodes.Remove(node);

			// Only the first attacker, if any, is passed on with the redirect.
			if (attackers != null && attackers.Count > 0)
			{
				RefreshFleetsTravelingWithJumpNode(node, attackers[0]);
			}
			else
			{
				RefreshFleetsTravelingWithJumpNode(node, null);
			}
		}

		public void RefreshFleetsTravelingWithJumpNode(Galaxy.NavigationNode node, Fleets.Fleet attacker)
		{
			foreach (Fleets.Fleet fleet in this.fleets)
			{
				if (fleet.travelPath.Contains(node))
				{
					if (fleet.orbiting == null)
					{
						// A fleet between nodes keeps just its current leg: with path [A,B,C,D]
						// and lastPathNodeIndex 1 the path becomes [B,C] with index 0.
						Galaxy.NavigationNode nextNode = fleet.travelPath[fleet.lastPathNodeIndex + 1];
						Galaxy.NavigationNode lastNode = fleet.travelPath[fleet.lastPathNodeIndex];
						fleet.travelPath.Clear();
						fleet.travelPath.Add(lastNode);
						fleet.lastPathNodeIndex = 0;
						fleet.travelPath.Add(nextNode);
						// FTL use is decided again from the next destination; without one it is
						// off.
						fleet.useFTLEngines = fleet.NextDestination == null ? false : fleet.IsInterstellarTarget(fleet.NextDestination);
						fleet.automaticPathActive = true;
						this.universe.DispatchMessage(new global::MessageOnFleetRedirect(fleet, node, attacker));
					}
					else
					{
						// A fleet in orbit drops its whole path; both cases send the same redirect
						// message with the removed node.
						fleet.travelPath.Clear();
						this.universe.DispatchMessage(new global::MessageOnFleetRedirect(fleet, node, attacker));
					}
				}
			}
		}

		public bool HasOpenBordersWith(Civilization target)
		{
			// No relationship with the target means no open borders.
			Diplomacy.Relationship r = GetRelationshipWith(target);
			if (r == null)
			{
				return false;
			}

			return r.HasOpenBorders();
		}

		/// <summary>
		/// Checks go from cheapest to most specific; the first two return true without testing
		/// whether the fleet can reach the star.
		/// </summary>
		public bool IsUsefulToExploreStar(Fleets.Fleet f, Galaxy.Star target)
		{
			// The given star does have connections left to explore
			if (target.HasAllConnectionsDiscoveredBy(this) == false)
				return true;

			// Deep scanner researched
			if (HasAchievement("techachievement_deep_scanner"))
				return true;

			List<Galaxy.Planet> planets = target.GetPlanets();

			// A star with no planets is worth visiting only while the star itself is unexplored.
			if (planets.Count == 0)
				return target.WasExploredBy(this) == false && f.CanTravelTo(target, false);

			// A planet is worth visiting only if it is unexplored, reachable and shows no hostile
			// firepower to this civilization.
			foreach (Galaxy.Planet p in planets)
			{
				// Planet haven't been explored by this civ
				if (p != null &&
					p.WasExploredBy(this) == false &&
					f.CanTravelTo(p, false) &&
					p.GetMaxHostileFirepower(this) == 0)
				{
					return true;
				}
			}

			// Star itself hasn't been explored by this civ
			if (target.WasExploredBy(this) == false &&
				f.CanTravelTo(target, false))
			{
				return true;
			}
			return false;
		}

		public Galaxy.PlanetBiomeType GetRacialBiome() {
			// The racial perk value is cast straight to the biome enum.
			Galaxy.PlanetBiomeType toReturn = (Galaxy.PlanetBiomeType)GetRacialPerkValue("perk_homeworld_biome");
			
			return toReturn;
		}

		/// <summary>
		/// Empty virtual hook; the base civilization ignores achievement events.
		/// </summary>
		public virtual void OnAchievementEvent(Achievements.AchievementEventType achievementEventType, int quantity = 1)
		{
			return;
		}

		/// <summary>
		/// Empty virtual hook; the base civilization does nothing when a colony is lost.
		/// </summary>
		public virtual void OnCivilizationLostColony(Civilization civilization, Settlements.Colony colony, Settlements.Settlement.LostReason reason, List<Fleets.Fleet> attackerFleets)
		{
			return;
		}

		public Telemetry.TelemetryEvent GetTelemetryClientEventResearchCompleted(Research.Technology technology, int branch)
		{
			// Events are built only for the local player's own civilization; otherwise, or if
			// Telemetry gives no event, null is returned.
			if ( this.universe.GetLocalPlayerID() <= 0 )
				return null;

			if ( this.ID != this.universe.GetLocalCivID())
				return null;

			var evt = Telemetry.CreateTelemetryEvent("ResearchCompleted");
			if (evt == null)
				return null;

			var is_debug = false;

			evt.Add("game_id", Backend.Core.Client.Get().GetGameID());

			string player_race_key = this.race.key;
			// Custom races report their stereotype, not their own key.
			if (this.race.isCustom) {
				player_race_key = this.race.stereotype;
			}
			evt.Add("player_race_key", player_race_key);
			evt.Add("is_custom_race", this.race.isCustom);
			evt.Add("is_artificial_intelligence", this.IsAIControlled());
			evt.Add("turn_number", this.universe.turn);
			evt.Add("is_debug", is_debug);

			evt.Add("technology_key", technology.key);
			evt.Add("branch_idx", branch);

			// unlock_order is the number of completed technologies at the time of the call, or 0
			// when research data is missing.
			int count = 0;
			if (this.research != null && this.research.completedResearch != null)
			{
				count = this.research.completedResearch.Count;
			}

			evt.Add("unlock_order", count);
			evt.Add("tier", technology.x);
			evt.Add("path", technology.y);

			return evt;
		}

		public CheckSum GetChecksumObject()
		{
			// The descriptor is built on first call and kept in a static, so every civilization
			// shares the same object. The strings match the field and CS_ method names in this
			// class, so renaming one of those members means updating its string here.
			if (Civilization.checksum == null)
			{
				Civilization.checksum = new CheckSum();
				Civilization.checksum.AddField(this, "billionCredits");
				Civilization.checksum.AddMethod(this, "CS_GetRaceID");
				Civilization.checksum.AddMethod(this, "CS_FleetCount");
				Civilization.checksum.AddMethod(this, "CS_ColoniesCount");
				Civilization.checksum.AddMethod(this, "CS_DevelopmentsCount");
				Civilization.checksum.AddMethod(this, "CS_CurrentResearchedValue");
				Civilization.checksum.AddMethod(this, "CS_TotalPopulation");
				Civilization.checksum.AddMethod(this, "CS_FleetMilitaryRating");
				Civilization.checksum.AddMethod(this, "CS_ColonyMilitaryRating");
				Civilization.checksum.AddMethod(this, "CS_GroundArmy");
				Civilization.checksum.AddMethod(this, "CS_BuildingValue");
				Civilization.checksum.AddMethod(this, "CS_KnownShipModules");
				Civilization.checksum.AddMethod(this, "CS_KnownNodesCount");
				Civilization.checksum.AddMethod(this, "CS_ClaimedStars");
			}

			return Civilization.checksum;
		}

		public int CS_GetRaceID()
		{
			return this.race.dataID;
		}

		public int CS_FleetCount()
		{
			return this.fleets.Count;
		}

		public int CS_ColoniesCount()
		{
			return this.colonies.Count;
		}

		public int CS_DevelopmentsCount()
		{
			return this.developments.Count;
		}

		public int CS_CurrentResearchedValue()
		{
			return this.research.GetCurrentResearchedValue();
		}

		public int CS_TotalPopulation()
		{
			// The int casts in these CS_ methods drop any fractional part before the value enters
			// the checksum.
			return (int)this.GetTotalPopulation();
		}

		public int CS_FleetMilitaryRating()
		{
			return (int)this.GetFleetMilitaryRating();
		}

		public int CS_ColonyMilitaryRating()
		{
			return (int)this.GetColonyMilitaryRating();
		}

		public int CS_GroundArmy()
		{
			return this.GetTotalMarines();
		}

		public int CS_BuildingValue()
		{
			return (int)this.GetTotalBuildingValue();
		}

		public int CS_KnownNodesCount()
		{
			return this.knownNavigationNodes.Count;
		}

		public int CS_ClaimedStars()
		{
			return this.claimedStars.Count;
		}

		public int CS_KnownShipModules()
		{
			// Summing data IDs gives the same total whatever order the modules are in.
			int shipModCSum = 0;
			foreach ( Fleets.ShipModule shipMod in this.knownShipModules)
			{
				shipModCSum += shipMod.dataID;
			}

			return shipModCSum;
		}

		public List<IChecksum> GetSubChecksums()
		{
			// Children are added in a fixed order: research, diplomacy, fleets, blueprints,
			// colonies, developments, claimed stars.
			List<IChecksum> subChecksums = new List<IChecksum>();

			subChecksums.Add(research);
			subChecksums.Add(diplomacy);

			foreach (Fleets.Fleet fleet in fleets)
			{
				subChecksums.Add(fleet);
			}

			foreach (Fleets.ShipBlueprint bp in this.knownBlueprints)
			{
				subChecksums.Add(bp);
			}

			foreach (Settlements.Colony colony in colonies)
			{
				subChecksums.Add(colony);
			}

			foreach (Settlements.NodeDevelopment development in developments)
			{
				subChecksums.Add(development);
			}

			foreach (Galaxy.Star claimedStar in claimedStars)
			{
				subChecksums.Add(claimedStar);
			}

			return subChecksums;
		}

		public string GetChecksumName()
		{
			return StringEnrichment.Format("Civilization:{0}", this.Name);
		}

		public static void DeSerializeGlobalMapping(Mapping source)
		{
			// A null mapping is logged as an error and leaves all statics unchanged.
			if (source == null)
			{
				Debug.LogError("Unable to deserialize null mapping");
				return;
			}

			foreach (MappingEntry entry in source.Entries)
			{
				// Each key is expected to be a scalar; each known key overwrites one static value,
				// and an unknown key only logs a warning.
				switch (((Scalar)entry.Key).Text)
				{
					case "COLONY_UPKEEP_MIN":
						COLONY_UPKEEP_MIN = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "COLONY_UPKEEP_FACTOR":
						COLONY_UPKEEP_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "STARBASE_UPKEEP_MIN":
						STARBASE_UPKEEP_MIN = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "STARBASE_UPKEEP_FACTOR":
						STARBASE_UPKEEP_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "UPKEEP_LOGARITMIC_BASE":
						UPKEEP_LOGARITMIC_BASE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "PERK_MAX_SCORE":
						PERK_MAX_SCORE = Utils.ParseInt(entry.Value.ToString(), 0);
						break;
					case "JUMP_GATE_TRAVEL_FACTOR":
						JUMP_GATE_TRAVEL_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SCRAP_SHIP_VALUE_FACTOR":
						SCRAP_SHIP_VALUE_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SCRAP_STRUCTURE_VALUE_FACTOR":
						SCRAP_STRUCTURE_VALUE_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "PRODUCTION_GEO_FACTOR":
						// These two keys read the value as a scalar's text, while the others use
						// the value's ToString.
						PRODUCTION_GEO_FACTOR = Utils.ParseFloat(((Scalar)entry.Value).Text);
						break;
					case "BASE_FLEET_SUPPORT":
						BASE_FLEET_SUPPORT = Utils.ParseFloat(((Scalar)entry.Value).Text);
						break;
					case "PLAYER_BLUEPRINT_TEMPLATES":
						// Each sequence entry is looked up as a blueprint-template key, replacing
						// the whole list.
						PLAYER_BLUEPRINT_TEMPLATES = ((Sequence)entry.Value).Entries.Select( e => SerializedData<Backend.Fleets.ShipBlueprintTemplate>.Get(e.ToString())).ToList();
						break;
					case "AUTO_EXPLORE_HOMESTAR":
						AUTO_EXPLORE_HOMESTAR = Utils.ParseInt(entry.Value.ToString(), 1);
						break;
					default:
						Debug.LogWarning("Unknown field " + ((Scalar)entry.Key).Text);
						break;
				}
			}
		}

		public bool HasExploredEverything()
		{
			// Reads the universe from the client, not this.universe.
			Backend.Core.Universe u = Backend.Core.Client.GetUniverse();
			// If this civilization knows fewer stars than exist, the result is false without any
			// per-star checks.
			if (u.Stars.Count != this.KnownStarsCount)
			{
				return false;
			}

			foreach (Backend.Galaxy.Star star in u.Stars)
			{
				if (!star.WasExploredBy(this))
				{
					return false;
				}

				List<Backend.Galaxy.Planet> planets = star.GetPlanets();
				foreach (Backend.Galaxy.Planet planet in planets)
				{
					if (!planet.WasExploredBy(this))
					{
						return false;
					}
				}
			}

			return true;
		}
		
		public virtual void OnSettlementDataChanged(KnownNodeData updatedNode) { }

		public virtual void ReportCivilizationDestroyed(Civilization destroyedCiv)
		{
			foreach(var knownNode in this.knownNavigationNodes)
			{
				
				KnownNodeData knownNodeData = knownNode.Value;

				// Only nodes whose known settlement belongs to the destroyed civilization are
				// touched.
				if ( !knownNodeData.HasSettlement() )
					continue;

				if ( knownNodeData.KnownSettlement.Owner.ID != destroyedCiv.ID ) 
					continue;

				KnownPlanetData knownPlanetData = knownNodeData as KnownPlanetData;
				// A known colony in revolt keeps its settlement data.
				if ( knownPlanetData != null && knownPlanetData.HasColony && knownPlanetData.ColonyData.IsInRevolt )
				{
					continue;
				}

				// Clears the remembered settlement and announces the change as a new detection.
				knownNodeData.RefreshSettlement(null, true);
				this.universe.DispatchMessage(new Backend.MessageOnNodeDetection(this, knownNodeData.NodeBase, null));
			}
		}

		public virtual void ForceNodeDetection(Galaxy.NavigationNode node)
		{
			// Only nodes this civilization already knows are refreshed; unknown nodes are ignored.
			KnownNodeData knownData = Get<KnownNodeData>(node.ID);
			if (knownData != null)
			{
				knownData.Refresh();
				knownData.RefreshSettlement(node.GetSettlement(), true);
				this.universe.DispatchMessage(new Backend.MessageOnNodeDetection(this, node));
			}
		}
	    public string GetStarSystemNameWhenDestroyed()
	    {
	        return starSystemNameWhenDestroyed;
	    }

	    public void ExploreByShareCharts(MajorCivilization from, IEnumerable<Galaxy.Star> sharedStars)
		{
			int newDataCount = 0;
			// Held true only while the shared stars are processed, so code reached from this loop
			// can tell a share-charts pass is running.
			exploringByShareCharts = true;

			foreach (Galaxy.Star star in sharedStars)
			{
				// Explore itself (star and planets are unexplored)
				star.Explore(null, this);

				// Explore connections
				foreach (Galaxy.NavigationNode node in star.Childs)
				{
					KnownNodeData knownSrc = from.GetKnownNode(node.ID);
					
					if (knownSrc == null)
						continue;

					// newDataCount counts the child nodes that OnSharedKnownData reports as new or
					// replaced; the notification shows that number.
					if (OnSharedKnownData(knownSrc))
					{
						++newDataCount;
					}
				}
			}

			exploringByShareCharts = false;
			
			AppendNotification(new NotificationScripted(SerializedData<Notifications.NotificationType>.Get("notification_share_charts"), null, new[] { newDataCount.ToString() }));
			// Visibility is updated once, after all shared stars are merged.
			UpdateOverallVisibility();
		}

		protected bool OnSharedKnownData(KnownNodeData knownSrc)
		{
			// Returns true when the node is new to this civilization or its data was replaced by
			// the source's; false when existing data was kept.
			KnownNodeData known = GetKnownNode(knownSrc.ID);
			if (known != null)
			{
				KnownNodeData newKnown = null;
				
				bool replacedBecauseSame = false;
				// Replace known data if source is explored and data is fresher
				if (knownSrc.IsExplored())
				{
					// The source wins if ours is unexplored or the source was refreshed later:
					// source turn 40 against ours 35 replaces it.
					if(!known.IsExplored() || knownSrc.LastRefreshTurn > known.LastRefreshTurn)
					{
						newKnown = knownSrc.DeepCopy();
						newKnown.ChangeOwner(this);
						replacedBecauseSame = true;
					}
				}
				
				// If known data wasn't assigned above, assign known to newKnown
				if ( newKnown == null )
				{
					newKnown = known;
				}
				
				// If newKnown is explored and in scanner range, refresh settlement
				Galaxy.NavigationNode node = this.universe.GetObject<Galaxy.NavigationNode>(knownSrc.ID);
				// Settlement data comes from the live node only when explored and within this
				// civilization's scanner range; otherwise the settlement this civilization already
				// knew is carried over, even onto a replacement copy.
				if ( newKnown.IsExplored() && node.IsInScannerRange(this)  )
				{
					newKnown.RefreshSettlement(node.GetSettlement(), true);
				}
				else
				{
					newKnown.CloneSettlement(known.KnownSettlement);
				}

				node.Discover(null, this);
				// Stored whether replaced or not, so the refreshed settlement is kept either way.
				knownNavigationNodes[knownSrc.ID] = newKnown;

				if (replacedBecauseSame)
				{
					node.ExploreByShare(this);
					this.universe.DispatchMessage(new Backend.MessageOnNodeDetection(this, node));
				}
	
				return replacedBecauseSame;
			}
			// An unknown node is adopted as a deep copy re-owned to this civilization.
			KnownNodeData newKnownNode = knownSrc.DeepCopy();
			Galaxy.NavigationNode nodeData = this.universe.GetObject<Galaxy.NavigationNode>(knownSrc.ID);
			newKnownNode.ChangeOwner(this);
			// refresh settlement in case new owner
			if (newKnownNode.IsExplored() && nodeData.IsInScannerRange(this) )
			{
				newKnownNode.RefreshSettlement(nodeData.GetSettlement(), true);
			}
			else
			{
				// Out of scanner range or unexplored, the copied node starts with no known
				// settlement.
				newKnownNode.RefreshSettlement(null, true);
			}
			nodeData.DiscoverByShare(this);
			OnNavigationNodeDiscoveredByShareCharts(nodeData, newKnownNode);
			knownNavigationNodes[knownSrc.ID] = newKnownNode;
			nodeData.ExploreByShare(this);

			this.universe.DispatchMessage(new Backend.MessageOnNodeDetection(this, nodeData));
			return true;
		}
		
		protected virtual void ProcessFoiledMissions()	{ /* We need to do nothing for PC since foiled missions are only meant for AI. We need this due to shared charts between AI and PC.*/ }

		public bool IsAIControlled()
		{
			// A civilization with no player counts as AI controlled.
			return (player == null || player.IsAIPlayer());
		}

		public bool IsAutomaticPlay()
		{
			return (player != null && player.automaticPlay);
		}

		public bool HasAIPlayer()
		{
			// Also needs an AI player registered for this civilization in the universe.
			return IsAIControlled() && universe.GetAIPlayerFor(this) != null;
		}
	}
}
