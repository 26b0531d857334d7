/*
 * Holds per-colony production request lists and a budget that pairs a limit with a used count for
 * each production tag. ColonyRequests groups one colony's candidate requests with the one chosen,
 * while ProductionBudget counts how many items of each tag have been taken against its limit. The
 * budget's getters insert a zero entry for a tag they have not seen, so reading can grow the
 * dictionaries. ClearUsed resets the counts without touching the limits.
 */
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Settlements;
using Backend.Diplomacy;
using Backend.Galaxy;
using Backend.Core;
using Backend.Notifications;

namespace AI
{
    [GameDataAttribute]
    public class ColonyRequests
    {
        public Colony colony;
        public List<ProductionRequest> requests = new List<ProductionRequest>();
        /// <summary>
        /// Defaults to null, and nothing here requires it to be one of the entries in requests.
        /// </summary>
        public ProductionRequest selected;
    }

    [GameDataAttribute]
    public class ProductionBudget
    {
        protected Dictionary<ProductionTag, int> limit = new Dictionary<ProductionTag, int>();
        protected Dictionary<ProductionTag, int> used = new Dictionary<ProductionTag, int>();

        /// <summary>
        /// Returns the live key collection of limit, which also holds any tag that GetLimit
        /// inserted with a zero value.
        /// </summary>
        public IEnumerable<ProductionTag> GetTags() { return limit.Keys; }

        /// <summary>
        /// A tag that has never been counted reads as 0 and is added to used with that value.
        /// </summary>
        public int GetUsed(ProductionTag tag)
        {
            if (!used.ContainsKey(tag))
                used.Add(tag, 0);
            return used[tag];
        }

        public int GetLimit(ProductionTag tag)
        {
            if (!limit.ContainsKey(tag))
                limit.Add(tag, 0);
            return limit[tag];
        }

        public void SetLimit(ProductionTag tag, int value)
        {
            limit[tag] = value;
        }

        /// <summary>
        /// The first increment of an unseen tag stores 1 directly; nothing here compares used
        /// against the limit.
        /// </summary>
        public void IncrementUsed(ProductionTag tag)
        {
            if (!used.ContainsKey(tag))
                used.Add(tag, 1);
            else
                used[tag]++;
        }

        /// <summary>
        /// Copies only the six listed tags, and tags outside them keep their current limit here.
        /// Reading through pb.GetLimit adds a zero entry to pb for any of the six that pb lacks.
        /// </summary>
        public void CopyLimitsFrom(ProductionBudget pb)
        {
            limit[ProductionTag.WarShip] = pb.GetLimit(ProductionTag.WarShip);
            limit[ProductionTag.ColonyShip] = pb.GetLimit(ProductionTag.ColonyShip);
            limit[ProductionTag.Structure] = pb.GetLimit(ProductionTag.Structure);
            limit[ProductionTag.Exploration] = pb.GetLimit(ProductionTag.Exploration);
            limit[ProductionTag.Invasion] = pb.GetLimit(ProductionTag.Invasion);
            limit[ProductionTag.Factories] = pb.GetLimit(ProductionTag.Factories);
        }

        /// <summary>
        /// Zeroes the counts of the six listed tags and leaves every limit unchanged.
        /// </summary>
        public void ClearUsed()
        {
            used[ProductionTag.WarShip] = 0;
            used[ProductionTag.ColonyShip] = 0;
            used[ProductionTag.Structure] = 0;
            used[ProductionTag.Exploration] = 0;
            used[ProductionTag.Invasion] = 0;
            used[ProductionTag.Factories] = 0;
        }

        public void SetLimits(int warship, int colonyship, int structure, int exploration, int invasion, int factories)
        {
            limit[ProductionTag.WarShip] = warship;
            limit[ProductionTag.ColonyShip] = colonyship;
            limit[ProductionTag.Structure] = structure;
            limit[ProductionTag.Exploration] = exploration;
            limit[ProductionTag.Invasion] = invasion;
            limit[ProductionTag.Factories] = factories;
        }
    }
}
