namespace AI
{
    using Backend.Fleets;
    using Backend.Galaxy;
    using Backend.Settlements;
    using Backend;
    using Backend.Research;
    using Backend.Core;
    using Backend.Civilizations;
    using Backend.Diplomacy;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using UnityEngine;
    using Universe = Backend.Core.Universe;

    /// <summary>
    /// This Plan reads the blackboard to determines which Sub Plans to activate
    /// </summary>

    [GameData]
    public class SP_GeneralStrategy : Plan
    {
        /// <summary>
        /// Not serialized, so after loading a save the status falls back to whatever the
        /// constructor sets.
        /// </summary>
        [NonSerialized]
        private String status = "Idle";

        public List<MajorCivilization> knownCivs = new List<MajorCivilization>();
        public List<MajorCivilization> unreachableKnownCivs = new List<MajorCivilization>();
        public List<MajorCivilization> reachableKnownCivs = new List<MajorCivilization>();
        public List<MajorCivilization> badRelations = new List<MajorCivilization>();
        public List<MajorCivilization> opportunities = new List<MajorCivilization>();
        public List<MajorCivilization> DEPRECATED_threats = new List<MajorCivilization>();
        public MajorCivilization myCiv;
        public MajorCivilization DEPRECATED_targetEnemy;
        public MajorCivilization DEPRECATED_blockingCivilizationTargetEnemy;
        public List<MajorCivilization> DEPRECATED_targetOffensiveAllies;
        public int maxOpeningTurns = 50;
        public int maxMidgameTurns = 100;
        public List<MajorCivilization> neutralCivs = new List<MajorCivilization>();
        public List<MajorCivilization> knownCivsThatCanReachMe = new List<MajorCivilization>();

        //Multiplayer handling
        public static bool AI_COLONY_SELF_BUDGET = false;

        public SP_GeneralStrategy() : base()
        {
            status = "Idle";
        }

        //Parameters
        public static float DISPOSITION_THRESHOLD_POTENTIAL_ENEMY = -0.3f;
        public static float OPPORTUNITY_THRESHOLD = 3.0f;
        public static float BAD_RELATIONS_THRESHOLD = 3.0f;
        public static float THREAT_THRESHOLD = 2.0f;
        public static float HEAVY_ARMY = 0.5f;

        public override void OnBegin()
        {
            // myCiv must be set here before any rating runs, since every rating reads it.
            myCiv = planner.player.civilization as MajorCivilization;
        }

        public override void OnEnd()
        {
        }

        /// <summary>
        /// Separation 0 gives 1, unknown separation gives 0. Otherwise the smallest separation in the pool divided by the separation to the other civ.
        /// </summary>
        /// <param name="smallestSeparationPool"></param>
        /// <param name="otherCiv"></param>
        /// <returns></returns>
        public float GetDistanceFactor(List<MajorCivilization> smallestSeparationPool, MajorCivilization otherCiv)
        {
            float level = player.awareness.GetEmpireSeparationLevels(otherCiv);
            // A negative separation level means unknown, so the civ contributes nothing to any
            // rating that multiplies by this factor.
            if (level < 0)
                return 0;

            if (level == 0)
                return 1f;

            // Smallest known separation among living pool members, clamped to at least 1. An empty
            // pool defaults to 1. For example, a pool minimum of 2 and a level of 4 give 0.5,
            // while a level of 1 against a pool minimum of 2 gives 2, so the factor can exceed 1.
            var min = smallestSeparationPool.Where(m => m.IsAlive).Where(m => player.awareness.GetEmpireSeparationLevels(m) >= 0).Select(m => Math.Max(1f, player.awareness.GetEmpireSeparationLevels(m))).DefaultIfEmpty(1f).Min();
            return min / level;
        }

        /// <summary>
        /// For every other civ (except me, dismissing) calculate a "desire" value that adds up for each other civ in a popular war
        /// </summary>
        /// <param name="potentialOpportunity"></param>
        /// <returns></returns>
        public float GetOpportunityRating(MajorCivilization potentialOpportunity) {
            float distFactor = GetDistanceFactor(reachableKnownCivs, potentialOpportunity);
            // Wars the target already fights with others make it a better target. At war with
            // three civs other than me, the factor is 1 / 4 = 0.25. A war with me is not counted.
            float enemyFactor = 1.0f / (1 + potentialOpportunity.GetCivilizationsAtWarWith().Count(m => m != myCiv));
            float WPfactor = player.blackboard.WarPossibilityFactor[potentialOpportunity];
            float disposFactor = 1.0f;
            // Only positive disposition lowers the rating. A disposition of 1 gives 0.75, and
            // negative values leave the factor at 1.
            if (myCiv.GetRelationshipWith(potentialOpportunity).GetCurrentDisposition() > 0)
                disposFactor = 1 - (myCiv.GetRelationshipWith(potentialOpportunity).GetCurrentDisposition() * 0.25f);

            float treatyBreakFactor = 1.0f;
            // Breaking a pact costs more for honorable personalities. With honorable 1, a pact
            // gives 0.75, an alliance gives 0.5, and both together give 0.375.
            if (myCiv.GetRelationshipWith(potentialOpportunity).HasNonAggressionPact())
                treatyBreakFactor *= 1f - (0.25f * myCiv.personality.honorable);

            if (myCiv.GetRelationshipWith(potentialOpportunity).IsAllied)
                treatyBreakFactor *= 1f - (0.5f * myCiv.personality.honorable);

            var rating = distFactor * disposFactor * enemyFactor * WPfactor * treatyBreakFactor;
            Client.UCPDebugLog(myCiv.Name + " vs " + potentialOpportunity.Name + " :: " + "GetOpportunityRating() WarPossibilityFactor = " + WPfactor + "; Distance = " + distFactor + "; final = " + rating, "SP_GeneralStrategy");
            return rating;
        }

        public float GetOpportunityThreshold()
        {
            // With two or fewer live major civs the threshold is 0, so any civ with a non-negative
            // rating counts as an opportunity.
            if (myCiv.universe.LiveMajorCivs.Count() <= 2)
            {
                Client.UCPDebugLog(myCiv.Name + " :: GetOpportunityThreshold() There can only be one", "SP_GeneralStrategy");
                return 0;
            }

            // An OpportunityFocus of 0 returns +infinity, so no rating can pass. It also keeps the
            // division by OpportunityFocus in the final formula from running with a zero divisor.
            if (player.blackboard.OpportunityFocus == 0)
            {
                return float.PositiveInfinity;
            }

            float averageRating = 0.0f;
            foreach (Planet planet in player.civilization.Colonies.Select(m => m.ColonizedPlanet)) {
                averageRating += player.awareness.GetPlanetRating(planet, false);
            }
            float normalizingRatingFactor = averageRating / (player.civilization.Colonies.Count());

            float expansionReluctance = Math.Max(1 - myCiv.personality.expansionist, 0.01f);
            float colonizationBonus = 0;
            foreach (var entry in player.blackboard.PlanetsToColonize)
            {
                Civilization owner = entry.kpd.HomeStar.GetDominantCivilization();
                if (owner == null || owner.ID == player.civilization.ID)
                    colonizationBonus += entry.rating / normalizingRatingFactor * expansionReluctance; // Bigger values if I don't feel like expanding
            }

            // Worked example: opportunist 0.5, pacifist 0.5, colonizationBonus 0 and OpportunityFocus 1.5 give
            // 0.4 + 0.05 + 0.5 * 3 * 0.05 / 1.5 = 0.5. A larger OpportunityFocus lowers only the
            // pacifist term, and colonisable land adds to the bar through colonizationBonus.
            float final = 0.4f + ((1 - myCiv.personality.opportunist) / 10) + colonizationBonus + myCiv.personality.pacifist * OPPORTUNITY_THRESHOLD * ((1 - myCiv.personality.opportunist) / 10) / player.blackboard.OpportunityFocus;
            Client.UCPDebugLog(myCiv.Name + " :: GetOpportunityThreshold() num2 = " + normalizingRatingFactor + "; num3 = " + colonizationBonus + "; final = " + final, "SP_GeneralStrategy");
            return final;
        }

