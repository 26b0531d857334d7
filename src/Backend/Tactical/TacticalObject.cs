/*
 * Base battlefield object: it holds position, velocity, rotation, size bounds and a set of state
 * flags, and moves itself once per call to Process(deltaTime). Process picks one of three motion
 * models by physicsType. Steering accelerates along seek or brake vectors and turns with damped
 * angular velocity. Boat turns toward targetPos and drives only along its facing. Friction only
 * decays the motion it already has. Callers set a goal with SetDestiny or its wrappers and then
 * call Process each tick. AssignPhysicalProperties must run after the size values are set, so
 * bounds exist for collision tests.
 */
#region

using System;
using System.Collections.Generic;
using GameCore.Utils;

#endregion

namespace Backend.Tactical
{
    [GameData]
    public class TacticalObject : TacticalObjectBase
    {
        /// <summary>
        /// Bit flags that AssignState, ClearState and HasState combine with bitwise operators, so
        /// several states can hold at once.
        /// </summary>
        [Flags]
        public enum State
        {
            Destroyed = 1 << 0,
            Retreating = 1 << 1,
            Concealed = 1 << 2,
            BlackHoled = 1 << 3,
            FTLJumping = 1 << 4,
            PreRamming = 1 << 5,
            Ramming = 1 << 6,
            PostRamming = 1 << 7,
            CaptainDisabled = 1 << 8,
            Retreated = 1 << 9,
            NoProcessAtAll = 1 << 10,
            Obscured = 1 << 11,

            /// <summary>
            /// These are masks, not single states. HasState with one of them is true when any of
            /// its bits is set, so HasState(Untargeteable) is true for a Destroyed object alone.
            /// </summary>
            Untargeteable = Destroyed | Concealed | BlackHoled | Retreated,
            IgnoreProcess = Destroyed | BlackHoled | Retreated,
            IgnoreCaptain = Destroyed | Retreating | BlackHoled | FTLJumping | PreRamming | Ramming |
                            PostRamming | CaptainDisabled | Retreated,
            IgnoreUserOrder = BlackHoled | Retreated
        }

        public enum PhysicsType
        {
            None,
            Steering,
            Boat,
            Friction
        }

        public virtual bool isPDBlockeable => false;

        public virtual TaskForce.BattlefieldSide BattlefieldSide => TaskForce.BattlefieldSide.None;

        #region Consts

        /// <summary>
        /// These tuning values are static and mutable, so a change affects every object. Steering
        /// compares REACH_TOLERANCE with the squared distance, while Boat and SetDestiny compare it
        /// with the plain distance. At 1 both tests agree, because d² &lt; 1 exactly when d &lt; 1.
        /// </summary>
        public static float REACH_TOLERANCE = 1f;
        public static float REACH_ORB_FACTOR = 0.1f;
        public static float DESACCEL_THREDSHOLD = 2f;
        public static float TEST_REACH_FACTOR = 5f;
        public static float TEST_REACH_POWER = 5f;
        public static float PITCH_SMOOTHNESS = 0.5f;
        public static float REMOVE_PITCH_DIST = 7f;
        public static float ROT_TOLERANCE = 0.02f;

        public static float ANGULAR_VELOCITY_SCALE = 1f;

        public static Vec3 AVOID_RADIUS_SCALE = new Vec3(1f, 1f, 1f);
        public static Vec3 AVOID_RADIUS_ADD = new Vec3(1f, 1f, 1f);
        public static Vec3 AVOID_ADD = Vec3.forward * .75f;

        /// <summary>
        /// Its length sizes the three avoid arrays when each object is built, so changing it later
        /// does not resize arrays that already exist.
        /// </summary>
        public static float[] AVOID_POINTS = new[] {0, 0.5f, 1f};
        public static float AVOID_POINTS_ADD = 0.6f;

        public static float AVOID_BOX_OPTIMAL_STEP = 2.1f;

        public PhysicsType physicsType = PhysicsType.Boat;

        #endregion

        public State state;

        /// <summary>
        /// Stays null until CalculateAvoidBox runs.
        /// </summary>
        [NonSerialized]
        public Vec3[] avoidBoxPoints;

        [NonSerialized]
        protected Vec3[] avoidPoints = new Vec3[AVOID_POINTS.Length];

