/*
 * Presents a projectile with no traveling visuals of its own. Its direction stays forward. Once
 * the backend reports impact, the next update raises frontend impact with an empty hit and
 * returns.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalNullVisual : TacticalProjectileVisual
{
    public TacticalNullProjectile NullProjectile
    {
        get
        {
            return (TacticalNullProjectile)this.tacticalObj;
        }
    }

    public override void Awake()
    {
    }

    public override void Initialize(TacticalObject nullProjectile)
    {
        base.Initialize(nullProjectile);
    }

    public override void OnUpdate()
    {
        if (!this.frontendImpacted && this.backendImpacted)
        {
            this.OnFrontendImpacted(default(RaycastHit));
            return;
        }
    }

    public override Vector3 GetDirection()
    {
        return Vector3.forward;
    }
}
