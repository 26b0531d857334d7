/*
 * Computes a civilization's per-turn economy: research output, credit income from colonies,
 * developments and blockades, upkeep, and fleet command-point support and cost, plus a few empire
 * totals and research-driven tutorial hints. Costs and upkeep are returned as negative numbers and
 * income as positive numbers, so that ProcessBalance can add them all straight into
 * billionCredits. Difficulty bonuses reach only AI civilizations that are not on automatic play,
 * through GetDifficultyMultiplier. Net fleet upkeep is read from a cache, so CacheNetFleetUpkeep
 * must run before CalculateUpKeep or ProcessBalance for those results to reflect the current
 * fleets and support.
 */
using System;
using System.Collections.Generic;

using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Leaders;
using Backend.RandomEvents;
using Backend.Research;
using Backend.Settlements;
using UnityEngine;
using System.Linq;


namespace Backend.Civilizations {

    public abstract partial class Civilization : ObjectBase, IActionHandler, IChecksum {

        /// <summary>
        /// Sums research from colonies and developments that no active random event is hurting. The
        /// event lists are filtered once here and passed to both helpers, so each colony or
        /// development is tested against this civilization's events only.
        /// </summary>
        public float CalculateFixedEmpireResearchPoints() {
            float recordedResearchOutput = 0;

            //find plague events
            List<PlagueEvent> plagueEventsForCiv = universe.activeRandomEvents.Where(r => r is PlagueEvent && r.targetCiv == this).Cast<PlagueEvent>().ToList();
            // A supernova counts for this civilization when any civilization present at its target
            // star is this one, even if other empires share that star.
            List<SupernovaEvent> supernovaEventsForCiv = universe.activeRandomEvents.Where(r => r is SupernovaEvent && r.targetStar.GetCivilizations().Contains(this)).Cast<SupernovaEvent>().ToList();

            // Colonial and development output are added separately, so a subclass can override
            // either part alone through the virtual helpers.
            recordedResearchOutput += GetColonialResearchOutput(plagueEventsForCiv, supernovaEventsForCiv);
            recordedResearchOutput += GetDevelopmentResearchOutput(supernovaEventsForCiv);

            return recordedResearchOutput;
        }

        /// <summary>
        /// A colony adds its research points only when it is not deleted, is not the target of a
        /// plague and is not at a supernova's star. For example, with three colonies where one is
        /// plagued, only the other two are summed.
        /// </summary>
        protected virtual float GetColonialResearchOutput(List<PlagueEvent> plagueEventsForCiv, List<SupernovaEvent> supernovaEventsForCiv) {
            float recordedResearchOutput = 0;

            foreach (Colony colony in colonies) {
                if (colony.IsDeleted()) continue;
                //check for unaffected colonies
                PlagueEvent p = plagueEventsForCiv.Where(e => e.targetColony == colony).FirstOrDefault();
                // One matching event of either kind is enough to drop the colony's whole output
                // for this turn.
                SupernovaEvent sup = supernovaEventsForCiv.Where(e => e.targetStar.GetColonies().Contains(colony)).FirstOrDefault();
                if ((p == null) && (sup == null)) {
                    recordedResearchOutput += colony.GetResearchPoints();
                }
            }

            return recordedResearchOutput;
        }

        /// <summary>
        /// Same filtering for developments, but only supernovas apply. A development counts as
        /// affected when it is among the developments the supernova star holds for this
        /// civilization.
        /// </summary>
        protected virtual float GetDevelopmentResearchOutput(List<SupernovaEvent> supernovaEventsForCiv) {
            float recordedResearchOutput = 0;

            foreach (var development in developments) {
                if (development.IsDeleted()) continue;
                SupernovaEvent sup = supernovaEventsForCiv.Where(e => e.targetStar.GetDevelopments(this).Contains(development)).FirstOrDefault();
                if (sup == null) {
                    recordedResearchOutput += development.GetResearchOutput();
                }
            }

            return recordedResearchOutput;
        }

        /// <summary>
        /// Selects which difficulty bonus field GetDifficultyMultiplier adds. Each value maps to
        /// exactly one bonus on the universe's difficulty settings.
        /// </summary>
        public enum DifficultyMultiplierType {
            COLONY_PRODUCTION,
            COMMAND_POINTS,
            CREDITS,
            FOOD_PRODUCTION,
            RESEARCH,
            ESPIONAGE,
            DISPOSITION
        }

