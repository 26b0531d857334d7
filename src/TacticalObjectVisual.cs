using System;
using System.Collections;
using UnityEngine;
using Backend.Tactical;

/// <summary>
/// Base of every visual in a tactical battle. It follows its backend object through the poses the
/// tactical stage interpolates between simulation ticks, and plays its own destruction.
/// </summary>
public abstract class TacticalObjectVisual : MonoBehaviour
{
    /// <summary>
    /// Snapshot of one object in one simulation tick, written by the simulation thread.
    /// </summary>
    public class TickTacticalObject
    {
        public int state;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 beamOrigin;
        public Vector3 beamEnd;
        public bool showFX;
    }

    public GameObject destroyEffect;
    public Collider hullCollider;
    public Collider shieldCollider;

    [NonSerialized]
    public Vector3 interpolatedPosition;
    [NonSerialized]
    public Quaternion interpolatedRotation = Quaternion.identity;
    [NonSerialized]
    public TacticalObject.State backendState;

    protected TacticalObject tacticalObj;
    protected StageTacticalView stv;
    protected bool destroyed;
    protected Renderer[] renderers = new Renderer[0];

    public TacticalObject TacticalObject
    {
        get { return tacticalObj; }
    }

    public Vector3 TacticalObjectPosition
    {
        get { return Utils.Vec3ToVector3(tacticalObj.position); }
    }

    /// <summary>
    /// Projectiles override this with nothing, as they never measure or fade their renderers.
    /// </summary>
    public virtual void Awake()
    {
        renderers = GetComponentsInChildren<Renderer>(true);
    }

    /// <summary>
    /// Starts at the backend pose, so nothing slides in from the origin before the first tick,
    /// and registers with the tactical stage, which refreshes the pose from then on.
    /// </summary>
    public virtual void Initialize(TacticalObject obj)
    {
        tacticalObj = obj;
        stv = GameStage.Ref.GetStage<StageTacticalView>();

        interpolatedPosition = TacticalObjectPosition;
        interpolatedRotation = Quaternion.Euler(0, -obj.rotation.yaw * Mathf.Rad2Deg, -obj.rotation.pitch * Mathf.Rad2Deg);
        backendState = obj.state;

        stv.ReportObject(this);
    }

    public virtual void Update()
    {
        if (destroyed)
        {
            return;
        }
        UpdateTransform();
    }

    /// <summary>
    /// Takes the pose for the current point between the two ticks being blended.
    /// </summary>
    public void DoInterpolation()
    {
        stv.RefreshObject(this, stv.GetInterp());
    }

    public virtual void UpdateTransform()
    {
        transform.position = interpolatedPosition;
        transform.rotation = interpolatedRotation;
    }

    public virtual Vector3 GetPosition()
    {
        return transform.position;
    }

    public virtual Quaternion GetRotationQuat()
    {
        return transform.rotation;
    }

    public virtual Vector3 GetScale()
    {
        return transform.localScale;
    }

    public virtual TacticalObjectVisual GetTarget()
    {
        return null;
    }

    public TacticalObjectVisual GetObjectVisual(TacticalObject obj)
    {
        return obj == null ? null : stv.GetObject(obj);
    }

    /// <summary>
    /// World bounds of everything drawn; with nothing drawn, the position and a zero size.
    /// </summary>
    public void CalculateCenterAndSize(out Vector3 center, out Vector3 size)
    {
        Bounds bounds = new Bounds(GetPosition(), Vector3.zero);
        bool first = true;
        foreach (Renderer r in renderers)
        {
            if (r == null || !r.enabled)
                continue;
            if (first)
                bounds = r.bounds;
            else
                bounds.Encapsulate(r.bounds);
            first = false;
        }
        center = bounds.center;
        size = bounds.size;
    }

    public virtual void OnReceiveImpact(TacticalProjectileVisual projectile, RaycastHit hit)
    {
    }

    public virtual void OnShieldImpact(TacticalProjectileVisual projectile, RaycastHit hit)
    {
    }

    public void PlaySound(string key, string fallbackKey = null)
    {
        stv.PlaySound(this, key, fallbackKey);
    }

    /// <summary>
    /// Runs once. The destroy effect replaces the prefab reference with its instance, scaled like
    /// this object, and outlives it under the weapon effects manager.
    /// </summary>
    public virtual void OnDestroyed(bool skipEffect = false)
    {
        if (destroyed)
        {
            return;
        }
        destroyed = true;

        if (!skipEffect && destroyEffect != null)
        {
            destroyEffect = Instantiate(destroyEffect, GetPosition(), GetRotationQuat());
            destroyEffect.transform.parent = WeaponEffectsManager.Get().transform;
            destroyEffect.transform.localScale = GetScale();
        }

        stv.RemoveObject(this);
        ReleaseEffects();
        StartCoroutine(Vanish());
    }

    /// <summary>
    /// Destroyed by a hit coming from direction; only ships use the direction.
    /// </summary>
    public virtual void OnDestroyed(Vector3 direction, bool skipEffect)
    {
        OnDestroyed(skipEffect);
    }

    protected virtual IEnumerator Vanish()
    {
        Destroy(gameObject);
        yield break;
    }

    /// <summary>
    /// Pooled effects parented here go back to the pool instead of dying with this object.
    /// </summary>
    void ReleaseEffects()
    {
        foreach (WeaponEffectStep effect in GetComponentsInChildren<WeaponEffectStep>(true))
        {
            effect.transform.parent = WeaponEffectsManager.Get().transform;
            effect.ResetInmediate();
        }
    }
}
