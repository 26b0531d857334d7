/*
 * Moves a squadron's lead ship to a fixed point and then holds there while enemies stay in weapon
 * range. state starts at Approaching, the enum's default value. Once the ship is within 3 units,
 * Run switches to Stay, and from the next tick the order finishes as soon as the weapons officer
 * finds no enemy in range.
 */
using Backend.Fleets;
using UnityEngine;
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    public class TacticalOrderMoveAndStay : TacticalSquadronOrder
    {
        public enum State
        {
            Approaching,
            Stay
        }

        public Vec3 currentDestiny;
        public State state;
        public float timePased;

        public TacticalOrderMoveAndStay() { }

        public TacticalOrderMoveAndStay(TacticalSquadron squadron, Vec3 destiny) : base(squadron) 
        {
            currentDestiny = destiny;
        }

        public override bool Run(float deltaTime)
        {
            if (state == State.Stay)
            {
                bool finish = false;
                TacticalShip enemyInRange = squadron.leadShip.captain.weaponsOfficer.GetAnyEnemyAtRange();
                if (enemyInRange == null)
                {
                    finish = true;
                }
                return finish;
            }

            // The destination is reissued on every approach tick; the tick that switches to Stay
            // still returns false.
            squadron.leadShip.SetDestiny(currentDestiny);
            float distance = (currentDestiny - squadron.leadShip.position).Length();
            if (distance <= 3f && state == State.Approaching)
            {
                state = State.Stay;
            }
            return false;
        }

        public override bool IsFreeToEngage()
        {
            return true;
        }

        public override Vec3 GetFinalPosition()
        {
            return currentDestiny;
        }
    }
}