        [NonSerialized]
        protected Vec3[] avoidPointsLeft = new Vec3[AVOID_POINTS.Length];

        [NonSerialized]
        protected Vec3[] avoidPointsRight = new Vec3[AVOID_POINTS.Length];

        public bool desaccelerateOnReach = true;

        public float acceleration = 10;

        public float longValue;

        public float wideValue;

        public float tallValue;

        /// <summary>
        /// Set by AssignPhysicalProperties as (long, tall, wide) on x, y and z.
        /// CheckPointCollisionScaled uses it when no bounds override is given.
        /// </summary>
        public Vec3 cachedBounds;

        public Vec3 halfCachedBounds;

        public float maxVelocity = 3;

        public float maxAngularVelocity = 5;

        public float speedFactor = 1;

        public float friction;
        public Vec3 position;

        public Vec3 velocity;

        public Rot2 rotation;
        public Rot2 angularVelocity;
        public bool massAffectsVelocity;

        [NonSerialized]
        public Vec3[] collisionPoints = new Vec3[2];

        public bool stopOnReach = true;

        public float angularAcceleration;
        public Vec3 targetPos;
        public Rot2 targetRot;

        public Rot2 objectiveRotation;

        public bool stop;

        /// <summary>
        /// When set, Steering turns toward this rotation and ignores the heading and pitch logic.
        /// </summary>
        public Rot2? desiredRot;

        public TacticalObject()
        {
        }

        public TacticalObject(Battlefield battlefield) : base(battlefield)
        {
        }

        /// <summary>
        /// Sets the Destroyed flag before the base handler runs, so the state is already visible
        /// then.
        /// </summary>
        public override void OnDestroyed()
        {
            AssignState(State.Destroyed);
            base.OnDestroyed();
        }

