using System;
using UnityEngine;
using Backend.Galaxy;

/// <summary>
/// Warp gate or wormhole on the galaxy map. Its renderers show only while it is discovered; color
/// is the owning empire's lane color, blended along the empire lanes by the galaxy stage.
/// </summary>
public class WarpGateVisual : NavNodeVisual
{
    public static Color defaultColor = new Color(1f, 1f, 1f, 0f);

    [NonSerialized]
    public Color color = defaultColor;

    public Warpgate WarpgateSource
    {
        get { return NodeSource as Warpgate; }
    }

    public override void OnDiscovered(VisualNodeData data)
    {
        base.OnDiscovered(data);
        SetRenderersVisible(true);
    }

    public override void OnUndiscovered()
    {
        base.OnUndiscovered();
        SetRenderersVisible(false);
    }

    private void SetRenderersVisible(bool visible)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            r.enabled = visible;
    }
}
