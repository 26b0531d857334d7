/*
 * Keeps one SettlementIcon per node ID, created from settlementPrefab under this object, for nodes
 * whose settlement is a VisualDevelopData. Add, Refresh and Remove all go through
 * AddStructureAtNode, UpdateStructure and RemoveStructureAtNode, which keep the dictionary and the
 * spawned objects in step. UpdateStructure sets up a new icon on its first call, updates it on
 * later calls, and then re-evaluates the building effect. Build-status messages and visibility
 * changes only rerun that effect or the structure update. LateUpdate compares camera height with a
 * threshold while the galaxy map is open, but it only flips a flag.
 */
using System.Collections.Generic;
using UnityEngine;
using Backend;
using Backend.Settlements;

public class SettlementsManager : MonoBehaviour
{
    /// <summary>
    /// Set only by ChangeSettlementStructuresVisibility. LateUpdate reads it so that a change is
    /// made only on a threshold crossing, not on every frame.
    /// </summary>
    private bool isVisibleByZoom;

    public GameObject settlementPrefab;

    /// <summary>
    /// Vertical distance of the camera above this object. At this value or above, the zoom flag
    /// turns true.
    /// </summary>
    public float minVisibilityDist = 330;

    public void OnMessage(Message message)
    {

    }
    /// <summary>
    /// Keyed by node ID. Add inserts without checking for an existing entry, so Dictionary.Add
    /// throws if a node is added twice. Refresh checks first.
    /// </summary>
    private Dictionary<int, SettlementIcon> visualSettlements = new Dictionary<int, SettlementIcon>();
    private Reporter report = new Reporter("SettlementsManager");

    public void LateUpdate()
    {
        // The zoom check only runs while a UIStateGalaxy is on the UI stack.
        bool inGalaxyMap = (UIManager.Get().GetState<UIStateGalaxy>() != null);
        if (!inGalaxyMap)
            return;
        // Example: camera at y=500 and this object at y=100 give 400, which is at least 330, so
        // the flag turns true if it was false.
        var targetDist = GameStage.Ref.cameraObj.position.y - this.transform.position.y;
        if (targetDist >= minVisibilityDist && !isVisibleByZoom)
        {
            ChangeSettlementStructuresVisibility(true);
        }
        else if (targetDist < minVisibilityDist && isVisibleByZoom)
        {
            ChangeSettlementStructuresVisibility(false);
        }
    }

    private void ChangeSettlementStructuresVisibility(bool mustBeVisible)
    {
        isVisibleByZoom = mustBeVisible;
    }

    /// <summary>
    /// A nodeID of -1 hides every reticle whatever state is passed. Any other unknown ID does
    /// nothing.
    /// </summary>
    public void SetReticleVisible(int nodeID, bool state)
    {
        if (this.visualSettlements.ContainsKey(nodeID))
        {
            this.visualSettlements[nodeID].SetReticleVisible(state);
        }
        if (nodeID == -1)
        {
            foreach (var icon in this.visualSettlements.Values)
            {
                icon.SetReticleVisible(false);
            }   
        }
    }

    public void SetOverEffect(int settlementID, bool state)
    {
        if (this.visualSettlements.ContainsKey(settlementID))
        {
            this.visualSettlements[settlementID].SetOverEffect(state);
        }
    }

    public void Add(VisualNodeData changedNode, NavNodeVisual visualNode)
    {
        // A null settlement passes this check. The icon is still created, and UpdateStructure then
        // logs a warning instead of setting it up.
        if (changedNode.Settlement != null && !(changedNode.Settlement is VisualDevelopData))
        {
            report.Warning("The settlement at the node is not a VisualDevelopData.");
            return;
        }

        this.AddStructureAtNode(changedNode, visualNode);
    }

    public void Remove(VisualNodeData changedNode, NavNodeVisual nodeVisual, Settlement.LostReason lostReason)
    {
        RemoveStructureAtNode(changedNode.ID, lostReason);
    }

    public bool HasSettlementAt(VisualNodeData changedNode)
    {
        return this.GetIconAtNode(changedNode.ID) != null;
    }

    /// <summary>
    /// Brings the icon in line with the node. With no development, any icon is removed with reason
    /// Unknown, so no explosion plays. Otherwise an existing icon is updated, or a new one is
    /// created.
    /// </summary>
    public void Refresh(VisualNodeData changedNode, NavNodeVisual visualNode)
    {
        SettlementIcon existing = GetIconAtNode(changedNode.ID);


        if (changedNode.Settlement == null || !(changedNode.Settlement is VisualDevelopData))
        {
            if (existing != null)
            {
                RemoveStructureAtNode(changedNode.ID, Settlement.LostReason.Unknown);
            }
            return;
        }

        if (existing != null)
        {
            UpdateStructure(changedNode);
        }
        else
        {
            this.AddStructureAtNode(changedNode, visualNode);
        }
    }

    internal void ChangeVisibility(VisualNodeData changedNode)
    {
        VisualDevelopData development = (changedNode.Settlement as VisualDevelopData);
        SettlementIcon icon = GetIconAtNode(changedNode.ID);

        // The return happens only when report.Warning returns true. If it returns false, the code
        // goes on with a null value.
        if (development == null && report.Warning("Can't pause a develop construction over a node without development. " + changedNode.ToString()))
            return;
        if (icon == null && report.Warning("There's no SettlementIcon over node. " + changedNode.ToString()))
            return;
       
        RefreshBuildingFX(changedNode, development, icon);
    }

