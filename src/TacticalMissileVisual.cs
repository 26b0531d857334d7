/*
 * Animates a missile in two phases. Before backend impact its effect follows the backend position;
 * after it, the effect flies on to a raycast impact point at the missile's speed. In both phases a
 * noise wobble is layered on top. Firing chooses MIRV-fragment or normal effects, attaches
 * heavy-armored and ECCM extras under the traveling effect, copies the first trail's material and
 * builds noise curves from the distance to the target. After frontend impact the trail fades out,
 * and fragmented MIRV missiles spawn their own destroy effect instead of the base impact.
 */
using System;
using Backend.Tactical;
using UnityEngine;

public class TacticalMissileVisual : TacticalProjectileVisual
{
    /// <summary>
    /// These are the noise settings; OnFired builds one curve from each entry when a target exists.
    /// </summary>
    public NoiseConfig[] noise;
    /// <summary>
    /// The wobble ramps in over this distance after launch and ramps out over it before the target.
    /// </summary>
    public float noiseProximityReduction = 2f;
    public WeaponEffectStep flashEffectMIRV;
    public WeaponEffectStep travelingEffectECCM;
    public WeaponEffectStep travelingEffectHA;
    public WeaponEffectStep travelingEffectMIRV;
    public WeaponEffectStep impactEffectDestroyMIRV;
    public float freePathSize = 1f;
    public float freePathAdvance = 1f;
    /// <summary>
    /// The heavy-armored and ECCM extras live as children of the traveling effect.
    /// </summary>
    private WeaponEffectStep effectECCM;
    private WeaponEffectStep effectHA;
    private CurveXYZ[] noises;
    private Material lineRendererMaterial;
    private float distanceTraveled;
    /// <summary>
    /// pos is the missile's path position before wobble. lastPos is the displayed position one
    /// frame earlier, used to add up the distance traveled.
    /// </summary>
    private Vector3 pos;
    private Vector3 lastPos;

    public TacticalMissile Missile
    {
        get
        {
            return (TacticalMissile)this.tacticalObj;
        }
    }

    public override void Awake()
    {
    }

    public override void Initialize(TacticalObject missile)
    {
        base.Initialize(missile);
        this.pos = Utils.Vec3ToVector3(this.Missile.position);
        this.lastPos = this.pos;
        // A MIRV fragment copies showVisualFX from its parent missile's visual, looked up by owner
        // ID. If that visual is not registered, a warning is logged and the fragment keeps its own
        // setting.
        if (this.Missile.owner is TacticalMissile && (this.Missile.owner as TacticalMissile).weapon.IsMIRV())
        {
            if (this.stv.tacticalObjectVisuals.ContainsKey(this.Missile.owner.ID))
            {
                this.showVisualFX = (this.stv.tacticalObjectVisuals[this.Missile.owner.ID] as TacticalMissileVisual).showVisualFX;
            }
            else
            {
                Debug.LogWarning("TacticalMissileVisual.Initialize(): Trying to access visual object for owner, but it does not exist!");
            }
        }
    }

    public override void OnUpdate()
    {
        if (!this.backendImpacted)
        {
            this.UpdateTransform();
            // The backend-driven position is captured here, before the wobble below is added on
            // top of it.
            this.pos = this.travelingEffect.transform.position;
        }
        else if (!this.frontendImpacted)
        {
            // This frame's advance comes from the missile's backend velocity.
            Vector3 frameStep = Utils.Vec3ToVector3(this.Missile.velocity) * Time.deltaTime;
            if (!this.frontendImpactHit.HasValue)
            {
                // The raycast runs only until a hit is cached; later frames just move toward the
                // stored point.
                RaycastHit? imp = this.GetImpactHit(this.travelingEffect.transform.position, frameStep, true);
                if (imp.Value.IsHit())
                {
                    this.frontendImpactHit = imp;
                }
                else
                {
                    // With nothing ahead, impact happens at the effect's current spot, with the
                    // normal facing back along the motion.
                    RaycastHit raycastHit = new RaycastHit();
                    raycastHit.point = this.travelingEffect.transform.position;
                    raycastHit.normal = -frameStep.normalized;
                    this.OnFrontendImpacted(raycastHit);
                    return;
                }
            }
            Vector3 point = this.frontendImpactHit.HasValue ? this.frontendImpactHit.Value.point : this.GetTargetPosition();
            // Coming within 0.01 units of the impact point counts as arrival.
            if ((this.travelingEffect.transform.position - point).magnitude < 0.01f)
            {
                this.OnFrontendImpacted(this.frontendImpactHit.Value);
                return;
            }
            Vector3 toTarget = point - this.travelingEffect.transform.position;
            if (toTarget.magnitude > 0.01f)
            {
                // The effect faces the impact point with a fixed -90 degree yaw added.
                this.travelingEffect.transform.rotation = Quaternion.LookRotation(toTarget) * Quaternion.Euler(0f, -90f, 0f);
            }
            // Only the unwobbled position advances; the wobble is reapplied below.
            this.pos = Vector3.MoveTowards(this.pos, point, frameStep.magnitude);
        }
        if (!this.frontendImpacted)
        {
            // Distance is summed from the displayed, wobbled position, so the noise curves advance
            // along the path that is actually drawn.
            this.distanceTraveled += (this.GetPosition() - this.lastPos).magnitude;
            this.lastPos = this.GetPosition();
            float distanceToTarget = (this.travelingEffect.transform.position - this.GetTargetPosition()).magnitude;
            Vector3 noiseOffset = Vector3.zero;
            // Noises stays null when firing had no target, and then no wobble is added.
            if (this.noises != null)
            {
                for (int index = 0; index < this.noises.Length; ++index)
                {
                    if (this.noises[index] != null)
                    {
                        noiseOffset += this.noises[index].Evaluate(this.distanceTraveled);
                    }
                }
            }
            // The wobble is scaled by min(1, traveled/reduction, remaining/reduction). With a
            // reduction of 2, 1 unit traveled and 10 units left, the factor is 0.5, so the wobble
            // fades in at launch and fades out near the target.
            Vector3 wobbleOffset = noiseOffset * Mathf.Min(1f, Mathf.Min(this.distanceTraveled / this.noiseProximityReduction, distanceToTarget / this.noiseProximityReduction));
            // The +90 degree yaw undoes the -90 degree yaw used when turning the effect toward the
            // impact point, and the offset is then applied in the frame of the effect's rotation.
            this.travelingEffect.transform.position = this.pos + this.travelingEffect.transform.rotation * Quaternion.Euler(0f, 90f, 0f) * wobbleOffset;
        }
        else if (this.lineRendererMaterial != null)
        {
            Color color = this.lineRendererMaterial.GetColor("_TintColor");
            // Trail alpha drops by 2 per second, so a fully opaque trail fades out in half a
            // second.
            color.a = Mathf.MoveTowards(color.a, 0.0f, 2f * Time.deltaTime);
            this.lineRendererMaterial.SetColor("_TintColor", color);
        }
        if (this.fired && this.flashEffectMIRV != null)
        {
            // After firing, the MIRV flash is kept at the interpolated fire position every frame.
            this.flashEffectMIRV.transform.position = this.GetInterpolatedFirePos();
        }
    }

