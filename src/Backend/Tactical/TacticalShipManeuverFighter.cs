/*
 * Per-ship maneuvers for small craft, each steering through SetDestiny and reporting completion
 * through finishExecute from Execute. The fighter advance closes on the captain's objective, and
 * the fighter return docks. The bomber dive runs at the objective with avoidance off and drops its
 * bombs on exit. The bomber escape turns toward a random side until it has turned through half a
 * circle. The objective is read fresh from ship.captain.captainObjective on every tick.
 */
using System;
using GameCore.Utils;

namespace Backend.Tactical
{

    [GameData]
    public class TacticalShipManeuverFighterAdvance : TacticalShipManeuver
    {
        public TacticalShipManeuverFighterAdvance() {}
        public TacticalShipManeuverFighterAdvance(TacticalShip ship) : base(ship) {}

        public static float RANGE_TO_ENGAGE = 2f;

        public override void OnEnter()
        {
        }

        public override bool Execute(float deltaTime)
        {
            TacticalShip target = ship.captain.captainObjective;
            Vec3 dir2Ene = target.position - ship.position;
            float distance = dir2Ene.Length();
            if (distance > RANGE_TO_ENGAGE)
            {
                // Beyond 2 units, the ship aims 0.25 units to one side of the target, along the
                // target's heading turned by π/2, rather than at its center.
                ship.SetDestiny(target.position + (target.rotation + new Rot2((float)Math.PI / 2, 0)).Direction() * 0.25f);
            }
            else
            {
                // finishExecute is never reset here, so once set the maneuver keeps reporting
                // done.
                finishExecute = true;
            }
            return finishExecute;
        }
    }

    [GameData]
    public class TacticalShipManeuverFighterReturn : TacticalShipManeuver
    {
        public TacticalShipManeuverFighterReturn() {}
        public TacticalShipManeuverFighterReturn(TacticalShip ship) : base(ship) {}

        public static float DISTANCE_TO_REGROUP = 5;

        public override void OnEnter()
        {
            ship.avoidanceActive = true;
        }

        public override bool Execute(float deltaTime)
        {
            TacticalFighter fighter = ship as TacticalFighter;
            // Dock is called only while the fighter is not already docking, so later ticks do not
            // restart it.
            if (!fighter.docking)
            {
                fighter.Dock();
            }
            return finishExecute;
        }
    }

    [GameData]
    public class TacticalShipManeuverBomberDive : TacticalShipManeuver
    {
        public TacticalShipManeuverBomberDive() {}
        public TacticalShipManeuverBomberDive(TacticalShip ship) : base(ship) {}

        public static float DIVE_RANGE = 3;

        public override void OnEnter()
        {
            ship.avoidanceActive = false;
        }

        public override bool Execute(float deltaTime)
        {
            TacticalShip target = ship.captain.captainObjective;
            Vec3 dir2Target = target.position - ship.position;
            float distance = dir2Target.Length();
            // The stop distance grows with target size: DIVE_RANGE plus half of longValue, for
            // example 3 + 4/2 = 5.
            if (distance > DIVE_RANGE + target.longValue / 2f)
            {
                ship.SetDestiny(target.position);
            }
            else
            {
                finishExecute = true;
            }
            return finishExecute;
        }

        public override void OnExit()
        {
            ship.avoidanceActive = false;
            // Bombs are fired only here, so the drop happens when the owner exits the maneuver,
            // using each weapon whose module can bombard.
            for (int i = 0; i < ship.weapons.Count; i++ )
            {
                if (ship.weapons [i].weaponSlot.module.CanBombard (Fleets.ColonyAttackType.AnyBomb))
                {
                    ship.weapons[i].FireAt(ship.captain.captainObjective);
                }
            }
        }
    }

    [GameData]
    public class TacticalShipManeuverBomberEscape : TacticalShipManeuver
    {
        public TacticalShipManeuverBomberEscape() {}
        public TacticalShipManeuverBomberEscape(TacticalShip ship) : base(ship) {}

        public static float TURN_ANGLE = 0.45f;
        public static float TURN_FORWARD_SCALE = 5;

        public Rot2 lastRotation;
        public bool turnToRight;
        public float rotated;


        public override void OnEnter()
        {
            ship.avoidanceActive = true;
            int numAleat = ship.battlefield.GetRandomNumber(0, 100);
            // Chooses the turn side once per maneuver, from a random roll.
            turnToRight = numAleat < 50;
        }

        public override bool Execute(float deltaTime)
        {
            // The target point lies 5 units ahead along the heading turned 0.45 radians toward the
            // chosen side. It is recomputed each tick, so the ship keeps turning.
            Vec3 dest = ship.position + (ship.rotation + new Rot2(turnToRight ? TURN_ANGLE : -TURN_ANGLE, 0)).Direction() * TURN_FORWARD_SCALE;
            Rot2 deltaRot = TacticalHelpers.DeltaAngle(ship.rotation, lastRotation);
            rotated += Math.Abs(deltaRot.yaw);
            // 57.295776 converts radians to degrees; the maneuver ends once the accumulated yaw
            // change exceeds 180 degrees.
            if (rotated * 57.295776f > 180)
            {
                finishExecute = true;
            }
            lastRotation = ship.rotation;

            ship.SetDestiny(dest);
            return finishExecute;
        }
    }
}
