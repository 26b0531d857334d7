/*
 * Keeps a screen-space name widget over each star that is explored or holds a major civilization
 * the local player has a relationship with. The public add, remove and refresh methods apply that
 * rule and pass stars to an ABMManager, which this object joins as listener in Awake. The listener
 * callbacks receive batches of stars and create, reposition, recolor or destroy StarNameInfo
 * widgets, kept in a dictionary keyed by star ID. Each widget is placed by projecting the star's
 * NavNodeVisual through the game camera into coordinates centered on the UI root.
 */
using Backend.Galaxy;
using System.Collections.Generic;
using UnityEngine;

public class UUIGalaxyStarNames : MonoBehaviour, ABMManager<VisualStarData>.Listener
{
    /// <summary>
    /// Set by ClearAll and SetDirtyPositions and cleared by RefreshPositions; IsDirty combines it
    /// with the manager's own dirty state.
    /// </summary>
    private bool dirty = false;
    public StarNameInfo starWidgetPrefab;
    private ABMManager<VisualStarData> stars = new ABMManager<VisualStarData>();
    /// <summary>
    /// Holds an entry only for stars that went through DoAddABMElements; removal drops the entry
    /// before destroying its widget.
    /// </summary>
    private Dictionary<int,StarNameInfo> starsWidgetByID = new Dictionary<int, StarNameInfo>();

    private Reporter report = new Reporter("UUIGalaxyStarNames");

    #region ABMManager<StarData>.Listener Implementation
    bool ABMManager<VisualStarData>.Listener.IsValid(VisualStarData element)
    {
        // Same rule as the public add methods; a null element counts as invalid.
        return element != null && (element.IsExplored() || this.ContainsContactedCivilization(element));
    }

    void ABMManager<VisualStarData>.Listener.DoAddABMElements(List<VisualStarData> elementsToAdd)
    {
        // The stage and local civilization are fetched once per batch and shared by every star in
        // it.
        var stage = GameStage.Ref.GetStage<StageGalaxyView>();
        var civ = Backend.Core.Client.GetLocalPlayerCivilization();

        foreach (var s in elementsToAdd)
        {
            // A star that already has a widget is logged and skipped, so the dictionary Add below
            // never sees a duplicate key.
            if (starsWidgetByID.ContainsKey(s.ID))
            {
                Reporter.LogError("Trying to add progress bar twice at " + s.ToString());
                continue;
            }

            var visualNode = stage.Get <NavNodeVisual>(s.ID);

            var starName = Instantiate(this.starWidgetPrefab.gameObject);
            StarNameInfo stardName = starName.GetComponent<StarNameInfo>();

            // The widget is parented here first, so the centered screen offset is applied as a
            // local position and the scale is reset to one afterwards.
            starName.transform.SetParent(transform);
            starName.name = s.Name;
            var screenPosition = GetWorld2ScreenPos(visualNode.transform.position);
            starName.transform.localPosition = screenPosition;
            starName.transform.localScale = Vector3.one;

            // Title color, planet dots and alpha are filled before the widget is registered under
            // the star ID.
            this.RefreshStarNameInfo(s, stardName, civ);
            starsWidgetByID.Add(s.ID, stardName);
        }
    }

    void ABMManager<VisualStarData>.Listener.DoRemoveABMElements(List<VisualStarData> elementsToRemove)
    {
        foreach (var s in elementsToRemove)
        {
            StarNameInfo starInfo = null;
            // Stars that never got a widget are ignored.
            if (!starsWidgetByID.TryGetValue(s.ID, out starInfo))
                continue;

            // The entry is removed even when the widget was already destroyed, which Unity's
            // overloaded null check below detects, so no stale key remains.
            starsWidgetByID.Remove(s.ID);

            if (starInfo == null)
                continue;

            UnityEngine.GameObject.Destroy(starInfo.gameObject);
        }
    }