        /// <summary>
        /// Returns 1 plus the chosen difficulty bonus, but only for AI civilizations that are not
        /// on automatic play. Every other civilization gets exactly 1. For example, a credits bonus
        /// of 0.25 gives 1.25, and a bonus of -0.2 gives 0.8.
        /// </summary>
        public float GetDifficultyMultiplier(DifficultyMultiplierType difficultyMultiplierType) {
            float difficultyMultiplier = 1f;
            Difficulty d = universe.difficulty;

            // Only affect AI
            if (IsAIControlled() && !IsAutomaticPlay()) {
                // An enum value with no case here leaves the multiplier at 1.
                switch (difficultyMultiplierType) {
                    case DifficultyMultiplierType.COLONY_PRODUCTION: {
                            difficultyMultiplier += d.colony_production_multiplier_bonus;
                            break;
                        }
                    case DifficultyMultiplierType.COMMAND_POINTS: {
                            difficultyMultiplier += d.command_points_multiplier_bonus;
                            break;
                        }
                    case DifficultyMultiplierType.CREDITS: {
                            difficultyMultiplier += d.credits_multiplier_bonus;
                            break;
                        }
                    case DifficultyMultiplierType.FOOD_PRODUCTION: {
                            difficultyMultiplier += d.food_production_multiplier_bonus;
                            break;
                        }
                    case DifficultyMultiplierType.RESEARCH: {
                            difficultyMultiplier += d.research_multiplier_bonus;
                            break;
                        }
                    case DifficultyMultiplierType.ESPIONAGE: {
                            difficultyMultiplier += d.espionage_multiplier_bonus;
                            break;
                        }
                    case DifficultyMultiplierType.DISPOSITION: {
                            difficultyMultiplier += d.disposition_multiplier_bonus;
                            break;
                        }
                }
            }
            return difficultyMultiplier;
        }

        /// <summary>
        /// Progress made so far comes straight from the research component, with no income
        /// projection.
        /// </summary>
        public float GetTechCurrentProgress(Technology targetTech) {
            return research.GetTechCurrentProgress(targetTech);
        }

        /// <summary>
        /// Projection uses this turn's research points plus research treaty income, the same total
        /// that both ETA methods below use.
        /// </summary>
        public float GetTechProjectedProgress(Technology targetTech) {
            return research.GetTechProjectedProgress(targetTech, CalculateResearchPoints() + diplomacy.GetResearchTreatyIncome());
        }

        public int GetTechResearchETA(Technology targetTech) {
            return research.GetTechResearchETA(targetTech, CalculateResearchPoints() + diplomacy.GetResearchTreatyIncome());
        }

        /// <summary>
        /// Same inputs as GetTechResearchETA, but passes true as the research component's extra
        /// flag.
        /// </summary>
        public int GetTechResearchETAFull(Technology targetTech) {
            return research.GetTechResearchETA(targetTech, CalculateResearchPoints() + diplomacy.GetResearchTreatyIncome(), true);
        }

        public bool HasActiveResearch { get { return (research.CurrentResearch != null); } }

        /// <summary>
        /// Total per-turn upkeep as a negative sum. Fleet upkeep here comes from the cached net
        /// value, so it is only as fresh as the last CacheNetFleetUpkeep call.
        /// </summary>
        public virtual float CalculateUpKeep() {
            float upKeep = CalculateColonyUpKeep();
            upKeep += CalculateNetFleetUpkeep();
            upKeep += CalculateTotalLeadersUpkeep();
            upKeep += CalculateNodeDevelopmentUpKeep();
            upKeep += CalculateColonyLogisticsCost();
            upKeep += CalculateStarbaseLogisticsCost();
            return upKeep;
        }

        /// <summary>
        /// Each colony's upkeep is subtracted, so the result is zero or negative. A NaN upkeep
        /// throws at once, naming the planet, instead of corrupting the credit balance.
        /// </summary>
        public float CalculateColonyUpKeep() {
            float upKeep = 0;
            foreach (Colony colony in colonies) {
                float upkeepValue = colony.GetUpkeepValue();
                if (Single.IsNaN(upkeepValue)) {
                    throw new Exception(StringEnrichment.Format("Upkeep of colony {0} is NaN!", colony.ColonizedPlanet.Name));
                }
                upKeep -= upkeepValue;
            }
            return upKeep;
        }

