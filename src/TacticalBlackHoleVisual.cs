/*
 * Renders a black hole that appears at its target point instead of traveling there. Warm-up adds a
 * cast-point effect at the target, and firing moves the base traveling effect onto the target
 * position. Direction stays fixed forward. Once the backend reports impact, the next update raises
 * frontend impact with an empty hit.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalBlackHoleVisual : TacticalProjectileVisual
{
    public WeaponEffectStep castPointWarmupEffect;

    public TacticalBlackHole BlackHole
    {
        get
        {
            return (TacticalBlackHole)this.tacticalObj;
        }
    }

    public override void Awake()
    {
    }

    public override void Initialize(TacticalObject blackhole)
    {
        base.Initialize(blackhole);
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
        this.castPointWarmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "castPointWarmupEffect", new Vector3?(Utils.Vec3ToVector3(this.BlackHole.targetPos)), new Quaternion?());
    }

    public override void OnFired()
    {
        base.OnFired();
        this.travelingEffect.transform.position = Utils.Vec3ToVector3(this.BlackHole.targetPos);
    }

    public override Vector3 GetDirection()
    {
        return Vector3.forward;
    }
}
