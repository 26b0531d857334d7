using System;
using GameCore.Utils;

namespace Backend.Tactical
{
    /// <summary>
    /// Fighter maneuver that orbits around a target ship.
    /// </summary>
    [GameData]
    public class TacticalShipManeuverFighterOrbitAttack : TacticalShipManeuver
    {
        public Rot2 rot;
        public Rot2 rotInc;
        public Rot2 rotSign;
        public float radius;
        public float timer;

        /// <summary>
        /// Randomize adds up to this fraction: 0.2 gives a value between v and 1.2v.
        /// </summary>
        static public float RND_FACTOR = 0.2f;
        static public float RADIUS_RATIO = 0.6f;
        static public float RADIUS_ADD = 2f;
        static public float ORBIT_YAW_SPEED = 0.5f;
        static public float ORBIT_PITCH_SPEED = 0.5f;
        static public float ORBIT_DURATION = 5f;

        /// <summary>
        /// Ship to orbit around. Defaults to the captain objective.
        /// </summary>
        TacticalShip target;


        public TacticalShipManeuverFighterOrbitAttack() { }

        public TacticalShipManeuverFighterOrbitAttack(TacticalShip ship)
            : this(ship, null)
        {

        }

        public TacticalShipManeuverFighterOrbitAttack(TacticalShip ship, TacticalShip target)
            : base(ship)
        {
            this.target = target;
            if (this.target == null)
            {
                // With no explicit target the captain objective is used; it must not be null,
                // because Initialize reads target.longValue.
                this.target = ship.captain.captainObjective;
            }
        }

        public override void OnEnter()
        {
            // Avoidance is turned off while orbiting; nothing in this class turns it back on.
            ship.avoidanceActive = false;
            this.Initialize(false);
        }

        private float Randomize(float v)
        {
            return v + v * ship.battlefield.GetRandomFloat() * RND_FACTOR;
        }

        /// <summary>
        /// Just reset the timer to execute more orbit time.
        /// Must be called before any for re-executing same maneuver again and
        /// again.
        /// </summary>
        /// <param name="isReset">Not use this parameter. Use to restart timers and randoms but use carefully.</param>
        public void Initialize(bool isReset = true)
        {
            // A reset keeps the orbit direction and angle, so a repeated maneuver goes on along
            // the same path.
            if (!isReset)
            {
                // Each sign is -1 or +1, and 0 only if the random value is exactly 0.5, which
                // would freeze that axis.
                rotSign = new Rot2(Math.Sign(ship.battlefield.GetRandomFloat() - 0.5f), Math.Sign(ship.battlefield.GetRandomFloat() - 0.5f));
                rot = new Rot2(ship.battlefield.GetRandomFloat(), ship.battlefield.GetRandomFloat()) * (float)Math.PI * 2.0f;
            }
            // ORBIT_DURATION 5 gives a timer from 6 to 7 seconds.
            timer = Randomize(ORBIT_DURATION) + 1f;
            // Example: longValue 10 gives 10*0.6+2 = 8, so the radius lies between 8 and 9.6.
            radius = Randomize(target.longValue * RADIUS_RATIO + RADIUS_ADD);
            rotInc = new Rot2(Randomize(ORBIT_YAW_SPEED), Randomize(ORBIT_PITCH_SPEED));
            rotInc.pitch *= rotSign.pitch;
            rotInc.yaw *= rotSign.yaw;
        }

        /// <summary>
        /// Orbits until the timer runs out, or until more than half of the squadron
        /// needs to go back when this ship is the leader.
        /// </summary>
        /// <returns></returns>
        public override bool Execute(float deltaTime)
        {
            timer -= deltaTime;
            if (timer <= 0f) 
            {
                finishExecute = true;
            }
            else
            {
                rot += rotInc * deltaTime;
                // Following the target's current position keeps the orbit centred on a moving
                // ship.
                ship.SetDestiny(target.position + rot.Direction() * radius, null);

                // Integer division: with 5 ships, at least 3 must need to return before the leader
                // ends the orbit.
                if (ship.IsLeader(false) && ship.ownerSquadron.shipThatNeedRepost > ship.ownerSquadron.ships.Count / 2)
                {
                    finishExecute = true;
                }
            }

            return finishExecute;
        }
    }
}
