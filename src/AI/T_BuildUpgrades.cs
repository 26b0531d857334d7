/*
 * Queues colony construction and ship refits for an AI civilization, but only when its player is
 * in the Start state. Run clears every colony's idle flag and computes the civilization's fleet
 * support cost once. It then sets a structure budget for each colony it still owns and calls
 * BuildUpgrade. BuildUpgrade gets per-category need weights from EvaluateNeeds and rates each
 * available structure against them. It filters the candidates and requests the winner, or a
 * terraforming project, at a priority derived from the rating. UpgradeShips then gathers the ships
 * whose refit fits the authorized budget and sends them in one upgrade action.
 */
namespace AI
{
    using Backend.AI;
    using Backend.Civilizations;
    using Backend.Core;
    using Backend.Fleets;
    using Backend.Galaxy;
    using Backend.Settlements;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    [GameDataAttribute]
    public class T_BuildUpgrades : Task
    {
        ///<summary>Deprecated</summary>
        const string BUYOUT_COST_DEPRECATED = "buyout_cost";
        ///<summary>Deprecated</summary>
        const string SHIP_BUILDING_SPEED_DEPRECATED = "ship_building_speed";
        ///<summary>Deprecated</summary>
        const string DEFENSE_GROUND_DEPRECATED = "defense_ground";
        ///<summary>Deprecated</summary>
        const string DEFENSE_ORBITAL_DEPRECATED = "defense_orbital";
        ///<summary>Deprecated</summary>
        const string SHIELD_DEPRECATED = "shields";
        ///<summary>Deprecated</summary>
        const string BC_PER_POP_DEPRECATED = "BC_per_pop";
        ///<summary>Deprecated</summary>
        const string BC_FLAT_DEPRECATED = "BC_flat";
        ///<summary>Deprecated</summary>
        const string MORALE_FLAT_DEPRECATED = "morale_flat";
        ///<summary>Deprecated</summary>
        const string POLLUTION_ABS_DEPRECATED = "pollution_absortion";
        ///<summary>Deprecated</summary>
        const string FOOD_FLAT_DEPRECATED = "food_flat";
        ///<summary>Deprecated</summary>
        const string FOOD_PER_CELL_DEPRECATED = "food_per_cell";
        ///<summary>Deprecated</summary>
        const string POPULATION_GROWTH_DEPRECATED = "population_growth";
        ///<summary>Deprecated</summary>
        const string PRODUCTION_FLAT_DEPRECATED = "production_flat";
        ///<summary>Deprecated</summary>
        const string PRODUCTION_PER_CELL_DEPRECATED = "production_per_cell";
        ///<summary>Deprecated</summary>
        const string RESEARCH_FLAT_DEPRECATED = "research_flat";
        ///<summary>Deprecated</summary>
        const string RESEARCH_PER_POP_DEPRECATED = "research_per_pop";
        ///<summary>Deprecated</summary>
        const string SECURITY_DEPRECATED = "security";
        ///<summary>Deprecated</summary>
        const string TERRAFORMING_DEPRECATED_DEPRECATED = "terraforming";
        ///<summary>Deprecated</summary>
        const int MINIMUM_POP_SUSTENTABILITY_DEPREMOVED = 0;
        const float THRESHOLD_FOR_RESEARCH = 0.50f;
        public static int pollutionETADowngradeThresholdToConsiderStruct = 25;
        ///<summary>Deprecated</summary>
        public static Dictionary<string, WeightedColonyProduction> weightedColonyProductionDEPRECATED;

        public override string ToString()
        {
            return "Build Colony Upgrades";
        }

