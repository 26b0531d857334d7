/*
 * Shows a progress bar over each unfinished development of the local player on a visible node of
 * the galaxy view. Node changes come in through TryToAdd, TryToRemove and TryToRefresh. These keep
 * contentByNode (node ID to development) in step with the ABMManager registered in Awake. The
 * manager calls back the Do*ABMElements methods, which create, move, update or destroy bars kept
 * in progressBySettlementID, keyed by development ID. Each bar sits at the planet's projected
 * screen position, scaled by the camera zoom curve.
 */
using System.Collections.Generic;
using Backend.Core;
using Velnoto.UI;
using UnityEngine;

public class UUIGalaxyDevelopments : MonoBehaviour, ABMManager<VisualDevelopData>.Listener
{
    public ProgressBar progressBarPrefab;

    ABMManager<VisualDevelopData> developments = new ABMManager<VisualDevelopData>();
    /// <summary>
    /// Node ID to the development tracked there, so a node can be found again after its settlement
    /// changes.
    /// </summary>
    Dictionary<int, VisualDevelopData> contentByNode = new Dictionary<int, VisualDevelopData>();

    /// <summary>
    /// Development ID to the bar drawn for it. This map is keyed differently from contentByNode.
    /// </summary>
    Dictionary<int, ProgressBar> progressBySettlementID = new Dictionary<int, ProgressBar>();

    public bool IsDirty()
    {
        return developments.IsDirty();
    }

    void Awake()
    {
        developments.SetListener (this);
    }

    public bool IsTracked(VisualNodeData changedNode)
    {
        return contentByNode.ContainsKey(changedNode.ID);
    }
    
    public void TryToAdd(VisualNodeData changedNode)
    {
        if (changedNode.Settlement == null)
            return;
        
        // A settlement that is not a development means any bar left on this node is removed.
        VisualDevelopData develop = changedNode.Settlement as VisualDevelopData;
        if (develop == null)
        {
            TryToRemove(changedNode);
            return;
        }
        
        // Hidden, finished or foreign developments are not added. Only the local player's are
        // tracked.
        if (!changedNode.IsVisible())
            return;
        
        if (develop.IsCompleted())
            return;
        
        if( develop.Owner != Client.GetLocalPlayerCivilization() )
            return;
        
        if( contentByNode.ContainsKey(changedNode.ID) )
        {
            // A node already tracked is routed to the refresh logic instead of being added twice.
            TryToRefresh (changedNode);
        }
        else
        {
            developments.Add(develop);
            contentByNode.Add (changedNode.ID, develop);
        }
    }
    
    public void TryToRemove(VisualNodeData changedNode)
    {
        VisualDevelopData develop = null;
        contentByNode.TryGetValue(changedNode.ID, out develop);
        
        if (develop == null)
            return;
        
        developments.Remove(develop);
        contentByNode.Remove(changedNode.ID);
    }

    public void TryToRefresh(VisualNodeData changedNode)
    {
        if (changedNode.Settlement == null)
        {
            TryToRemove(changedNode);
            return;
        }
        
        VisualDevelopData develop = changedNode.Settlement as VisualDevelopData;
        if (develop == null)
        {
            TryToRemove(changedNode);
            return;
        }

        // Developments now owned by someone else are left as they are. They are neither refreshed
        // nor removed here.
        if( develop.Owner != Client.GetLocalPlayerCivilization() )
            return;
         
        
        VisualDevelopData prevDevelop = null;
        contentByNode.TryGetValue(changedNode.ID, out prevDevelop);
        
        // Refresh applies only to nodes already tracked. Untracked ones must come through
        // TryToAdd.
        if (prevDevelop == null)
            return;
        
        if( develop.IsCompleted() || !changedNode.IsVisible() )
        {
            TryToRemove(changedNode);
        }
        else if (prevDevelop.ID != develop.ID)
        {
            TryToRemove(changedNode);
            TryToAdd(changedNode);
        }
        else
        {
            // Same development still valid: the manager is asked to refresh it even without a
            // detected change.
            developments.ForceRefresh(develop);
        }
    }

    public void RefreshPositions()
    {
        developments.Flush();
    }
    
    public void ForceRefreshAll()
    {
        developments.ForceRefreshAll();
    }

    public bool IsValid(VisualDevelopData element)
    {
        return true;
    }

