using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;

using UnityEngine;

using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Galaxy;

using Newtonsoft.Json;

namespace Backend.Settlements {
    public partial class Colony : Settlement, Leader.IAssignment {

        private void UpdateFocusFoodResearch() {
            int maxResearchSlot = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Research, Owner);
            int maxFarmingSlot = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);
            //It is important that each of the 3 new lists contains reference to the same object in sorting order of the current list
            List<Citizen> researchers        = new List<Citizen>();
            List<Citizen> industrials       = new List<Citizen>();
            Citizen topSorted                = null;
            List<Citizen> assignedFarmers   = GetRequiredFarmers(false);
            List<Citizen> sortedResearchWorkers = (from m in population
                                                   where !assignedFarmers.Contains(m)
                                                   orderby m.CalculateOutputType(ProductionSquare.SquareType.Research) descending,
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Industry),
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Food)
                                                   select m).ToList();
            List<Citizen> poolWorkers           = (from m in sortedResearchWorkers
                                                   orderby m.CalculateOutputType(ProductionSquare.SquareType.Industry) descending,
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Food),
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Research)
                                                   select m).ToList();

            // pop is not completed, (a little) optimisation needed, compare best food slot and research slot
            if (this.population.Count < this.MaxPopulation) {
                // food/ research
                List<Citizen> sortedFoodWorkers = (from m in sortedResearchWorkers
                                                   orderby m.CalculateOutputType(ProductionSquare.SquareType.Food) descending,
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Industry),
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Research)
                                                   select m).ToList();
                while ((assignedFarmers.Count < maxFarmingSlot || researchers.Count < maxResearchSlot) && poolWorkers.Count > 0) {
                    int researchSlotPos = researchers.Count;
                    int farmingSlotPos = assignedFarmers.Count;
                    ProductionSquare researchSlot = this.ColonizedPlanet.productionGrid.GetSquare(researchSlotPos, ProductionSquare.SquareType.Research);
                    float researchYield = sortedFoodWorkers.Count > 0 && researchers.Count < maxResearchSlot && researchSlot != null ? sortedResearchWorkers[0].CalculateResearchOutput((int)researchSlot.Output) : 0;
                    ProductionSquare farmingSlot = this.ColonizedPlanet.productionGrid.GetSquare(farmingSlotPos, ProductionSquare.SquareType.Food);
                    float farmingYield = sortedFoodWorkers.Count > 0 && assignedFarmers.Count < maxFarmingSlot && farmingSlot != null ? sortedFoodWorkers[0].CalculateFarmingOutput((int)farmingSlot.Output) : 0;
                    bool placeInResearch = researchYield > farmingYield;
                    if (placeInResearch) {
                        if (researchers.Count < maxResearchSlot) {
                            topSorted = sortedResearchWorkers[0];
                            researchers.Add(topSorted);
                        }
                        // else research is placed, put it in farming
                        else if (assignedFarmers.Count < maxFarmingSlot) {
                            topSorted = sortedFoodWorkers[0];
                            assignedFarmers.Add(topSorted);
                        }
                        // else researchers and farmers are placed (not possible) put it in industry
                        else {
                            topSorted = poolWorkers[0];
                            industrials.Add(topSorted);
                        }
                    }
                    else {
                        if (assignedFarmers.Count < maxFarmingSlot) {
                            topSorted = sortedFoodWorkers[0];
                            assignedFarmers.Add(topSorted);
                        }
                        else if (researchers.Count < maxResearchSlot) {
                            topSorted = sortedResearchWorkers[0];
                            researchers.Add(topSorted);
                        }
                        else {
                            topSorted = poolWorkers[0];
                            industrials.Add(topSorted);
                        }
                    }
                    sortedResearchWorkers.Remove(topSorted);
                    sortedFoodWorkers.Remove(topSorted);
                    poolWorkers.Remove(topSorted);
                }
            }
            else {
                // try to put the pop in research.
                while (researchers.Count < maxResearchSlot && poolWorkers.Count > 0) {
                    if (researchers.Count < maxResearchSlot && researchers.Count <= industrials.Count) {
                        topSorted = sortedResearchWorkers[0];
                        researchers.Add(topSorted);
                    }
                    else {
                        topSorted = poolWorkers[0];
                        industrials.Add(topSorted);
                    }
                    // remove the sorted worker from the pool
                    sortedResearchWorkers.Remove(topSorted);
                    poolWorkers.Remove(topSorted);
                }
            }
            // put the remaining worker in research.
            if (sortedResearchWorkers.Count > 0) {
                researchers.AddRange(sortedResearchWorkers);
            }
            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, researchers);
            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, assignedFarmers);
            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, industrials);
        }

        private void UpdateFocusFood() {
            // A copy list is required / useless allocation needed to sorted the pop.
            int max = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);
            List<Citizen> sortedWorkers = (from m in population
                                           orderby m.CalculateOutputType(ProductionSquare.SquareType.Food) descending,
                                           m.CalculateOutputType(ProductionSquare.SquareType.Industry),
                                           m.CalculateOutputType(ProductionSquare.SquareType.Research)
                                           select m).ToList();

            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, sortedWorkers.GetRange(0, Math.Min(max, sortedWorkers.Count)));
            if (this.population.Count <= max) {
                return;
            }

            // work on the rest of the pop now.
            sortedWorkers.RemoveRange(0, Math.Min(max, sortedWorkers.Count));

            List<Citizen> sortedResearchWorkers = (from m in sortedWorkers
                                                   orderby m.CalculateOutputType(ProductionSquare.SquareType.Research) descending,
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Industry)
                                                   select m).ToList();
            List<Citizen> sortedIndustryWorkers = (from m in sortedWorkers
                                                   orderby m.CalculateOutputType(ProductionSquare.SquareType.Industry) descending,
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Research)
                                                   select m).ToList();
            int maxIndustrySlot = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Industry, Owner);

            //It is important that each of the 3 new lists contains reference to the same object in sorting order of the current list
            List<Citizen> researchers   = new List<Citizen>();
            List<Citizen> industrials   = new List<Citizen>();
            Citizen topSorted            = null;

            while (sortedResearchWorkers.Count > 0 && sortedIndustryWorkers.Count > 0 && industrials.Count < maxIndustrySlot) {
                if (industrials.Count < researchers.Count) {
                    topSorted = sortedIndustryWorkers[0];
                    industrials.Add(topSorted);
                }
                else {
                    topSorted = sortedResearchWorkers[0];
                    researchers.Add(topSorted);
                }
                sortedIndustryWorkers.Remove(topSorted);
                sortedResearchWorkers.Remove(topSorted);
            }
            // opti could be done instead of using AddRange, but AddRange is way cleaner.
            researchers.AddRange(sortedResearchWorkers);

            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, researchers);
            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, industrials);
        }

        private void UpdateFocusProduction() {
            int availableFarmingPos = FOOD_SURPLUS;
            // if the colony is full, no need for +2 food
            if (this.population.Count == this.MaxPopulation) {
                availableFarmingPos = 0;
            }

            //still doing an useless sort even tho the only citiz in farming will be the first to get the best food slot
            //If the useless sort is removed, the rest of below algo should be a little bit changed (but really verry little).
            if (GetFoodConsumption() <= 0) { //if no food needed, no food slot wasted
                availableFarmingPos = 0;
            }
            // fetch the predetermined ids; assume they're right, nothing will appended if wrong
            List<Citizen> assignedFarmers = GetRequiredFarmers(availableFarmingPos != 0);
            int farmingPos = assignedFarmers.Count; // ids starts at 0; count starts at 1
            // A copy list is required / useless allocation needed to sorted the pop.
            List<Citizen> sortedWorkers = (from m in population
                                           where !assignedFarmers.Contains(m)
                                           orderby m.CalculateOutputType(ProductionSquare.SquareType.Industry) descending,
                                           m.CalculateOutputType(ProductionSquare.SquareType.Research),
                                           m.CalculateOutputType(ProductionSquare.SquareType.Food)
                                           select m).ToList();
            int maxIndustrySlot = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Industry, Owner);
            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, sortedWorkers.GetRange(0, Math.Min(maxIndustrySlot, sortedWorkers.Count)));
            if (this.population.Count <= maxIndustrySlot) {
                return;
            }
            // work on the rest of the pop now.
            sortedWorkers.RemoveRange(0, Math.Min(maxIndustrySlot, sortedWorkers.Count));
            List<Citizen> sortedFoodWorkers = (from m in sortedWorkers
                                               orderby m.CalculateOutputType(ProductionSquare.SquareType.Food) descending,
                                               m.CalculateOutputType(ProductionSquare.SquareType.Industry),
                                               m.CalculateOutputType(ProductionSquare.SquareType.Research)
                                               select m).ToList();
            List<Citizen> sortedResearchWorkers = (from m in sortedWorkers
                                                   orderby m.CalculateOutputType(ProductionSquare.SquareType.Research) descending,
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Industry),
                                                   m.CalculateOutputType(ProductionSquare.SquareType.Food)
                                                   select m).ToList();
            int maxFarmingSlot = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);

            //It is important that each of the 3 new lists contains reference to the same object in sorting order of the current list
            List<Citizen> industrials       = new List<Citizen>();
            Citizen topSorted                = null;
            //this loop could be described concisely, but I think it's better to keep it clear and unfactorized.
            while (sortedResearchWorkers.Count > 0 && sortedFoodWorkers.Count > 0 && population.Count < MaxPopulation && assignedFarmers.Count < maxFarmingSlot) {
                if (assignedFarmers.Count <= farmingPos && assignedFarmers.Count < industrials.Count) {
                    topSorted = sortedFoodWorkers[0];
                    assignedFarmers.Add(topSorted);
                }
                else {
                    topSorted = sortedResearchWorkers[0];
                    industrials.Add(topSorted);
                }
                sortedFoodWorkers.Remove(topSorted);
                sortedResearchWorkers.Remove(topSorted);
            }
            // opti could be done instead of using AddRange, but AddRange is way cleaner.
            industrials.AddRange(sortedResearchWorkers);

            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, industrials);
            this.ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, assignedFarmers);
        }

        // as the sorted pop changes over time, you can't rely on the previous pop assign
        // the pop is the input, return the output
        private void UpdateFocusProductionEarly() {
            List<Citizen> sortedWorkers = (from m in population
                                           orderby m.CalculateOutputType(ProductionSquare.SquareType.Industry) descending,
                                           m.CalculateOutputType(ProductionSquare.SquareType.Research),
                                           m.CalculateOutputType(ProductionSquare.SquareType.Food)
                                           select m).ToList();
            int maxIndustrySlot = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Industry, Owner);
            List<Citizen> industryWorkers = sortedWorkers.GetRange(0, Math.Min(maxIndustrySlot, sortedWorkers.Count));
            ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, industryWorkers);
            if (population.Count <= maxIndustrySlot) {
                return;
            }

            // work on the rest of the pop now.
            List<Citizen> sortedFoodWorkers = (from m in population
                                               where !industryWorkers.Contains(m)
                                               orderby m.CalculateOutputType(ProductionSquare.SquareType.Food) descending,
                                               m.CalculateOutputType(ProductionSquare.SquareType.Industry),
                                               m.CalculateOutputType(ProductionSquare.SquareType.Research)
                                               select m).ToList();
            ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, sortedFoodWorkers);
        }

        private void UpdateFocusResearch() {
            int emptyFarmingSlot = FOOD_SURPLUS;
            if (this.population.Count == this.MaxPopulation) {
                emptyFarmingSlot = 0;
            }
            if (GetFoodConsumption() <= 0) //if no food needed, no food slot wasted
              emptyFarmingSlot = 0;
            List<Citizen> assignedFarmers = GetRequiredFarmers(emptyFarmingSlot != 0);
            ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, assignedFarmers);
            ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, (from m in population where !assignedFarmers.Contains(m) select m).ToList());
        }

        private void UpdateFocusManual() {
            ProductionGrid prodGrid = this.ColonizedPlanet.productionGrid;
            for (ProductionSquare.SquareType type = ProductionSquare.SquareType.Industry; type < ProductionSquare.SquareType.Count; type++) {
                bool passed = prodGrid.AssignCitizens(type, prodGrid.GetCitizensFrom(type));
                if (!passed) {
                    this.UpdateFocusBalanced();
                    break;
                }
            }
        }

        public void SetGovernorAutoManage(bool value) {
            governorAutoManage = value;

            if (governorAutoManage) {
                Govern();
            }
        }

        //AUTOMANAGEMENT PART

        public float EvaluateColonyPollution() {
            Planet planet = ColonizedPlanet;
            float pollutionWeight = planet.Pollution - GetPollutionProduced(true);
            if (pollutionWeight <= 1) {
                return 0;
            }

            float pollutionRatio = pollutionWeight / planet.Size.pollutionCapacity;
            return pollutionRatio;
        }

        private global::AI.StructureScore EvaluateColonyNeeds() {

            global::AI.StructureScore result = new global::AI.StructureScore();

            //const modifier to do something, parameter needed for those modifiers
            // Should not be const but applied by the governor depending on race/personality etc ...
            result.security = 0.5f;
            result.defense = 0.1f;
            result.defense = 0.2f;
            float pollutionRatio = EvaluateColonyPollution();
            if (pollutionRatio > 0.3f) {
                result.pollution = 4f;
            }
            else {
                result.pollution = pollutionRatio + this.autoCleanupPollution / 20f;
            }

            result.morale = 1f - Morale;
            if ((int)Owner.taxation > (int)Civilization.TaxationLevels.Thirty) {
                result.morale += 0.2f;
            }
            result.morale = Math.Max(result.morale, 0.1f);

            result.research = Owner.research.HasAvailableTechnologies() ? 0.85f : 0.0f; // const modifier researchRate
            result.production = 1f; // setting it this way because we want this to not affect push as much, at all, because we can't break shit
            ProductionSquare tier1Food = ColonizedPlanet.productionGrid.squareListContainer[ProductionSquare.SquareType.Food][0];
            ProductionSquare tier1Industrial = ColonizedPlanet.productionGrid.squareListContainer[ProductionSquare.SquareType.Industry][0];

            bool isEarlyStage = global::AI.Awareness.IsEarlyStage(this);
            if (tier1Food.output > tier1Industrial.output) {
                result.production = isEarlyStage ? 1f : 0.85f;
                result.food = isEarlyStage ? 0.85f : 1f;
            }
            else {
                result.production = isEarlyStage ? 0.85f : 1f;
                result.food = isEarlyStage ? 1f : 0.85f;
            }
            if ((float)Owner.GetRacialPerkValue("perk_food_consumption_modifier") < 1) {
                int maxPop = Math.Max(1, MaxPopulation);
                float popRatio = (float)Population / maxPop;
                if (popRatio >= 0.5f) {
                    if (popRatio < POP_MATURITY_THRESHOLDDEPRECATED) {
                        result.food *= 0.8f;
                    }
                    else {
                        result.food *= 0.1f;
                    }
                }
                if (GetFoodProduction() < GetFoodConsumption()) {
                    result.food = 2f;
                }

            }
            else {
                result.food = 0;
            }

            if (GetFoodConsumption() < 0.01f) {// 0.01f magic
                result.food = 0f;
            }

            float plus = Owner.CalculateTotalIncome();
            float minus = Owner.CalculateTotalUpkeep();
            float total = plus + minus;

            result.economy = 0.3f; // stay above 100 but no more
            if (total <= 0 || Owner.billionCredits < 100) { // 100 magic
                result.economy = 1f;
            }
            else if (Owner.billionCredits > 1000) { // 1000 magic
                result.economy = 0.7f; // should just turn off general economic stuffs somehow sell fleets etc...
            }
            float supportCost = -Owner.CalculateTotalFleetSupportCost();
            float supportMax = Owner.CalculateFleetSupport(true);
            if (supportMax > 0) {
                result.fleetSupport = Math.Min(supportCost / supportMax, 1f);
            }
            else {
                result.fleetSupport = 0.2f;
            }

            return result;
        }

        private IBuildable GetBestBuildable() {
            //Buildable to consider building
            List<IBuildable> structures = new List<IBuildable>();
            structures.AddRange(GetAvailableStructures(false).Cast<IBuildable>()); //casting to IBuildable from interface is impossible in C#, can only use Cast<> LINQ method or create an additional list

            IBuildable result = null;

            global::AI.StructureScore needs = EvaluateColonyNeeds();
            this.needs = needs;


            //Evaluate every buildable that's based on ColonyStructureType
            int bestEvaluateTime = int.MaxValue;
            float bestWeightedScore = -1f;
            float maxScore = -1f;
            float productionPoints = GetProductionPoints();
            foreach (ColonyStructureType candidate in structures) {
                float score = global::AI.Awareness.GetStructureRating(candidate, needs, this, productionPoints);

                // Gravitational bonus
                string perk = (string)(Owner.universe.allowPerks ? Owner.race.GetRacialPerkValue("perk_gravity_tolerance") : Owner.race.GetDefaultRacialPerkValue("perk_gravity_tolerance"));
                GravityTable.GravityLevels gravityLevel = ColonizedPlanet.GetGravityLevel();
                float mod = Owner.race.GetNaturalGravityProductionMultiplier(gravityLevel, perk);
                if ((mod != 1) && candidate.key == "structure_gravity_generators") {
                    score += 1;
                }

                //Toxic planet always need toxic processor.
                if (ColonizedPlanet.Biome.key == "biome_toxic" && candidate.key.Equals("structure_toxics_processor")) {
                    if (!Owner.IsMajorCivilization()) {
                        score += 0.05f; //dirty as hell, but since it's only for minors let's dodge the issue
                    }
                    else {
                        score += ((MajorCivilization)Owner).personality.ecologist * 0.125f;
                    }
                    Client.UCPDebugLog("Toxic planet needs toxic processor on " + ColonizedPlanet.Name + " score=" + score, "AutoBuild");
                }

                if (maxScore < score) {
                    maxScore = score;
                }
                if (score == 0) {
                    continue;
                }

                int evalTime = GetProductionETA(candidate);
                if (GetProductionPoints() <= 0) {
                    evalTime = GetProductionETAWhenProdIsNull(candidate);
                }
                if (evalTime <= 0 || evalTime > global::AI.ProductionManager.GlobalETALimit) {
                    continue;
                }

                if (candidate.empireUnique) {
                    if (Owner.IsBuildingStructure(candidate)) {
                        continue; // only can have one building under construction
                    }
                }

                if (score > bestWeightedScore) {
                    bestEvaluateTime = evalTime;
                    result = candidate;
                    bestWeightedScore = score;
                }
                else if (score == bestWeightedScore && evalTime < bestEvaluateTime) {
                    bestEvaluateTime = evalTime;
                    result = candidate;
                    bestWeightedScore = score;
                }
            }

            //Consider buildable that's not structure, but still in some category (currently only project)
            ColonyProject conqProject = GetAvailableProjects(false).Where(p => p.IsTerraformationProject()).FirstOrDefault();

            if (result != null) {
                //Recalculate score for terraform project and select the best one                
                if (conqProject != null && bestWeightedScore < (global::AI.Awareness.WeightedColonyProduction["terraforming"].current / (GetProductionETA(conqProject) * GetProductionCost(conqProject)))) {
                    result = conqProject;
                }
            }
            else if (conqProject != null) {
                result = conqProject;
            }

            if (result == null) {
                result = GetTradeGoodsProject();
            }

            return result;
        }

        /// <summary>
        /// First item of the buildKey-th auto-build queue (in data order, from 1) that the colony
        /// can build now; null when there is none.
        /// </summary>
        public IBuildable GetBuildableFromAutoBuildQueue() {
            AutoBuildQueue[] queues = SerializedData<AutoBuildQueue>.ToArray();
            if (buildKey < 1 || buildKey > queues.Length) {
                return null;
            }
            List<IBuildable> available = GetAvailableStructures().Cast<IBuildable>().Concat(GetAvailableProjects().Cast<IBuildable>()).Concat(GetAvailableShips()).ToList();
            foreach (string item in queues[buildKey - 1].items) {
                IBuildable buildable = available.FirstOrDefault(b => b.GetIdentifierAsString() == item);
                if (buildable != null) {
                    return buildable;
                }
            }
            return null;
        }

        public void Govern() {
            IBuildable building;
            QueueItem go = null;
            bool forceTradeGood = false;
            if ((GetQueueLength() == 0) || IsTradingGoods()) {
                if (GetQueueLength() > 0) {
                    forceTradeGood = true;
                    CancelProduction();
                    if (GetQueueLength() != 0) {
                        return; // for when we cannot cancel a queue item. Seems to happen in single player
                    }
                }
                if (buildKey != 0) {
                    building = GetBuildableFromAutoBuildQueue();
                    if (building == null && forceTradeGood) {
                        building = SerializedData<ColonyProject>.Get("colonyproject_trade_goods");
                    }
                    Client.UCPDebugLog(ColonizedPlanet.Name + " has selected to build " + (building != null ? building.GetIdentifierAsString() : "null"), "AutoBuild");
                }
                else {
                    building = GetBestBuildable();
                }
                if (building != null) {
                    go = null;
                    if (workInProgress.ContainsKey(building.GetIdentifierAsString())) {
                        go = workInProgress[building.GetIdentifierAsString()];
                    }
                    else {
                        go = new QueueItem(building);
                    }
                    QueueProduction(new ProductionQueueItem(go, universe, false));
                    universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
                    universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
                }
            }
        }

        /// <summary>
        /// Calculate result of colony production lose if we lose all citizens doing task at tile-type
        /// </summary>
        /// <param name="tileType"></param>
        /// <returns>Amount of points we lose at tile-type</returns>
        public float CalculateLostOutput(ProductionSquare.SquareType tileType) {
            float result = 0;
            List<Citizen> tiledWorkers = ColonizedPlanet.productionGrid.GetCitizensFrom(tileType);
            switch (tileType) {
            case ProductionSquare.SquareType.Food: {
                    for (int i = 0; i < tiledWorkers.Count; ++i) {
                        float farmingOutput = tiledWorkers[i].CalculateFarmingOutput(ColonizedPlanet.productionGrid.GetSquare(i, tileType).output);
                        result += (farmingOutput / tiledWorkers[i].GetGravityModifier()) - farmingOutput;
                    }
                }
                break;
            case ProductionSquare.SquareType.Industry: {
                    for (int i = 0; i < tiledWorkers.Count; ++i) {
                        float industryOutput = tiledWorkers[i].CalculateIndustryOutput(ColonizedPlanet.productionGrid.GetSquare(i, tileType).output);
                        result += (industryOutput / tiledWorkers[i].GetGravityModifier()) - industryOutput;
                    }
                }
                break;
            case ProductionSquare.SquareType.Research: {
                    for (int i = 0; i < tiledWorkers.Count; ++i) {
                        float researchOutput = tiledWorkers[i].CalculateResearchOutput(ColonizedPlanet.productionGrid.GetSquare(i, tileType).output);
                        result += (researchOutput / tiledWorkers[i].GetGravityModifier()) - researchOutput;
                    }
                }
                break;
            }
            return result;
        }

        public void SetBlockade(Civilization newBlockader) {
            //this could occur when reinforcement battle ends in draw and both empires have enough ships to stop landing there
            //in that case, second empire may force enforce brockade afterwards with releasing the first one
            //so it's not bug, but questionable behaviour...
            //also it would be nice not to colidate owner and blockader great notify about commited aggression
            //this is also the place to check relations, etc. presently all colonies may be blocaded, however minor should be exception
            //(only allow blockade for seiging colonies) and when major is on war/peace with minor notify about chanches it in whatever fashion
            if (this.blockader != null) {
                universe.ReportWarning("Already are a blockader in the colony [" + this.ToString() + "]. Unable set a new one.");
                return;
            }

            this.blockader = newBlockader;
            this.blockader.blockadingSettlements.Add(this);

            this.OnBlockadeStatusChanged(newBlockader);
            if (newBlockader != null) {
                this.universe.DispatchMessage(new MessageRefreshEmpire(newBlockader.ID));
            }
        }

        public void RemoveBlockade() {
            if (this.blockader == null) {
                universe.ReportWarning("The colony [" + this.ToString() + "] has no blockader right now. Unable set a remove it.");
                return;
            }

            Civilization fweCivVarForPreventNullRef = this.blockader;
            fweCivVarForPreventNullRef.blockadingSettlements.Remove(this);

            this.blockader = null;
            this.OnBlockadeStatusChanged(null);

            if (fweCivVarForPreventNullRef != null) {
                this.universe.DispatchMessage(new MessageRefreshEmpire(fweCivVarForPreventNullRef.ID));
            }
        }

        /// <summary>
        /// Check situation whether the colony may be blockaded on our last interest.
        /// It doesn't actually check if colony can be blockaded on its larger interest.
        /// e. g. when multiple fleets are about to blockade system, only one is notified.
        /// This should be solved by various techniques of UI coloration/data handling.
        /// </summary>
        /// <param name="by"></param>
        /// <returns></returns>
        public bool CanBeBlockaded(Civilization by) {
            //special case: minor claimed air for pirates ain't blockadable
            if (this.Owner is PirateCivilization) {
                return false;
            }

            //special case: already blockaded by someone else - but why?!
            if (this.blockader != null && this.blockader != by) {
                return false;
            }

            // standard case: Colony may blocked by whatever with zero defence (so it may be used by AI)
            return !this.Placement.HasMilitaryPresence(this.Owner);
        }

        private void OnBlockadeStatusChanged(Civilization newBlockader) {
            this.RefreshMorale(); // in case someone will implement repress of blockade (by military station or something)
            this.ColonizedPlanet.GenerateProductionGrid(false);
            this.Owner.AppendNotification(new NotificationColonyBlockaded(this));
            this.Owner.CheckDeficit();
            this.universe.DispatchMessage(new MessageRefreshEmpire(this.Owner.ID));

            if (!this.IsDeleted() && this.Placement.Settlement != null) {
                universe.DispatchMessage(new MessageOnColonyBlockaded(this.Placement, newBlockader != null ? newBlockader : this.Owner)); // aggress case
            }
        }

        public static Colony GetSystemCapitol(Star starSystem, Civilization owner) {
            var colonies = starSystem.GetColonies();
            foreach (Colony colony in colonies) {
                if (colony.Owner.ID != owner.ID) {
                    continue;
                }
                if (colony.IsBlockaded) {
                    //Never allow to capitalize blockaded colony
                    continue;
                }
                if (colony.IsSystemCapitol()) {
                    return colony;
                }
            }
            return null;
        }

        /// <summary>
        /// Evaluates whether current colony is provincial capital
        /// </summary>
        /// <returns></returns>
        public bool IsSystemCapitol() {
            return this.HasStructure("structure_interplanetary_administration");
        }

        public void StartRevolt(bool startedByEspionage) {
            if (!startedByEspionage) {
                // do not update the revolt end turn if we already are in a revolt (e.g. new revolt action taken while still in revolt)
                if (!isInRevolt) {
                    revoltEndTurn = universe.turn + SerializedData<MissionType>.Get("revolt").EffectsDuration;
                }
            }
            else {
                // colony will end its revolt when it loses its structure
                revoltEndTurn = 0;
            }
            isInRevolt = true;

            RefreshMorale();

            UpdateWorkersProduction(true);

            if (this.assignedLeader != null) {
                universe.KillLeader(assignedLeader, new MessageOnLeaderKilled.ColonyLostReason(LostReason.Revolt, this));
            }

            this.Owner.AppendNotification(new NotificationColonyRevolt(this));
            this.Owner.OnSettlementLost(this, LostReason.Revolt);
            this.universe.DispatchMessage(new MessageRefreshPlanet(this.ColonizedPlanet.ID, this.Owner));
            this.universe.DispatchMessage(new MessageRefreshColony(this.ID, this.Owner.ID));
            this.Owner.CheckDeficit();
            this.universe.DispatchMessage(new MessageRefreshEmpire(this.Owner.ID));
            universe.DispatchMessage(new MessageOnColonyEconomyChanged(this.ColonizedPlanet, this.Owner, MessageOnColonyEconomyChanged.Reason.Unknown, Colony.WorkType.None, Colony.WorkType.None));
            Owner.tutorials.ShowAdvice("advice_revolt_start", -1, new object[]
            {
                Placement.ID
            });
            AbortAllLocalMissions(true);
            DoInterruptBlockade();
        }

    }
}
