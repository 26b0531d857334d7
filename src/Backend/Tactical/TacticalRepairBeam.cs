/*
 * Beam fixed to a single target that always reports 100 accuracy. It ends itself once an impact
 * step leaves the target ship's hull integrity at 1. Destruction of the target triggers nothing.
 */
using Backend.Fleets;
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    public class TacticalRepairBeam : TacticalBeam
    {
        public TacticalRepairBeam() { }

        public TacticalRepairBeam(TacticalShip owner, WeaponSlot weaponSlot, TacticalShip target)
            : base(owner, weaponSlot, target)
        {
            this.allowRetargeting = false;
        }

        public override int GetAccuracy() { return 100; }

        protected override void OnImpactStep()
        {
            base.OnImpactStep();
            var targetShip = (ImpactDamageResult.target as TacticalShip);

            // The float comparison is exact, so the beam ends only when hull integrity is
            // precisely 1.
            if (targetShip.hullIntegrity == 1f)
            {
                ended = true;
            }
        }

        protected override void OnTargetDestroyed()
        {
        }

    }
}