    public void DoAddABMElements(List<VisualDevelopData> elementsToAdd)
    {
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        // Bar size follows the zoom through the camera's planet-info curve, evaluated once per
        // batch.
        float scale = stage.galaxyCameraController.planetInfoScaleCurve.Evaluate(stage.galaxyCameraController.zoom);
        foreach (VisualDevelopData dev in elementsToAdd)
        {
            // A second bar for the same development is refused and logged.
            if (progressBySettlementID.ContainsKey (dev.ID))
            {
                Reporter.LogError("Trying to add progress bar twice at " + dev.DebugShortName());
                continue;
            }

            GameObject progressBarGO = Instantiate(progressBarPrefab.gameObject);
            ProgressBar newProgressBar = progressBarGO.GetComponent<ProgressBar>();
            progressBarGO.transform.SetParent(transform);

            // The bar is placed over the node visual found through the development's placement
            // source.
            NavNodeVisual node = stage.Get<NavNodeVisual>(dev.PlacementSource.ID);
            Vector3 nodeScreenPos = GetPlanetScreenPos(node.transform.position);

            progressBarGO.transform.localPosition = nodeScreenPos;
            progressBarGO.transform.localScale = Vector3.one * scale;

            RefreshProgressBarInfo(dev, newProgressBar);

            progressBySettlementID.Add(dev.ID, newProgressBar);
        }
    }

    public void DoRemoveABMElements(List<VisualDevelopData> elementsToRemove)
    {
        foreach (VisualDevelopData dev in elementsToRemove)
        {
            ProgressBar bar = progressBySettlementID[dev.ID];
            
            if( bar == null )
                continue;
            
            progressBySettlementID.Remove(dev.ID);
            Destroy(bar.gameObject);
        }
    }

    public void DoRefreshNotChangedABMElements(List<VisualDevelopData> elementsToRefresh)
    {
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        float scale = stage.galaxyCameraController.planetInfoScaleCurve.Evaluate(stage.galaxyCameraController.zoom);
        foreach (VisualDevelopData dev in elementsToRefresh)
        {
            // Unchanged elements only need their position and scale updated for camera movement,
            // not their data.
            ProgressBar bar = progressBySettlementID[dev.ID];

            if( bar == null )
                continue;

            NavNodeVisual node = stage.Get<NavNodeVisual>(dev.PlacementSource.ID);
            
            Vector3 nodeScreenPos = GetPlanetScreenPos(node.transform.position);

            bar.transform.localPosition = nodeScreenPos;
            bar.transform.localScale = Vector3.one * scale;
        }
    }

    public void DoRefreshChangedABMElements(List<VisualDevelopData> elementsToRefresh)
    {
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        float scale = stage.galaxyCameraController.planetInfoScaleCurve.Evaluate(stage.galaxyCameraController.zoom);   
        foreach (VisualDevelopData dev in elementsToRefresh)
        {
            ProgressBar bar = progressBySettlementID[dev.ID];

            if( bar == null )
                continue;
            
            NavNodeVisual node = stage.Get<NavNodeVisual>(dev.PlacementSource.ID);

            Vector3 nodeScreenPos = GetPlanetScreenPos(node.transform.position);
            
            bar.transform.localPosition = nodeScreenPos;
            bar.transform.localScale = Vector3.one * scale;
            
            // Changed elements also get new progress data.
            RefreshProgressBarInfo(dev, bar);
        }
    }

    static void RefreshProgressBarInfo(VisualDevelopData develop, ProgressBar progressBar)
    {
        // The label shows the production ETA. The fill shows current progress and the back bar the
        // next step's progress.
        progressBar.labelText = "" + develop.productionETA;
        progressBar.fillValue = develop.currProductionProgress;
        // The label is shown only while a constructor is working on it.
        progressBar.labelVisible = develop.HasWorkingConstructor();
        progressBar.backValue = develop.nextProductionProgress;
    }

    public string ABMDebugName()
    {
        return "UUIGalaxyDevelopments";
    }

    /// <summary>
    /// Returns the Screen position of a planetary world transform position.
    /// </summary>
    /// <returns>Input that can be directly used with this transform localPosition property</returns>
    /// <param name="planetTransformPos">Planet transform position, in world space</param>
    Vector3 GetPlanetScreenPos(Vector3 planetTransformPos)
    {
        Vector3 localUI = GameStage.Ref.gameCamera.WorldToViewportPoint(planetTransformPos);
        // Viewport coordinates run 0 to 1 from the corner. Subtracting 0.5 centres them, then they
        // are scaled by the UI root size, e.g. x 0.75 with width 1920 gives 480.
        localUI.x = (localUI.x-0.5f) * VelnotoGame.Get().UIRoot.rect.width;
        localUI.y = (localUI.y-0.5f) * VelnotoGame.Get().UIRoot.rect.height;
        // Depth is dropped so the bar stays flat on the UI plane.
        localUI.z = 0.0f;

        return localUI;
    }

}
