/*
 * Defines the open-borders deal item. It is unique per side and breakable. It needs an existing
 * embassy, is refused when the two sides are allied, and names NonAggressionPact as its parent
 * type. Breaking it triggers fleet deportation between the two parties and refreshes the
 * open-borders state of their relationship.
 */
using System;
using System.Collections.Generic;
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Espionage;

namespace Backend.Diplomacy {
    ///<summary>
    /// The open borders deal item
    /// </summary>
    [GameData]
    public class OpenBorders : DealItem {

        public OpenBorders() {
            itemName = "DEAL_ITEM_OPEN_BORDERS";
            description = "DEAL_ITEM_OPEN_BORDERS_DESCRIPTION";
            icon = "assets/icons/deals/OpenBorders.png";

            isUniqueInSide = true;
            isBreakable = true;
            Length = -1;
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
            return "Open Borders";
        }

        /// <inheritdoc />
        public override List<string> GetUnavailableReasons( Relationship relationship ) {
            List<string> reasons = base.GetUnavailableReasons(relationship);
            // An embassy must already exist in this relationship before borders can be opened.
            if(!relationship.HasAcceptEmbassy()) {
                reasons.Add(UNAVAILABLE_NO_EMBASSY);
            }
            if (relationship.IsAllied) {
                // An alliance produces the "already has defensive pact" reason, so open borders
                // are not offered between allied civilizations.
                reasons.Add(UNAVAILABLE_ALREADY_HAS_DEFENSIVE_PACT);
            }
            return reasons;
        }

        public override IEnumerable<Type> GetParentDealItemType()
        {
            return new Type[] { typeof(NonAggressionPact) };
        }

        /// <inheritdoc />
        public override void OnItemBroken(MajorCivilization breaker) {
            base.OnItemBroken(breaker);
            // The two civilizations come from the stored fromID and toID, not from breaker;
            // breaker only supplies the universe to look them up in.
            MajorCivilization otherCiv = breaker.universe.GetCivilizationByID(fromID) as MajorCivilization;
            MajorCivilization breakingCiv = breaker.universe.GetCivilizationByID(toID) as MajorCivilization;
            // The fromID civilization's DeportAllFleetsFrom is called with the toID civilization.
            otherCiv.DeportAllFleetsFrom( breakingCiv );
            Relationship myRelationint = otherCiv.GetRelationshipWith(breakingCiv);
            // The relationship may be missing, so the open-borders flag is refreshed only when one
            // exists.
            if(myRelationint!=null) {
                myRelationint.RefreshHasOpenBorders();
            }
        }
    }
}
