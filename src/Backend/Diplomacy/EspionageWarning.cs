/*
 * Deal item for an ongoing, breakable agreement with no parameter, whose record also carries a
 * count of discovered spies. It is unique in a deal, has Length -1, carries promise break and keep
 * weights, and becomes unavailable when the owner already has one active or the two sides are at
 * war.
 */
using System.Linq;
using System.Collections.Generic;
using Backend;
using UnityEngine;

namespace Backend.Diplomacy
{
    //An agreement to share the number of spies that you have found in your territory
    [GameData()]
    public class EspionageWarning :DealItem
    {
        public EspionageWarning(): base()
        {
            itemName                =   "DEAL_ITEM_ESPIONAGE_WARNING";
            description             =   "DEAL_ITEM_ESPIONAGE_WARNING_DESCRIPTION";
            icon                    =   "assets/icons/deals/EspionageWarning.png";
            isUniqueInDeal          =   true;  
            promiseBreakValue       =   0.6f;
            promiseKeepValue        =   0.2f;
            Length                  =   -1;
            isBreakable             =   true;
        }

        public override string GetParameterLegend()
        {
            return string.Empty;
        }

        /// <summary>
        /// Fixed at -1; SetParameter ignores input and the legend is empty, so the item carries no
        /// amount.
        /// </summary>
        public override int GetParameter()
        {
            return -1;
        }

        public override void SetParameter(int parameter)
        {
            //No reason to set a value on an unique item
            return;
        }

        public override List<string> GetUnavailableReasons(Relationship relationship) 
        {
            List<string> r = base.GetUnavailableReasons(relationship);     

            // Looks only for active items of this type held under the relationship owner's ID.
            EspionageWarning dealItem = relationship.GetActiveDealItems<EspionageWarning>(relationship.owner.id).FirstOrDefault<EspionageWarning>();
            if (dealItem != null) 
            {
                r.Add(DealItem.UNAVAILABLE_ALREADY_HAS_DEAL);
            }

            if (relationship.IsAtWar) 
            {
                r.Add(DealItem.UNAVAILABLE_AT_WAR);
            }

            return r;
        }

        // The default value is 1 as this should always have at least 1 spy.
        public void SetSpiesDiscoverdCount(int spiesDiscoveredCount) 
        {
            this.spiesDiscoveredCount = spiesDiscoveredCount;
        }

        public int GetSpiesDiscoveredCount() 
        {
            return spiesDiscoveredCount;
        }

        /// <summary>
        /// Starts at 1; SetSpiesDiscoverdCount overwrites it with any value, including zero or
        /// negative ones.
        /// </summary>
        private int spiesDiscoveredCount = 1;
    }
}