        public float GetBadRelationsRating(MajorCivilization potentialEnemy) {
            float disPosFactor = myCiv.personality.irascible;
            // Only dispositions below DISPOSITION_THRESHOLD_POTENTIAL_ENEMY add their magnitude.
            // With irascible 0.2 and disposition -0.6, the factor becomes 0.6 + 0.2 = 0.8. Above
            // the threshold, irascibility alone sets it.
            if (myCiv.GetRelationshipWith(potentialEnemy).GetCurrentDisposition() < DISPOSITION_THRESHOLD_POTENTIAL_ENEMY)
                disPosFactor = -myCiv.GetRelationshipWith(potentialEnemy).GetCurrentDisposition() + disPosFactor;

            float distFactor = GetDistanceFactor(reachableKnownCivs, potentialEnemy);
            float WPfactor = player.blackboard.WarPossibilityFactor[potentialEnemy];

            var rating = disPosFactor * distFactor * WPfactor;
            Client.UCPDebugLog(myCiv.Name + " vs " + potentialEnemy.Name + " :: GetBadRelationsRating() = " + rating, "SP_GeneralStrategy");
            return rating;
        }

        public float GetBadRelationsThreshold() {
            // Worked example: irascible 0.5 and pacifist 0.5 give 0.4 + 0.05 + 0.5 * 3 * 0.5 =
            // 1.2. A fully irascible civ has a floor of 0.4.
            float finalValue = 0.4f + ((1 - myCiv.personality.irascible) / 10) + myCiv.personality.pacifist * BAD_RELATIONS_THRESHOLD * (1 - myCiv.personality.irascible);
            Client.UCPDebugLog(myCiv.Name + " :: GetBadRelationsThreshold() = " + finalValue, "SP_GeneralStrategy");
            return finalValue;
        }

        /// <summary>
        /// CONSIDERATIONS:
        /// 1. It's a threat if he can reach you
        /// 2. How much of a threat it is depends on your distance
        /// </summary>
        /// <param name="potentialThreat"></param>
        /// <returns></returns>
        public float GetThreatRating(MajorCivilization potentialThreat) {
            // Allies and pact holders are excused from being threats only while they have not
            // broken an oath.
            if (!myCiv.HasRelationshipWith(potentialThreat))
                return 0;
            if (myCiv.GetRelationshipWith(potentialThreat).IsAllied && !potentialThreat.IsOathBreaker())
                return 0;
            if (myCiv.GetRelationshipWith(potentialThreat).HasNonAggressionPact() && !potentialThreat.IsOathBreaker())
                return 0;

            float distFactor = GetDistanceFactor(knownCivs, potentialThreat);
            // The power ratio is capped at 10 so one overwhelming fleet cannot dominate the
            // product.
            float relativePowerFactor = Math.Min(10, potentialThreat.GetFleetMilitaryRating() / myCiv.GetDefensiveMilitaryRatingWithAllies());
            float warmongerFactor = 0.5f + potentialThreat.GetWarmongerScore();
            float enemyFactor = 1.0f / (1 + potentialThreat.GetCivilizationsAtWarWith().Count(m => m != myCiv));
            float threatFactor = 1.0f;

            return relativePowerFactor * distFactor * warmongerFactor * enemyFactor * threatFactor;
        }

        public float GetThreatThreshold()
        {
            if (myCiv.universe.LiveMajorCivs.Count() <= 2)
            {
                Client.UCPDebugLog(myCiv.Name + " :: GetThreatThreshold() There can only be one", "SP_GeneralStrategy");
                // In a two-civ game this bar is set so high that no one becomes a threat.
                return 10000;
            }

            // Worked example: defensiveness 0 gives 0.5 + 2 = 2.5, and defensiveness 1 gives 0.5.
            return 0.5f + THREAT_THRESHOLD * (1 - myCiv.personality.defensiveness);
        }

        public float GetDefensiveAllyRating(MajorCivilization potentialAlly) {
            if (myCiv.diplomacy.AtWarWith(potentialAlly))
                return 0;
            if (!myCiv.HasRelationshipWith(potentialAlly))
                return 0;
            if (potentialAlly.IsOathBreaker())
                return 0;
            // An ally is only worth courting if at least one current threat is not already at war
            // with it. Otherwise the rating is 0.
            if (!player.blackboard.Threats.Any(m => !m.diplomacy.AtWarWith(potentialAlly)))
                return 0;

            float distFactor = GetDistanceFactor(knownCivs, potentialAlly);
            // Disposition is shifted by 1 so it stays a multiplier: -0.5 gives 0.5 and 0.5 gives
            // 1.5.
            float dispFactor = 1 + myCiv.GetRelationshipWith(potentialAlly).GetCurrentDisposition();
            float relativePowerFactor = Math.Min(10, potentialAlly.GetFleetMilitaryRating() / myCiv.GetDefensiveMilitaryRatingWithAllies());
            // Every war the candidate fights counts here, including a war with me, which is
            // filtered out earlier.
            float enemyFactor = 1.0f / (1 + potentialAlly.GetCivilizationsAtWarWith().Count());
            // A larger grudge factor toward the candidate divides its rating down.
            float warmongerFactor = 1.0f / myCiv.GetRelationshipWith(potentialAlly).GetRacialBias().grudgeFactor;

            return distFactor * dispFactor * relativePowerFactor * enemyFactor * warmongerFactor;
        }

        /// <summary>
        /// This threshold is for ANY DEFENSIVE civs that may be interested in being our ally, so they will help us wars defensively
        /// </summary>
        /// <returns></returns>
        public float GetDefensiveAllyThreshold() {
            // Worked example: pacifist 0.5 and tradeInclination 0.5 give 0.25. A trade-inclined or
            // warlike personality accepts weaker allies.
            return myCiv.personality.pacifist * (1 - myCiv.personality.tradeInclination);
        }