        public virtual void Process(float deltaTime)
        {
            float genericSpeedModifier = GetGenericSpeedModifier();

            if (physicsType == PhysicsType.Steering)
            {
                Vec3 del = targetPos - position;
                // This is the squared length, not the plain distance.
                float remDist = del.LengthSq();
                bool reachedByTolerable = desaccelerateOnReach && remDist < REACH_TOLERANCE;

                // Brakes when stopped or within tolerance; otherwise it steers toward the target.
                Vec3 direction =
                    stop || reachedByTolerable ? GetBrakeForce() : GetForceVector();

                Vec3 vdif = Vec3.zero;

                // Vectors longer than 1 are shortened to unit length, and shorter ones keep their
                // length.
                if (direction.Length() > 1)
                    direction = direction.Normal();

                var heading = HeadingForce();

                var rawHeading = heading;

                // Math.Max applies speedFactor only when it is above 1. With acceleration 10 and a
                // modifier of 1, a speedFactor of 0.5 still gives 10, while 2 gives 20.
                Vec3 tgtVel = direction * Math.Max(acceleration * genericSpeedModifier,
                                  acceleration * genericSpeedModifier * speedFactor);

                vdif = tgtVel * deltaTime;

                // While stopping, a braking step bigger than the current speed would push past
                // zero, so velocity is set to zero instead.
                bool reversed = stop && vdif.Length() > velocity.Length();

                if (reversed || reachedByTolerable && velocity.Length() < .2f)
                {
                    velocity = Vec3.zero;
                }
                else
                {
                    velocity += vdif;

                    var reverseThrottle = GetReverseThrottle();
                    // Any throttle below 1 is scaled by the yaw offset: 1 - |yaw| / π × (1 - r).
                    // With r = 0.5, a yaw of π gives 0.5 and a yaw of 0 gives 1.
                    if (reverseThrottle != 1)
                    {
                        var yawDiff = TacticalHelpers.DeltaAngleTo(this, position + Heading());

                        reverseThrottle = 1 - Math.Abs(yawDiff.yaw) / (float) Math.PI *
                                          (1 - GetReverseThrottle());
                    }

                    velocity = TacticalHelpers.Clamp(velocity,
                        maxVelocity * speedFactor * genericSpeedModifier * reverseThrottle);

                    position += velocity * deltaTime;
                    // objectiveRotation is refreshed only while outside tolerance, so it keeps the
                    // last facing toward the target and serves as the goal once the target is
                    // reached.
                    if (!reachedByTolerable)
                    {
                        objectiveRotation = new Rot2(targetPos - position);
                    }
                }

                Rot2 dif = new Rot2(0, 0);

                if (desiredRot != null)
                {
                    dif = TacticalHelpers.DeltaAngle(rotation, desiredRot.Value);
                }
                else
                {
                    Rot2 rot = rotation;

                    if (velocity.Length() > .01f)
                    {
                        rot = new Rot2(velocity);
                    }

                    Rot2 desiredRotation = new Rot2(rawHeading);

                    if (reachedByTolerable)
                    {
                        desiredRotation = objectiveRotation;
                    }

                    float diffScale = 1;

                    // Within REMOVE_PITCH_DIST of the target, pitch fades with distance: at 3.5
                    // units diffScale is 0.5, so the desired pitch is rot.pitch × 0.5 × 0.5.
                    if ((position - targetPos).Length() < REMOVE_PITCH_DIST)
                    {
                        diffScale = Math.Min(REMOVE_PITCH_DIST, (position - targetPos).Length()) /
                                    REMOVE_PITCH_DIST;
                    }

                    // The desired pitch follows the velocity direction, or the current rotation
                    // when nearly still, scaled down by diffScale and PITCH_SMOOTHNESS.
                    desiredRotation.pitch = rot.pitch * diffScale * PITCH_SMOOTHNESS;

                    dif = TacticalHelpers.DeltaAngle(rotation, desiredRotation);
                }

                if (maxAngularVelocity > 0)
                {
                    if (dif.Length() > ROT_TOLERANCE)
                    {
                        // Time to cover the remaining angle at the current angular speed. At zero
                        // angular speed this is infinite, and the Length() > 0 test below keeps
                        // the braking branch from running.
                        var reachTime = Math.Abs(dif.Length() / angularVelocity.Length());

                        if (angularVelocity.Length() > 0 &&
                            angularAcceleration * reachTime <= angularVelocity.Length() * 2)
                        {
                            angularVelocity -= angularVelocity.NormalizedRot() *
                                               Math.Min(angularVelocity.Length(),
                                                   angularAcceleration * deltaTime);
                        }
                        else
                        {
                            angularVelocity += dif.NormalizedRot() *
                                               Math.Min(dif.Length(),
                                                   angularAcceleration * deltaTime);

                            if (angularVelocity.Length() > maxAngularVelocity)
                            {
                                angularVelocity =
                                    angularVelocity.NormalizedRot() * maxAngularVelocity;
                            }
                        }
                    }
                    else
                    {
                        // Inside ROT_TOLERANCE, spin is damped and rotation moves 2% of the
                        // remaining gap. The early return skips the integration step at the end.
                        if (angularVelocity.Length() > 0)
                        {
                            angularVelocity -= angularVelocity.NormalizedRot() *
                                               Math.Min(angularVelocity.Length(),
                                                   angularAcceleration * deltaTime);
                        }


                        rotation += dif * 0.02f;

                        return;
                    }
                }

                // Runs only when the angle gap exceeds ROT_TOLERANCE or maxAngularVelocity is not
                // positive.
                rotation += angularVelocity * deltaTime * ANGULAR_VELOCITY_SCALE;
            }
            else if (physicsType == PhysicsType.Boat)
            {
                // Boat turns first, then sets its speed, and moves only along its new facing.
                Rot2 dif = TacticalHelpers.DeltaAngleTo(this, targetPos);

                float rotationLenght = (float) Math.Sqrt(dif.yaw * dif.yaw + dif.pitch * dif.pitch);

                if (maxAngularVelocity > 0)
                {
                    // Same braking test as Steering, but without the factor of 2 on angular speed.
                    var reachTime = Math.Abs(rotationLenght / angularVelocity.Length());

                    if (angularVelocity.Length() > 0 &&
                        angularAcceleration * reachTime <= angularVelocity.Length())
                    {
                        angularVelocity -= dif *
                                           Math.Min(angularVelocity.Length(),
                                               angularAcceleration * deltaTime);
                    }
                    else
                    {
                        angularVelocity += dif * angularAcceleration * deltaTime;
                        // The angular velocity's direction is rebuilt from dif each tick, with its
                        // length clamped by the modified maximum.
                        angularVelocity = dif * TacticalHelpers.ClampSigned(
                                              angularVelocity.Length(),
                                              maxAngularVelocity * genericSpeedModifier);
                    }
                }

                rotation += angularVelocity * deltaTime * ANGULAR_VELOCITY_SCALE;


                float velM = maxVelocity * speedFactor * genericSpeedModifier;
                float vel = velocity.Length();

                Vec3 del = targetPos - position;

                float remDist = del.Length();

                // At rest, remTime is infinite, so the braking test fails and the object speeds
                // up. If remDist is also 0, the result is NaN, every comparison is false, and
                // speed is set to 0 because the distance is within tolerance.
                float remTime = remDist / vel;

                float velStep = acceleration * genericSpeedModifier * deltaTime;

                if (desaccelerateOnReach)
                {
                    // Brakes when acceleration × remaining time is at most speed ×
                    // DESACCEL_THREDSHOLD. For example, acceleration 10, speed 3 and distance 1.5
                    // give remTime 0.5, and 10 × 0.5 = 5 ≤ 6, so it brakes.
                    if (Math.Abs(acceleration * genericSpeedModifier * remTime) <=
                        velocity.Length() * DESACCEL_THREDSHOLD)
                    {
                        vel -= velStep;
                    }
                    else
                    {
                        if (remDist > REACH_TOLERANCE)
                            vel += velStep;
                        else
                        {
                            vel = 0;

                            // Inside tolerance, speed is zero and the position closes 10% of the
                            // remaining offset per second.
                            position += del * deltaTime * REACH_ORB_FACTOR;
                        }
                    }

                    // Compares the travel time at top speed with five times the turn time, both
                    // raised to the fifth power. If turning dominates, top speed is scaled down: 1
                    // against 2 gives 1/32 of the maximum, so the object slows while it turns.
                    float testPosX = remDist / (maxVelocity * genericSpeedModifier * speedFactor);
                    float testRotY = dif.Length() / (maxAngularVelocity * genericSpeedModifier) *
                                     TEST_REACH_FACTOR;

                    testPosX = (float) Math.Pow(testPosX, TEST_REACH_POWER);
                    testRotY = (float) Math.Pow(testRotY, TEST_REACH_POWER);

                    if (testPosX < testRotY)
                    {
                        velM = Math.Min(testPosX / testRotY, 1) * maxVelocity * speedFactor *
                               genericSpeedModifier;
                    }
                }
                else
                {
                    if (remDist < REACH_TOLERANCE)
                    {
                        vel = 0;
                    }
                    else
                    {
                        vel += velStep;
                    }
                }

                // Speed stays between 0 and velM, so Boat never moves backward.
                vel = TacticalHelpers.Clamp(vel, 0, velM);

                velocity = rotation.Direction() * vel;
                position += velocity * deltaTime;
            }
            else if (physicsType == PhysicsType.Friction)
            {
                // Decay is proportional to velocity. If one step would reach or pass zero, for
                // example friction 2 × dt 0.6 = 1.2 × velocity, motion stops instead.
                Vec3 decceleration = velocity * friction * deltaTime;

                if (decceleration.Length() < velocity.Length())
                {
                    velocity -= decceleration;
                }
                else
                {
                    velocity = Vec3.zero;
                }

                Rot2 rotDecceleration = angularVelocity * friction * deltaTime;

                if (rotDecceleration.Length() < angularVelocity.Length())
                {
                    angularVelocity -= rotDecceleration;
                }
                else
                {
                    angularVelocity.yaw = 0;
                    angularVelocity.pitch = 0;
                }

                // Unlike the other models, this step is not scaled by ANGULAR_VELOCITY_SCALE.
                rotation += angularVelocity * deltaTime;

                position += velocity * deltaTime;
            }
        }