        /// <summary>
        /// Builds a StructureScore of need weights for one colony; each category gets a base value
        /// from the colony's state and is then scaled by a personality trait. A weight of 4 marks
        /// an emergency (heavy pollution or a food deficit).
        /// </summary>
        private StructureScore EvaluateNeeds(Colony colony, float totalFleetSupportCost)
        {
            var mc = this.planner.player.civilization as MajorCivilization;
            var needsScore = new StructureScore();
            // Early colonies get small flat defense and security weights, so the star's hostile
            // firepower is only consulted later.
            var isEarlyStage = Awareness.IsEarlyStage(colony);
            var hostileInfo = colony.ColonizedPlanet.homeStar.aiStar.ByCiv(mc);
            if (isEarlyStage)
            {
                needsScore.defense = 0.05f;
                needsScore.security = 0.04f;
            }
            else
            {
                var defenseRating = colony.GetOrbitalDefenseRating();
                // Clamps the ratio of own to hostile firepower to [0.5, 1] and maps it to [0, 1],
                // so the next line inverts it into a defense need. Example: ratio 0.75 gives 0.5,
                // then 1 - 0.5 = 0.5; a ratio of 1 or more gives 0, floored to 0.1. A ratio of 0.5
                // or less gives full need 1.
                var defenseUnderestimate = (Mathf.Min(Mathf.Max(0.5f, defenseRating / hostileInfo.otherDynamicFP), 1f) - 0.50f) * 2f;
                defenseUnderestimate = Mathf.Max(0.1f, 1f - defenseUnderestimate);
                if (this.planner.player.civilization.GetWarFrontsCount() > 0)
                {
                    // While any war front exists, defense need never drops below 0.5.
                    defenseUnderestimate = Mathf.Max(0.5f, defenseUnderestimate);
                }

                needsScore.defense = defenseUnderestimate;
                needsScore.security = colony.HasActiveSpyEffects() ? 0.8f : 0.3f;
            }

            var pollution = colony.EvaluateColonyPollution();
            needsScore.pollution = pollution;
            // Pollution above 0.3 jumps straight to the emergency weight 4. Otherwise it is raised
            // by the auto-cleanup setting, e.g. 0.2 + 2/20 = 0.3.
            if (pollution > 0.3f)
            {
                needsScore.pollution = 4f;
            }
            else
            {
                needsScore.pollution = pollution + (colony.autoCleanupPollution / 20f);
            }

            // Morale need is the morale shortfall plus 0.2 when taxation is above Twenty, floored
            // at 0.1; e.g. morale 0.95 gives 0.05, lifted to 0.1.
            needsScore.morale = 1f - colony.Morale;
            if (mc.taxation > Civilization.TaxationLevels.Twenty)
            {
                needsScore.morale += 0.2f;
            }

            needsScore.morale = Math.Max(needsScore.morale, 0.1f);
            if (isEarlyStage)
            {
                needsScore.research = mc.research.HasAvailableTechnologies() ? 0.3f : 0.1f;
            }
            else
            {
                needsScore.research = mc.research.HasAvailableTechnologies() ? 0.6f : 0.1f;
            }

            needsScore.production = 1f;
            // Compares the output of the first entry in the food and industry square lists to
            // decide which category leads.
            var bestFoodTile = colony.ColonizedPlanet.productionGrid.squareListContainer[ProductionSquare.SquareType.Food][0].output;
            var bestIndustryTile = colony.ColonizedPlanet.productionGrid.squareListContainer[ProductionSquare.SquareType.Industry][0].output;
            // Early colonies weight the category whose tile is weaker at 1; later colonies weight
            // the stronger one at 1. The other category gets 0.85 in both cases.
            if (bestFoodTile > bestIndustryTile)
            {
                needsScore.production = isEarlyStage ? 1f : 0.85f;
                needsScore.food = isEarlyStage ? 0.85f : 1f;
            }
            else
            {
                needsScore.production = isEarlyStage ? 0.85f : 1f;
                needsScore.food = isEarlyStage ? 1f : 0.85f;
            }

            // Food need is kept only when the racial food-consumption perk is below 1; otherwise
            // food is zeroed.
            if ((float)this.planner.player.civilization.GetRacialPerkValue("perk_food_consumption_modifier") < 1f)
            {
                // Keeps the divisor at least 1 so a zero maximum population cannot divide by zero.
                float maxPop = Math.Max(1, colony.MaxPopulation);
                float pp = colony.Population / maxPop;
                // A fuller colony needs less food: from 50% up to 80% full the weight is
                // multiplied by 0.8, and from 80% by 0.1. Example: population 6 of 10 turns 0.85
                // into 0.68.
                if (pp >= 0.5f)
                {
                    if (pp < 0.8f)
                    {
                        needsScore.food *= 0.8f;
                    }
                    else
                    {
                        needsScore.food *= 0.1f;
                    }
                }

                // A real food deficit overrides the population scaling with the emergency weight
                // 4.
                if (colony.GetFoodProduction() < colony.GetFoodConsumption())
                {
                    needsScore.food = 4f;
                }
            }
            else
            {
                needsScore.food = 0f;
            }

            // Negligible consumption zeroes food need in every branch, even after a deficit set it
            // to 4.
            if (colony.GetFoodConsumption() < 0.01f)
            {
                needsScore.food = 0f;
            }

            // Economy need is 0.9 when the economy value is negative or reserves are not met, 0.5
            // below 0.5, and 0.25 otherwise.
            if (this.planner.player.awareness.Economy.value < 0f || !this.planner.player.economyManager.AreReservesMet())
            {
                needsScore.economy = 0.9f;
            }
            else if (this.planner.player.awareness.Economy.value < 0.5f)
            {
                needsScore.economy = 0.5f;
            }
            else
            {
                needsScore.economy = 0.25f;
            }

            // Negates the precomputed fleet support cost and divides it by the civilization's
            // fleet support figure, capped at 1. Example: -30 and 60 give 0.5.
            var supportAmount = -totalFleetSupportCost;
            var totalSupportCost = this.planner.player.civilization.CalculateFleetSupport(true);
            if (totalSupportCost > 0)
            {
                needsScore.fleetSupport = Math.Min(supportAmount / totalSupportCost, 1);
            }
            else
            {
                // Unlimited fleet support and nothing to build with.
                needsScore.fleetSupport = 0.5f;
            }

            // Blends each need with a personality trait as need * (0.7 + 0.3 * trait). A trait of
            // 0 keeps 70% of the need, 1 keeps it unchanged and 2 gives 130%. Ecologist drives
            // food, morale and pollution; industrialist drives economy and production.
            float personalityWeight = 0.30f;
            needsScore.defense = needsScore.defense * (1f - personalityWeight + personalityWeight * mc.personality.defensiveness);
            needsScore.economy = needsScore.economy * (1f - personalityWeight + personalityWeight * mc.personality.industrialist);
            needsScore.fleetSupport = needsScore.fleetSupport * (1f - personalityWeight + personalityWeight * mc.personality.militarist);
            needsScore.food = needsScore.food * (1f - personalityWeight + personalityWeight * mc.personality.ecologist);
            needsScore.morale = needsScore.morale * (1f - personalityWeight + personalityWeight * mc.personality.ecologist);
            needsScore.pollution = needsScore.pollution * (1f - personalityWeight + personalityWeight * mc.personality.ecologist);
            needsScore.production = needsScore.production * (1f - personalityWeight + personalityWeight * mc.personality.industrialist);
            needsScore.research = needsScore.research * (1f - personalityWeight + personalityWeight * mc.personality.technologist);
            needsScore.security = needsScore.security * (1f - personalityWeight + personalityWeight * mc.personality.defensiveness);
            return needsScore;
        }

