/*
 * Starts a squadron's retreat in OnEnter and reports done on its first Run. It first leaves any
 * coordinated move. It then marks ships as Retreating in list order, skipping ships that cannot
 * retreat and stopping for all remaining ships once the battlefield reports retreat on cooldown.
 */
using Backend.Fleets;
using UnityEngine;

namespace Backend.Tactical
{
    [GameData]
	public class TacticalOrderRetreat : TacticalSquadronOrder
    {

        public TacticalOrderRetreat () {}

	    public override void OnEnter()
	    {
            if (squadron.onCoordinatedMove) {
                squadron.taskforce.admiral.RemoveFromCoordinatedList(squadron);
            }

	        for (int i = 0; i < squadron.ships.Count; ++i)
	        {
	            TacticalShip ship = squadron.ships [i];
	            if (ship.battlefield.IsRetreatOnCooldown()) {
	                break;
	            }
	            if (!ship.CanRetreat()) {
	                continue;
	            }
	            ship.AssignState(TacticalObject.State.Retreating);
	        }
	    }

	    public override bool Run(float deltaTime)
        {
            return true;
        }

        public override bool IsFreeToEngage ()
        {
			return false;
        }
    }
}
