/*
 * Keeps a screen-space PlanetColonyInfo widget over each planet whose settlement is a
 * VisualColonyData. Two maps work together: colonyByPlanet, maintained by AddColony and
 * DoRemoveColonyOverPlanet, links planet IDs to colonies, while coloniesByID links colony IDs to
 * widgets and is changed only inside the ABMManager listener callbacks. RefreshPlanetInfo compares
 * a planet's current settlement with the registered one and adds, swaps, refreshes or removes
 * accordingly. Widgets are placed by projecting the planet's NavNodeVisual to centered UI
 * coordinates and scaled by a zoom-driven curve on the galaxy camera controller.
 */
using Backend.Galaxy;
using System.Collections.Generic;
using UnityEngine;
using Backend.Civilizations;

public class UUIPlanetColonies : MonoBehaviour, ABMManager<VisualColonyData>.Listener
{
    public bool inputDisabled = false;
    public PlanetColonyInfo colonyWidgetPrefab;

    private ABMManager<VisualColonyData> colonies = new ABMManager<VisualColonyData>();
    /// <summary>
    /// Planet ID to colony; HasPlanetInfoAt and the refresh-by-owner and refresh-by-star loops read
    /// it.
    /// </summary>
    private Dictionary<int, VisualColonyData> colonyByPlanet = new Dictionary<int, VisualColonyData>();
    /// <summary>
    /// Colony ID to widget, filled and emptied only in the listener callbacks.
    /// </summary>
    private Dictionary<int, PlanetColonyInfo> coloniesByID = new Dictionary<int, PlanetColonyInfo>();

    private Reporter report = new Reporter("UUIPlanetColonies");

    #region ABMManager<ColonyData>.Listener Implementation

    bool ABMManager<VisualColonyData>.Listener.IsValid(VisualColonyData element)
    {
        // Every colony is accepted; filtering happens in RefreshPlanetInfo before AddColony is
        // reached.
        return true;
    }

    void ABMManager<VisualColonyData>.Listener.DoAddABMElements(List<VisualColonyData> elementsToAdd)
    {
        StageGalaxyView stageGalaxyView = GameStage.Ref.GetStage<StageGalaxyView>();

        // The zoom curve is evaluated once per batch, so if it returns 0.8 at the current zoom
        // every widget in the batch gets a uniform local scale of 0.8.
        float widgetScale = stageGalaxyView.galaxyCameraController.planetInfoScaleCurve.Evaluate(stageGalaxyView.galaxyCameraController.zoom);

        foreach (VisualColonyData col in elementsToAdd)
        {
            // Duplicates are logged and skipped, keeping the dictionary Add below from throwing.
            if (coloniesByID.ContainsKey(col.ID))
            {
                Reporter.LogError("Trying to add progress bar twice at " + col.ToString());
                continue;
            }

            // The widget sits over the planet the colony is placed on, looked up by
            // PlacementSource ID.
            var visualNode = stageGalaxyView.Get<NavNodeVisual>(col.PlacementSource.ID);

            var colInfo = Instantiate(this.colonyWidgetPrefab.gameObject);
            PlanetColonyInfo info = colInfo.GetComponent<PlanetColonyInfo>();

            colInfo.transform.SetParent(transform);
            colInfo.name = col.Owner.Name + " Colony at " + col.PlacementSource.Name;
            var screenPosition = GetWorld2ScreenPos(visualNode.transform.position);
            colInfo.transform.localPosition = screenPosition;
            colInfo.transform.localScale = Vector3.one * widgetScale;

            this.RefreshColonyInfo(col, info);
            coloniesByID.Add(col.ID, info);
        }
    }

    void ABMManager<VisualColonyData>.Listener.DoRemoveABMElements(List<VisualColonyData> elementsToRemove)
    {
        foreach (var col in elementsToRemove)
        {
            // The indexer throws KeyNotFoundException for a colony without a widget, so only
            // colonies that went through DoAddABMElements may arrive here.
            var info = coloniesByID[col.ID];
            coloniesByID.Remove(col.ID);

            // The entry is already removed, so a widget Unity has destroyed leaves no stale key.
            if (info == null)
                continue;

            UnityEngine.GameObject.Destroy(info.gameObject);
        }
    }