        /// <summary>
        /// Same pattern as colony upkeep, for the cost of citizens not yet assimilated. The NaN
        /// message reuses the upkeep wording.
        /// </summary>
        public float CalculateColonyUnAssimilatedCitizenCost() {
            float upKeep = 0;
            foreach (Colony colony in colonies) {
                float citizenCostValue = colony.GetUnAssimilatedCitizenCost();
                if (Single.IsNaN(citizenCostValue)) {
                    throw new Exception(StringEnrichment.Format("Upkeep of colony {0} is NaN!", colony.ColonizedPlanet.Name));
                }
                upKeep -= citizenCostValue;
            }
            return upKeep;
        }

        /// <summary>
        /// Logistics cost grows with the logarithm of the colony count. With 0 or 1 colony there is
        /// no cost. With 2 colonies the log of 1 is 0, so the cost is -ceil(COLONY_UPKEEP_MIN), and
        /// each later step adds less.
        /// </summary>
        public float CalculateColonyLogisticsCost() {
            if (colonies.Count <= 1)
                return 0f;

            return -(float)Math.Ceiling(COLONY_UPKEEP_MIN + COLONY_UPKEEP_FACTOR * Math.Log(colonies.Count - 1, UPKEEP_LOGARITMIC_BASE));
        }
        /// <summary>
        /// Counts developments that have a blocking structure, plus any hypothetical extra
        /// starbases a caller wants to price in, then applies the same logarithmic curve as colony
        /// logistics with starbase constants.
        /// </summary>
        public float CalculateStarbaseLogisticsCost(int additionalStarBases = 0) {
            int starBasecount = developments.Count(m => m.HaveBlockingStructure()) + additionalStarBases;
            if (starBasecount <= 1)
                return 0;

            return -(float)Math.Ceiling(STARBASE_UPKEEP_MIN + STARBASE_UPKEEP_FACTOR * Math.Log(starBasecount - 1, UPKEEP_LOGARITMIC_BASE));
        }

        /// <summary>
        /// Development upkeep as a negative sum. The flag is passed through so callers can leave
        /// defensive structures out of each development's upkeep.
        /// </summary>
        public float CalculateNodeDevelopmentUpKeep(bool includeDefensiveStructures = true) {
            float upKeep = 0;
            foreach (var development in developments) {
                float upkeepValue = development.GetUpkeepValue(includeDefensiveStructures);
                if (Single.IsNaN(upkeepValue)) {
                    throw new Exception(StringEnrichment.Format("Upkeep of Node Development {0} is NaN!", development.Placement.Name));
                }
                upKeep -= upkeepValue;
            }
            return upKeep;
        }

        /// <summary>
        /// Positive command-point capacity: base plus structures, then the optional racial perk,
        /// then the leader percentage, rounded up, then the difficulty multiplier, rounded up
        /// again. For example, 10 points with a 0.1 perk gives 11; a 15 percent leader bonus gives
        /// 12.65, rounded to 13; a 1.25 difficulty multiplier gives 16.25, rounded to 17.
        /// </summary>
        public float CalculateFleetSupport(bool addPerkBonus) {
            float support = 0;
            support += CalculateBaseFleetSupport();
            support += CalculateStructuresFleetSuport();

            if (addPerkBonus) {
                support *= 1 + (float)GetRacialPerkValue("perk_command_points_bonus");
            }

            // Add general Leader bonus
            support = (float)Math.Ceiling(support * (1 + this.GetGeneralLeaderBonusValue(LeaderBonus.TYPE_COMMAND_POINTS) / 100));

            // Multiply leader bonus with difficulty modifier
            float difficultyMultiplier = GetDifficultyMultiplier(DifficultyMultiplierType.COMMAND_POINTS);
            return (float)System.Math.Ceiling(support * difficultyMultiplier);
        }

