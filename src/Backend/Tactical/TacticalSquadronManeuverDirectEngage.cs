/*
 * Each Execute steers the squadron's lead ship toward a point a quarter unit from the target's
 * lead ship, offset by a quarter-turn yaw from that ship's rotation, and reports finished once the
 * two lead ships are no farther apart than the squadron's minRange.
 */
using UnityEngine;
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameDataAttribute]
    public class TacticalSquadronManeuverDirectEngage : TacticalSquadronManeuver
    {
        public float PROXIMITY_DISTANCE = 4;

        public TacticalSquadronManeuverDirectEngage()
            : base()
        {
        }

        public TacticalSquadronManeuverDirectEngage(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        { }

        public override bool Execute(float deltaTime)
        {
            // The squadron's minRange overwrites this field on every call, so the distance test
            // below never uses the initial value of 4.
            PROXIMITY_DISTANCE = squadron.minRange;

            TacticalShip leadShip = squadron.leadShip;
            TacticalShip otherLeadShip = target.leadShip;

            Vec3 relPos = otherLeadShip.position - leadShip.position;
            float dist = relPos.Length();

            if (dist > PROXIMITY_DISTANCE)
            {
                // Destiny is reissued every frame while out of range, so the aim point follows the
                // target as it moves and turns.
                leadShip.SetDestiny(otherLeadShip.position + ((otherLeadShip.rotation + new Rot2(Mathf.PI * 0.5f, 0.0f)).Direction() * 0.25f));
            }
            else
            {
                finishExecute = true;
            }
            return finishExecute;
        }
    }
}
