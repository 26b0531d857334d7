/*
 * Shows a lightning field as one traveling effect pinned to the projectile's position, with no
 * direction of its own. On firing, the effect is scaled by the owner ship's hull class times the
 * weapon's visual scale, or by the visual scale alone when the projectile is not a
 * TacticalLightningField. After backend impact, frontend impact follows on the next update.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalLightningFieldVisual : TacticalProjectileVisual
{
    public override void Awake()
    {
    }

    public override void Initialize(TacticalObject nullProjectile)
    {
        base.Initialize(nullProjectile);
    }

    public override void OnFired()
    {
        this.travelingEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffect", new Vector3?( Utils.Vec3ToVector3(this.Projectile.position)), new Quaternion?());
        int hullScale = this.Projectile is TacticalLightningField ? (this.Projectile.owner as TacticalShip).blueprint.hull.hullClass : 1;
        this.travelingEffect.transform.localScale = Vector3.one * hullScale * this.Projectile.WeaponType.visualScale;
    }

    public override void OnUpdate()
    {
        if (!this.frontendImpacted && this.backendImpacted)
        {
            this.OnFrontendImpacted(default(RaycastHit));
            return;
        }
    }

    public override void UpdateTransform()
    {
        // Until OnFired has created the effect there is nothing to move.
        if (this.travelingEffect != null)
        {
            this.travelingEffect.transform.position = Utils.Vec3ToVector3(this.Projectile.position);
        }
    }

    public override Vector3 GetDirection()
    {
        return Vector3.forward;
    }
}
