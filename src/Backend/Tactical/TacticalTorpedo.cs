/*
 * Torpedo fired either at a ship or at a fixed point. PreTravelingSetup applies the fast modifier,
 * leads a moving target to its interception point, sets the launch velocity and loads the
 * semi-guided modifier when the weapon has it. Each Update may rescan for a nearby enemy and bend
 * the rotation toward it. It then advances the torpedo and impacts the first object found at its
 * position.
 */
using System;
using System.Linq;
using GameCore.Utils;
using Backend.Fleets;

namespace Backend.Tactical
{
    [GameData]
    public class TacticalTorpedo : TacticalProjectile
    {
        /// <summary>
        /// The semi-guided target is rescanned once every this many updates. The same value caps
        /// how many found ships are compared.
        /// </summary>
        public const int SEMI_GUIDED_TICKS = 20;
        public Vec3 destiny;

        // Semi guided variables
        public ShipModuleModType semiGuidedMod;

        /// <summary>
        /// Starts at 0, so the first Update with a semi-guided modifier scans immediately.
        /// </summary>
        public int semiGuidedTicks;
        public TacticalShip semiGuidedTarget;
        public float semiGuidedDuration;
        public float semiGuidedTimer;
        public TacticalShip target;

        public TacticalTorpedo()
        {

        }

        public TacticalTorpedo(TacticalShip owner, WeaponSlot weapon, TacticalShip target) : base(weapon, owner)
        {
            this.target = target;
            InitializeTargetSetup(target);
        }

        public TacticalTorpedo(TacticalShip owner, WeaponSlot weapon, Vec3 destiny) : base(weapon, owner)
        {
            this.destiny = destiny;
        }

        public override void SetPhysicalProperties()
        {
            base.SetPhysicalProperties();
        }

        protected override void PreTravelingSetup()
        {
            base.PreTravelingSetup();

            // Check fast modifier
            if (this.weapon.IsFast())
            {
                // Speed is scaled before the interception point is computed, so aiming uses the
                // final speed.
                maxVelocity = maxVelocity * SerializedData<ShipModuleModType>.Get("modifier_fast").speedFactor;
            }

            // Get target position correction, if targeted
            if (this.target != null)
            {
                // Aims at a point near the target, offset by a small random impact position and
                // led by the target's velocity.
                this.destiny = TacticalHelpers.GetInterceptionPoint(this.position, maxVelocity, this.target.position + GetSmallRandomImpactPosition(target), this.target.velocity);
            }

            rotation = TacticalHelpers.AngleTo(this, destiny);
            velocity = Vec3.forward * maxVelocity * rotation;

            // Check semi-guided modifier
            if (this.weapon.IsSemiGuided())
            {
                this.semiGuidedMod = SerializedData<ShipModuleModType>.Get("modifier_semi_guided");
                this.semiGuidedDuration = this.semiGuidedMod.semiGuidedDuration;
                this.semiGuidedTimer = this.semiGuidedMod.semiGuidedDuration;
            }
        }

        public override void Update(float deltaTime)
        {
            if (semiGuidedMod != null)
            {
                this.semiGuidedTicks--;

                if (this.semiGuidedTicks <= 0)
                {
                    this.semiGuidedTicks = SEMI_GUIDED_TICKS;

                    var ships = this.battlefield.grid.GetEnemyShipsOnRadio(this, this.semiGuidedMod.semiGuidedRadius);
                    var max = Math.Min(ships.Count, SEMI_GUIDED_TICKS);

                    this.semiGuidedTarget = null;
                    float distSQ = float.MaxValue;
                    for (int i = 0; i < max; i++)
                    {
                        var localDistSQ = (ships[i].position - position).LengthSq();
                        if (localDistSQ < distSQ)
                        {
                            distSQ = localDistSQ;
                            this.semiGuidedTarget = ships[i] as TacticalShip;
                        }
                    }
                }

                // The timer runs down only while a target is held, or once it has already expired.
                // This keeps guidance time from being spent while there is nothing to steer at.
                if (this.semiGuidedTarget != null || this.semiGuidedTimer <= 0)
                {
                    this.semiGuidedTimer -= deltaTime;
                }

                if (this.semiGuidedTimer >= 0 && this.semiGuidedTarget != null)
                {
                    // Steering strength falls linearly with distance: half the force at half the
                    // radius and zero at the edge. For a target that has moved beyond the radius
                    // since the last scan, the factor becomes negative.
                    var forceFactor = this.semiGuidedMod.semiGuidedForce * (1f - ((this.position - this.semiGuidedTarget.position).Length() / this.semiGuidedMod.semiGuidedRadius));
                    this.rotation = this.rotation + TacticalHelpers.DeltaAngleTo(this, TacticalHelpers.GetInterceptionPoint(this, this.semiGuidedTarget)) * forceFactor;
                }
            }

            // Moves by a fixed step of 1 per update regardless of deltaTime.
            this.Advance(1f);

            var hitedObject = this.battlefield.grid.CheckPointCollisionAgainstObjects(owner, position);
            if (hitedObject != null)
            {
                // Velocity is realigned with the steered rotation before the impact is resolved.
                velocity = rotation.Direction() * maxVelocity;
                DoImpact(hitedObject);
            }
        }

        public override TacticalObject GetTarget()
        {
            return this.target;
        }

        public override TacticalObject GetOriginalTarget()
        {
            return this.target;
        }
    }
}
