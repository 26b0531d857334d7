using System;
using System.Collections;
using UnityEngine;
using Backend.Tactical;

/// <summary>
/// Visual of a ship in a tactical battle: its squadron, selection flags, special-module effects,
/// retreat, and a destruction that drifts and fades before the object is removed.
/// </summary>
public class TacticalShipVisual : TacticalObjectVisual
{
    public GameObject rendererContainer;
    public GameObject enginesEffectOff;
    public GameObject povCam;
    public GameObject tutorialHighlightEffect;
    public Texture2D hpbarIcon;

    /// <summary>
    /// Seconds a destroyed ship drifts before fading, and the seconds the fade takes.
    /// </summary>
    public float destroyTime = 2f;
    public float destroyAlphaTime = 1f;
    public float destroyDriftSpeed = 2f;

    [NonSerialized]
    public Bounds hullBounds;
    [NonSerialized]
    public TacticalSquadronVisual ownerSquadronVisual;
    [NonSerialized]
    public Vector3 startupPosition;
    [NonSerialized]
    public Transform originalParent;

    private WeaponEffectStep afterburnerEffect;
    private WeaponEffectStep matrixShieldEffect;
    private WeaponEffectStep energyAbsorbEffect;
    private Vector3 destroyDirection;

    public TacticalShip Ship
    {
        get { return tacticalObj as TacticalShip; }
    }

    public bool Selected { get; set; }
    public bool Highlighted { get; set; }
    public bool Hovered { get; set; }
    public bool Invalidated { get; private set; }

    public bool Concealed
    {
        get { return (backendState & TacticalObject.State.Concealed) != 0; }
    }

    public bool IsSpaceMonster
    {
        get { return Ship.owner is Backend.Civilizations.MonsterCivilization; }
    }

    /// <summary>
    /// Hull bounds are kept in the ship's unscaled local space; users scale them by lossyScale.
    /// Trails stay off while the player places squadrons, since every move would draw a streak.
    /// </summary>
    public override void Initialize(TacticalObject ship)
    {
        base.Initialize(ship);

        Bounds b = hullCollider != null ? hullCollider.bounds : new Bounds(transform.position, Vector3.zero);
        hullBounds = new Bounds(b.center - transform.position, Utils.DivideVector3(b.size, transform.lossyScale));

        if (GetComponent<TacticalObjectVisualPos>() == null)
            gameObject.AddComponent<TacticalObjectVisualPos>().Init(this);

        SetTrails(false);
    }

    public void ApplyDecal()
    {
        Vector4 decal = new Vector4();
        switch (Ship.blueprint.decalIdx)
        {
            case 0: decal.x = 1; break;
            case 1: decal.y = 1; break;
            case 2: decal.z = 1; break;
            case 3: decal.w = 1; break;
        }
        foreach (MeshRenderer mr in rendererContainer.GetComponentsInChildren<MeshRenderer>())
            foreach (Material m in mr.materials)
                m.SetVector("_DesignMasksSelect", decal);
    }

    public void Invalidate(bool value)
    {
        Invalidated = value;
    }

    public void SetTrails(bool value)
    {
        foreach (TrailRenderer trail in GetComponentsInChildren<TrailRenderer>(true))
            trail.enabled = value;
    }

    public void SetActive(bool value)
    {
        gameObject.SetActive(value);
    }

    public bool CanBeSelected()
    {
        return !Invalidated && !destroyed && (backendState & TacticalObject.State.IgnoreProcess) == 0;
    }

    public bool CanReceiveOrders()
    {
        return CanBeSelected() && (backendState & (TacticalObject.State.IgnoreUserOrder | TacticalObject.State.Retreating)) == 0;
    }

    public void DeployEnded()
    {
        SetTrails(true);
    }

    /// <summary>
    /// Undoes what the intro's HideShip turned off. Invalidated ships stay as they are.
    /// </summary>
    public void OnIntroCompleted()
    {
        if (Invalidated || destroyed)
            return;

        SetActive(true);
        rendererContainer.SetActive(true);
        if (enginesEffectOff != null)
            enginesEffectOff.SetActive(true);
        enabled = true;
        GetComponent<TacticalObjectVisualPos>().enabled = true;
        SetTrails(true);
    }