    /// <summary>
    /// Moves and rescales existing widgets to follow the camera without rebuilding their contents.
    /// </summary>
    void ABMManager<VisualColonyData>.Listener.DoRefreshNotChangedABMElements(List<VisualColonyData> elementsToRefresh)
    {
        var stage = GameStage.Ref.GetStage<StageGalaxyView>();
        float widgetScale = stage.galaxyCameraController.planetInfoScaleCurve.Evaluate(stage.galaxyCameraController.zoom);

        foreach (var s in elementsToRefresh)
        {
            // Same indexer rule as removal: the colony must have a widget.
            var widget = coloniesByID[s.ID];
            if (widget == null)
                continue;

            var visualNode = stage.Get<NavNodeVisual>(s.PlacementSource.ID);

            var screenPosition = GetWorld2ScreenPos(visualNode.transform.position);
            widget.transform.localPosition = screenPosition;
            widget.transform.localScale = Vector3.one * widgetScale;
        }
    }

    /// <summary>
    /// Repositions, rescales and then rebuilds every part of the widget.
    /// </summary>
    void ABMManager<VisualColonyData>.Listener.DoRefreshChangedABMElements(List<VisualColonyData> elementsToRefresh)
    {
        var stage = GameStage.Ref.GetStage<StageGalaxyView>();
        float widgetScale = stage.galaxyCameraController.planetInfoScaleCurve.Evaluate(stage.galaxyCameraController.zoom);

        foreach (var s in elementsToRefresh)
        {
            var widget = coloniesByID[s.ID];
            if (widget == null)
                continue;

            var visualNode = stage.Get<NavNodeVisual>(s.PlacementSource.ID);

            var screenPosition = GetWorld2ScreenPos(visualNode.transform.position);
            widget.transform.localPosition = screenPosition;
            widget.transform.localScale = Vector3.one * widgetScale;
            this.RefreshColonyInfo(s, widget);
        }
    }

    string ABMManager<VisualColonyData>.Listener.ABMDebugName()
    {
        return this.GetType().Name;
    }
    #endregion

    public bool IsDirty()
    {
        // Only the manager's dirty state counts here; there is no local flag.
        return colonies.IsDirty();
    }

    void Awake()
    {
        this.colonies.SetListener(this);
    }

    public void RefreshPositions()
    {
        this.colonies.Flush();
    }

    public void RefreshPlanetInfo(VisualPlanetData planetToRefresh)
    {
        // A planet counts as colonized only when its settlement is a VisualColonyData; other
        // settlement types lead to removal.
        bool planetHasInfo = HasPlanetInfoAt(planetToRefresh.ID);
        bool planetHasColony = planetToRefresh.HasSettlement() && planetToRefresh.Settlement is VisualColonyData;

        if (planetHasColony)
        {
            if (planetHasInfo)
            {
                // Same colony still there: force a refresh of its widget.
                if (HasPlanetSameColony(planetToRefresh.ID, planetToRefresh.Settlement.ID))
                    this.RefreshColony(planetToRefresh.Colony);
                else
                {
                    // A different colony replaced the old one: removal must come first, since
                    // AddColony's dictionary Add throws on a planet ID already registered.
                    RemoveColony(planetToRefresh);
                    AddColony(planetToRefresh);
                }
            }
            else
            {
                // New colony: register it, then force a refresh.
                AddColony(planetToRefresh);
                RefreshColony(planetToRefresh.Colony);
            }
        }
        else if (planetHasInfo)
            RemoveColony(planetToRefresh);

    }

    internal void ToggleAgentPortrait( int planetID, string spyPortrait )
    {
        VisualColonyData colony = null;
        // When the planet has no colony, report.Warning logs the message and its result gates the
        // early return.
        if (!colonyByPlanet.TryGetValue(planetID, out colony) && report.Warning("There is no colony on that planet. unable to refresh spy agent portrait."))
            return;

        var civ = Backend.Core.Client.GetLocalPlayerCivilization();
        var info = coloniesByID[colony.ID];

        if (info == null)
            return;
        
        // A null or empty portrait passes an empty string; otherwise the path joins the race
        // filename twice, so filename "x" with portrait "_1" gives
        // "assets/advisor/x/spy_portrait/x_1".
        info.SetupSpyPortrait(string.IsNullOrEmpty(spyPortrait) ? string.Empty : "assets/advisor/" + civ.race.filename + "/spy_portrait/" + civ.race.filename + spyPortrait);
    }

    private void RefreshColony(VisualColonyData visualColonyData)
    {
        this.colonies.ForceRefresh(visualColonyData);
    }

