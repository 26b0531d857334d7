/*
 * Drives a torpedo's visuals. While the backend torpedo is in flight the transform is updated from
 * it. Once the backend reports impact, the traveling effect is flown at the torpedo's speed to a
 * raycast hit point, or a miss impact is raised at the tactical position if nothing is hit.
 * OnFired creates the effects, adds overloaded variants and gives the trail a private material,
 * which OnUpdate fades after the frontend impact. Position and rotation are reported from the
 * traveling effect.
 */
using UnityEngine;
using Backend.Tactical;
public class TacticalTorpedoVisual : TacticalProjectileVisual
{
    private Material lineRendererMaterial;

    #region API

    public TacticalTorpedo Torpedo
    {
        get { return (TacticalTorpedo)tacticalObj; }
    }

    #endregion

    #region Unity API

    /// <summary>
    /// Empty override, so the base Awake body does not run.
    /// </summary>
    public override void Awake()
    {
    }

    public override void Initialize(Backend.Tactical.TacticalObject missile)
    {
        base.Initialize(missile);
    }

    public override void OnUpdate()
    {
        if (!backendImpacted)
        {
            UpdateTransform();
        }
        else
        {
            if (!frontendImpacted)
            {
                var delta = Utils.Vec3ToVector3(Torpedo.velocity) * Time.deltaTime;
                if (!frontendImpactHit.HasValue)
                {
                    // The ray is cast once and cached in frontendImpactHit, so later frames only
                    // move toward the stored point.
                    RaycastHit hit = GetImpactHit(travelingEffect.transform.position, delta.normalized, false );
                    if (hit.IsHit())
                    {
                        frontendImpactHit = hit;
                    }
                    else
                    {
                        //this means the torpedo didnt hit anything so use attack position instead
                        RaycastHit missHit = new RaycastHit();
                        missHit.point = this.TacticalObjectPosition;
                        // The normal points back along the flight direction, as if the torpedo
                        // struck a surface facing it.
                        missHit.normal = -delta.normalized;
                        OnFrontendImpacted(missHit);
                        return;
                    }
                }

                var targetP = frontendImpactHit.Value.point;
                // Arrival counts at under 0.01 units from the cached point.
                bool near = (travelingEffect.transform.position - targetP).magnitude < 0.01f;
                if (near)
                {
                    OnFrontendImpacted(frontendImpactHit.Value);
                    return;
                }

				Vector3 relPos = targetP - travelingEffect.transform.position;
				// Skipping tiny distances avoids LookRotation on a near-zero vector; the -90° yaw
				// is applied on top of facing the target.
				if ( relPos.magnitude > 0.01f )
				{
					travelingEffect.transform.rotation = Quaternion.LookRotation(relPos)*Quaternion.Euler(0, -90, 0);
				}

                // Step length equals speed times frame time, e.g. a velocity magnitude of 30 at
                // 0.02 s per frame moves 0.6 units.
                travelingEffect.transform.position = Vector3.MoveTowards(travelingEffect.transform.position, targetP, delta.magnitude);
            }
            else if ( lineRendererMaterial != null )
            {
                //LineRenderer materials dont have Fade._Opacity properties, so we do the fade in the material tint color
                Color temp = lineRendererMaterial.GetColor("_TintColor");
				// Alpha drops by 2 per second, so a fully opaque trail fades out in 0.5 s.
				temp.a = Mathf.MoveTowards(temp.a, 0, 2.0f * Time.deltaTime);
				lineRendererMaterial.SetColor("_TintColor", temp);

            }
        }
    }

    public override void OnWarmUp()
    {
        // No warmup effect is created when warmupTime is zero or less; overloaded weapons use the
        // HM effect key.
        if ( Projectile.warmupTime > 0.0f )
        {
            if( Projectile.weapon.IsOverloaded() )
                warmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "warmupEffectHM", TacticalObjectPosition);
            else
                warmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "warmupEffect", TacticalObjectPosition);
        }
    }

    public override void OnFired()
    {
        travelingEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffect");

        WeaponEffectStep tEffect = null;
        if ( Projectile.weapon.IsOverloaded() )
        {
            flashEffect = WeaponEffectsManager.Get().CreateEffect( this, this, "flashEffectHM", TacticalObjectPosition );
            tEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffectHM");
        }
        else
        {
            flashEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffect", TacticalObjectPosition);
        }

        if ( tEffect != null )
        {
            // Parenting the overloaded traveling effect under the base one makes it follow every
            // position and rotation change applied in OnUpdate.
            tEffect.transform.parent = travelingEffect.transform;
        }

        // Use a per-instance trail material so it can be faded independently
        if ( travelingEffect.Trails.Count > 0 )
        {
            var info = travelingEffect.Trails[0];
            // Only the first trail is copied and faded; any other trails keep their materials.
            info.trail.material = new Material(info.originalMaterial);
            lineRendererMaterial = info.trail.material;
        }
    }

    public override void OnFrontendImpacted(RaycastHit hit)
    {
        base.OnFrontendImpacted(hit);

        if (ImpactedObjectVisual != null) // impactedObjectVisual could be null when this impact is a miss contact
        {
            if( Projectile.weapon.IsOverloaded() )
            {
                // The extra hull effect faces along the surface normal and is created only for
                // overloaded weapons that struck a visual.
                WeaponEffectStep modifiedEffect2 =  WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "impactEffectOnHullHM", hit.point, Quaternion.LookRotation(hit.normal));
                // connect the created explosion to the hull impact
                if (modifiedEffect2 != null)
                {
                    modifiedEffect2.transform.parent = impactEffectOnHull.transform;
                }
            }
        }
    }

    public override Quaternion GetRotationQuat()
    {
        return travelingEffect.transform.rotation;
    }

    public override Vector3 GetPosition()
    {
        return travelingEffect.transform.position;
    }
    #endregion
}
