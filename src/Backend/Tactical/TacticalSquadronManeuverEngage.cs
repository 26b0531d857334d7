/*
 * Squadron maneuvers used while engaging a target squadron. Two of them position the lead ship,
 * one circling behind the enemy and one holding still. On every tick, both turn each ship so its
 * powered side faces the center of the captain's objective squadron, and both clear those
 * rotations on exit. Two monster maneuvers close in on the enemy lead ship at their own height;
 * one stops at its shortest weapon range and may queue a dash module order. Each Execute returns
 * finishExecute or a movement result, which tells the owner when to switch maneuvers.
 */
using Backend.Fleets;
using System;
using System.Collections.Generic;
using System.Linq;
using GameCore.Utils;
using UnityEngine;

namespace Backend.Tactical
{

    [GameData]
    public class TacticalSquadronManeuverRearZigZag : TacticalSquadronManeuver
    {
        public float supportRangeFactor;
        /// <summary>
        /// Yaw offset from the bow to the side that should face the target: π/2 for Sides, π for
        /// Rear, otherwise left at 0 so the bow faces it.
        /// </summary>
        public float powerFullAngle;
        public Vec3 destiny;

        /// <summary>
        /// Angular width of the arc behind the enemy; the two candidate points sit at π ± OMEGA/2
        /// from its heading.
        /// </summary>
        public float OMEGA = (float)Math.PI / 4;


        public TacticalSquadronManeuverRearZigZag() { }

        public TacticalSquadronManeuverRearZigZag(TacticalSquadron squadron, TacticalSquadron target) : base(squadron, target) { }

        void CalculatePointToGo()
        {
            TacticalShip ally = squadron.leadShip;
            TacticalShip ennemy = target.leadShip;
            Vec3 dirToEnnemy = ennemy.position - ally.position;
            float currentRange = dirToEnnemy.Length();
            // Keeps the current distance but clamps it into the squadron's [minRange, maxRange];
            // for example, 80 with a range of 20..60 becomes 60.
            float range = Math.Min(Math.Max(currentRange, squadron.minRange), squadron.maxRange);
            Rot2 rot1 = ennemy.rotation + new Rot2((float)Math.PI - OMEGA / 2, 0);
            Rot2 rot2 = ennemy.rotation + new Rot2((float)Math.PI + OMEGA / 2, 0);
            // Each candidate is the forward vector scaled by range and turned by its rotation,
            // measured from the enemy's position.
            Vec3 pos1 = ennemy.position + Vec3.forward * range * rot1;
            Vec3 pos2 = ennemy.position + Vec3.forward * range * rot2;
            Vec3 nextDest;
            // The farther candidate is chosen, so after reaching one side the next point usually
            // lies on the other side, giving an alternating path. The ally's own height is kept.
            if ((pos1 - ally.position).LengthSq() > (pos2 - ally.position).LengthSq())
            {
                nextDest = new Vec3(pos1.x, ally.position.y, pos1.z);
            }
            else
            {
                nextDest = new Vec3(pos2.x, ally.position.y, pos2.z);
            }
            // Leads the target by travel time at top speed times enemy speed along the enemy's
            // heading. For example, 20 units at speed 10 takes 2, and an enemy speed of 3 moves
            // the point 6 units ahead.
            float timeToTravel = (nextDest - ally.position).Length() / ally.maxVelocity;
            destiny = nextDest + ennemy.rotation.Direction() * (timeToTravel * ennemy.velocity.Length());
        }

        public override void OnEnter()
        {
            TacticalShip ship = squadron.leadShip;
            // 0.3 plus 0.1 per hull class; for example, class 2 gives 0.5.
            supportRangeFactor = 0.3f + 0.1f * ship.blueprint.hull.hullClass;
            if (ship.powerSide == TacticalShip.Side.Sides)
            {
                powerFullAngle = (float)Math.PI / 2;
            }
            else if (ship.powerSide == TacticalShip.Side.Rear)
            {
                powerFullAngle = (float)Math.PI;
            }
            CalculatePointToGo();
        }

