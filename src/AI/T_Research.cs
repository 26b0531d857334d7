/*
 * Picks research for an AI civilization on each Start-state run. If the current technology is a
 * finished branched node with open branches, it first scores each branch's unlocks and selects the
 * best one. It then scores every incomplete available technology with GetTechnologyScore and
 * switches research when the top score differs from the current one. A technology's score combines
 * a stickiness bonus, a bonus for leading toward blackboard target applications, and its unlocks'
 * values, all divided by its research ETA. Run clears the blackboard targets at the end, so each
 * set of targets influences only one run.
 */
namespace AI
{
    using Backend;
    using Backend.AI;
    using Backend.Civilizations;
    using Backend.Research;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [GameDataAttribute]
    public class T_Research : Task
    {
        public override string ToString()
        {
            return "Research";
        }

        /// <summary>
        /// Each category evaluator takes the Advisor's score and multiplies it by the matching
        /// awareness profile, so the AI's current posture weights that category.
        /// </summary>
        private float EvaluateTechAppMilitary(TechApplication techApp)
        {
            float ret = Advisor.EvaluateTechAppMilitary(techApp);
            ret *= this.planner.player.awareness.GetMilitaryProfile();
            return ret;
        }

        private float EvaluateTechAppProduction(TechApplication techApp)
        {
            float ret = Advisor.EvaluateTechAppProduction(techApp);
            ret *= this.planner.player.awareness.GetEconomyProfile();
            return ret;
        }

        private float EvaluateTechAppScientific(TechApplication techApp)
        {
            float ret = Advisor.EvaluateTechAppScientific(techApp);
            ret *= this.planner.player.awareness.GetResearchProfile();
            return ret;
        }

        private float EvaluateTechAppSocial(TechApplication techApp)
        {
            float ret = Advisor.EvaluateTechAppSocial(techApp);
            ret *= this.planner.player.awareness.GetSocialProfile();
            return ret;
        }

        /// <summary>
        /// Sums the four weighted category scores. Applications the ship builder finds useless
        /// score 0, and the race's preferred applications are doubled.
        /// </summary>
        private float GetTechAppScore(TechApplication techApp)
        {
            if (!this.planner.player.civilization.shipBuilder.IsTechAppUseful(techApp))
            {
                return 0;
            }

            float ret = 0;
            ret += EvaluateTechAppMilitary(techApp);
            ret += EvaluateTechAppProduction(techApp);
            ret += EvaluateTechAppScientific(techApp);
            ret += EvaluateTechAppSocial(techApp);
            if (this.planner.player.civilization.race.preferredTechApps.Contains(techApp))
            {
                // Improve priority of favorite TA somewhat
                ret *= 2f;
            }

            return ret;
        }

        private float GetTechnologyScore(Technology technology)
        {
            Technology[] allTechnologies;
            SerializedData<Technology>.ToArray(out allTechnologies);
            float ret = 1f;
            if (this.planner.player.civilization.research.CurrentResearch == technology)
            {
                ret += 0.1f;    // Be sticky
            }

            // Each target application adds 50 / eta for every technology that unlocks it and needs
            // this one first. Example: a target tech 10 turns away adds 5, and one tech can
            // collect this from several targets.
            foreach (TechApplication techApp in this.planner.player.blackboard.TargetTechApp)
            {
                foreach (Technology target in allTechnologies)
                {
                    if (target.GetAllUnlocks(this.planner.player.civilization).Contains(techApp))
                    {
                        if (this.planner.player.civilization.research.GetRequiredTechnologies(target).Contains(technology))
                        {
                            int eta = this.planner.player.civilization.GetTechResearchETAFull(target); 
                            if (eta > 0)
                            {
                                ret += (50f / eta);
                            }
                        }
                    }
                }
            }
            
            List<TechApplication> apps = technology.GetAllUnlocks(this.planner.player.civilization);
            // Combines unlock scores by racial perk: the sum with discover-all, the average with
            // discover-random, otherwise the best single one. The guard matters because Average
            // and Max throw on an empty list.
            if (apps.Count() > 0)
            {
                if ((bool)this.planner.player.civilization.GetRacialPerkValue("perk_tech_discover_all"))
                {
                    ret += apps.Sum(m => GetTechAppScore(m));
                }
                else if ((bool)this.planner.player.civilization.GetRacialPerkValue("perk_tech_discover_random"))
                {
                    ret += apps.Average(m => GetTechAppScore(m));
                }
                else
                {
                    ret += apps.Max(m => GetTechAppScore(m));
                }
            }

            int eta_total = this.planner.player.civilization.GetTechResearchETAFull(technology);
            if (eta_total > 0)
            {
                // Example: a raw score of 3.0 with a 6-turn ETA becomes 0.5; an ETA of 0 or less
                // leaves the score undivided.
                ret /= eta_total;       // We want to max tech score per turn
            }

            return ret;
        }

        public override void Run()
        {
            if (this.planner.player.state != AIState.Start)
            {
                return;
            }

            var current = this.planner.player.civilization.research.CurrentResearch;
            Technology best = null;
            if ((current != null) && current.IsBranchedNode())
            {
                TreeNode currentNode = this.planner.player.civilization.research.FindTreeNode(current);
                // A branch is chosen only after the current branched technology is complete.
                if ((currentNode != null) && currentNode.IsComplete(this.planner.player.civilization.universe))
                {
                    List<int> branches = this.planner.player.civilization.research.GetAvailableBranches(current);
                    if (branches.Count() > 0)
                    {
                        Dictionary<int, float> unlockRatings = new Dictionary<int, float>();
                        foreach (int branch in branches)
                        {
                            List<TechApplication> branchApps = current.GetUnlocks(this.planner.player.civilization, branch, false).ToList();
                            // A branch unlocking any blackboard target gets a flat +10 on top of
                            // its summed application scores.
                            float blackboardBonus = branchApps.Any(m => this.planner.player.blackboard.TargetTechApp.Contains(m)) ? 10f : 0f;
                            float value = branchApps.Sum(m => GetTechAppScore(m)) + blackboardBonus;
                            unlockRatings.Add(branch, value);
                        }

                        int bestBranch = unlockRatings.OrderByDescending(m => m.Value).Select(m => m.Key).FirstOrDefault();
                        this.planner.player.Send(new ActionSelectNodeBranch(current, bestBranch, this.planner.player.civilization.ID));
                    }
                }
            }

            Dictionary<Technology, float> availableResearch = new Dictionary<Technology, float>();
            // Add throws on a duplicate key, so each available node must carry a distinct
            // technology.
            foreach (TreeNode techNode in this.planner.player.civilization.research.availableTechnologies)
            {
                if (techNode.IsComplete(this.planner.player.civilization.universe))
                {
                    continue; // Skip completed research
                }

                var eval = this.GetTechnologyScore(techNode.technology);
                availableResearch.Add(techNode.technology, eval);
            }

            availableResearch = availableResearch.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
            // Takes the highest-scoring technology. With no incomplete technology available, best
            // is null and is sent whenever something is currently being researched.
            best = availableResearch.FirstOrDefault().Key;
            if (this.planner.player.civilization.research.CurrentResearch != best)
            {
                this.planner.player.Send(new ActionResearch(best, -1, this.planner.player.civilization.ID));
            }

            // Clears the targets after use, so only targets set again before the next run affect
            // scoring.
            this.planner.player.blackboard.TargetTechApp.Clear();
        }
    }
}
