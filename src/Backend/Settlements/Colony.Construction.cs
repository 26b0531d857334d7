/*
 * Runs a colony's espionage turn, works out its security rating, tracks the effects of completed
 * spy missions, answers questions about random events aimed at it, prices production items and
 * reacts when a structure, ship or colony project finishes. Completed missions go through
 * OnMissionCompleted, which stores each mission's effects per civilization in activeEffects.
 * UpdateEspionage then applies and advances those effects each turn. Cancelled missions leave
 * espionageMissions through OnMissionCancelled. New structures with security bonuses flag the
 * affected missions dirty so that they recompute against GetStructureSecurityBonus. The production
 * queue treats index 0 as the item being built: the finish handlers remove it, prune entries that
 * are no longer valid, and send notifications and refresh messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galaxy;
using Backend.Fleets;
using System.Collections.Concurrent;
using Backend.RandomEvents;
using Backend.Leaders;
using Backend.Notifications;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Espionage;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Achievements;

namespace Backend
{
    namespace Settlements
    {
        public partial class Colony : Settlement, Backend.Leaders.Leader.IAssignment
        {
			/// <summary>
			/// Advances every spy mission that touches this colony and applies the active mission
			/// effects, for one turn. Only colonies owned by a MajorCivilization take part.
			/// </summary>
			public void UpdateEspionage()
			{
                if (!(Owner is MajorCivilization)) return;
				MajorCivilization theOwner = (MajorCivilization)Owner;

				Mission[] missions = null;
				// The owner's own entry in espionageMissions is run first and without filtering.
				// ToArray takes a copy, so missions that cancel themselves during OnTurn can
				// change the list without breaking the loop.
				if (espionageMissions.ContainsKey(theOwner) && espionageMissions[theOwner].Count > 0)
				{
					missions = espionageMissions[theOwner].ToArray();
					for (int i = 0; i < missions.Length; i++)
						missions[i].OnTurn();
				}

                // Every other civilization with missions here. Their missions get the filter
                // below.
                MajorCivilization[] otherCivs = espionageMissions.Keys.Where((civ) => civ != Owner).ToArray();

                for (int x = 0; x < otherCivs.Length; x++)
                {
                    if (espionageMissions.ContainsKey(otherCivs[x]))
                    {
                        missions = espionageMissions[otherCivs[x]].ToArray();

                        // Walks each copied list from the end. Missions that are deleted, foiled
                        // or allied with the owner are skipped, so they don't advance.
                        for (int i = missions.Length - 1; i >= 0; i--)
                        {
                            if (missions[i].MissionType == null)
                            {
                                continue;
                            }
                            if (missions[i] != null && !missions[i].IsDeleted() && missions[i].isFoiled == false && missions[i].alegiance != Owner)
                            {
                                missions[i].OnTurn();
                            }
                        }
                    }
                }
    

				// activeEffects maps each civilization that completed a mission here to a tracker
				// of effect types. The tracker's Keys are read as an array, so the loop works on a
				// snapshot.
				if (activeEffects.Count > 0) // see if its worth looping through
				{
					foreach (MajorCivilization civ in activeEffects.Keys)
					{
						MissionEffect[] missionEffects = activeEffects[civ].Keys;

						for (int x = missionEffects.Length - 1; x >= 0; x--)
						{
							// ReducePopulation removes one citizen per turn while it is active,
							// but never the last one. For example, a population of 3 drops to 2,
							// then to 1, and then stays at 1.
							if (missionEffects[x] == MissionEffect.ReducePopulation)
							{
								if (this.Population > 1)
									this.DecreasePopulation(false);
							}
							// InciteRevolt starts a revolt only when none is running, so a second
							// effect from another civilization doesn't restart it.
							if (missionEffects[x] == MissionEffect.InciteRevolt)
							{
								if (!this.IsInRevolt)
								{
									StartRevolt(true);
									// The owner's cached view of the planet is refreshed only if
									// it doesn't already show a revolt. The message is sent only
									// on a client whose local player owns the colony.
									KnownPlanetData ownerPlanetData = Owner.GetKnownPlanetData(this.ColonizedPlanet);
									if (ownerPlanetData != null)
									{
										if (ownerPlanetData.ColonyData != null && !ownerPlanetData.ColonyData.IsInRevolt)
										{
											ownerPlanetData.RefreshSettlement(this, true);
											if (!universe.IsServer && Owner.IsLocal())
											{
												universe.DispatchMessage(new MessageColonyRevoltStatus(ownerPlanetData, civ, MessageColonyRevoltStatus.Reason.RevoltStarted));
											}
										}
									}
									// The same refresh is done for the civilization that caused
									// the effect, so the saboteur's known data also shows the
									// revolt.
									KnownPlanetData planetData = civ.GetKnownPlanetData(this.ColonizedPlanet);
									if (planetData != null)
									{
										if (planetData.ColonyData != null && !planetData.ColonyData.IsInRevolt)
										{
											planetData.RefreshSettlement(this, true);
											if (!universe.IsServer && civ.IsLocal())
											{
												universe.DispatchMessage(new MessageColonyRevoltStatus(planetData, civ, MessageColonyRevoltStatus.Reason.RevoltStarted));
											}
										}
									}
								}
							}
						}
						// The tracker's OnTurn advances the effects and returns a list of them. An
						// InciteRevolt in that list ends the revolt here, but only while the owner
						// is still alive.
						missionEffects = activeEffects[civ].OnTurn();
						foreach (MissionEffect me in missionEffects)
						{
							if (me == MissionEffect.InciteRevolt)
							{
								if (theOwner.IsAlive)
								{
									// suppress the revolt
									EndRevolt();
								}
							}
						}
					}
				}

			}


			/// <summary> Gets the security modifiers :
			/// base security rating + our own empire's security modifiers 
			/// + the total Security Modifier of structures in this colony 
			/// + the total Security Modifier of structures in other colonies in this star for this player
			/// </summary>
			/// <returns></returns>
            public float GetSecurityRating()
            {
                // The full rating is the base value, plus the owner's empire-wide security, plus
                // the structure bonuses. The as-cast treats the owner as a MajorCivilization.
                float retVal = BASE_SECURITY_RATING; //base security
                MajorCivilization owner = Owner as MajorCivilization;
                retVal += owner.GetEmpireSecurity();
                retVal += GetStructureSecurityBonus();
                return retVal;
            }
            /// <summary>
            /// Adds the securityBonus of this colony's own structures to the systemSecurityBonus of
            /// structures in every colony the star reports for this owner. For example, a local
            /// structure worth 2 plus one system structure worth 3 elsewhere in the star gives 5.
            /// </summary>
            public float GetStructureSecurityBonus()
            {
                float retVal = 0;
                foreach (ColonyStructureType m in structures.Where(m => m.securityBonus != 0))
                {
                    retVal += m.SecurityBonus;
                }
                List<ColonyStructureType> systemStructures = new List<ColonyStructureType>();
                // The star is reached through Placement. Only colonies belonging to this colony's
                // owner are asked for system-wide bonuses.
                foreach (Colony comparingColony in this.Placement.GetStar().GetColonies(this.Owner))
                {
                    systemStructures.AddRange(comparingColony.structures.Where(m => m.systemSecurityBonus != 0));
                }
                foreach (ColonyStructureType m in systemStructures)
                {
                    retVal += m.systemSecurityBonus;
                }
                return retVal;
            }

            /// <summary> Gets the security modifiers from structures only </summary>
            /// <returns></returns>
            public float GetLocalSecuirityValue()
            {
                // Like GetSecurityRating, but without the owner's empire security. Only the base
                // value and the structure bonuses are counted.
                float retVal = BASE_SECURITY_RATING; //base security
                retVal += GetStructureSecurityBonus();
                return retVal;
            }

            /// <summary>
            /// Called when a mission ends/fails to collapse
            /// </summary>
            /// <param name="cancelledMission"></param>
            public void OnMissionCancelled(Mission cancelledMission)
            {
                // Removes the mission from its allegiance's list. Once that list is empty the
                // civilization's key is dropped too, so UpdateEspionage and FlagAllMissionsDirty
                // don't keep empty entries.
                if (espionageMissions.ContainsKey(cancelledMission.alegiance))
                {
                    espionageMissions[cancelledMission.alegiance].Remove(cancelledMission);

                    if (espionageMissions[cancelledMission.alegiance].Count == 0)
                        espionageMissions.Remove(cancelledMission.alegiance);
                }
            }

			/// <summary>
			/// Records each effect of the finished mission under the mission's civilization and
			/// creates that civilization's tracker when needed. SabotageBuilding also triggers the
			/// sabotage itself and a debriefing on the local client.
			/// </summary>
			internal void OnMissionCompleted(Mission mission)
			{
				if (!activeEffects.ContainsKey(mission.alegiance))
				{
					activeEffects.Add(mission.alegiance, new MissionEffectTracker());
				}

				foreach (MissionEffect me in mission.MissionType.Effects)
				{
					// A repeated effect doesn't stack: its remaining duration is reset to the
					// mission type's EffectsDuration. For example, 2 turns left and a new 5-turn
					// mission give 5, not 7.
					if (!activeEffects[mission.alegiance].ContainsKey(me))
					{
						activeEffects[mission.alegiance].Add(me, mission.MissionType.EffectsDuration);
					}
					else
					{
						activeEffects[mission.alegiance][me] = mission.MissionType.EffectsDuration;
					}

					if (me == MissionEffect.SabotageBuilding)
					{
                        // OnSabotageBuilding returns the text for the debriefing. The debriefing
                        // is shown only on a client where the mission's civilization is local.
                        string message = OnSabotageBuilding(mission.alegiance);

                        if (!universe.IsServer)
                        {
                            if (mission.alegiance.IsLocal())
                            {
                                // If no text comes back, the debriefing reports Aborted with the
                                // first agent's name and the planet name. Otherwise it reports
                                // Success and carries the returned text.
                                if (message == string.Empty)
                                {
                                    object[] evtArgs = new object[] { mission.assignedAgents.First().Name, ColonizedPlanet.Name };
                                    universe.DispatchMessage(new MessageMissionDebriefing(mission.assignedAgents.First(), mission, MessageMissionDebriefing.MissionOutcome.Aborted, evtArgs));
                                }
                                else
                                {
                                    universe.DispatchMessage(new MessageMissionDebriefing(mission.assignedAgents.First(), mission, MessageMissionDebriefing.MissionOutcome.Success, new object[]{message}));
                                }
                            }
                        }
					}
				}
			}


			/// <summary>
			/// True only when this source civilization has a tracker here that holds this effect
			/// type.
			/// </summary>
			public bool HasEffectForCiv(MissionEffect effectType, MajorCivilization source)
			{
				return activeEffects.ContainsKey(source) && activeEffects[source].ContainsKey(effectType);
			}


			/// <summary>
			/// Checks the effect across all civilizations' trackers and skips null ones.
			/// </summary>
			public bool HasEffect(MissionEffect effectType)
			{
				foreach (MissionEffectTracker effect in activeEffects.Values)
				{
					if (effect != null && effect.ContainsKey(effectType))
						return true;
				}
				return false;
			}

			/// <summary>
			/// Returns -1 when no tracker holds the effect. Otherwise it returns the largest value
			/// stored for it across civilizations. For example, trackers holding 3 and 5 give 5.
			/// </summary>
			public int GetEffectETA(MissionEffect effectType)
			{
				if (!HasEffect(effectType))
					return -1;

				int eta = 0;
				foreach (MissionEffectTracker effect in activeEffects.Values)
				{
					if (effect != null && effect.ContainsKey(effectType))
						eta = Math.Max(eta, effect[effectType]);
				}
				return eta;

			}


			/// <summary>
			/// Always returns a new list, which is empty for a null source or for a civilization
			/// with no tracker, so callers can change it freely.
			/// </summary>
			public List<MissionEffect> GetEffectsForCiv(MajorCivilization source)
            {
                List<MissionEffect> retVal = new List<MissionEffect>();
				if (source != null && activeEffects.ContainsKey(source))
				{
					retVal.AddRange(activeEffects[source].Keys);
				}
				return retVal;
            }

            /// <summary>
            /// Returns the modifier of a plague hitting this colony, or 1 if there is none.
            /// </summary>
            /// <returns></returns>
            public float GetPlagueModifier()
            {
                // Copies the universe's active random events before scanning them, and returns the
                // modifier of the first plague aimed at this colony.
                RandomEventBase[] eventBases = universe.activeRandomEvents.ToArray();

                foreach (RandomEventBase eventBase in eventBases)
                {
                    if (eventBase is PlagueEvent && eventBase.targetColony == this)
                        return (eventBase as PlagueEvent).modifier;
                }

                return 1;
            }

            public bool isStarSupernova()
            {
                bool retVal = false;

                // True if any active supernova targets the star of the colonized planet. The match
                // is by star, not by colony.
                RandomEventBase[] eventBases = universe.activeRandomEvents.ToArray();

                foreach (RandomEventBase eventBase in eventBases)
                {
                    if (eventBase is SupernovaEvent && eventBase.targetStar == this.ColonizedPlanet.GetStar())
                    {
                        retVal = true;
                        break;
                    }
                }

                return retVal;
            }

            public bool inTimeAnomaly()
            {
                bool retVal = false;

                // Like isStarSupernova, but for time anomaly events on this colony's star.
                RandomEventBase[] eventBases = universe.activeRandomEvents.ToArray();

                foreach (RandomEventBase eventBase in eventBases)
                {
                    if (eventBase is TimeAnomalyEvent && eventBase.targetStar == this.ColonizedPlanet.GetStar())
                    {
                        retVal = true;
                        break;
                    }
                }

                return retVal;
            }

            public bool isCometDestination()
            {
                // Unlike the star checks, a comet matches only when this exact colony is its
                // target.
                RandomEventBase[] eventBases = universe.activeRandomEvents.ToArray();

                foreach (RandomEventBase eventBase in eventBases)
                {
                    if (eventBase is CometEvent && eventBase.targetColony == this)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Gets the current production cost. This takes into account discounts for upgraded structures
            /// </summary>
            /// <returns></returns>
            public float GetCurrentProductionCost()
            {
                // Prices whatever GetCurrentProductionBuildable returns. A null buildable costs 0.
                return GetProductionCost(GetCurrentProductionBuildable());
            }

            /// <summary>
            /// Gets the production cost for a specific item. This takes into account discounts for upgraded structures.
            /// </summary>
            /// <param name="project">A IBuildable object from whcih to gather the production cost and discount applicable</param>
            /// <returns></returns>
            public override float GetProductionCost(IBuildable project)
            {
                // Starts from the item's own cost and then applies upgrade discounts, ship
                // modifiers, terraforming factors and finally the achievement multiplier. The
                // multiplier is also applied when project is null, but 0 times anything stays 0.
                float result = 0.0f;
                if (project != null)
                {
                    result = project.GetProductionCost(universe);
                    if (project is ColonyStructureType && ((ColonyStructureType)project).upgrades != null)
                    {
                        ColonyStructureType newStruct = project as ColonyStructureType;
                        // A structure that upgrades existing ones costs less by each upgraded
                        // structure's full cost. For example, a 100-cost structure that upgrades
                        // an owned 40-cost one costs 60.
                        foreach (ColonyStructureType i in structures)
                        {
                            if (newStruct.IsUpgrade(i))
                            {
                                result -= i.GetProductionCost(universe);
                            }
                        }
                    }
                    if (project is ShipBlueprint || project is ShipMassProductionItem || project is ShipRaceProductionItem)
                    {
                        // check for effects to shiop production cost
                        float shipCostModifier = 0f;
                        // Ship cost modifiers from all structures are added and then applied once.
                        // For example, -0.1 and -0.05 give a factor of 0.85, so 200 becomes 170.
                        foreach (ColonyStructureType ctype in structures)
                        {
                            shipCostModifier += ctype.shipCostModifier;
                        }
                        result *= (1 + shipCostModifier );
                    }
                    if (project is ColonyProject)
                    {
                        if (project.GetIdentifierAsString() == "colonyproject_terraforming")
                        {
                            // Terraforming gets more expensive with each terraform already done.
                            // With 0 done the factor is 1, and with 2 done it is 3, before the
                            // constant factor and the planet size factor are applied.
                            result *= Math.Max(1,(1 + ColonizedPlanet.terraformsPerformed)) * TERRAFORM_COST_FACTOR * ColonizedPlanet.size.terraformingCostFactor;
                        }
                        else if (project is ColonyProject && (project as ColonyProject).IsTerraformationProject())
                        {
                            // Other terraformation projects only get the planet size factor, not
                            // the growth from earlier terraforms.
                            result *= ColonizedPlanet.size.terraformingCostFactor;
                        }
                    }
                }
                float achievmentMod = 1f;
                // An achievement value of 0.1, for example, raises the final cost by 10 percent.
                achievmentMod += Owner.GetAchievementValue("techachievement_microlite_construction");
                return result * achievmentMod;
            }

            /// <summary>
            /// Takes the finished head of the queue out, unless it is automatic, and notifies the
            /// owner. It then checks the rest of the queue.
            /// </summary>
            private void RemoveFinishedProductionFromQueue()
            {

                IBuildable currentProject = null;

                // Export traffic is refreshed both before and after the change, so the display
                // follows whether or not export is the current item.
                if (IsCurrentProduction("colonyproject_export"))
                {
                    universe.DispatchMessage(new MessageRefreshTraffic(ColonizedPlanet.homeStar));
                }

                // The next queued item is captured before the head is removed, so the notification
                // can name what comes next.
                if (productionQueue.Count > 1)
                {
                    currentProject = productionQueue[1].Buildable;
                }

                // Automatic items are not removed here. For them only VerifyItemsInQueue runs.
                if (!productionQueue[0].automatic)
                {
                    string identifier = productionQueue[0].Buildable.GetIdentifierAsString();
                    //ensure player wants to see notification
                    bool shouldShowNotification = NotificationReduction.shouldNotifyFinishedProduction(productionQueue[0].Buildable, this);

                    //Remove from Work In Progress
                    if (workInProgress.ContainsKey(identifier))
                    {
                        workInProgress.Remove(this.CurrentProductionItem.Buildable.GetIdentifierAsString());
                    }

                    //check here to prevent duplicate notification
                    int notificationID = 0;
                    // The notification is added before the head is removed, because it reads
                    // productionQueue[0]. Its ID is then passed to the galaxy indicator after
                    // removal. The scientific victory structures use the notification's flagged
                    // form.
                    if (shouldShowNotification)
                    {
                        if (identifier == "structure_scientific_victory_1" ||
                                identifier == "structure_scientific_victory_2" ||
                                identifier == "structure_scientific_victory_3")
                        {
                            notificationID = Owner.AppendNotification(new NotificationProductionFinished(this, productionQueue[0].Buildable, currentProject, true));
                        }
                        else
                        {
                            notificationID = Owner.AppendNotification(new NotificationProductionFinished(this, productionQueue[0].Buildable, currentProject));
                        }
                    }

                    productionQueue.RemoveAt(0);

                    if (shouldShowNotification)
                    {
                        universe.DispatchMessage(new MessageGalaxyIndicator(true, GalaxyIndicator.BuildDone, this, Owner, notificationID));
                    }
                }
                VerifyItemsInQueue();

                if (IsCurrentProduction("colonyproject_export"))
                {
                    universe.DispatchMessage(new MessageRefreshTraffic(ColonizedPlanet.homeStar));
                }
            }

            /// <summary>
            /// Applies every side effect of a finished structure. The grid bonuses are applied
            /// before AddStructure, and the queue is pruned before production is recalculated.
            /// Refresh messages and the base handler run after the colony's state is updated.
            /// </summary>
            public override void OnStructureConstructionFinished(ColonyStructureType newStruct)
            {
                Client.UCPDebugLog(Owner.Name + " completed " + newStruct.key + " on " + ColonizedPlanet.Name, "ConstructionFinished");
                CheckUpgrades(newStruct);

                if (newStruct.key.Equals(AntaranCivilization.ANTARAN_PORTAL_STRUCTURE_KEY))
                {
                    Star hostStar = ColonizedPlanet.GetStar();
                    hostStar.OnAntaranPortalOpened(Owner);

                    if (Owner is MajorCivilization)
                    {
                        MajorCivilization thisCiv = Owner as MajorCivilization;
                        thisCiv.OnAntaranPortalConstructionFinish(newStruct, this);
                    }

                }

                // Building a capitol makes this colony the owner's capital. Building a stock
                // exchange makes the owner an ISE member.
                if (newStruct.key.Equals("structure_capitol"))
                {
                    Owner.CapitalColony = this;
                }

                if (newStruct.key.Equals("structure_planetary_stock_exchange"))
                {
                    Owner.IsISEMember = true;
                }

                if (universe.IsVictoryConditionEnabled(Universe.VictoryType.Scientific))
                {
                    if (newStruct.key == "structure_scientific_victory_1" ||
                        newStruct.key == "structure_scientific_victory_2" ||
                        newStruct.key == "structure_scientific_victory_3")
                    {
                        // Victory is triggered by building the third stage, or by building an
                        // earlier stage when the owner has already built the third. It applies
                        // only when scientific victory is enabled.
                        bool hasVictory = (newStruct.key == "structure_scientific_victory_3" || (Owner.HasBuiltStructure("structure_scientific_victory_3")));
                        if (hasVictory)
                        {
                            universe.OnVictoryAchieved(Owner, Universe.VictoryType.Scientific);
                        }
                    }
                }


                string resultingBiome = string.Empty;

                // checking which structure was created and changing the biome to a new biome if necessary
                if (ColonizedPlanet.Biome.key == "biome_radiated")
                {
                    if (newStruct.key.Equals("structure_planetary_radiation_shield") ||
                        newStruct.key.Equals("structure_planetary_flux_shield") ||
                        newStruct.key.Equals("structure_planetary_barrier_shield"))
                        resultingBiome = "biome_barren";
                }
                else if (ColonizedPlanet.Biome.key == "biome_toxic")
                {
                    if (newStruct.key.Equals("structure_toxics_processor"))
                        resultingBiome = "biome_barren";
                }
                else if (newStruct.resultingBiome != string.Empty)
                {
                    resultingBiome = newStruct.resultingBiome;
                }


                // Any resulting biome is applied as unstable, which also regenerates the grid.
                if (resultingBiome != string.Empty)
                    CreateUnstableBiome(resultingBiome);


                // A structure raises the garrison to at least its initial count and never lowers
                // it. For example, initial 5 with 3 present gives 5, and with 8 present stays 8.
                if (newStruct.initialMarinesCount != 0)
                    this.marinesCount = Math.Max(newStruct.initialMarinesCount, this.marinesCount);

                if (newStruct.initialArmorCount != 0)
                    this.armorCount = Math.Max(newStruct.initialArmorCount, this.armorCount);

                //Verify current structure projects are available
                for (int i = productionQueue.Count - 1; i > 0; i--)
                {
                    if (productionQueue[i].queueItem.Buildable is ColonyStructureType)
                    {
                        ColonyStructureType test = productionQueue[i].queueItem.Buildable as ColonyStructureType;
                        if (!MeetsStructureAvailabilityFilters(test) || !IBuildableRequirementsMet(test))
                        {
                            productionQueue.RemoveAt(i);
                        }
                    }
                    else if (productionQueue[i].queueItem.Buildable is ColonyProject)
                    {
                        ColonyProject test = productionQueue[i].queueItem.Buildable as ColonyProject;
                        if (!IBuildableRequirementsMet(test))
                        {
                            productionQueue.RemoveAt(i);
                        }
                    }
                }

                if (newStruct.productionTileBonus != 0)
                {
                    ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Industry, newStruct.productionTileBonus);
                }
                if (newStruct.foodTileBonus != 0)
                {
                    ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Food, newStruct.foodTileBonus);
                }
                if (newStruct.researchTileBonus != 0)
                {
                    ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Research, newStruct.researchTileBonus);
                }
                // Only the first three entries of bonusTiles are added up. Any nonzero total
                // forces a rebuilt production grid.
                int totalBonuses = 0;
                for (int i = 0; i < 3; i++)
                {
                    totalBonuses += newStruct.bonusTiles[i];
                }
                if (totalBonuses != 0)
                {
                    ColonizedPlanet.GenerateProductionGrid(true);
                }


                AddStructure(newStruct);
                if (newStruct.maxPopulationBonus > 0) // It's possible to have an effect here who doesn't impact the grid, but it is unlikely under current parameters.
                    ColonizedPlanet.GenerateProductionGrid(true);
                if (newStruct.key == "structure_gravity_generators")
                    UpdateGravityEffect();
                // A system-wide morale bonus recalculates worker output in every colony at the
                // star, of any owner. Otherwise only this colony is recalculated.
                if (newStruct.moraleMultiplierBonusSystem != 0)
                {
                    foreach (Colony sysColony in ColonizedPlanet.GetStar().GetColonies())
                    {
                        sysColony.UpdateWorkersProduction();
                    }
                }
                else
                    UpdateWorkersProduction();

                // The three security scopes match GetStructureSecurityBonus and GetEmpireSecurity.
                // Each flags the missions whose rating can change, which are this colony's, this
                // owner's colonies at the star and all of the owner's colonies.
                if (newStruct.SecurityBonus != 0)
                {
                    FlagAllMissionsDirty();
                }

                if (newStruct.systemSecurityBonus != 0)
                {
                    foreach (Colony sysColony in ColonizedPlanet.GetStar().GetColonies(this.Owner))
                    {
                        sysColony.FlagAllMissionsDirty();
                    }
                }

                if (newStruct.empireSecurityBonus != 0)
                {
                    foreach (Colony colony in this.Owner.colonies)
                    {
                        colony.FlagAllMissionsDirty();
                    }
                }

                universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionGrid));
                universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
                // The base handler runs after the refresh messages have been queued and all local
                // changes are made.
                base.OnStructureConstructionFinished(newStruct);
                if (newStruct.key == "structure_marine_barracks")
                    Owner.OnAchievementEvent(AchievementEventType.BUILD_MARINE_BARRACKS, 1);
                if (newStruct.key == "structure_spy_center")
                {
                    Owner.tutorials.ShowAdvice("advice_spy_center_ready");
                    Owner.OnAchievementEvent(AchievementEventType.BUILD_SPY_CENTER, 1);
                }
                Owner.OnAchievementEvent(AchievementEventType.RESEARCH_OUTPUT_CHANGE, 1);

            }

            /// <summary>
            /// Go through all missions and mark as dirty so the mission will request a recalculate
            /// </summary>
            public void FlagAllMissionsDirty()
            {
                // Missions marked dirty recalculate on their next check. Every civilization's
                // missions at this colony are flagged.
                foreach (MajorCivilization civ in espionageMissions.Keys)
                    foreach (Mission mission in espionageMissions[civ])
                        mission.IsDirty = true;
            }

            /// <summary>  Creates an unstable biome from the string ID of the new biome
            /// 
            /// </summary>
            /// <param name="newBiomeKey"> The string portion of the ID for the new biome</param>
            public void CreateUnstableBiome(string newBiomeKey)
            {
                // The biome changes first and then the grid is rebuilt from it. The unstable flag
                // is cleared again when terraforming or a project sets a new biome.
                ColonizedPlanet.ChangeBiome(PlanetBiomeType.Get(newBiomeKey), true);
                ColonizedPlanet.GenerateProductionGrid(true);
                unstableBiome = true;
            }

            /// <summary>
            /// Refreshes critical variables in the colony based on the current biome of the planet due to a biome change such as 
            /// unstable or stable changes
            /// </summary>
            public void OnPlanetBiomeChanged()
            {
                // Refresh structure dependencies (in case a new structure allows or limits other structures)
                RefreshStructureCompatibilities();
                // Refresh the production grid squares (so during UpdateWorkers new food, industry and research numbers are calculated)
                ColonizedPlanet.GenerateProductionGrid(true);
                // If this biome change affects max population, reduce the colony's population accordingly
                while (Population > MaxPopulation)
                    DecreasePopulation(false);
                // Finally, get all the new production values updated
                if (focus == FocusType.Manual)
                {
                    SetFocus(FocusType.Balanced, true);
                }
                else
                {
                    SetFocus(focus, true);
                }

                // Refresh and economy messages plus the deficit check run only on the client.
                if (!universe.IsServer)
                {
                    universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
                    Owner.CheckDeficit();
                    universe.DispatchMessage(new MessageRefreshEmpire(Owner.ID));
                    universe.DispatchMessage(new global::Galaxy.MessageOnColonyEconomyChanged(ColonizedPlanet, Owner, global::Galaxy.MessageOnColonyEconomyChanged.Reason.Unknown, Colony.WorkType.None, Colony.WorkType.None));
                }
            }

            /// <summary>
            /// Reevaluates all structure bonuses and compatibilities
            /// </summary>
            public void RefreshStructureCompatibilities(bool industry = true, bool food = true, bool research = true)
            {
                // Remove any structures in the colony that, based on the new biome, no longer satisfy the requirements
                for (int i = structures.Count - 1; i >= 0; --i)
                {
                    // Walks from the end, because scrapping a structure that no longer meets its
                    // requirements can change the collection. Structures that still qualify get
                    // their tile bonuses reapplied for each flag the caller left on.
                    ColonyStructureType structure = structures.ElementAt(i);
                    if (!IBuildableRequirementsMet(structure))
                        ScrapStructure(structure.key);
                    else
                    {
                        if (industry)
                            ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Industry, structure.productionTileBonus);
                        if (food)
                            ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Food, structure.foodTileBonus);
                        if (research)
                            ColonizedPlanet.productionGrid.ApplyBonus(ProductionSquare.SquareType.Research, structure.researchTileBonus);
                    }
                }
            }

            /// <summary>
            /// Calls necessary methods to apply ship bonuses and spawn a new ship
            /// </summary>
            /// <param name="newBlueprint">A shipBlueprint which describes the ship to be created</param>
            /// <param name="race">Used to describe the race of the civilians in the ship (if any)</param>
            private void OnShipConstructionFinished(ShipBlueprint newBlueprint, RaceType race = null)
            {
                Client.UCPDebugLog(Owner.Name + " commissioned " + newBlueprint.GetName() + " on " + ColonizedPlanet.Name, "ConstructionFinished");

                Citizen removedCitizen = null;

                // For civilian ships, remove a citizen and transfer it to the ship
                if (newBlueprint.CanTransportCivilians())
                {
                    Owner.tutorials.ShowAdvice("advice_civil_transport", -1, Placement.ID);
                    // A civilian transport takes one citizen but needs at least 2, so the colony
                    // is never emptied. With fewer, the method returns before any ship exists.
                    if (Population >= 2)
                        removedCitizen = RemoveCitizen(race);
                    else
                        return;
                }
                // For colony ships, if there are other species in the colony, prefer the empire race.
                else if (newBlueprint.CanColonize())
                {
                    if (Population >= 2)
                    {
                        // If any citizen shares the owner's race, RemoveCitizen gets the requested
                        // race. Otherwise it is called without a race. Either way the colonist is
                        // then set to the owner's race.
                        if (population.Count(citizen => citizen.Race.key == Owner.race.key) > 0)
                            removedCitizen = RemoveCitizen(race);
                        else
                            removedCitizen = RemoveCitizen();
                        removedCitizen.Race = Owner.race;
                    }
                    else
                        return;
                }
                else if (newBlueprint.CanTransportMarines())
                {
                    Owner.tutorials.ShowAdvice("advice_military_transport", -1, Placement.ID);
                    if (TRANSPORT_MARINES_REQUIRED)
                    {
                        // When marines are required, the blueprint's capacity is taken from the
                        // garrison. For example, capacity 4 with 6 marines leaves 2, while 3
                        // marines cancels the ship.
                        if (marinesCount >= Owner.GetTransportInfantryCapacityBPOnly(newBlueprint))
                        {
                            marinesCount -= Owner.GetTransportInfantryCapacityBPOnly(newBlueprint);
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                // The ship joins the fleet orbiting this planet and carries the removed citizen,
                // if any. Tutorials then point at that fleet.
                Ship ship = FleetHelper.AddShipToOrbitingFleet(Owner, ColonizedPlanet, newBlueprint, removedCitizen);

                if (newBlueprint.CanBuild())
                {
                    Owner.tutorials.ShowAdvice("advice_space_factory", -1, ship.GetFleet().ID);
                    Owner.tutorials.DontShowAgain("advice_build_space_factory");
                }
                if (newBlueprint.CanColonize())
                {
                    Owner.tutorials.ShowAdvice("advice_colony_ship_ready", -1, ship.GetFleet().ID);
                    Owner.tutorials.ShowAdvice("advice_first_choose_production");
                }

                universe.OnShipConstructionFinished(ship, this);
                Owner.OnAchievementEvent(AchievementEventType.BUILD_SHIP, 1);

                if (newBlueprint.CanAttack())
                {
                    Owner.OnAchievementEvent(AchievementEventType.BUILD_MILITARY_SHIP, 1);
                }

                if (!universe.IsServer && Client.GetLocalPlayerCivilization() == Owner && Telemetry.UseTelemetry())
                {
                    // A telemetry failure is only logged as a warning and never interrupts ship
                    // completion.
                    try
                    {
                        Telemetry.Instance.AddEvent(GetTelemetryClientEventShipFinished(newBlueprint));
                    }
                    catch (Exception)
                    {
                        Client.LogWarning("Unable to send telemetry data from ship finished");
                    }
                }

            }

            private void OnColonyProjectFinished(ColonyProject finishedProject)
            {
                // Trade goods and export stay at the head of the queue as standing orders.
                // Pollution cleanup leaves the queue only once pollution reaches 0.
                if (finishedProject.key != "colonyproject_trade_goods" && finishedProject.key != "colonyproject_export"
                    && finishedProject.key != "colonyproject_pollution_cleanup")
                {
                    RemoveFinishedProductionFromQueue();
                }

                if (finishedProject.key == "colonyproject_pollution_cleanup")
                {
                    if (ColonizedPlanet.Pollution == 0)
                    {
                        RemoveFinishedProductionFromQueue();
                    }
                }

                // Terraforming and gaia transformation clear the unstable biome flag before
                // changing the planet.
                if (finishedProject.key == "colonyproject_terraforming" || finishedProject.key == "colonyproject_gaia_transformation")
                {
                    unstableBiome = false;
                    ColonizedPlanet.Terraform();
                }

                // A project's resulting biome replaces the current one and counts as stable. Some
                // uber biomes also raise an achievement event.
                if (finishedProject.resultingBiome != string.Empty)
                {
                    PlanetBiomeType newBiome = PlanetBiomeType.Get(finishedProject.resultingBiome);

                    ColonizedPlanet.ChangeBiome(newBiome);
                    unstableBiome = false;

                    if (newBiome.isUberBiome)
                    {
                        if (newBiome.key == "biome_cavernous")
                        {
                            Owner.OnAchievementEvent(AchievementEventType.TURN_TO_CAVERNOUS, 1);
                        }
                        if (newBiome.key == "biome_grassland")
                        {
                            Owner.OnAchievementEvent(AchievementEventType.TURN_TO_GRASSLAND, 1);
                        }
                        if (newBiome.key == "biome_inferno")
                        {
                            Owner.OnAchievementEvent(AchievementEventType.TURN_TO_INFERNO, 1);
                        }
                        if (newBiome.key == "biome_tropical")
                        {
                            Owner.OnAchievementEvent(AchievementEventType.TURN_TO_TROPICAL, 1);
                        }
                    }
                }

                // The scanner range bonus is recalculated after every project, whatever the
                // project's type.
                scannerRangeBonus = CalculateScannerRangeBonus();

                if (!universe.IsServer && Client.GetLocalPlayerCivilization() == Owner && Telemetry.UseTelemetry())
                {
                    try
                    {
                        Telemetry.Instance.AddEvent(GetTelemetryClientEventProjectFinished(finishedProject));
                    }
                    catch (Exception)
                    {
                        Client.LogWarning("Unable to send telemetry data from project finished");
                    }
                }

            }

			public ColonyProject GetTradeGoodsProject()
			{
                // Returns null when trade goods isn't among the available projects.
                // GetPollutionCleanupProject does the same for cleanup.
                ColonyProject retVal = GetAvailableProjects(true).FirstOrDefault(c => c.key == "colonyproject_trade_goods");
				return retVal;
			}

            public ColonyProject GetPollutionCleanupProject()
            {
                ColonyProject retVal = GetAvailableProjects(true).FirstOrDefault(c => c.key == "colonyproject_pollution_cleanup");
                return retVal;
            }

			public int GetTradeGoodsItemIndex()
			{
				if (productionQueue.Count == 0)
				{
					return -1;
				}

				ColonyProject project = null;
				// Scans from the back, so the last trade goods entry is the one found. Returns -1
				// for an empty queue or when there is none.
				int i = productionQueue.Count;
				while (--i >= 0)
				{
					project = productionQueue[i].queueItem.Buildable as ColonyProject;
					if (project != null)
					{
						if (project.key == "colonyproject_trade_goods")
						{
							return i;
						}
					}
				}
				return -1;
			}

            /// <summary>
            /// Only the head of the queue counts. A structure queued further back returns false.
            /// Structures are compared by key.
            /// </summary>
            public bool IsBuildingStructure(ColonyStructureType structure)
            {
                if (productionQueue.Count == 0)
                {
                    return false;
                }

                ColonyStructureType struct_ = this.productionQueue[0].queueItem.Buildable as ColonyStructureType;
                return (struct_ != null) && struct_.key == structure.key;
            }

            public bool IsBuildingShip(ShipBlueprint bp)
            {
                if (productionQueue.Count == 0)
                {
                    return false;
                }

                // Blueprints are compared by reference, not by key.
                ShipBlueprint newBP = this.productionQueue[0].queueItem.Buildable as ShipBlueprint;
                return (newBP != null) && newBP == bp;
            }

            public bool IsTradingGoods()
            {
                if (productionQueue.Count == 0)
                {
                    return false;
                }

                ColonyProject project = this.productionQueue[0].queueItem.Buildable as ColonyProject;
                return (project != null) && project.key == "colonyproject_trade_goods";
            }

            public QueueItem GetCurrentProduction()
            {
				// Returns null for an empty queue, so callers must check before use.
				if (productionQueue.Count == 0)
				{
					return null;
				}
				return this.productionQueue[0].queueItem;
            }

            public bool IsExporting()
            {
                if (productionQueue.Count == 0)
                {
                    return false;
                }

                ColonyProject project = this.productionQueue[0].queueItem.Buildable as ColonyProject;
                return (project != null) && project.key == "colonyproject_export";
            }

            public bool IsCleaningPollution()
            {
                if (productionQueue.Count == 0)
                {
                    return false;
                }

                ColonyProject project = this.productionQueue[0].queueItem.Buildable as ColonyProject;
                return (project != null) && project.key == "colonyproject_pollution_cleanup";
            }

            public void SetFocus(FocusType f, bool reportToFrontEnd = true)
            {
                // Setting the focus always recalculates worker production. reportToFrontEnd is
                // passed through to that recalculation.
                focus = f;
                UpdateWorkersProduction(reportToFrontEnd);
            }

            public bool IsFocusValid(FocusType f)
            {
                // Every focus value except Count is accepted.
                return !(f == FocusType.Count);
            }
        }
    }
}
