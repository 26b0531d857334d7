/*
 * Handles a colony's hand-over between civilizations, its per-turn update, food-driven population
 * growth and starvation, its planetary shield and the espionage missions aimed at it. OnTurn
 * drives the turn: it updates espionage, settles or rolls revolts, applies production to the head
 * of the queue, calls UpdatePopulation, stores pollution, grows marines and armor, regenerates the
 * shield and completes or cancels queued items. Population change rests on accumLifePoints, which
 * UpdatePopulation fills from turnFoodDelta and lithovore life points and spends against
 * GetRequiredLifePoints. GetNextPopulationLevel and GetPopulationGrowthETA predict from the same
 * values without assigning them. ChangeOwner strips duplicate and non-transferable structures
 * before the base hand-over, then resets queue, morale, focus and missions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using AI;
using Backend.Espionage;
using Backend.Notifications;
using Backend.RandomEvents;
using Backend.Achievements;

namespace Backend.Settlements
{
    public partial class Colony : Settlement, Leader.IAssignment
    {
        /// <summary>
        /// Two paths exist: a revolting colony handed back to the civilization that is already
        /// Owner is restored in place and returns early, keeping structures and queue; any other
        /// change demolishes non-transferable structures, calls the base hand-over and resets
        /// production, focus and missions.
        /// </summary>
        public override void ChangeOwner(Civilization newOwner, LostReason reason, List<Fleet> invasorFleets)
        {
            // Automatic governing is switched off on every owner change, so the receiving
            // civilization starts with manual control.
            autobuild = false;
            // Runs before Owner changes, so the system-unique check compares against the new
            // owner's other colonies in this system.
            RemoveDuplicateStructures(newOwner);
            // Ending a revolt clears every civilization's InciteRevolt effect on this colony, so
            // the revolt cannot be counted as still driven by a mission afterwards.
            if (isInRevolt)
            {
                isInRevolt = false;
                foreach (MajorCivilization e in activeEffects.Keys)
                {
                    if (activeEffects[e].ContainsKey(MissionEffect.InciteRevolt))
                    {
                        activeEffects[e].Remove(MissionEffect.InciteRevolt);
                    }
                }
                // Only civilizations whose stored knowledge still shows the revolt get a refresh;
                // the status message is sent only on a client, to its local civilization.
                foreach (MajorCivilization civ in universe.MajorCivilizations)
                {
                    KnownPlanetData kpd = civ.GetKnownPlanetData(ColonizedPlanet);
                    if (kpd != null && kpd.ColonyData != null && kpd.ColonyData.IsInRevolt)
                    {
                        kpd.RefreshSettlement(this, true);
                        if (!universe.IsServer && civ.IsLocal())
                        {
                            universe.DispatchMessage(new MessageColonyRevoltStatus(kpd, newOwner, MessageColonyRevoltStatus.Reason.RevoltStarted));
                        }
                    }
                }
                // This branch runs when the revolt ends with the colony going to the civilization
                // that already owns it, so no structures are demolished and the base hand-over is
                // skipped.
                if (newOwner == Owner)
                {
                    ColonizedPlanet.GenerateProductionGrid(true);
                    newOwner.OnSettlementOwned(this);
                    // A structure with a system-wide morale multiplier changes the workers' output
                    // of every colony this owner has at the star, so all of them are recalculated;
                    // otherwise only this colony is.
                    if (structures.Any(s => s.moraleMultiplierBonusSystem != 0f))
                    {
                        foreach (Colony c2 in ColonizedPlanet.GetStar().GetColonies(Owner))
                        {
                            c2.UpdateWorkersProduction(true);
                        }
                    }
                    else
                    {
                        UpdateWorkersProduction(true);
                    }
                    Placement.ReportChange();
                    UpdateVisibilityRange();
                    Owner.AppendNotification(new NotificationColonyIsIdle(this));
                    Owner.CheckDeficit();
                    newOwner.CheckDeficit();
                    universe.DispatchMessage(new MessageRefreshEmpire(Owner.ID));
                    universe.DispatchMessage(new MessageOnSettlementOwnerChanged(Placement, reason, Owner));
                    DoInterruptBlockade();
                    return;
                }
            }
            // Checked while Owner is still the previous holder: that civilization's export
            // projects at the home star are cancelled and its traffic there removed, since the
            // administration structure is about to change hands or be demolished.
            if (this.HasStructure("structure_interplanetary_administration"))
            {
                var host = ColonizedPlanet.homeStar.GetColonies(Owner);
                foreach (var c in host)
                {
                    IBuildable item = c.GetCurrentProductionBuildable();
                    if (item != null && item.GetIdentifierAsString().Equals("colonyproject_export"))
                    {
                        c.CancelProduction();
                    }
                }
                universe.DispatchMessage(new MessageRemoveTraffic(this.ColonizedPlanet.homeStar, this.Owner));
            }
            // Snapshot taken before the colony base is added, so the demolition loop below never
            // touches the base; an empty colony with no transferable structure still keeps one
            // structure after the hand-over.
            List<ColonyStructureType> structuresCopy = new List<ColonyStructureType>(structures);
            if (Population == 0)
            {
                if (structures.Where(structure => structure.isTransferable).ToArray().Length == 0)
                {
                    structures.Add(ColonyStructureType.Get("structure_colony_base"));
                }
            }
            // Iterates the snapshot because DemolishStructure works on the live structures list;
            // each non-transferable structure is removed with reason Invaded whatever reason was
            // passed in.
            foreach (ColonyStructureType type in structuresCopy)
            {
                if (!type.isTransferable)
                {
                    DemolishStructure(type.key, LostReason.Invaded, newOwner);
                }
            }
            base.ChangeOwner(newOwner, reason, invasorFleets);
            // The previous owner's queue, assimilation progress and focus are discarded; focus is
            // reset to Balanced and the new owner's deficit and empire view are refreshed.
            productionQueue.Clear();
            ResetCitizenAssimilation();
            RefreshMorale();
            ColonizedPlanet.GenerateProductionGrid(true);
            Owner.AppendNotification(new NotificationColonyIsIdle(this));
            SetFocus(FocusType.Balanced, true);
            Owner.CheckDeficit();
            universe.DispatchMessage(new MessageRefreshEmpire(Owner.ID));
            Owner.OnAchievementEvent(AchievementEventType.RESEARCH_OUTPUT_CHANGE, 1);
            // Called with false, so missions of the civilization now recorded as Owner retreat
            // directly and all others refresh local data before retreating.
            AbortAllLocalMissions(false);
            newOwner.CheckGNNColoniesInPlanetsEvent(this);
            DoInterruptBlockade();
        }

        /// <summary>
        /// Runs after loading saved data; negative marine or armor counts are clamped to zero so
        /// later capacity and growth arithmetic starts from a valid army size.
        /// </summary>
        [GameDataPostDeserializeCallback]
        public void PostDeserialize()
        {
            FixVersionCompatibility();
            if (marinesCount < 0) marinesCount = 0;
            if (armorCount < 0) armorCount = 0;
        }

        private void FixVersionCompatibility()
        {

        }

        /// <summary>
        /// Walks the snapshot from the end so RemoveAt(i) never shifts an entry not yet visited. An
        /// empire-unique structure is demolished when the new owner has already built it anywhere;
        /// a system-unique one only when another colony of the new owner at this star has it.
        /// </summary>
        private void RemoveDuplicateStructures(Civilization newOwner)
        {
            List<ColonyStructureType> structuresCopy = new List<ColonyStructureType>(structures);
            for (int i = structuresCopy.Count - 1; i >= 0; i--)
            {
                if (structuresCopy[i].empireUnique && newOwner.HasBuiltStructure(structuresCopy[i].key))
                {
                    DemolishStructure(structuresCopy[i].key, LostReason.Invaded, newOwner);
                    structuresCopy.RemoveAt(i);
                    // Skips the system-unique check, since this entry is already gone from the
                    // snapshot.
                    continue;
                }

                if (structuresCopy[i].systemUnique)
                {
                    foreach (var c in ColonizedPlanet.GetStar().GetColonies(newOwner))
                    {
                        if (c != this && c.HasStructure(structuresCopy[i]))
                        {
                            DemolishStructure(structuresCopy[i].key, LostReason.Invaded, newOwner);
                            structuresCopy.RemoveAt(i);
                            // One demolition is enough; leaving the colony loop avoids demolishing
                            // or removing the same index twice.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns both system-unique and empire-unique structures except structure_capitol, in
        /// reverse of their order in structures because the scan runs from the end.
        /// </summary>
        public List<ColonyStructureType> GetSystemUniqueStructures()
        {
            List<ColonyStructureType> structuresCopy = new List<ColonyStructureType>(structures);
            List<ColonyStructureType> structuresCopy2 = new List<ColonyStructureType>();
            for (int i = structuresCopy.Count - 1; i >= 0; i--)
            {
                if (structuresCopy[i].systemUnique || structuresCopy[i].empireUnique)
                {
                    if (structuresCopy[i].key != "structure_capitol")
                    {
                        structuresCopy2.Add(structuresCopy[i]);
                    }
                }
            }
            return structuresCopy2;
        }

        /// <summary>
        /// Arrays are copied from espionageMissions and each mission list, so the loops walk fixed
        /// snapshots even if retreating agents alter those collections. With retreatLocals false,
        /// missions whose alegiance is Owner retreat their agents directly; every other mission,
        /// and all missions when retreatLocals is true, refresh each agent's local data before
        /// retreating it.
        /// </summary>
        private void AbortAllLocalMissions(bool retreatLocals)
        {
            MajorCivilization[] espionageList = espionageMissions.Keys.ToArray();
            for (int i = 0; i < espionageList.Length; i++)
            {
                Mission[] tempMissions = espionageMissions[espionageList[i]].ToArray();
                for (int j = tempMissions.Length - 1; j >= 0; j--)
                {
                    if (tempMissions[j] != null)
                    {
                        if (tempMissions[j].alegiance == Owner && !retreatLocals)
                        {
                            for (int k = 0; k < tempMissions[j].assignedAgents.Count; k++)
                            {
                                tempMissions[j].assignedAgents[k].Retreat();
                            }
                        }
                        else
                        {
                            for (int k = tempMissions[j].assignedAgents.Count - 1; k >= 0; k--)
                            {
                                tempMissions[j].assignedAgents[k].RefreshLocalData();
                                tempMissions[j].assignedAgents[k].Retreat();
                            }
                        }
                    }
                    else
                    {
                        // A null entry is logged and skipped; the remaining missions are still
                        // processed.
                        Client.LogError("Espionage Mission is NULL and it should't be");
                    }
                }
            }
        }

        /// <summary>
        /// Each starting structure goes through OnStructureConstructionFinished exactly as if built
        /// by production, so its completion effects apply.
        /// </summary>
        public void AddCapitalStructures(List<ColonyStructureType> startingStructures)
        {
            for (int i = 0; i < startingStructures.Count; i++)
            {
                OnStructureConstructionFinished(startingStructures[i]);
            }
        }

        /// <summary>
        /// The shield is the first structure in list order with planetDefense above zero; later
        /// ones are ignored, matching GetTotalShield.
        /// </summary>
        public ColonyStructureType GetShield()
        {
            ColonyStructureType ret = null;
            foreach (ColonyStructureType st in structures)
            {
                if (st.planetDefense > 0)
                {
                    ret = st;
                    break;
                }
            }
            return ret;
        }

        public string GetShieldName()
        {
            ColonyStructureType st = GetShield();
            if (st == null)
            {
                return "";
            }
            return st.GetName();
        }

        /// <summary>
        /// Invasion is blocked only when a shield exists, its type sets blocksInvasion and its
        /// current strength after damage is above zero.
        /// </summary>
        public bool IsShieldBlockingInvasion()
        {
            ColonyStructureType shieldType = GetShield();
            if (shieldType == null)
            {
                return false;
            }
            else if (!shieldType.blocksInvasion)
            {
                return false;
            }
            return (GetCurrentShield() > 0);
        }

        /// <summary>
        /// Full strength of the first shield structure, or 0 with none, which also keeps HitShield
        /// from dividing by zero.
        /// </summary>
        public int GetTotalShield()
        {
            ColonyStructureType ss = structures.FirstOrDefault(s => s.planetDefense > 0);
            if (ss == null)
            {
                return 0;
            }
            return ss.planetDefense;
        }

        /// <summary>
        /// Full strength scaled by shieldIntegrity (0 to 1) and truncated: planetDefense 50 at
        /// integrity 0.5 gives 25, and at 0.33 gives 16.
        /// </summary>
        public int GetCurrentShield()
        {
            return (int)(GetTotalShield() * shieldIntegrity);
        }

        /// <summary>
        /// Damage is converted to a fraction of full strength: with planetDefense 50, damage 10
        /// lowers integrity by 0.2; the Math.Min cap stops integrity from going below zero, and
        /// nothing happens without a shield.
        /// </summary>
        public void HitShield(float damage = 1f)
        {
            if (GetTotalShield() > 0)
            {
                shieldIntegrity -= Math.Min(damage / GetTotalShield(), shieldIntegrity);
            }
        }

        /// <summary>
        /// Production minus consumption, forced to 0 inside a time anomaly. Sabotage removes only a
        /// surplus: a delta of +3 becomes 0 while -2 stays -2.
        /// </summary>
        public float GetNetFoodPoints()
        {
            if (this.inTimeAnomaly())
            {
                return 0f;
            }
            float delta = GetFoodProduction() - GetFoodConsumption();
            if (HasEffect(MissionEffect.SabotageFoodSurplus))
            {
                return Math.Min(delta, 0);
            }
            return delta;
        }

        /// <summary>
        /// Without perks each citizen eats 1. With perks each eats 1 minus its race's modifier:
        /// 0.25 gives 0.75, and a modifier of 1 or more gives 0 or less, which is the same
        /// threshold GetLithovorePopulation uses.
        /// </summary>
        public float GetFoodConsumption()
        {
            if (!Owner.universe.allowPerks)
            {
                return population.Count;
            }
            return population.Sum(m => 1 - (float)m.Race.GetRacialPerkValue("perk_food_consumption_modifier"));
        }

        /// <summary>
        /// Requirement for the next citizen, at Population + 1.
        /// </summary>
        public float GetRequiredLifePoints()
        {
            return GetRequiredLifePoints(Population + 1);
        }

        /// <summary>
        /// Life points needed to reach newSize citizens: 0 for size 0 and 1 for size 1; larger
        /// sizes follow a curve between the planet size's minimum and maximum required food, scaled
        /// by the growth multipliers.
        /// </summary>
        public float GetRequiredLifePoints(int newSize)
        {
            if (newSize == 0)
            {
                return 0;
            }
            if (newSize == 1)
            {
                return 1;
            }

            float realSize = newSize - 2;
            float maxPop = MaxPopulation;
            // Uses the start maximum up to half of MaxPopulation and the end maximum past it: with
            // maxPop 12, newSize 7 gives 6 <= 6 and uses maxRequiredFoodStart, while newSize 8
            // uses maxRequiredFoodEnd.
            float maxFood = newSize - 1 <= maxPop / 2 ? ColonizedPlanet.Size.maxRequiredFoodStart : ColonizedPlanet.Size.maxRequiredFoodEnd;
            float differencialPerLevel = maxFood - ColonizedPlanet.Size.minRequiredFood;
            float populationGrowthMultiplier = 1f;
            // The universe growth speed setting raises every requirement by its value: 0.5 makes
            // each citizen cost 1.5 times as much.
            if (universe.populationGrowthSpeed != null)
            {
                populationGrowthMultiplier = 1 + universe.populationGrowthSpeed.value;
            }
            // The base term (realSize / ((maxPop - 2) / 2) - 1) runs from -1 at newSize 2 to about
            // +1 at MaxPopulation. Example: with maxPop 12 and newSize 7, realSize is 5, so the
            // base is 5/5 - 1 = 0 and the requirement equals minRequiredFood times the
            // multipliers. A negative base is raised by its size and keeps its sign, as Math.Pow
            // with a fractional INCREMENTAL_GROWTH_FACTOR returns NaN for it.
            float growthBase = realSize / ((maxPop - 2f) / 2f) - 1f;
            return (float)(ColonizedPlanet.Size.minRequiredFood + Math.Sign(growthBase) * Math.Pow(Math.Abs(growthBase), INCREMENTAL_GROWTH_FACTOR) * differencialPerLevel) * GetTotalPopulationGrowthMultiplier() * populationGrowthMultiplier;
        }

        /// <summary>
        /// Adds structure, leader (percent divided by 100), civilization, event and resource
        /// bonuses, then inverts: a total of 0.25 gives 1 / 1.25 = 0.8, so bonuses shrink the food
        /// requirement. A total of -1 or less would make the division zero or negative, so the
        /// floor MIN_POPULATION_GROWTH_MULTIPLIER is returned instead, as it is for any smaller
        /// result.
        /// </summary>
        public float GetTotalPopulationGrowthMultiplier()
        {
            float totalMultiplier = 0f;
            foreach (ColonyStructureType type in structures)
            {
                totalMultiplier += type.populationGrowthMultiplierBonus;
            }
            totalMultiplier += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_POPULATION_GROWTH, 0f) / 100f;
            totalMultiplier += Owner.GetPopulationGrowthMultiplierBonus();
            totalMultiplier += GetPopulationGrowthMultiplierBonusFromEvents();
            totalMultiplier += GetPopulationGrowthMultiplierBonusFromResources();
            if (totalMultiplier <= -1f)
            {
                return MIN_POPULATION_GROWTH_MULTIPLIER;
            }
            float modifier = 1f / (1 + totalMultiplier);
            if (modifier < MIN_POPULATION_GROWTH_MULTIPLIER)
            {
                return MIN_POPULATION_GROWTH_MULTIPLIER;
            }
            return modifier;
        }

        /// <summary>
        /// Only the first PopulationBoomEvent targeting this colony counts, and its multiplier is
        /// returned negated.
        /// </summary>
        public float GetPopulationGrowthMultiplierBonusFromEvents()
        {
            foreach (var activeEvent in universe.activeRandomEvents)
            {
                if (activeEvent is PopulationBoomEvent && activeEvent.targetColony == this)
                {
                    return -((PopulationBoomEvent)activeEvent).multiplier;
                }
            }
            return 0f;
        }

        /// <summary>
        /// Each resource type with a positive amount on the planet adds its percentual bonus once,
        /// whatever the amount.
        /// </summary>
        public float GetPopulationGrowthMultiplierBonusFromResources()
        {
            float ret = 0.0f;
            foreach (PlanetaryResourceType prt in ColonizedPlanet.planetaryResources.Where(pr => pr.Value > 0).Select(s => s.Key))
            {
                ret += prt.populationGrowthPercentualBonus;
            }

            return ret;
        }

        /// <summary>
        /// Reads as 0 inside a time anomaly, while the stored accumLifePoints is left as it is.
        /// </summary>
        public float GetAccumulatedLifePoints()
        {
            if (this.inTimeAnomaly())
            {
                return 0f;
            }
            return accumLifePoints;
        }

        /// <summary>
        /// Predicts the population after the next UpdatePopulation without changing state; inside a
        /// time anomaly, with no citizens or with zero addition it returns the current size.
        /// </summary>
        public int GetNextPopulationLevel()
        {
            if (this.inTimeAnomaly())
            {
                return this.Population;
            }
            float membersAddition = turnFoodDelta * GetNonLithovorePopulationShare() + GetLithovorePopulationLifePoints();
            if (Population == 0 || membersAddition == 0)
            {
                return Population;
            }
            int popAddition = 0;
            // With positive addition the stock is spent on successive requirements while it stays
            // above them and the cap allows; when the stock cannot pay even the first, one citizen
            // is still added to the estimate.
            if (membersAddition > 0)
            {
                if (Population < MaxPopulation)
                {
                    float supplyAccum = accumLifePoints + membersAddition;
                    if (supplyAccum > GetRequiredLifePoints(Population + popAddition + 1))
                    {
                        // Example: stock 5, addition 20, requirements 12 then 15: 25 > 12 adds one
                        // and leaves 13, 13 > 15 fails, so the estimate is Population + 1.
                        for (; Population + popAddition < MaxPopulation && supplyAccum > GetRequiredLifePoints(Population + popAddition + 1); supplyAccum -= GetRequiredLifePoints(Population + popAddition + 1), popAddition++) ;
                    }
                    else
                    {
                        popAddition++;
                    }
                }
            }
            else
            {
                // The shrink estimate uses only the food term, without lithovore life points, and
                // each lost citizen gives back the requirement of the size it leaves; when the
                // stock already meets the current requirement, one citizen is still taken off the
                // estimate.
                float supplyAccum = accumLifePoints + turnFoodDelta * GetNonLithovorePopulationShare();
                if (supplyAccum < GetRequiredLifePoints(Population + popAddition))
                {
                    for (; Population + popAddition > 0 && supplyAccum < GetRequiredLifePoints(Population + popAddition); supplyAccum += GetRequiredLifePoints(Population + popAddition), popAddition--) ;
                }
                else
                {
                    popAddition--;
                }
            }
            return Population + popAddition;
        }

        /// <summary>
        /// Starvation advice is shown whenever this turn's food delta is negative; the pollution
        /// warning needs pollution being produced, a biome downgrade in 1 to 5 turns and a head
        /// item other than the pollution cleanup project.
        /// </summary>
        public void EndTurnNotification()
        {
            if (turnFoodDelta < 0)
            {
                Owner.tutorials.ShowAdvice("advice_starvation", -1, Placement.ID);
            }
            int pollETA = GetPollutionETAToDowngradeBiome(true);
            if (GetPollutionProduced(true) > 0 && pollETA > 0 && pollETA <= 5)
            {
                if (CurrentProductionItem == null || CurrentProductionItem.Buildable.GetIdentifierAsString() != "colonyproject_pollution_cleanup")
                {
                    Owner.tutorials.ShowAdvice("advice_high_pollution", -1, Placement.ID);
                    Owner.AppendNotification(new NotificationPollutionHigh(this));
                }
            }
        }

        /// <summary>
        /// Searches from the newest notification, so the most recent production-finished notice for
        /// this colony is returned, or null.
        /// </summary>
        private NotificationProductionFinished GetProductionFinishedNotification()
        {
            for (int i = Owner.notifications.Count - 1; i >= 0; i--)
            {
                if (Owner.notifications[i] is NotificationProductionFinished && ((NotificationProductionFinished)Owner.notifications[i]).colonyID == this.ID)
                {
                    return (NotificationProductionFinished)Owner.notifications[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Per-turn update; its order matters, since production is applied before items are checked
        /// for completion and population is updated before armies, shield and queue.
        /// </summary>
        internal override void OnTurn()
        {
            base.OnTurn();
            isMatureStage = Awareness.CalculateColonyMature(this);
            // Emptied at the start of each turn, so IsNewCitizen only reports citizens recorded
            // during this turn.
            newCitizens.Clear();
            GameRandom random = GetRandom(0);
            UpdateEspionage();
            // Espionage is updated even for an empty colony; everything after this needs citizens.
            if (Population <= 0)
            {
                return;
            }
            if (isInRevolt)
            {
                // While a revolt lasts the colony does nothing else; on its end turn the revolt
                // ends and the normal turn continues.
                if (revoltEndTurn != universe.turn)
                {
                    return;
                }
                EndRevolt();
            }
            else if (Morale < MORALE_TOLERANCE && Population > 1)
            {
                Owner.tutorials.ShowAdvice("advice_revolt_warning", -1, Placement.ID);
                // Rolls once every REVOLT_ROLL_FREQUENCY + 1 turns: with frequency 3 a roll
                // happens, the counter then counts 3, 2, 1, 0 without rolling, and the next roll
                // comes on the fifth turn.
                if (turnsSinceRevoltRoll > 0)
                {
                    turnsSinceRevoltRoll--;
                }
                else
                {
                    turnsSinceRevoltRoll = REVOLT_ROLL_FREQUENCY;
                    // Each marine lowers the revolt chance by INFANTRY_REVOLT_SUPPRESSION; once
                    // that reaches REVOLT_CHANCE the difference is zero or negative and no roll
                    // can succeed.
                    if (random.NextDouble() < (REVOLT_CHANCE - INFANTRY_REVOLT_SUPPRESSION * marinesCount))
                    {
                        StartRevolt(false);
                        return;
                    }
                }
            }
            RefreshMorale();

            if (population.Count(m => m.OnStrike) > 0)
            {
                Owner.OnAchievementEvent(AchievementEventType.CITIZEN_ON_STRIKE);
            }
            lastColonistAssignment = ProductionSquare.SquareType.None;

            float productionPoints = GetProductionPoints();
            // Production goes to the head of the queue only when the colony is not trading goods,
            // exporting or cleaning pollution; the value returned by ApplyProduction is kept in
            // accumProductionPoints and added to next turn's points.
            if (!IsTradingGoods() && !IsExporting() && !IsCleaningPollution() && productionQueue.Count > 0)
            {
                // Records the head item in workInProgress under its identifier, once per
                // identifier.
                if (!workInProgress.ContainsKey(CurrentProductionItem.Buildable.GetIdentifierAsString()))
                {
                    workInProgress.Add(CurrentProductionItem.Buildable.GetIdentifierAsString(), CurrentProductionItem.Item);
                }
                accumProductionPoints = productionQueue.First().queueItem.ApplyProduction(productionPoints + accumProductionPoints, this);
            }

            Colony sysCap = GetSystemCapitol(ColonizedPlanet.homeStar, Owner);
            // The food delta is recomputed only when GetSystemCapitol finds no capitol for this
            // star and owner; otherwise turnFoodDelta keeps the value it already had.
            if (sysCap == null)
            {
                turnFoodDelta = GetNetFoodPoints();
            }

            // The population is updated when starving, below the cap, or when the stock has not
            // yet reached the next requirement.
            if (turnFoodDelta < 0 || Population < MaxPopulation || accumLifePoints < GetRequiredLifePoints(Population + 1))
            {
                UpdatePopulation();
            }

            // Stops here if the colony is deleted by this point, so no pollution, armies or
            // production are handled for it.
            if (IsDeleted())
            {
                return;
            }
            if (!(Owner is IndependentCivilization))
            {
                // Independent civilizations store no pollution. Otherwise auto cleanup is scaled
                // by the difficulty multiplier capped at 1: produced 10, cleanup 4, multiplier 0.5
                // stores 10 - 2 = 8.
                ColonizedPlanet.StorePollution((int)GetPollutionProduced(true) - (int)(autoCleanupPollution * Math.Min(Owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.COLONY_PRODUCTION), 1f)));
            }

            // update armies
            if (marinesCount < GetMarinesCapacity())
            {
                // Growth is capped so the count never passes capacity; an existing surplus above
                // capacity is left untouched.
                marinesCount = Math.Min(marinesCount + GetMarinesGrowth(), GetMarinesCapacity());
            }

            if (armorCount < GetArmorCapacity())
            {
                armorCount = Math.Min(armorCount + GetArmorGrowth(), GetArmorCapacity());
            }

            // recover shield
            shieldIntegrity += Math.Min(1f - shieldIntegrity, SHIELD_REGENERATION_RATE);

            if (productionQueue.Count >= 1)
            {
                // Cost is read before VerifyItemsInQueue may cancel the head item; only a head
                // item with positive cost advances the tutorial counter below.
                float oldProductionCost = GetCurrentProductionCost();
                VerifyItemsInQueue();
                // if the queue still has items
                if (productionQueue.Count > 0 && CurrentProductionItem.Item.IsFinished(this))
                {
                    productionBought = false;
                    // Structures and single or race ships leave the queue once built; a ship
                    // blueprint stays while its entry repeats, and a mass-production item builds
                    // GetPackSize ships before leaving. Colony projects go to
                    // OnColonyProjectFinished, with no removal here.
                    if (productionQueue[0].queueItem.Buildable is ColonyStructureType)
                    {
                        OnStructureConstructionFinished(productionQueue[0].queueItem.Buildable as ColonyStructureType);
                        RemoveFinishedProductionFromQueue();
                    }
                    else if (productionQueue[0].queueItem.Buildable is ShipBlueprint)
                    {
                        OnShipConstructionFinished(productionQueue[0].queueItem.Buildable as ShipBlueprint);
                        if (!productionQueue[0].isRepeating())
                        {
                            RemoveFinishedProductionFromQueue();
                        }
                    }
                    else if (productionQueue[0].queueItem.Buildable is ShipMassProductionItem)
                    {
                        var massProd = productionQueue[0].queueItem.Buildable as ShipMassProductionItem;
                        for (int j = 0; j < massProd.GetPackSize(); j++)
                        {
                            OnShipConstructionFinished(massProd.Blueprint, massProd.GetPassengerRace());
                        }
                        RemoveFinishedProductionFromQueue();
                    }
                    else if (productionQueue[0].queueItem.Buildable is ShipRaceProductionItem)
                    {
                        var raceProd = productionQueue[0].queueItem.Buildable as ShipRaceProductionItem;
                        OnShipConstructionFinished(raceProd.Blueprint, raceProd.Race);
                        RemoveFinishedProductionFromQueue();
                    }
                    else
                    {
                        OnColonyProjectFinished(productionQueue[0].queueItem.Buildable as ColonyProject);
                    }
                    if (oldProductionCost > 0 && Owner is MajorCivilization)
                    {
                        var Civ = Owner as MajorCivilization;
                        // Tutorial advice follows the count of finished paid items: the first
                        // shows population management and the second the space factory advice.
                        if (Civ.finishedStructures == 1)
                        {
                            Owner.tutorials.ShowAdvice("advice_population_management", -1);
                        }
                        if (Civ.finishedStructures == 2)
                        {
                            Owner.tutorials.ShowAdvice("advice_build_space_factory", -1);
                        }
                        Civ.finishedStructures++;
                    }
                }
                // Verified again, since finishing an item can change what the colony may build.
                VerifyItemsInQueue();
            }
            if (Autobuild)
            {
                // After the governor picks production, the latest production-finished notice is
                // updated to name the new head item.
                Govern();
                if (productionQueue.Count > 0)
                {
                    IBuildable nextItem = productionQueue[0].Buildable;
                    NotificationProductionFinished notificationProdFinished = GetProductionFinishedNotification();
                    if (notificationProdFinished != null)
                    {
                        notificationProdFinished.SetNextInQueue(nextItem);
                    }
                }
            }
            UpdateCitizens();
            Placement.ReportChange();
            return;
        }

        internal void OnPlanetAffectedByPollution()
        {
            Owner.tutorials.ShowAdvice("advice_pollution_start", -1, Placement.ID);
            Colony sysCap = GetSystemCapitol(ColonizedPlanet.homeStar, Owner);

            if (sysCap == null)
            {
                turnFoodDelta = GetNetFoodPoints();
            }
        }

        /// <summary>
        /// Walks the queue backwards so CancelProduction(i) does not shift entries still to be
        /// checked. Mass-production items are cancelled when the hull disallows mass production,
        /// when a civilian hull's bulk count is negative, when the pack needs more marines than the
        /// colony holds, or when the blueprint is no longer available; any other item must still be
        /// among the available buildables.
        /// </summary>
        private void VerifyItemsInQueue()
        {
            for (int i = productionQueue.Count - 1; i >= 0; i--)
            {
                if (productionQueue[i].Buildable is ShipMassProductionItem)
                {
                    ShipMassProductionItem smpi = productionQueue[i].Buildable as ShipMassProductionItem;
                    if (!smpi.Blueprint.hull.allowMassProduction)
                    {
                        CancelProduction(i);
                    }
                    else if (smpi.Blueprint.hull.civilianRequired)
                    {
                        if (GetMaxBulkCount(smpi.Blueprint, smpi.GetPassengerRace()) < 0)
                        {
                            CancelProduction(i);
                        }
                    }
                    else if (TRANSPORT_MARINES_REQUIRED && smpi.Blueprint.hull.marinesRequired != 0 && (int)(marinesCount) - smpi.GetPackSize() * Owner.GetTransportInfantryCapacityBPOnly(smpi.Blueprint) < 0)
                    {
                        CancelProduction(i);
                    }
                    else if (!GetAvailableShips(true).Contains(smpi.Blueprint))
                    {
                        CancelProduction(i);
                    }
                }
                else if (!GetAvailableBuildables(true).Contains(productionQueue[i].Buildable))
                {
                    CancelProduction(i);
                }
            }
        }

        /// <summary>
        /// The settlement is destroyed only when Population reads 0 after the clear and no
        /// structures remain; otherwise the empty colony stays with its structures.
        /// </summary>
        internal void KillAllPopulation(LostReason reason, Civilization remover, List<Fleet> involvedFleets = null)
        {
            this.population.Clear();
            if (Population == 0 && structures.Count == 0)
            {
                Placement.OnSettlementDestroyed(reason, remover, involvedFleets);
            }
        }

        public bool IsNewCitizen(Citizen occupant)
        {
            return occupant != null && newCitizens.Contains(occupant);
        }

        /// <summary>
        /// Lithovores are citizens whose race's food modifier is 1 or more; without perks there are
        /// none.
        /// </summary>
        public int GetLithovorePopulation()
        {
            if (!Owner.universe.allowPerks)
            {
                return 0;
            }
            return population.Count(m => (float)m.Race.GetRacialPerkValue("perk_food_consumption_modifier") >= 1);
        }

        public float GetLithovorePopulationLifePoints()
        {
            // Richness production times lithovore share times the food difficulty multiplier: with
            // 2 of 8 citizens lithovore the share is 0.25. Without gravity generators the result
            // is also scaled by the owner race's gravity multiplier for this planet.
            float ret = ColonizedPlanet.MineralRichness.lithovoreLifePointProduction * GetLithovorePopulationShare() * Owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.FOOD_PRODUCTION);
            if (!HasStructure("structure_gravity_generators"))
            {
                string gravityTolerance = (string)(Owner.universe.allowPerks ? Owner.race.GetRacialPerkValue("perk_gravity_tolerance") : Owner.race.GetDefaultRacialPerkValue("perk_gravity_tolerance"));
                ret = Owner.race.GetNaturalGravityProductionMultiplier(ColonizedPlanet.GetGravityLevel(), gravityTolerance) * ret;
            }

            return ret;
        }

        public float GetLithovorePopulationShare()
        {
            // An empty colony returns 0 instead of dividing by zero, which makes the non-lithovore
            // share 1.
            if (Population == 0)
            {
                return 0f;
            }
            return (float)GetLithovorePopulation() / Population;
        }

        public float GetNonLithovorePopulationShare()
        {
            return 1f - GetLithovorePopulationShare();
        }

        /// <summary>
        /// Turns until the next citizen grows at this turn's food rate (1 when the stock, with this
        /// turn's addition, pays for it, whatever the rate); negative: turns until a citizen starves
        /// (-3 = in 3 turns); 0: stagnant or full.
        /// </summary>
        public int GetPopulationGrowthETA()
        {
            // Examples: missing 10 with addition 3 gives ceil(3.33) = 4 turns; stock 7 with
            // addition -2 gives floor(3.5) + 1 = 4, returned as -4.
            float membersAddition = turnFoodDelta * GetNonLithovorePopulationShare() + GetLithovorePopulationLifePoints();
            float missing = GetRequiredLifePoints(Population + 1) - accumLifePoints;
            if (missing <= membersAddition && Population < MaxPopulation)
            {
                return 1;
            }
            if (membersAddition < 0)
            {
                return Population > 0 ? -((int)Math.Floor(accumLifePoints / -membersAddition) + 1) : 0;
            }
            if (membersAddition == 0 || Population >= MaxPopulation)
            {
                return 0;
            }
            return Math.Max(1, (int)Math.Ceiling(missing / membersAddition));
        }

        /// <summary>
        /// Adds this turn's life points to the stock, grows one citizen per paid requirement, caps
        /// the stock at the next requirement and, when the stock is negative, removes at most one
        /// citizen per call.
        /// </summary>
        public void UpdatePopulation()
        {
            GameRandom random = GetRandom(0);
            float membersAddition = turnFoodDelta * GetNonLithovorePopulationShare() + GetLithovorePopulationLifePoints();
            accumLifePoints += membersAddition;
            while (accumLifePoints >= GetRequiredLifePoints(Population + 1) && Population < MaxPopulation)
            {
                // Structures return part of the spent stock: carryover 0.25 on a requirement of 20
                // subtracts only 15.
                float cost = 1f;
                foreach (ColonyStructureType type in structures)
                {
                    cost -= type.foodCarryoverRatio;
                }
                accumLifePoints -= GetRequiredLifePoints(Population + 1) * cost;
                // Each citizen weighs 0.5 + 0.5 times the Loyalty value of
                // perk_population_growth_modifier under its Race key, so a modifier of 0 weighs
                // 0.5 and 1 weighs 1; the new citizen's race is rolled from these weights.
                Dictionary<string, float> races = new Dictionary<string, float>();
                for (int i = 0; i < population.Count; i++)
                {
                    if (!races.ContainsKey(population[i].Race.key))
                    {
                        races.Add(population[i].Race.key, 0);
                    }
                    races[population[i].Race.key] += 1f / 2f + 1 / 2f * (float)population[i].Loyalty.GetRacialPerkValue("perk_population_growth_modifier");
                }
                ChanceRoulette racesRoulette = new ChanceRoulette(races);
                IncreasePopulation(universe.GetRaceByKey(racesRoulette.RollChance(random)));
                Owner.tutorials.ShowAdvice("advice_colony_growth", -1, Placement.ID);
            }
            // Leaves at most the next citizen's requirement in stock, so surplus beyond it is
            // dropped.
            while (accumLifePoints > GetRequiredLifePoints(Population + 1))
            {
                accumLifePoints = GetRequiredLifePoints(Population + 1);
            }
            // Only for the local civilization, while the stock is not negative: warns when
            // FOOD_WARNING_ON_TURN more turns at this rate would drive it below zero.
            if (accumLifePoints >= 0)
            {
                if (Client.GetLocalCivilizationID() == this.Owner.ID)
                {
                    if (accumLifePoints + membersAddition * NotificationReduction.FOOD_WARNING_ON_TURN < 0)
                    {
                        Owner.AppendNotification(new NotificationScripted(NotificationType.Get("notification_starving"), ColonizedPlanet, new string[] { ColonizedPlanet.Name }));
                    }
                }
            }
            while (accumLifePoints < 0)
            {
                // Pirates keep their last citizen. On a plague's initial turn no citizen is lost
                // and the stock stays negative; otherwise one citizen dies and the stock is reset
                // to SAFETY_FOOD_SUPPLY times the requirement of the size before the loss.
                if (Owner is PirateCivilization ? Population > 1 : Population > 0)
                {
                    var plg = universe.activeRandomEvents.Where(r => r is PlagueEvent && r.targetCiv == Owner && r.targetColony == this).Cast<PlagueEvent>().FirstOrDefault();
                    if (plg != null && plg.InitialTurn)
                    {
                        break;
                    }
                    float addLife = GetRequiredLifePoints(Population) * SAFETY_FOOD_SUPPLY;
                    accumLifePoints = addLife;
                    DecreasePopulation();
                    return;
                }
                else
                {
                    // With no citizen to lose the deficit is dropped and the stock restarts at
                    // zero.
                    accumLifePoints = 0;
                    break;
                }
            }
        }

        public void OnMissionBegun(Mission newMission)
        {
            // The first mission per civilization creates its list; later missions from a known
            // civilization are appended to it.
            if (!espionageMissions.ContainsKey(newMission.alegiance))
            {
                espionageMissions.Add(newMission.alegiance, new List<Mission>() { newMission });
            }
            else if (!espionageMissions[newMission.alegiance].Contains(newMission))
            {
                espionageMissions[newMission.alegiance].Add(newMission);
            }
        }

        public void RerollDirtyMissions()
        {
            // Only missions of civilizations other than Owner whose flag IsDirty is set and whose
            // MissionType is set are rolled again.
            foreach (MajorCivilization c in espionageMissions.Keys.Where(civ => civ != Owner))
            {
                foreach (Mission m in espionageMissions[c])
                {
                    if (m.IsDirty && m.MissionType != null)
                    {
                        this.RollSecurityAgainst(m);
                    }
                }
            }
        }

        /// <summary>
        /// The seed is the turn plus the mission ID, so the same mission rolled twice in one turn
        /// gets the same result. A roll needs a foreign mission with ETA above 2; on a roll below
        /// its risk the fail turn is drawn from random.Next(1, ETA - 1), which is Next(1, 4) for
        /// ETA 5.
        /// </summary>
        private void RollSecurityAgainst(Mission newMission)
        {
            if (newMission.alegiance != this.Owner && newMission.GetETA() - 1 > 1)
            {
                GameRandom random = GetRandom(universe.turn + newMission.ID);
                float randomVal = (float)random.NextDouble();
                float riskTotal = newMission.GetMissionRisk();
                if (randomVal < riskTotal)
                {
                    newMission.turnOfFail = random.Next(1, newMission.GetETA() - 1);
                }
            }
            // The mission is marked clean even when no roll was made, so RerollDirtyMissions skips
            // it until it is flagged again.
            newMission.IsDirty = false;
        }
    }
}