    private static void RefreshBuildingFX(VisualNodeData changedNode, VisualDevelopData development, SettlementIcon icon)
    {
        // The building effect plays only while a constructor is working and the node is visible.
        // In every other case it is stopped.
        if (development.HasWorkingConstructor() && changedNode.IsVisible())
            icon.StartBuildingFX();
        else
            icon.StopBuildingFX();
    }

    public SettlementIcon GetIconAtNode(int nodeID)
    {
        SettlementIcon icon = null;
        if (!this.visualSettlements.TryGetValue(nodeID, out icon))
        {
            return null;
        }
        return icon;
    }

    public void ChangeConstructionWorkStatus(VisualNodeData changedNode)
    {
        VisualDevelopData development = (changedNode.Settlement as VisualDevelopData);
        SettlementIcon icon = GetIconAtNode(changedNode.ID);

        if (development == null && report.Warning("Can't pause a develop construction over a node without development. " + changedNode.ToString()))
            return;
        if (icon == null && report.Warning("There's no SettlementIcon over node. " + changedNode.ToString()))
            return;

        RefreshBuildingFX(changedNode, development, icon);
    }

    /// <summary>
    /// WORKER_CANCELED, CONTINUE_STRUCTURE and UPGRADE_STRUCTURE only re-evaluate the building
    /// effect. CONSTRUCTION_FINISHED runs a full structure update. Other statuses and other message
    /// types are ignored.
    /// </summary>
    public void OnSettlementChangedAtNode(VisualNodeData changedNode, NavNodeVisual nodeVisual, MessageOnSettlementChanged messageOnSettlementChanged)
    {
        if (messageOnSettlementChanged is MessageOnBuildStatusChanged)
        {
            MessageOnBuildStatusChanged msgOnBuildSettlementChanged = messageOnSettlementChanged as MessageOnBuildStatusChanged;
            if (msgOnBuildSettlementChanged.status == MessageOnBuildStatusChanged.BuildStatus.WORKER_CANCELED)
            {
                ChangeConstructionWorkStatus(changedNode);
            }
            if (msgOnBuildSettlementChanged.status == MessageOnBuildStatusChanged.BuildStatus.CONTINUE_STRUCTURE)
            {
                ChangeConstructionWorkStatus(changedNode);
            }
            if (msgOnBuildSettlementChanged.status == MessageOnBuildStatusChanged.BuildStatus.CONSTRUCTION_FINISHED)
            {
                UpdateStructure(changedNode);
            }
            if (msgOnBuildSettlementChanged.status == MessageOnBuildStatusChanged.BuildStatus.UPGRADE_STRUCTURE)
            {
                ChangeConstructionWorkStatus(changedNode);
            }
        }
    }

    private void AddStructureAtNode(VisualNodeData changedNode, NavNodeVisual visualNode)
    {
        SettlementIcon si = GetNewIcon(visualNode.transform.position);
        this.visualSettlements.Add(changedNode.ID, si);
        UpdateStructure(changedNode);
    }

    private SettlementIcon GetNewIcon(Vector3 position)
    {
        // The icon is created at the origin, parented to this object, and then moved. Because the
        // position is set after SetParent, it ends up at the node's world position.
        SettlementIcon newIcon = ((GameObject)Instantiate(settlementPrefab, new Vector3(0, 0, 0), Quaternion.identity)).GetComponent<SettlementIcon>();
        newIcon.transform.SetParent(this.transform);
        newIcon.transform.position = position;
        return newIcon;
    }

    /// <summary>
    /// Steps run in this order: stop the effect, clear the structure, optionally spawn an
    /// explosion, destroy the object, and drop the entry. An unknown node ID is a no-op.
    /// </summary>
    private void RemoveStructureAtNode(int nodeID, Settlement.LostReason reason)
    {
        if (!this.visualSettlements.ContainsKey(nodeID))
        {
            return;
        }
        SettlementIcon si = this.visualSettlements[nodeID];
        si.StopBuildingFX();

        si.RemoveStructure(null);

        // Only these four loss reasons show an explosion. Unknown, which Refresh uses, does not.
        if (reason == Settlement.LostReason.Bombarded
            || reason == Settlement.LostReason.LostInCombat
            || reason == Settlement.LostReason.Debug
            || reason == Settlement.LostReason.PlanetDestroyed)
        {
            si.SpawnExplotion();
        }

        Destroy(si.gameObject);

        this.visualSettlements.Remove(nodeID);
    }



    private void UpdateStructure(VisualNodeData changedNode)
    {
        VisualDevelopData development = (changedNode.Settlement as VisualDevelopData);
        SettlementIcon icon = GetIconAtNode(changedNode.ID);

        if (development == null && report.Warning("Can't update structure over a node without development. " + changedNode.ToString()))
            return;
        if (icon == null && report.Warning("There's no SettlementIcon over node. " + changedNode.ToString()))
            return;

        // A null Manager marks an icon that has not been set up yet. Setup links it to this
        // manager, and later calls only update it.
        if (icon.Manager == null)
        {
            icon.Setup(development, this);
        }
        else
        {
            icon.UpdateStructure(development);
        }

        RefreshBuildingFX(changedNode, development, icon);
    }
}
