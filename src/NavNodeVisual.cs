using UnityEngine;
using Backend.Galaxy;

/// <summary>
/// Base of the galaxy map visuals of navigation nodes (stars, planets, warp gates, anomalies,
/// portals). It keeps the backend node and the client's visual data, and gets the discovery and
/// exploration calls of the galaxy stage.
/// </summary>
public abstract class NavNodeVisual : MonoBehaviour
{
    public GalaxyTargeteable targeteable;

    protected Reporter report = new Reporter(string.Empty);

    public NavigationNode NodeSource { get; private set; }

    public VisualNodeData NodeData { get; private set; }

    /// <summary>
    /// Set by OnDiscovered; a subclass that overrides OnUndiscovered without calling the base
    /// keeps it.
    /// </summary>
    public bool Discovered
    {
        get { return NodeData != null; }
    }

    public virtual float ScaleFactor
    {
        get { return 1f; }
    }

    public void SetupNodeData(NavigationNode node)
    {
        NodeSource = node;
        report.SetObject(this);
        if (targeteable == null)
            targeteable = GetComponentInChildren<GalaxyTargeteable>(true);
        OnInitialized();
    }

    protected virtual void OnInitialized()
    {
    }

    public BlockMarker GetBlockMarker()
    {
        return GetComponent<BlockMarker>();
    }

    public virtual void OnDiscovered(VisualNodeData data)
    {
        NodeData = data;
    }

    public virtual void OnUndiscovered()
    {
        NodeData = null;
    }

    public virtual void OnExplored()
    {
    }

    public virtual void OnUnexplored()
    {
    }

    public virtual void OnForcedRefresh()
    {
    }

    public virtual void StartGuidedTutorialHighlight()
    {
    }

    public virtual void StopGuidedTutorialHightlight()
    {
    }
}
