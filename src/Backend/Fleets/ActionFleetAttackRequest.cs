using Backend.Core;
using UnityEngine;

namespace Backend.Fleets
{
	[GameDataAttribute]
	public class ActionFleetAttackRequest : GameAction
	{
		public int fleetID = -1;
		public int targetFleet;
		public int AILockID; //Used by the AI so the strategy can lock to these actions to ensure these messages are emitted
		public TacticalProfile tacticalProfile;

		public ActionFleetAttackRequest()
		{
		}

		public ActionFleetAttackRequest(Fleet fleet, Fleet targetFleet, int AILockID, TacticalProfile tacticalProfile) :
			base(ActionType.AttackFleetRequest)
		{
			// On a null fleet, fields keep their defaults (fleetID -1) and the request is still
			// built.
			if (fleet == null)
			{
				Debug.LogError("Can't attack with a null fleet!");
				return;
			}
			this.fleetID = fleet.ID;
			this.targetFleet = targetFleet == null ? -1 : targetFleet.ID;
			this.AILockID = AILockID;
			this.tacticalProfile = tacticalProfile;
		}
	}
}
