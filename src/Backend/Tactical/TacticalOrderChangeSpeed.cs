/*
 * A squadron order that sets every ship's currentSpeed to targetSpeed when entered, after first
 * taking the squadron out of the admiral's coordinated-move list if it is in one. Run then
 * completes at once.
 */
namespace Backend.Tactical
{

	[GameData]
	public class TacticalOrderChangeSpeed : TacticalSquadronOrder
	{
		/// <summary>
		/// Defaults to 1 when the parameterless constructor is used.
		/// </summary>
		public float targetSpeed = 1;

		public TacticalOrderChangeSpeed()
		{
		}

		/// <summary>
		/// Does not set a squadron, so one must be assigned before OnEnter.
		/// </summary>
		public TacticalOrderChangeSpeed(float speedPower)
		{
			targetSpeed = speedPower;
		}

		public TacticalOrderChangeSpeed(TacticalSquadron squadron, float targetSpeed) : base(squadron)
		{
			this.targetSpeed = targetSpeed;
		}

		public override bool IsFreeToEngage()
		{
			return true;
		}

		public override void OnEnter()
		{
			if (squadron.onCoordinatedMove)
			{
				squadron.taskforce.admiral.RemoveFromCoordinatedList(squadron);
			}
			foreach (TacticalShip ship in squadron.ships)
			{
				ship.currentSpeed = targetSpeed;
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

		public override bool IsUnique()
		{
			return true;
		}
	}
}
