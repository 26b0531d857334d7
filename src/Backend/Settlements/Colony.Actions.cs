/*
 * Handles a colony's player-issued actions, its production queue and what happens when it loses a
 * structure. RunAction first checks that the sender owns the colony, then dispatches by action
 * type. Most cases refuse changes while the colony is in revolt; the rest call the queue methods
 * here (QueueProduction, CancelProduction, ReorderProduction, RepeatProduction, BuyProduction) and
 * then send refresh messages through the universe. The productionBought flag, set by
 * BuyProduction, is shared state that pins the item at queue index 0: cancel, reorder and clear
 * all leave that slot alone while it is set. DemolishStructure, reached directly or through
 * sabotage, undoes a structure's effects on biome, tile bonuses, population, missions and the
 * owner, and removes the settlement once it has neither population nor structures.
 */
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Galaxy;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backend.Settlements
{
	public partial class Colony : Settlement, Leader.IAssignment
	{
		/// <summary>
		/// Checks that the structure belongs to this colony and lets the base class remove it. It
		/// then reverses the side effects in this order: capitol and administration rules, biome
		/// reversion, tile bonuses, grid and population, worker output, growth points, scanner
		/// range and espionage missions. Last, it either destroys the emptied settlement or sends
		/// refresh messages. Several steps are skipped when the reason is
		/// LostReason.PlanetDestroyed.
		/// </summary>
		protected override void DemolishStructure(string structureKey, LostReason reason, Civilization remover, List<Fleet> attackers, RandomEvents.RandomEventBase randomEvent)
		{
			Colony settlement = this;
			ColonyStructureType a = SerializedData<ColonyStructureType>.Get(structureKey);
			if (!structures.Contains(a))
			{
				// A key that is not among this colony's structures only logs a warning; nothing is
				// removed or refreshed.
				universe.ReportWarning("Trying to demolish a structure that doesn't belong to this settlement: " + structureKey);
				return;
			}
			base.DemolishStructure(structureKey, reason, remover, attackers, randomEvent);
			if (a.key.Equals("structure_capitol"))
			{
				// Losing the capitol clears the owner's capital and kills every leader of the
				// owner that has no post assigned. The ToList copy means the loop walks a separate
				// list rather than Owner.Leaders itself while leaders are killed.
				base.Owner.CapitalColony = null;
				List<Leader> list = base.Owner.Leaders.Where(l => !l.HasPostAssigned).ToList();
				foreach (Leader leader in list)
				{
					universe.KillLeader(leader, new MessageOnLeaderKilled.CapitolLostReason(reason));
				}
			}
			if (a.key.Equals("structure_interplanetary_administration"))
			{
				// When the administration is lost, the owner's colonies at this star that are
				// currently running the export project have it cancelled from the queue head.
				// After that, system food is rebalanced and this owner's traffic at the star is
				// removed.
				IEnumerable<Colony> colonies = ColonizedPlanet.homeStar.GetColonies(base.Owner);
				foreach (Colony systemColony in colonies)
				{
					if (systemColony.GetCurrentProductionBuildable() != null && systemColony.GetCurrentProductionBuildable().GetIdentifierAsString().Equals("colonyproject_export"))
					{
						systemColony.CancelProduction(0);
					}
				}
				base.Owner.BalanceSystemFood(ColonizedPlanet.homeStar);
				universe.DispatchMessage(new MessageRemoveTraffic(ColonizedPlanet.homeStar, settlement.Owner));
			}
			// The radiated biome comes back only when a shield is lost for a reason other than an
			// upgrade or planet destruction, the biome is unstable, and none of the three shield
			// types is still present. An upgrade, or another shield that remains, therefore keeps
			// the changed biome.
			if (reason != LostReason.Upgraded && reason != LostReason.PlanetDestroyed && (a.key.Equals("structure_planetary_radiation_shield") || a.key.Equals("structure_planetary_flux_shield") || a.key.Equals("structure_planetary_barrier_shield")) && unstableBiome && ColonizedPlanet.PreviousBiome == "biome_radiated" && !HasStructure("structure_planetary_radiation_shield") && !HasStructure("structure_planetary_flux_shield") && !HasStructure("structure_planetary_barrier_shield"))
			{
				ColonizedPlanet.ChangeBiome(SerializedData<PlanetBiomeType>.Get("biome_radiated"));
				unstableBiome = false;
			}
			if (reason != LostReason.PlanetDestroyed)
			{
				// The toxics processor is tested first. Otherwise, any structure whose
				// resultingBiome is the planet's current biome restores PreviousBiome. Each branch
				// clears unstableBiome, so a later demolition cannot revert the biome a second
				// time.
				if (unstableBiome && ColonizedPlanet.PreviousBiome == "biome_toxic" && a.key == "structure_toxics_processor")
				{
					ColonizedPlanet.ChangeBiome(SerializedData<PlanetBiomeType>.Get("biome_toxic"));
					unstableBiome = false;
				}
				else if (unstableBiome && a.resultingBiome == ColonizedPlanet.Biome.key)
				{
					ColonizedPlanet.ChangeBiome(SerializedData<PlanetBiomeType>.Get(ColonizedPlanet.PreviousBiome));
					unstableBiome = false;
				}
				if (a.key == "structure_gravity_generators")
				{
					UpdateGravityEffect();
				}
				if (a.productionTileBonus != 0)
				{
					// Tile bonuses are removed by applying the same bonus negated; for example, a
					// productionTileBonus of 2 applies -2 to Industry squares.
					ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Industry, -a.productionTileBonus);
				}
				if (a.foodTileBonus != 0)
				{
					ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Food, -a.foodTileBonus);
				}
				if (a.researchTileBonus != 0)
				{
					ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Research, -a.researchTileBonus);
				}
			}
			ColonizedPlanet.GenerateProductionGrid();
			// Population is trimmed one citizen at a time until it fits the new MaxPopulation; for
			// example, 9 citizens with a new maximum of 7 calls DecreasePopulation twice.
			while (Population > MaxPopulation)
			{
				DecreasePopulation();
			}
			// A structure with a system morale multiplier makes every colony returned by the
			// star's GetColonies() recompute worker output; otherwise only this colony does.
			if (a.moraleMultiplierBonusSystem != 0f)
			{
				foreach (Colony colony in ColonizedPlanet.GetStar().GetColonies())
				{
					colony.UpdateWorkersProduction();
				}
			}
			else
			{
				UpdateWorkersProduction();
			}
			// Accumulated growth is capped at what the next citizen now needs, since Population
			// may have dropped; for example, 120 points against a new requirement of 90 becomes
			// 90.
			if (accumLifePoints > (float)GetRequiredLifePoints(Population + 1))
			{
				accumLifePoints = GetRequiredLifePoints(Population + 1);
			}
			scannerRangeBonus = CalculateScannerRangeBonus();
			// Security bonuses at colony, system and empire scope flag missions dirty on this
			// colony, on the owner's colonies at this star, or on all the owner's colonies,
			// respectively.
			if (a.SecurityBonus != 0f)
			{
				FlagAllMissionsDirty();
			}
			if (a.systemSecurityBonus != 0f)
			{
				foreach (Colony systemColony in ColonizedPlanet.GetStar().GetColonies(base.Owner))
				{
					systemColony.FlagAllMissionsDirty();
				}
			}
			if (a.empireSecurityBonus != 0f)
			{
				foreach (Colony colony2 in base.Owner.colonies)
				{
					colony2.FlagAllMissionsDirty();
				}
			}
			// With no population and no structures left, the placement destroys the settlement.
			// Otherwise refresh and economy messages go out, unless the planet was destroyed.
			if (Population == 0 && structures.Count == 0)
			{
				base.Placement.OnSettlementDestroyed(reason, remover, attackers);
			}
			else if (reason != LostReason.PlanetDestroyed)
			{
				universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, base.Owner, MessageRefreshPlanet.RefreshType.All));
				universe.DispatchMessage(new MessageOnColonyEconomyChanged(ColonizedPlanet, base.Owner, MessageOnColonyEconomyChanged.Reason.Unknown, WorkType.None, WorkType.None));
			}
		}

		/// <summary>
		/// Multiplies together the spyTrainingTimeModifier of each structure, skipping those equal
		/// to 1 because they leave the product unchanged. With modifiers 0.8 and 0.5 the rate is
		/// 0.4; with none it stays 1.
		/// </summary>
		public float GetSpyGenerationRate()
		{
			float spyRate = 1f;
			foreach (ColonyStructureType item in Enumerable.Where(structures, (ColonyStructureType s) => s.spyTrainingTimeModifier != 1f))
			{
				spyRate *= item.spyTrainingTimeModifier;
			}
			return spyRate;
		}

		internal void OnRandomEvent(RandomEvents.RandomEventBase newEvent)
		{
			universe.DispatchMessage(new MessageOnColonyEventState(ColonizedPlanet, newEvent));
		}

		/// <summary>
		/// Picks one structure at random, weighted by cost times sabotage priority, demolishes it
		/// as sabotaged and returns its key, or string.Empty if there is nothing to hit. For
		/// example, a structure costing 100 with priority 1 and another costing 50 with priority 2
		/// both weigh 100, so they are equally likely.
		/// </summary>
		public string OnSabotageBuilding(Civilization saboteur)
		{
			Dictionary<string, float> dictionary = new Dictionary<string, float>();
			ColonyStructureType[] vulnerableStructures = GetVulnerableStructures();
			if (vulnerableStructures.Length == 0)
			{
				Debug.LogWarning("Completed a sabotage mission on a colony with no building, maybe we could catch this sooner");
				return string.Empty;
			}
			ColonyStructureType[] sabotageTargets = vulnerableStructures;
			foreach (ColonyStructureType colonyStructureType in sabotageTargets)
			{
				dictionary.Add(colonyStructureType.key, colonyStructureType.cost * colonyStructureType.GetSabotagePriority());
			}
			ChanceRoulette chanceRoulette = new ChanceRoulette(dictionary);
			ColonyStructureType colonyStructureType2 = SerializedData<ColonyStructureType>.Get(chanceRoulette.RollChance(GetRandom()));
			// The owner is notified before the demolition. On a client, a local owner also gets
			// the enemy-mission-victim message naming the planet and the structure.
			Owner.AppendNotification(new NotificationStructureSabotaged(this, colonyStructureType2.key));
			DemolishStructure(colonyStructureType2.key, LostReason.Sabotaged, saboteur);
			if (!universe.IsServer && Owner.IsLocal())
			{
				universe.DispatchMessage(new MessageEnemyMissionVictim(this, SerializedData<Backend.Espionage.MissionType>.Get("sabotage"), new object[] { ColonizedPlanet.Name, colonyStructureType2.GetName() }));
			}
			return colonyStructureType2.key;
		}

		/// <summary>
		/// Only structures with a positive cost are returned, so free structures never enter the
		/// sabotage roulette.
		/// </summary>
		public ColonyStructureType[] GetVulnerableStructures()
		{
			return Enumerable.ToArray(Enumerable.Where(structures, (ColonyStructureType m) => m.cost > 0f));
		}

		/// <summary>
		/// Null actions and actions sent by any player other than the colony's owner are logged and
		/// ignored. Most cases do nothing while the colony is in revolt; the build key,
		/// auto-cleanup, unship-population and cheat actions run regardless.
		/// </summary>
		public override void RunAction(GameAction action)
		{
			Colony settlement = this;
			if (action == null)
			{
				Client.LogError("Colony Run, action = null");
			}
			else if (action.senderPlayerID != base.Owner.playerID)
			{
				Client.LogWarning("Player ID: " + action.senderPlayerID + " trying to run an action on a colony that not belongs to him");
			}
			else
			{
				switch (action.actionType)
				{
				case ActionType.ActionSetColonyBuildKey:
				{
					ActionSetColonyBuildKey c = (action as ActionSetColonyBuildKey);
					buildKey = c.buildKey;
					if (settlement.Autobuild)
					{
						Govern();
					}
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
					break;
				}
				case ActionType.AutoCleanup:
					isAutoCleanup = (action as ActionAutoCleanup).autoCleanup;
					settlement.GetProductionPoints();
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
					break;
				case ActionType.ChangeColonyFocus:
				{
					if (IsInRevolt)
					{
						break;
					}
					ActionChangeColonyFocus actionChangeColonyFocus = action as ActionChangeColonyFocus;
					// A Custom focus is reapplied even when it is already active, because the
					// requested farmer, worker and researcher counts can differ; any other focus
					// is applied only if it changes. In both cases the empire focus drops to
					// Manual, and lastColonistAssignment is reset either way.
					if (actionChangeColonyFocus.focus == FocusType.Custom)
					{
						base.Owner.empireFocus = FocusType.Manual;
						UpdateFocusCustom(actionChangeColonyFocus.requiredFarmers, actionChangeColonyFocus.requiredWorkers, actionChangeColonyFocus.requiredResearchers);
						SetFocus(actionChangeColonyFocus.focus);
						universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, base.Owner, MessageRefreshPlanet.RefreshType.ColonyFocus));
					}
					else if (focus != actionChangeColonyFocus.focus)
					{
						base.Owner.empireFocus = FocusType.Manual;
						SetFocus(actionChangeColonyFocus.focus);
						universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, base.Owner, MessageRefreshPlanet.RefreshType.ColonyFocus));
					}
					lastColonistAssignment = ProductionSquare.SquareType.None;
					break;
				}
				case ActionType.SetAutobuildStatus:
				{
					if (IsInRevolt)
					{
						break;
					}
					SetAutobuildStatus autobuildAction = action as SetAutobuildStatus;
					autobuild = autobuildAction.newState;
					if (Autobuild)
					{
						Govern();
					}
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
					break;
				}
				case ActionType.UpdateProductionWorkers:
					if (!IsInRevolt)
					{
						RunUpdateProductionWorkers(action as ActionUpdateProductionWorkers);
						lastColonistAssignment = ProductionSquare.SquareType.None;
					}
					break;
				case ActionType.QueueStructure:
				{
					if (IsInRevolt)
					{
						break;
					}
					QueueStructure queueStructure = action as QueueStructure;
					// A structure may appear only once in the queue; a key that is already queued
					// is logged and refused.
					bool structureAlreadyQueued = false;
					for (int i = 0; i < productionQueue.Count; i++)
					{
						if (productionQueue[i].queueItem.Buildable.GetIdentifierAsString() == queueStructure.buildableItemKey)
						{
							structureAlreadyQueued = true;
							break;
						}
					}
					if (structureAlreadyQueued)
					{
						Client.LogWarning("Item " + queueStructure.buildableItemKey + " is already queued at " + base.Placement.Name + " and cannot be duplicated");
						break;
					}
					QueueItem queueItem = null;
					// A key found in workInProgress reuses the QueueItem stored there, with
					// whatever it already holds, instead of starting a new one.
					if (workInProgress.ContainsKey(queueStructure.buildableItemKey))
					{
						queueItem = workInProgress[queueStructure.buildableItemKey];
					}
					else
					{
						queueItem = new QueueItem(SerializedData<ColonyStructureType>.Get(queueStructure.buildableItemKey));
					}
					QueueProduction(new ProductionQueueItem(queueItem, universe));
					IsColonyProductionIdle = false;
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem));
					universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					break;
				}
				case ActionType.QueueShip:
				{
					if (IsInRevolt)
					{
						break;
					}
					QueueShip queueShip = action as QueueShip;
					IBuildable buildable2 = universe.GetObject(queueShip.buildableItemID) as IBuildable;
					// An empire-unique blueprint is refused when HasBuildableInQueue reports its
					// hull key for this colony.
					if ((buildable2 as ShipBlueprint).EmpireUnique && HasBuildableInQueue((buildable2 as ShipBlueprint).hull.key))
					{
						Client.UCPLog((buildable2 as ShipBlueprint).GetName() + " is already being built");
						break;
					}
					QueueItem queueItem2 = null;
					// Ships may be queued repeatedly. If the same identifier is already in the
					// queue, the new entry gets a fresh QueueItem; the stored workInProgress item
					// is used only for an identifier that is not yet queued.
					for (int j = 0; j < productionQueue.Count; j++)
					{
						if (productionQueue[j].Buildable.GetIdentifierAsString() == buildable2.GetIdentifierAsString())
						{
							queueItem2 = new QueueItem(buildable2);
							break;
						}
					}
					if (queueItem2 == null && workInProgress.ContainsKey(buildable2.GetIdentifierAsString()))
					{
						queueItem2 = workInProgress[buildable2.GetIdentifierAsString()];
					}
					else
					{
						queueItem2 = new QueueItem(buildable2);
					}
					QueueProduction(new ProductionQueueItem(queueItem2, universe));
					IsColonyProductionIdle = false;
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem));
					universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					break;
				}
				case ActionType.QueueMassProduction:
				{
					if (IsInRevolt)
					{
						break;
					}
					QueueMassProduction queueMassProduction = action as QueueMassProduction;
					// An unknown raceKey gives a null race instead of a failed lookup.
					// Mass-production and race-ship items then follow the same queue-matching rule
					// as single ships.
					RaceType raceType = SerializedData<RaceType>.Has(queueMassProduction.raceKey) ? SerializedData<RaceType>.Get(queueMassProduction.raceKey) : null;
					IBuildable buildable = new ShipMassProductionItem(universe.GetObject(queueMassProduction.buildableItemID) as ShipBlueprint, queueMassProduction.packSize, raceType);
					QueueItem queueItem3 = null;
					for (int k = 0; k < productionQueue.Count; k++)
					{
						if (productionQueue[k].Buildable.GetIdentifierAsString() == buildable.GetIdentifierAsString())
						{
							queueItem3 = new QueueItem(buildable);
							break;
						}
					}
					if (queueItem3 == null && workInProgress.ContainsKey(buildable.GetIdentifierAsString()))
					{
						queueItem3 = workInProgress[buildable.GetIdentifierAsString()];
					}
					else
					{
						queueItem3 = new QueueItem(buildable);
					}
					QueueProduction(new ProductionQueueItem(queueItem3, universe));
					IsColonyProductionIdle = false;
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem));
					universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					break;
				}
				case ActionType.QueueRaceShip:
				{
					if (IsInRevolt)
					{
						break;
					}
					QueueRaceShip queueRaceShip = action as QueueRaceShip;
					IBuildable buildable3 = new ShipRaceProductionItem(universe.GetObject(queueRaceShip.buildableItemID) as ShipBlueprint, SerializedData<RaceType>.Get(queueRaceShip.citizenRace));
					QueueItem queueItem4 = null;
					for (int l = 0; l < productionQueue.Count; l++)
					{
						if (productionQueue[l].Buildable.GetIdentifierAsString() == buildable3.GetIdentifierAsString())
						{
							queueItem4 = new QueueItem(buildable3);
							break;
						}
					}
					if (queueItem4 == null && workInProgress.ContainsKey(buildable3.GetIdentifierAsString()))
					{
						queueItem4 = workInProgress[buildable3.GetIdentifierAsString()];
					}
					else
					{
						queueItem4 = new QueueItem(buildable3);
					}
					QueueProduction(new ProductionQueueItem(queueItem4, universe));
					IsColonyProductionIdle = false;
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem));
					universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					break;
				}
				case ActionType.QueueProject:
				{
					if (IsInRevolt)
					{
						break;
					}
					QueueProject queueProject = action as QueueProject;
					QueueItem queueItem5 = null;
					// The workInProgress lookup runs before the duplicate check, but only reads,
					// so a refused duplicate changes nothing.
					if (workInProgress.ContainsKey(queueProject.buildableItemKey))
					{
						queueItem5 = workInProgress[queueProject.buildableItemKey];
					}
					else
					{
						queueItem5 = new QueueItem(SerializedData<ColonyProject>.Get(queueProject.buildableItemKey));
					}
					bool projectAlreadyQueued = false;
					for (int m = 0; m < productionQueue.Count; m++)
					{
						if (productionQueue[m].queueItem.Buildable.GetIdentifierAsString() == queueProject.buildableItemKey)
						{
							projectAlreadyQueued = true;
							break;
						}
					}
					if (projectAlreadyQueued)
					{
						Client.LogWarning("Item " + queueProject.buildableItemKey + " is already queued at " + base.Placement.Name + " and cannot be duplicated");
						break;
					}
					ColonyProject colonyProject = queueItem5.Buildable as ColonyProject;
					// Queuing the trade goods project marks production as idle; any other project
					// marks it busy.
					IsColonyProductionIdle = (colonyProject.key == "colonyproject_trade_goods");
					QueueProduction(new ProductionQueueItem(queueItem5, universe));
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem));
					universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					break;
				}
				case ActionType.RepeatProduction:
				{
					if (IsInRevolt)
					{
						break;
					}
					RepeatProduction repeatProduction = action as RepeatProduction;
					RepeatProduction(repeatProduction.queueIndex, repeatProduction.repeat);
					IsColonyProductionIdle = false;
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
					universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					break;
				}
				case ActionType.CancelProduction:
					// Once the head item is bought, index 0 cannot be cancelled, but other indexes
					// still can.
					if (!IsInRevolt && (((CancelProduction)(object)action).queueIndex != 0 || !productionBought))
					{
						CancelProduction(((CancelProduction)(object)action).queueIndex);
						universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem | MessageRefreshPlanet.RefreshType.ProductionValues));
						universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					}
					break;
				case ActionType.ReorderProduction:
					// While the head item is bought, a reorder is allowed only if neither index is
					// 0, which keeps the bought item first.
					if (!IsInRevolt && ((((ReorderProduction)(object)action).oldIndex != 0 && ((ReorderProduction)(object)action).newIndex != 0) || !productionBought))
					{
						ReorderProduction(((ReorderProduction)(object)action).oldIndex, ((ReorderProduction)(object)action).newIndex);
						universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
						universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					}
					break;
				case ActionType.BuyProduction:
					if (!IsInRevolt)
					{
						BuyProduction();
						universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem));
						universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					}
					break;
				case ActionType.ClearQueue:
				{
					if (IsInRevolt)
					{
						break;
					}
					// Clearing starts after a bought head item. Starting at 0 would loop forever,
					// because CancelProduction(0) returns without removing anything while
					// productionBought is set. Clearing also turns autobuild off.
					int firstCancelableIndex = productionBought ? 1 : 0;
					while (productionQueue.Count > firstCancelableIndex)
					{
						CancelProduction(firstCancelableIndex);
					}
					autobuild = false;
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, base.Owner, MessageRefreshPlanet.RefreshType.ProductionItem | MessageRefreshPlanet.RefreshType.ProductionValues));
					universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					break;
				}
				case ActionType.ScrapStructure:
					if (!IsInRevolt)
					{
						ScrapStructure(((ScrapStructure)(object)action).structureKey);
						universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.PlanetStructures));
						// After scrapping, the owner's deficit is rechecked and the empire view
						// refreshed as well as the planet.
						base.Owner.CheckDeficit();
						universe.DispatchMessage(new MessageRefreshEmpire(base.Owner.ID));
						universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
					}
					break;
				case ActionType.UnshipPopulation:
					RunUnshipPopulation(action as ActionUnshipPopulation);
					break;
				case ActionType.CheatProduction:
					// As the research cheat: the current item gets what it still needs and is done at the turn's end.
					if (CurrentProductionItem != null)
						CurrentProductionItem.Item.ApplyProduction(GetProductionCost(CurrentProductionItem.Buildable), this);
					universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem | MessageRefreshPlanet.RefreshType.ProductionValues));
					break;
				case ActionType.CheatLife:
					// The life points the next citizen needs: the colony grows at the turn's end.
					if (accumLifePoints < GetRequiredLifePoints(Population + 1))
						accumLifePoints = GetRequiredLifePoints(Population + 1);
					break;
				default:
					Client.LogError(StringEnrichment.Format("{0} received an action it cannot handle! : {1}", ColonizedPlanet.Name, action.GetType().ToString()));
					break;
				}
			}
		}

		/// <summary>
		/// The base class removes the structure. A colony left with no population and no structures
		/// is destroyed as Scrapped; otherwise its morale is recalculated.
		/// </summary>
		public override void ScrapStructure(string structureKey)
		{
			base.ScrapStructure(structureKey);
			if (Population == 0 && structures.Count == 0)
			{
				base.Placement.DestroySettlement(LostReason.Scrapped, null, null);
			}
			else
			{
				RefreshMorale();
			}
		}

		/// <summary>
		/// The queue holds at most 5 items, the same limit QueueProduction enforces.
		/// </summary>
		public bool CanAddToQueue()
		{
			return productionQueue.Count < 5;
		}

		/// <summary>
		/// Appends an item and returns false only when the queue is full. When IsTradingGoods or
		/// IsExporting is true, the head item is cancelled before the capacity check, so a full
		/// queue headed by one of them can still accept the new item. A trade goods item anywhere
		/// else is cancelled after the check. If the new item makes export current, star traffic is
		/// refreshed, and the three scientific victory structures notify the owner that building
		/// has started.
		/// </summary>
		public bool QueueProduction(ProductionQueueItem newItem)
		{
			if (IsTradingGoods() || IsExporting())
			{
				CancelProduction(0);
			}
			if (productionQueue.Count >= 5)
			{
				return false;
			}
			int tradeGoodsItemIndex = GetTradeGoodsItemIndex();
			if (tradeGoodsItemIndex != -1)
			{
				CancelProduction(tradeGoodsItemIndex);
			}
			productionQueue.Add(newItem);
			if (IsCurrentProduction("colonyproject_export"))
			{
				universe.DispatchMessage(new MessageRefreshTraffic(ColonizedPlanet.homeStar));
			}
			string identifierAsString = newItem.Buildable.GetIdentifierAsString();
			if (identifierAsString == "structure_scientific_victory_1" || identifierAsString == "structure_scientific_victory_2" || identifierAsString == "structure_scientific_victory_3")
			{
				base.Owner.ScienceBuildingStarted(identifierAsString);
			}
			return true;
		}

		public void RepeatProduction(int index, bool newValue)
		{
			// Out-of-range indexes are ignored silently.
			if (index < 0 || index >= productionQueue.Count)
			{
				return;
			}
			productionQueue[index].repeat = newValue;
		}

		public bool IsProductionRepeating(int index)
		{
			// There is no bounds check here, so index must be a valid queue position.
			return productionQueue[index].isRepeating();
		}

		/// <summary>
		/// The price is ceil(BUY_PRODUCTION_FACTOR × remaining cost × (1 + modifier)). The
		/// stockpile counts only if the item is the current one; accumProductionPoints always
		/// counts. For example, cost 200 with stockpile 50 and 30 accumulated leaves 120. Structure
		/// modifiers summing to -0.1 and a leader reduction of 10 give a modifier of -0.2, so the
		/// price is ceil(96 × BUY_PRODUCTION_FACTOR).
		/// </summary>
		public float GetBuyingPrice(IBuildable item)
		{
			float productionCost = GetProductionCost(item);
			// A near-zero cost, or points exceeding the cost, gives a price of 0; points exactly
			// equal to the cost also reach 0 through the formula.
			if (productionCost < 0.0001f)
			{
				return 0f;
			}
			float producedPoints = (CurrentProductionItem != null && item == CurrentProductionItem.queueItem.Buildable) ? (CurrentProductionItem.queueItem.Stockpile + accumProductionPoints) : (0f + accumProductionPoints);
			if (producedPoints > productionCost)
			{
				return 0f;
			}
			float buyoutModifier = 0f;
			foreach (ColonyStructureType structure in structures)
			{
				buyoutModifier += structure.buyoutCostModifier;
			}
			buyoutModifier -= GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_BUYOUT_REDUCTION, 0f) / 100f;
			return Mathf.Ceil(BUY_PRODUCTION_FACTOR * (productionCost - producedPoints) * (1f + buyoutModifier));
		}

		/// <summary>
		/// Buying needs a colony outside time anomalies, not blockaded, not in revolt and with
		/// population. The current item must not already be bought and must allow buying, the price
		/// must be nonzero, and the owner must have enough credits. A zero price means there is
		/// nothing left to buy.
		/// </summary>
		public bool CanBuy()
		{
			Colony settlement = this;
			if (settlement.inTimeAnomaly())
			{
				return false;
			}
			if (IsBlockaded || IsInRevolt || Population == 0)
			{
				return false;
			}
			if (CurrentProductionItem != null && !CurrentProductionItem.queueItem.IsBought)
			{
				IBuildable buildable = CurrentProductionItem.Buildable;
				float buyingPrice = GetBuyingPrice(buildable);
				return buildable.CanBuy() && buyingPrice != 0f && base.Owner.billionCredits >= buyingPrice;
			}
			return false;
		}

		/// <summary>
		/// This variant keeps reserveCredits unspent. For example, with 500 credits, a reserve of
		/// 200 and a price of 250, 300 ≥ 250, so it returns true. Unlike CanBuy(), it tests the
		/// productionBought flag instead of the item's IsBought, and it does not check revolt or
		/// population.
		/// </summary>
		public bool CanBuy(float reserveCredits)
		{
			Colony settlement = this;
			if (settlement.inTimeAnomaly())
			{
				return false;
			}
			if (!IsBlockaded && productionQueue.Count > 0 && !productionBought)
			{
				IBuildable currentProductionBuildable = GetCurrentProductionBuildable();
				return currentProductionBuildable.CanBuy() && base.Owner.billionCredits - reserveCredits >= GetBuyingPrice(currentProductionBuildable) && GetBuyingPrice(currentProductionBuildable) != 0f;
			}
			return false;
		}

		public bool BuyProduction()
		{
			if (CanBuy())
			{
				// The price is charged before accumProductionPoints is zeroed, because
				// GetBuyingPrice reads those points and would give a different figure afterwards.
				// Setting productionBought locks the queue head against cancel, reorder and clear.
				// Mass-production items count their pack size toward the ship achievement.
				base.Owner.billionCredits -= GetBuyingPrice(CurrentProductionItem.Buildable);
				CurrentProductionItem.queueItem.BuyProduction(this);
				productionBought = true;
				accumProductionPoints = 0f;
				if (CurrentProductionItem.Buildable is ShipBlueprint)
				{
					base.Owner.OnAchievementEvent(AchievementEventType.BUY_SHIP);
				}
				if (CurrentProductionItem.Buildable is ShipMassProductionItem)
				{
					base.Owner.OnAchievementEvent(AchievementEventType.BUY_SHIP, ((ShipMassProductionItem)CurrentProductionItem.Buildable).GetPackSize());
				}
				if (CurrentProductionItem.Buildable is ShipRaceProductionItem)
				{
					base.Owner.OnAchievementEvent(AchievementEventType.BUY_SHIP);
				}
				if (CurrentProductionItem.Buildable is ColonyStructureType)
				{
					base.Owner.OnAchievementEvent(AchievementEventType.BUY_STRUCTURE);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Matches on GetTypeAsString rather than the identifier, and returns the index of the
		/// first such entry, or -1.
		/// </summary>
		public int GetQueuedItemIndex(string buildableType)
		{
			ProductionQueueItem productionQueueItem = productionQueue.Find((ProductionQueueItem i) => i.Buildable.GetTypeAsString() == buildableType);
			return (productionQueueItem != null) ? productionQueue.IndexOf(productionQueueItem) : (-1);
		}

		/// <summary>
		/// Removes the entry at itemIndex, refusing bad indexes and a bought head item. If a later
		/// entry has the same identifier, their QueueItems are swapped first so the item held at
		/// this position moves on. For example, cancelling index 0 of [A holding stockpile 40, B,
		/// fresh A] leaves [B, A holding stockpile 40]. Traffic is refreshed if export was current
		/// before or after, and an emptied queue sends the idle notification.
		/// </summary>
		public void CancelProduction(int itemIndex = 0)
		{
			if (itemIndex < 0 || itemIndex >= productionQueue.Count)
			{
				Client.LogError("Invalid item index: " + itemIndex + ", queue has " + productionQueue.Count + " items.");
				return;
			}
			if (productionBought && itemIndex < 1)
			{
				return;
			}
			bool wasExporting = false;
			if (IsCurrentProduction("colonyproject_export"))
			{
				wasExporting = true;
			}
			for (int i = itemIndex + 1; i < productionQueue.Count; i++)
			{
				if (productionQueue[i].Buildable.GetIdentifierAsString() == productionQueue[itemIndex].Buildable.GetIdentifierAsString())
				{
					QueueItem queueItem = productionQueue[itemIndex].Item;
					productionQueue[itemIndex].queueItem = productionQueue[i].queueItem;
					productionQueue[i].queueItem = queueItem;
					break;
				}
			}
			productionQueue.RemoveAt(itemIndex);
			if (wasExporting || IsCurrentProduction("colonyproject_export"))
			{
				universe.DispatchMessage(new MessageRefreshTraffic(ColonizedPlanet.homeStar));
			}
			if (productionQueue.Count == 0)
			{
				base.Owner.AppendNotification(new NotificationColonyIsIdle(this));
				universe.DispatchMessage(new MessageRefreshEmpire(base.Owner.ID));
			}
		}

		/// <summary>
		/// Removes and then inserts, so newIndex is a position in the final list: [A, B, C] moved 0
		/// → 2 gives [B, C, A], and 2 → 0 gives [C, A, B]. Traffic is refreshed if the colony is
		/// exporting before or after the move.
		/// </summary>
		public void ReorderProduction(int currentIndex, int newIndex)
		{
			if (currentIndex < 0 || currentIndex >= productionQueue.Count || newIndex < 0 || newIndex >= productionQueue.Count)
			{
				Client.LogError("Invalid reorder indexes: " + currentIndex + " -> " + newIndex + ", queue has " + productionQueue.Count + " items.");
				return;
			}
			bool wasExporting = false;
			if (IsExporting())
			{
				wasExporting = true;
			}
			ProductionQueueItem item = productionQueue[currentIndex];
			productionQueue.RemoveAt(currentIndex);
			productionQueue.Insert(newIndex, item);
			if (wasExporting || IsExporting())
			{
				universe.DispatchMessage(new MessageRefreshTraffic(ColonizedPlanet.homeStar));
			}
		}

		/// <summary>
		/// Returns ships first, then structures, then projects; ignoreQueue is passed through to
		/// each lookup.
		/// </summary>
		public List<IBuildable> GetAvailableBuildables(bool ignoreQueue = false)
		{
			List<IBuildable> list = new List<IBuildable>();
			list.AddRange(GetAvailableShips(ignoreQueue).Cast<IBuildable>());
			list.AddRange(GetAvailableStructures(ignoreQueue).Cast<IBuildable>());
			list.AddRange(GetAvailableProjects(ignoreQueue).Cast<IBuildable>());
			return list;
		}
	}
}