    public void AddColony(VisualPlanetData addedPlanet)
    {
        // A null planet or a planet with a null Colony logs a warning and stops before either map
        // is touched.
        if (addedPlanet == null && report.Warning("InvalidParameter"))
            return;

        if (addedPlanet.Colony == null && report.Warning("IncongruentData: Colony is null"))
            return;

        // Throws if the planet is already registered, which is why RefreshPlanetInfo removes
        // before re-adding.
        this.colonyByPlanet.Add(addedPlanet.ID, addedPlanet.Colony);
        this.colonies.Add(addedPlanet.Colony);
    }

    public void RemoveColony(VisualPlanetData removedOverPlanet)
    {
        if (removedOverPlanet == null && report.Warning("InvalidParameter: removedOverPlanet is null."))
            return;

        // A null planet logs a warning and returns before its ID is read.
        int planetID = removedOverPlanet.ID;
        if (this.colonyByPlanet.ContainsKey(planetID)) // we dont wont to trigger the error message if we try to remove something that isnt there
            this.DoRemoveColonyOverPlanet(planetID);
    }

    private void DoRemoveColonyOverPlanet(int planetID)
    {
        VisualColonyData visualColony = null;
        if ( !colonyByPlanet.TryGetValue(planetID, out visualColony) && report.Warning("Trying to remove colony widget over not registered planet."))
            return;

        // The planet mapping goes first, then the manager is asked to drop the colony.
        colonyByPlanet.Remove(planetID);
        colonies.Remove(visualColony);
    }

    private bool HasPlanetSameColony(int planetID, int colonyID)
    {
        VisualColonyData visualColony = null;
        if (!colonyByPlanet.TryGetValue(planetID, out visualColony) && report.Warning("Trying to compare colony widget but planet isn't registered at all."))
            return false;

        // True only when the registered colony's ID equals the given one.
        return colonyID == visualColony.ID;
    }

    public bool HasPlanetInfoAt(int planetID)
    {
        // True when a colony is registered for the planet, whether or not its widget exists yet.
        return colonyByPlanet.ContainsKey(planetID);
    }

    public void RefreshPlanetsInfo()
    {
        colonies.ForceRefreshAll();
    }

    public void RefreshPlanetsInfo(int civilizationID)
    {
        // Forces a refresh of each registered colony owned by the given civilization ID.
        foreach (var val in colonyByPlanet)
            if (val.Value.Owner.ID == civilizationID)
                colonies.ForceRefresh(val.Value);
    }

    public void RefreshPlanetsInfo(Backend.Galaxy.Star underStar)
    {
        foreach (var val in colonyByPlanet)
        {
            // Only colonies whose planet's Root matches the star's ID are refreshed.
            if (val.Value.PlacementSource.Root.ID != underStar.ID)
                continue;

            colonies.ForceRefresh(val.Value);
        }
    }

    private void RefreshColonyInfo(VisualColonyData colonyData, PlanetColonyInfo colonyWidget)
    {
        var stage = GameStage.Ref.GetStage<StageGalaxyView>();
        // The planet's visual data supplies the name and pollution; population, production and
        // icons also read the colony.
        var planetVisualData = stage.galaxyManager.Get<VisualPlanetData>(colonyData.PlacementSource.ID);

        Color actualColor = Utils.IntToColor(colonyData.Owner.race.color);

        colonyWidget.SetupTitle(planetVisualData.Name, actualColor);
        colonyWidget.SetupIcons(planetVisualData, colonyData);
        colonyWidget.SetupPopulationInfo(colonyData);
        colonyWidget.SetupProductionInfo(colonyData);
        colonyWidget.SetupPollutionInfo(planetVisualData);
    }

    private Vector3 GetWorld2ScreenPos(Vector3 worldPos)
    {
        // Same centered projection as the star-name overlay: viewport 0 to 1 becomes offsets
        // around the UI root's center.
        var screenPos = GameStage.Ref.gameCamera.WorldToViewportPoint(worldPos);
        screenPos.x = (screenPos.x - 0.5f) * VelnotoGame.Get().UIRoot.rect.width;
        screenPos.y = (screenPos.y - 0.5f) * VelnotoGame.Get().UIRoot.rect.height;
        screenPos.z = 0;

        return screenPos;
    }

    #region Star checks

    public void VisibilitySafeChecks_UltraBrutalForce_Compare(NavigationNode node, VisualPlanetData planetData)
    {
    }

    #endregion

    public void ForceRefresh()
    {
        // Asks the manager to refresh every tracked colony.
        this.colonies.ForceRefreshAll();
    }
}
