/*
 * Drives the on-screen effects and sounds of one backend projectile. Each frame, Update compares
 * backendState, which is written from outside, with the last state it handled and passes any
 * change to OnStateChanged. That runs the warm-up, fire and backend-impact steps in order, and
 * runs any earlier step that was skipped. Effects are made through WeaponEffectsManager only when
 * showVisualFX is true; otherwise a backend impact goes straight to an effect-free impact path.
 * Once frontendImpacted is set, postImpactDestroyTime counts down in Update and the visual
 * destroys itself at zero. Subclasses hook in through OnWarmUp, OnFired, OnBackendImpacted,
 * OnFrontendImpacted and OnUpdate.
 */
using UnityEngine;
using System;
using Backend.Tactical;

public class TacticalProjectileVisual : TacticalObjectVisual
{
    public TacticalObjectVisual ImpactedObjectVisual
    {
        get
        {
            // Stays null until a backend impact stores damageResult, then resolves the object that
            // was actually hit, which need not be the projectile's current target.
            return damageResult == null ? null : GetObjectVisual(damageResult.tacticalTarget);
        }
    }

    public TacticalObjectVisual TargetObjectVisual
    {
        get { return GetObjectVisual(Projectile.GetTarget()); }
    }

    public DamageResult DamageResult
    {
        get { return damageResult; }
    }

    public TacticalProjectile Projectile
    {
        get
        {
            return (TacticalProjectile)base.tacticalObj;
        }
    }

    public bool FrontedImpacted 
    {
        get
        {
            return frontendImpacted;
        }
    }

    /// <summary>
    /// Empty override, so whatever the base Awake does is not run for projectiles.
    /// </summary>
    public override void Awake()
    {
    }

    public override TacticalObjectVisual GetTarget()
    {
        return TargetObjectVisual; 
    }

    /// <summary>
    /// Only true after a backend impact has recorded a result whose target was destroyed.
    /// </summary>
    public bool IsAboutToDestroyTarget()
    {
        if (damageResult == null)
            return false;
        return damageResult.targetDestroyed;
    }

    /// <summary>
    /// state is the last value handled by OnStateChanged, and backendState is the value set from
    /// outside. Both start at None, so nothing runs until backendState changes.
    /// </summary>
    protected TacticalProjectile.ProjectileState state = TacticalProjectile.ProjectileState.None;
    public TacticalProjectile.ProjectileState backendState = TacticalProjectile.ProjectileState.None;

    /// <summary>
    /// Seconds from frontend impact to self-destruction. Update subtracts from this field directly,
    /// so the value is used up.
    /// </summary>
    public float postImpactDestroyTime = 1.5f;
    public WeaponEffectStep warmupEffect, warmupEffectHM, flashEffect,flashEffectHM, travelingEffect,travelingEffectHM, impactEffectOnHull,impactEffectOnHullHM;
    [HideInInspector]
    public WeaponEffectStep impactEffectOnShield;
    public WeaponEffectStep impactEffectDestroy, enveloping;
    public GameObject shieldVFXSphereEnvelop;

    protected TacticalObjectVisual owner;
    protected DamageResult damageResult;
    protected Vector3 frontendImpactDir = Vector3.zero;


    protected bool showVisualFX;
    /// <summary>
    /// These flags let a later state run the warm-up or fire step that an earlier state never
    /// reached.
    /// </summary>
    protected bool warmed, fired, backendImpacted, frontendImpacted;
    protected RaycastHit? frontendImpactHit;

    public override void Initialize(TacticalObject projectile)
    {
        base.Initialize(projectile);
        // The owner visual may be missing. GetOwnerPosition and GetInterpolatedFirePos handle a
        // null owner.
        owner = stv.GetObject(Projectile.owner);
        WeaponEffectsManager.Get().OnProjectileCreated(this, out showVisualFX);

        //inherit visual
        try
        {
            // When the target is itself a projectile, this one copies that projectile's
            // showVisualFX so both are shown or hidden together. Any failure in the lookup or cast
            // is swallowed and leaves the manager's choice in place.
            if (Projectile.GetTarget() as TacticalProjectile != null)
            {
                TacticalProjectileVisual targetProjectile = stv.tacticalObjectVisuals[Projectile.GetTarget().ID] as TacticalProjectileVisual;
                showVisualFX = targetProjectile.showVisualFX;
            }
        }
        catch (Exception)
        {
        }

        // The base versions set the starting pose; the override would also move travelingEffect,
        // which does not exist yet.
        base.DoInterpolation();
        base.UpdateTransform();
    }