        /// <summary>
        /// Support provided by every colony and development. A NaN from either throws and names the
        /// source.
        /// </summary>
        float CalculateStructuresFleetSuport() {
            float support = 0;
            foreach (Colony colony in colonies) {
                float supportValue = colony.GetFleetSupport();
                if (Single.IsNaN(supportValue)) {
                    throw new Exception(StringEnrichment.Format("Support of colony {0} is NaN!", colony.ColonizedPlanet.Name));
                }
                support += supportValue;
            }
            foreach (var development in developments)
            {
                float supportValue = development.GetFleetSupport();
                if (Single.IsNaN(supportValue))
                {
                    throw new Exception(StringEnrichment.Format("Support of node development {0} is NaN!", development.Placement.Name));
                }
                support += supportValue;
            }
            return support;
        }

        public float CalculateBaseFleetSupport() {
            return BASE_FLEET_SUPPORT;
        }

        /// <summary>
        /// Breaks support down to the part coming from structures, summed over colonies and
        /// developments with the same NaN checks.
        /// </summary>
        public float CalculateFleetSupportFromStructures() {
            float support = 0;
            foreach (Colony colony in colonies) {
                float supportValue = colony.GetFleetSupportFromStructures();
                if (Single.IsNaN(supportValue)) {
                    throw new Exception(StringEnrichment.Format("Support of colony {0} is NaN!", colony.ColonizedPlanet.Name));
                }
                support += supportValue;
            }
            foreach (var development in developments) {
                float supportValue = development.GetFleetSupportFromStructures();
                if (Single.IsNaN(supportValue)) {
                    throw new Exception(StringEnrichment.Format("Support of node development {0} is NaN!", development.Placement.Name));
                }
                support += supportValue;
            }
            return support;
        }

        /// <summary>
        /// Breaks support down to the part coming from achievements, summed the same way as the
        /// structures breakdown.
        /// </summary>
        public float CalculateFleetSupportFromAchievements() {
            float support = 0;
            foreach (Colony colony in colonies) {
                float supportValue = colony.GetFleetSupportFromAchievements();
                if (Single.IsNaN(supportValue)) {
                    throw new Exception(StringEnrichment.Format("Support of colony {0} is NaN!", colony.ColonizedPlanet.Name));
                }
                support += supportValue;
            }
            foreach (var development in developments) {
                float supportValue = development.GetFleetSupportFromAchievements();
                if (Single.IsNaN(supportValue)) {
                    throw new Exception(StringEnrichment.Format("Support of node development {0} is NaN!", development.Placement.Name));
                }
                support += supportValue;
            }
            return support;
        }

        /// <summary>
        /// Command-point cost of non-combat ships only. Ships whose blueprint can attack are
        /// skipped, and deleted fleets are skipped whole. The result is zero or negative.
        /// </summary>
        public float CalculateFleetSupportCostForCivilianShips() {
            float upKeep = 0;
            foreach (Fleet fleet in fleets) {
                if (fleet.IsDeleted()) continue;
                foreach (Ship ship in fleet.Ships) {
                    if (ship == null) {
                        Debug.LogError("Fleet contains a null ship!");
                    }
                    if (ship.blueprint == null) {
                        Debug.LogError("ship contains a null blueprint!");
                    }
                    if (ship.blueprint.CanAttack()) {
                        continue;
                    }
                    float supportValue = ship.blueprint.GetSupportCost();
                    if (Single.IsNaN(supportValue)) {
                        throw new Exception(StringEnrichment.Format("Upkeep of ship {0} is NaN!", ship.blueprint.GetName()));
                    }
                    upKeep -= supportValue;
                }
            }
            return upKeep;
        }

        /// <summary>
        /// Developments whose built structure carries a ship template cost command points at the
        /// rate of that template's current blueprint. Single throws unless exactly one non-obsolete
        /// known base blueprint matches the template.
        /// </summary>
        public float CalculateFleetSupportCostForNodeDevelopments() {
            float supportCost = 0;
            foreach (var development in developments) {
                ColonyStructureType structure = development.GetBuildedStructure();
                if (structure == null || structure.shipTemplate == null)
                    continue;

                float supportValue = knownBaseBlueprints.Single(k => !k.IsObsolete() && k.template == structure.shipTemplate).GetSupportCost();
                if (Single.IsNaN(supportValue)) {
                    throw new Exception(StringEnrichment.Format("Support cost of node development {0} is NaN!", development.Placement.Name));
                }
                supportCost -= supportValue;
            }
            return supportCost;
        }

