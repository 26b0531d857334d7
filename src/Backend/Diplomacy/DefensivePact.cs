/*
 * Deal item for a defensive pact, shown as "Alliance". It is symmetric, unique in a deal,
 * breakable and has a Length of -1, and it needs AcceptEmbassy and NonAggressionPact as parent
 * items. Applying it runs the base effect and then counts a MAKE_ALLY achievement event for each
 * side. Breaking it runs the base handling and then makes the from side's relationship recompute
 * its open-borders state.
 */
using System.Collections.Generic;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;

namespace Backend.Diplomacy
{
    [GameData]
    public class DefensivePact : DealItem
    {
        public DefensivePact()
        {
            itemName = "DEAL_ITEM_DEFENSIVE_PACT";
            description = "DEAL_ITEM_DEFENSIVE_PACT_DESCRIPTION";
            icon = "assets/icons/deals/DefensivePact.png";
            isSymmetric = true;
            isUniqueInDeal = true;
            forbidsAttacking = true;
            // Length is -1 here, while OffensivePact uses 0.
            Length = -1;
            promiseBreakValue = 0.5f;
            promiseKeepValue = 0.2f;
            isBreakable = true;
            relevanceOnDeal = 0.85f;
        }

        public override string GetParameterLegend()
        {
            return string.Empty;
        }

        public override int GetParameter()
        {
            return -1;
        }

        public override void SetParameter(int parameter)
        {
        }

        public override string ToString()
        {
            return "Alliance";
        }

        public override IEnumerable<System.Type> GetParentDealItemType()
        {
            // Deal item types this pact depends on: an accepted embassy and a non-aggression pact.
            return new System.Type[] {typeof (AcceptEmbassy), typeof(NonAggressionPact)};
        }

        public override void OnItemBroken(MajorCivilization breaker)
        {
            base.OnItemBroken( breaker );

            // The two sides are found again from the stored fromID and toID, so the breaker can be
            // either one.
            MajorCivilization from = breaker.universe.GetCivilizationByID( fromID ) as MajorCivilization;
            MajorCivilization to = breaker.universe.GetCivilizationByID( toID ) as MajorCivilization;

            var relationship = from.GetRelationshipWith(to);
            if (relationship != null) {
                // Only from's relationship with to is refreshed, and only when it exists.
                relationship.RefreshHasOpenBorders();
            }
        }

        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to)
        {
            base.ApplyImmediateEffect( from, to );

            // Each side gets one MAKE_ALLY event, and a null side is skipped.
            if (from != null)
            {
                from.OnAchievementEvent(AchievementEventType.MAKE_ALLY, 1);
            }
            if (to != null)
            {
                to.OnAchievementEvent(AchievementEventType.MAKE_ALLY, 1);
            }
        }
    }
}