    public override void UpdateTransform()
    {
        DoInterpolation();
        if (travelingEffect != null)
        {
            travelingEffect.transform.position = interpolatedPosition;
            travelingEffect.transform.rotation = interpolatedRotation;
        }
    }

    public virtual void OnStateChanged(TacticalProjectile.ProjectileState state)
    {
        if (state == TacticalProjectile.ProjectileState.WarmingUp)
        {
            OnWarmUpInternal();
            if (Projectile.WeaponType.useAttackAnimation)
            {
                // The attack animation plays only when the owner is a ship visual flagged as a
                // space monster.
                if(owner is TacticalShipVisual && (owner as TacticalShipVisual).IsSpaceMonster)
                    (owner as TacticalShipVisual).PlayMonsterAttack(Projectile.WeaponType.attackTrigger);
            }
        }
        else if (state == TacticalProjectile.ProjectileState.Traveling)
        {
            // A projectile first seen while Traveling or Impacting still gets its warm-up and fire
            // steps, in that order.
            if (!warmed) OnWarmUpInternal();
            if (!fired) OnFiredInternal();
        }
        else if (state == TacticalProjectile.ProjectileState.Impacting)
        {
            if (!warmed) OnWarmUpInternal();
            if (!fired) OnFiredInternal();
        }
        else if ((state & TacticalProjectile.ProjectileState.Impacted) != 0)
        {
            if (!fired) OnFiredInternal();
            OnBackendImpactedInternal(Projectile.ImpactDamageResult);
        }
    }

    private void PlayStateSound(string state)
    {
        // Example: model "laser" on a heavy mount gives "LASER_HM_FIRE", with "LASER_FIRE" passed
        // as the second name. Overloaded is checked last, so it replaces HM_ when both apply.
        string name = Projectile.WeaponType.model.ToUpper() + "_";
        string hmoh = string.Empty;
        if (Projectile.weapon.IsHeavyMount())
            hmoh = "HM_";
        if (Projectile.weapon.IsOverloaded())
            hmoh = "OV_";
        PlaySound(name + hmoh + state, name + state);
    }

    private void OnWarmUpInternal()
    {
        warmed = true;
        if (showVisualFX)
        {
            // The sound checks the weapon type's warmupTime, while OnWarmUp checks the
            // projectile's own warmupTime.
            if (Projectile.WeaponType.warmupTime > 0)
                PlayStateSound("WARMUP");
            OnWarmUp();
        }
    }