        /// <summary>
        /// Picks one structure or terraforming project for colony c and requests it from the
        /// production manager. If nothing gets requested, it falls back to the highest-rated
        /// structure at Trivial priority.
        /// </summary>
        private void BuildUpgrade(Colony c, List<ColonyStructureType> availableStructs, float totalFleetSupportCost)
        {
            ColonyStructureType bestStructureType = null;
            var needsScore = EvaluateNeeds(c, totalFleetSupportCost);
            // Stores the computed needs on the colony before rating, so the colony carries the
            // same weights that drove this turn's choice.
            c.needs = needsScore;
            var bestEta = int.MaxValue;
            var bestRating = -1f;
            // The backup candidate is tracked before any filter runs, so even zero-rated or
            // unbuildable structures can still serve as the fallback.
            ColonyStructureType backupBuilding = null;
            var backupRating = -1f;
            float prodPoints = c.GetProductionPoints();
            foreach (var element in availableStructs)
            {
                var myRating = Awareness.GetStructureRating(element, needsScore, c, prodPoints);
                // The three scientific victory structures get +2 while scientific victory is
                // enabled, which usually puts them on top.
                if (((element.key == "structure_scientific_victory_1") || (element.key == "structure_scientific_victory_2") || (element.key == "structure_scientific_victory_3")) && this.planner.player.civilization.universe.IsVictoryConditionEnabled(Universe.VictoryType.Scientific))
                {
                    myRating += 2f;
                }

                string gravityPerk = (string)(c.Owner.universe.allowPerks ? c.Owner.race.GetRacialPerkValue("perk_gravity_tolerance") : c.Owner.race.GetDefaultRacialPerkValue("perk_gravity_tolerance"));
                float modifier = c.Owner.race.GetNaturalGravityProductionMultiplier(c.ColonizedPlanet.GetGravityLevel(), gravityPerk);
                // Any gravity production multiplier other than 1 adds +1 to gravity generators,
                // whether the planet's gravity helps or hurts.
                if ((modifier != 1f) && (element.key == "structure_gravity_generators"))
                {
                    myRating += 1f;
                }

                // Because it is a rare structure, raise it's priority slightly if free for planet.
                if (c.ColonizedPlanet.Biome.key == "biome_toxic" && element.key.Equals("structure_toxics_processor"))
                {
                    // A major civilization adds ecologist * 0.125 (ecologist 0.8 gives +0.1); any
                    // other owner adds a flat 0.05.
                    if (c.Owner.IsMajorCivilization())
                    {
                        myRating += ((Backend.Civilizations.MajorCivilization)(c.Owner)).personality.ecologist * 0.125f;
                    }
                    else
                    {
                        myRating += 0.05f;
                    }

                    Client.UCPDebugLog("Toxic planet needs toxic processor on " + c.ColonizedPlanet.Name + " score=" + myRating, "AutoBuild");
                }

                // Uses strict comparison, so on equal ratings the earliest structure in the list
                // stays the backup.
                if (backupRating < myRating)
                {
                    backupRating = myRating;
                    backupBuilding = element;
                }

                // Zero-rated structures are dropped, but a negative rating can still win, because
                // bestRating starts at -1.
                if (myRating == 0f)
                {
                    continue;
                }

                // Skip unique buildings already built.
                if (element.empireUnique && this.planner.player.civilization.IsBuildingStructure(element))
                {
                    continue;
                }

                // System-unique structures with any research bonus are built only on the colony
                // that ShouldConstructSystemUniqueResearchOnMe selects.
                if (element.systemUnique && ((element.baseResearchBonus != 0) || (element.researchTileBonus != 0) || (element.totalResearchMultiplierBonus != 0)) && !ShouldConstructSystemUniqueResearchOnMe(element, c))
                {
                    continue;
                }

                int eta = c.GetProductionETA(element, prodPoints);
                // With no production points the normal ETA is replaced by the special
                // zero-production estimate.
                if (prodPoints <= 0f)
                {
                    eta = c.GetProductionETAWhenProdIsNull(element);
                }

                // Candidates need an ETA between 1 and the global limit inclusive.
                if ((eta <= 0) || (eta > ProductionManager.GlobalETALimit))
                {
                    continue;
                }

                if (!this.planner.player.proMan.CanEnqueue(c, prodPoints, ProductionTag.Structure, element, ProductionPriority.Normal))
                {
                    continue;
                }

                // A higher rating wins; on an exact tie, the shorter ETA wins.
                if (myRating > bestRating)
                {
                    bestEta = eta;
                    bestStructureType = element;
                    bestRating = myRating;
                }
                else if ((myRating == bestRating) && (eta < bestEta))
                {
                    bestEta = eta;
                    bestStructureType = element;
                    bestRating = myRating;
                }
            }

            bool result = false;
            // Takes the first available terraformation project, if any, as the alternative to a
            // structure.
            var terraformationProject = c.GetAvailableProjects(true).Where<Backend.Settlements.ColonyProject>(p => p.IsTerraformationProject()).FirstOrDefault();
            if (bestStructureType != null)
            {
                Client.UCPDebugLog("T_BuildUpgrades: " + bestStructureType.key + ", rating: " + bestRating + ", eta: " + bestEta + ".", "AutoExplore");
                // Terraforming replaces the structure when the structure's rating is below the
                // terraforming weight divided by the project's eta * cost. Example: weight 20, eta
                // 10, cost 50 gives 0.04, so only ratings under 0.04 lose to it.
                if ((terraformationProject != null) && (bestRating < (Awareness.WeightedColonyProduction[Awareness.TERRAFORMING].current / (c.GetProductionETA(terraformationProject) * c.GetProductionCost(terraformationProject)))))
                {
                    Client.UCPDebugLog("T_BuildUpgrades: Terraforming project is better option.", "AutoExplore");
                    result = this.planner.player.proMan.Request(terraformationProject, ProductionTag.Structure, ProductionPriority.Trivial, c);
                }
                else
                {
                    ProductionPriority prio;
                    // Priority rises with rating, ETA and cost together, so long, expensive builds
                    // get higher priority. Example: 0.5 * 8 * 30 = 120 gives Top; 0.2 * 5 * 40 =
                    // 40 gives BelowNormal.
                    float score = bestRating * bestEta * c.GetProductionCost(bestStructureType);
                    Client.UCPDebugLog("T_BuildUpgrades: " + bestStructureType.key + ", rating: " + bestRating + ", eta: " + bestEta + ".", "AutoExplore");
                    if (score > 100)
                    {
                        prio = ProductionPriority.Top;
                    }
                    else if (score >= 80)
                    {
                        prio = ProductionPriority.High;
                    }
                    else if (score >= 50)
                    {
                        prio = ProductionPriority.Normal;
                    }
                    else if (score >= 25)
                    {
                        prio = ProductionPriority.BelowNormal;
                    }
                    else if (score >= 10)
                    {
                        prio = ProductionPriority.Low;
                    }
                    else
                    {
                        prio = ProductionPriority.Trivial;
                    }

                    result = this.planner.player.proMan.Request(bestStructureType, ProductionTag.Structure, prio, c);
                }
            }
            else if (terraformationProject != null)
            {
                // Start terraforming at trivial priority since it didn't fit any structure.
                Client.UCPDebugLog("T_BuildUpgrades: Terraforming project is only option.", "AutoExplore");
                result = this.planner.player.proMan.Request(terraformationProject, ProductionTag.Structure, ProductionPriority.Trivial, c);
            }

            // Covers both a refused request and no candidate at all; the fallback's own result is
            // ignored, and it may be a structure the filters rejected.
            if (!result && (backupBuilding != null))
            {
                this.planner.player.proMan.Request(backupBuilding, ProductionTag.Structure, ProductionPriority.Trivial, c);
            }
        }

