/*
 * Gives AI advice for a colony and a civilization. It picks the cheapest available colony
 * structure that serves a military, social or scientific aim, scores a colony's food and economic
 * needs, and ranks researchable technologies for one of four advisor roles. Tech ranking starts in
 * GetResercheableRecommendation and goes through GetTechRecommendationValue, which sums
 * GetTechAppRecommendationValue over each unlocked tech application. That method picks a tag-based
 * evaluator by advisor role, and each evaluator returns 1 or 0. In the same way, EvaluateEconomy
 * calls GetSustainability for balances that are zero or negative. All members are static and keep
 * no state between calls.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Research;
using Backend.Settlements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AI {
    public class Advisor {

        /// <summary>
        /// Chooses which tag evaluator GetTechAppRecommendationValue uses; ECONOMIC maps to
        /// EvaluateTechAppProduction, not to a separate economy evaluator.
        /// </summary>
        public enum ADVISOR_TYPE
        {
            MILITARY,
            ECONOMIC,
            SCIENTIFIC,
            SOCIAL
        }

        /// <summary>
        /// Fills a structure score from the colony's needs: the food weight falls as the colony
        /// nears its population cap, production is fixed at 2, and the economy weight rises as the
        /// owner's finances weaken.
        /// </summary>
        public static  IBuildable GetProductionRecomendationForColony(Colony colony)
        {
            StructureScore score = new StructureScore();

            //FOOD
            float maxPopulation = Math.Max(1, colony.MaxPopulation);
            // Clamping the cap to at least 1 keeps the ratio finite when MaxPopulation is zero.
            // For example, 3 of 10 gives 0.3 and food scores 1.5, 6 of 10 gives 0.6 and scores 1,
            // and 9 of 10 gives 0.9 and scores 0.
            float populationPercent = colony.Population / maxPopulation;
            if (populationPercent < 0.5f)
            {
                score.food = 1.5f;
            }
            else if (populationPercent >= 0.5f && populationPercent < 0.8f)
            {
                score.food = 1f;
            }
            else
            {
                score.food = 0f;
            }

            //PRODUCTION
            score.production = 2f;

            //ECONOMY
            float credits = colony.Owner.CalculateTotalIncome();
            float upkeep = colony.Owner.CalculateTotalUpkeep();
            float balance = credits + upkeep;
            float score2 = Advisor.EvaluateEconomy(balance, colony);

            // A negative evaluation means the owner runs a deficit, which gets the top economy
            // weight of 2. An evaluation of 0.5 or more still keeps a small weight of 0.25.
            if (score2 < 0f)
            {
                score.economy = 2f;
            }
            else if (score2 < 0.5f)
            {
                score.economy = 1f;
            }
            else
            {
                score.economy = 0.25f;
            }

            IBuildable structure = null;
            return structure;
        }


        /// <summary>
        /// Returns how many turns the owner's stored credits last at the current deficit, capped at
        /// 100; a zero or positive balance returns 0. For example, 200 credits at a balance of -5
        /// gives 40, and 1000 credits at -5 gives 200, which is capped to 100.
        /// </summary>
        public static float GetSustainability(float balance, Colony colony)
        {
            if (balance >= 0f)
            {
                return 0f;
            }
            // Negating balance makes the divisor positive, and the early return above rules out
            // dividing by zero.
            float turnsOfCredit = colony.Owner.billionCredits / -balance;
            if (turnsOfCredit > 100f)
            {
                return 100f;
            }
            return turnsOfCredit;
        }

        /// <summary>
        /// For a balance of zero or less, the score is the normalized turns of credit minus one.
        /// For a positive balance, the score is 0 below 100 stored credits, 1 above 1000, and
        /// otherwise the balance normalized over 0 to 100.
        /// </summary>
        public static float EvaluateEconomy(float balance, Colony colony)
        {
            if (balance <= 0f)
            {
                // A balance of exactly zero lands here and GetSustainability returns 0 for it, so
                // it is scored like a deficit with no credit reserve.
                float sustainability = GetSustainability(balance, colony);
                return Awareness.NormalizedValue(sustainability, 10f, 100f) - 1f;
            }
            if (colony.Owner.billionCredits < 100f)
            {
                return 0f;
            }
            if (colony.Owner.billionCredits > 1000f)
            {
                return 1f;
            }
            return Awareness.NormalizedValue(balance, 0f, 100f);
        }

        /// <summary>
        /// Keeps available structures with any defensive trait (planet defense, security, fleet
        /// support, defending or ground defense) and returns the one with the lowest production
        /// cost, or null when none qualify.
        /// </summary>
        public static IBuildable GetMilitaryRecomendationForColony(Colony colony)
        {
            IBuildable structure = null;

            //EXISTING STRUCTURES
            List<ColonyStructureType> types = colony.GetAvailableStructures(true).Where(s => s.planetDefense > 0 || s.securityBonus > 0f || s.fleetSupportBonus > 0f || s.CanDefend() || s.allowGroundDefense).ToList<ColonyStructureType>();
            structure = types.OrderBy(e => e.GetProductionCost(colony.universe)).FirstOrDefault();

            return structure;
        }

        public static IBuildable GetSocialRecomendationForColony(Colony colony)
        {
            // Counts as social any structure that raises morale, population cap or growth, or
            // reduces pollution. The cheapest wins, a tie keeps the order GetAvailableStructures
            // returned, and an empty list yields null.
            List<ColonyStructureType> types = colony.GetAvailableStructures(true).Where(s => s.moraleMultiplierBonus > 0f || s.moraleMultiplierBonusSystem > 0f || s.maxPopulationBonus > 0f || s.populationGrowthMultiplierBonus > 0f || s.pollutionCleaningRate > 0f || s.pollutionMultiplierReduction > 0f).ToList<ColonyStructureType>();

            return types.OrderBy(e => e.GetProductionCost(colony.universe)).FirstOrDefault<ColonyStructureType>();
        }


        public static IBuildable GetScientificRecomendationForColony(Colony colony)
        {
            List<ColonyStructureType> types = colony.GetAvailableStructures(true).Where(s => s.researchTileBonus > 0f || s.workerResearchBonus > 0f || s.totalResearchMultiplierBonus > 0f || s.baseResearchBonus > 0f).ToList<ColonyStructureType>();

            // An available terraformation project is returned ahead of every research structure;
            // the structures are only used when no such project exists.
            ColonyProject project = colony.GetAvailableProjects(false).Where(p => p.IsTerraformationProject()).FirstOrDefault<ColonyProject>();

            if (project != null)
            {
                return project;
            }    
            return types.OrderBy(e => e.GetProductionCost(colony.universe)).FirstOrDefault<ColonyStructureType>();
        }

        private static float GetTechAppRecommendationValue(TechApplication techApp, ADVISOR_TYPE advisor)
        {
            switch (advisor)
            {
                case ADVISOR_TYPE.MILITARY:
                    return Advisor.EvaluateTechAppMilitary(techApp);
                case ADVISOR_TYPE.ECONOMIC:
                    return Advisor.EvaluateTechAppProduction(techApp);
                case ADVISOR_TYPE.SCIENTIFIC:
                    return Advisor.EvaluateTechAppScientific(techApp);
                case ADVISOR_TYPE.SOCIAL:
                    return Advisor.EvaluateTechAppSocial(techApp);
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Sums the role score of every application the technology unlocks, so a tech that unlocks
        /// two matching applications scores 2. The unlocks are resolved for the local player's
        /// civilization.
        /// </summary>
        private static float GetTechRecommendationValue(Technology tech, ADVISOR_TYPE advisor)
        {
            List<TechApplication> list = tech.GetAllUnlocks(Client.GetLocalPlayerCivilization());
            return list.Sum(m => Advisor.GetTechAppRecommendationValue(m, advisor));
        }

        /// <summary>
        /// Ranks researchable technologies by role score per turn of research. A tech scoring 2
        /// with an ETA of 10 rates 0.2 and loses to one scoring 1 with an ETA of 4, which rates
        /// 0.25. Techs scoring zero are left out, and if none remain, the key of the default pair
        /// makes the result null.
        /// </summary>
        public static Technology GetResercheableRecommendation(Civilization civilization, ADVISOR_TYPE advisor)
        {
            List<Technology> techs = civilization.research.GetResearchableTechnologies();
            Dictionary<Technology, float> techValues = new Dictionary<Technology, float>();

            foreach (Technology tech in techs)
            {
                float recommendation = GetTechRecommendationValue(tech, advisor);

                if (recommendation > 0f)
                {
                    recommendation /= civilization.GetTechResearchETAFull(tech);
                    // Dictionary.Add throws on a repeated key, so the researchable list must not
                    // hold the same technology twice.
                    techValues.Add(tech, recommendation);
                }
            }
            return techValues.OrderByDescending(m => m.Value).FirstOrDefault().Key;
        }

        /// <summary>
        /// Any one of the military, defense or espionage tags scores 1. No evaluator returns more
        /// than 1 per application, so a tech's total counts its matching applications.
        /// </summary>
        public static float EvaluateTechAppMilitary(TechApplication techApp)
        {
            if (techApp.tags.Contains(TechApplication.ApplicationTags.Military) || techApp.tags.Contains(TechApplication.ApplicationTags.Defenses) || techApp.tags.Contains(TechApplication.ApplicationTags.Espionage))
            {
                return 1f;
            }
            return 0f;
        }
        public static float EvaluateTechAppScientific(TechApplication techApp)
  	    {
      	    if (techApp.tags.Contains(TechApplication.ApplicationTags.Research))
          	{
              	return 1f;
  	        }
      	    return 0f;
  	    }
        public static float EvaluateTechAppProduction(TechApplication techApp)
  	    {
      	    if (techApp.tags.Contains(TechApplication.ApplicationTags.Economy) || techApp.tags.Contains(TechApplication.ApplicationTags.Production))
          	{
              	return 1f;
  	        }
      	    return 0f;
        }

        public static float EvaluateTechAppSocial(TechApplication techApp)
  	    {
      	    if (techApp.tags.Contains(TechApplication.ApplicationTags.Morale) || techApp.tags.Contains(TechApplication.ApplicationTags.Population) || techApp.tags.Contains(TechApplication.ApplicationTags.Pollution))
          	{
              	return 1f;
  	        }
      	    return 0f;
  	    }
    }
}
