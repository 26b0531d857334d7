/*
 * Defines the share-star-charts deal item. It is a one-shot, once-per-side trade in which the
 * receiving civilization explores the giver's explored stars. It is unavailable when the owner has
 * no chart data to share. The localized reason then depends on whether the owner is the local
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Civilizations;
using UnityEngine;

namespace Backend.Diplomacy {
    ///<summary>
    /// The share star charts
    /// </summary>
    [GameData]
    public class ShareStarCharts : DealItem {
        public ShareStarCharts() {
            itemName = "DEAL_ITEM_SHARE_CHARTS";
            description = "DEAL_ITEM_SHARE_CHARTS_DESCRIPTION";
            Length = 0;
            isUniqueInSide = true;
        }

        ///<inheritdoc />
        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to) {
            // The direction matters: "to" gains exploration of the stars that "from" has already
            // explored.
            to.ExploreByShareCharts(from, from.ExploredStars);
        }

        /// <inheritdoc />
        public override List<string> GetUnavailableReasons( Relationship relationship ) {
            List<string> reasons = base.GetUnavailableReasons( relationship );
            if ( relationship.GetOwnerCharsDataToShare().Count( ) <= 0 ) {
                string reason = string.Empty;
                // The player-facing message names the target, while the AI message names the
                // owner.
                if ( relationship.universe.GetLocalCivID( ) == relationship.owner.ID ) {
                    reason = Localization.Get().GetText( "DEAL_ITEM_UNAVAILABLE_NO_KNOWN_PLANETS_TO_SHARE_PLAYER" );
                    reason = StringEnrichment.Format( reason, relationship.target.Name );
                } else {
                    reason = Localization.Get().GetText( "DEAL_ITEM_UNAVAILABLE_NO_KNOWN_PLANETS_TO_SHARE_AI" );
                    reason = StringEnrichment.Format( reason, relationship.owner.Name );
                }
                reasons.Add(reason);
            }
                return reasons;
        }
        
        ///<inheritdoc />
        public override string GetParameterLegend() {
            return string.Empty; ;
        }

        ///<inheritdoc />
        public override int GetParameter() {
            return -1; 
        }

        ///<inheritdoc />
        public override void SetParameter(int parameter) {
        }

        ///<inheritdoc />
        public override string ToString() {
            return "Share Charts";
        }
    }
}