        /// <summary>
        /// Full command-point cost of all ships plus ship-backed developments, as a negative value.
        /// Each fleet's leader upkeep percentage scales its ships. For example, a 20 percent bonus
        /// makes a ship that costs 5 count as 4.
        /// </summary>
        public float CalculateTotalFleetSupportCost() {
            float upKeep = 0;
            foreach (Fleet fleet in fleets) {
                float leaderBonus = 1.0f - FleetHelper.GetLeaderBonus(new List<Fleet>() {fleet}, LeaderBonus.TYPE_FLEET_UPKEEP) / 100;

                // The leader bonus above is computed before this check, but deleted fleets still
                // add nothing.
                if (fleet.IsDeleted()) continue;
                foreach (Ship ship in fleet.Ships) {
                    if (ship == null) {
                        Debug.LogError("Fleet contains a null ship!");
                    }
                    if (ship.blueprint == null) {
                        Debug.LogError("ship contains a null blueprint!");
                    }
                    float supportValue = ship.blueprint.GetSupportCost();
                    if (Single.IsNaN(supportValue)) {
                        throw new Exception(StringEnrichment.Format("Upkeep of ship {0} is NaN!", ship.blueprint.GetName()));
                    }
                    upKeep -= supportValue * leaderBonus;
                }
            }
            upKeep += CalculateFleetSupportCostForNodeDevelopments();
            return upKeep;
        }

        // Should be called after planet capture, changing a colony's structure list, getting a research for new structures, and starting the turn.
        public void CacheFleetSupportCostReduction() {
            // Reset before summing, so repeated calls do not pile up. Each structure's reduction
            // is subtracted, so the cached value is zero or negative.
            this.cachedFleetSupportCostReduction = 0;
            foreach (Colony c in Colonies) {
                cachedFleetSupportCostReduction -= c.structures.Sum(s => s.fleetSupportCostReduction);
            }
        }
        // Should be called after Cvilization.ProcessTurn()
        public void CacheNetFleetUpkeep() {
            // Cost (negative) plus support with perks (positive). A positive result means support
            // exceeds cost, which CalculateNetFleetUpkeep later clamps to zero.
            cachedCalculatedNetFleetUpkeep = CalculateTotalFleetSupportCost() + CalculateFleetSupport(true);
        }
        /// <summary>
        /// Turns the cached command-point balance into a credit upkeep. An extra hypothetical cost
        /// can be subtracted first so callers can preview a new ship. The result is never positive,
        /// so surplus support never earns credits.
        /// </summary>
        public float CalculateNetFleetUpkeep(float additionalFleetSupportCost = 0) {
            float upKeep = cachedCalculatedNetFleetUpkeep;

            upKeep -= additionalFleetSupportCost;
            upKeep *= ShipBlueprint.SHIP_COMMAND_POINT_FACTOR;

            float difficultyMultiplier = 1;
            // Inverting the credits multiplier and clamping it to at least 1 means a positive AI
            // credits bonus never lightens upkeep. A negative bonus raises it: multiplier 0.8
            // gives 1.25, so -10 becomes -12.5.
            difficultyMultiplier = 1f / GetDifficultyMultiplier(DifficultyMultiplierType.CREDITS);
            difficultyMultiplier = Math.Max(difficultyMultiplier, 1);

            //ensure the upkeep is no positive value
            return Math.Min(0, upKeep * difficultyMultiplier);
        }

        /// <summary>
        /// Credit output of each non-deleted colony. For a blockaded colony, the positive part of
        /// output minus upkeep is cut by BLOCKADE_INCOME_HIT. For example, output 50 and upkeep 10
        /// leave 40; with a hit factor of 0.5 the colony yields 30.
        /// </summary>
        public float CalculateIncomeFromOurColonies(bool bIgnoreTradeGoods = false) {
            float income = 0;
            foreach (Colony colony in colonies) {
                if (colony.IsDeleted()) continue;
                float outputValue = colony.GetCreditOutput(bIgnoreTradeGoods);
                if (Single.IsNaN(outputValue)) {
                    throw new Exception(StringEnrichment.Format("Output of colony {0} is NaN!", colony.ColonizedPlanet.Name));
                }
                if (colony.IsBlockaded) {
                    // Output is queried again with the same trade-goods flag, so the blockade cut
                    // matches the value counted. A colony whose upkeep meets or exceeds its output
                    // loses nothing.
                    float rawOutput = colony.GetCreditOutput(bIgnoreTradeGoods) - colony.GetUpkeepValue();
                    if (rawOutput > 0) {
                        outputValue -= rawOutput * Colony.BLOCKADE_INCOME_HIT;
                    }
                }
                income += outputValue;
            }
            return income;
        }

