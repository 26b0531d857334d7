using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    /// <summary>
    /// This maneuver is very basica but very useful in order to get a squadron moving toward
    /// a fire position target.
    /// How it works. Very first it calculates if it has move at the same height than
    /// target position.
    /// Then if not already in this position it sets then a destiny to get at it.
    /// Note that there's no defined a maximum or minimum distance because the maneuver just
    /// goes to this position and will be finish if so.
    /// </summary>
    public class TacticalSquadronManeuverApproachToFirePosition : TacticalSquadronManeuver
    {
        public float supportRangeFactor;

        public TacticalSquadronManeuverApproachToFirePosition() { }

        public TacticalSquadronManeuverApproachToFirePosition(TacticalSquadron squadron, TacticalSquadron target)
            : base(squadron, target)
        {
        }

        public bool IsStillValid()
        {
            if (this.target == null) { return false; }
            // An untargetable leader ends the maneuver even if other ships in the target squadron
            // remain.
            if (this.target.leadShip == null || this.target.leadShip.HasState(TacticalObject.State.Untargeteable)) { return false; }
            if (this.target.ships.Count > 0)
            {
                return true;
            }
            return false;
        }

        public override bool Execute(float deltaTime)
        {
            if (!IsStillValid())
            {
                this.finishExecute = true;
                return this.finishExecute;
            }

            TacticalShip myShip = squadron.leadShip;
            TacticalShip targetShip = target.leadShip;

            // Moves toward the target in x and z while keeping its own height.
            Vec3 newPosition = new Vec3(targetShip.position.x, myShip.position.y, targetShip.position.z);
            Vec3 distance = targetShip.position - myShip.position;
            float currDistance = distance.Length();

            // Right distance to move in order to finish maneuver
            if (currDistance > (squadron.currentProfile != TacticalSquadron.Profile.sniper ? (squadron.maxRange + squadron.minRange) * 0.5f : squadron.maxRange))
            {
                // Only the leader gets a destination; the rest of the squadron is expected to
                // follow it.
                myShip.SetDestiny(newPosition);
            }
            else
            {
                this.finishExecute = true;
            }

            return this.finishExecute;
        }
    }
}
