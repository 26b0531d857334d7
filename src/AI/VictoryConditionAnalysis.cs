/*
 * Rates how close each contending major civilization is to one victory type. It stores a rating
 * per civ, the top two civs with their scores, and a winning score that is always 1. The
 * constructor sets the baseline share (initialRating) before calling Refresh, because the vote,
 * economic and military scores subtract that baseline and rescale by it. As a result, an equal
 * share scores 0 and reaching the threshold scores 1. Scientific and Antaran scores are weighted
 * sums of progress fractions and are not rescaled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Core;
using Backend.Settlements;
using Backend.Research;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;

namespace AI
{
    //=================================================================================

    [GameData]
    public class VictoryConditionAnalysis
    {
        public Universe.VictoryType type;     // WHAT VICTORY ARE WE TALKING ABOUT
        public MajorCivilization candidate;   // WHO IS THE FAVORED CANDIDATE
        public MajorCivilization runnerUp;    // WHO IS THE RUNNER UP
        public float candidateRating;         // RATING OF THE CANDIDATE
        public float runnerUpRating;          // RATING OF THE RUNNER UP
        public List<MajorCivilization> contenders; // LIST OF ALL CIVS WHICH ARE CONSIDERED A CONTENDER
        public Dictionary<MajorCivilization, float> ratings = new Dictionary<MajorCivilization, float>();
        public float winRating;                // RATING NEEDED TO WIN
        public float initialRating;

        public VictoryConditionAnalysis()
        {

        }

        public VictoryConditionAnalysis(Awareness aw, Universe.VictoryType t, List<MajorCivilization> contenderList)
        {
            this.type = t;
            // contenderList must not be empty, because First throws otherwise. initialRating has
            // to exist before Refresh scores anyone.
            this.initialRating = GetInitialRating(contenderList.First().universe, this.type);
            this.Refresh(aw, contenderList);
        }

        public float GetInitialRating(Universe universe, Universe.VictoryType t)
        {
            switch (t)
            {
                case Backend.Core.Universe.VictoryType.Scientific:
                case Backend.Core.Universe.VictoryType.Antarans:
                    return 0f;
                case Backend.Core.Universe.VictoryType.Excellence:
                case Backend.Core.Universe.VictoryType.Military:
                case Backend.Core.Universe.VictoryType.Diplomatic:
                case Backend.Core.Universe.VictoryType.Economic:
                    // The baseline is an equal share among all major civilizations; with 4 majors
                    // it is 0.25.
                    return 1f / universe.MajorCivilizations.Count();
                default:
                    Client.LogError("CASE NOT HANDLED!");
                    return 0f;
            }
        }

        public void Refresh(Awareness aw, List<MajorCivilization> contenderList)
        {
            // SET CONTENDER LIST
            this.contenders = contenderList.OrderByDescending(m => CalculateCurrentScore(m, aw)).ToList();

            // BUILD RATINGS FOR ALL RELEVANT MAJORS
            this.ratings.Clear();
            // Each civ is scored again here, after the ordering step scored it too. A civ listed
            // twice would make Dictionary.Add throw.
            foreach (MajorCivilization m in contenderList)
            {
                this.ratings.Add(m, CalculateCurrentScore(m, aw));
            }

            // SELECT TOP TWO CONTENDERS
            this.candidate = this.contenders.First();
            // The first entry has the highest score, since contenders were ordered by descending
            // score. Its rating is computed again rather than read from ratings.
            this.candidateRating = CalculateCurrentScore(this.candidate, aw);
            // SkipWhile drops the leading entry with the candidate's ID, so the runner-up is the
            // next one. This needs at least two contenders, or First throws.
            this.runnerUp = contenders.SkipWhile(m => m.ID == this.candidate.ID).First();
            this.runnerUpRating = CalculateCurrentScore(runnerUp, aw);

            this.winRating = GetWinningScore();
        }

        /// <summary>
        /// Contenders use the value cached by the last Refresh; any other civ is scored on demand
        /// and the result is not cached.
        /// </summary>
        public float GetCurrentScore(MajorCivilization civ, Awareness aw)
        {
            if (this.ratings.ContainsKey(civ))
            {
                return this.ratings[civ];
            }
            else
            {
                return CalculateCurrentScore(civ, aw);
            }
        }

        /// <summary>
        /// Returns a value in the 0 to 1 range. Full research gives 1. Owning a settlement there
        /// with the research lab gives 0.5 plus half the progress, so progress 0.4 gives 0.7.
        /// Otherwise the score is 0.5 divided by the distance to the civ's empire: distance 5 gives
        /// 0.1, distance 0 is treated as 1 and gives 0.5, and a negative distance gives 0.
        /// </summary>
        public float CalculateRelicScore(Awareness aw, MajorCivilization civ, Planet relic)
        {
            float progress = civ.GetAntaranRelicResearchProgress(relic);
            if (progress >= 1f)
            {
                return 1f;
            }

            if (relic.GetSettlementFrom(civ) != null && relic.GetSettlementFrom(civ).HasStructure(AntaranCivilization.RELIC_RESEARCH_LAB))
            {
                return 0.5f + progress / 2f;
            }

            float minDist = aw.MinDistanceToEmpire(civ, relic);
            if (minDist < 0)
            {
                return 0f;
            }
            if (minDist == 0)
            {
                minDist = 1;
            }
            return 0.5f / minDist;
        }

        public float CalculateCurrentScore(MajorCivilization civ, Awareness aw)
        {
            switch (this.type)
            {
                case Universe.VictoryType.Diplomatic:
                    {
                        // USES SIMPLE METHODS ATM BECAUSE WE ARE NOT AWARE OF THE CURRENT POLITICAL SITUATION
                        if (civ.universe.galacticCouncil.IsGalacticCouncilOperational())
                        {
                            // Votes of the civ and its allies over votes needed, rescaled. With a
                            // baseline of 0.25 and a raw value of 0.55, the score is (0.55 − 0.25)
                            // / 0.75 = 0.4. A raw share below the baseline gives a negative score.
                            float rating = (float)(civ.universe.galacticCouncil.GetMemberVotes(civ) + civ.diplomacy.GetAllies().Sum(m => civ.universe.galacticCouncil.GetMemberVotes(m))) / civ.universe.galacticCouncil.VotesNeededToWin();
                            return (rating - this.initialRating) / ( 1f - this.initialRating );
                        }
                        else
                        {
                            return 0f;
                        }
                    }
                case Universe.VictoryType.Economic:
                    {
                        if (civ.universe.isISEActive)
                        {
                            // 90 percent of the weight comes from GDP against the GEO value times
                            // the shares needed to win. The other 10 percent comes from gmf shares
                            // and is added only when total shares are positive, which avoids
                            // dividing by zero.
                            float rating = 0.9f * (float)civ.GetInterstellarStockExchange().GetGDP() / (civ.universe.GetGEOValue() * InterstellarStockExchange.GetSharesToWin(civ.universe.LiveMajorCivs.Count()));
                            if (civ.universe.GetGSMTotalShares() > 0)
                            {
                                rating += 0.1f * civ.GetInterstellarStockExchange().gmfShares / (civ.universe.GetGSMTotalShares() * InterstellarStockExchange.GetSharesToWin(civ.universe.LiveMajorCivs.Count()));
                            }
                            return (rating - this.initialRating) / (1f - this.initialRating);
                        }
                        else
                        {
                            return 0f;
                        }
                    }
                case Universe.VictoryType.Military:
                    {
                        // The civ's share of the summed defensive military rating of all live
                        // majors. The baseline, by contrast, is based on the count of all majors.
                        float rating = civ.GetDefensiveMilitaryRating() / civ.universe.LiveMajorCivs.Sum(m => m.GetDefensiveMilitaryRating());
                        return (rating - this.initialRating) / (1f - this.initialRating);
                    }
                case Universe.VictoryType.Scientific:
                    {
                        float requiredResearch = GetTotalRequiredResearchToScientificVictory(civ); // KEPT CONSTANT TO NORMALIZE, ELSE IT'S RISKING TO BECOME A ZERO-SUM GAME
                        // If the total research cost is 1000 and 400 remains, this factor is 0.9 ×
                        // 600 / 1000 = 0.54.
                        float researchProgressFactor = 0.9f * (requiredResearch - this.GetRequiredResearchToScientificVictory(civ)) / requiredResearch;
                        float productionProgressFactor = 0.1f * civ.GetTechVictoryBuildingsProgress() / this.GetRequiredProductionToScientificVictory(civ.universe);
                        float rating = researchProgressFactor + productionProgressFactor;
                        return rating;
                    }
                case Universe.VictoryType.Antarans:
                    {
                        // Only the best RELICS_TO_BE_RESEARCHED relics count. Each scores at most
                        // 1, so the sum reaches that constant only when every chosen relic is
                        // fully researched; only then are the portal and guardian parts scored.
                        List<Planet> knownRelics = civ.GetKnownPlanets().Where(m => m.PlanetBase.IsAntaranRelic() ).Select(m => m.PlanetBase).ToList();
                        float researchForRelicsScore = knownRelics.OrderByDescending(m => this.CalculateRelicScore(aw, civ, m)).Take(AntaranCivilization.RELICS_TO_BE_RESEARCHED).Sum(m => this.CalculateRelicScore(aw, civ, m));
                        
                        float portalProduction = 0f;
                        float guardianFleetDefeatedScore = 0f;
                        if (researchForRelicsScore >= AntaranCivilization.RELICS_TO_BE_RESEARCHED)
                        {
                            // SEE IF CIV ALREADY HAS THE PORTAL STRUCTURE
                            foreach(Colony colony in civ.Colonies)
                            {   
                                // A finished portal sets the value to 1 and ends the search.
                                // Otherwise the highest production fraction among colonies is
                                // kept.
                                if (colony.HasStructure(AntaranCivilization.ANTARAN_PORTAL_STRUCTURE_KEY))
                                {
                                    portalProduction = 1;
                                    break;
                                }

                                float portalProgress = colony.GetProductionProgress(AntaranCivilization.ANTARAN_PORTAL_STRUCTURE_KEY);
                                if (portalProgress > portalProduction)
                                {
                                    portalProduction = portalProgress;
                                }
                            }

                            float maxSoloGainableFirepower = civ.universe.GetAntaranCivilization().GetDefenseFleetFirepower();
                            // Fleet rating against the Antaran defense fleet firepower, capped at
                            // 1.
                            guardianFleetDefeatedScore = Math.Min(1, civ.GetFleetMilitaryRating() / maxSoloGainableFirepower); // NORMALIZED TO 1
                        }

                        // The weights 0.6, 0.2 and 0.2 add up to 1, so the maximum rating is 1.
                        float rating = 0.6f * (researchForRelicsScore / AntaranCivilization.RELICS_TO_BE_RESEARCHED) + 
                                       0.2f * (portalProduction) + // IS ALREADY NORMALIZED TO 1
                                       0.2f * (guardianFleetDefeatedScore); // IS ALREADY NORMALIZED TO 1
                        return rating;
                    }
                default:
                    Client.LogError("VictoryConditionAnalysis.GetScore(): Type not set!");
                    return 0f;
            }
        }

        /// <summary>
        /// Remaining research cost. For each required structure, it finds the unlocking technology,
        /// skips it if already completed, and collects the techs the civ still needs for it.
        /// Distinct makes shared prerequisites count once.
        /// </summary>
        public float GetRequiredResearchToScientificVictory(MajorCivilization civ)
        {
            List<Technology> relevantTechs = new List<Technology>();
            List<ColonyStructureType> constructionRequirements = Universe.GetRequiredScientificVictoryStructures();
            foreach (ColonyStructureType structureType in constructionRequirements)
            {
                int techCost; //dummy
                Technology tech = ResearchComponent.FindUnlockingTechnology(structureType.key, civ, out techCost);
                if (civ.research.completedResearch.Contains(tech)) { continue; } //skip completed tech
                relevantTechs.AddRange(civ.research.GetRequiredTechnologies(tech));
            }
            relevantTechs = relevantTechs.Distinct().ToList();

            return relevantTechs.Sum(m => m.cost);
        }

        /// <summary>
        /// Full research cost, ignoring what is completed, so it works as a denominator that does
        /// not shrink as the civ advances. A structure whose unlocking tech is null is logged and
        /// adds nothing.
        /// </summary>
        public float GetTotalRequiredResearchToScientificVictory(MajorCivilization civ)
        {
            List<Technology> relevantTechs = new List<Technology>();
            List<ColonyStructureType> constructionRequirements = Universe.GetRequiredScientificVictoryStructures();
            foreach (ColonyStructureType structureType in constructionRequirements)
            {
                int techCost; //dummy
                
                Technology tech = ResearchComponent.FindUnlockingTechnology(structureType.key, civ, out techCost);
                if (tech != null)
                {
                    relevantTechs.AddRange(ResearchComponent.GetAllRequiredTechnologies(tech));
                }
                else
                {
                    Client.LogError("Required tech to build " + structureType + " is NULL!");
                }
            }
            relevantTechs = relevantTechs.Distinct().ToList();

            return relevantTechs.Sum(m => m.cost);
        }

        public float GetRequiredProductionToScientificVictory(Universe universe)
        {
            float output = 0f;
            List<ColonyStructureType> constructionRequirements = Universe.GetRequiredScientificVictoryStructures();
            foreach (ColonyStructureType structureType in constructionRequirements)
            {
                // Adds up the production cost of every required structure for this universe.
                output += structureType.GetProductionCost(universe);
            }
            return output;
        }

        public float GetWinningScore()
        {
            return 1f;
        }

        public override string ToString()
        {
            return this.type.ToString();
        }
    }

    //=================================================================================
}
