/*
 * Shows a plasma web as a stationary effect spawned at the projectile's target position.
 * UpdateTransform is emptied so the effect never follows the projectile. Once the backend reports
 * impact, the next update raises frontend impact with an empty hit.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalPlasmaWebVisual : TacticalProjectileVisual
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
        this.travelingEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffect", new Vector3?(Utils.Vec3ToVector3(this.Projectile.targetPos)), new Quaternion?());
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
    }

    public override Vector3 GetDirection()
    {
        return Vector3.forward;
    }
}
