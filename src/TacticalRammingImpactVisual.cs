/*
 * Shows a ramming hit as a single impact prefab chosen by the ramming ship's hull class. Once the
 * backend reports impact, the prefab is spawned halfway between the owner ship and the target,
 * facing the target. Frontend impact is then raised with an empty hit.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalRammingImpactVisual : TacticalProjectileVisual
{
    public GameObject impactBig;
    public GameObject impactMedium;
    public GameObject impactSmall;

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
            TacticalShipVisual owner = this.owner as TacticalShipVisual;
            TacticalShip ship = owner.Ship;
            GameObject original;
            // Hull classes up to 2 pick the small impact, 3 and 4 the medium one, and anything
            // above 4 the big one; class 3, for example, gets the medium impact.
            if (ship.baseBlueprint.hull.hullClass <= 2)
            {
                original = this.impactSmall;
            }
            else if (ship.baseBlueprint.hull.hullClass <= 4)
            {
                original = this.impactMedium;
            }
            else
            {
                original = this.impactBig;
            }

            Vector3 toTarget = this.GetTargetPosition() - owner.transform.position;
            // This is the midpoint between owner and target: an owner at (0,0,0) and a target at
            // (10,0,0) give (5,0,0).
            Vector3 position = owner.transform.position +  toTarget.normalized * toTarget.magnitude / 2f;
            Quaternion rotation = Quaternion.LookRotation(this.GetTargetPosition() - owner.transform.position);
            GameObject.Instantiate(original, position, rotation);
            this.OnFrontendImpacted(new RaycastHit());
        }
    }

    public override Vector3 GetDirection()
    {
        return Vector3.forward;
    }
}
