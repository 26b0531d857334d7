/*
 * Computes a colony's per-turn economy and manages its citizens. The food, credit, troop and
 * upkeep getters each add up flat contributions from structures, planetary resources, protected
 * independent civilizations, leaders, racial perks and difficulty, then apply multipliers. The
 * population methods add and remove citizens in both the population list and the planet's
 * production grid. After a change they call UpdateWorkersProduction, which reassigns tiles
 * according to the focus. RunUpdateProductionWorkers is a two-step drag of workers: a Remove
 * action fills grabbedCitizens and sets canMoveWorkers, and a later Move action places them.
 * RefreshGrid rebalances system food and, on a client, tells the server and UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avro;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Galaxy;
using UnityEngine;

namespace Backend.Settlements
{
    public partial class Colony : Settlement, Leader.IAssignment
    {
        /// <summary>
        /// Adds the food bonus of every known independent civilization that has a capital colony,
        /// counts this colony's owner as protector, and has its capital in the same star system. An
        /// owner that is not a MajorCivilization always gets 0.
        /// </summary>
        public float GetFoodProductionFromIndependentAllies()
        {
            float food = 0f;

            var playerCiv = Owner as MajorCivilization;
            if (playerCiv != null)
            {
                foreach (var ic in playerCiv.knownIndependentCivilizations)
                {
                    // Independents without a capital colony cannot share a star system, so they
                    // are skipped before the star comparison reads their placement.
                    if (ic.CapitalColony == null)
                        continue;
                    
                    if (ic.IsProtector(playerCiv)
                        && ic.CapitalColony.Placement.GetStar() == Placement.GetStar())
                    {
                        food += ic.GetBonusValue(MinorCivClass.BONUS_FOOD);
                    }
                }
            }

            return food;
        }

        /// <summary>
        /// Each planetary resource with a positive amount adds its foodBonus once, however large
        /// the amount is.
        /// </summary>
        public float GetFoodProductionFromResources()
        {
            float food = 0f;
            foreach (var foodBonus in ColonizedPlanet.planetaryResources.Where(pr => pr.Value > 0).Select(s => s.Key).Select(s => s.foodBonus))
            {
                food += foodBonus;
            }
            return food;
        }

        /// <summary>
        /// Pirate camps never produce food. For anyone else the result is ((base + workers) ×
        /// modifiers + allies + resources) × difficulty, rounded to 2 decimals. For example, base
        /// 2, workers 6, modifiers 1.25, allies 1, resources 2 and difficulty 1.1 give (8 × 1.25 +
        /// 3) × 1.1 = 14.3.
        /// </summary>
        public float GetFoodProduction()
        {
            if (Owner is PirateCivilization)
                return 0f;
            
            var difficultyWorkerWeight = this.Owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.FOOD_PRODUCTION);
            // Only base and worker food are scaled by the structure, leader and plague modifiers;
            // ally and resource food is added flat after that.
            var foodProduction = (GetBaseFoodProduction() + GetWorkerFoodProduction())
                                 * GetFoodProductionModifiers()
                                 + GetFoodProductionFromIndependentAllies()
                                 + GetFoodProductionFromResources();
            return (float)Math.Round(foodProduction * difficultyWorkerWeight, 2);
        }
        
        /// <summary>
        /// Food counts only for the share of the population that is not lithovore; lithovore
        /// citizens contribute their own life points instead.
        /// </summary>
        public float GetTotalLifeProduction()
        {
            return GetFoodProduction() * GetNonLithovorePopulationShare() + GetLithovorePopulationLifePoints();
        }

        public int GetTotalMembers(Dictionary<string, int> dictionary)
        {
            // Sums the counts stored under every key; an empty dictionary gives 0.
            return dictionary.Keys.Sum(type => dictionary[type]);
        }

        public float GetBuildingsUpkeep()
        {
            return structures.Sum(structure => structure.upkeep);
        }

        /// <summary>
        /// Returns true unconditionally, so the taxation branches in the income methods always run.
        /// </summary>
        public bool HasTaxingCapacity()
        {
            return true;
        }

        /// <summary>
        /// Gives 0 unless the colony is trading goods or the caller asks for the hypothetical
        /// value. Otherwise production points are converted at TRADE_GOODS_FACTOR and raised by the
        /// racial trade-goods perk. For example, a factor of 0.5, 10 production and a 0.2 perk give
        /// 0.5 × 10 × 1.2 = 6.
        /// </summary>
        public float GetIncomeFromTradeGoods(bool calculateAsIfTradingGoods = false)
        {
            var tradingRevenue = 0f;

            if (!IsTradingGoods() && !calculateAsIfTradingGoods) return tradingRevenue;
            
            var perkTradeGoodsBonus = 1f;
            perkTradeGoodsBonus += (float)Owner.GetRacialPerkValue("perk_trade_goods_bonus");
            tradingRevenue = TRADE_GOODS_FACTOR * GetProductionPoints() * perkTradeGoodsBonus;

            return tradingRevenue;

        }
        
        public float GetIncomeFromResources()
        {
            // Each resource with a positive amount contributes its creditsBonus once, as in
            // GetFoodProductionFromResources.
            return ColonizedPlanet.planetaryResources.Where(pr => pr.Value > 0).Sum(pr => pr.Key.creditsBonus);
        }


        /// <summary>
        /// Only the racial yield-bonus part of taxes: citizens × bonus × the integer value of
        /// taxation. GetIncomeFromPopulation uses (1 + bonus) in the same product.
        /// </summary>
        public float GetIncomeFromPerk()
        {
            var perkIncome = 0f;
            if (HasTaxingCapacity())
            {
                perkIncome = population.Count * Owner.GetCreditYieldBonus() * (int) Owner.taxation;
            }

            return perkIncome;
        }

        /// <summary>
        /// Tax income per citizen is (1 + yield bonus) × taxation level, scaled by structure income
        /// multipliers and the owner's credit yield multiplier. Flat per-worker structure income is
        /// added afterwards. For example, 4 citizens, bonus 0.5 and taxation 2 give 12. A 0.2
        /// structure multiplier gives 14.4, and a 0.5 worker bonus adds 2, for 16.4.
        /// </summary>
        public float GetIncomeFromPopulation()
        {
            var popIncome = 0f;
            if (HasTaxingCapacity())
            {
                popIncome = population.Count * (1f + Owner.GetCreditYieldBonus()) * (int) Owner.taxation;
            }

            var incomeMultiplier = 1f;
            var workerIncome = 0f;
            foreach (var colonyStructureType in structures) 
            {
                incomeMultiplier += colonyStructureType.incomeMultiplierBonus;
                workerIncome += colonyStructureType.workerIncomeBonus;
            }

            incomeMultiplier *= Owner.GetCreditYieldMultiplier();
            // Per-worker structure income is paid only while taxation's integer value is positive;
            // at zero taxation both parts of the result vanish.
            workerIncome = (int) Owner.taxation > 0 ? workerIncome * population.Count : 0f;
            return popIncome * incomeMultiplier + workerIncome;
        }

        /// <summary>
        /// A 1-based multiplier: structure bonuses are added, plus the leader's colony-credit bonus
        /// read as a percentage (10 becomes +0.10).
        /// </summary>
        public float GetTotalIncomeMultiplier()
        {
            float incomeMultiplier = 1f;

            foreach (var colonyStructureType in structures) 
            {
                incomeMultiplier += colonyStructureType.totalIncomeMultiplierBonus;
            }
            
            incomeMultiplier += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_CREDITS) / 100f;
            
            return incomeMultiplier;
        }

        public float GetIncomeFromStructures()
        {
            int structureAdditions = 0;
            foreach (var colonyStructureType in structures)
            {
                structureAdditions += colonyStructureType.creditIncomeBonus;
            }

            return structureAdditions;
        }
        
        /// <summary>
        /// Returns only the part of income that the leader's percentage bonus adds to population,
        /// resource and structure income. Ally income is not counted here, unlike in
        /// GetCreditOutput.
        /// </summary>
        public float CalcIncomeFromLeaderBonus()
        {
            float flatBonuses = GetIncomeFromPopulation() + GetIncomeFromResources() + GetIncomeFromStructures();
            float percentageBonus = GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_CREDITS) / 100f;
            return flatBonuses * percentageBonus;
        }

        /// <summary>
        /// Credit output is zero inside a time anomaly. Otherwise, for example, population 16.4,
        /// allies 2, resources 3 and structures 5 give 26.4, and a total multiplier of 1.1 makes
        /// 29.04. Trade goods are then added unmultiplied.
        /// </summary>
        public float GetCreditOutput(bool bIgnoreTradeGoods = false)
        {
            if (inTimeAnomaly())
                return 0f;
            float creditOutput = (GetIncomeFromPopulation() + 
                                  GetIncomeFromIndependentAllies() +
                                  GetIncomeFromResources() + 
                                  GetIncomeFromStructures()) * GetTotalIncomeMultiplier();
            if (!bIgnoreTradeGoods) 
                creditOutput += GetIncomeFromTradeGoods(calculateAsIfTradingGoods: false);
            
            return creditOutput;
        }

        /// <summary>
        /// Uses the same protector and same-star test as the food version, but reads the credits
        /// bonus.
        /// </summary>
        public float GetIncomeFromIndependentAllies()
        {
            float credits = 0f;

            var playerCiv = Owner as MajorCivilization;
            if (playerCiv != null)
            {
                foreach (var ic in playerCiv.knownIndependentCivilizations)
                {
                    if (ic.CapitalColony == null)
                        continue;
                    
                    if (ic.IsProtector(playerCiv)
                        && ic.CapitalColony.Placement.GetStar() == Placement.GetStar())
                    {
                        credits += ic.GetBonusValue(MinorCivClass.BONUS_CREDITS);
                    }
                }

            }

            return credits;
        }
        
        /// <summary>
        /// Uses the same protector and same-star test, summing the production bonus of qualifying
        /// independents.
        /// </summary>
        public float GetProductionFromIndependentAllies()
        {
            float production = 0f;

            var playerCiv = Owner as MajorCivilization;
            if (playerCiv != null)
            {
                foreach (var ic in playerCiv.knownIndependentCivilizations)
                {
                    if (ic.CapitalColony == null)
                        continue;
                    
                    if (ic.IsProtector(playerCiv)
                        && ic.CapitalColony.Placement.GetStar() == Placement.GetStar())
                    {
                        production += ic.GetBonusValue("system_colonies_production");
                    }
                }
            }

            return production;
        }

        /// <summary>
        /// Upkeep is zero in a time anomaly; otherwise it is the cost of unassimilated citizens
        /// plus the upkeep of every structure.
        /// </summary>
        public float GetUpkeepValue()
        {
            if (inTimeAnomaly())
                return 0f;
            
            var upkeep = 0.0f;
            // Base upkeeps
            upkeep += GetUnAssimilatedCitizenCost();

            // Buildings
            upkeep += GetBuildingsUpkeep();

            return upkeep;
        }

        /// <summary>
        /// Troop growth per turn is the sum of all structures' marine rates times the owner's troop
        /// growth multiplier; it is 0 inside a time anomaly.
        /// </summary>
        public float GetMarinesGrowth()
        {
            if (inTimeAnomaly())
                return 0f;
            
            var marinesGrowth = 0f;

            marinesGrowth = structures.Sum(structure => structure.marinesGenerationRate);
            marinesGrowth *= Owner.GetTroopGrowthMultiplier();

            return marinesGrowth;
        }

        /// <summary>
        /// Turns until the fractional marine count reaches the next whole number. For example, 2.4
        /// marines growing 0.25 per turn need (3 − 2.4) / 0.25 = 2.4, rounded up to 3 turns. A
        /// whole count such as 2.0 needs a full unit. Zero growth returns 0 instead of dividing by
        /// zero.
        /// </summary>
        public int GetNextMarineETA()
        {
            float marinesGrowth = GetMarinesGrowth();
            if (marinesGrowth == 0)
                return 0;
            
            double timeToNextMarine = (Math.Floor(marinesCount + 1) - marinesCount)/marinesGrowth;
            return (int)Math.Ceiling(timeToNextMarine);
        }

        public float GetArmorGrowth()
        {
            if (inTimeAnomaly())
                return 0f;
            
            float armorGrowth = 0f;

            armorGrowth = structures.Sum(structure => structure.armorGenerationRate);
            armorGrowth *= Owner.GetTroopGrowthMultiplier();

            return armorGrowth;
        }

        /// <summary>
        /// Same ETA rule as GetNextMarineETA, applied to armor.
        /// </summary>
        public int GetNextArmorETA()
        {
            float armorGrowth = GetArmorGrowth();
            if (armorGrowth == 0)
                return 0;

            double timeToNextArmor = (Math.Floor(armorCount + 1) - armorCount)/armorGrowth;
            return (int)Math.Ceiling(timeToNextArmor);
        }
        
        /// <summary>
        /// A colony that cannot grow marines has capacity 0. Otherwise capacity is the larger of
        /// the structures' initial marine counts and MaxPopulation ×
        /// MAX_MARINE_COUNT_POPULATION_MULTIPLIER rounded up, plus the extended-barracks racial
        /// perk.
        /// </summary>
        public float GetMarinesCapacity()
        {
            var marinesGrowth = GetMarinesGrowth();

            if (marinesGrowth == 0f)
            {
                return 0f;
            }
            
            int marinesCapacity = 0;
            foreach (var colonyStructureType in structures)
            {
                marinesCapacity += colonyStructureType.initialMarinesCount;
            }
            return Math.Max(marinesCapacity, (int) Math.Ceiling(MaxPopulation * MAX_MARINE_COUNT_POPULATION_MULTIPLIER)) + (int) Owner.GetRacialPerkValue("perk_ground_units_extended_barracks");
        }

        /// <summary>
        /// Follows the marine rule, but with no racial perk added.
        /// </summary>
        public float GetArmorCapacity()
        {
            var armorGrowth = GetArmorGrowth();

            if (armorGrowth == 0f)
            {
                return 0f;
            }
            
            int armorCapacity = 0;
            foreach (var colonyStructureType in structures)
            {
                armorCapacity += colonyStructureType.initialArmorCount;
            }
            return Math.Max(armorCapacity, (int) Math.Ceiling(MaxPopulation * MAX_ARMOR_COUNT_POPULATION_MULTIPLIER));
        }
        
        public float GetRawFoodProduction()
        {
            return ColonizedPlanet.productionGrid.GetTotalOutput(ProductionSquare.SquareType.Food);
        }
        
        /// <summary>
        /// When a system capitol exists for this colony's star and owner, the result is the turn's
        /// food delta minus the colony's own net food. Otherwise it is the colony's net food.
        /// </summary>
        public float GetInterplanetaryFoodImpact()
        {
            if (GetSystemCapitol(ColonizedPlanet.homeStar, Owner) != null)
            {
                return turnFoodDelta - GetNetFoodPoints();
            }
            return GetNetFoodPoints();
        }
        
        public float GetRawIndustryProduction()
        {
            return ColonizedPlanet.productionGrid.GetTotalOutput(ProductionSquare.SquareType.Industry);
        }
        
        public float GetRawResearchProduction()
        {
            return ColonizedPlanet.productionGrid.GetTotalOutput(ProductionSquare.SquareType.Research);
        }

        /// <summary>
        /// Truncates population and resource income to an integer; structures, allies, multipliers
        /// and trade goods are not included.
        /// </summary>
        public int GetRawCreditProduction()
        {
            return (int) (GetIncomeFromPopulation() + GetIncomeFromResources());
        }

        public override string ToString()
        {
            return Localization.Format("COLONY_TO_STRING", Owner.Name, this.ColonizedPlanet.Name, this.Population.ToString(), this.MaxPopulation.ToString());
        }

        /// <summary>
        /// Does nothing at full population, so it never exceeds MaxPopulation. The new citizen is
        /// placed through AddCitizen and also recorded in newCitizens.
        /// </summary>
        public void IncreasePopulation(RaceType newCitizenRace, bool showNotif = true)
        {
            if (Population == MaxPopulation)
                return;

            Citizen citizen = new Citizen(newCitizenRace, Owner);
            AddCitizen(citizen);
            newCitizens.Add(citizen);

            if (showNotif)
            {
                int notificationID;
                // Population is checked again after the add, so the citizen that fills the colony
                // sends the maxed notification instead of a +1 growth notification.
                if (Population == MaxPopulation)
                {
                    notificationID = Owner.AppendNotification(new NotificationColonyMaxed(universe, this));
                }
                else
                {
                    notificationID = Owner.AppendNotification(new NotificationColonyGrowth(universe, this, 1));
                }
                universe.DispatchMessage(new MessageGalaxyIndicator(true, GalaxyIndicator.PopulationGrowth, this, Owner, notificationID));
            }
            
            // The full-planet achievement event fires even when notifications are suppressed.
            if (Population == MaxPopulation)
            {
                Owner.OnAchievementEvent(AchievementEventType.FULLY_POPULATE_PLANET);
            }
        }

        /// <summary>
        /// Removes a random citizen, optionally of one race, from both the production grid and the
        /// population, then recomputes worker output. It returns null, with nothing changed, when
        /// no citizen matches. Unlike DecreasePopulation it never destroys the colony.
        /// </summary>
        public Citizen RemoveCitizen(RaceType race = null)
        {
            List<Citizen> filteredPopulation = null;
            if (race != null)
            {
                // Filter the race we are looking for
                filteredPopulation = population.Where(citizen => citizen.Race == race).ToList();
            }
            else
            {
                // The copy is only a pool to pick from; removal happens on population itself by
                // index.
                filteredPopulation = new List<Citizen>(population);
            }

            if (filteredPopulation.Count == 0 || population.Count <= 0) 
                return null;
            var pickedCitizen = filteredPopulation[GetRandom().Next(filteredPopulation.Count)];
            // The index is looked up again because the pick came from the filtered list, whose
            // positions differ from population's.
            var citizenIndex = population.IndexOf(pickedCitizen);
            ColonizedPlanet.productionGrid.RemoveCitizen(pickedCitizen);
            population.RemoveAt(citizenIndex);
            UpdateWorkersProduction();
            
            Owner.OnAchievementEvent(AchievementEventType.POPULATION_CHANGE);

            return pickedCitizen;

        }

        /// <summary>
        /// Loses one citizen. If farmers outnumber the food tiles currently available, a random
        /// farmer is chosen. Otherwise industry workers over the industry tile limit are chosen.
        /// Otherwise any citizen is chosen. When the population then reaches zero, the settlement
        /// is destroyed as starved.
        /// </summary>
        public void DecreasePopulation(bool showNotif = true)
        {
            GameRandom random = GetRandom();

            // Lose a pop
            if (population.Count > 0)
            {
                int availableFarmerTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);
                int availableWorkerTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Industry, Owner);
                
                if (ColonizedPlanet.productionGrid == null)
                {
                    Debug.LogError("Attempting to remove a citizen from a planet with no production grid, this should never happen!");
                    return;
                }
                
                Citizen citizen = null;
                // Removing from the over-capacity job first brings that job back within its tile
                // limit. For example, 5 farmers with 4 available food tiles lose a farmer.
                if (ColonizedPlanet.productionGrid.GetCitizenCount(ProductionSquare.SquareType.Food) > availableFarmerTiles)
                {
                    citizen = ColonizedPlanet.productionGrid.GetCitizensFrom(ProductionSquare.SquareType.Food)[
                        random.Next(ColonizedPlanet.productionGrid.GetCitizenCount(ProductionSquare.SquareType.Food))];
                }
                else if (ColonizedPlanet.productionGrid.GetCitizenCount(ProductionSquare.SquareType.Industry) > availableWorkerTiles)
                {
                    citizen = ColonizedPlanet.productionGrid.GetCitizensFrom(ProductionSquare.SquareType.Industry)[
                        random.Next(ColonizedPlanet.productionGrid.GetCitizenCount(ProductionSquare.SquareType.Industry))];
                }
                else
                {
                    citizen = population[random.Next(population.Count)];
                }
                
                ColonizedPlanet.productionGrid.RemoveCitizen(citizen);
                population.Remove(citizen);
                
                Owner.OnAchievementEvent(AchievementEventType.POPULATION_CHANGE);
            }

            // Destroy the colony if it has lost all its population
            if (Population == 0)
            {
                // The method returns right after destruction, so neither worker updates nor
                // notifications run for the destroyed colony.
                Placement.OnSettlementDestroyed(LostReason.Starved);
                return;
            }

            UpdateWorkersProduction();

            if (showNotif)
            {
                int notificationID = Owner.AppendNotification(new NotificationColonyGrowth(universe, this, -1));
                universe.DispatchMessage(new MessageGalaxyIndicator(true, GalaxyIndicator.PopulationDied, this, Owner, notificationID));
            }
        }
        
        /// <summary>
        /// Handles one step of a manual worker drag. Remove moves citizens from a job's tiles into
        /// grabbedCitizens and enables moving. Move then places the grabbed citizens into the
        /// target job. If there are too many, the extras go back to their source job. If the target
        /// has no room at all, every grabbed citizen goes back.
        /// </summary>
        private void RunUpdateProductionWorkers(ActionUpdateProductionWorkers upw)
        {
            ProductionSquare.SquareType origin = ProductionSquare.SquareType.None;
            // WorkType is translated into the grid's SquareType in several places below;
            // unsupported types log an error and abort the action.
            switch (upw.type)
            {
                case ActionUpdateProductionWorkers.Type.Remove:
                    switch (upw.from)
                    {
                        case WorkType.Researcher:
                            origin = ProductionSquare.SquareType.Research;
                            break;
                        case WorkType.Farmer:
                            origin = ProductionSquare.SquareType.Food;
                            break;
                        case WorkType.Worker:
                            origin = ProductionSquare.SquareType.Industry;
                            break;
                        default:
                            Client.LogError("Remove worker received a bad type of tile");
                            return;
                    }
                    // A bulk grab takes every citizen from tileIndex to the end of the job's list.
                    // The first tileIndex citizens are reassigned, so they stay. For example, 6
                    // farmers with tileIndex 2 grab 4.
                    if (upw.moveInBulk)
                    {
                        List<Citizen> list = ColonizedPlanet.productionGrid.GetCitizensFrom(origin);
                        grabbedCitizens.AddRange(list.GetRange(upw.tileIndex, list.Count-upw.tileIndex));
                        ColonizedPlanet.productionGrid.AssignCitizens(origin, list.GetRange(0, upw.tileIndex));
                    }
                    else
                    {
                        ProductionSquare square = ColonizedPlanet.productionGrid.GetSquare(upw.tileIndex, origin);
                        // An empty square is rejected, whether or not citizens are already
                        // grabbed.
                        if (!square.HasWorker)
                        {
                            Client.LogError("The grabbed tile does not have a citizen in it to grab");
                            return;
                        }
                        grabbedCitizens.Add(square.Occupant);
                        ColonizedPlanet.productionGrid.RemoveCitizen(origin, upw.tileIndex);                    
                    }
                    canMoveWorkers = true;
                    RefreshGrid();
                    break;
                
                case ActionUpdateProductionWorkers.Type.Move:
                    // A Move without a prior successful Remove, or with nothing grabbed, is
                    // ignored.
                    if (!canMoveWorkers || grabbedCitizens.Count == 0)
                        return;

                    switch (upw.to)
                    {
                        case WorkType.Researcher:
                            origin = ProductionSquare.SquareType.Research;
                            break;
                        case WorkType.Farmer:
                            origin = ProductionSquare.SquareType.Food;
                            break;
                        case WorkType.Worker:
                            origin = ProductionSquare.SquareType.Industry;
                            break;
                        default:
                            Client.LogError("Remove worker received a bad type of tile");
                            return;
                    }

                    // From here origin means the destination job; availableTiles is how many tiles
                    // of that job the planet currently offers.
                    int availableTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, origin, Owner);

                    //if destination does no longer have what is required to hold another worker, put all the grabbed workers back in the stock
                    if (availableTiles == 0)
                    {
                        switch (upw.from)
                        {
                            case WorkType.Researcher:
                                origin = ProductionSquare.SquareType.Research;
                                break;
                            case WorkType.Farmer:
                                origin = ProductionSquare.SquareType.Food;
                                break;
                            case WorkType.Worker:
                                origin = ProductionSquare.SquareType.Industry;
                                break;
                            default:
                                Client.LogError("Remove worker received a bad type of tile");
                                return;
                        }
                        // Grabbed citizens are listed before the source job's remaining citizens,
                        // so they take the first tiles when reassigned to the source.
                        grabbedCitizens.AddRange(ColonizedPlanet.productionGrid.GetCitizensFrom(origin));
                        ColonizedPlanet.productionGrid.AssignCitizens(origin, grabbedCitizens);
                        grabbedCitizens.Clear();
                        RefreshGrid();
                        
                        universe.DispatchMessage(new MessageOnColonyEconomyChanged(Placement, Owner, MessageOnColonyEconomyChanged.Reason.Unknown, Colony.WorkType.None, Colony.WorkType.None));
                    }
                    else
                    {
                        //we are not setting the colony to manual if we dont change the actual kind of jobs that was previously present
                        if (upw.from != upw.to)
                            focus = FocusType.Manual;
                        
                        // moveLimit is the number of citizens already working the destination job.
                        int moveLimit = ColonizedPlanet.productionGrid.GetCitizenCount(origin);
                        
                        //special case when a single citizen is moved into a full destination
                        if (grabbedCitizens.Count == 1 && moveLimit == availableTiles)
                        {
                            //we remove the last citizen that was placed
                            var slippingCitizen = ColonizedPlanet.productionGrid.squareListContainer[origin][moveLimit - 1].Occupant;
                            ColonizedPlanet.productionGrid.squareListContainer[origin][moveLimit - 1].Occupant = null;

                            //and we reassigned its job at the origin square.
                            ProductionSquare.SquareType slippingOrigin = ProductionSquare.SquareType.None;
                            switch (upw.from)
                            {
                                case WorkType.Researcher:
                                    slippingOrigin = ProductionSquare.SquareType.Research;
                                    break;
                                case WorkType.Farmer:
                                    slippingOrigin = ProductionSquare.SquareType.Food;
                                    break;
                                case WorkType.Worker:
                                    slippingOrigin = ProductionSquare.SquareType.Industry;
                                    break;
                                default:
                                    Client.LogError("Remove worker received a bad type of tile");
                                    return;
                            }
                            ColonizedPlanet.productionGrid.AssignCitizen(slippingOrigin, slippingCitizen);
                        }
                        else if (grabbedCitizens.Count > availableTiles - moveLimit)
                        {
                            //there was more citizens grabbed than there is spaces available, we put back the remaining ones                        
                            //attributing the number of citizens that will changing job
                            int numberCitizenMoved = availableTiles - moveLimit;
                            
                            //we cut the changing job citizens aside, we'll readd them later
                            List<Citizen> temporaryGrabbedList = new List<Citizen>(grabbedCitizens.GetRange(numberCitizenMoved, grabbedCitizens.Count - numberCitizenMoved));

                            //we put back the other citizen in their occupation at origin
                            ProductionSquare.SquareType returnOrigin = ProductionSquare.SquareType.None;
                            switch (upw.from)
                            {
                                case WorkType.Researcher:
                                    returnOrigin = ProductionSquare.SquareType.Research;
                                    break;
                                case WorkType.Farmer:
                                    returnOrigin = ProductionSquare.SquareType.Food;
                                    break;
                                case WorkType.Worker:
                                    returnOrigin = ProductionSquare.SquareType.Industry;
                                    break;
                                default:
                                    Client.LogError("Remove worker received a bad type of tile");
                                    return;
                            }
                            temporaryGrabbedList.AddRange(ColonizedPlanet.productionGrid.GetCitizensFrom(returnOrigin));

                            // Returned citizens are listed ahead of those still working the source
                            // job, so they get its first tiles.
                            ColonizedPlanet.productionGrid.AssignCitizens(returnOrigin, temporaryGrabbedList);

                            //and we remove them from grabbed
                            grabbedCitizens.RemoveRange(numberCitizenMoved, grabbedCitizens.Count - numberCitizenMoved);
                        }

                        //then we move the grabbed citizens into the destination square.
                        grabbedCitizens.AddRange(ColonizedPlanet.productionGrid.GetCitizensFrom(origin));
                        
                        ColonizedPlanet.productionGrid.AssignCitizens(origin, grabbedCitizens);
                        grabbedCitizens.Clear();
                        RefreshGrid();
                        
                        universe.DispatchMessage(new MessageOnColonyEconomyChanged(Placement, Owner, MessageOnColonyEconomyChanged.Reason.WorkerMoved, upw.from, upw.to));
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Unloads a freighter's passenger into the destination colony, then consumes the freighter
        /// and refreshes planet, colony and economy views. Nothing happens if the destination ID
        /// does not resolve to a Colony.
        /// </summary>
        public void RunUnshipPopulation(ActionUnshipPopulation action)
        {
            Colony destColony = universe.GetObject(action.destColonyID) as Colony;
            Fleet fleet = universe.GetObject(action.fleetID) as Fleet;
            Ship freighter = universe.GetObject(action.freighterID) as Ship;

            if (destColony != null)
            {
                // In case the population of the destination colony has reached the maximum since game logic is protecting overflown.
                if (destColony.population.Count >= destColony.MaxPopulation)
                {
                    Client.LogWarning("Population is at maximum capacity, can't unship citizen at " + destColony.ToString());
                    return;
                }

                destColony.AddCitizen(freighter.Passenger);
                freighter.Passenger = null;
                Owner.GetKnownPlanetData(ColonizedPlanet).Refresh();
                fleet.DestroyShip(freighter, fleet.owner, Fleet.DestroyReason.FreighterConsumption);
                Utils.CleanupList(ref fleet.owner.fleets);
                destColony.ColonizedPlanet.Cleanup();
                universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
                universe.DispatchMessage(new MessageRefreshColony(this.ID, Owner.ID));
                universe.DispatchMessage(new MessageOnColonyEconomyChanged(ColonizedPlanet, Owner, MessageOnColonyEconomyChanged.Reason.Unknown, Colony.WorkType.None, Colony.WorkType.None));
                Owner.OnAchievementEvent(AchievementEventType.FREIGHTER_UNSHIP);
            }
        }

        /// <summary>
        /// Adds a citizen, sets its gravity productivity, and in Manual or Custom focus places it
        /// on a tile. It then recomputes worker output, which in the other focuses reassigns every
        /// citizen anyway. A null citizen is logged and ignored.
        /// </summary>
        public void AddCitizen(Citizen citizen)
        {
            if (citizen == null)
            {
                Client.LogError("Attempting to add a null citizen!");
                return;
            }
            population.Add(citizen);
            // The gravity perk name comes from the race's configured perk when the universe allows
            // perks, otherwise from the race's default.
            string gravityPerkName = (string)(Owner.universe.allowPerks ? citizen.Race.GetRacialPerkValue("perk_gravity_tolerance") : citizen.Race.GetDefaultRacialPerkValue("perk_gravity_tolerance"));
            // Gravity generators fix the multiplier at 1, ignoring the planet's gravity level;
            // without them the race's natural multiplier for that gravity applies.
            citizen.GravityEffect = HasStructure("structure_gravity_generators") ? 1f : citizen.Race.GetNaturalGravityProductionMultiplier(ColonizedPlanet.GetGravityLevel(), gravityPerkName);
            
            
            if (focus == FocusType.Manual || focus == FocusType.Custom)
            {
                //get a priority list sorted by emptiness, and by key to break ties , put the new worker at the top as long as it has available spots
                List<ProductionSquare.SquareType> priorityList =
                    new List<ProductionSquare.SquareType>()
                        {ProductionSquare.SquareType.Industry, ProductionSquare.SquareType.Food, ProductionSquare.SquareType.Research}
                        .OrderByDescending(m => ColonizedPlanet.productionGrid.GetCitizenCount(m))
                        .ThenByDescending(m => citizen.CalculateFinalOutput(m, ColonizedPlanet.productionGrid.GetNextTileValue(m)))
                        .ThenBy(m => (int) m)
                        .ToList();

                for (int i = 0; i < priorityList.Count; i++)
                {
                    var squareType = priorityList[i];
                    // The first job in that order with more available tiles than workers receives
                    // the citizen; if every job is full, the citizen stays in the population
                    // without a tile.
                    if (ProductionGrid.GetAvailableTiles(ColonizedPlanet, squareType, Owner) > ColonizedPlanet.productionGrid.GetCitizenCount(squareType))
                    {
                        // population.Last() is the citizen just added above.
                        ColonizedPlanet.productionGrid.AssignCitizen(squareType, population.Last());
                        break;
                    }
                }
            }

            UpdateWorkersProduction();
            
            Owner.OnAchievementEvent(AchievementEventType.POPULATION_CHANGE, 1);
        }

        // Method to refresh population and production point distribution
        // Designed to be adhoc let user update production point distribution by their wish
        // if focus is manual, citizen will stick to current workplace
        public void UpdateWorkersProduction(bool reportToFrontEnd = true)
        {
            // pirate camp does not update worker, it is impossible for player to assign citizen, food and production are zero by definition for a camp.
            if (Owner is PirateCivilization)
                return;

            // Morale is refreshed before tiles are assigned.
            RefreshMorale();
            if (focus != FocusType.Manual && focus != FocusType.Custom)
                ColonizedPlanet.productionGrid.ClearTileOccupation();
            switch (focus)
            {
                case FocusType.Food:
                    UpdateFocusFood();
                    break;
                case FocusType.Production:
                    UpdateFocusProduction();
                    break;
                // ProductionEarly runs the growth strategy.
                case FocusType.ProductionEarly:
                    UpdateFocusGrowth();
                    break;
                case FocusType.Research:
                    UpdateFocusResearch();
                    break;
                case FocusType.Balanced:
                    UpdateFocusBalanced();
                    break;
                case FocusType.FoodProduction:
                    // FoodProduction and CleanProduction share one strategy, differing only in the
                    // flag passed.
                    UpdateFocusFoodProduction(true);
                    break;
                case FocusType.FoodResearch:
                    UpdateFocusFoodResearch();
                    break;
                case FocusType.Manual:
                    UpdateFocusManual();
                    break;
                case FocusType.Custom:
                    UpdateFocusManual();
                    break;
                case FocusType.CleanProduction:
                    UpdateFocusFoodProduction(false);
                    break;
            }

            if (reportToFrontEnd) 
                RefreshGrid();

            GetProductionPoints();

            // A warning notification is added when the pollution ETA to a biome downgrade is
            // exactly one turn.
            if (GetPollutionETAToDowngradeBiome(true) == 1)
                Owner.AppendNotification(new NotificationPollutionInminent(this));
            Owner.OnAchievementEvent(AchievementEventType.RESEARCH_OUTPUT_CHANGE);
        }

        /// <summary>
        /// Rebalances the star system's food after any change to workers. A client also sends
        /// planet, economy and empire refresh messages and checks the owner's deficit; the server
        /// only rebalances.
        /// </summary>
        private void RefreshGrid()
        {
            Owner.BalanceSystemFood(ColonizedPlanet.homeStar, true);

            if (!universe.IsServer)
            {
                //We dispatch messages to the server when we are the client playing the game so we can get the planet refreshed both locally and at the server
                universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.All));
                universe.DispatchMessage(new MessageOnColonyEconomyChanged(ColonizedPlanet, Owner, MessageOnColonyEconomyChanged.Reason.Unknown, Colony.WorkType.None, Colony.WorkType.None));
                Owner.CheckDeficit();
                universe.DispatchMessage(new MessageRefreshEmpire(Owner.ID));
            }
        }
        
        /// <summary>
        /// For example, structure bonuses of 0.2 and a leader bonus of 10 give 1 + 0.2 + 0.1 = 1.3.
        /// A plague modifier of 0.5 then makes 0.65, so plague scales every other bonus.
        /// </summary>
        public float GetFoodProductionModifiers()
        {
            float foodProductionModifiers = 1f;

            foodProductionModifiers += GetStructuresFoodMultiplier();
            foodProductionModifiers += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_FOOD) / 100f;

            return foodProductionModifiers * GetPlagueModifier();
        }

        /// <summary>
        /// Returns only the added structure bonus, without the base 1; GetFoodProductionModifiers
        /// supplies the base.
        /// </summary>
        public float GetStructuresFoodMultiplier()
        {
            float foodBonus = 0f;
            foreach (var colonyStructureType in structures)
            {
                foodBonus += colonyStructureType.totalFoodMultiplierBonus;
            }

            return foodBonus;
        }
    }
}