        public override bool Execute(float deltaTime)
        {
            TacticalShip ally = squadron.leadShip;
            // A new point is picked whenever SetDestiny returns true for the current one.
            if (ally.SetDestiny(destiny))
            {
                CalculatePointToGo();
            }
            // The aim point is the average position of the objective's squadron, or the objective
            // ship itself if that squadron is deleted. It stays at the origin when there is no
            // objective.
            Vec3 targetObjectivePos = Vec3.zero;
            if (ally.captain.captainObjective != null)
            {
                if (!ally.captain.captainObjective.ownerSquadron.IsDeleted())
                {
                    foreach (TacticalShip ship in ally.captain.captainObjective.ownerSquadron.ships)
                    {
                        targetObjectivePos += ship.position;

                    }
                    targetObjectivePos = targetObjectivePos / ally.captain.captainObjective.ownerSquadron.ships.Count;
                }
                else
                {
                    targetObjectivePos = ally.captain.captainObjective.position;
                }
            }

            foreach (TacticalShip ship in squadron.ships)
            {
                Rot2 targetRot;

                if (ally.powerSide == TacticalShip.Side.Sides)
                {
                    // For Sides, both broadsides are tested and the one needing the smaller turn
                    // is used.
                    Rot2 frontalAngle = TacticalHelpers.DeltaAngleTo(ship.position, ship.rotation + new Rot2((float)Math.PI / 2, 0), targetObjectivePos);
                    Rot2 backAngle = TacticalHelpers.DeltaAngleTo(ship.position, ship.rotation - new Rot2((float)Math.PI / 2, 0), targetObjectivePos);
                    if (Math.Abs(frontalAngle.yaw) < Math.Abs(backAngle.yaw))
                    {
                        targetRot = ship.rotation + frontalAngle;
                    }
                    else
                    {
                        targetRot = ship.rotation + backAngle;
                    }
                }
                else
                {
                    // Other sides subtract powerFullAngle so that side, not the bow, points at the
                    // aim point; Rear turns the stern toward it.
                    targetRot = ship.rotation + TacticalHelpers.DeltaAngleTo(ship.position, ship.rotation - new Rot2(powerFullAngle, 0), targetObjectivePos);
                }
                // Keeps the rotation in the horizontal plane.
                targetRot.pitch = 0;
                ship.desiredRot = targetRot;
            }
            return finishExecute;
        }

        public override void OnExit()
        {
            // Releases the forced rotations so the ships steer normally after the maneuver.
            foreach (TacticalShip shipInSquadron in squadron.ships)
            {
                shipInSquadron.desiredRot = null;
            }
            if (squadron.navigationNotes.ContainsKey("goingToOd")) {
                squadron.navigationNotes.Remove("goingToOd");
            }
        }
    }

    [GameData]
    public class TacticalSquadronManeuverStaticEngage : TacticalSquadronManeuver
    {
        public float supportRangeFactor;
        public float powerFullAngle;
        public Vec3 destiny;

        public float OMEGA = (float)Math.PI / 4;
        
        
        public TacticalSquadronManeuverStaticEngage() { }

        public TacticalSquadronManeuverStaticEngage(TacticalSquadron squadron, TacticalSquadron target) : base(squadron, target) { }


        
        public override void OnEnter()
        {
            TacticalShip ally = squadron.leadShip;
            
            if (ally.powerSide == TacticalShip.Side.Sides)
            {
                powerFullAngle = (float)Math.PI / 2;
            }
            else if (ally.powerSide == TacticalShip.Side.Rear)
            {
                powerFullAngle = (float)Math.PI;
            }
            // Holds position by setting the destination to the current spot once; Execute does not
            // move the ship.
            ally.SetDestiny(ally.position);
        }

        public override bool Execute(float deltaTime)
        {
            TacticalShip ally = squadron.leadShip;
            TacticalShip ennemy = target.leadShip;
            Vec3 dirToEnnemy = ennemy.position - ally.position;
            float currentRange = dirToEnnemy.Length();
            // Ends when the target lead ship moves beyond maxRange, but the facing update below
            // still runs on that tick.
            if (currentRange > squadron.maxRange)
            {
                finishExecute = true;
            }
            // The aim point and per-ship facing follow the same rules as the zig-zag maneuver.
            Vec3 targetObjectivePos = Vec3.zero;
            if (ally.captain.captainObjective != null)
            {
                if (!ally.captain.captainObjective.ownerSquadron.IsDeleted())
                {
                    foreach (TacticalShip ship in ally.captain.captainObjective.ownerSquadron.ships)
                    {
                        targetObjectivePos += ship.position;

                    }
                    targetObjectivePos = targetObjectivePos / ally.captain.captainObjective.ownerSquadron.ships.Count;
                }
                else
                {
                    targetObjectivePos = ally.captain.captainObjective.position;
                }
            }

            foreach (TacticalShip ship in squadron.ships)
            {
                Rot2 targetRot;

                if (ally.powerSide == TacticalShip.Side.Sides)
                {
                    Rot2 frontalAngle = TacticalHelpers.DeltaAngleTo(ship.position, ship.rotation + new Rot2((float)Math.PI / 2, 0), targetObjectivePos);
                    Rot2 backAngle = TacticalHelpers.DeltaAngleTo(ship.position, ship.rotation - new Rot2((float)Math.PI / 2, 0), targetObjectivePos);
                    if (Math.Abs(frontalAngle.yaw) < Math.Abs(backAngle.yaw))
                    {
                        targetRot = ship.rotation + frontalAngle;
                    }
                    else
                    {
                        targetRot = ship.rotation + backAngle;
                    }
                }
                else
                {
                    targetRot = ship.rotation + TacticalHelpers.DeltaAngleTo(ship.position, ship.rotation - new Rot2(powerFullAngle, 0), targetObjectivePos);
                }
                targetRot.pitch = 0;
                ship.desiredRot = targetRot;
            }
            return finishExecute;
        }

