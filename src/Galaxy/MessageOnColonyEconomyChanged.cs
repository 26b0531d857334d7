/*
 * Describes a change to the economy of the colony at a navigation node, recording a reason and,
 * for a moved worker, the work type left and the one entered.
 */
namespace Galaxy
{
	using Backend;
	using Backend.Galaxy;

	public class MessageOnColonyEconomyChanged : MessageOnSettlementChanged
	{
		public enum Reason {
			Unknown,
			WorkerMoved,
		}
		public Reason reason;
		public Backend.Settlements.Colony.WorkType from;
		public Backend.Settlements.Colony.WorkType to;

		public MessageOnColonyEconomyChanged(NavigationNode placement, Backend.Civilizations.Civilization changedBy, Reason reason = Reason.Unknown, 
			Backend.Settlements.Colony.WorkType from = Backend.Settlements.Colony.WorkType.None,
			Backend.Settlements.Colony.WorkType to = Backend.Settlements.Colony.WorkType.None ) : base (placement, changedBy)
		{
			this.from = from;
			this.to = to;
			this.reason = reason;

			// Both checks throw InvalidOperationException, so this message can only be built for a
			// node whose settlement is a Colony.
			if (placement.GetSettlement() == null)
			{
				throw new System.InvalidOperationException("This planet has no settlement: " + placement.Name);
			}

			if (!(placement.GetSettlement() is Backend.Settlements.Colony))
			{
				throw new System.InvalidOperationException("This planet has no settlement: " + placement.Name);
			}
		}
	}
}
