/*
 * Moves a squadron by steering its lead ship toward a destination every tick. On entry the
 * destination is clamped to the battlefield's radius. The order ends on arrival, when a time limit
 * runs out, when finishOrder is set, or when it chains into the next queued user move. On exit,
 * squadrons in a coordinated move report to the admiral.
 */
namespace Backend.Tactical
{
	using GameCore.Utils;

	[GameData]
	public class TacticalOrderMove : TacticalSquadronOrder
	{
		public enum State
		{
			Approaching,
			Hold
		}

		public State state;

		public Vec3 destiny;

		/// <summary>
		/// A value of zero or less, with -1 as the default, means no time limit.
		/// </summary>
		public float orderDuration;

		public float timePased;

		/// <summary>
		/// When true, entering the order keeps the squadron in the admiral's coordinated list
		/// instead of removing it.
		/// </summary>
		public bool coordinatedMoveOrder;

		public TacticalOrderMove()
		{
		}

		public TacticalOrderMove(Vec3 destiny, float orderDuration = -1)
		{
			this.destiny = destiny;
			this.orderDuration = orderDuration;
			timePased = 0;
		}

		public TacticalOrderMove(TacticalSquadron squadron, Vec3 destiny, float orderDuration = -1) : base(squadron)
		{
			this.destiny = destiny;
			this.orderDuration = orderDuration;
			timePased = 0;
		}

		public TacticalOrderMove(TacticalSquadron squadron, Vec3 destiny, bool coordinatedMove) : base(squadron)
		{
			this.destiny = destiny;
			orderDuration = -1;
			timePased = 0;
			coordinatedMoveOrder = coordinatedMove;
		}

		public override void OnExit(bool orderOverride = false)
		{
			// An overridden order does not report completion to the admiral.
			if (!orderOverride && squadron.onCoordinatedMove)
			{
				squadron.taskforce.admiral.ReportMoveOrderComplete(squadron);
			}
		}

		public override void OnEnter()
		{
			squadron.isFreeToEngage = false;
			if (squadron.onCoordinatedMove && !coordinatedMoveOrder)
			{
				squadron.taskforce.admiral.RemoveFromCoordinatedList(squadron);
			}
			// Chooses the grid radius for the battle size plus a 12.5 margin and scales longer
			// destinations back along the same direction from the origin. With a limit of 112.5,
			// (300,0,0) becomes (112.5,0,0).
			float maxRadius = 0;
			if (squadron.battlefield.battleSize == Battlefield.BattleSize.Small)
			{
				maxRadius = Battlefield.TACTICAL_GRID_RADIO_SMALL;
			}
			else if (squadron.battlefield.battleSize == Battlefield.BattleSize.Medium)
			{
				maxRadius = Battlefield.TACTICAL_GRID_RADIO_MEDIUM;
			}
			else
			{
				maxRadius = Battlefield.TACTICAL_GRID_RADIO_BIG;
			}
			maxRadius += 12.5f;
			if (destiny.Length() > maxRadius)
			{
				destiny = destiny.Normal() * maxRadius;
			}
		}

		public override bool Run(float deltaTime)
		{
			// The lead ship's SetDestiny result, true within reach tolerance, is the default
			// completion signal.
			bool result = squadron.leadShip.SetDestiny(destiny);
			if (isUserOrder)
			{
				int countOfUserMoveOrders = squadron.GetCountOfUserMoveOrders();
				// With one queued user move, arrival also pushes a "destination reached"
				// notification. With more queued, coming within 9 units switches the lead ship to
				// the next order's destination and ends this order without that notification.
				if (countOfUserMoveOrders <= 1)
				{
					if (result)
					{
						squadron.battlefield.PushMessage(new MessageTacticalNotification("squadron_destination_reach", squadron.leadShip.blueprint.GetName(), string.Empty, squadron.ID));
					}
				}
				else
				{
					Vec3 vec = destiny - squadron.leadShip.position;
					if (vec.Length() < 9)
					{
						TacticalOrderMove nextUserMoveOrder = squadron.GetNextUserMoveOrder();
						if (nextUserMoveOrder != null)
						{
							squadron.leadShip.SetDestiny(nextUserMoveOrder.destiny);
							result = true;
						}
					}
				}
			}
			// Time only accumulates when a limit is set, and reaching it completes the order even
			// if the destination is not reached.
			if (orderDuration > 0)
			{
				timePased += deltaTime;
				if (timePased >= orderDuration)
				{
					result = true;
				}
			}
			if (finishOrder)
			{
				result = true;
			}
			return result;
		}

		public override bool IsFreeToEngage()
		{
			return true;
		}

		public override Vec3 GetFinalPosition()
		{
			return destiny;
		}

		public bool HasSameDestiny(TacticalOrderMove other)
		{
			// Compares squared distances from the origin, so (3,4,0) and (5,0,0), both 25, count
			// as the same destination.
			return destiny.LengthSq() == other.destiny.LengthSq();
		}
	}
}
