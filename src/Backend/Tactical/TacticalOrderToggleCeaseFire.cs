/*
 * A squadron order that, on entry, flips the ceaseFire flag on every ship in the squadron and
 * completes on its first Run; entering it twice restores the original flags.
 */
namespace Backend.Tactical
{

	[GameData]
	public class TacticalOrderToggleCeaseFire : TacticalSquadronOrder
	{
		public TacticalOrderToggleCeaseFire()
		{
		}

		public TacticalOrderToggleCeaseFire(TacticalSquadron squadron) : base(squadron)
		{
		}

		public override bool IsFreeToEngage()
		{
			return true;
		}

		public override void OnEnter()
		{
			foreach (TacticalShip ship in squadron.ships)
			{
				// Each ship is flipped on its own, so a squadron with mixed flags stays mixed,
				// just inverted.
				ship.ceaseFire = !ship.ceaseFire;
			}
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
