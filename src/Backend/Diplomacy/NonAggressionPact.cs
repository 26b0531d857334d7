/*
 * Defines the non-aggression pact deal item. It is symmetric, unique in a deal and open-ended, and
 * its forbidsAttacking flag blocks attacks while it holds. It is unavailable during war. It lists
 * AcceptEmbassy as its parent item type.
 */
using System;
using System.Collections.Generic;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Diplomacy {

    /// <summary>
    /// Non aggresion pact deal item. disables one to declare war against the target.
    /// </summary>
    [GameData]
    public class NonAggressionPact : DealItem {

        public NonAggressionPact() {
            itemName = "DEAL_ITEM_NON_AGGRESSION_PACT";
            description = "DEAL_ITEM_NON_AGGRESSION_PACT_DESCRIPTION";
            icon = "assets/icons/deals/NonAggressionPact.png";
            isSymmetric = true;
            isUniqueInDeal = true;
            // This flag is what stops the parties from attacking; the rest of the settings only
            // shape how the deal is offered and valued.
            forbidsAttacking = true;
            Length = -1;
            promiseBreakValue = 0.7f;
            promiseKeepValue = 0.2f;
            isBreakable = true;
        }
        
        ///<inheritdoc />
        public override string GetParameterLegend() {
            return string.Empty;
        }

        ///<inheritdoc />
        public override int GetParameter() {
            return -1;
        }

        ///<inheritdoc />
        public override void SetParameter(int parameter) {
        }

        /// <inheritdoc />
        public override List<string> GetUnavailableReasons( Relationship relationship ) {
            List<string> reasons = base.GetUnavailableReasons(relationship);
            if ( relationship.IsAtWar ) {
                reasons.Add( UNAVAILABLE_AT_WAR );
            }
            return reasons;
        }

        ///<inheritdoc />
        public override string ToString() {
            return "Non-Aggression Pact";
        }

        public override IEnumerable<Type> GetParentDealItemType()
        {
            // The parent type names the item this one is layered on; here that is an embassy.
            return new Type[] { typeof(AcceptEmbassy) };
        }
    }
}
