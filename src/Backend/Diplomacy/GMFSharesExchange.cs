/*
 * Deal item that hands over a number of GMF shares once, through the giver's interstellar stock
 * exchange. The amount is the deal parameter, the item is unique in a deal, and it becomes
 * unavailable when the owner holds no shares.
 */
using System.Collections.Generic;
using Backend;
using Backend.Civilizations;
using Backend.Diplomacy;

namespace Backend.Diplomacy
{
    [GameData(order=2)]
    public class GMFSharesExchange : DealItem
    {
        public int amount;

        public GMFSharesExchange() : base()
        {
            itemName            =   "DEAL_ITEM_GMF_SHARES_EXCHANGE";
            description         =   "DEAL_ITEM_GMF_SHARES_EXCHANGE_DESCRIPTION";
            icon                =   "assets/icons/deals/LongTermPayment.png";
            Length              =   0;
            isUniqueInDeal      =   true;
        }

        public GMFSharesExchange(int amount) : this()
        {
            this.amount         =   amount;
        }

        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to)
        {
            // Share bookkeeping for both sides is left to GiveShares on the giver's exchange.
            from.GetInterstellarStockExchange().GiveShares(amount, to);
        }

        public override int GetParameter()
        {
            return amount;
        }

        public override void SetParameter(int parameter)
        {
            this.amount         =   parameter;
        }

        public override string GetParameterLegend()
        {
            return amount.ToString();
        }

        public override List<string> GetUnavailableReasons(Relationship relationship)
        {
            List<string> r      =   base.GetUnavailableReasons(relationship);

            // Only checks that at least one share is held, not that amount shares are.
            if (GetAvailableQuantity(relationship.owner) < 1)
                r.Add(UNAVAILABLE_NO_GMF_SHARES);

            return r;
        }

        public static int GetAvailableQuantity(Civilization civilization)
        {
            // Assumes a MajorCivilization; for any other civilization the cast yields null and the
            // member access throws.
            return (civilization as MajorCivilization).GetInterstellarStockExchange().gmfShares;
        }

        public override string ToString()
        {
            return string.Format("{0} x {1}", Localization.Get().GetText("DEAL_ITEM_GMF_SHARE"), amount);
        }
    }
}