        /// <summary>
        /// 1 means no reduction. An override returning less than 1 turns on the facing-based
        /// scaling in Steering.
        /// </summary>
        public virtual float GetReverseThrottle()
        {
            return 1;
        }

        public virtual Vec3 HeadingForce()
        {
            return RawSeek(targetPos);
        }

        public virtual Vec3 Heading()
        {
            return rotation.Direction();
        }

        public virtual Vec3 RawSeek(Vec3 pos)
        {
            return (pos - position).Normal();
        }

        /// <summary>
        /// Returns a steering vector no longer than 1: desired velocity minus current velocity,
        /// capped at max speed and then divided by it. At rest with maxVelocity 3, this gives (dir
        /// × 3) / 3, the unit direction to the target.
        /// </summary>
        public virtual Vec3 Seek(Vec3 pos)
        {
            Vec3 dir = pos - position;

            float mag = dir.Length();

            // At zero speed, remTime is infinite, so braking only starts once the object is
            // moving.
            if (desaccelerateOnReach)
            {
                float remTime = mag / velocity.Length();
                if (Math.Abs(acceleration * remTime) <= velocity.Length() * DESACCEL_THREDSHOLD)
                {
                    return GetBrakeForce();
                }
            }

            // The desired velocity is in the same direction as the difference between the desired and agent's positions.
            float fmaxSpeed = maxVelocity * GetGenericSpeedModifier();

            if (fmaxSpeed == 0)
                return Vec3.zero;

            var velDif = dir.Normal() * fmaxSpeed - velocity;

            if (velDif.Length() > fmaxSpeed)
            {
                velDif = velDif.Normal() * fmaxSpeed;
            }

            return velDif / fmaxSpeed;
        }

