/*
 * A squadron order that sets the squadron's minimum or maximum engagement range when entered,
 * leaving the other bound as it was. The change is skipped when the lead ship's hull is unarmed,
 * and Run reports completion at once.
 */
namespace Backend.Tactical
{

	[GameData]
	public class TacticalOrderAttackRange : TacticalSquadronOrder
	{
		public enum Type
		{
			MINIMUM,
			MAXIMUM
		}

		public float range;

		public Type type;

		public TacticalOrderAttackRange()
		{
		}

		/// <summary>
		/// Leaves the squadron null, so one must be assigned before OnEnter dereferences it.
		/// </summary>
		public TacticalOrderAttackRange(float range, Type type) : this(null, range, type)
		{
		}

		public TacticalOrderAttackRange(TacticalSquadron squadron, float range, Type type) : base(squadron)
		{
			this.range = range;
			this.type = type;
		}

		public override bool IsFreeToEngage()
		{
			return true;
		}

		public override void OnEnter()
		{
			// Only the lead ship's hull is checked, not the other ships in the squadron.
			if (squadron.leadShip.blueprint.hull.isUnarmed)
			{
				return;
			}
			if (type == Type.MINIMUM)
			{
				squadron.minRange = range;
			}
			else
			{
				squadron.maxRange = range;
			}
		}

		public override bool IsUnique()
		{
			return true;
		}

		public override bool Run(float deltaTime)
		{
			return true;
		}

		public override bool IsPriorityOrder()
		{
			return true;
		}
	}
}
