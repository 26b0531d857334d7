/*
 * Deal item without a parameter: GetParameter always returns -1, SetParameter ignores its input
 * and ToString returns a fixed label; unlike the other deal items shown it sets isUniqueInSide.
 */
namespace Backend.Diplomacy
{
    [GameData]
    public class ShareSurveillance : DealItem
    {
        public ShareSurveillance()
        {
            itemName = "DEAL_ITEM_SHARE_SURVEILLANCE";
            description = "DEAL_ITEM_SHARE_SURVEILLANCE_DESCRIPTION";
            icon = "assets/icons/deals/credits_icon.png";
            isUniqueInSide = true;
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
            return "Share Surveillance";
        }
    }
}