        public virtual Vec3 GetSeekForce()
        {
            return Seek(targetPos);
        }

        public virtual Vec3 GetForceVector()
        {
            return GetSeekForce().Normal();
        }

        public virtual Vec3 GetBrakeForce()
        {
            return (Vec3.zero - velocity).Normal();
        }

        /// <summary>
        /// Clears stop, sets the target and, if given, speedFactor. Returns true when the target is
        /// already within REACH_TOLERANCE, and in that case keeps the existing objectiveRotation.
        /// </summary>
        public virtual bool SetDestiny(Vec3 targetPos, float? speedFactor = null)
        {
            stop = false;

            this.targetPos = targetPos;

            if (speedFactor != null)
                this.speedFactor = speedFactor.Value;

            Vec3 del = targetPos - position;

            float remDist = del.Length();

            bool outTolerance = remDist < REACH_TOLERANCE;

            if (!outTolerance)
            {
                objectiveRotation = new Rot2(this.targetPos - position);
            }

            return outTolerance;
        }

        /// <summary>
        /// Aims at a point 10 units ahead along the current facing.
        /// </summary>
        public virtual void Advance(float speedFactor = 1)
        {
            SetDestiny(position + rotation.Direction() * 10, speedFactor);
        }

        /// <summary>
        /// Turns an absolute speed into a speedFactor, ignoring the generic modifier: speed 1.5
        /// with maxVelocity 3 gives 0.5.
        /// </summary>
        public virtual void AdvanceAtSpeed(float speed)
        {
            Advance(speed / maxVelocity);
        }

        /// <summary>
        /// Divides by the modified top speed. When that top speed is 0, speedFactor is set to 0
        /// instead of dividing by zero.
        /// </summary>
        public virtual bool GoTowardsAtSpeed(Vec3 targetPos, float speed)
        {
            float modVel = maxVelocity * GetGenericSpeedModifier();

            if (modVel == 0)
            {
                return SetDestiny(targetPos, modVel);
            }

            return SetDestiny(targetPos, speed / modVel);
        }


        /// <summary>
        /// Adds to velocity directly, with no mass or speed cap applied here.
        /// </summary>
        public virtual void ApplyForce(Vec3 dir, float deltaTime)
        {
            velocity += dir * deltaTime;
        }

        /// <summary>
        /// Collision points sit at both ends of the long x axis, and the bounds and half bounds are
        /// cached for collision tests.
        /// </summary>
        public virtual void AssignPhysicalProperties()
        {
            float halfLong = longValue / 2.0f;

            collisionPoints[0] = new Vec3(halfLong, 0, 0);
            collisionPoints[1] = new Vec3(-halfLong, 0, 0);

            cachedBounds = new Vec3(longValue, tallValue, wideValue);
            halfCachedBounds = cachedBounds / 2f;
        }