    public virtual void OnWarmUp()
    {
        if (Projectile.warmupTime > 0)
        {
            warmupEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "warmupEffect", TacticalObjectPosition);
        }
    }

    private void OnFiredInternal()
    {
        warmed = true;
        fired = true;
        if (showVisualFX)
        {
            PlayStateSound("FIRE");
            OnFired();
        }
    }

    public virtual void OnFired()
    {
        flashEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "flashEffect", TacticalObjectPosition);
        // The traveling effect is made with no position; UpdateTransform moves it to the
        // interpolated pose.
        travelingEffect = WeaponEffectsManager.Get().CreateEffect(this, this, "travelingEffect");
    }

    private void OnBackendImpactedInternal(DamageResult r)
    {
        backendImpacted = true;
        // The result is stored before the branch so ImpactedObjectVisual resolves inside
        // OnFrontendImpactedInternal.
        this.damageResult = r;
        if (showVisualFX)
            OnBackendImpacted(r);
        else
            OnFrontendImpactedInternal();
    }

    public virtual void OnBackendImpacted(DamageResult r)
    {
        // With effects shown, the base class only records the direction here and does not set
        // frontendImpacted. The post-impact countdown starts only once OnFrontendImpacted is
        // called.
        frontendImpactDir = GetDirection();
    }

    /// <summary>
    /// Impact handling for hidden projectiles: damage text, and destruction of the hit object when
    /// the result says so, with no effects or sounds.
    /// </summary>
    private void OnFrontendImpactedInternal()
    {
        frontendImpacted = true;
        if (ImpactedObjectVisual == null)
            return;
        if (stv.tacticalController.showDamageFeedback)
        {
            SingletonMono<DamageFeedback>.Get().CreateDamageText(damageResult, TargetObjectVisual);
        }
        if (damageResult.targetDestroyed)
            ImpactedObjectVisual.OnDestroyed(Utils.Vec3ToVector3(this.Projectile.rotation.Direction().Normal()), false);
    }

    public virtual void OnFrontendImpacted(RaycastHit hit)
    {
        this.frontendImpacted = true;
        // A hit that did not register falls back to the projectile's current position.
        if (!Unity3dExt.IsHit(hit))
            hit.point = TacticalObjectPosition;
        // The projectile's own destroy effect is spawned before the null check, so it plays even
        // when no hit object is known.
        OnDestroyed(hit);
        if (ImpactedObjectVisual == null)
            return;

        if (CinematicCamera.Ref != null) 
            CinematicCamera.Ref.OnProjectileImpact(this, ImpactedObjectVisual as TacticalShipVisual);

            string name = Projectile.WeaponType.model.ToUpper() + "_";
        string hmoh = string.Empty;
        if (Projectile.weapon.IsHeavyMount())
                hmoh = "HM_";
        if (Projectile.weapon.IsOverloaded())
                hmoh = "OV_";
        if (damageResult != null)
        {
            if (stv.tacticalController.showDamageFeedback)
            {
                if (damageResult.missed)
                    PlaySound(name + "MISS", "GENERIC_MISS");
                else
                {
                    if (damageResult.oneKillShot)
                        PlaySound("HIT_ONE_SHOT_KILL",null);
                    else
                        PlaySound(name + hmoh + "HIT", name + "HIT");
                }
                SingletonMono<DamageFeedback>.Get().CreateDamageText(damageResult, ImpactedObjectVisual);
            }
        }
        // A hit point more than 4.5 units from the hit object's centre is snapped to that centre.
        // For example, a point at (10,0,0) against an object at the origin moves to the origin.
        // The normal then points from the centre back to this transform.
        if ((hit.point - ImpactedObjectVisual.GetPosition()).magnitude > 4.5f)
        {
            hit.point = ImpactedObjectVisual.GetPosition();
            hit.normal = this.transform.position - ImpactedObjectVisual.GetPosition();
            // If the projectile sits within 0.1 of the centre, the normal becomes up so
            // LookRotation gets a usable vector.
            if (hit.normal.magnitude < 0.1)
                hit.normal = Vector3.up;
        }
        if (damageResult.shieldHit)
        {
            ImpactedObjectVisual.OnShieldImpact(this, hit);
            // A shield effect is created only when this field already holds an object; the created
            // step then replaces it.
            if (impactEffectOnShield)
            {
                impactEffectOnShield = WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "impactEffectOnShield",
                    hit.point, Quaternion.LookRotation(hit.normal));
            }
            PlaySound(name + hmoh + "HIT_SHIELD", name + "HIT_SHIELD");
        }
        else if (impactEffectOnHull)
        {
            WeaponEffectStep hmEff = null;
            // Heavy mounts try the HM hull effect first and fall back to the regular one when the
            // manager returns null.
            if (Projectile.weapon.IsHeavyMount())
            {
                hmEff = WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "impactEffectOnHullHM", hit.point, Quaternion.LookRotation(hit.normal));
            }
            if (hmEff == null)
            {                
                hmEff = WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "impactEffectOnHull", hit.point, Quaternion.LookRotation(hit.normal));
            }
            impactEffectOnHull= hmEff;
            PlaySound(name + hmoh + "HIT_HULL", name + "HIT_HULL");
        }
        if (Projectile.weapon.IsEnveloping())
        {
            enveloping = WeaponEffectsManager.Get().CreateEffect(this, ImpactedObjectVisual, "enveloping", hit.point, Quaternion.LookRotation(hit.normal));
        }
        ImpactedObjectVisual.OnReceiveImpact(this, hit);
        // The destruction direction comes from the backend projectile's rotation, not from the hit
        // normal.
        if (damageResult.targetDestroyed)
            ImpactedObjectVisual.OnDestroyed(Utils.Vec3ToVector3(this.Projectile.rotation.Direction().Normal()), false);
    }

    public virtual void OnDestroyed(RaycastHit hit)
    {
        Quaternion rot;
        // A zero normal would give LookRotation a zero vector, so identity is used instead.
        if (hit.normal != Vector3.zero) 
            rot = Quaternion.LookRotation(hit.normal);
        else 
            rot = Quaternion.identity;
        impactEffectDestroy = WeaponEffectsManager.Get().CreateEffect(this, this, "impactEffectDestroy", hit.point, rot);
    }

    /// <summary>
    /// False in the camera's abstract mode, which makes GetImpactHit skip raycasting.
    /// </summary>
    private bool ShouldShowEffect()
    {
        return !stv.tacticalController.tacticalCamera.IsAbstractMode();
    }

    /// <summary>
    /// Finds where the shot meets the target's shield or hull collider. It returns early with this
    /// position when there is no damage result, and with the target position when there is no
    /// target visual, effects are hidden or the collider is missing. Otherwise it casts rays up to
    /// 30 units long, turning from advDir toward the target in steps of 0.1, and returns the first
    /// hit or a default hit.
    /// </summary>
    public RaycastHit GetImpactHit(Vector3 from, Vector3 advDir, bool stepMoveToTargetPos = true)
    {
        RaycastHit hit = new RaycastHit();
        hit.normal = -advDir;
        if (damageResult == null)
        {
            hit.point = GetPosition();
            return hit;
        }
        if (TargetObjectVisual == null || !ShouldShowEffect())
        {
            hit.point = GetTargetPosition();
            return hit;
        }
        Collider toCollider = damageResult.shieldHit ? TargetObjectVisual.shieldCollider : TargetObjectVisual.hullCollider;
        if (toCollider == null)
        {
            hit.point = GetTargetPosition();
            return hit;
        }
        Vector3 targetPos = GetTargetPosition();
        Quaternion fromRot = Quaternion.LookRotation(advDir);
        // Aiming from 0.01 behind from keeps the look vector non-zero even when the target sits
        // exactly at from.
        Quaternion toRot = Quaternion.LookRotation(targetPos - (from - advDir * 0.01f));

        float deltaLerp = 0.1f;
        float lerpValue = 0f;

        Vector3 ammoDir = fromRot * Vector3.forward;
        // The ray origin moves 2 units back along the travel direction so a collider the
        // projectile has already entered is still hit.
        from = from - ammoDir * 2f;

        while (lerpValue <= 1f)
        {
            Quaternion q = Quaternion.Lerp(fromRot, toRot, lerpValue);
            Vector3 dir = q * Vector3.forward;

            Ray ray = new Ray(from, dir);
            if (toCollider.Raycast(ray, out hit, 30f))
            {
                return hit;
            }

            // With stepping turned off, only the straight-ahead ray is tried.
            if (!stepMoveToTargetPos)
                break;
            lerpValue += deltaLerp;
        }
        RaycastHit hit2 = new RaycastHit();
        return hit2;
    }

    public Vector3 GetOwnerPosition()
    {
        if (owner != null)
            return owner.GetPosition();
        // When no owner visual exists, the backend owner's position is used.
        return Projectile.owner.position.Vec3ToVector3();
    }

    public Vector3 GetTargetPosition()
    {
        // Order of preference: the hit object after impact, then the target visual, then the
        // backend target's position, then this projectile's own position when there is no target.
        if (damageResult != null && ImpactedObjectVisual!=null)
            return ImpactedObjectVisual.GetPosition();
        if (TargetObjectVisual != null)
            return TargetObjectVisual.GetPosition();
         if (Projectile.GetTarget() == null)
            return GetPosition();
        return Projectile.GetTarget().position.Vec3ToVector3();
    }

    public virtual Vector3 GetDirection()
    {
       // Depends on travelingEffect, which OnFired creates.
       return (travelingEffect.transform.rotation * travelingEffect.transform.forward).normalized;
    }

    public sealed override void Update()
    {
        DoInterpolation();
        if (frontendImpacted)
        {
            postImpactDestroyTime -= Time.deltaTime;
            if (postImpactDestroyTime <= 0)
            {
                this.OnDestroyed(false);
            }
        }
        // Only the latest backend state is seen each frame, and intermediate states are lost;
        // OnStateChanged makes up the skipped steps.
        if (backendState != state)
        {
            state = backendState;
            OnStateChanged(state);
        }
        if (showVisualFX)
        {
            if (warmed && warmupEffect != null)
            {
                // Warm-up and flash effects follow the muzzle as the owner moves.
                warmupEffect.transform.position = GetInterpolatedFirePos();
            }
            if (fired && flashEffect != null)
            {
                flashEffect.transform.position = GetInterpolatedFirePos();
            }
            if (!destroyed && fired)
            {
                OnUpdate();
            }
        }
    }

    /// <summary>
    /// Keeps the last fire position once the owner visual is gone. It stays at zero if none was
    /// ever computed.
    /// </summary>
    private Vector3 lastInterpolatedFirePos;
    public virtual Vector3 GetInterpolatedFirePos()
    {
        if (owner == null)
            return lastInterpolatedFirePos;
        // The raw fire offset is rotated by the owner's interpolated rotation and added to the
        // owner's position.
        var firePos = owner.GetPosition() + owner.interpolatedRotation * Projectile.GetRawFirePosition().Vec3ToVector3();
        lastInterpolatedFirePos = firePos;
        return firePos;
    }

    public virtual void OnUpdate()
    {

    }

    public override Vector3 GetScale()
    {
        return Vector3.one * Projectile.weapon.GetScale();
    }
}
