/*
 * Places structure markers on a planet and reports their screen positions to the UI.
 * BuildSphereVertices must run first: it fills a dictionary of unit-sphere spot directions in
 * latitude rows, each free (null). SetBuildings gives each structure a free spot, instantiates a
 * 3D prefab or a fallback icon there, and files it in a BuildingArea for every category it lists.
 * The current area, -1 meaning all, decides what GetBuildingsPositions reports and whether the
 * parent AutoRotate spins. Update fades icon alpha and handles clicks on markers while the
 * full-planet UI state is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Scaleform;
using UnityEngine;
using Backend.Galaxy;
using Backend.Settlements;
using System.Linq;

public class StructureSpotsBuilder : MonoBehaviour
{
    /// <summary>
    /// One structure to place: name is an icon path whose file name without extension picks the
    /// prefab, key identifies the structure, and category lists the area ids it is filed under.
    /// </summary>
    public class StructureData
    {
        public Color color;
        public string name;
        public string key;
        public int[] category;
    }

    const float FLAWIDTH_HALF = 960.0F;
    const float FLAHEIGHT_HALF = 540.0F;

    public PlanetViewVisualSettings setup;
    bool isSelected;

    /// <summary>
    /// Area shown now; -1 means all. It holds 0 until HideAreas or ShowArea sets it.
    /// </summary>
    int curr_area;

    /// <summary>
    /// An icon is added to the area of every category its structure lists, so one icon can appear
    /// in several areas.
    /// </summary>
    Dictionary<int, BuildingArea> areas = new Dictionary<int, BuildingArea>();//id area && BuildingAreaData
    public int areasCount = 6;//StructureType.StructureTypeCount by default

    /// <summary>
    /// One placed structure: its StructureInfo, the unit direction from the planet centre it sits
    /// on, the spawned object and the first child MeshRenderer, used for alpha fades.
    /// </summary>
    private class BuildingIcon
    {
        public StructureInfo data;
        public Vector3 surfaceNormal;
        public GameObject gameObjectIcon;
        public MeshRenderer renderer;
    }

    /// <summary>
    /// Icons of one category, plus the sum of their surface normals flattened onto the horizontal
    /// plane; normalizing that sum gives the area's facing direction.
    /// </summary>
    private class BuildingArea
    {
        private List<BuildingIcon> buildings = new List<BuildingIcon>();
        private Vector3 acummNormals;

        public Vector3 Normal { get { return acummNormals.normalized; } }

        public List<BuildingIcon> GetBuildings()
        {
            // Returns a copy, so callers can search or loop over it while the area's own list
            // changes.
            return new List<BuildingIcon>(buildings);
        }

        public void AddBuildingIcon(BuildingIcon icon)
        {
            // Y is dropped so Normal lies in the equatorial plane. Example: normals (1,0.5,0) and
            // (0,0.5,1) sum to (1,0,1), giving Normal (0.707,0,0.707).
            if (buildings.Count == 0)
            {
                acummNormals = new Vector3(icon.surfaceNormal.x, 0f, icon.surfaceNormal.z);
            }
            else
            {
                acummNormals += new Vector3(icon.surfaceNormal.x, 0f, icon.surfaceNormal.z);
            }
            buildings.Add(icon);
        }

        public void ShowIcons(bool mustShow)
        {
            foreach (var building in buildings)
            {
                building.gameObjectIcon.SetActive(mustShow);
            }
        }

        public void RemoveAll()
        {
            foreach (var building in buildings)
            {
                Destroy(building.gameObjectIcon);
            }
            buildings.Clear();
            acummNormals = Vector3.zero;
        }

        /// <summary>
        /// Writes the alpha at once to every icon and skips null entries. targetAlphaValue is left
        /// alone, so UpdateIconBlending then fades back toward it.
        /// </summary>
        public void SetIconBlending(float destAlphaValue)
        {
            currentAlphaValue = destAlphaValue;
            foreach (var building in buildings)
            {
                if (building != null && building.renderer != null)
                {

                    Color color = building.renderer.material.GetColor("_TintColor");
                    color.a = currentAlphaValue;
                    building.renderer.material.SetColor("_TintColor", color);
                }
            }
        }

        /// <summary>
        /// Alpha the icons fade toward. currentAlphaValue is the last alpha written into the
        /// materials' _TintColor.
        /// </summary>
        public float targetAlphaValue;
        float currentAlphaValue;



        public void UpdateIconBlending()
        {
            // Moves alpha by at most Time.deltaTime per frame, so a fade from 0 to 1 takes one
            // second. Once the target is reached, nothing is written.
            if (currentAlphaValue != targetAlphaValue)
            {
                currentAlphaValue = Mathf.MoveTowards(currentAlphaValue, targetAlphaValue, Time.deltaTime);
                foreach (var building in buildings)
                {
                    if (building != null && building.renderer != null && building.renderer.material != null)
                    {
                        Color color = building.renderer.material.GetColor("_TintColor");
                        color.a = currentAlphaValue;
                        building.renderer.material.SetColor("_TintColor", color);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the area direction and a small sphere at each icon spot, rotated with centerObj
        /// and scaled by radius.
        /// </summary>
        public void DrawGizmos(Transform centerObj, float radius)
        {
            Gizmos.DrawLine(centerObj.position, centerObj.position + centerObj.rotation * Normal * radius);

            foreach (var building in buildings)
            {
                Gizmos.DrawWireSphere(centerObj.position + centerObj.rotation * building.surfaceNormal * radius, 0.01f);
            }
        }

        public void DrawDebugGUI(string prefix)
        {
            GUILayout.Label(prefix + "Buildings Count: " + buildings.Count);
            foreach (var building in buildings)
            {
                GUILayout.Label(prefix + "    Building: " + building.gameObjectIcon.name);
            }
        }

        /// <summary>
        /// Only drops the first matching icon from this list. The GameObject is not destroyed and
        /// the summed normal is kept. If no icon matches, Find yields null and Remove changes
        /// nothing.
        /// </summary>
        internal void RemoveBuilding(string structureKey)
        {
            BuildingIcon building = buildings.Find((b) => b.data.StructureKey == structureKey);
            buildings.Remove(building);
        }
    }

    /// <summary>
    /// Screen data for one structure from GetBuildingsPositions; angle is in radians.
    /// </summary>
    public class BuildingPosition
    {
        public Vector2 screenPosition;
        public Vector3 worldPosition;
        public Vector3 planetNormal;
        public float angle;
        public float fade;

        public BuildingPosition(Vector2 screenPosition, Vector3 worldPosition, Vector3 planetNormal, float angle, float fade)
        {
            this.screenPosition = screenPosition;
            this.worldPosition = worldPosition;
            this.planetNormal = planetNormal;
            this.angle = angle;
            this.fade = fade;
        }
    }

    /// <summary>
    /// World radius from the base radius and only the x component of the lossy scale; CreateIcon
    /// places icons at this same distance.
    /// </summary>
    public float PlanetRadius
    {
        get
        {
            return setup.radiusBase * transform.lossyScale.x;
        }
    }

    /// <summary>
    /// Each structure takes one free spot while any are left, drawn by a generator seeded with seed. The same seed
    /// and the same free spots give the same layout. Each structure needs at least one category,
    /// because category[0] is read.
    /// </summary>
    public void SetBuildings(StructureData[] structures, int seed)
    {
        // Stops the parent's spin and resets its rotation, so the world offsets CreateIcon adds
        // match the spot directions in the planet's own frame.
        AutoRotate rotate = transform.parent.GetComponent<AutoRotate>();
        if (rotate)
        {
            rotate.enabled = false;
            rotate.transform.rotation = Quaternion.identity;
        }
        // A spot is free while its value is null; spots holding an icon from earlier calls are
        // skipped.
        List<Vector3> spotsList = structureSpots.Keys.Where(spot => structureSpots[spot] == null).ToList();//Eliminating available spots
        if (spotsList.Count == 0)
        {
            return;//Do not process it unless there is available space
        }

        // Draws happen in structure order, so reordering the array changes the layout for the same
        // seed.
        GameRandom grnd = new GameRandom(seed);
        int structuresSet = 0;

        foreach (StructureData structure in structures)
        {
            if (spotsList.Count == 0)
            {
                break;
            }
            // Areas are created on first use for each category of the structure.
            for (int idxCategory = 0; idxCategory < structure.category.Length; idxCategory++)
            {
                if (!areas.ContainsKey(structure.category[idxCategory]))
                {
                    areas.Add(structure.category[idxCategory], new BuildingArea());
                }
            }

            int randomPos = grnd.Next(0, spotsList.Count);
            Vector3 nextSpot = spotsList[randomPos];
            // Removing the chosen spot keeps two structures in this call from sharing it.
            spotsList.RemoveAt(randomPos);

            BuildingIcon icon = CreateIcon(structure.color, structure.name, structure.key, nextSpot, structure.category[0]);
            // Marking the spot occupied keeps later calls from reusing it.
            structureSpots[nextSpot] = icon.gameObjectIcon;
            for (int icat = 0; icat < structure.category.Length; icat++)
            {
                areas[structure.category[icat]].AddBuildingIcon(icon);
            }
            structuresSet++;
        }
    }

    /// <summary>
    /// Returns screen data keyed by structure key for the current area, or for all areas when
    /// curr_area is -1. Returns null when the current id has no BuildingArea.
    /// </summary>
    public Dictionary<string, BuildingPosition> GetBuildingsPositions(Vector2 projectedPlanetPosition, float projectedPlanetRadius)
    {
        Dictionary<string, BuildingPosition> buildings = new Dictionary<string, BuildingPosition>();
        // Sets curr_area to each key in turn, recurses, then restores -1. A structure in several
        // areas is reported once, from the first area enumerated.
        if (curr_area == -1)//All, we call ourselves recursively to get all areas
        {
            foreach (var area in areas)
            {
                curr_area = area.Key;
                Dictionary<string, BuildingPosition> temp = GetBuildingsPositions(projectedPlanetPosition, projectedPlanetRadius);
                foreach (var pos in temp)
                {
                    if (!buildings.ContainsKey(pos.Key))
                    {
                        buildings.Add(pos.Key, pos.Value);
                    }
                }
            }
            curr_area = -1;
        }
        else
        {
            BuildingArea area;
            areas.TryGetValue(curr_area, out area);
            if (curr_area != -1 && area == null)
            {
                return null;
            }

            if (area != null)
            {
                List<BuildingIcon> structuresIn2DView = area.GetBuildings();
                BuildingIcon current = null;
                StructureInfo structureInfo = null;
                int index = structuresIn2DView.Count;
                while (--index >= 0)
                {
                    current = structuresIn2DView[index];
                    structureInfo = current.gameObjectIcon.GetComponent<StructureInfo>();

                    // onFront is true when the icon's direction from the planet centre has a
                    // positive dot product with the camera's forward vector.
                    Vector3 posFromPlanet = (current.gameObjectIcon.transform.position - transform.position).normalized;
                    bool onFront = Vector3.Dot(posFromPlanet, GameStage.Ref.gameCamera.transform.forward) > 0 ? true : false;

                    Vector2 worldSpacePlanetPosition = GetPlanetScreenPos(current.gameObjectIcon.transform.position);
                    // The anchor is a point 0.15 world units further out along the same direction.
                    Vector2 worldScreenProjectedToEdge = GetPlanetScreenPos(current.gameObjectIcon.transform.position + (posFromPlanet * 0.15f));

                    float fade = 1f;

                    if (onFront)
                    {
                        // An anchor inside the projected disc is moved horizontally to the disc
                        // rim at the same y. Example: centre (500,300), radius 100, anchor
                        // (520,360): axis = sqrt(10000-3600) = 80. The anchor is right of centre,
                        // so x becomes 580.
                        if ((worldScreenProjectedToEdge - projectedPlanetPosition).magnitude < projectedPlanetRadius)
                        {
                            //Project final position to bounds of the swf
                            bool left = worldScreenProjectedToEdge.x > projectedPlanetPosition.x;
                            float planetAxis = (float)Math.Sqrt(projectedPlanetRadius * projectedPlanetRadius - (worldScreenProjectedToEdge.y - projectedPlanetPosition.y) * (worldScreenProjectedToEdge.y - projectedPlanetPosition.y));
                            worldScreenProjectedToEdge.x = projectedPlanetPosition.x + ((left) ? planetAxis : -planetAxis);
                        }
                        else
                        {
                            //Calculate fade
                            float distance = (GetPlanetScreenPos(transform.position + Vector3.up * 0.15f) - projectedPlanetPosition).magnitude;
                            // Beyond the rim, fade falls linearly with the anchor's distance past
                            // it, over the screen length of 0.15 units above the centre. Example:
                            // 20 px past a 40 px length gives 0.5. Fade is not clamped and can
                            // drop below 0.
                            fade = 1.0f - ((worldScreenProjectedToEdge - projectedPlanetPosition).magnitude - projectedPlanetRadius) / distance;
                        }
                    }

                    //Calculate angle
                    Vector2 calc = (worldScreenProjectedToEdge - projectedPlanetPosition).normalized;
                    // Screen y grows downward here, so -Vector2.up points up on screen. The angle
                    // is measured from that direction and is negative when the anchor lies left of
                    // centre. Example: directly right gives 90°, stored as π/2.
                    float angle = Vector2.Angle(-Vector2.up, calc) * ((Vector2.Dot(Vector2.right, calc) < 0) ? -1 : 1);
                    buildings.Add(structureInfo.StructureKey, new BuildingPosition(onFront ? worldScreenProjectedToEdge : worldSpacePlanetPosition, current.gameObjectIcon.transform.position, posFromPlanet, angle * Mathf.Deg2Rad, fade));
                }
            }
        }

        return buildings;
    }

    /// <summary>
    /// Destroys each area's icons, drops all areas and empties the spot dictionary. SetBuildings
    /// then places nothing until BuildSphereVertices runs again.
    /// </summary>
    public void RemoveAllBuildings()
    {
        foreach (var item in areas)
        {
            item.Value.RemoveAll();
        }

        areas.Clear();

        if (structureSpots != null)
        {
            structureSpots.Clear();
        }
    }

    /// <summary>
    /// Returns to all areas, shows every icon at full target opacity and clears the selection.
    /// Autorotation is re-enabled unless an area is keyed -1.
    /// </summary>
    public void HideAreas()
    {
        curr_area = -1;
        FilterAreasVisibility(curr_area);
        SetAutorotateCyling();
        isSelected = false;
    }

    /// <summary>
    /// Rotation runs only while the current area id has no BuildingArea.
    /// </summary>
    public void SetAutorotateCyling()
    {
        //Disabling autorotate when we show an area
        AutoRotate rotate = transform.parent.GetComponent<AutoRotate>();
        if (rotate)
        {
            rotate.enabled = !areas.ContainsKey(curr_area);
        }
    }

    public int GetCurrentCategory()
    {
        return curr_area;
    }

    public void ShowArea(int areaToShow)
    {
        HideAreas();
        // After the warning, an unknown id leaves the view on all areas, because HideAreas has
        // already run.
        if (areaToShow != -1 && !areas.ContainsKey(areaToShow))
        {
            Debug.LogWarning("Trying to show a planet area (" + areaToShow + ") that is not available on this planet.");
            return;
        }
        curr_area = areaToShow;
        SetAutorotateCyling();
    }

    BuildingIcon CreateIcon(Color c, string iconPath, string key, Vector3 normal, int area)
    {
        // The prefab name comes from the file name without extension: "icons/mine.png" gives
        // "structure_mine.prefab". A file name with no dot makes Remove throw.
        string buildingPathHelper = iconPath.Substring(iconPath.LastIndexOf("/") + 1);
        string buildingName = buildingPathHelper.Remove(buildingPathHelper.LastIndexOf("."));
        string structurePrefabLocation = "/ContentPrefabs/PlanetView/structure_" + buildingName + ".prefab";
        BuildingIcon iconData = new BuildingIcon();
        GameObject prefabStructure = AssetManager.Get().Resource<GameObject>(structurePrefabLocation, true);
        GameObject building = null;
        // With no structure prefab, the generic building prefab from the settings is used.
        if (prefabStructure == null)
        {
            Debug.LogWarning("Structure prefab not found at: " + structurePrefabLocation + "\nSwitching to icon visualization.");
            building = Instantiate(setup.buildingPrefab);
        }
        else
        {
            building = Instantiate(prefabStructure);
        }
        //need to know at all times where the buildings are.
        StructureInfo structureData = building.AddComponent<StructureInfo>();
        structureData.BuildIcon(key);

        iconData.data = structureData;

        building.transform.parent = transform;
        // Planet centre plus the spot direction times the world radius, which puts the object on
        // the surface.
        building.transform.position = transform.position + normal * setup.radiusBase * transform.lossyScale.x;
        building.transform.localScale = Vector3.one * setup.building2DScale;
        building.name = buildingName;

        MeshRenderer mr = building.GetComponentInChildren<MeshRenderer>();

        if (mr != null)
        {
            mr.material.SetColor("_EmissionColor", c); //Color set to emission to avoid flicker between blend
        }

        if (prefabStructure != null)
        {
            // 3D prefabs are turned to face the centre and then flipped 180° about their local x
            // axis, so their forward axis points away from the planet.
            building.transform.LookAt(transform.position);
            building.transform.Rotate(Vector3.right, 180.0f);
            building.transform.localScale = Vector3.one * setup.building3DScale;
        }
        else
        {
            building.transform.localScale = Vector3.one * setup.building2DScale;
        }

        iconData.gameObjectIcon = building;
        iconData.surfaceNormal = normal;
        // Fades act on this first child MeshRenderer only.
        iconData.renderer = building.GetComponentInChildren<MeshRenderer>();
        return iconData;
    }

    /// <summary>
    /// Coroutine that downloads a texture from url into the renderer's material, or hides the
    /// renderer if the request reports an error.
    /// </summary>
    System.Collections.IEnumerator DynamicLoadTexture(MeshRenderer mr, string url)
    {
        WWW www = new WWW(url);
        yield return www;
        if (www.error != null)
        {
            mr.enabled = false;
        }
        else
        {
            mr.material.mainTexture = www.texture;
        }
    }

    private void Start()
    {
        // Without settings the component disables itself, which also stops Update and click
        // checks.
        if (setup == null)
        {
            UnityEngine.Debug.LogError("StructureSpotsBuilder: setup property not assigned.");
            this.enabled = false;
            return;
        }
    }

    private void OnEnable()
    {
    }

    void Update()
    {
        // Advances every area's fade each frame.
        foreach (var item in areas)
        {
            item.Value.UpdateIconBlending();
        }

        // Leaving both planet UI states while a structure is selected sends a deselect message
        // with an empty key.
        if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStatePlanet) &&
            UIManager.Get().GetCurrentState().GetType() != typeof(UIStateFullPlanet) &&
            isSelected)
        {
            isSelected = false;
            UIManager.Get().DispatchMessage<SWFPlanetBuildingInfo>(new MessagePlanetStructureClick(string.Empty, 0, 0, isSelected, -1));

        }


        CheckFocusedObject();
    }

    public void ForceShowAllBuildings(bool mustShow)
    {
        FilterAreasVisibility(mustShow ? curr_area : -1);
    }

    /// <summary>
    /// Shows every area's icons and sets each area to fade toward full opacity.
    /// </summary>
    void FilterAreasVisibility(int areaToShow)
    {
        foreach (var item in areas)
        {
            //Setting initial blending values
            item.Value.targetAlphaValue = 1f;
            item.Value.ShowIcons(true);
        }
    }

    Dictionary<Vector3, GameObject> structureSpots;
    /// <summary>
    /// Fills up to buildingsPerLongitude latitude rows, each with ceil(count /
    /// buildingsPerLongitude) spots, starting from the first row. Example: count 6, 2 rows,
    /// latitude limits 0.25 and 0.75 give 3 spots per row, 120° apart. Row 0 sits at polar angle
    /// 0.375π at 0°, 120° and 240°. Row 1 sits at 0.625π and is shifted half a step, to 60°, 180°
    /// and 300°. With count 0 the dictionary is left empty.
    /// </summary>
    public void BuildSphereVertices(int count)
    {
        // Creating a new dictionary frees every spot; icons already placed stay in their areas.
        structureSpots = new Dictionary<Vector3, GameObject>(count);
        if (count == 0)
        {
            return;
        }
        Vector3 position;

        float latPointsPerLong = setup.buildingsPerLongitude;//only used in this function to control the dispersion of the points. there's no other reason for it to exist.
        float longPointsCount = Mathf.Ceil(count / latPointsPerLong);
        float minimumLatitude = setup.minimumLatitude * Mathf.PI;
        float longSeparation = (2 * Mathf.PI) / longPointsCount;
        float latSeparation = ((setup.maximumLatitude - setup.minimumLatitude) * Mathf.PI) / latPointsPerLong;

        for (float m = 0; m < count; m++)
        {
            // Each spot is jittered by angleError radians in a random direction.
            // UnityEngine.Random drives this, so spot positions do not follow the SetBuildings
            // seed.
            Vector2 randomErrorVector = new Vector2(UnityEngine.Random.value * 2 - 1, UnityEngine.Random.value * 2 - 1);
            randomErrorVector = randomErrorVector.normalized * setup.angleError;

            float offset = (Mathf.Floor(m / longPointsCount) % 2 == 0 ? 0 : longSeparation / 2);
            float _y = (m % longPointsCount * longSeparation + offset) + randomErrorVector.x;
            float _x = minimumLatitude + latSeparation / 2 + Mathf.Floor(m / longPointsCount) * latSeparation + randomErrorVector.y;

            // Spherical to Cartesian with y as the pole axis, which gives a unit vector.
            position.x = Mathf.Cos(_y) * Mathf.Sin(_x);
            position.z = Mathf.Sin(_y) * Mathf.Sin(_x);
            position.y = Mathf.Cos(_x);

            structureSpots.Add(position, null);
        }
    }

    /// <summary>
    /// Needs the full-planet UI state and an active cursor.
    /// </summary>
    public void CheckFocusedObject()
    {
        //Only check when cursor is active and player is not dragging the planet
        if (GameInput.Get().IsCursorDisabled())
        {
            return;
        }

        if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStateFullPlanet))
        {
            return;
        }

        if (GameInput.Get().OnClick())
        {
            RaycastHit hit;
            Vector3 mousePos = GameInput.Get().GetInputPosition();
            Ray r = GameStage.Ref.gameCamera.ScreenPointToRay(mousePos);

            // A hit on the mouseIntersect layer within 1000 units toggles the selection before the
            // structure is known.
            if (Physics.Raycast(r, out hit, 1000, 1 << LayerMask.NameToLayer("mouseIntersect")))
            {
                isSelected = !isSelected;

                Vector2 pos = GetPlanetScreenPos((hit.collider.transform.position));
                // StructureInfo sits on the parent of the hit collider. Without one, the method
                // returns after the toggle and sends no message.
                StructureInfo structureComponent = hit.collider.transform.parent.gameObject.GetComponent<StructureInfo>();
                if (!structureComponent)
                {
                    return;
                }
                UIManager.Get().DispatchMessage<SWFPlanetBuildingInfo>(new MessagePlanetStructureClick(structureComponent.StructureKey, pos.x, pos.y, isSelected, -1));

            }

        }
    }

    /// <summary>
    /// Viewport to pixels with the origin at the top-left. Example: viewport (0.5, 0.25) on a
    /// 1920x1080 screen gives (960, 810).
    /// </summary>
    public Vector2 GetPlanetScreenPos(Vector3 worldSpacePosition)
    {
        Vector2 structurePos = new Vector2();
        Vector3 viewportPoint = GameStage.Ref.gameCamera.WorldToViewportPoint(worldSpacePosition);
        structurePos.x = viewportPoint.x * Screen.width;
        structurePos.y = (1 - viewportPoint.y) * Screen.height;
        return structurePos;
    }

    /// <summary>
    /// Searches only the area of the structure type's first structure type, returning 0 if nothing
    /// is found there. Otherwise it returns the dot product of the spot direction and the camera's
    /// forward vector. The planet's rotation is not taken into account.
    /// </summary>
    public float AngleToCamera(string structureKey)
    {
        ColonyStructureType key = SerializedData<ColonyStructureType>.Get(structureKey);

        BuildingArea areaData = null;
        areas.TryGetValue(key.GetStructureType(0), out areaData);
        if (areaData == null)
        {
            return 0f;
        }

        var structure = areaData.GetBuildings().Find(b => b.data.StructureKey == structureKey);
        if (structure == null)
        {
            return 0f;
        }
        var fromPlanet = structure.surfaceNormal;
        return Vector3.Dot(fromPlanet, GameStage.Ref.gameCamera.transform.forward);
    }


    /// <summary>
    /// Uses the same first-structure-type area lookup as AngleToCamera and returns null when the
    /// structure is absent.
    /// </summary>
    internal GameObject GetIconObject(string structureKey)
    {
        ColonyStructureType key = SerializedData<ColonyStructureType>.Get(structureKey);

        BuildingArea areaData = null;
        areas.TryGetValue(key.GetStructureType(0), out areaData);
        if (areaData != null)
        {
            BuildingIcon structure = areaData.GetBuildings().Find(b => b.data.StructureKey == structureKey);
            return structure != null ? structure.gameObjectIcon : null;
        }
        return null;
    }

    /// <summary>
    /// Returns Vector2.zero when the structure has no icon.
    /// </summary>
    internal Vector2 GetBuildingPositionOnScreen(string structureKey)
    {
        GameObject icon = GetIconObject(structureKey);
        if (icon == null)
        {
            return Vector2.zero;
        }
        return GetPlanetScreenPos(icon.transform.position);
    }

    /// <summary>
    /// The object is looked up before it leaves the areas, then removed from every area and
    /// destroyed. Its spot then reads as null under Unity's == null, so SetBuildings treats the
    /// spot as free again.
    /// </summary>
    internal void RemoveBuilding(string structureKey)
    {
        GameObject icon = GetIconObject(structureKey);
        foreach (var item in areas.Values)
        {
            item.RemoveBuilding(structureKey);
        }
        if (icon != null)
        {
            GameObject.DestroyObject(icon);
        }

    }
}
