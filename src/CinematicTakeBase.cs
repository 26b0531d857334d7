/*
 * A camera take that a CinematicCamera drives, with subclasses supplying wantedPos and wantedLook.
 * CanBeSet gates a take by reuse cooldown, battle time window and battle-ended state. Target
 * picking flattens every ship visual, filters it through IsTargetValid, sorts it by GetShipScore
 * and hands the list to Utils.GetItemByChances with the score as each ship's chance. OnEnter rolls
 * the duration and an optional FOV effect, then snaps the camera to its pose. Each fixed-step
 * Process advances time, applies FOV and shake, and reports to cam when time runs out. cam must be
 * assigned before any of these calls, since each one reads it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Backend.Tactical;
using static Backend.Tactical.TaskForce;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public class CinematicTakeBase {
    /// <summary>
    /// Compared with the squared speed from LengthSq, so a ship counts as static below a speed of
    /// about 0.22.
    /// </summary>
    private const float SPEED_CONSIDERD_AS_STATIC = 0.05f;
    [Space(10)]
    public float chances = 10.0f;

    public bool allowSameHullTake;
    /// <summary>
    /// x and y are the bounds of the random take length, in seconds, that OnEnter rolls.
    /// </summary>
    public Vector2 duration = new Vector2(4, 5);
    public bool canBeOverriden;

    [Space(5)]
    public bool allowStaticShips = true;
    public bool allowNonLeader = true;
    public bool allowOnBattleEnded = true;
    /// <summary>
    /// Bounds on cam.stv.TimeEllapsed checked in CanBeSet; a negative bound disables that side, so
    /// the default allows any time.
    /// </summary>
    public RangeFloat validTime = new RangeFloat(-1, -1);
    /// <summary>
    /// Inclusive hullClass bounds a target must fall within.
    /// </summary>
    public RangeInt allowedHulls = new RangeInt(1,6);
    /// <summary>
    /// Hull classes for which GetCenter aims at the average position of the target's squadron
    /// instead of at the ship itself.
    /// </summary>
    public RangeInt centerSquadronOnHulls = new RangeInt(1,2);

    /// <summary>
    /// Seconds after the last OnEnter before CanBeSet allows the take again, and a negative value
    /// disables the check. For example, 5 with a last use at 20 blocks the take until Time.time
    /// reaches 25.
    /// </summary>
    public float MinReuseTime = -1;

    /// <summary>
    /// Counts down in Process and ends the take at zero or below; CurrentTime counts up and drives
    /// the FOV curve.
    /// </summary>
    public float RemainingTime { get; set; }
    public float CurrentTime { get; set; }
    public TacticalShipVisual Target { get; set; }
    /// <summary>
    /// Caches the last seen position, so callers still get a value after Target becomes null.
    /// Before any target has been seen, it returns Vector3.zero.
    /// </summary>
    protected Vector3 GetTargetPos() {
        if (Target != null) {
            lastTargetPos = Target.transform.position;
        }
        return lastTargetPos;
    }

    /// <summary>
    /// Same caching as GetTargetPos; before any target, this returns the default Quaternion with
    /// all four components zero.
    /// </summary>
    protected Quaternion GetTargetRot() {
        if (Target != null) {
            lastTargetRot = Target.transform.rotation;
        }
        return lastTargetRot;
    }

    [Space(10)]
    [Range(0, 1.0f)]
    public float fovChance;
    public FOVConfig[] fovs;

    public CinematicCamera cam { get; set; }

    /// <summary>
    /// The FOVConfig picked for the current take, or null. Its runtime properties are overwritten
    /// on each OnEnter.
    /// </summary>
    private FOVConfig fov;

    /// <summary>
    /// Reads cam.stv, so cam must be set. Subclasses call this first and then pick their target.
    /// </summary>
    public virtual bool CanBeSet() {
        if (MinReuseTime >= 0 && lastUssageTime + MinReuseTime > Time.time) {
            return false;
        }

        if (validTime.min >= 0 && cam.stv.TimeEllapsed < validTime.min) {
            return false;
        }

        if (validTime.max >= 0 && cam.stv.TimeEllapsed > validTime.max) {
            return false;
        }

        if (!allowOnBattleEnded && cam.stv.Battlefield.HasBattleEnded() ) {
            return false;
        }

        return true;
    }

    public virtual bool CanBeOverriden() {
        return canBeOverriden;
    }

    /// <summary>
    /// A null visual passes. Otherwise each check rejects a ship: non-leaders when they are not
    /// allowed, fighters, a hull class outside allowedHulls, black-holed ships, and slow ships when
    /// static ships are not allowed.
    /// </summary>
    public virtual bool IsTargetValid(TacticalShipVisual s) {

        if (s == null) {
            return true;
        }
        if (!allowNonLeader && !s.Ship.IsLeader(false)) {
            return false;
        }
        if (s.Ship is TacticalFighter) {
            return false;
        }
        if (s.Ship.blueprint.hull.hullClass < allowedHulls.min) {
            return false;
        }
        if (s.Ship.blueprint.hull.hullClass > allowedHulls.max) {
            return false;
        }
        if (s.Ship.HasState(TacticalObject.State.BlackHoled)) {
            return false;
        }
        if (!allowStaticShips && s.TacticalObject.velocity.LengthSq() < SPEED_CONSIDERD_AS_STATIC) {
            return false;
        }
        return true;
    }

    public virtual List<TacticalShipVisual> GetPossibleTargets() {

        // Collects the ship visuals of all squadrons into one list before filtering.
        List<TacticalShipVisual> shipsValids = cam.stv.tacticalSquadronsVisuals.Values.SelectMany(s => s.shipVisuals).Where(s => IsTargetValid(s)).ToList();

        return PrioritizeTargets(shipsValids);
    }

    public virtual TacticalShipVisual GetPossibleTarget() {
        List<TacticalShipVisual> shipsValids = GetPossibleTargets();

        if (shipsValids.Count == 0) {
            return null;
        }

        // Returns null when nothing is valid, so callers must handle a missing target.
        return Utils.GetItemByChances(shipsValids, (s) => GetShipScore(s));
    }

    public virtual List<TacticalShipVisual> PrioritizeTargets(List<TacticalShipVisual> targets) {

        // OrderByDescending puts the highest-scoring ships first.
        var newList = targets.OrderByDescending(s => GetShipScore(s)).ToList();
        return newList;
    }

    public virtual float GetShipScore(TacticalShipVisual sv) {
        // The +10 keeps ships with no incoming damage above zero. For example, 0 damage with 2
        // weapons about to be ready gives 10 * Pow(2, 1.5) ≈ 28.3.
        var val = (sv.Ship.incomingPotentialDamage + 10) * Mathf.Pow(sv.Ship.weaponsAboutToBeReady / 2.0f + 1, 1.5f);

        // Ships on the same side and hull class as the stored last take target are cut to 10%,
        // which becomes 1% after squaring.
        if (!allowSameHullTake
            && lastTakeTargetSide == sv.Ship.BattlefieldSide
            && lastTakeTargetHull == sv.Ship.blueprint.hull.hullClass
        ) {
            val *= 0.1f;
        }

        // Squaring widens the gaps between scores, so 28.3 becomes about 800.
        return val * val;
    }

    /// <summary>
    /// Starts at 0, so a positive MinReuseTime also blocks the take for the first MinReuseTime
    /// seconds of Time.time.
    /// </summary>
    float lastUssageTime = 0;
    public virtual void OnEnter() {
        lastUssageTime = Time.time;

        shakeTime = 0;
        // A random phase per axis in [0, 2π] makes the sine shake pattern differ on each take.
        shakeOffset = new Vector3(Random.value*Mathf.PI*2, Random.value * Mathf.PI * 2, Random.value * Mathf.PI * 2);
        RemainingTime = Random.Range(duration.x, duration.y);
        if (CinematicCamera.debugDontChangeTakes) {
            // The debug flag pushes the end far enough out that the take effectively never
            // finishes.
            RemainingTime += 10000;
        }
        CurrentTime = 0;

        // fov stays null when there are no configs, when the roll fails or when GetItemByChances
        // returns nothing.
        if (fovs.Length > 0 && Random.value < fovChance) {
            fov = Utils.GetItemByChances(fovs, (f) => f.chances);
            if (fov != null) {
                // The original FOV is stored so OnExit can restore it and Process can offset from
                // it.
                fov.OriginalFOV = cam.CamRef.fieldOfView;
                fov.FOVDelay = Random.Range(fov.fovDelay.x, fov.fovDelay.y);
                fov.FOVModify = Random.Range(fov.fovModify.x, fov.fovModify.y);
                fov.FOVDuration = Random.Range(fov.fovDuration.x, fov.fovDuration.y);
            }
        } else {
            fov = null;
        }

        // Current pose equals wanted pose, so subclasses must set wantedPos and wantedLook before
        // calling base.OnEnter.
        currentPos = this.wantedPos;
        currentLook = this.wantedLook;

        cam.transform.position = this.currentPos;
        cam.transform.LookAt(this.currentLook);
    }

    /// <summary>
    /// Seconds during which Process keeps feeding shakeTime after the target explodes; it is set in
    /// OnExplosion.
    /// </summary>
    float shakeExplosionTime = 0;

    public virtual void OnExit() {
        if (fov != null) {
            cam.CamRef.fieldOfView = fov.OriginalFOV;
        }
    }

    float shakeTime = 0;
    Vector3 shakeOffset;
    /// <summary>
    /// Adds shakeDuration times force and caps the total at 1. For example, a duration of 0.5 with
    /// force 3 adds 1.5, which is then clamped to 1.
    /// </summary>
    public void DoShake(float force = 1.0f) {
        shakeTime += cam.shakeDuration * force;
        if (shakeTime > 1.0f) shakeTime = 1.0f;
    }

    Vector3 lastTargetPos;
    Quaternion lastTargetRot;
    Vector3 lastCenter;

    protected Vector3 wantedPos;
    protected Vector3 wantedLook;

    protected Vector3 currentPos;
    protected Vector3 currentLook;
    /// <summary>
    /// While RemainingTime is at or below zero, each call notifies cam again, and the rest of the
    /// step still runs.
    /// </summary>
    public virtual void Process() {
        CurrentTime += Time.fixedDeltaTime;
        RemainingTime -= Time.fixedDeltaTime;

        if (RemainingTime <= 0) {
            cam.OnCameraTakeDone();
        }

        if (fov != null ) {
            // The curve input is (CurrentTime - FOVDelay) / FOVDuration. With a delay of 1 and a
            // duration of 2, a CurrentTime of 2 evaluates the curve at 0.5.
            cam.CamRef.fieldOfView = fov.OriginalFOV + fov.fovCurve.Evaluate((CurrentTime - fov.FOVDelay)/fov.FOVDuration) * fov.FOVModify;
        }

        // There is no smoothing: the pose jumps to whatever the subclass wants this step.
        currentPos = wantedPos;
        currentLook = wantedLook;

        if(shakeExplosionTime > 0) {
            shakeExplosionTime -= Time.fixedDeltaTime;
            // This adds fixedDeltaTime while the decay below subtracts unscaledDeltaTime, which
            // sustains the shake during the explosion window without the cap of 1 used by DoShake.
            shakeTime += Time.fixedDeltaTime;
        }

        Vector3 positionOffset = Vector3.zero;
        Quaternion rotationOffset = Quaternion.identity;

        if (shakeTime > 0) {
            shakeTime -= Time.unscaledDeltaTime;
            if (shakeTime < 0) {
                shakeTime = 0;
            }
            // Amplitude scales with the remaining shake. A shakeTime of 0.25 over a shakeDuration
            // of 0.5 gives 50% strength.
            float shakePercent = shakeTime/cam.shakeDuration;
            // The offsets run along the camera's own left and up axes, so the shake is
            // screen-relative.
            positionOffset = (cam.transform.rotation * Vector3.left) * cam.shakeStrength.x * Mathf.Sin(cam.shakeFreq.x * Time.time + shakeOffset.x) * shakePercent;
            positionOffset += (cam.transform.rotation * Vector3.up) * cam.shakeStrength.y * Mathf.Sin(cam.shakeFreq.y * Time.time + shakeOffset.y) * shakePercent;

            Vector3 rotation = Vector3.zero;
            // Doubling the phase decorrelates the rotation shake from the position shake.
            rotation.x = cam.shakeStrengthRot.x * Mathf.Sin(cam.shakeFreqRot.x * Time.time + shakeOffset.x*2) * shakePercent;
            rotation.y = cam.shakeStrengthRot.y * Mathf.Sin(cam.shakeFreqRot.y * Time.time + shakeOffset.y*2) * shakePercent;
            rotation.z = cam.shakeStrengthRot.z * Mathf.Sin(cam.shakeFreqRot.z * Time.time + shakeOffset.z*2) * shakePercent;
            rotationOffset = Quaternion.Euler(rotation.x, rotation.y, rotation.z);
        }

        // LookAt overwrites the rotation, so the rotation offset must be multiplied in after it.
        cam.transform.position = currentPos + positionOffset;
        cam.transform.LookAt(currentLook);
        cam.transform.rotation = cam.transform.rotation * rotationOffset;
    }

    public virtual void OnGUI() {
    }

    /// <summary>
    /// Fighters never cause shake or extend a take.
    /// </summary>
    public virtual void OnExplosion(TacticalShipVisual vs) {
        if (vs.Ship is TacticalFighter) {
            return;
        }

        if (vs == Target) {
            // When the target explodes, at least 2 + hullClass/2 seconds remain. With hullClass 4
            // and 1 second left, both times move by 3, so 4 seconds remain and the FOV curve
            // rewinds.
            float increaseDurration = Mathf.Max(0, 2 + vs.Ship.blueprint.hull.hullClass/2f - RemainingTime);
            RemainingTime += increaseDurration;
            CurrentTime -= increaseDurration;
            shakeExplosionTime = vs.Ship.blueprint.hull.hullClass * cam.explosionShakeDurationByHull;
        }

        // Falls linearly to zero at hullClass * 5 units. A hull of 2 at distance 4 gives 0.6, so
        // DoShake receives 0.15 * 2 * 0.6 = 0.18.
        float shakePower = 1-(vs.transform.position - cam.transform.position).magnitude/(vs.Ship.blueprint.hull.hullClass * 5f);

        if (shakePower < 0.01f) {
            return;
        }

        DoShake( 0.15f * vs.Ship.blueprint.hull.hullClass * shakePower );
    }

    public virtual void OnProjectileImpact(TacticalProjectileVisual projectile, TacticalShipVisual target) {
        // Only impacts on the current target shake the camera; when both are null, the next check
        // returns.
        if (target != Target) {
            return;
        }

        if (target == null || target.Ship == null) {
            return;
        }

        float shakePower = 1-(target.transform.position - cam.transform.position).magnitude/(target.Ship.blueprint.hull.hullClass * 5f);
        if (shakePower < 0.01f) {
            return;
        }

        // For example, maxDamage 50 against a total hull of 1000 with hullClass 4 gives 0.2, which
        // is halved to 0.1; the result never exceeds 0.5.
        float shakeDamage = projectile.Projectile.WeaponType.maxDamage / target.Ship.blueprint.GetTotalHull() * target.Ship.blueprint.hull.hullClass;
        shakeDamage = Mathf.Min(shakeDamage * 0.5f, 0.5f);
        
        if (shakeDamage < 0.01f) {
			return;
		}

        DoShake(shakePower * shakeDamage);
        
    }

    /// <summary>
    /// With no target, this returns the cached center. For a deleted squadron or a hull class
    /// outside centerSquadronOnHulls, it returns the ship's own position; otherwise it returns the
    /// mean of the squadron's ship positions. Each result is cached in lastCenter.
    /// </summary>
    public virtual Vector3 GetCenter() {
        if (Target == null) {
            return lastCenter;
        }

        if (Target.Ship.ownerSquadron.IsDeleted()) {
            lastCenter = Target.transform.position;
            return Target.transform.position;
        }

        var tss = Target;
        if (tss == null || tss.Ship.blueprint.hull.hullClass < centerSquadronOnHulls.min || tss.Ship.blueprint.hull.hullClass > centerSquadronOnHulls.max) {
            lastCenter = Target.GetPosition();
            return lastCenter;
        }

        Vector3 v = Vector3.zero;
        foreach (var item in Target.Ship.ownerSquadron.ships) {
            v = v + Utils.Vec3ToVector3(item.position);
        }
        v = v / Target.Ship.ownerSquadron.ships.Count;

        lastCenter = v;

        return v;
    }

    /// <summary>
    /// Returns a multiplier in [1 - variance, 1 + variance], so 0.2 gives 0.8 to 1.2.
    /// </summary>
    public float GetVariance(float variance) {
        return (1.0f + (Random.value * variance*2 - variance));
    }

    /// <summary>
    /// Static, so these values are shared by every take instance and subclass, and GetShipScore
    /// reads them.
    /// </summary>
    protected static BattlefieldSide lastTakeTargetSide;
    protected static int lastTakeTargetHull;

    /// <summary>
    /// Uses the largest dimension of hullBounds, and Target must be non-null.
    /// </summary>
    public float GetTargetSize() {
        float targetSize = Mathf.Max(Target.hullBounds.size.x, Mathf.Max(Target.hullBounds.size.y, Target.hullBounds.size.z));
        return targetSize;
    }

    /// <summary>
    /// The serialized Vector2 ranges, with x as minimum and y as maximum, are rolled into the
    /// properties on each OnEnter. The default flat-zero curve leaves the FOV unchanged.
    /// </summary>
    [Serializable]
    public class FOVConfig {
        public float OriginalFOV { get; set; }
        public float FOVDelay { get; set; }
        public float FOVModify { get; set; }
        public float FOVDuration { get; set; }

        public float chances = 10.0f;
        public Vector2 fovDelay;
        public Vector2 fovModify;
        public Vector2 fovDuration = new Vector2(1,1);
        public AnimationCurve fovCurve = AnimationCurve.Linear(0, 0, 1, 0);
    }

}
