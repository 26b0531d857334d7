/*
 * Squadron orders that steer a squadron each tick through Run, which returns true once the order
 * is finished. TacticalOrderAdvanceAtSpeed drives the lead ship forward at a fixed fraction of top
 * speed for a set time. TacticalOrderTarget stores only a target ID and turns it into a live
 * squadron in SetOwner, so targeted orders can read target only after the owner is set.
 * TacticalOrderAttackAngle first flies a cubic Bezier approach toward a chosen side of the target.
 * Once the attack starts, it loops a sequence of squadron maneuvers that it creates by class name
 * from the behaviors table.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GameCore.Utils;
using UnityEngine;

namespace Backend.Tactical
{

    [GameData]
    public class TacticalOrderAdvanceAtSpeed : TacticalSquadronOrder
    {
        /// <summary>
        /// Duration in deltaTime units; a value of zero or less means Run never finishes.
        /// </summary>
        public float orderDuration;
        /// <summary>
        /// Time accumulated by Run, advanced only while orderDuration is positive.
        /// </summary>
        public float timePased;
        public float maxSpeed;

        public TacticalOrderAdvanceAtSpeed() { }

        public TacticalOrderAdvanceAtSpeed(TacticalSquadron squadron, float maxSpeed, float orderDuration) : base(squadron)
        {
            this.orderDuration = orderDuration;
            this.timePased = 0;
            this.maxSpeed = maxSpeed;
        }

        public override bool Run(float deltaTime)
        {
            bool finish = false;
            // Throttle is a fraction of the lead ship's top speed: maxSpeed 5 with maxVelocity 10
            // gives 0.5. It is reapplied every tick, including the tick on which the order
            // finishes.
            squadron.leadShip.Advance(maxSpeed / squadron.leadShip.maxVelocity);

            if (orderDuration > 0)
            {
                timePased += deltaTime;
                if (timePased >= orderDuration)
                {
                    finish = true;
                }
            }

            return finish;
        }

        public override bool IsFreeToEngage()
        {
            return true;
        }
    }

    [GameData]
    public abstract class TacticalOrderTarget : TacticalSquadronOrder
    {
        /// <summary>
        /// Serialized link to the target squadron; the live reference in target is rebuilt from
        /// this ID.
        /// </summary>
        public int targetID;

        /// <summary>
        /// Not serialized, so it stays null until SetOwner looks up targetID.
        /// </summary>
        [NonSerialized]
        protected TacticalSquadron target;

        public TacticalOrderTarget() { }

        public TacticalOrderTarget(TacticalShip target)
        {
            if (target != null)
            {
                targetID = target.ID;
            }
        }

        public TacticalOrderTarget(TacticalSquadron squadron, TacticalSquadron target) : base(squadron)
        {
            if (target != null)
            {
                targetID = target.ID;
            }
        }

        public TacticalSquadron Target { get { return target; } }

        public override void SetOwner(TacticalSquadron owner)
        {
            base.SetOwner(owner);
            // The lookup comes after base.SetOwner because it goes through Squadron's battlefield.
            target = Squadron.battlefield.GetObject<TacticalSquadron>(targetID);
        }

        /// <summary>
        /// By default a targeted order stays valid; subclasses override this to end when the target
        /// is gone.
        /// </summary>
        public virtual bool IsStillValid()
        {
            return true;
        }
    }

    [GameData]
    public class TacticalOrderAttackAngle : TacticalOrderTarget
    {
        /// <summary>
        /// Sampled approach curve, rebuilt from scratch on each tick until the attack starts; 50
        /// matches the sample count passed to BuildCubic.
        /// </summary>
        public List<Vec3> path = new List<Vec3>(50);

        /// <summary>
        /// Scales how far control point p1 pulls away from the origin; RANGE_CURVE_FACTOR does the
        /// same for p2 near the destination.
        /// </summary>
        public static float CURVE_FACTOR = 1f;
        public static float RANGE_CURVE_FACTOR = 1f;
        public static float ATTACK_ANGLE_THRESHOLD = (float)(Math.PI / 4);
        public static float CORRECTION_FACTOR = 1.5f;

        /// <summary>
        /// Key into behaviors that selects the maneuver sequence to loop; InstantiateManeuver reads
        /// it together with maneuverIdx.
        /// </summary>
        public string currentBehavior;

        private TacticalSquadronManeuver currentManeuver;
        /// <summary>
        /// Position in the current behavior sequence; it wraps to 0 after the last entry.
        /// </summary>
        private int maneuverIdx;
        /// <summary>
        /// Index of the path sample the lead ship is currently steering toward.
        /// </summary>
        private int currentPathIdx;

        /// <summary>
        /// False during the curved approach; set once the squadron is close enough and aligned
        /// enough to start maneuvering.
        /// </summary>
        private bool startAttack;
        public Vec3 p1;
        public Vec3 p2;
        /// <summary>
        /// When set, OnEnter builds the squad objectives around this ship instead of the target's
        /// lead ship.
        /// </summary>
        public int? baseTargetId;

        /// <summary>
        /// Offset added to the target's rotation to pick the side to attack from.
        /// </summary>
        private Vec3 attackDir = Vec3.zero;

        /// <summary>
        /// Each array lists maneuver class names in this namespace, run in order and then repeated.
        /// Every name must match a class that has a (squadron, target) constructor.
        /// </summary>
        public static string[] behaviorOrionGuardian = { "TacticalSquadronManeuverApproachToFirePosition", "TacticalSquadronManeuverStaticFrontalSupportFire" };
        public static string[] behaviorStaticSupportFire = { "TacticalSquadronManeuverApproachToFirePosition", "TacticalSquadronManeuverStaticSupportFire" };
        public static string[] behaviorOrbitSupportFire = { "TacticalSquadronManeuverApproachToFirePosition", "TacticalSquadronManeuverFlankOrbit", "TacticalSquadronManeuverOrbitFireSupport" };
        public static string[] behaviorRotateEngage = { "TacticalSquadronManeuverDirectEngage", "TacticalSquadronManeuverFlyAway", "TacticalSquadronManeuverRotateReEntry" };
        public static string[] behaviorFlipEngage = { "TacticalSquadronManeuverDirectEngage", "TacticalSquadronManeuverFlyAway" };

        /// <summary>
        /// Maps behavior keys, which equal the field names above, to their maneuver sequences; the
        /// static constructor fills it once.
        /// </summary>
        static Dictionary<string, string[]> behaviors = new Dictionary<string, string[]>();

        static TacticalOrderAttackAngle()
        {
            behaviors.Add("behaviorOrionGuardian", behaviorOrionGuardian);
            behaviors.Add("behaviorStaticSupportFire", behaviorStaticSupportFire);
            behaviors.Add("behaviorOrbitSupportFire", behaviorOrbitSupportFire);
            behaviors.Add("behaviorRotateEngage", behaviorRotateEngage);
            behaviors.Add("behaviorFlipEngage", behaviorFlipEngage);
        }

        public TacticalOrderAttackAngle() { }

        /// <summary>
        /// Passes null as the owner, so squadron and target are filled in later through SetOwner.
        /// </summary>
        public TacticalOrderAttackAngle(TacticalSquadron targetSquadron, Vec3 dir, TacticalShip baseTarget = null) : base(null)
        {
            this.targetID = targetSquadron.ID;
            attackDir = dir;
            if (baseTarget != null)
            {
                this.baseTargetId = baseTarget.ID;
            }
        }

        /**
         * Calculate the behaviour we are going to executt according to the situation on the battlefield.
         */
        void CalculateBehaviourToUse()
        {
            // We want the monsters to use the header OrionGuardian behaviour, always
            if (squadron.leadShip.owner is Civilizations.OrionCivilization || squadron.leadShip.owner is Civilizations.MonsterCivilization)
            {
                currentBehavior = "behaviorOrionGuardian"; 
            }
            else if (squadron.currentProfile == TacticalSquadron.Profile.supportFire)
            {
                // A Front or Rear power side gets the static support sequence; any other side gets
                // the orbiting sequence.
                if (squadron.leadShip.powerSide == TacticalShip.Side.Front || squadron.leadShip.powerSide == TacticalShip.Side.Rear)
                {
                    currentBehavior = "behaviorStaticSupportFire";
                }
                else
                {
                    currentBehavior = "behaviorOrbitSupportFire";
                }
            }
            else
            {
                // Compares hull classes. A smaller source class (for example 2 against 3) picks
                // behaviorRotateEngage; an equal or larger class picks behaviorFlipEngage.
                int sourceClassLevel = squadron.leadShip.blueprint.hull.hullClass;
                int targetLevel = target.leadShip.blueprint.hull.hullClass;
                if (sourceClassLevel < targetLevel)
                {
                    currentBehavior = "behaviorRotateEngage";
                }
                else
                {
                    currentBehavior = "behaviorFlipEngage";
                }
            }
        }

        public override void OnEnter()
        {
            if (IsStillValid())
            {
                // The whole setup is skipped if the target is already invalid; Run then ends the
                // order on its first tick.
                this.squadron.targetSquadron = target;
                // baseTargetId is resolved here as a ship on the battlefield; without it, the
                // target squadron's lead ship anchors the objectives.
                TacticalShip baseForObjectives = this.baseTargetId != null ? squadron.battlefield.GetObject<TacticalShip>((int)this.baseTargetId) : target.leadShip;
                squadron.AssignSquadObjectives(baseForObjectives);
                squadron.isFreeToEngage = false;
                // Registers this squadron as an attacker; OnExit removes it again.
                target.attackerList.Add(this.squadron);                
            }
        }

        private void InstantiateManeuver()
        {
            // Type.GetType with a namespace-qualified name only finds types in the calling
            // assembly or the core library, so the maneuver classes must live in the same assembly
            // as this one.
            Type maneuverType = Type.GetType("Backend.Tactical." + behaviors[currentBehavior][maneuverIdx]);
            // The constructor receives (squadron, target), and the new maneuver's OnEnter runs
            // immediately.
            currentManeuver = Activator.CreateInstance(maneuverType, squadron, target) as TacticalSquadronManeuver;
            currentManeuver.OnEnter();
        }

        public override void OnExit(bool orderOverride = false)
        {
            // Undoes OnEnter's setup no matter how the order ended.
            squadron.targetSquadron = null;
            squadron.isFreeToEngage = false;
            CleanMinionOrders();
            squadron.navigationNotes.Clear();
            if (this.target != null)
            {
               // This removal runs even if OnEnter skipped registering the squadron.
               this.target.attackerList.Remove(this.squadron);
            }

        }

        public void CleanMinionOrders()
        {
            for (var i = 0; i < squadron.ships.Count; i++)
            {
                // Each ship goes back to following orders and drops any rotation a maneuver forced
                // on it.
                squadron.ships[i].captain.SetFollowingOrders();
                squadron.ships[i].desiredRot = null;
            }
        }

        public override bool IsStillValid()
        {
            // The target counts as valid only while it has ships, has a lead ship, and that lead
            // ship is targetable.
            return target.ships.Count > 0 && target.leadShip != null && !this.target.leadShip.HasState(TacticalObject.State.Untargeteable);
        }

        public override bool Run(float deltaTime)
        {
            // Returning true ends the order.
            if (!IsStillValid())
            {
                return true;
            }

            if (!startAttack)
            {
                // BuildCubic appends to the list, so the previous tick's samples must be removed
                // first.
                path.Clear();

                Vec3 dir2Ene = squadron.leadShip.position - target.leadShip.position;
                float distance = dir2Ene.Length();
                // Rotation of the desired attack side: the target's facing plus attackDir.
                Rot2 targetRot = target.leadShip.rotation + new Rot2(attackDir);
                Rot2 deltaRot = TacticalHelpers.DeltaAngle(new Rot2(squadron.leadShip.rotation.Direction()), targetRot);



                // Flip maneuver to engage
                if (distance < squadron.leadShip.weaponsMinRange && Math.Abs(deltaRot.yaw) < 0.6f)
                {
                    // When already inside minimum weapon range and within 0.6 radians of the
                    // attack heading, the approach is skipped. The flip sequence then replaces any
                    // earlier behavior and starts at its first maneuver.
                    startAttack = true;
                    currentBehavior = "behaviorFlipEngage";
                    InstantiateManeuver();
                    return false;
                }



                // The end of the approach lies on the opposite side (attackDir reversed), at 80%
                // of minimum weapon range from the target.
                targetRot = target.leadShip.rotation + new Rot2(attackDir * -1);
                Vec3 origin = squadron.leadShip.position;
                // If a move order is queued, the curve starts from that order's destination
                // instead of the ship's position.
                TacticalOrderEnvelope lastValidMove = squadron.admiralOrders.LastOrDefault(o => o.order is TacticalOrderMove);
                if (lastValidMove != null)
                    {
                        origin = (lastValidMove.order as TacticalOrderMove).destiny;
                    }

                Vec3 destiny = target.leadShip.position + targetRot.Direction() * squadron.leadShip.weaponsMinRange * 0.8f;

                // dir2Ene now points from the destination back to the origin.
                dir2Ene = origin - destiny;
                distance = Math.Min(dir2Ene.Length(), squadron.leadShip.weaponsMinRange * 0.8f);
                // baseDir: determines the direction of the curve from ship.position to the destiny
                Rot2 baseDir = new Rot2(dir2Ene.Normal() * -1);
                // deltaRot: determines the difference in rotations we have to reach 
                deltaRot = TacticalHelpers.DeltaAngle(new Rot2(dir2Ene.Normal()), targetRot);
                // ang: determines the angle ship.position is with respect to the destiny
                Rot2 ang = new Rot2();
                // Sign times absolute value is just deltaRot.yaw, so this equals baseDir.yaw minus
                // a quarter of the remaining turn; for example, baseDir 1.0 and delta 0.8 give
                // 0.8.
                ang.yaw = baseDir.yaw - Math.Sign(deltaRot.yaw) * Math.Abs(deltaRot.yaw) * 0.25f;

                // stepFactor: gives 0 as a result if deltaRot is almost 0 so the ships gets directed towards the target, and gives
                // 1 if deltaRot is big enough to take it as an important factor
                float stepFactor = Math.Min(Math.Abs(deltaRot.yaw) / ((float)Math.PI / 2f), 1f);
                // p1: point of control for the first curve
                p1 = origin + ang.Direction() * dir2Ene.Length() * (Math.Abs(deltaRot.yaw) / (float)Math.PI) * stepFactor * CURVE_FACTOR;
                // p2: point of control for the second curve
                p2 = destiny + targetRot.Direction() * dir2Ene.Length() * (Math.Abs(deltaRot.yaw) / (float)Math.PI / 2) * stepFactor * RANGE_CURVE_FACTOR;

                // P1 and P2 are absolute control points. With |deltaRot.yaw| = π/4, stepFactor is
                // 0.5, so p1 sits 0.125 of the origin-to-destination distance from the origin and
                // p2 sits 0.0625 of it from the destination (both factors at 1). A zero delta puts
                // both control points on their end points, giving a straight curve.
                Bezier.BuildCubic(path, origin, destiny, p1, p2, 50);

                // The first 10 of the 50 samples, the ones nearest the origin, are skipped.
                currentPathIdx = 10;
                if (currentPathIdx < path.Count)
                {

                    // Moves on to later samples for as long as SetDestiny returns true for the
                    // current one, stopping at the end of the path. This repeats on every tick on
                    // a freshly built path.
                    while (squadron.leadShip.SetDestiny(path[currentPathIdx]))
                    {
                        currentPathIdx++;
                        if (currentPathIdx == path.Count)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                // Attack phase. When the current maneuver reports done, it is exited and the next
                // one in the sequence is created; behaviorFlipEngage, for example, alternates
                // DirectEngage and FlyAway with no end. The order therefore only ends through
                // IsStillValid.
                if (currentManeuver.Execute(deltaTime))
                {
                    currentManeuver.OnExit();
                    maneuverIdx++;
                    if (maneuverIdx == behaviors[currentBehavior].Length)
                    {
                        maneuverIdx = 0;
                    }
                    InstantiateManeuver();
                }
            }
            // The order keeps running both while approaching and while maneuvering.
            return false;
        }

        public override bool IsFreeToEngage()
        {
            return true;
        }
    }
}
