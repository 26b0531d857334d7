/*
 * Defines the deal item in which one civilization grants the other an embassy. It is
 * one-directional, since isSymmetric is false, and may appear only once per side of a deal. It is
 * breakable with set promise values. Its availability depends on the xeno-diplomacy achievement
 * and on the two sides not being at war. Its display name is built from the receiving
 * civilization's localized demonyms or race name.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Diplomacy {
    /// <summary>
    /// Allows one civilization to establish an embassy with the other faction on ANY planet.
    /// </summary>
    [GameData( order = 2 )]
    public class AcceptEmbassy : DealItem {

        public AcceptEmbassy() {
            itemName = "DEAL_ITEM_ACCEPT_EMBASSY";
            description = "DEAL_ITEM_ACCEPT_EMBASSY_DESCRIPTION";
            icon = "assets/icons/deals/AcceptEmbassy.png";

            // Asymmetric and unique per side, so each side of one deal can offer at most one
            // embassy, in its own direction.
            isSymmetric = false;
            isUniqueInDeal = false;
            isUniqueInSide = true;

            Length = -1;

            isBreakable = true;
            promiseBreakValue = 0.4f;
            promiseKeepValue = 0.2f;
        }
        
        /// <summary>
        /// Constructor that sets the owner and the target.
        /// </summary>
        /// <param name="from">Owner, the civilization granting us an embassy.</param>
        /// <param name="to">Target, the civilization accepting the embassy.</param>
        public AcceptEmbassy( Backend.Civilizations.MajorCivilization from, MajorCivilization to) : this() {
            // fromID is the granting civilization and toID is the one receiving the embassy.
            fromID = from.ID;
            toID = to.ID;            
        }

        /// <inheritdoc />
        public override void SetParameter(int parameter) {
        }

        /// <inheritdoc />
        public override int GetParameter() {
            return -1;
        }

        /// <inheritdoc />
        public override string GetParameterLegend() {
            return string.Empty;
        }

        /// <inheritdoc />
        public override List<string> GetUnavailableReasons(Relationship relationship) {
            List<string> reasons = base.GetUnavailableReasons(relationship);
            // The achievement check applies only when the granting civilization is this
            // relationship's owner, and it is the target civilization that must have the
            // achievement.
            if(fromID == relationship.owner.ID && !relationship.target.HasAchievement("techachievement_xeno_diplomacy")) {
                // Different wording is used when the granting side is the local player, which
                // points at the counterpart lacking the technology.
                if ( fromID == relationship.universe.GetLocalPlayerCivilizationID() ) {
                    reasons.Add(UNAVAILABLE_COUNTERPART_NO_XENO_DIPLOMACY);
                } else {
                    reasons.Add(UNAVAILABLE_NO_XENO_DIPLOMACY);
                }
            }
            if ( relationship.isAtWar ) {
                reasons.Add( UNAVAILABLE_AT_WAR );
            }
            return reasons;
        }

        /// <inheritdoc />
        public override string ToString() {
            return "Accept Embassy";
        }

        ///<inheritdoc />
        public override string GetDealItemName() {
            MajorCivilization toCiv = Client.GetUniverse().GetObject(toID) as MajorCivilization;
            string astr = "DEAL_ITEM_ACCEPT_RACE_EMBASSY";
            string finalstr = Localization.Get().GetText(astr);
            // Demonyms are used when at least one is available; otherwise the race name fills the
            // format.
            if(toCiv.race.GetLocalizatedDemonyms(null).Count>0) {
                finalstr = StringEnrichment.Format(finalstr, toCiv.race.GetLocalizatedDemonyms(null).ToArray());
            } else {
                finalstr = StringEnrichment.Format(finalstr, toCiv.race.Name);
            }
            return finalstr;
        }


        public override string GetBreakKey() {
            return "FE_BREAK_DEAL_ITEM_ACCEPT_EMBASSY";
        }
    }
}
