/*
 * Shows plasma-web damage on the target it hits. Firing marks the visual warmed and fired by
 * itself and attaches the traveling effect to the target's visual. While the stepped projectile is
 * impacting and has not ended, each update shows damage text for the current impact result. On
 * frontend impact the effect is moved back under this visual before the base handling runs.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalPlasmaWebDamageVisual : TacticalProjectileVisual
{
    public override void Awake()
    {
    }

    public override void OnFired()
    {
        this.warmed = true;
        this.fired = true;
        this.travelingEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffect", new Vector3?(), new Quaternion?());
        if (this.TargetObjectVisual != null)
        {
            // Parenting to the target visual with a zero local position puts the effect at the
            // target's origin and makes it move with the target.
            this.travelingEffect.transform.parent = this.TargetObjectVisual.transform;
        }
        this.travelingEffect.transform.localPosition = Vector3.zero;
    }

    public override void Initialize(TacticalObject nullProjectile)
    {
        base.Initialize(nullProjectile);
    }

    public override void OnUpdate()
    {
        if (this.backendImpacted)
        {
            if (!this.frontendImpacted)
            {
                this.OnFrontendImpacted(default(RaycastHit));
                return;
            }
        }
        else if (this.state == TacticalProjectile.ProjectileState.Impacting && !(this.Projectile as TacticalEnergyProjectileStepped).ended)
        {
            this.OnImpacting();
        }
    }

    public override void UpdateTransform()
    {
    }

    private void OnImpacting()
    {
        this.damageResult = this.Projectile.ImpactDamageResult;
        // With no damage result this frame, no text is shown.
        if (this.damageResult == null)
        {
            return;
        }
        SingletonMono<DamageFeedback>.Get().CreateDamageText(this.damageResult, this.TargetObjectVisual);
    }

    public override void OnFrontendImpacted(RaycastHit hit)
    {
        this.travelingEffect.transform.parent = this.transform;
        base.OnFrontendImpacted(hit);
    }

    public override Vector3 GetDirection()
    {
        return Vector3.forward;
    }
}