        public float GetOffensiveAllyRating(MajorCivilization potentialAlly)
        {
            if (myCiv.diplomacy.AtWarWith(potentialAlly))
                return 0;
            if (!myCiv.HasRelationshipWith(potentialAlly))
                return 0;

            float distFactor = GetDistanceFactor(knownCivs, potentialAlly);
            float dispFactor = 1 + myCiv.GetRelationshipWith(potentialAlly).GetCurrentDisposition();
            float relativePowerFactor = Math.Min(10, potentialAlly.GetFleetMilitaryRating() / myCiv.GetDefensiveMilitaryRatingWithAllies());
            float enemyFactor = 1.0f / (1 + potentialAlly.GetCivilizationsAtWarWith().Count());
            float warmongerFactor = 1.0f / myCiv.GetRelationshipWith(potentialAlly).GetRacialBias().grudgeFactor;

            return distFactor * dispFactor * relativePowerFactor * enemyFactor * warmongerFactor;

        }

        /// <summary>
        /// This threshold is for AGGRESIVE civs who may be interested in being our ally, so they will help us conquer the galaxy
        /// </summary>
        /// <returns></returns>
        public float GetOffensiveAllyThreshold()
        {
            // A full militarist or a full trader gets a threshold of 0, so any positive rating
            // qualifies.
            return (1 - myCiv.personality.militarist) * (1 - myCiv.personality.tradeInclination);
        }

        public void RefreshStrategicAnalysis()
        {
            Stopwatch sw = Client.UCPStartTimer();
            knownCivs = myCiv.universe.MajorCivilizations.Where(m => m.IsAlive && m.ID != myCiv.ID && myCiv.GetRelationshipWith(m) != null).ToList();
            
            foreach (var m in knownCivs) 
            { 
                // WarPossibilityFactor must be filled for every known civ before the opportunity
                // and bad-relation ratings below read it.
                CalculateWarPossibilityFactor(m);
            }
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(RefreshStrategicAnalysis)}()::{nameof(knownCivs)}", "BasicTimings");

            sw = Client.UCPStartTimer();
            unreachableKnownCivs = knownCivs.Where(m => !myCiv.CanReachCivilization(m)).ToList();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(RefreshStrategicAnalysis)}()::{nameof(unreachableKnownCivs)}", "BasicTimings");

