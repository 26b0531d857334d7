/*
 * Shows a pulsar centred on its source. Warm-up adds a cast-point effect at the projectile
 * position on top of the base warm-up, and firing moves the base traveling effect to this object's
 * position and scales it. After backend impact, frontend impact follows on the next update.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalPulsarVisual : TacticalProjectileVisual
{
    public WeaponEffectStep castPointWarmupEffect;

    public override void Awake()
    {
    }

    public override void Initialize(TacticalObject pulsar)
    {
        base.Initialize(pulsar);
    }

    public override void OnUpdate()
    {
        if (!this.frontendImpacted && this.backendImpacted)
        {
            this.OnFrontendImpacted(default(RaycastHit));
            return;
        }
    }

    public override void OnWarmUp()
    {
        base.OnWarmUp();
        this.castPointWarmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "castPointWarmupEffect", new Vector3?(Utils.Vec3ToVector3(this.Projectile.position)), new Quaternion?());
    }

    public override void OnFired()
    {
        base.OnFired();
        this.travelingEffect.transform.position = this.TacticalObjectPosition;
        int hullScale = this.Projectile is TacticalPulsar ? (this.Projectile.owner as TacticalShip).blueprint.hull.hullClass : 1;
        // The scale is the owner's hull class times the visual scale for a TacticalPulsar,
        // otherwise just the visual scale. Hull class 3 with a visual scale of 0.5 gives 1.5.
        this.travelingEffect.transform.localScale = Vector3.one * hullScale * this.Projectile.WeaponType.visualScale;
    }

    public override Vector3 GetDirection()
    {
        return Vector3.forward;
    }
}