        /// <summary>
        /// To determine the best place to build system wide science bonuses. We better
        /// plant the research around the best science force. This will prevent niche colonies
        /// from amerging a larger scientific power status.
        /// </summary>
        private bool ShouldConstructSystemUniqueResearchOnMe(ColonyStructureType cst, Colony c)
        {
            // Sorts the owner's colonies at this star by population, highest first, then by
            // mineral production factor, lowest first, and returns true only for the first.
            // Example: two colonies of population 8 with factors 1.5 and 1.0 pick the 1.0 one. The
            // structure argument plays no part.
            if (c.ColonizedPlanet.homeStar.GetColonies(c.Owner).OrderByDescending(p => p.Population).ThenBy(r => r.ColonizedPlanet.MineralRichness.mineralProductionFactor).FirstOrDefault() == c)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects refit-eligible ships, skipping deleted ships and zero-cost refits, until the
        /// authorized SHIP_UPGRADE amount runs out, then sends all of them in one action.
        /// </summary>
        private void UpgradeShips()
        {
            var ship_ids = new List<int>();
            var authorizedAmount = this.planner.player.economyManager.AuthorizedExpenseAmount(Backend.Civilizations.Civilization.TransactionType.SHIP_UPGRADE);
            var totalCost = 0f;
            foreach (var fleet in this.planner.player.civilization.fleets)
            {
                if (!fleet.CanUpgradeBlueprints())
                {
                    continue;
                }
                
                foreach (var ship in fleet.Ships)
                {
                    if (ship.IsDeleted())
                    {
                        continue;
                    }
                    
                    //retrieve upgrade cost
                    var cost = ship.blueprint.GetUpgradeCost() * Math.Max(1f / this.planner.player.civilization.GetDifficultyMultiplier(Backend.Civilizations.Civilization.DifficultyMultiplierType.CREDITS), 1f);
                    //ignore useless ships
                    if (cost <= 0f)
                    {
                        continue;
                    }
                    
                    //too much $$ spent, break
                    if (authorizedAmount - cost < 0)
                    {
                        // Exits only the current fleet's loop; later fleets are still scanned, so
                        // cheaper ships elsewhere can still fit the remaining budget.
                        break;
                    }
                    
                    //stack up the total cost for fleet upgrade
                    authorizedAmount -= cost;
                    totalCost += cost;

                    if (Client.isUCPLogOn())
                    {
                        Client.UCPDebugLog("Name: " + ship.blueprint.GetName(), "Upgrade Ship");
                    }

                    ship_ids.Add(ship.ID);
                }
            }

            // Re-checks the summed cost against the economy manager before sending a single
            // upgrade action for all collected ships.
            if ((ship_ids.Count > 0) && this.planner.player.economyManager.IsExpenseAuthorized(totalCost, Backend.Civilizations.Civilization.TransactionType.SHIP_UPGRADE))
            {
                this.planner.player.Send(new Backend.Fleets.ActionUpgradeShips(this.planner.player.civilization, ship_ids, false));
            }
        }

        /// <summary>
        /// Runs only in the Start state; it handles colonies in turn and ship upgrades last.
        /// </summary>
        public override void Run()
        {
            if (this.planner.player.state != AIState.Start)
            {
                return;
            }

            #region Reset idleness
            if (this.planner.player.state == AIState.Start)
            {
                // Works on a copied list, so the loop is not disturbed if the colony collection
                // changes meanwhile.
                foreach (var colony in this.planner.player.civilization.Colonies.ToList())
                {
                    colony.IsColonyProductionIdle = false;
                }
            }
            #endregion

            // Computed once and shared by every colony's need evaluation.
            var totalFleetSupportCost = this.planner.player.civilization.CalculateTotalFleetSupportCost();
            foreach (var c in this.planner.player.civilization.Colonies.ToList())
            {
                if (c.Owner != this.planner.player.civilization)
                {
                    // A colony can be immediately revolted to a rebel ai on the same turn a colony was established
                    continue;
                }

                // Sets this colony's structure budget to 2 before the upgrade request is made.
                this.planner.player.proMan.SetColonyBudget(c, ProductionTag.Structure, 2);
                this.BuildUpgrade(c, c.GetAvailableStructures(true), totalFleetSupportCost);
            }

            this.UpgradeShips();
        }
    }
}