    public override void OnFired()
    {
        // MIRV fragments get only their own flash and traveling effects. The heavy-armored, ECCM
        // and normal flash effects belong to normal missiles.
        if (this.Missile.WeaponType.isMirvFragment)
        {
            this.flashEffectMIRV = WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffectMIRV", new Vector3?(Utils.Vec3ToVector3(this.Missile.position)), new Quaternion?());
            this.travelingEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffectMIRV", new Vector3?(), new Quaternion?());
        }
        else
        {
            this.travelingEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffect", new Vector3?(), new Quaternion?());
            if (this.Projectile.weapon.IsHeavyArmored())
            {
                this.effectHA = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffectHA", new Vector3?(), new Quaternion?());
                if (this.effectHA != null)
                {
                    // Each extra is parented with zero offset, so it moves with the traveling
                    // effect.
                    this.effectHA.transform.parent = this.travelingEffect.transform;
                    this.effectHA.transform.localPosition = Vector3.zero;
                }
                else
                {
                    Debug.LogWarning("effectHA not asigned in TacticalMissileVisual - " + this.gameObject.name);
                }
            }
            if (this.Projectile.weapon.IsECCM())
            {
                this.effectECCM = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffectECCM", new Vector3?(), new Quaternion?());
                if (this.effectECCM != null)
                {
                    this.effectECCM.transform.parent = this.travelingEffect.transform;
                    this.effectECCM.transform.localPosition = Vector3.zero;
                }
                else
                {
                    Debug.LogWarning("effectECCM not asigned in TacticalMissileVisual - " + this.gameObject.name);
                }
            }
            this.flashEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffect", new Vector3?(this.TacticalObjectPosition), new Quaternion?());
        }
        if (this.travelingEffect.Trails.Count > 0)
        {
            WeaponEffectStep.TrailInfo trail = this.travelingEffect.Trails[0];
            // Only the first trail gets its own material copy, and that copy is what fades after
            // impact and is cleared on destroy.
            trail.trail.material = new Material(trail.originalMaterial);
            this.lineRendererMaterial = trail.trail.material;
        }
        if (this.Missile != null && this.Missile.target != null)
        {
            // Each noise curve spans twice the launch distance to the target.
            float noiseSpan = Utils.Vec3ToVector3(this.Missile.target.position - this.Missile.position).magnitude * 2f;
            this.noises = new CurveXYZ[this.noise.Length];
            for (int index = 0; index < this.noises.Length; ++index)
            {
                this.noises[index] = new CurveXYZ(this.noise[index], noiseSpan);
            }
        }
    }

    public override Vector3 GetPosition()
    {
        // The displayed position, including wobble, is used once the missile has fired; before
        // that, the stored path position is used.
        if (this.fired && this.travelingEffect != null)
        {
            return this.travelingEffect.transform.position;
        }
        return this.pos;
    }

    public override void OnDestroyed(bool skipEffect = false)
    {
        if (this.lineRendererMaterial != null)
        {
            // Zeroing the tint alpha hides the trail immediately instead of letting it fade.
            Color color = this.lineRendererMaterial.GetColor("_TintColor");
            color.a = 0.0f;
            this.lineRendererMaterial.SetColor("_TintColor", color);
        }
        base.OnDestroyed(skipEffect);
    }

    public override void OnDestroyed(RaycastHit hit)
    {
        // Fragmented MIRV missiles skip the base destroy handling and spawn their own effect at
        // the hit, facing along the surface normal.
        if (!this.Missile.mirvFragmented)
        {
            base.OnDestroyed(hit);
        }
        else
        {
            this.impactEffectDestroyMIRV = WeaponEffectsManager.Get().CreateEffect(this, this, "impactEffectDestroyMIRV", new Vector3?(hit.point), new Quaternion?(Quaternion.LookRotation(hit.normal)));
        }
    }

    public override Quaternion GetRotationQuat()
    {
        return this.travelingEffect.transform.rotation;
    }
}
