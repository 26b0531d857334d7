/*
 * Holds a civilization's research state for one technology: the accumulated progress, the chosen
 * branch, and cached unlock lists for the whole technology and for each of its branches. Progress
 * is capped at the technology's cost, and any excess is returned to the caller. A node also counts
 * as complete when the technology is the tree root or a starting technology, but never when it is
 * a future technology.
 */
using System.Collections.Generic;
using QiHe.Yaml.Grammar;

namespace Backend.Research
{
    [GameData]
    public class TreeNode
    {
        public Technology technology;
        public float progress;
        public TechApplication[] applications = new TechApplication[0];
        public Dictionary<int, TechApplication[]> branchesApplications = new Dictionary<int, TechApplication[]>();

        private Civilizations.Civilization owner;

        public int branch;

        public TreeNode()
        {
        }

        public TreeNode(Technology nodeTechnology, Civilizations.Civilization ownerCiv, int branch = -1)
        {
            owner = ownerCiv;
            technology = nodeTechnology;
            applications = technology.GetUnlocks(owner, -1, true, false);
            for (int i = 0; i < technology.branches.Count; i++)
            {
                // The cache keys run from 0 to one less than the number of branches, matching the
                // branch indices.
                branchesApplications.Add(i, technology.GetUnlocks(owner != null ? owner : null, i, true, false));
            }
            progress = 0;
            // The default of -1 means no branch is chosen, and GetApplications returns the
            // whole-technology list for it.
            this.branch = branch;
        }

        /// <summary>
        /// Stores at most the cost and returns the excess. For example, with a cost of 100 and
        /// progress of 90, adding 25 stores 100 and returns 15.
        /// </summary>
        public float AccumulateProgress(float researchPoints, Backend.Core.Universe universe)
        {
            float spilledPoints = (researchPoints + progress > technology.GetCost(universe)) ? researchPoints + progress - technology.GetCost(universe) : 0;
            progress += researchPoints - spilledPoints;
            return spilledPoints;
        }

        public bool IsComplete(Backend.Core.Universe universe)
        {
            // A future technology is never complete, even when its progress reaches the cost.
            return !technology.isFutureTech && (progress >= technology.GetCost(universe) || technology.isTechTreeRoot || technology.isStarting);
        }

        internal TechApplication[] GetApplications(int branchIndex)
        {
            // Falls back to the whole-technology list for -1, for an index past the last branch,
            // or for a technology with no branches.
            if (technology.branches.Count == 0 || branchIndex >= this.technology.branches.Count || branchIndex == -1)
                return applications;
            // The cache rebuild only runs when the key is missing. Branch keys that are already
            // cached are overwritten.
            if (!branchesApplications.ContainsKey(branchIndex))
            {
                applications = technology.GetUnlocks(owner, -1, true, false);
                for (int i = 0; i < technology.branches.Count; i++)
                {
                    branchesApplications[i] = technology.GetUnlocks(owner != null ? owner : null, i, true, false);
                }
                Backend.Core.Client.LogWarning("We changed the Tech Tree and the user was researching the tech node that now does something different, thus we have to regen the cache");
            }
            return branchesApplications[branchIndex];
        }
    }
}
