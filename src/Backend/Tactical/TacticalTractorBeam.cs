/*
 * Beam that slows one target ship for the weapon type's duration. Each impact step sets the
 * target's tractorBeamModifier to the slow factor. Once the elapsed time reaches the duration, the
 * beam ends and the modifier is reset to 0.
 */
using Backend.Fleets;
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    public class TacticalTractorBeam : TacticalBeam
    {
        private float time;
        public TacticalTractorBeam()
        {
        }

        public TacticalTractorBeam(TacticalObject owner, WeaponSlot weapon, TacticalShip target): base((TacticalShip)owner, weapon, target)
        {
        }

        protected override void PreTravelingSetup()
        {
            base.PreTravelingSetup();
            this.physicsType = PhysicsType.None;
        }

        public override void Update(float deltaTime)
        {
            this.time += deltaTime;
            // Until the duration is reached, the base beam update runs and drives the impact
            // steps.
            if (this.time >= this.weapon.WeaponType.duration)
            {
                this.DoImpact(null);
                (target as TacticalShip).tractorBeamModifier = 0f;
            }
            else
            {
                base.Update(deltaTime);
            }
        }

        /// <summary>
        /// Always false, so the beam never registers a collision of its own.
        /// </summary>
        protected override bool CheckCollide()
        {
            return false;
        }

        protected override void OnImpactStep()
        {
            (target as TacticalShip).tractorBeamModifier = this.weapon.WeaponType.slowFactor;
        }
    }
}
