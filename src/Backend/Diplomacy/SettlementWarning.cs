/*
 * Breakable deal item with no parameter, allowed once per deal; it is not offered while at war or
 * while the relationship already has an active settlement warning for its owner.
 */
using System.Collections.Generic;
using System.Linq;

namespace Backend.Diplomacy
{
    [GameData]
    public class SettlementWarning : DealItem
    {
        public SettlementWarning()
        {
            itemName = "DEAL_ITEM_SETTLEMENT_WARNING";
            description = "DEAL_ITEM_SETTLEMENT_WARNING_DESCRIPTION";
            icon = "assets/icons/deals/SettlementWarning.png";
            isUniqueInDeal = true;
            promiseBreakValue = 0.6f;
            promiseKeepValue = 0.2f;
            Length = -1;
            isBreakable = true;
        }

        /// <summary>
        /// Always -1, since the item carries no parameter.
        /// </summary>
        public override int GetParameter()
        {
            return -1;
        }

        public override string GetParameterLegend()
        {
            return string.Empty;
        }

        /// <summary>
        /// The parameter is ignored; the item stores no value.
        /// </summary>
        public override void SetParameter(int parameter)
        {
        }

        public override List<string> GetUnavailableReasons(Relationship relationship)
        {
            var unavailableReasons = base.GetUnavailableReasons(relationship);

            // at war
            if (relationship.isAtWar) unavailableReasons.Add(UNAVAILABLE_AT_WAR);

            // already has settlement warning
            var settlementWarning = relationship.GetActiveDealItems<SettlementWarning>(relationship.owner.id).FirstOrDefault();
            // Any single active warning found for the relationship owner is enough to block
            // another one.
            if (settlementWarning != null) unavailableReasons.Add(UNAVAILABLE_ALREADY_HAS_DEAL);

            return unavailableReasons;
        }
    }
} // namespace
