using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    /// <summary>
    /// Stops the squadron leader and keeps it facing the target on the horizontal plane.
    /// The maneuver finishes when the target gets beyond the squadron max range.
    /// </summary>
    public class TacticalSquadronManeuverStaticFrontalSupportFire : TacticalSquadronManeuver
    {
        public TacticalSquadronManeuverStaticFrontalSupportFire() { }

        public TacticalSquadronManeuverStaticFrontalSupportFire(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target) { }

        public override void OnEnter()
        {
            // Stop the leader so the formation does not change.
            this.squadron.leadShip.stop = true;
        }

        public override bool Execute(float deltaTime)
        {
            // There is no validity check, so target.leadShip must be non-null on every call.
            TacticalShip myShip = squadron.leadShip;
            TacticalShip targetShip = target.leadShip;
            Rot2 rot = TacticalHelpers.AngleTo(myShip.position, targetShip.position);

            Rot2 tmpRot = rot;
            // Pitch is zeroed so the leader turns only in yaw and stays level.
            tmpRot.pitch = 0;
            myShip.desiredRot = tmpRot;

            Vec3 distance = targetShip.position - myShip.position;
            float currDistance = distance.Length();

            // Right distance to move in order to finish maneuver
            if (currDistance > this.squadron.maxRange)
            {
                this.finishExecute = true;
            }

            return this.finishExecute;
        }
    }
}
