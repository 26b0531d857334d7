/*
 * Tracks one build queue entry: the item being built and the production points put toward it. The
 * Buildable property stores the item in a field matching its concrete type and records which one
 * in itemType, so the getter can return it as IBuildable. ApplyProduction accumulates points up to
 * the cost reported by the producing colony and hands back any overflow. Buying marks the item
 * finished regardless of the stockpile. The ETA and progress methods derive their figures from the
 * stockpile, the colony's cost for the item and its per-turn production.
 */
using System;
using Backend.Fleets;
using UnityEngine;
using System.Linq;
using Backend.Galaxy;
using Backend.Diplomacy;
using Backend.Notifications;
using Backend.Core;


namespace Backend.Settlements
{
    [GameDataAttribute]
    public class QueueItem
    {
        public QueueItem()
        { }

        /// <summary>
        /// A null item is logged as an error but still assigned.
        /// </summary>
        public QueueItem(IBuildable newItem)
        {
            if (newItem == null)
                Debug.LogError("Building null Item! This is ilegal!");
            Buildable = newItem;
        }

        public enum ItemType
        {
            Null,
            Project,
            Structure,
            ShipBlueprint,
            ShipGroup,
            ShipWithRace
        }

        ColonyProject colonyProject;
        ColonyStructureType colonyStructureType;
        ShipBlueprint blueprint;
        ShipMassProductionItem shipGroup;
        /// <summary>
        /// Selects which typed field the Buildable getter returns. It starts at Null, so a fresh
        /// QueueItem reports no item.
        /// </summary>
        ItemType itemType;
        float productionStockpile;
        bool isBought;
        ShipRaceProductionItem shipRace;

        public IBuildable Buildable
        {
            get
            {
                switch (itemType)
                {
                    case ItemType.Project:     return colonyProject;
                    case ItemType.Structure:   return colonyStructureType;
                    case ItemType.ShipBlueprint: return blueprint;
                    case ItemType.ShipGroup: return shipGroup;
                    case ItemType.ShipWithRace: return shipRace;
                    default:
                        return null;
                }
            }

            set
            {
                colonyProject        = null;
                colonyStructureType  = null;
                blueprint            = null;

                // The type tests run in this order, and a value that matches none of them leaves
                // itemType as it was.
                if (value is ColonyProject)
                {
                    colonyProject = value as ColonyProject;
                    itemType = ItemType.Project;
                }
                else
                    if (value is ColonyStructureType)
                    {
                        colonyStructureType = value as ColonyStructureType;
                        itemType = ItemType.Structure;
                    }
                    else
                        if (value is ShipBlueprint)
                        {
                            blueprint = value as ShipBlueprint;
                            itemType = ItemType.ShipBlueprint;
                        }
                        else
                            if (value is ShipMassProductionItem)
                            {
                                shipGroup = value as ShipMassProductionItem;
                                itemType = ItemType.ShipGroup;
                            }
                            else
                                if (value is ShipRaceProductionItem)
                                {
                                    shipRace = value as ShipRaceProductionItem;
                                    itemType = ItemType.ShipWithRace;
                                }

            }
        }

        public bool IsBought
        {
            get
            {
                return isBought;
            }
        }

        public float Stockpile    { get { return productionStockpile; } }

        /// <summary>
        /// A bought item consumes nothing and returns all points as excess. Otherwise the stockpile
        /// is capped at the cost and the overflow is returned: cost 100, stockpile 80 and 30 points
        /// give excess 10 and stockpile 100.
        /// </summary>
        public float ApplyProduction(float productionPoints, Colony producerColony)
        {
            if (isBought)
                return productionPoints;

            float localExcess = Math.Max(0.0f, productionStockpile + productionPoints - producerColony.GetProductionCost(Buildable));

            productionStockpile += productionPoints;

            if (localExcess > 0.0f)
                productionStockpile = producerColony.GetProductionCost(Buildable);

            return localExcess;
        }

        public void BuyProduction(Colony producerColony)
        {
            isBought = true;
        }

        /// <summary>
        /// The cost is read from the producing colony on each call, so a change in that colony's
        /// cost can change whether the item counts as finished.
        /// </summary>
        public bool IsFinished(Colony producerColony)
        {
            return isBought || ((productionStockpile >= producerColony.GetProductionCost(Buildable)));
        }

        /// <summary>
        /// Adds the colony's accumulated points to the stockpile, caps the sum at the cost, then
        /// divides the remainder by per-turn production. Example: cost 100, stockpile 20,
        /// accumulated 10 and 25 per turn give ceil(70/25) = 3. A bought item gives 1, a zero-cost
        /// item gives 0, and any other case gives at least 1.
        /// </summary>
        public int GetProductionETA(Colony producerColony)
        {
            if (isBought)
                return 1;

            float prodPoints    = producerColony.GetProductionCost(Buildable);

            if (prodPoints == 0)
                return 0;

            float totalStockpile = Math.Min(productionStockpile + producerColony.AccumProductionPoints, prodPoints);

            return Math.Max(1, (int)Math.Ceiling((prodPoints - totalStockpile)/ producerColony.GetProductionPoints()));
        }

        /// <summary>
        /// Retrieves the ETA for display; returns 0 when the producer colony has no production.
        /// </summary>
        /// <param name="producerColony">The colony producing the item</param>
        /// <returns>Turns until item completion</returns>
        public int GetProductionETADisplay(Colony producerColony)
        {
            if (isBought)
                return 1;

            // Unlike GetProductionETA, this method returns 0 when the colony produces nothing, so
            // the division below only runs with positive production.
            if (producerColony.GetProductionPoints() > 0)
            {
                float prodPoints = producerColony.GetProductionCost(Buildable);

                if (prodPoints == 0)
                    return 0;

                float totalStockpile = Math.Min(productionStockpile + producerColony.AccumProductionPoints, prodPoints);

                return Math.Max(1, (int)Math.Ceiling((prodPoints - totalStockpile) / producerColony.GetProductionPoints()));
            }
            else
                return 0;
        }

        public float GetCurrentProductionProgress(Colony producerColony)
        {
            float prodPoints = producerColony.GetProductionCost(Buildable);
            // The zero-cost check comes before the bought check, so a bought zero-cost item
            // reports 0 rather than 1.
            if (prodPoints == 0)
                return 0.0f;

            if (isBought)
                return 1.0f;

            return productionStockpile / prodPoints;
        }

        public float GetFutureProductionProgress(Colony producerColony)
        {
            float prodPoints = producerColony.GetProductionCost(Buildable);
            if (prodPoints == 0)
                return 0.0f;

            if (isBought)
                return 1.0f;

            // Adds one turn of production without capping, so the result can exceed 1: stockpile
            // 90, 20 per turn and cost 100 give 1.1.
            return (productionStockpile + producerColony.GetProductionPoints()) / prodPoints;
        }
    }
}