    /// <summary>
    /// The unchanged path only moves and rescales each widget; title and planet colors stay as they
    /// were.
    /// </summary>
    void ABMManager<VisualStarData>.Listener.DoRefreshNotChangedABMElements(List<VisualStarData> elementsToRefresh)
    {
        var stage = GameStage.Ref.GetStage<StageGalaxyView>();

        foreach (var s in elementsToRefresh)
        {
            StarNameInfo starInfo = null;
            if (!starsWidgetByID.TryGetValue(s.ID, out starInfo))
                continue;

            if (starInfo == null)
                continue;

            var visualNode = stage.Get<NavNodeVisual>(s.ID);
            
            var screenPosition = GetWorld2ScreenPos(visualNode.transform.position);
            starInfo.transform.localPosition = screenPosition;
            starInfo.transform.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// The changed path repositions and then rebuilds the title color, planet dots and alpha.
    /// </summary>
    void ABMManager<VisualStarData>.Listener.DoRefreshChangedABMElements(List<VisualStarData> elementsToRefresh)
    {
        var civ = Backend.Core.Client.GetLocalPlayerCivilization();
        var stage = GameStage.Ref.GetStage<StageGalaxyView>();

        foreach (var s in elementsToRefresh)
        {
            StarNameInfo starNameInfo = null;
            if (!starsWidgetByID.TryGetValue(s.ID, out starNameInfo))
                continue;

            if (starNameInfo == null)
                continue;

            var visualNode = stage.Get<NavNodeVisual>(s.ID);

            var screenPosition = GetWorld2ScreenPos(visualNode.transform.position);
            starNameInfo.transform.localPosition = screenPosition;
            starNameInfo.transform.localScale = Vector3.one;
            this.RefreshStarNameInfo(s, starNameInfo, civ);
        }
    }

    string ABMManager<VisualStarData>.Listener.ABMDebugName()
    {
        return this.GetType().Name;
    }
    #endregion

    public bool IsDirty()
    {
        return dirty || stars.IsDirty();
    }

    void Awake()
    {
       this.stars.SetListener(this);
    }

    public void AddStarInfo(VisualStarData star)
    {
        // Stars failing the rule are ignored here, not removed.
        if (star.IsExplored() || this.ContainsContactedCivilization(star))
            this.stars.Add(star);
    }

    public void RemoveStarInfo(VisualStarData star)
    {
        // Removal happens only when no contacted civilization is present, so an explored star with
        // no contact is removed while a star with a contact keeps its name.
        if (!this.ContainsContactedCivilization(star))
            this.stars.Remove(star);
    }

    public void RefreshStarInfo(VisualStarData star)
    {
        // Re-evaluates the rule: a passing star gets a forced refresh, a failing one is removed,
        // so losing visibility hides its name.
        if (star.IsExplored() || this.ContainsContactedCivilization(star))
            this.stars.ForceRefresh(star);
        else
            this.stars.Remove(star);
    }

    public void AddFromStarList(List<VisualStarData> visualStars)
    {
        foreach (VisualStarData visStar in visualStars)
        {
            // Bulk add with the same rule; failing stars are left untouched.
            if ( visStar.IsExplored() || this.ContainsContactedCivilization(visStar) )
                this.stars.Add(visStar);
        }
    }

    public void RefreshFromStarList( List<VisualStarData> visualStars )
    {
        foreach (VisualStarData visStar in visualStars)
        {
            // Unlike AddFromStarList, each failing star is also removed from the manager.
            if (visStar.IsExplored() || this.ContainsContactedCivilization(visStar))
                this.stars.Add(visStar);
            else
                stars.Remove(visStar);
        }
    }

    public bool Contains(VisualStarData star)
    {
        return stars.Contains(star);
    }

    public void ClearAll()
    {
        // Marks positions dirty and has the manager clean up its stars.
        this.dirty = true;
        this.stars.Cleanup();
    }

    public void SetDirtyPositions()
    {
        this.dirty = true;
    }

    public void RefreshPositions()
    {
        // The flag is cleared before the manager is flushed.
        this.dirty = false;
        this.stars.Flush();
    }

    /// <summary>
    /// Looks up the backend Star by the visual star's ID and returns true on the first major
    /// civilization the local player has a relationship with; a star with no major civilizations
    /// returns false.
    /// </summary>
    private bool ContainsContactedCivilization(VisualStarData star)
    {
        var civ = Backend.Core.Client.GetLocalPlayerCivilization();
        var universe = Backend.Core.Client.GetUniverse();
        var actualStar = universe.GetObject<Backend.Galaxy.Star>(star.ID);

        foreach( var discoveredCivilization in actualStar.GetMajorCivilizations() )
            if (civ.HasRelationshipWith(discoveredCivilization))
                return true;

        return false;
    }

    private void RefreshStarNameInfo(VisualStarData starData, StarNameInfo starWidget, Backend.Civilizations.Civilization localCiv)
    {
        var universe = Backend.Core.Client.GetUniverse();
        var actualStar = universe.GetObject<Backend.Galaxy.Star>(starData.ID);
        var philosophy = actualStar.GetDominantCivilization();

        // The dominant civilization colors the title only if it is the local player's own or one
        // it has a relationship with; otherwise it is treated as absent.
        if (philosophy != null && (philosophy.ID != localCiv.ID && !localCiv.HasRelationshipWith(philosophy)))
            philosophy = null;

        // With no usable civilization the color stays UInt32.MaxValue, which IntToColor converts.
        System.UInt32 starColor = System.UInt32.MaxValue;
        if (philosophy != null)
            starColor = philosophy.race.color;
        Color color = Utils.IntToColor(starColor);

        var planetsInfo = new List<Color>();
        var planetList = starData.GetChilds<VisualPlanetData>();
        foreach( VisualPlanetData child in planetList )
        {
            System.UInt32 childColor = System.UInt32.MaxValue;
            if (child.Settlement != null)
                childColor = child.Settlement.Owner.race.color;

            var childrenColor = Utils.IntToColor(childColor);
            // Unsettled planets use the MaxValue color with alpha lowered to 0.27; settled ones
            // use the owner's race color at full alpha.
            if (child.Settlement == null)
                childrenColor.a = 0.27f;
            planetsInfo.Add(childrenColor);
        }

        // Visible stars draw at full alpha, others at half.
        starWidget.Alpha = starData.IsVisible() == true ? 1.0f : 0.5f;
        starWidget.SetupTitle(starData.Name, color);
        starWidget.SetupPlanets(planetsInfo);
    }

    private Vector3 GetWorld2ScreenPos(Vector3 worldPos)
    {
        // Viewport coordinates run 0 to 1; subtracting 0.5 and multiplying by the UI root size
        // centers them, so with a 1920x1080 root a viewport point (0.75, 0.5) gives (480, 0).
        var screenPos = GameStage.Ref.gameCamera.WorldToViewportPoint(worldPos);
        screenPos.x = (screenPos.x - 0.5f) * VelnotoGame.Get().UIRoot.rect.width;
        screenPos.y = (screenPos.y - 0.5f) * VelnotoGame.Get().UIRoot.rect.height;
        screenPos.z = 0;

        return screenPos;
    }
    #region Star checks

    public void VisibilitySafeChecks_UltraBrutalForce_Compare(Star star, VisualStarData starData)
    {
    }

    #endregion

    #region Hackieness section

    private VisualStarData GetStarDataByID(int starID)
    {
        // Linear scan over the manager's elements; the last star with a matching ID is returned,
        // or null when none matches.
        VisualStarData inVisualStarData = null;
        foreach (VisualStarData visStar in stars.Elements)
            if (visStar.ID == starID)
                inVisualStarData = visStar;

        return inVisualStarData;
    }

    #endregion

    public void ForceRefresh()
    {
        // Asks the manager to refresh every tracked star.
        this.stars.ForceRefreshAll();
    }
}
