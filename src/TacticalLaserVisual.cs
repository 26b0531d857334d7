/*
 * Draws a laser bolt as a two-point line renderer: the head follows the backend projectile and the
 * tail trails behind it by a capped beam length. Firing picks heavy-mount or normal flash and
 * traveling effects and takes the line from the traveling effect, so the line is not set until
 * OnFired has run. After backend impact the head chases a raycast impact point at the laser's max
 * velocity and raises frontend impact on arrival. The tail then collapses onto the head until the
 * line is hidden.
 */
using Backend.Tactical;
using UnityEngine;

public class TacticalLaserVisual : TacticalProjectileVisual
{
    public float uvScalePerDistance = 1f;
    public float uvAnimSpeed = 5f;
    public float beamLength = 1f;
    /// <summary>
    /// Longest beam for heavy-mount weapons; beamLength is used for all other mounts.
    /// </summary>
    public float beamLengthHM = 1f;
    private const float WIDTH = 0.1f;
    private LineRenderer line;
    private Vector3 startPos;
    /// <summary>
    /// end_0 is the beam head, end_1 the tail; RefreshLinePos copies both into the line renderer
    /// each frame.
    /// </summary>
    private Vector3 end_0;
    private Vector3 end_1;
    private float uvOffset;
    private float currentBeamLength;

    public TacticalLaser Laser
    {
        get
        {
            return (TacticalLaser)this.tacticalObj;
        }
    }

    public override void Awake()
    {
    }

    public override void Initialize(TacticalObject laser)
    {
        base.Initialize(laser);
    }

    private void RefreshLinePos()
    {
        this.line.SetPosition(0, this.end_0);
        this.line.SetPosition(1, this.end_1);
    }

    public override void OnUpdate()
    {
        this.uvOffset -= this.uvAnimSpeed * Time.deltaTime;
        if (!this.backendImpacted)
        {
            // The beam grows with distance from the firing point and is capped by the mount's
            // maximum length. For example, with beamLength 1 and 0.4 units traveled, the beam is
            // 0.4 long.
            this.currentBeamLength = Mathf.Min(!this.Projectile.weapon.IsHeavyMount() ? this.beamLength : this.beamLengthHM, (this.TacticalObjectPosition - this.startPos).magnitude);
            // The beam is also never longer than the owner-to-target distance, so a close target
            // keeps it short.
            this.currentBeamLength = Mathf.Min(this.currentBeamLength, (this.GetTargetPosition() - this.GetOwnerPosition()).magnitude);
            this.end_0 = this.TacticalObjectPosition;
            // The tail sits behind the head, along the backend rotation's direction.
            this.end_1 = this.end_0 - Utils.Vec3ToVector3(this.Laser.rotation.Direction() * this.currentBeamLength);
        }
        else
        {
            if (!this.frontendImpacted)
            {
                Vector3 frontendImpactDir = this.frontendImpactDir;
                // This is how far the head may advance this frame, at the laser's max velocity
                // along the impact direction.
                Vector3 frameStep = frontendImpactDir * this.Laser.maxVelocity * Time.deltaTime;
                if (!this.frontendImpactHit.HasValue)
                {
                    // The raycast runs only while no hit is cached; once found, the hit is stored
                    // so later frames just move toward it.
                    RaycastHit impactHit = this.GetImpactHit(this.end_0, frameStep, true);
                    if (impactHit.IsHit())
                    {
                        this.frontendImpactHit = new RaycastHit?(impactHit);
                    }
                    else
                    {
                        // With no surface ahead, impact happens right at the head, with the normal
                        // facing back along the travel direction.
                        RaycastHit raycastHit = new RaycastHit();
                        raycastHit.point = this.end_0;
                        raycastHit.normal = -frontendImpactDir;
                        this.OnFrontendImpacted(raycastHit);
                        return;
                    }
                }
                Vector3 previousHity = this.frontendImpactHit.HasValue ? this.frontendImpactHit.Value.point : this.GetTargetPosition();
                // Coming within 0.01 units of the hit point counts as arrival.
                if ((this.end_0 - previousHity).magnitude < 0.01f)
                {
                    this.OnFrontendImpacted(this.frontendImpactHit.Value);
                    return;
                }
                Vector3 vector = previousHity - this.travelingEffect.transform.position;
                if (vector.sqrMagnitude > 0.01f)
                {
                    // A fixed -90 degree yaw is added to the look rotation toward the hit, and the
                    // turn is skipped when the effect is nearly on the point.
                    this.travelingEffect.transform.rotation = Quaternion.LookRotation(vector) * Quaternion.Euler(0f, -90f, 0f);
                }
                this.end_0 = Vector3.MoveTowards(this.end_0, previousHity, frameStep.magnitude);
                // The tail keeps the beam length behind the moving head, along the impact
                // direction.
                this.end_1 = this.end_0 - frontendImpactDir * this.currentBeamLength;
            }
            else
            {
                // After frontend impact the tail slides onto the head at max velocity. MoveTowards
                // lands exactly on 0, so the equality check below can hide the line once it has
                // fully collapsed.
                this.currentBeamLength = Mathf.MoveTowards(this.currentBeamLength, 0f, this.Laser.maxVelocity * Time.deltaTime);
                this.end_1 = this.end_0 - Utils.Vec3ToVector3(this.Laser.rotation.Direction()) * this.currentBeamLength;
                if (this.currentBeamLength == 0.0)
                {
                    this.line.enabled = false;
                }
            }
        }
        this.RefreshLinePos();
    }

