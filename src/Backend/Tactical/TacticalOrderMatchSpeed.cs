/*
 * A squadron order with no effect of its own: it is built with a null squadron and completes on
 * its first Run.
 */
namespace Backend.Tactical
{

	[GameData]
	public class TacticalOrderMatchSpeed : TacticalSquadronOrder
	{
		public TacticalOrderMatchSpeed() : base(null)
		{
		}

		public override bool IsFreeToEngage()
		{
			return true;
		}

		public override bool Run(float deltaTime)
		{
			return true;
		}
	}
}