        /// <summary>
        /// Reports the total blockade cut on this civilization's colonies with the same formula,
        /// but always including trade goods, so it can be shown separately from the net income.
        /// </summary>
        public float CalculateLossByBlockade() {
            float loss = 0;
            foreach (Colony colony in colonies.Where(colony => !colony.IsDeleted() && colony.IsBlockaded)) {
                float rawOutput = colony.GetCreditOutput() - colony.GetUpkeepValue();
                if (rawOutput > 0) {
                    loss += rawOutput * Colony.BLOCKADE_INCOME_HIT;
                }
            }
            return loss;
        }

        /// <summary>
        /// Development credit output has no NaN check and no blockade handling, unlike colonies.
        /// </summary>
        public float CalculateIncomeFromDevelopments() {
            float income = 0;
            foreach (var development in developments) {
                if (development.IsDeleted()) continue;
                float outputValue = development.GetCreditOutput();
                income += outputValue;
            }
            return income;
        }

        /// <summary>
        /// Colony and development income together, scaled once by the empire-wide income modifier.
        /// </summary>
        public float CalculateRawIncome() {
            return (CalculateIncomeFromOurColonies() + CalculateIncomeFromDevelopments()) * GetEmpireIncomeModifier();
        }

        /// <summary>
        /// The mirror of blockade loss: for each settlement this civilization blockades, it gains
        /// the amount that colony loses. Settlements that are not colonies, and deleted colonies,
        /// are skipped.
        /// </summary>
        public float CalculateIncomeFromBlockades() {
            float loss = 0;
            foreach (Settlement settlement in blockadingSettlements) {
                Colony colony = settlement as Colony;
                if (colony == null || colony.IsDeleted()) continue;
                float rawOutput = colony.GetCreditOutput() - colony.GetUpkeepValue();
                if (rawOutput > 0) {
                    loss += rawOutput * Colony.BLOCKADE_INCOME_HIT;
                }
            }
            return loss;
        }

        /// <summary>
        /// The income breakdowns below read per-colony parts directly. Some apply the colony's
        /// income or leader multiplier and others do not, so they are not meant to add up to
        /// CalculateIncomeFromOurColonies.
        /// </summary>
        public float CalculateIncomeFromTradeGoods() {
            float tradeGoodIncome = 0;
            foreach (Colony colony in colonies) {
                tradeGoodIncome += colony.GetIncomeFromTradeGoods();
            }
            return tradeGoodIncome;
        }

        public float CalculateIncomeFromResources() {
            float resourceIncome = 0;
            foreach (Colony colony in colonies) {
                resourceIncome += colony.GetIncomeFromResources();
            }
            return resourceIncome;
        }

        /// <summary>
        /// Isolates the share of resource income that comes from the colony credits leader bonus.
        /// For example, 30 resource income with a 20 percent bonus gives 6.
        /// </summary>
        public float CalculateIncomeFromResourcesFromLeaderBonus() {
            float resourceIncome = 0;
            foreach (var colony in colonies) {
                resourceIncome += colony.GetIncomeFromResources() * (colony.GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_CREDITS) / 100);
            }
            return resourceIncome;
        }

        public float CalculateIncomeFromIndependentAllies() {
            float allyIncome = 0;
            foreach (Colony colony in colonies) {
                allyIncome += colony.GetIncomeFromIndependentAllies();
            }
            return allyIncome;
        }

        /// <summary>
        /// Structure income is scaled by the colony's total income multiplier, like taxes below, so
        /// these figures match what the colony actually yields.
        /// </summary>
        public float CalculateIncomeFromStructures() {
            float income = 0;
            foreach (Colony colony in colonies) {
                income += colony.GetIncomeFromStructures() * colony.GetTotalIncomeMultiplier();
            }
            return income;
        }

        public float CalculateIncomeFromTaxes() {
            float income = 0;
            foreach (Colony colony in colonies) {
                income += colony.GetIncomeFromPopulation() * colony.GetTotalIncomeMultiplier();
            }
           return income;
        }