    public void TutorialHighlight(bool value)
    {
        Highlighted = value;
        if (tutorialHighlightEffect != null)
            tutorialHighlightEffect.SetActive(value);
    }

    public void PlayMonsterAttack(string trigger)
    {
        Animator animator = GetComponentInChildren<Animator>();
        if (animator != null)
            animator.SetTrigger(trigger);
    }

    public void OnBeginRetreat()
    {
        WeaponEffectsManager.CreateEffectLocal(this, stv.effectOnFTLWarmup);
    }

    /// <summary>
    /// The ship jumps out: the jump flash stays where it was and the ship leaves without an
    /// explosion.
    /// </summary>
    public void OnEndRetreat()
    {
        WeaponEffectsManager.CreateEffectWorld(this, stv.effectOnFTLStart, GetPosition(), GetRotationQuat());
        OnDestroyed(true);
    }

    /// <summary>
    /// FTL messages place their effects at the jump's start and destination; the on/off modules
    /// keep one effect on the ship while they are on.
    /// </summary>
    public void OnShipSpecial(MessageTacticalSpecialModule m)
    {
        if (m is MessageTacticalOnFTLWarmup)
        {
            WeaponEffectsManager.CreateEffectLocal(this, stv.effectOnFTLWarmup);
        }
        else if (m is MessageTacticalOnFTLStart)
        {
            WeaponEffectsManager.CreateEffectWorld(this, stv.effectOnFTLStart, GetPosition(), GetRotationQuat());
        }
        else if (m is MessageTacticalOnFTLEnd)
        {
            WeaponEffectsManager.CreateEffectWorld(this, stv.effectOnFTLEnd, Utils.Vec3ToVector3((m as MessageTacticalOnFTLEnd).jumpPos), GetRotationQuat());
        }
        else if (m is MessageTacticalOnAfterburner)
        {
            afterburnerEffect = SwitchEffect(afterburnerEffect, stv.effectOnAfterburner, (m as MessageTacticalOnAfterburner).state);
        }
        else if (m is MessageTacticalOnMatrixShield)
        {
            matrixShieldEffect = SwitchEffect(matrixShieldEffect, stv.effectOnMatrixShield, (m as MessageTacticalOnMatrixShield).state);
        }
        else if (m is MessageTacticalOnEnergyAbsorber)
        {
            energyAbsorbEffect = SwitchEffect(energyAbsorbEffect, stv.effectOnEnergyAbsorb, (m as MessageTacticalOnEnergyAbsorber).state);
        }
    }

    private WeaponEffectStep SwitchEffect(WeaponEffectStep current, WeaponEffectStep prefab, bool on)
    {
        if (on)
            return current != null ? current : WeaponEffectsManager.CreateEffectLocal(this, prefab);
        if (current != null)
            Destroy(current.gameObject);
        return null;
    }

    public override void OnDestroyed(Vector3 direction, bool skipEffect)
    {
        destroyDirection = direction;
        OnDestroyed(skipEffect);
    }

    /// <summary>
    /// Drifts along the killing shot for destroyTime, then fades over destroyAlphaTime. The
    /// squadron visual waits for both before it removes itself.
    /// </summary>
    protected override IEnumerator Vanish()
    {
        SetTrails(false);
        if (enginesEffectOff != null)
            enginesEffectOff.SetActive(false);
        GetComponent<TacticalObjectVisualPos>().enabled = false;

        for (float t = 0; t < destroyTime; t += Time.deltaTime)
        {
            transform.position += destroyDirection * destroyDriftSpeed * Time.deltaTime;
            yield return null;
        }
        for (float t = 0; t < destroyAlphaTime; t += Time.deltaTime)
        {
            SetAlpha(1f - t / destroyAlphaTime);
            yield return null;
        }
        Destroy(gameObject);
    }

    private void SetAlpha(float alpha)
    {
        foreach (Renderer r in renderers)
        {
            if (r == null || !r.material.HasProperty("_Color"))
                continue;
            Color c = r.material.color;
            c.a = alpha;
            r.material.color = c;
        }
    }
}
