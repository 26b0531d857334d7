/*
 * Deal item for a credit payment repeated each turn, moving perTurnValue from giver to receiver in
 * ApplyPerTurnEffect. The per-turn amount is the deal parameter, the item is unique in a deal, and
 * availability depends on the owner's net per-turn credits from GetAvailableQuantity.
 */
using System.Collections.Generic;
using Backend;
using Backend.Civilizations;
using UnityEngine;

namespace Backend.Diplomacy 
{
    /// <summary>
    /// Represents a per turn payment
    /// </summary>
    [GameData()]
    public class LongTermPayment : DealItem 
    {
        public int                 perTurnValue;

        public LongTermPayment() : base() 
        {
            itemName            =   "DEAL_ITEM_CREDITS_PER_TURN";
            description         =   "DEAL_ITEM_CREDITS_PER_TURN_DESCRIPTION";
            icon                =   "assets/icons/deals/LongTermPayment.png";
            isUniqueInDeal      =   true;
        }

        public LongTermPayment(int perTurnValue) : this()
        {
            this.perTurnValue     =   perTurnValue;
        }

        public override void ApplyPerTurnEffect (MajorCivilization from, MajorCivilization to) 
        {
            // No balance check is made when the payment is applied.
            from.billionCredits -= perTurnValue;
            to.billionCredits += perTurnValue;
        }

        public override int GetParameter()
        {
            return perTurnValue;
        }

        public override void SetParameter(int parameter)
        {
            perTurnValue            =   parameter;
        }

        public override string GetParameterLegend ()
        {
            return perTurnValue.ToString();
        }

        public override List<string> GetUnavailableReasons(Relationship relationship) 
        {
            List<string> r      =   base.GetUnavailableReasons(relationship);

            // Unavailable when the owner's net per-turn credits are zero or less; the amount
            // offered is not compared.
            if (LongTermPayment.GetAvailableQuantity(relationship.owner) <= 0)
                r.Add(string.Format(Localization.Get().GetText(UNAVAILABLE_NOT_ENOUGH_FUNDS)));
            
            return r;
        }

        public static int GetAvailableQuantity(Civilization civ) 
        {
           // Sums raw income, diplomatic credits income, upkeep, diplomatic upkeep and blockade
           // income as returned, then truncates: a sum of 7.8 gives 7.
           return (int) (civ.CalculateRawIncome() + civ.diplomacy.GetCreditsIncome() + civ.CalculateUpKeep() + civ.diplomacy.GetCreditsUpkeep() + civ.CalculateIncomeFromBlockades());
        }

        public override string ToString()
        {
            return perTurnValue.ToString() + " BCs per turn";
        }
    }
}