        public float CalculateIncomeFromPerk() {
            float income = 0;
            foreach (Colony colony in colonies) {
                income += colony.GetIncomeFromPerk();
            }
            return income;
        }

        /// <summary>
        /// Population research times the colony's structure multiplier plus its leader research
        /// percentage. For example, 20 research with a 1.1 structure multiplier and a 10 percent
        /// leader bonus gives 20 * 1.2 = 24.
        /// </summary>
        public float CalculateResearchPointsFromPopulation() {
            float research = 0;
            foreach (Colony colony in colonies) {
                research += colony.GetResearchFromPopulation() * (colony.GetResearchMultiplierFromStructures() + colony.GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_RESEARCH) / 100);
            }
            return research;
        }

        /// <summary>
        /// Extra research from the heightened intelligence achievement: researchers times the
        /// achievement value, scaled like population research. Colonies whose owner lacks the
        /// achievement add 0.
        /// </summary>
        public float CalculateResearchPointsFromPopulationFromHeightenedIntelligence() {
            float research = 0;
            foreach (Colony colony in colonies) {
                float techAchievementBonus = colony.Owner.HasAchievement("techachievement_heightened_intelligence") ?
                    colony.Researchers * colony.Owner.GetAchievementValue("techachievement_heightened_intelligence") : 0;
                research += techAchievementBonus * (colony.GetResearchMultiplierFromStructures() + colony.GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_RESEARCH) / 100);
            }
            return research;
        }

        public float CalculateResearchPointsFromBuildings() {
            float research = 0;
            foreach (Colony colony in colonies) {
                research += colony.GetResearchFromStructures();
            }
            return research;
        }

        /// <summary>
        /// Unlike GetDevelopmentResearchOutput, this breakdown does not skip deleted developments
        /// or those at a supernova star.
        /// </summary>
        public float CalculateResearchPointsFromDevelopments() {
            float research = 0;
            foreach (var development in developments) {
                research += development.GetResearchOutput();
            }
            return research;
        }

        public float CalculateResearchPointsFromResources() {
            float resourceResearch = 0;
            foreach (Colony colony in colonies) {
                resourceResearch += colony.GetResearchFromResources();
            }
            return resourceResearch;
        }

        public float CalculateResearchPointsFromIndependentAllies() {
            float researchIncome = 0;
            foreach (Colony colony in colonies) {
                researchIncome += colony.GetResearchFromIndependentAllies();
            }
            return researchIncome;
        }

        /// <summary>
        /// Applies one turn of credits. Income and blockade gains are scaled by the AI credits
        /// multiplier, then the already negative upkeep is added unscaled. Difficulty reaches fleet
        /// upkeep only through its own inverse scaling.
        /// </summary>
        public virtual void ProcessBalance() {
            billionCredits += (CalculateRawIncome() + CalculateIncomeFromBlockades()) * GetDifficultyMultiplier(DifficultyMultiplierType.CREDITS) + CalculateUpKeep();
        }

        /// <summary>
        /// Each colony's marine count is floored before summing, so two colonies with 2.6 marines
        /// each give 4, not 5.
        /// </summary>
        public int GetTotalMarines() {
            int marines = 0;
            foreach (Colony colony in colonies) {
                marines += (int) Math.Floor(colony.MarinesCount);
            }
            return marines;
        }

        /// <summary>
        /// Counts ships in fleets that are not deleted.
        /// </summary>
        public int GetTotalShips() {
            int ships = 0;
            foreach (Fleet fleet in fleets) {
                if (fleet.IsDeleted()) continue;
                ships += fleet.Ships.Count;
            }
            return ships;
        }

        public float GetTotalPopulation() {
            float population = 0;
            foreach (Colony colony in colonies) {
                population += colony.Population;
            }
            return population;
        }

        /// <summary>
        /// Looks up the government definition by the key stored on the race, on every access.
        /// </summary>
        public GovernmentType Government {
            get { return SerializedData<GovernmentType>.Get(race.government); }
        }

        /// <summary>
        /// True once the civilization knows the powered armor planet defense.
        /// </summary>
        public bool HasUpgradedInfantry {
            get {
                return knownPlanetDefenses.Contains(SerializedData<PlanetDefense>.Get("planetdefense_powered_armor"));
            }
        }

        /// <summary>
        /// True once the civilization knows the battleoids planet defense.
        /// </summary>
        public bool HasUpgradedArmor {
            get {
                return knownPlanetDefenses.Contains(SerializedData<PlanetDefense>.Get("planetdefense_battleoids"));
            }
        }

        /// <summary>
        /// True only on a client whose local civilization is this one. When bConsiderAutoPlay is
        /// false, the local player must also not be on automatic play.
        /// </summary>
        public bool IsLocal(bool bConsiderAutoPlay = true) {
            return (!universe.IsServer && Client.GetLocalCivilizationID() == this.ID &&
                (bConsiderAutoPlay || !Client.GetLocalPlayer().automaticPlay));          
        }

        #pragma warning disable 618
        /// <summary>
        /// For each advice not yet dismissed, checks whether the civilization now knows the
        /// blueprint, project, structure or achievement it refers to. If so, it either asks the
        /// client to show the advice or, when showAdvice is false, marks it as not to show again
        /// without displaying it.
        /// </summary>
        public void CheckResearchTutorials(bool showAdvice = true) {
            // A server never displays advice, but it may still run the silent dismissal path when
            // showAdvice is false.
            if (universe.IsServer && showAdvice) {
                return;
            }
            if (tutorials.ShouldShowAgain("advice_build_civil_transport")) {
                var civilTransport = knownBlueprints.Any(b => b.CanTransportCivilians());
                if (civilTransport) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_build_civil_transport"));
                    } else {
                        tutorials.DontShowAgain("advice_build_civil_transport");
                    }
                }
            }
            if (tutorials.ShouldShowAgain("advice_build_military_transport")) {
                var milTransport = knownBlueprints.Any(b => b.CanTransportMarines());
                if (milTransport) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_build_military_transport"));
                    } else {
                        tutorials.DontShowAgain("advice_build_military_transport");
                    }
                }
            }
            if (tutorials.ShouldShowAgain("advice_terraforming")) {
                var terraforming = knownProjects.Any(p => p.key == "colonyproject_terraforming");
                if (terraforming) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_terraforming"));
                    } else {
                        tutorials.DontShowAgain("advice_terraforming");
                    }
                }
            }
            if (tutorials.ShouldShowAgain("advice_gaia_transform")) {
                var gaiaTransform = knownProjects.Any(p => p.key == "colonyproject_gaia_transformation");
                if (gaiaTransform) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_gaia_transform"));
                    } else {
                        tutorials.DontShowAgain("advice_gaia_transform");
                    }
                }
            }
            if (tutorials.ShouldShowAgain("advice_uber_transform")) {
                // Matches by substring, so any project whose key contains this prefix triggers the
                // advice.
                var uberTransform = knownProjects.Any(p => p.key.Contains("colonyproject_uber_"));
                if (uberTransform) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_uber_transform"));
                    } else {
                        tutorials.DontShowAgain("advice_uber_transform");
                    }
                }
            }
            if (tutorials.ShouldShowAgain("advice_planet_construction")) {
                var planetConstructuon = knownProjects.Any(p => p.key == "colonyproject_planet_construction");
                if (planetConstructuon) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_planet_construction"));
                    } else {
                        tutorials.DontShowAgain("advice_planet_construction");
                    }
                }
            }
            if (tutorials.ShouldShowAgain("advice_spy_center")) {
                var spyCenter = knownStructures.Any(s => s.key == "structure_spy_center");
                if (spyCenter) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_spy_center"));
                    } else {
                        tutorials.DontShowAgain("advice_spy_center");
                    }
                }
            }
            if (tutorials.ShouldShowAgain("advice_deep_scanner")) {
                var deepScanner = knownTechAchievements.Any(a => a.key == "techachievement_deep_scanner");
                if (deepScanner) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_deep_scanner"));
                    } else {
                        tutorials.DontShowAgain("advice_deep_scanner");
                    }
                }
            }
            if (tutorials.ShouldShowAgain("advice_interplanetary_administration")) {
                var interAdministration = knownTechAchievements.Any(a => a.key == "techachievement_interplanetary_administration");
                if (interAdministration) {
                    if (showAdvice) {
                        Client.Send(new Tutorials.ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_interplanetary_administration"));
                    } else {
                        tutorials.DontShowAgain("advice_interplanetary_administration");
                    }
                }
            }
        }
        #pragma warning restore 618  
    }
}