        public override void OnExit()
        {
            foreach (TacticalShip shipInSquadron in squadron.ships)
            {
                shipInSquadron.desiredRot = null;
            }
            if (squadron.navigationNotes.ContainsKey("goingToOd"))
            {
                squadron.navigationNotes.Remove("goingToOd");
            }
        }
    }

    [GameData]
    public class TacticalSquadronManeuverMonsterApproachToClosestRange : TacticalSquadronManeuver
    {
        public const float MIN_DASH_RANGE = 30;
        public float minMaxRange = float.MaxValue;

        public TacticalSquadronManeuverMonsterApproachToClosestRange() { }

        public TacticalSquadronManeuverMonsterApproachToClosestRange(TacticalSquadron squadron, TacticalSquadron target) : base(squadron, target) { }

        public override void OnEnter()
        {
            // Ships with weapons use their shortest weapon range. Weaponless ships use the
            // shortest range among TacticalPulsar special modules. With neither, minMaxRange stays
            // float.MaxValue and Execute finishes on its first tick.
            if (squadron.leadShip.weapons.Count > 0)
            {
                foreach (TacticalShip.WeaponState weapon in squadron.leadShip.weapons)
                {
                    minMaxRange = weapon.Range < minMaxRange ? weapon.Range : minMaxRange;
                }
            }
            else
            {
                foreach (TacticalShip.WeaponState specialModule in squadron.leadShip.specialModules)
                {
                    if (specialModule.WeaponType.className.Equals("TacticalPulsar"))
                    {
                        minMaxRange = specialModule.Range < minMaxRange ? specialModule.Range : minMaxRange;
                    }
                }
            }          
        }

        public override bool Execute(float deltaTime)
        {
            TacticalShip ally = squadron.leadShip;
            TacticalShip ennemy = target.leadShip;
            // The approach point is the enemy's position at the ally's own height.
            Vec3 targetPos = new Vec3(ennemy.position.x, ally.position.y, ennemy.position.z);
            Vec3 dirToEnnemy = ennemy.position - ally.position;
            float currentRange = dirToEnnemy.Length();
            if (currentRange > minMaxRange)
            {
                ally.SetDestiny(targetPos);
            }
            else
            {
                // Between MIN_DASH_RANGE and the weapon range (for example 40 with a range of 50),
                // a special module with bonus acceleration is queued for use. At exactly the
                // weapon range, or closer than 30, no module is queued.
                if (currentRange < minMaxRange && currentRange > MIN_DASH_RANGE)
                {
                    TacticalShip.WeaponState aabater = ally.specialModules.Find(p => p.WeaponType.bonusAcceleration > 0);
                    if (aabater != null)
                    {
                        // Only the first matching module from Find is used.
                        squadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(squadron, aabater.Module), true));
                    }
                }
                // Finishes in every case once within range, whether or not a dash was queued.
                finishExecute = true;
            }
            return finishExecute;
        }
    }

    public class TacticalSquadronManeuverMonsterOrion : TacticalSquadronManeuver
    {
        public const int FTL_AWAY = 10;


        public TacticalSquadronManeuverMonsterOrion() { }

        public TacticalSquadronManeuverMonsterOrion(TacticalSquadron squadron, TacticalSquadron target) : base(squadron, target) { }

        public override void OnEnter()
        {
            
        }

        public override bool Execute(float deltaTime)
        {
            TacticalShip ally = squadron.leadShip;
            TacticalShip ennemy = target.leadShip;
            Vec3 targetPos = new Vec3(ennemy.position.x, ally.position.y, ennemy.position.z);
            // Finishes on the tick SetDestiny returns true for the enemy's current position.
            return ally.SetDestiny(targetPos);
        }
    }
}