    public override Quaternion GetRotationQuat()
    {
        // After frontend impact the rotation follows the impact direction; before that it follows
        // the beam from tail to head.
        if (this.frontendImpacted)
        {
            return Quaternion.LookRotation(this.frontendImpactDir);
        }
        return Quaternion.LookRotation(this.GetDirection());
    }

    public override Vector3 GetDirection()
    {
        return (this.end_0 - this.end_1).normalized;
    }

    public override void OnWarmUp()
    {
        // Heavy mounts with a positive warm-up time get the heavy-mount warm-up effect. Other
        // mounts get the normal one. A warm-up time of zero or less creates no effect.
        if (this.Projectile.warmupTime > 0.0 && this.Projectile.weapon.IsHeavyMount())
        {
            this.warmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "warmupEffectHM", new Vector3?(this.TacticalObjectPosition), new Quaternion?());
        }
        else
        {
            if (this.Projectile.warmupTime <= 0.0)
            {
                return;
            }
            this.warmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "warmupEffect", new Vector3?(this.TacticalObjectPosition), new Quaternion?());
        }
    }

    public override void OnFired()
    {
        WeaponEffectStep weaponEffectStep1 = null;
        WeaponEffectStep weaponEffectStep2 = null;
        if (this.Projectile.weapon.IsHeavyMount())
        {
            weaponEffectStep1 = WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffectHM", new Vector3?(this.TacticalObjectPosition), new Quaternion?());
            weaponEffectStep2 = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffectHM", new Vector3?(), new Quaternion?());
        }
        // Non-heavy mounts, or heavy-mount effects that came back null, fall back to the normal
        // flash and traveling effects.
        if (weaponEffectStep1 == null)
        {
            weaponEffectStep1 = WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffect", new Vector3?(this.TacticalObjectPosition), new Quaternion?());
        }
        if (weaponEffectStep2 == null)
        {
            weaponEffectStep2 = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffect", new Vector3?(), new Quaternion?());
        }
        this.flashEffect = weaponEffectStep1;
        this.travelingEffect = weaponEffectStep2;
        this.line = this.travelingEffect.GetComponent<LineRenderer>();
        this.line.enabled = true;
        // The material is copied so changes to this laser's line do not touch the shared original
        // material.
        this.line.material = new Material(this.travelingEffect.originalMaterial);
        this.end_0 = this.TacticalObjectPosition;
        // startPos marks the firing point from which the beam's growth is measured.
        this.startPos = this.end_0;
        this.Update();
    }
}
