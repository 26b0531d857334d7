/*
 * Deal item for a one-time credit transfer of totalValue from one major civilization to another.
 * It is unique in a deal, the deal parameter reads and writes totalValue, availability is judged
 * against the giver's credits truncated to an integer, and the transfer itself happens in
 * ApplyImmediateEffect.
 */
using System.Collections.Generic;
using Backend;
using Backend.Civilizations;
using UnityEngine;

namespace Backend.Diplomacy 
{
    /// <summary>
    /// Represents an exchange of credits in the deal (one time payment)
    /// </summary>
    [GameData()]
    public class CreditsPayment : DealItem 
    {
        public int                 totalValue;

        public CreditsPayment() : base() 
        {
            itemName            =   "DEAL_ITEM_CREDITS_EXCHANGE";
            description         =   "DEAL_ITEM_CREDITS_EXCHANGE_DESCRIPTION";
            Length              =   0;
            isUniqueInDeal      =   true;
        }

        public CreditsPayment(int totalValue) : this() 
        {
            this.totalValue     =   totalValue;
        }

        /// <summary>
        /// Moves the amount without checking the balance; that check lives in
        /// GetUnavailableReasons.
        /// </summary>
        public override void ApplyImmediateEffect (MajorCivilization from, MajorCivilization to) 
        {
            from.billionCredits -= totalValue;
            to.billionCredits += totalValue;                       
        }

        public override void SetParameter(int parameter)
        {
            totalValue          =   parameter;
        }

        public override int GetParameter()
        {
            return totalValue;
        }

        public override string GetParameterLegend ()
        {
            return totalValue.ToString();
        }

        public override List<string> GetUnavailableReasons(Relationship relationship) 
        {
            List<string> r      =   base.GetUnavailableReasons(relationship);

            // A zero or negative balance and a balance below totalValue each add the
            // not-enough-credits message formatted with totalValue.
            if (CreditsPayment.GetAvailableQuantity(relationship.owner) <= 0)
                r.Add(string.Format(Localization.Get().GetText(UNAVAILABLE_NOT_ENOUGH_CREDITS), totalValue));

            if (CreditsPayment.GetAvailableQuantity(relationship.owner) < totalValue)
                r.Add(string.Format(Localization.Get().GetText(UNAVAILABLE_NOT_ENOUGH_CREDITS), totalValue));
            
            return r;
        }

        /// <summary>
        /// Whole credits only: 12.9 billion credits counts as 12.
        /// </summary>
        public static int GetAvailableQuantity(Civilization civilization) 
        {
            return (int) civilization.billionCredits; 
        }

        /// <summary>
        /// The whole amount counts as the item's immediate credit cost.
        /// </summary>
        public override float GetImmediateCreditCost() 
        {
            return totalValue;
        }

        public override string ToString()
        {
            return totalValue.ToString() + " BCs";
        }
    }
}