        /// <summary>
        /// Builds a grid of points in the xz plane, spaced AVOID_BOX_OPTIMAL_STEP apart and
        /// mirrored into all four quadrants. With wideValue 4, longValue 6 and default arguments,
        /// halfZ is 3 and halfX is 4. The steps are 0 and 2.1 on each axis, giving the origin plus
        /// 12 points. Points on an axis appear twice, because -0 equals 0.
        /// </summary>
        public void CalculateAvoidBox(float overSizeAdd = 0, float overSizeRel = 1)
        {
            var points = new List<Vec3>(1);

            float halfZ = (wideValue / 2f) * (AVOID_RADIUS_SCALE.z * overSizeRel) +
                          AVOID_RADIUS_ADD.z +
                          overSizeAdd;

            float halfX = (longValue / 2f) * (AVOID_RADIUS_SCALE.x * overSizeRel) +
                          AVOID_RADIUS_ADD.x +
                          overSizeAdd;

            points.Add(new Vec3(0, 0, 0));

            for (float z = 0; z <= halfZ; z += AVOID_BOX_OPTIMAL_STEP)
            {
                for (float x = 0; x <= halfX; x += AVOID_BOX_OPTIMAL_STEP)
                {
                    if (x == 0 && z == 0)
                        continue;

                    points.Add(new Vec3(-x, 0, -z));
                    points.Add(new Vec3(-x, 0, z));
                    points.Add(new Vec3(x, 0, -z));
                    points.Add(new Vec3(x, 0, z));
                }
            }

            avoidBoxPoints = points.ToArray();
        }

        public bool CheckPointCollision(Vec3 point, Vec3? offset = null, Vec3? bounds = null)
        {
            return CheckPointCollisionScaled(point, Vec3.one, Vec3.zero, offset, bounds);
        }

        /// <summary>
        /// A point collides when each of its components, after the offset and the multiplication by
        /// rotation, lies within bound × scale / 2 + add. The limits are inclusive. With bounds (6,
        /// 2, 4) and default scale, x must be in [-3, 3], y in [-1, 1] and z in [-2, 2].
        /// </summary>
        public bool CheckPointCollisionScaled(Vec3 point, Vec3 scaleCollider, Vec3 addSizeCollider = default(Vec3),
            Vec3? offset = null, Vec3? bounds = null)
        {
            // A given offset is subtracted from position before the difference is taken.
            Vec3 dif = offset != null ? point - (position - offset.Value) : point - position;

            dif *= rotation;

            scaleCollider *= .5f;

            Vec3 cachedBoundsLocal = bounds == null ? cachedBounds : bounds.Value;

            if (dif.x < -cachedBoundsLocal.x * scaleCollider.x - addSizeCollider.x) return false;
            if (dif.x > cachedBoundsLocal.x * scaleCollider.x + addSizeCollider.x) return false;

            if (dif.z < -cachedBoundsLocal.z * scaleCollider.z - addSizeCollider.z) return false;
            if (dif.z > cachedBoundsLocal.z * scaleCollider.z + addSizeCollider.z) return false;

            if (dif.y < -cachedBoundsLocal.y * scaleCollider.y - addSizeCollider.y) return false;
            if (dif.y > cachedBoundsLocal.y * scaleCollider.y + addSizeCollider.y) return false;

            return true;
        }

        public virtual DamageResult TakeDamage(TacticalProjectile projectile)
        {
            return null;
        }

        public virtual float GetGenericSpeedModifier()
        {
            return 1f;
        }

        /// <summary>
        /// Grows with the logarithm of speed: 0 at rest, and ACCURACY_MODIFIER_BY_SPEED (truncated)
        /// at speed e - 1, about 1.718.
        /// </summary>
        public virtual int GetAccuracyDefenseBySpeed()
        {
            return (int) (Math.Log(velocity.Length() + 1f, Math.E) *
                          TacticalShip.ACCURACY_MODIFIER_BY_SPEED);
        }

        public virtual bool CanBeAttacked()
        {
            return !HasState(State.Untargeteable) && !HasState(State.NoProcessAtAll);
        }

        public void AssignState(State s)
        {
            state |= s;
        }

        public void ClearState(State s)
        {
            state &= ~s;
        }

        /// <summary>
        /// True if any bit of s is set, not all of them.
        /// </summary>
        public bool HasState(State s)
        {
            return (state & s) != 0;
        }

        public virtual Vec3? GetCollisionOffest()
        {
            return null;
        }

        public virtual Vec3? GetCollisionBounds()
        {
            return null;
        }

        public virtual bool IsOverKilled()
        {
            return false;
        }
    }
}
