/*
 * Shows a tactical nebula. After base initialization it scales the object uniformly by the
 * backend's final size and attaches TacticalObjectVisualPos to follow the backend position; the
 * other overrides only defer to the base class.
 */
using UnityEngine;
using Backend;
using GameCore;
using UnityEngine.Rendering;
using Backend.Tactical;

public class TacticalNebulaeVisual : TacticalObjectVisual {

    public TacticalNebulae Nebulae
    {
        get { return tacticalObj as TacticalNebulae; }
    }

    public override void Initialize(TacticalObject nebulae)
    {
        base.Initialize(nebulae);
        transform.localScale = Vector3.one * Nebulae.finalSize;
        
        TacticalObjectVisualPos pos = gameObject.AddComponent<TacticalObjectVisualPos>();
        pos.Init(this);
    }

    public override void Update()
    {
        base.Update();

        if (destroyed)
        {
            return;
        }
    }

    public override void OnDestroyed(bool skipEffect = false)
    {
        base.OnDestroyed(skipEffect);
    }

    /// <summary>
    /// Left empty because TacticalObjectVisualPos moves the object.
    /// </summary>
    public override void UpdateTransform()
    {
    }
}
