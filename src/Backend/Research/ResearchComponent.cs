/*
 * Tracks one civilization's research state: finished techs, techs open for research, the index of
 * the active one, banked points, and which branches of branched techs have been taken. Each turn,
 * Process banks the research output and feeds it into the active tree node. When that node
 * completes, Process settles a branch, raises notifications and calls OnResearchCompleted, which
 * moves the tech into completedResearch and opens children whose whole requirement chain is done.
 * Free techs, such as starting and racial-perk techs, go through UnlockTech(Technology) and
 * OnUnlockTech instead and spend no points. Because activeResearch is an index into
 * availableTechnologies, each removal from that list either shifts or resets it. A FutureResearch
 * target is pursued by selecting the next open member of its requirement chain after completions.
 */
using Backend.Achievements;
using Backend.Civilizations;
using Backend.MatchSetup;
using Backend.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backend.Research
{
    /// <summary>
    /// Implements IChecksum by exposing activeResearch, the truncated stock points and sums of
    /// completed tech and known application IDs.
    /// </summary>
    [GameData]
    public class ResearchComponent : IChecksum
    {
        #region Special classes 

        /// <summary>
        /// The defaults describe a normally researched tech with no branch chosen (-1).
        /// </summary>
        public class NewTechData
        {
            public ResearchComponent.NewTechOrigin newTechOrigin = ResearchComponent.NewTechOrigin.NORMAL;
            public string tecnologyKey = string.Empty;
            public int branch = -1;
        }

        /// <summary>
        /// Only NORMAL is passed to notifications in this class.
        /// </summary>
        public enum NewTechOrigin
        {
            NORMAL,
            ANOMALY,
            ORION,
            SALVAGE,
            STOLEN,
            DIPLOMACY
        }

        #endregion

        /// <summary>
        /// A future tech can appear here many times, because OnResearchCompleted adds without a
        /// duplicate check and keeps the future tech's node open.
        /// </summary>
        public List<Technology> completedResearch = new List<Technology>();
        /// <summary>
        /// Holds techs whose full requirement chain is complete and that are not yet complete
        /// themselves; activeResearch indexes this list.
        /// </summary>
        public List<TreeNode> availableTechnologies = new List<TreeNode>();
        /// <summary>
        /// New entries are appended only when not already present.
        /// </summary>
        public List<TechApplication> knownApplications = new List<TechApplication>();
        public Civilization owner;

        /// <summary>
        /// A target that may be several steps away; after completions the first open member of its
        /// requirement chain becomes current.
        /// </summary>
        public Technology futureResearch;
        public Technology lastShipUpgradesResearch;

        /// <summary>
        /// -1 means nothing is being researched; readers also treat an index past the list end as
        /// nothing active.
        /// </summary>
        public int activeResearch = -1;
        /// <summary>
        /// Holds research points not yet absorbed by a node; they carry over into later turns.
        /// </summary>
        public float stockPoints;
        /// <summary>
        /// When set, the next Process call completes the active tech outright through ForceResearch
        /// and clears the flag.
        /// </summary>
        public bool forced;

        /// <summary>
        /// Holds the chosen branch per branched tech; a missing entry reads as -1.
        /// </summary>
        public Dictionary<Technology, int> branchesSelection = new Dictionary<Technology, int>();
        /// <summary>
        /// Holds the branch indices already gained per tech, where -1 stands for the base,
        /// unbranched unlocks.
        /// </summary>
        public Dictionary<Technology, List<int>> completedBranches = new Dictionary<Technology, List<int>>();

        /// <summary>
        /// Shared by all instances and built once, on the first GetChecksumObject call.
        /// </summary>
        private static CheckSum checksum;

        #region Constructors

        /// <summary>
        /// Leaves owner unset and every list empty.
        /// </summary>
        public ResearchComponent()
        {
        }

        /// <summary>
        /// Opens each available root tech and records root techs that already report complete,
        /// cascading through their isStarting children. It then applies the start point's techs and
        /// the perk techs, and clears the discovery log so none of this shows as a recent
        /// discovery.
        /// </summary>
        public ResearchComponent(Civilization newOwner, GameStartPoint startPoint)
        {
            this.knownApplications = new List<TechApplication>();
            Technology[] rootNodes = Technology.GetRootNodes();
            this.owner = newOwner;

            foreach (Technology tech in rootNodes)
            {
                // This node is used only for the completion check; a separate TreeNode for the
                // same tech is what goes into availableTechnologies.
                TreeNode node = new TreeNode(tech, newOwner);
                if (this.IsAvailable(tech))
                    this.availableTechnologies.Add(new TreeNode(tech, newOwner));

                // A root that is already complete in this universe is recorded without
                // discover-all, and its starting-flagged descendants follow.
                if (node.IsComplete(newOwner.universe))
                {
                    this.OnResearchCompleted(node, false);
                    this.LearnStartingTechs(node);
                }
            }

            // A null start point grants no starting techs.
            if (startPoint != null)
                this.ApplyStartingTech(startPoint.startingTechs.ToArray());

            // No pending tech counts as done here, so perk techs are learned only when their
            // requirements are already complete; the owner's knowledge is not updated.
            this.LearnAvailablePerkTechs(null, false);
            // Keeps RecentlyUnlockedTechs, and therefore LastResearch, empty at game start.
            this.ClearRecentDiscoveries();
        }

        #endregion

        #region Serialization

        private List<TreeNode> latestDiscoveries = new List<TreeNode>();

        #endregion

        #region Methods
        // Learns the Tech that a racial perk gives you for free
        private void LearnAvailablePerkTechs(Technology techToUnlock = null, bool mustUpdateKnowledge = false)
        {
            // Perk values flagged isTechFreePerk hold tech keys; null or empty values grant
            // nothing.
            List<Technology> freePerkTechs = new List<Technology>();
            // Get techs aquired from perks
            foreach (RacialPerk perk in from p in owner.race.GetAllRacialPerks() where p.Key.isTechFreePerk select p.Key)
            {
                if (!string.IsNullOrEmpty((string)owner.GetRacialPerkValue(perk.key)))
                    freePerkTechs.Add(Technology.Get((string)owner.GetRacialPerkValue(perk.key)));
            }
            // Check if requirements or other free techs include it
            foreach (Technology techPerkUnlock in freePerkTechs)
            {
                // Perk techs already finished are skipped.
                if (this.completedResearch.Contains(techPerkUnlock))
                {
                    continue;
                }
                // Loop through the requirements for the tech
                bool containsRequirements = true;
                // Only direct requirements are checked. techToUnlock counts as done because
                // Process calls this method before OnResearchCompleted has added the just-finished
                // tech to completedResearch.
                foreach (Technology techPerkReq in techPerkUnlock.requires)
                {
                    if (!this.completedResearch.Contains(techPerkReq) && techToUnlock != techPerkReq)
                    {
                        containsRequirements = false;
                        break;
                    }
                }
                // If all the requirements are in place, try to Learn itand its requirements.
                if (containsRequirements)
                {
                    // Ancestors are not walked, since the requirements are already satisfied; the
                    // pending techToUnlock itself is not learned here.
                    this.LearnFreeTech(techPerkUnlock, false, mustUpdateKnowledge);
                }
            }
        }

        /// <summary>
        /// Learns each tech together with its whole requirement chain, without updating the owner's
        /// knowledge.
        /// </summary>
        public void ApplyStartingTech(Technology[] startingTechs)
        {
            foreach (Technology tech in startingTechs)
                this.LearnFreeTech(tech);
        }

        // Unlocks a tech and its requirements.
        private void LearnFreeTech(Technology tech, bool learnAncestors = true, bool mustUpdateKnowledge = false)
        {
            // Depth-first recursion unlocks requirements before the tech. A requirement shared by
            // several paths is visited again but is stopped by the key check below.
            if (learnAncestors)
            {
                foreach (Technology tech2 in tech.requires)
                {
                    this.LearnFreeTech(tech2, learnAncestors, mustUpdateKnowledge);
                }
            }
            if (!this.completedResearch.Any(t => t.key == tech.key))
            {
                // Records the tech as completed through OnUnlockTech and returns the applications
                // of each branch plus the base.
                List<TechApplication> newBaseApplications = this.UnlockTech(tech);
                if (mustUpdateKnowledge)
                {
                    this.owner.UpdateKnowledge(newBaseApplications);
                }
            }
        }

        /// <summary>
        /// Walks down from a completed node, completing every child flagged isStarting and
        /// recursing into it; a non-starting child ends that path. The children's other
        /// requirements are not checked.
        /// </summary>
        private void LearnStartingTechs(TreeNode node)
        {
            foreach (Technology child in node.technology.GetChildren())
            {
                TreeNode childNode = new TreeNode(child, this.owner);
                if (childNode.technology.isStarting)
                {
                    this.OnResearchCompleted(childNode, false);
                    this.LearnStartingTechs(childNode);
                }
            }
        }

        /// <summary>
        /// For a repeatable future tech under research, returns how many whole costs its progress
        /// covers. For example, progress 2500 at cost 1000 gives floor(2.5) = 2; anything below one
        /// full cost returns 0.
        /// </summary>
        public float GetFutureTechLevel()
        {
            if (this.activeResearch != -1 && this.activeResearch < this.availableTechnologies.Count)
            {
                TreeNode treeNode = this.availableTechnologies[this.activeResearch];
                if (treeNode.technology.isFutureTech)
                {
                    float result = (float)Math.Floor((double)(treeNode.progress / treeNode.technology.GetCost(this.owner.universe)));
                    if (!(result < 1f))
                        return result;
                }
            }
            return 0.0f;
        }

        public void IncreaseStockPoints(float amount)
        {
            this.stockPoints += amount;
        }

        /// <summary>
        /// Runs one research turn and returns the applications gained. researchCost is the
        /// completed tech's accumulated cost, or 0 when nothing completed. unlockAll grants the
        /// base and every remaining branch, as the discover-all perk does.
        /// </summary>
        public List<TechApplication> Process(float researchOutput, out uint researchCost, bool unlockAll = false)
        {
            List<TechApplication> techApplicationList = new List<TechApplication>();
            // Output is banked first, so leftovers from earlier turns join this turn's points.
            this.IncreaseStockPoints(researchOutput);
            researchCost = 0U;
            if (this.activeResearch != -1 && this.activeResearch < this.availableTechnologies.Count)
            {
                // The forced path completes the tech without spending stockPoints, so the banked
                // points stay for later.
                if (this.forced)
                {
                    this.forced = false;
                    return this.ForceResearch();
                }
                // Future techs absorb every banked point with no cap; any excess over one cost is
                // kept by OnResearchCompleted subtracting the cost.
                if (this.availableTechnologies[this.activeResearch].technology.isFutureTech)
                {
                    this.availableTechnologies[this.activeResearch].progress += this.stockPoints;
                    this.stockPoints = 0.0f;
                }
                else
                    this.stockPoints = availableTechnologies[this.activeResearch].AccumulateProgress(this.stockPoints, this.owner.universe);
                if (this.availableTechnologies[this.activeResearch].IsComplete(this.owner.universe))
                {
                    // Learns any perk tech whose only missing requirement is the tech just
                    // finished, updating the owner's knowledge.
                    this.LearnAvailablePerkTechs(this.availableTechnologies[this.activeResearch].technology, true);
                    this.owner.OnAchievementEvent(AchievementEventType.RESEARCH_TECHNOLOGY);
                    // This is the branch the player chose earlier, or -1 when there is none.
                    int selectedBranch = this.GetSelectedBranch(this.availableTechnologies[this.activeResearch].technology);
                    researchCost = this.availableTechnologies[this.activeResearch].technology.GetAcumCost();

                    // A branched tech with exactly one remaining branch gets it selected
                    // automatically. For example, with branches 0, 1 and 2, of which 0 and 2 are
                    // done, branch 1 is chosen.
                    if (this.availableTechnologies[this.activeResearch].technology.IsBranchedNode() && this.GetAvailableBranches(this.availableTechnologies[this.activeResearch].technology).Count == 1)
                    {
                        selectedBranch = this.GetAvailableBranches(this.availableTechnologies[this.activeResearch].technology).First();
                        this.SelectBranch(this.availableTechnologies[this.activeResearch].technology, selectedBranch);
                    }
                    else 
                    if ((bool)this.owner.GetRacialPerkValue("perk_tech_discover_random"))
                    {
                        // The random-discovery perk replaces the player's choice with a random
                        // remaining branch; when none remain, -1 is stored.
                        List<int> availableBranches = GetAvailableBranches(this.availableTechnologies[this.activeResearch].technology);
                        GameRandom random = owner.GetRandom();
                        if (availableBranches.Count > 0)
                            selectedBranch = availableBranches[random.Next(0, availableBranches.Count)];
                        else
                            selectedBranch = -1;
                        this.SelectBranch(this.availableTechnologies[this.activeResearch].technology, selectedBranch);
                    }

                    // With discover-all, the base and every remaining branch are granted together.
                    bool discoverAll = (bool)this.owner.GetRacialPerkValue("perk_tech_discover_all") || unlockAll;

                    List<string> unlockedItems = new List<string>();
                    if (discoverAll)
                    {
                        // Collects the keys of the base unlocks and of each remaining branch's
                        // unlocks for the notification, which receives branch -1.
                        unlockedItems.AddRange(this.availableTechnologies[this.activeResearch].technology.GetBaseUnlocks(this.owner).Select(t => t.key).ToList());
                        foreach (int curSelBranch in this.GetAvailableBranches(this.availableTechnologies[this.activeResearch].technology))
                            unlockedItems.AddRange(this.availableTechnologies[this.activeResearch].technology.GetUnlocks(this.owner, curSelBranch).Select(t => t.key).ToList());

                        NewTechOrigin techOrigin = NewTechOrigin.NORMAL;
                        this.owner.AppendNotification(new NotificationResearchCompleted(this.owner, this.availableTechnologies[this.activeResearch].technology.key, -1, unlockedItems, techOrigin), -1);

                    }
                    else
                    {
                        NewTechOrigin techOrigin = NewTechOrigin.NORMAL;
                        // Otherwise the notification names only the settled branch.
                        this.owner.AppendNotification(new NotificationResearchCompleted(this.owner, this.availableTechnologies[this.activeResearch].technology.key, selectedBranch, techOrigin), -1);
                    }

                    // Completion is applied when discovering all, when the tech has no branches,
                    // when a branch is settled, or when no branches remain. Otherwise the node
                    // stays in the list as the active research with its progress, and the player
                    // is told that a choice is needed.
                    if (discoverAll || !this.availableTechnologies[this.activeResearch].technology.IsBranchedNode() || selectedBranch > -1 || GetAvailableBranches(this.availableTechnologies[this.activeResearch].technology).Count == 0)
                    {
                        // OnResearchCompleted resets activeResearch to -1, so the code below picks
                        // a new current research or prompts the player.
                        techApplicationList.AddRange(this.OnResearchCompleted(this.availableTechnologies[this.activeResearch], unlockAll));
                        if (this.futureResearch != null)
                        {

                            // The first open tech in list order that belongs to the target's chain
                            // becomes current.
                            List<Technology> techChain = GetRequiredTechnologies(futureResearch);
                            if (techChain.Count > 0)
                            {
                                for (int i = 0; i < availableTechnologies.Count; i++)
                                {
                                    if (techChain.Contains(availableTechnologies[i].technology))
                                    {
                                        CurrentResearch = availableTechnologies[i].technology;
                                        break;
                                    }
                                }

                                // None of the chain is open yet, so the player is prompted.
                                if (CurrentResearch == null)
                                {
                                    NewTechOrigin techOrigin = NewTechOrigin.NORMAL;
                                    this.owner.AppendNotification(new NotificationResearchRequired(this.owner, unlockedItems, techOrigin), -1);
                                }
                            }
                            else
                            {
                                // An empty chain means the target itself is complete, so the
                                // target is dropped.
                                this.futureResearch = null;
                                NewTechOrigin techOrigin = NewTechOrigin.NORMAL;
                                this.owner.AppendNotification(new NotificationResearchRequired(this.owner, unlockedItems, techOrigin), -1);
                            }
                        }
                        else
                        {
                            // Without a target the player is prompted to choose; unlockedItems is
                            // empty unless discover-all applied.
                            NewTechOrigin techOrigin = NewTechOrigin.NORMAL;
                            this.owner.AppendNotification(new NotificationResearchRequired(this.owner, unlockedItems, techOrigin), -1);
                        }
                    }
                    else
                    {
                        NewTechOrigin techOrigin = NewTechOrigin.NORMAL;
                        this.owner.AppendNotification(new NotificationResearchRequired(this.owner, techOrigin), -1);
                    }
                        
                }
            }
            else if (this.futureResearch != null)
            {
                // Nothing is active but a target exists, so the chain head by tree position is
                // tried. The setter matches only open techs, so a head that is not open selects
                // nothing.
                List<Technology> techChain = this.GetRequiredTechnologies(this.futureResearch);
                if (techChain.Count > 0)
                {
                    this.CurrentResearch = techChain[0];
                }
                else
                {
                    // The target is already complete, so both the selection and the target are
                    // cleared.
                    this.CurrentResearch = null;
                    this.futureResearch = null;
                }
            }
            return techApplicationList;
        }

        /// <summary>
        /// Completes the active tech at once, ignoring its cost and the branch rules that Process
        /// applies. With a target set, it then selects open members of the target's chain and
        /// completes them through recursive calls.
        /// </summary>
        private List<TechApplication> ForceResearch()
        {
            List<TechApplication> techApplicationList = new List<TechApplication>();
            // Only the stored branch choice is used; no automatic or random branch choice happens
            // here.
            int selectedBranch = this.GetSelectedBranch(this.availableTechnologies[this.activeResearch].technology);
            NewTechOrigin techOrigin = NewTechOrigin.NORMAL;
            this.owner.AppendNotification(new NotificationResearchCompleted(this.owner, this.availableTechnologies[this.activeResearch].technology.key, selectedBranch, techOrigin), -1);
            techApplicationList.AddRange(this.OnResearchCompleted(this.availableTechnologies[this.activeResearch], false));
            if (futureResearch != null) {
                List<Technology> techChain = GetRequiredTechnologies(futureResearch);
                if (techChain.Count > 0)
                {
                    for (int i = 0; i < availableTechnologies.Count; i++)
                    {
                        if (techChain.Contains(availableTechnologies[i].technology))
                        {
                            CurrentResearch = availableTechnologies[i].technology;
                            techApplicationList.AddRange(this.ForceResearch());
                        }
                    }
                }
                else
                {
                    // The target is complete, so it is dropped.
                    futureResearch = null;
                }
            }
            return techApplicationList;
        }


        // When a technology is completed
        public List<TechApplication> UnlockTech(TreeNode completedTech, int selectedBranch, bool mustResearch = false)
        {
            // Wraps OnUnlockTech and pushes the new applications into the owner's knowledge in one
            // step.
            List<TechApplication> unlockedApplications = new List<TechApplication>();
            unlockedApplications.AddRange(this.OnUnlockTech(completedTech, selectedBranch, mustResearch));
            this.owner.UpdateKnowledge(unlockedApplications);
            return unlockedApplications;
        }

        /// <summary>
        /// Records a free unlock of one branch, or of the base when selectedBranch is -1. The tech
        /// itself is completed only when mustResearch is set, selectedBranch is -1, or it is a solo
        /// branched tech; otherwise only the branch is recorded and the tech stays open.
        /// mustUnlockChildren false skips opening children.
        /// </summary>
        private TechApplication[] OnUnlockTech(TreeNode completedTech, int selectedBranch, bool mustResearch, bool mustUnlockChildren = true)
        {
            int index1 = -1;

            // Example: a tech with branches 0 and 1, where 0 is already done and there are no base
            // unlocks, has one remaining branch, so unlocking branch 1 completes the whole tech.
            bool solo = completedTech.technology.IsBranchedNode() && GetAvailableBranches(completedTech.technology).Count == 1 && !completedTech.technology.GetBaseUnlocks(owner).Any();
            if (mustResearch || selectedBranch == -1 || solo)
            {
                if (!this.completedResearch.Contains(completedTech.technology))
                    this.completedResearch.Add(completedTech.technology);

                // Matches by key; if there are several matches, the last one wins.
                for (int index2 = 0; index2 < this.availableTechnologies.Count; ++index2)
                {
                    if (this.availableTechnologies[index2].technology.key == completedTech.technology.key)
                        index1 = index2;
                }

                if (index1 != -1)
                    this.availableTechnologies.Remove(this.availableTechnologies[index1]);
                if (mustUnlockChildren)
                    this.AddNewAvailableTechnologies(completedTech.technology);

                // Keeps activeResearch on the same node. Removing the active entry clears it, and
                // removing an earlier entry shifts it down; for example, with active 4 and removed
                // 2 it becomes 3.
                if (this.activeResearch == index1)
                    this.activeResearch = -1;
                else if (index1 != -1 && this.activeResearch > index1)
                    --this.activeResearch;
                if (this.owner != null)
                {
                    this.owner.OnTechnologyResearchCompleted(completedTech.technology, selectedBranch);
                }
            }

            bool mustNotifyCompletion = false;

            // The branch is recorded whether or not the tech itself completed.
            if (this.completedBranches.ContainsKey(completedTech.technology))
                this.completedBranches[completedTech.technology].Add(selectedBranch);
            else
                this.completedBranches.Add(completedTech.technology, new List<int>() { selectedBranch });

            mustNotifyCompletion = mustResearch || selectedBranch == -1;

            var unlocks = completedTech.technology.GetUnlocks(this.owner, selectedBranch, mustNotifyCompletion, false);

            // Every call logs a discovery, so fully unlocking a tech with two branches through
            // UnlockTech(Technology) logs it three times.
            this.latestDiscoveries.Add(completedTech);
            this.knownApplications.AddRange(unlocks.Where(t => !this.knownApplications.Contains(t)));
            return unlocks;
        }

        // Adds the children of a completed Tech that now have all prereqs completed to the Techs open for Research
        private void AddNewAvailableTechnologies(Technology completedTech)
        {
            // An already completed child, such as a freely learned one, is recursed through, so
            // grandchildren whose chains are now complete also open.
            foreach (Technology child in completedTech.GetChildren())
            {
                Technology child2 = child;
                if (this.IsAvailable(child))
                {
                    this.availableTechnologies.Add(new TreeNode(child, this.owner));
                    // Opening a future tech raises the COMPLETE_TECH_TREE achievement event.
                    if (child.isFutureTech)
                        this.owner.OnAchievementEvent(AchievementEventType.COMPLETE_TECH_TREE);
                }
                else if (this.completedResearch.Any(t => t.key == child2.key))
                    this.AddNewAvailableTechnologies(child);
            }
        }

        /// <summary>
        /// Applies a researched completion. It gathers applications for the selected branch, or for
        /// every remaining branch plus the base, then removes the node or keeps a future tech's
        /// node and deducts one cost. It then opens children, records branches, clears the active
        /// index, notifies the owner once per branch and logs the discovery. The returned
        /// applications are distinct.
        /// </summary>
        internal TechApplication[] OnResearchCompleted(TreeNode completedTech, bool unlockAll = false)
        {
            // The tech is added without a duplicate check, so a repeatable future tech appears
            // once per completion.
            this.completedResearch.Add(completedTech.technology);

            List<int> branches = new List<int>();
            List<TechApplication> completedApplications = new List<TechApplication>();

            if ((bool)this.owner.GetRacialPerkValue("perk_tech_discover_all") || unlockAll)
            {
                foreach (int branch in GetAvailableBranches(completedTech.technology))
                    branches.Add(branch);

                // -1 is appended so the base unlocks come along with the branches; for example,
                // branches 0 to 2 with 1 done give 0, 2 and -1.
                branches.Add(-1);
            }
            else
            {
                // Only the selected branch is used, which is -1, and so the base unlocks, when
                // none was chosen.
                branches.Add(GetSelectedBranch(completedTech.technology));
            }

            foreach (int branch in branches)
                completedApplications.AddRange(completedTech.GetApplications(branch));

            int index1 = -1;
            for (int index2 = 0; index2 < this.availableTechnologies.Count; ++index2)
            {
                if (this.availableTechnologies[index2].technology.key == completedTech.technology.key)
                    index1 = index2;
            }


            if (index1 != -1)
            {
                // A future tech stays at its index and keeps any overflow; for example, progress
                // 1300 at cost 1000 leaves 300.
                if (completedTech.technology.isFutureTech)
                    completedTech.progress -= completedTech.technology.GetCost(this.owner.universe);
                else
                    this.availableTechnologies.Remove(this.availableTechnologies[index1]);
            }

            this.AddNewAvailableTechnologies(completedTech.technology);

            if (this.completedBranches.ContainsKey(completedTech.technology))
            {
                foreach(int branch in branches)
                    this.completedBranches[completedTech.technology].Add(branch);
            }
            else
            {
                List<int> list = new List<int>();
                foreach (int branch in branches)
                    list.Add(branch);
                this.completedBranches.Add(completedTech.technology, list);
            }

            // Cleared even when the node stays, so a future tech must be selected again.
            this.activeResearch = -1;
            if (this.owner != null)
            {
                foreach (int branch in branches)
                    this.owner.OnTechnologyResearchCompleted(completedTech.technology, branch);
            }
                    

            // Distinct removes repeats within this completion before the known-list filter.
            this.knownApplications.AddRange(completedApplications.Distinct().Where(t => !this.knownApplications.Contains(t)));

            this.latestDiscoveries.Add(completedTech);

            return completedApplications.Distinct().ToArray();
        }

        // Checks available Techs
        private bool IsAvailable(Technology newTech)
        {
            // Hidden techs never open.
            if (newTech.isHiddenTech)
                return false;
            if (this.completedResearch.Any(t => t.key == newTech.key) || this.availableTechnologies.Any(t => t.technology.key == newTech.key))
                return false;
            // Walks the whole transitive requirement set as a work list: it takes the head, fails
            // if that tech is not completed, appends its requirements and removes every copy of
            // the head. For example, if C requires B and B requires A, the list goes [B], then
            // [A], then empty, giving true.
            List<Technology> technologyList = new List<Technology>();
            technologyList.AddRange(newTech.requires);
            int pendingCount = technologyList.Count;
            while (pendingCount > 0)
            {
                Technology nextTech = technologyList[0];
                if (!this.completedResearch.Any(t => t.key == nextTech.key))
                    return false;
                technologyList.AddRange(nextTech.requires);
                technologyList.RemoveAll(s => s == nextTech);
                pendingCount = technologyList.Count;
            }
            return true;
        }

        /// <summary>
        /// Matches by key in the open list only, so completed, locked and hidden techs give null.
        /// </summary>
        public TreeNode FindTreeNode(Technology tech)
        {
            for (int index = 0; index < this.availableTechnologies.Count; ++index)
            {
                if (this.availableTechnologies[index].technology.key == tech.key)
                    return this.availableTechnologies[index];
            }
            return null;
        }

        /// <summary>
        /// The getter returns null when nothing is active or the index is past the list end. The
        /// setter picks the last open entry whose key matches. If nothing matches, a previous
        /// selection is kept, and an error is logged only when nothing was active.
        /// </summary>
        public Technology CurrentResearch
        {
            get
            {
                if (this.activeResearch != -1 && this.activeResearch < this.availableTechnologies.Count)
                    return this.availableTechnologies[this.activeResearch].technology;
                else
                    return null;
            }
            set
            {
                if (value == null)
                {
                    this.activeResearch = -1;
                    return;
                }
                else
                {
                    for (int index = 0; index < this.availableTechnologies.Count; ++index)
                    {
                        if (this.availableTechnologies[index] == null || this.availableTechnologies[index].technology == null)
                        {
                            Debug.LogWarning("an available research node is either null or does not contain a technolgy");
                        }
                        if (this.availableTechnologies[index].technology.key == value.key)
                            this.activeResearch = index;
                    }
                }
                if (this.activeResearch != -1)
                    return;
                Debug.LogError("Could not set " + value.Name + " as active research!");
            }
        }

        /// <summary>
        /// Requires a current research; with none, CurrentResearch is null and dereferencing it
        /// throws.
        /// </summary>
        public string GetCurrentResearchName()
        {
            return this.CurrentResearch.Name;
        }

        /// <summary>
        /// Requires a current research and an owner with a universe.
        /// </summary>
        public uint GetCurrentResearchCost()
        {
            return this.CurrentResearch.GetCost(this.owner.universe);
        }

        /// <summary>
        /// Setting null clears the target without touching the active research.
        /// </summary>
        public Technology FutureResearch
        {
            get
            {
                return this.futureResearch;
            }
            set
            {
                this.futureResearch = value;
                if (this.futureResearch == null)
                    return;
                List<Technology> techChain = this.GetRequiredTechnologies(this.futureResearch);
                // Throws if the target is null. The chain holds at least the target while it is
                // not completed; a completed target leaves the research as it is. Index 0 is the
                // one with the lowest x (then y), which is taken as the tree position.
                if (techChain.Count > 0)
                    this.CurrentResearch = techChain[0];
            }
        }

        /// <summary>
        /// The output keeps list order, so positions line up with activeResearch.
        /// </summary>
        public List<Technology> GetResearchableTechnologies()
        {
            var techList = new List<Technology>();
            for (int index = 0; index < this.availableTechnologies.Count; ++index)
                techList.Add(this.availableTechnologies[index].technology);
            return techList;
        }

        public bool HasAvailableTechnologies()
        {
            return this.availableTechnologies.Count > 0;
        }

        /// <summary>
        /// Returns the target, unless completed, plus all of its uncompleted transitive requirements,
        /// ordered by tree position. Completed techs are skipped, but their own requirements are still walked.
        /// </summary>
        public List<Technology> GetRequiredTechnologies(Technology targetTech)
        {
            if (targetTech == null)
                throw new InvalidOperationException("NULL argument");
            List<Technology> techList1 = new List<Technology>();
            List<Technology> requires = targetTech.requires;
            if (!completedResearch.Contains(targetTech))
                techList1.Add(targetTech);
            // Walks level by level. A tech reachable through several paths is reached once per
            // path, and Distinct plus the membership check keep it single.
            while (requires.Count > 0)
            {
                List<Technology> techList2 = new List<Technology>();
                foreach (Technology rt in requires)
                {
                    // Compares by reference, whereas most lookups in this class compare keys.
                    if (techList1.Where(a => a == rt).Count() == 0 && completedResearch.Where(c => c == rt).Count() == 0)
                        techList1.Add(rt);
                    techList2.AddRange(rt.requires);
                }

                requires = techList2;
            }
            // Sorts by x, then y; for example, techs at (3,0), (1,2) and (1,0) come out as (1,0),
            // (1,2), (3,0).
            return techList1.Distinct().OrderBy<Technology, int>(m => m.x).ThenBy<Technology, int>(m => m.y).ToList<Technology>();
        }

        /// <summary>
        /// Unlike the instance version, this ignores completion and always includes the target.
        /// </summary>
        public static List<Technology> GetAllRequiredTechnologies(Technology targetTech)
        {
            if (targetTech == null)
                throw new InvalidOperationException("NULL argument");
            List<Technology> techList1 = new List<Technology>();
            List<Technology> requires = targetTech.requires;
            techList1.Add(targetTech);
            while (requires.Count > 0)
            {
                List<Technology> techList2 = new List<Technology>();
                foreach (Technology rt in requires)
                {
                    if (techList1.Where(a => a == rt).Count() == 0)
                        techList1.Add(rt);
                    techList2.AddRange(rt.requires);
                }

                requires = techList2;
            }
            return techList1.Distinct().OrderBy<Technology, int>(m => m.x).ThenBy<Technology, int>(m => m.y).ToList<Technology>();
        }

        /// <summary>
        /// Checked in priority order: completed (except future techs), hidden, researching, open,
        /// locked. A completed future tech falls through, so it can still show as researching or
        /// open.
        /// </summary>
        public TechState GetTechState(Technology tech)
        {
            Technology technology = this.completedResearch.Find(m => m.key == tech.key);
            if (technology != null && !technology.isFutureTech)
                return TechState.STATE_COMPLETED;
            if (tech.isHiddenTech)
                return TechState.STATE_HIDDEN;
            // A stale index is only reported; it is not corrected here.
            if (this.activeResearch >= this.availableTechnologies.Count)
                this.owner.universe.ReportWarning("Active Research Index out of range");
            if (this.activeResearch != -1 && this.activeResearch < this.availableTechnologies.Count && tech.key == this.availableTechnologies[this.activeResearch].technology.key)
                return TechState.STATE_RESEARCHING;
            TreeNode treeNode = this.availableTechnologies.Find(m => m.technology.key == tech.key);
            if (treeNode != null)
                return TechState.STATE_NORMAL;
            return TechState.STATE_LOCKED;
        }

        /// <summary>
        /// Returns progress divided by cost: completed gives 1, locked gives 0, and a missing node
        /// or zero cost gives 0, which also avoids dividing by zero.
        /// </summary>
        public float GetTechCurrentProgress(Technology tech)
        {
            TechState techState = this.GetTechState(tech);
            if (techState == TechState.STATE_COMPLETED)
                return 1f;
            if (techState == TechState.STATE_LOCKED)
                return 0.0f;
            TreeNode treeNode = this.FindTreeNode(tech);
            if (treeNode == null || treeNode.technology.GetCost(this.owner.universe) == 0U)
                return 0.0f;
            return treeNode.progress / treeNode.technology.GetCost(this.owner.universe);
        }

        /// <summary>
        /// Adds this turn's output and the banked points to the node's progress. For example,
        /// progress 200, output 50, stock 30 and cost 1000 give 0.28. The result is not clamped to
        /// 1.
        /// </summary>
        public float GetTechProjectedProgress(Technology tech, float RPOutput)
        {
            TechState techState = this.GetTechState(tech);
            if (techState == TechState.STATE_COMPLETED)
                return 1f;
            if (techState == TechState.STATE_LOCKED)
                return 0.0f;
            TreeNode treeNode = this.FindTreeNode(tech);
            if (treeNode == null || treeNode.technology.GetCost(this.owner.universe) == 0U)
                return 0.0f;
            return (treeNode.progress + RPOutput + this.stockPoints) / treeNode.technology.GetCost(this.owner.universe);
        }

        /// <summary>
        /// Uses the tech's current branch selection.
        /// </summary>
        public int GetTechResearchETA(Technology tech, float RPOutput, bool calcLockedToo = false)
        {
            return this.GetTechResearchETA(tech, this.GetSelectedBranch(tech), RPOutput, calcLockedToo);
        }

        /// <summary>
        /// Returns the turns left. Zero output, a completed tech, or a locked tech without
        /// calcLockedToo gives 0. Otherwise the result is at least 1; for example, cost 1000,
        /// progress 600, stock 100 and output 150 give ceil(300 / 150) = 2.
        /// </summary>
        public int GetTechResearchETA(Technology tech, int branch, float RPOutput, bool calcLockedToo = false)
        {
            TechState techState = this.GetTechState(tech);
            if ((double)RPOutput == 0.0 || (!calcLockedToo && techState == TechState.STATE_LOCKED) || techState == TechState.STATE_COMPLETED)
                return 0;

            if (calcLockedToo)
                return (int)Math.Ceiling((double)((tech.GetCost(this.owner.universe) - this.stockPoints) / RPOutput));
            TreeNode treeNode = this.FindTreeNode(tech);
            if (treeNode == null || treeNode.technology.GetCost(this.owner.universe) == 0U)
                return 0;
            return Math.Max(1, (int)Math.Ceiling((double)((treeNode.technology.GetCost(this.owner.universe) - (treeNode.progress + this.stockPoints)) / RPOutput)));
        }

        public int GetFullTechResearchETA(Technology tech, float RPOutput)
        {
            return GetFullTechResearchETA(tech, GetSelectedBranch(tech), RPOutput);
        }

        /// <summary>
        /// Adds the tech's own turns to those of each uncompleted, visible direct requirement,
        /// recursively. A requirement reached through two paths is counted on each path.
        /// </summary>
        public int GetFullTechResearchETA(Technology tech, int branch, float RPOutput)
        {
            int val1 = this.GetTechResearchETA(tech, branch, RPOutput, true);
            foreach (Technology requisite in tech.requires)
            {
                TechState techState = this.GetTechState(requisite);
                if (techState != TechState.STATE_COMPLETED && techState != TechState.STATE_HIDDEN)
                    val1 += this.GetFullTechResearchETA(requisite, RPOutput);
            }
            return val1;
        }

        /// <summary>
        /// Scans every tech, checking base unlocks (branch -1) before each branch, and returns the
        /// first whose applications list the buildable key. The branch is -1 for a base match or
        /// when nothing is found, and an owner without a race is passed as null.
        /// </summary>
        public static Technology FindUnlockingTechnology(string buildableKey, Civilization owner, out int branch)
        {
            foreach (Technology technology in Technology.ToArray())
            {
                foreach (var app in technology.GetUnlocks(owner == null || owner.race == null ? null : owner, -1, true))
                {
                    if (app.unlocks.Any(u => u == buildableKey))
                    {
                        branch = -1;
                        return technology;
                    }
                }
                for (int index = 0; index < technology.branches.Count; ++index)
                {
                    foreach (var app in technology.GetUnlocks(owner == null || owner.race == null ? null : owner, index, true))
                    {
                        if (app.unlocks.Any(u => u == buildableKey))
                        {
                            branch = index;
                            return technology;
                        }
                    }
                }
            }
            branch = -1;
            return null;
        }

        /// <summary>
        /// Matches the application by key, checking base unlocks before branches; branches are
        /// scanned only for branched nodes.
        /// </summary>
        public static Technology FindUnlockingTechnologyByTechApp(TechApplication techApp, Civilization owner, out int branch)
        {
            var technologies = Technology.ToArray();
            branch = -1;
            foreach (Technology technology in technologies)
            {
                if (technology.GetBaseUnlocks(owner).Any(a => a.key == techApp.key))
                    return technology;
                if (technology.IsBranchedNode())
                {
                    for (int index = 0; index < technology.branches.Count; ++index)
                    {
                        if (technology.GetUnlocks(owner, index).Any(a => a.key == techApp.key))
                        {
                            branch = index;
                            return technology;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the last completedResearch entry, but only while the discovery log is non-empty,
        /// so it reads null after ClearRecentDiscoveries. That entry can come from a free unlock.
        /// </summary>
        public Technology LastResearch
        {
            get
            {
                return this.RecentlyUnlockedTechs.Length > 0 && completedResearch.Count > 0? this.completedResearch[completedResearch.Count - 1]:null;
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot alter the log.
        /// </summary>
        public TreeNode[] RecentlyUnlockedTechs
        {
            get
            {
                return this.latestDiscoveries.ToArray();
            }
        }

        // When a technology is forcibly learned (as in, learned not as research)
        internal List<TechApplication> UnlockTech(Technology tech)
        {
            // Each branch is unlocked on its own without completing the tech or opening children;
            // the final -1 call then completes the tech and opens its children. A tech with no
            // branches gets only that final call.
            List<TechApplication> unlockedApplications = new List<TechApplication>();
            if (tech.branches.Count > 0)
            {
                for (int i = 0; i < tech.branches.Count; i++)
                {
                    unlockedApplications.AddRange(this.OnUnlockTech(new TreeNode(tech, this.owner, i), i, false, false));
                }
                
            }
            unlockedApplications.AddRange(this.OnUnlockTech(new TreeNode(tech, this.owner), -1, true));
            return unlockedApplications;
        }

        /// <summary>
        /// Adds the costs of all completed techs to the progress held in open nodes.
        /// </summary>
        public float GetTotalAccumulatedResearchPoints()
        {
            float progressSum = 0.0f;
            for (int index = 0; index < this.availableTechnologies.Count; ++index)
                progressSum += this.availableTechnologies[index].progress;
            return this.GetCurrentResearchedValue() + progressSum;
        }

        /// <summary>
        /// Returns 0 when nothing is left to research; otherwise the completed value is scaled by
        /// COST_FACTOR and truncated.
        /// </summary>
        public int CalculateResearchTreatyCost()
        {
            return this.availableTechnologies.Count == 0 ? 0 : (int)(this.GetCurrentResearchedValue() * Backend.Diplomacy.ResearchTreaty.COST_FACTOR);
        }

        /// <summary>
        /// Costs are read at the current universe, and a repeatable future tech counts once per
        /// completion.
        /// </summary>
        public int GetCurrentResearchedValue()
        {
            int completedCost = 0;
            for (int index = 0; index < this.completedResearch.Count; ++index)
                completedCost += (int)this.completedResearch[index].GetCost(this.owner.universe);
            return completedCost;
        }

        /// <summary>
        /// Joins the known application keys, with a trailing ", " after each.
        /// </summary>
        public string ucpResearchDebug()
        {
            string debugText = "";
            for (int i = 0; i < knownApplications.Count; i++)
            {
                TechApplication ta = knownApplications[i];
                debugText += ta.key;
                debugText += ", ";
            }
            return debugText;
        }

        /// <summary>
        /// Sums the costs of all currently open techs.
        /// </summary>
        public int GetAvailableResearchValue()
        {
            int availableCost = 0;
            for (int index = 0; index < this.availableTechnologies.Count; ++index)
                availableCost += (int)this.availableTechnologies[index].technology.GetCost(this.owner.universe);
            return availableCost;
        }

        /// <summary>
        /// The call is ignored for unbranched techs or an index at or past the branch count.
        /// Negative indices pass the check, so Process can store -1.
        /// </summary>
        public void SelectBranch(Technology tech, int branchIndex)
        {

            if (tech.branches.Count > 0 && branchIndex < tech.branches.Count)
            {
                if (!this.branchesSelection.ContainsKey(tech))
                    this.branchesSelection.Add(tech, branchIndex);
                else
                    this.branchesSelection[tech] = branchIndex;
            }
        }

        public int GetSelectedBranch(Technology tech)
        {
            if (this.branchesSelection.ContainsKey(tech))
                return this.branchesSelection[tech];
            return -1;
        }

        /// <summary>
        /// Returns the remaining branch indices; for example, three branches with 1 done give [0,
        /// 2]. An unbranched tech returns [-1], so its count is 1, never 0.
        /// </summary>
        public List<int> GetAvailableBranches(Technology tech)
        {
            List<int> result = new List<int>();
            if (tech.branches.Count > 0)
            {
                for (int i = 0; i < tech.branches.Count; i++)
                    if (!this.completedBranches.ContainsKey(tech) || !this.completedBranches[tech].Contains(i) )
                        result.Add(i);
            }
            else
                result.Add(-1);

            return result;
        }

        public bool IsBranchKnown(Technology tech, int branchIndex)
        {
            return this.completedBranches.ContainsKey(tech) && this.completedBranches[tech].Contains(branchIndex);
        }

        public bool IsResearchingBranch(Technology tech, int branchIndex)
        {
            // The tech is compared by reference with the current research.
            return this.CurrentResearch == tech && branchIndex == GetSelectedBranch(tech);
        }

        /// <summary>
        /// Returns "totalCost;count;isBranched", always counting the target even when it is
        /// complete. Unlike GetRequiredTechnologies, it does not walk past completed or already
        /// counted techs. For example, a target costing 500 with two uncompleted requirements of
        /// 200 and 300 gives "1000;3;False".
        /// </summary>
        public string GetRequiredTechnologiesData(Technology targetTech)
        {
            uint totalCost = 0;
            int count = 0;

            if (targetTech == null)
                throw new InvalidOperationException("NULL argument");
            List<Technology> output1 = new List<Technology>();
            List<Technology> requires = targetTech.requires;
            totalCost += targetTech.GetCost(owner.universe);
            count++;
            output1.Add(targetTech);
            while (requires.Count > 0)
            {
                List<Technology> output2 = new List<Technology>();
                foreach (Technology rt in requires)
                {
                    if (output1.Where(a => a == rt).Count() == 0 && completedResearch.Where(c => c == rt).Count() == 0)
                    {
                        totalCost += rt.GetCost(owner.universe);
                        count++;
                        output1.Add(rt);
                        output2.AddRange(rt.requires);
                    }
                }

                requires = output2;
            }
            return totalCost.ToString() + ";" + count.ToString() + ";" + targetTech.IsBranchedNode();
        }

        /// <summary>
        /// Finds the first tech whose base or branch unlock lists contain the application, and
        /// returns 0 when none does.
        /// </summary>
        public uint GetTechCostFromApp(TechApplication application)
        {
            List<Technology> technologyList = Technology.ToArray().ToList();
            Technology toCheck = technologyList.Find(m => m.unlocks.Contains(application) || m.branches.Any(b => b.unlocks.Contains(application)));
            return toCheck != null? toCheck.GetCost(owner.universe):0;
        }

        /// <summary>
        /// Built lazily once and shared by every instance.
        /// </summary>
        public CheckSum GetChecksumObject()
        {
            if (checksum == null)
            {
                checksum = new CheckSum();
                checksum.AddField(this, "activeResearch");
                checksum.AddMethod(this, "CS_CompletedResearch");
                checksum.AddMethod(this, "CS_StockPoints");
                checksum.AddMethod(this, "CS_KnownApplications");
            }
            return checksum;
        }

        /// <summary>
        /// Truncates fractional points, so differences under one point do not change the value.
        /// </summary>
        public int CS_StockPoints()
        {
            return (int)this.stockPoints;
        }

        /// <summary>
        /// Sums dataIDs, so the order does not matter and a repeated future tech adds its ID once
        /// per completion.
        /// </summary>
        public int CS_CompletedResearch()
        {
            int value = 0;
            foreach (var tech in this.completedResearch)
                value += tech.dataID;
            return value;
        }

        public int CS_KnownApplications()
        {
            int value = 0;
            foreach (var app in this.knownApplications)
            {
                // Null entries add nothing.
                if (app == null)
                {
                    continue;
                }
                value += app.dataID;
            }
            return value;
        }

        /// <summary>
        /// There are no nested checksum objects.
        /// </summary>
        public List<IChecksum> GetSubChecksums()
        {
            return null;
        }

        /// <summary>
        /// Requires a non-null owner.
        /// </summary>
        public string GetChecksumName()
        {
            return this.owner.Name + " ResearchComponent";
        }

        /// <summary>
        /// The constructor calls this last so starting techs are not reported as recent.
        /// </summary>
        internal void ClearRecentDiscoveries()
        {
            this.latestDiscoveries.Clear();
        }

        #endregion
    }
}