            sw = Client.UCPStartTimer();
            // Reachable civs are ordered by distance between main colonies, nearest first.
            this.reachableKnownCivs = knownCivs.Where(m => !unreachableKnownCivs.Contains(m)).OrderBy(m => (myCiv.GetMainColony().Placement.Position - m.GetMainColony().Placement.Position).Length()).ToList();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(RefreshStrategicAnalysis)}()::{nameof(reachableKnownCivs)}", "BasicTimings");

            sw = Client.UCPStartTimer();
            this.knownCivsThatCanReachMe = knownCivs.Where(m => m.CanReachCivilization(myCiv)).ToList();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(RefreshStrategicAnalysis)}()::knownCivsThatCanReachMe", "BasicTimings");

            sw = Client.UCPStartTimer();
            // Threats are computed first because bad relations and opportunities exclude them.
            // Civs already at war with me are never threats. Ratings are evaluated twice per civ,
            // once to filter and once to sort.
            planner.player.blackboard.Threats = knownCivsThatCanReachMe.Where(m => !myCiv.diplomacy.AtWarWith(m) && this.GetThreatRating(m) >= this.GetThreatThreshold()).OrderByDescending(m => this.GetThreatRating(m)).ToList();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(RefreshStrategicAnalysis)}()::AI.Blackboard::Threats", "BasicTimings");
           
            sw = Client.UCPStartTimer();
            this.badRelations = reachableKnownCivs.Where(m => !planner.player.blackboard.Threats.Contains(m) && this.GetBadRelationsRating(m) >= this.GetBadRelationsThreshold()).OrderByDescending(m => this.GetBadRelationsRating(m)).ToList();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(RefreshStrategicAnalysis)}()::{nameof(badRelations)}", "BasicTimings");

            sw = Client.UCPStartTimer();
            this.opportunities = reachableKnownCivs.Where(m => !planner.player.blackboard.Threats.Contains(m) && this.GetOpportunityRating(m) >= this.GetOpportunityThreshold()).OrderByDescending(m => this.GetOpportunityRating(m)).ToList();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(RefreshStrategicAnalysis)}()::{nameof(opportunities)}", "BasicTimings");

            sw = Client.UCPStartTimer();
            // At peace, opportunities are not neutral. During a war, an opportunity can still be
            // neutral and so be courted for treaties and alliances.
            if (myCiv.GetWarFrontsCount() == 0)
                this.neutralCivs = knownCivs.Where(m => !this.badRelations.Contains(m) && !opportunities.Contains(m) && !planner.player.blackboard.Threats.Contains(m) && !myCiv.diplomacy.AtWarWith(m)).ToList();
            else
                this.neutralCivs = knownCivs.Where(m => !this.badRelations.Contains(m) && !planner.player.blackboard.Threats.Contains(m) && !myCiv.diplomacy.AtWarWith(m)).ToList();

            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(RefreshStrategicAnalysis)}()::{nameof(neutralCivs)}", "BasicTimings");
        }

        public void CalculateWarPossibilityFactor(MajorCivilization rivalCiv) {
            var ratingWithAllies = player.civilization.GetFleetMilitaryRating();
            var rivalsRatingWithAllies = rivalCiv.GetFleetMilitaryRatingWithAllies();
            //and (2) safety in numbers for my enemies
      
            var ratingFactor = Math.Min(10, ratingWithAllies / rivalsRatingWithAllies);

            //More Engage Targets == Higher Finalvalue
            var invasionBoost = myCiv.CanBuildInvasionShips() ? 1.0f : 0.5f;
            var bombardBoost = myCiv.CanBuildBombardmentShips() ? 1.0f : 0.5f;
            int engageTargets;
            if (myCiv.diplomacy.AtWarWith(rivalCiv))
            { 
                List<EngageTarget> targets = player.blackboard.engageTargets;
                engageTargets = targets.Count(et => et.civ == rivalCiv && et.priority >= EngagePriority.High && et.state == EngageTarget.State.Accepted);
            } else
            {
                PredictEngageTargets pHelper = new PredictEngageTargets(player, rivalCiv, EngageStatus.War);
                List<EngageTarget> targets = pHelper.EvaluateEngageTargets();
                engageTargets = targets.Count(et => et.civ == rivalCiv && et.priority >= EngagePriority.High && et.state == EngageTarget.State.Accepted);
            }

            //(3) how desperate I am?
            var populationFactor = Math.Min(10, (Mathf.Max(1, myCiv.GetTotalPopulation()) / Mathf.Max(1, rivalCiv.GetTotalPopulation()) + (float)Mathf.Max(1, myCiv.research.completedResearch.Count()) / Mathf.Max(1, rivalCiv.research.completedResearch.Count()))*0.5f);

            //(4) boldness
            var boldness = 0.5f + myCiv.personality.boldness;

            // Worked example: ratingFactor 1, 2 engage targets, populationFactor 1.5, boldness 1
            // and both ship types available give 3 * 1.5 = 4.5. Missing invasion or bombardment
            // ships each halve the value.
            var finalValue = (ratingFactor + engageTargets)* populationFactor* boldness* bombardBoost* invasionBoost;
            player.blackboard.WarPossibilityFactor[rivalCiv] = finalValue;

            Client.UCPDebugLog(myCiv.Name + " vs " + rivalCiv.Name + " :: CalculateWarPossibilityFactor() MyFleetMilitaryRating = " + ratingWithAllies + "; RivalsMilitaryRatingWithAllies = " + rivalsRatingWithAllies + "; num = " + ratingFactor + "; num5 = " + populationFactor + "; final = " + finalValue, "SP_GeneralStrategy");
        }

        private float GetTargetEnemyRating(MajorCivilization enemy) {
            Relationship rapport = myCiv.GetRelationshipWith(enemy);
            WarInfo currentWar = rapport.GetOngoingWarInfo();
            // WarPossibilityFactor has to be filled for this enemy by the time this runs, because
            // it is read before the war check.
            float winningchance = player.blackboard.WarPossibilityFactor[enemy];
            if (currentWar == null)
            {
                Client.LogError("Current War is null!");
                return 0;
            }

            // The order of the checks matters. Fear ends the war even when the enemy is my worst
            // bad relation or my best opportunity.
            if (rapport.GetDiplomaticTone() == Relationship.DiplomaticTone.THREATENED)
            { //Hysterical: If he's threatened, stop war with him, regardless of our opinion.
                if (player.blackboard.TargetEnemies.Contains(enemy))
                    AILog("Ongoing War with " + enemy.Name + " no longer convenient, as I'm afraid of them");
                return 0;
            }
            else if (badRelations.FirstOrDefault() == enemy)
            { //Spiteful: If he's my worst enemy, keep the war going.
                if (!player.blackboard.TargetEnemies.Contains(enemy))
                    AILog("Keep Ongoing War with " + enemy.Name + ", as it's still the worst bad relation...");
                // The worst bad relation gets 3 times the winning chance and the best opportunity
                // gets 2 times, so grudges outrank gains when choosing which war to keep.
                return winningchance * 3.0f;
            }
            else if (opportunities.FirstOrDefault() == enemy)
            { //Fleeting Joy: If he's my best opportunity, keep the war going.
                if (!player.blackboard.TargetEnemies.Contains(enemy))
                    AILog("Keep Ongoing War with " + enemy.Name + ", as it's still the best opportunity...");
                return winningchance * 2.0f;
            }
            else if (player.blackboard.WarPossibilityFactor[enemy] >= 1)
            {
                if (!player.blackboard.TargetEnemies.Contains(enemy))
                    AILog("Keep Ongoing War with " + enemy.Name + ", as I'm winning");

                return winningchance;
            }
            else
            {
                if (player.blackboard.TargetEnemies.Contains(enemy))
                    AILog("Ongoing War with " + enemy.Name + " no longer convenient, as I'm losing");

                return 0;
            }
        }

        private float GetShareChartsRating(MajorCivilization civ)
        {
            float numberOfStarsUnknownToMe = planner.player.diplomacyPlanner.GetDiplomacyMajorCivTask(civ).GetExpectedUnknownStarsFromOtherCivilization();
            float distanceFactor = 1.0f / myCiv.GetRelationshipWith(civ).GetRacialBias().grudgeFactor;
            return numberOfStarsUnknownToMe * distanceFactor;
        }

        private float GetShareChartsThreshold()
        {
            return 10f * (2 - myCiv.personality.tradeInclination);
        }

        private void RefreshTargetShareCharts()
        {
            player.blackboard.TargetShareCharts.Clear();
            var ChartsPartner = neutralCivs.Where(m => GetShareChartsRating(m) > GetShareChartsThreshold()).OrderByDescending(m => GetShareChartsRating(m)).FirstOrDefault();
            if (ChartsPartner != null)
                player.blackboard.TargetShareCharts.Add(ChartsPartner);
        }

        /// <summary>
        /// Getting the best candidates for TargetEnemies list
        /// When and How to activate new wars or new peacedeals?
        /// </summary>
        /// <returns></returns>
        private List<MajorCivilization> GetTargetEnemies()
        {
            var targetEnemies = new List<MajorCivilization>();

            string badRelationsText = String.Empty;
            foreach (MajorCivilization i in badRelations)
                badRelationsText += i.Name + " ";

            string opportunitiesText = String.Empty;
            foreach (MajorCivilization i in opportunities)
                opportunitiesText += i.Name + " ";

            string threatsText = String.Empty;
            foreach (MajorCivilization i in planner.player.blackboard.Threats)
                threatsText += i.Name + " ";

            Client.UCPDebugLog(this.myCiv.Name + " :: GetTargetEnemies()" +
                " BadRelations: " + badRelationsText +
                "; Opportunities: " + opportunitiesText +
                "; Threats: " + threatsText,
                "SP_GeneralStrategy");

            //Short term: this AI will be willing to fight multiple fights at once. 
            if (myCiv.diplomacy.GetEnemies().Count() > 0)
            {
                //If no serious threats, continue the fight...
                if (planner.player.blackboard.Threats.Count == 0 ||
                    (planner.player.blackboard.Threats.Count == 1 && planner.player.blackboard.Threats[0].IsAIControlled()))
                {
                    var enemyDefensiveTotal = myCiv.diplomacy.GetEnemies().Sum(m => m.GetDefensiveMilitaryRating());
                    // Everyone is taken on at once only with more than one enemy and a fleet
                    // rating at least equal to all their defensive ratings added up.
                    if (myCiv.diplomacy.GetEnemies().Count() > 1 && myCiv.GetFleetMilitaryRating() >= enemyDefensiveTotal) 
                    {
                        AILog("I'm more powerful than all my enemies combined - take them all!");
                        targetEnemies.AddRange(myCiv.diplomacy.GetEnemies());
                        return targetEnemies;
                    }

                    if (myCiv.diplomacy.GetEnemies().Count() >= 1)
                    {
                        var bestEnemy = myCiv.diplomacy.GetEnemies().Where(m => GetTargetEnemyRating(m) > 0).OrderByDescending(m => GetTargetEnemyRating(m)).FirstOrDefault();
                        if (bestEnemy != null)
                            targetEnemies.Add(bestEnemy);
                    }
                    
                    return targetEnemies; //Continue with the ongoing wars
                }
            }

            //Peaceful situation, no enemies, but bad relations: we wanna fight right away.
            if (myCiv.diplomacy.GetEnemies().Length == 0 && badRelations.Count >= 1 && planner.player.blackboard.Threats.Count == 0)
            { 
                // Bad relations are re-sorted by distance. Only the two nearest are compared, and
                // the one with the higher bad-relations rating wins. A tie goes to the second
                // nearest.
                var worstBadRelations = badRelations.OrderBy(m => (myCiv.GetMainColony().Placement.Position - m.GetMainColony().Placement.Position).Length()).ToList();
                MajorCivilization nearestBadRelation = null;
                if (worstBadRelations.Count() == 1)
                    nearestBadRelation = worstBadRelations[0];
                else
                    nearestBadRelation = GetBadRelationsRating(worstBadRelations[0]) > GetBadRelationsRating(worstBadRelations[1]) ? worstBadRelations[0] : worstBadRelations[1];
                if (!player.blackboard.TargetEnemies.Contains(nearestBadRelation))
                {
                    if (nearestBadRelation != null)
                        AILog("My new enemy is " + nearestBadRelation.Name + ". Bad relations: " + badRelationsText + ". My offensive FP=" + myCiv.GetFleetMilitaryRating() + ", their defensive FP=" + nearestBadRelation.GetDefensiveMilitaryRatingWithAllies());
                    else
                        AILog("Target enemy is no longer target enemy. Bad relations: " + badRelationsText);
                }
                targetEnemies.Add(nearestBadRelation);
                return targetEnemies;
            }

            //Opportunity case: we have a best opportunity and we don't yet declared war about that.
            if (opportunities.Count() >= 1 && planner.player.blackboard.Threats.Count == 0)
            {
                var opportunity = opportunities.First();
                if (!player.blackboard.TargetEnemies.Contains(opportunity))
                    AILog("No hated rivals. Opportunities exist: " + opportunitiesText + ". New target is " + opportunity.Name + "(" + opportunity.GetDefensiveMilitaryRating() + "), my score: " + myCiv.GetFleetMilitaryRating() + ".");
                targetEnemies.Add(opportunity);
                return targetEnemies;
            }

            //If there are no enemies, but there are threats, we want to FOCUS.
            if (myCiv.diplomacy.GetEnemies().Length == 0 && planner.player.blackboard.Threats.Count > 0)
            {
                if (player.blackboard.TargetEnemies.Count() > 0)
                    AILog("Pursue neither hated enemies nor opportunities, as there are threats: " + threatsText + ".");
                    //Nothing = Ends current wars
                return targetEnemies;
            }

            if (player.blackboard.TargetEnemies.Count() > 0)
                AILog("Pursue no particular target.");
            //Ending up with neither hated enemies nor opportunities is just GG.
            return targetEnemies;
        }

        private void RefreshTargetEnemies()
        {
            foreach (MajorCivilization i in planner.player.blackboard.TargetEnemies)
                if (i != null && !i.IsAlive)
                    AILog("My target enemy " + i.Name + " is no longer alive! Hooray!");

            this.player.blackboard.TargetEnemies = GetTargetEnemies();
        }

        private void RefreshTargetOffensiveAllies()
        {
            List<MajorCivilization> targetOffensiveAllies = new List<MajorCivilization>();
            string targetOffensiveAlliesText;

            // With threats and no wars, a single best offensive ally is chosen from the neutral
            // civs.
            if (planner.player.blackboard.Threats.Count() > 0 && myCiv.diplomacy.GetEnemies().Length == 0)
            {
                var OffenseAlly = neutralCivs.Where(m => GetOffensiveAllyRating(m) > GetOffensiveAllyThreshold()).OrderByDescending(m => GetOffensiveAllyRating(m)).FirstOrDefault();
                if (OffenseAlly != null)
                    targetOffensiveAllies.Add(OffenseAlly);

                string currentThreats = String.Empty;
                foreach (MajorCivilization i in planner.player.blackboard.Threats)
                    currentThreats += i.Name + " ";
                targetOffensiveAlliesText = String.Empty;
                foreach (MajorCivilization i in targetOffensiveAllies)
                    targetOffensiveAlliesText += i.Name + " ";
            }
            else if (myCiv.diplomacy.GetEnemies().Length > 0) //Otherwise, for each enemy, pick a targetOffensive Ally
            {
                foreach (var myWar in myCiv.diplomacy.GetEnemies())
                {
                    //If you're FIGHTING WAR AND HAVE NO THREATS, we should definitely look for allies that will join our WAR AGAINST ENEMIES
                    //We don't insist on it too much, otherwise we'll be bullied by third-party bullies...
                    var OffenseAlly = neutralCivs.Where(m => !m.diplomacy.AtWarWith(myWar) && GetOffensiveAllyRating(m) > GetOffensiveAllyThreshold()).OrderByDescending(m => GetOffensiveAllyRating(m)).FirstOrDefault();
                    if (OffenseAlly != null)
                        targetOffensiveAllies.Add(OffenseAlly);
                }

                // The same neutral civ can be best for several enemies, so duplicates are removed.
                targetOffensiveAllies = targetOffensiveAllies.Distinct().ToList();

                string currentWars = String.Empty;
                foreach (MajorCivilization i in myCiv.diplomacy.GetEnemies())
                    currentWars += i.Name + " ";
                targetOffensiveAlliesText = String.Empty;
                foreach (MajorCivilization i in targetOffensiveAllies)
                    targetOffensiveAlliesText += i.Name + " ";
            }

            // A copy is stored so later edits to the local list do not reach the blackboard.
            player.blackboard.TargetOffensiveAllies = new List<MajorCivilization>(targetOffensiveAllies);
        }

        public float GetTradeTreatyRating(MajorCivilization civ)
        {
            if (myCiv.GetRelationshipWith(civ).HasTradeTreaty())
                return 0;
            var treaty = new TradeTreaty(myCiv, civ);
            var totalRating = treaty.reward - treaty.cost;
            // A treaty that costs more than it yields rates 0 instead of a negative value.
            if (totalRating < 0) return 0; // Sanity check

            float distanceFactor = 1.0f / myCiv.GetRelationshipWith(civ).GetRacialBias().grudgeFactor;
            return totalRating * distanceFactor;
        }

        public float GetTradeTreatyThreshold()
        {
            return 1 - myCiv.personality.tradeInclination;
        }

        public float GetResearchTreatyRating(MajorCivilization civ)
        {
            if (myCiv.GetRelationshipWith(civ).HasResearchTreaty())
                return 0;
            var treaty = new ResearchTreaty(myCiv, civ);
            var totalRating = player.diplomacyPlanner.GetDiplomacyMajorCivTask(civ).EvaluateDealItemAsOffer(treaty) - player.diplomacyPlanner.GetDiplomacyMajorCivTask(civ).EvaluateDealItemAsDemand(treaty);
            if (totalRating < 0) return 0; // Sanity check

            float distanceFactor = 1.0f / myCiv.GetRelationshipWith(civ).GetRacialBias().grudgeFactor;
            return totalRating * distanceFactor;
        }

        public float GetResearchTreatyThreshold()
        {
            return 1 - myCiv.personality.tradeInclination;
        }

        public float GetTechTradeRating(MajorCivilization civ)
        {
            // A civ below the tech-trade disposition threshold gets a negative rating and can
            // never pass a threshold of 0 or more.
            var dispositionMargin = myCiv.GetRelationshipWith(civ).GetCurrentDisposition() - T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_TECH_TRADE; // Prioritize friendly civs
            float distanceFactor = 1.0f / myCiv.GetRelationshipWith(civ).GetRacialBias().grudgeFactor;
            return dispositionMargin * distanceFactor;
        }

        public float GetTechTradeThreshold()
        {
            return 1 - myCiv.personality.tradeInclination;
        }

        private void RefreshTargetTradeTreaties()
        {
            planner.player.blackboard.TargetTradeTreaties.Clear();
            // Only the single highest-rated neutral civ is considered, and it must still beat the
            // threshold.
            var TradePartner = neutralCivs.OrderByDescending(m => GetTradeTreatyRating(m)).FirstOrDefault(); // Only accept one mayor trade partner
            if (TradePartner != null && GetTradeTreatyRating(TradePartner) > GetTradeTreatyThreshold())
                planner.player.blackboard.TargetTradeTreaties.Add(TradePartner);
        }

        private void RefreshTargetResearchTreaties()
        {
            planner.player.blackboard.TargetResearchTreaties.Clear();
            var ResearchPartner = neutralCivs.OrderByDescending(m => GetResearchTreatyRating(m)).FirstOrDefault(); // Only accept one mayor research partner
            if (ResearchPartner != null && GetResearchTreatyRating(ResearchPartner) > GetResearchTreatyThreshold())
                planner.player.blackboard.TargetResearchTreaties.Add(ResearchPartner);
        }

        private void RefreshTargetTechAppTrade()
        {
            planner.player.blackboard.TargetTechAppTrade.Clear();
            // Unlike the treaties, every neutral civ above the threshold is targeted for tech
            // trades.
            planner.player.blackboard.TargetTechAppTrade.AddRange(neutralCivs.Where(m => GetTechTradeRating(m) > GetTechTradeThreshold()));
        }

        private void RefreshTargetDefensiveAllies()
        {
            List<MajorCivilization> targetDefensiveAllies = new List<MajorCivilization>();
            string targetDefensiveAlliesText;

            // Without threats the list is cleared, because the empty local list is stored below.
            if (planner.player.blackboard.Threats.Count > 0)
            {
                var DefenseAlly = neutralCivs.Where(m => GetDefensiveAllyRating(m) > GetDefensiveAllyThreshold()).OrderByDescending(m => GetDefensiveAllyRating(m)).FirstOrDefault();
                if (DefenseAlly != null)
                    targetDefensiveAllies.Add(DefenseAlly);
                // The log only fires when the number of chosen allies differs from last turn's
                // list.
                if (planner.player.blackboard.TargetDefensiveAllies == null || targetDefensiveAllies.Count != planner.player.blackboard.TargetDefensiveAllies.Count())
                {
                    string currentThreats = String.Empty;
                    foreach (MajorCivilization i in planner.player.blackboard.Threats)
                        currentThreats += i.Name + " ";
                    targetDefensiveAlliesText = String.Empty;
                    foreach (MajorCivilization i in targetDefensiveAllies)
                            targetDefensiveAlliesText += i.Name + " ";
                    if(targetDefensiveAllies.Count > 0)
                        AILog(targetDefensiveAlliesText + "are now a defensive candidate ally to protect against threats: " + currentThreats);
                    else
                        AILog("No suitable defensive candidate allies to protect against threats: " + currentThreats);
                }
            }
            player.blackboard.TargetDefensiveAllies = new List<MajorCivilization>(targetDefensiveAllies);
        }

        /// <summary>
        /// Get the best Open Border to request.
        /// TARGET:              TargetEnemies.HomePlanet, the three best PlanetsToColonize
        /// </summary>
        private void RefreshTargetOpenBorders()
        {
            player.blackboard.TargetOpenBorders.Clear();

            /* VERY IMPORTANT NOTE: ONLY ADD CIVS TO TARGETOPENBORDERS IF HOMEWORLD BLOCKS PATH */
            /* OpenBorder with the owner of TargetEnemy.Homeworld, if blocked by? */
            List<MajorCivilization> targetEnemies = planner.player.blackboard.TargetEnemies;
            foreach (var t in targetEnemies)
            {
                Civilization blocker = null;
                PathResult result = NavigationNode.VerifyTravelTo(myCiv, myCiv.homePlanet, t.homePlanet, out blocker);
                // Open borders are only requested from neutral major civs whose border blocks the
                // path from my homeworld to a target enemy's homeworld. Each blocker is added
                // once.
                if (result == PathResult.BlockedByBorder && (blocker as MajorCivilization) !=null && this.neutralCivs.Contains(blocker as MajorCivilization) && !player.blackboard.TargetOpenBorders.Contains(blocker as MajorCivilization))
                    player.blackboard.TargetOpenBorders.Add(blocker as MajorCivilization);
            }

            /* OpenBorder if blocked with the three nearest expansion targets */
            var nearBorderPlanets = player.blackboard.PlanetsToColonize.Take(3);
            foreach (var entry in nearBorderPlanets)
            {            
                KnownPlanetData kpd = entry.kpd; 
                Civilization blocker = null;
                PathResult result = NavigationNode.VerifyTravelTo(myCiv, myCiv.homePlanet, kpd.PlanetBase, out blocker);
                if(result == PathResult.BlockedByBorder && (blocker as MajorCivilization) != null && neutralCivs.Contains(blocker as MajorCivilization) && !player.blackboard.TargetOpenBorders.Contains(blocker as MajorCivilization))
                    player.blackboard.TargetOpenBorders.Add(blocker as MajorCivilization);
            }
        }

        private void RefreshTargetLocalWars()
        {
            player.blackboard.TargetLocalWarEngage.Clear();
            player.blackboard.TargetLocalWarBombard.Clear();
            player.blackboard.TargetLocalWarInvade.Clear();

            // Local skirmishes are only planned during full peace: no enemies and no target
            // enemies.
            if (myCiv.diplomacy.GetEnemies().Count() > 0 || planner.player.blackboard.TargetEnemies.Count > 0)
                return;

            if (planner.player.blackboard.AvoidAllConflicts)
                return;

            //Step 1: Which stars are we going to invade?
            float bestAvailablePlanetRating = 0.0f;
            var planet = player.awareness.GetBestPlanetToColonize(null, 0);
            if (planet != null)
                bestAvailablePlanetRating = player.awareness.GetPlanetRating(planet.PlanetBase, true);

            //Get our reachable stars
            //Get Neighboring stars
            var reachableStars = myCiv.GetColonizedStars().ToList();
            // The candidate stars are my colonised stars plus their neighbours, with duplicates
            // removed below.
            reachableStars.AddRange(myCiv.GetColonizedStars().SelectMany(s => s.GetNeighbouringStars(myCiv))); // All neighbouring stars
            reachableStars = reachableStars.Distinct().ToList();

            // Stars holding another major civ are sorted by their best planet rating, highest
            // first.
            var enemyStars = reachableStars.Where(m => m.GetMajorCivilizations().Any(c => c != myCiv))
                .OrderByDescending(m => m.GetPlanets().Max(p => player.awareness.GetPlanetRating(p, false))).ToList();
            
            foreach (Star star in enemyStars)
            {
                var bestOwner = star.GetMajorCivilizations();
                foreach (MajorCivilization civ in bestOwner)
                {
                    if (!myCiv.HasRelationshipWith(civ))
                        continue;

                    Relationship rShip = myCiv.GetRelationshipWith(civ);

                    // Any civ with a treaty, truce or pending diplomatic target is never attacked
                    // locally, so this step has to run after the other target lists are refreshed.
                    if (rShip.IsAllied || rShip.HasNonAggressionPact() || rShip.HasTruce() || player.blackboard.TargetImproveRelationship.Contains(civ)
                        || player.blackboard.TargetDefensiveAllies.Contains(civ) || player.blackboard.TargetOffensiveAllies.Contains(civ) || player.blackboard.TargetOpenBorders.Contains(civ)
                        || player.blackboard.TargetResearchTreaties.Contains(civ) || player.blackboard.TargetTradeTreaties.Contains(civ))
                        continue;
                    // Worked example: territoriality 1 and expansionist 1 give a bar of 0.5. If
                    // either is 0 the bar is -0.5, so only clearly hostile civs qualify.
                    var disposFactor = myCiv.personality.territoriality * myCiv.personality.expansionist - 0.5f;
                    if (rShip.GetCurrentDisposition() > disposFactor) continue; // Disposition too high

                    //Can we really win?
                    if (myCiv.GetFleetMilitaryRating() < player.awareness.GetMaxPotentialFPInStar(star, civ))
                        continue;

                    // Stars go to invasion when invasion ships can be built, otherwise to
                    // bombardment.
                    if (planner.player.civilization.CanBuildInvasionShips())
                        player.blackboard.TargetLocalWarInvade.Add(star);
                    else
                        player.blackboard.TargetLocalWarBombard.Add(star);

                    // Each star is added at most once, for the first owner that qualifies.
                    break;
                }
            }

            //Step 2: explored ones that promise a good rating
            var unexploredStars = myCiv.ExploredStars.Where(m => m.GetMajorCivilizations().Count() > 0 && !m.GetMajorCivilizations().Contains(myCiv))
                .OrderByDescending(m => m.GetPlanets().Max(p => player.awareness.GetPlanetRating(p, false))).ToList();
            
            foreach (Star star in unexploredStars)
            {
                var owners = star.GetMajorCivilizations();
                foreach (MajorCivilization civ in owners)
                {
                    if (!myCiv.HasRelationshipWith(civ))
                        continue;

                    Relationship rShip = myCiv.GetRelationshipWith(civ);

                    if (rShip.IsAllied || rShip.HasNonAggressionPact() || rShip.HasTruce()
                        || player.blackboard.TargetImproveRelationship.Contains(civ) || player.blackboard.TargetDefensiveAllies.Contains(civ) || player.blackboard.TargetOffensiveAllies.Contains(civ) || player.blackboard.TargetOpenBorders.Contains(civ)
                        || player.blackboard.TargetResearchTreaties.Contains(civ) || player.blackboard.TargetTradeTreaties.Contains(civ))
                        continue;
                    // For explored foreign stars, opportunism replaces territoriality in the
                    // disposition bar.
                    var disposFactor = myCiv.personality.opportunist * myCiv.personality.expansionist - 0.5f;
                    if (rShip.GetCurrentDisposition() > disposFactor) continue; // Disposition too high

                    //Can we really win?
                    if (myCiv.GetFleetMilitaryRating() < player.awareness.GetMaxPotentialFPInStar(star, civ))
                        continue;

                    if (planner.player.civilization.CanBuildInvasionShips())
                        player.blackboard.TargetLocalWarInvade.Add(star);
                    else
                        player.blackboard.TargetLocalWarBombard.Add(star);

                    break; //Stop wasting time...
                }
            }

            var insiders = reachableStars.ToList(); //Inside jobs. My colonies can always attack other colonies within my border
            foreach (Star star in insiders) {
                // Only stars where every colony is mine are candidates for inside engagements.
                if (star.GetColonies().Count(c => c.Owner != myCiv) > 0)
                    continue;

                var civsPresent = star.GetPresenceInRange(myCiv).Where(m => m is MajorCivilization).Cast<MajorCivilization>();
                foreach (MajorCivilization presentCiv in civsPresent)
                {
                    if (!myCiv.HasRelationshipWith(presentCiv))
                        continue;

                    Relationship rShip = myCiv.GetRelationshipWith(presentCiv);

                    if (rShip.IsAllied || rShip.HasNonAggressionPact() || rShip.HasTruce()
                        || player.blackboard.TargetImproveRelationship.Contains(presentCiv)
                        || player.blackboard.TargetDefensiveAllies.Contains(presentCiv) || player.blackboard.TargetOffensiveAllies.Contains(presentCiv) || player.blackboard.TargetOpenBorders.Contains(presentCiv)
                        || player.blackboard.TargetResearchTreaties.Contains(presentCiv) || player.blackboard.TargetTradeTreaties.Contains(presentCiv))
                        continue;

                    // Worked example: territoriality 1 and pacifist 0 give 0.5, and a full
                    // pacifist gets -0.5.
                    var disposFactor = myCiv.personality.territoriality * (1- myCiv.personality.pacifist) - 0.5f;
                    if (rShip.GetCurrentDisposition() > disposFactor) continue; // Disposition too high

                    //Can we really win?
                    if (!star.GetAllFleets().Where(m => m.owner == presentCiv).Any(m => m.HasMilitaryShips() && (m.FinalDestination == null || m.FinalDestination.GetStar() == star)))
                        continue;

                    player.blackboard.TargetLocalWarEngage.Add(star);
                    break; //Stop wasting time...
                }
            }
        }

        public float GetIndependentCivilizationAllyRating(IndependentCivilization indCiv) 
        {
            if (!indCiv.IsAlive) 
                return 0;

            // Under a diplomatic victory focus, every living minor civ rates 10 and becomes an
            // ally target unless its enemy rating is higher.
            if (player.blackboard.TargetVictoryCondition == Universe.VictoryType.Diplomatic) 
                return 10;

            // Worked example: diplomat 0.5 at a minimum distance of 2 gives 10 * 0.5 / 2 = 2.5.
            // Nearer minor civs rate higher.
            float ICfactor = 10.0f * (player.civilization as MajorCivilization).personality.diplomat / player.awareness.MinDistanceToOurEmpire(indCiv.homePlanet, true);
            return ICfactor;
        }

        public float GetIndependentCivilizationEnemyRating(IndependentCivilization indCiv)
        {
            if (!indCiv.IsAlive)
                return 0;

            if (player.blackboard.AvoidAllConflicts) return 0;

            // A minor civ is only an enemy target while its protector is a target enemy or at war
            // with me.
            if (indCiv.GetProtector() != null) {
                if (player.blackboard.TargetEnemies.Contains(indCiv.GetProtector()) || player.civilization.diplomacy.AtWarWith(indCiv.GetProtector()))
                    return 1;
            } 

            return 0;
        }

        private void RefreshIndependentCivilizations()
        {
            player.blackboard.TargetIndependentCivilizationAllies.Clear();
            player.blackboard.TargetIndependentCivilizationEnemies.Clear();

            foreach (var indCiv in player.civilization.universe.IndependentCivilizations) {
                var IC = GetIndependentCivilizationAllyRating(indCiv);
                var ICenemy = GetIndependentCivilizationEnemyRating(indCiv);

                // Both ratings must reach 1 and beat the other one. A tie leaves the minor civ in
                // neither list.
                if (IC >= 1.0f && IC > ICenemy) {
                    player.blackboard.TargetIndependentCivilizationAllies.Add(indCiv);
                }
                else if (ICenemy >= 1.0f && ICenemy > IC) {
                    player.blackboard.TargetIndependentCivilizationEnemies.Add(indCiv);
                }
            }
        }

        public override void Run()
        {
            var player = planner.player.civilization.Name;
            Stopwatch swtotal = Client.UCPStartTimer();

            Stopwatch sw = Client.UCPStartTimer();
            // The victory condition is set first because later steps read it. Enemies come before
            // allies, treaties and borders, and local wars come last because they read all those
            // target lists.
            RefreshTargetVictoryCondition();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetVictoryCondition)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshStrategicAnalysis();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshStrategicAnalysis)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetEnemies();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetEnemies)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetDefensiveAllies();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetDefensiveAllies)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetOffensiveAllies();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetOffensiveAllies)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetTradeTreaties();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetTradeTreaties)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetResearchTreaties();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetResearchTreaties)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetShareCharts();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetShareCharts)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetOpenBorders();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetOpenBorders)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetTechAppTrade();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetTechAppTrade)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshTargetLocalWars();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshTargetLocalWars)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            RefreshIndependentCivilizations();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RefreshIndependentCivilizations)}::" + player, "BasicTimings");

            sw = Client.UCPStartTimer();
            // RunMidgameState sets OpportunityFocus and the budgets after the analysis, so the
            // analysis uses the values set on the previous turn.
            RunMidgameState();
            Client.UCPEndTimer(sw, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::{nameof(RunMidgameState)}::" + player, "BasicTimings");


            sw = Client.UCPStartTimer();
            Client.UCPEndTimer(swtotal, $"{nameof(SP_GeneralStrategy)}::{nameof(Run)}()::" + player, "BasicTimings");
        }

        private void RefreshTargetVictoryCondition()
        {
            // Only victory conditions scoring at least 0.5 are candidates. Without one, the focus
            // falls back to Excellence.
            var victoryCondition = player.awareness.victoryConditions.Values.Where(m => player.awareness.GetVictoryConditionScore(m) >= 0.5f).OrderByDescending(m=>player.awareness.GetVictoryConditionScore(m)).FirstOrDefault();
            if(victoryCondition != null)
                player.blackboard.TargetVictoryCondition = victoryCondition.type;
            else
                player.blackboard.TargetVictoryCondition = Universe.VictoryType.Excellence;
        }

        public void RunMidgameState()
        {
            status = "Excellence";
            player.expansionPlanner.SetPlan<EP_AcquireColonies>();
            player.colonyPlanner.SetPlan<CP_ImproveColonies>();
            player.diplomacyPlanner.SetPlan<DP_BasicDiplomacy>();
            player.militaryPlanner.SetPlan<MP_BattleStance>();
 
            player.blackboard.AvoidAllConflicts = false;
            player.blackboard.TryToControlGMF = false;
            player.blackboard.ResearchPriority = TechApplication.ApplicationTags.None;
            player.blackboard.OpportunityFocus = 1.5f;
            player.awareness.researchScore.research = 0.5f;
            player.awareness.researchScore.economy = 0.5f;
            player.awareness.researchScore.military = 0.5f;
            player.awareness.researchScore.social = 0.5f;

            // The last budget slot gets 2 in peace and 0 while any war front is open.
            int warBonus = 2;
            if (myCiv.GetWarFrontsCount() > 0)
                warBonus = 0;
            // These are the defaults. Each victory case below overrides the budget and caps the
            // last slot at 1, or at 0 for Scientific.
            player.proMan.SetBudget(3, 1, 2, 2, 2, Math.Min(warBonus, 2));

            switch (player.blackboard.TargetVictoryCondition)
            {
                case Universe.VictoryType.Military:
                    status = "Military";
                    // Only a military focus raises OpportunityFocus to 2, which lowers the
                    // opportunity threshold on later turns.
                    player.blackboard.OpportunityFocus = 2;
                    player.awareness.researchScore.research = 0.25f;
                    player.awareness.researchScore.economy = 0.25f;
                    player.awareness.researchScore.military = 1;
                    player.awareness.researchScore.social = 0.25f;
                    player.proMan.SetBudget(3, 1, 1, 1, 2, Math.Min(warBonus, 1));
                    break;
                case Universe.VictoryType.Diplomatic:
                    status = "Diplomatic";
                    player.awareness.researchScore.research = 0.25f;
                    player.awareness.researchScore.economy = 0.25f;
                    player.awareness.researchScore.military = 0.25f;
                    player.awareness.researchScore.social = 1;
                    player.proMan.SetBudget(2, 3, 1, 1, 2, Math.Min(warBonus, 1));
                    break;
                case Universe.VictoryType.Economic:
                    status = "Economic";
                    // Only an economic focus turns on TryToControlGMF.
                    player.blackboard.TryToControlGMF = true;
                    player.awareness.researchScore.research = 0.25f;
                    player.awareness.researchScore.economy = 1;
                    player.awareness.researchScore.military = 0.25f;
                    player.awareness.researchScore.social = 0.25f;
                    player.proMan.SetBudget(2, 1, 1, 1, 2, Math.Min(warBonus, 1));
                    break;
                case Universe.VictoryType.Scientific:
                    status = "Scientific";
                    player.awareness.researchScore.research = 1;
                    player.awareness.researchScore.economy = 0.25f;
                    player.awareness.researchScore.military = 0.25f;
                    player.awareness.researchScore.social = 0.25f;
                    player.proMan.SetBudget(2, 2, 1, 1, 2, Math.Min(warBonus, 0));
                    break;
                case Universe.VictoryType.Antarans:
                    status = "Antarans";
                    player.awareness.researchScore.research = 0.25f;
                    player.awareness.researchScore.economy = 0.25f;
                    player.awareness.researchScore.military = 1;
                    player.awareness.researchScore.social = 0.25f;
                    player.proMan.SetBudget(3, 1, 1, 1, 2, Math.Min(warBonus, 1));
                    break;
            }
        }

        public override string ToString()
        {
            string str = status;
            if (badRelations.Count > 0) str += " BR=" + badRelations.Count;
            if(planner.player.blackboard.Threats.Count > 0) str += " TH="+ planner.player.blackboard.Threats.Count;
            if (opportunities.Count > 0) str += " OP=" + opportunities.Count;
            return str;
        }

        public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
        {
            if (source == null)
            {
                Client.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (QiHe.Yaml.Grammar.MappingEntry entry in source.Entries)
            {
                // Each key is assumed to be a scalar. A non-scalar key makes this cast throw.
                switch (((QiHe.Yaml.Grammar.Scalar)entry.Key).Text)
                {
                    case "DISPOSITION_THRESHOLD_POTENTIAL_ENEMY":
                        DISPOSITION_THRESHOLD_POTENTIAL_ENEMY = QiHe.CodeLib.Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "AI_COLONY_SELF_BUDGET": //Multiplayer
                        AI_COLONY_SELF_BUDGET = bool.Parse(entry.Value.ToString());
                        break;
                    case "BAD_RELATIONS_THRESHOLD":
                        BAD_RELATIONS_THRESHOLD = QiHe.CodeLib.Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "OPPORTUNITY_THRESHOLD":
                        OPPORTUNITY_THRESHOLD = QiHe.CodeLib.Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "THREAT_THRESHOLD":
                        THREAT_THRESHOLD = QiHe.CodeLib.Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "HEAVY_ARMY":
                        // HEAVY_ARMY is stored as a tenth of the configured value, so a config
                        // value of 5 becomes 0.5.
                        HEAVY_ARMY = QiHe.CodeLib.Utils.ParseFloat(entry.Value.ToString()) / 10f;
                        break;
                    default:
                        // Unknown keys are logged and skipped. Parsing goes on with the next
                        // entry.
                        Client.LogWarning("Unknown field " + ((QiHe.Yaml.Grammar.Scalar)entry.Key).Text);
                        break;
                }
            }
        }
    }
}
