/*
 * A tradeable resource type name with min and max bounds.
 */
namespace Backend.Galaxy {
    public struct TradeableResourceDeposit {
        public string tradeableResourceType;
        public int min;
        public int max;
    }
}
