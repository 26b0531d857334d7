/*
 * Runs the ship blueprint screen. It shows the selected ship model under a container offset by
 * hull class, and draws a circular floor grid of screen-space Vectrosity lines. Launch switches
 * camera and UI state, enables the light set for the player's race and fills a pool of 100 hidden
 * lines. Every frame Update hides the whole pool and rebuilds the grid from it. Each circle and
 * radial segment is projected to the screen after being clipped to the camera frustum. End frees
 * the pool and pops the states, and it reopens the research view when the screen was entered from
 * research and the done button was clicked.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Vectrosity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class StageShipBlueprintView : Stage {

	public static string Identifier = "ShipBlueprintScreen";

    public Transform shipContainer;
    public float frigateHeightOffset;
    public float destroyerHeightOffset;
    public float cruiserHeightOffset;
    public float battleshipHeightOffset;
    public float titanHeightOffset;
    public float doomstarHeightOffset;
	private GameObject ship;
    public GameObject Sky;
    public GameObject[] lightsContainters;
	public BlackFade blackFade;
    private Camera camera;
    /// <summary>
    /// The texture to use for the line, must support tiling!
    /// </summary>
    public Texture lineTexture;
    /// <summary>
    /// The width of the line.
    /// </summary>
    public float lineWidth = 5;
    /// <summary>
    /// The y position of the grid.
    /// </summary>
    public float gridHeight = -10f;
    /// <summary>
    /// The color of the grid.
    /// </summary>
    public Color gridColor = Color.blue;
    /// <summary>
    /// The initial separation between the origin and the first circle of the grid.
    /// </summary>
    public float circularGridInitialSeparation = 1f;
    /// <summary>
    /// The quantity of circles of the grid.
    /// </summary>
    public int circularGridCircleCount = 5;
    /// <summary>
    /// The step angle of each point of the circles of the grid.
    /// </summary>
    public int circularGridCircleAngleStep = 1;
    /// <summary>
    /// The separation between each circle of the grid.
    /// </summary>
    public float circularGridCircleSeparation = 12f;
    /// <summary>
    /// The rate that the circle separation increase exponentially with each grid circle
    /// </summary>
    public float circularGridCircleIncreaseFactor = 1.2f;
    /// <summary>
    /// The quantity of lines of the grid.
    /// </summary>
    public int circularGridLineCount = 10;
    /// <summary>
    /// Grid lines reused every frame. currentGridLineIdx counts how many have been taken since the
    /// last Update, and GetGridLine appends when the count reaches the pool size.
    /// </summary>
    private List<VectorLine> gridLinePool = new List<VectorLine>();
    private int currentGridLineIdx = 0;
	private bool fromResearch;

    public void Launch(bool fromResearch = false) {
        // The SceneCamera read here is only applied when present.
        var design = gameObject.GetComponent<SceneInfo>().SceneCamera;

		this.fromResearch = fromResearch;
		// start in external design state
        if (design != null)
            GameStage.Ref.ChangeCamera(design);

        UIManager.Get().PushState<UIStateShipBlueprintManagement>();

        // Deactivating and then reactivating the sky object re-runs its Unity OnDisable and
        // OnEnable handlers.
        Sky.SetActive(false);
        Sky.SetActive(true);

        camera = Camera.main;

        SetUpGridCanvas(camera);

        // Only the container whose name equals the lowercased race file name of the local player's
        // civilization stays active. With no match, all of them stay off.
        foreach (var l in lightsContainters) {
            l.SetActive(false);
            if (l.name == Backend.Core.Client.GetLocalPlayerCivilization().race.filename.ToLower())
                l.SetActive(true);
        }

        // Widths are scaled by GetLineScale. Lines that GetGridLine appends later use the unscaled
        // lineWidth.
        for (int i = 0; i < 100; i++) {
            VectorLine line = new VectorLine("gridLine_" + i, new List<Vector2>(), lineTexture, lineWidth * GetLineScale(), LineType.Discrete);
            line.Draw();
            line.active = false;
            gridLinePool.Add(line);
        }

        // Set after the pool is built. SetUpGridCanvas created the canvas in overlay mode.
        VectorLine.canvas.renderMode = RenderMode.ScreenSpaceCamera;
		
		GetComponent<MouseRotateShipDesign>().SetStartPos();

        AudioManager.Ref.Play("MUSIC_SHIP_DESIGN");
    }

    void Update() {
        // Resets the pool cursor and hides every line. Lines not picked up again by
        // RefreshCircularGrid therefore stay hidden this frame.
        currentGridLineIdx = 0;
        for (int i = 0; i < gridLinePool.Count; i++) {
            gridLinePool[i].active = false;
            gridLinePool[i].Draw();
        }

        RefreshCircularGrid();
    }

    private void SetUpGridCanvas(Camera camera) {
        // Any earlier Vectrosity canvas is destroyed immediately so that SetupVectorCanvas builds
        // a fresh one tied to this camera.
        if (VectorLine.canvas != null)
            DestroyImmediate(VectorLine.canvas.gameObject);
        VectorLine.SetupVectorCanvas();
        VectorLine.canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        VectorLine.canvas.worldCamera = camera;
    }

    public override void End() {
        for (int i = 0; i < gridLinePool.Count; i++) {
            var line = gridLinePool[i];
            VectorLine.Destroy(ref line);
        }
        gridLinePool.Clear();
		blackFade.Reset();
		
		// The current state's SWF is read before the blueprint state is popped. Both branches pop
		// the same states and the stage, and the research branch then relaunches
		// StageResearchView.
		if (fromResearch && UIManager.Get().GetCurrentState().GetSWF<SWFShipBlueprintManagement>().doneClicked) {
			UIManager.Get ().PopState<UIStateShipBlueprintManagement> (true);

	        GameStage.Ref.PopStage ();
	        GameStage.Ref.RestoreCamera();

	        Backend.Core.Client.Get().OnMessage(new MessageOnScreenClosed(Identifier));
			UIManager.Get().PopState<UIStateClearScreen>(true);

			GameStage.Ref.SetCurrent<StageResearchView> ();
			GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_INVESTIGATION, string.Empty, -1, Backend.Research.ResearchComponent.NewTechOrigin.NORMAL);
		} else {
			UIManager.Get ().PopState<UIStateShipBlueprintManagement> (true);

	        GameStage.Ref.PopStage ();
	        GameStage.Ref.RestoreCamera();

	        Backend.Core.Client.Get().OnMessage(new MessageOnScreenClosed(Identifier));
			UIManager.Get().PopState<UIStateClearScreen>(true);
		}

    }

    private float GetLineScale() {
        // Never below 1: a 2160-pixel-high screen gives 2, and a 720-pixel screen gives 1.
        return Math.Max(Screen.height / 1080f, 1f);
    }

    public void ChangeDecal(Vector4 decal) {
        MeshRenderer[] mrs = ship.GetComponent<TacticalShipVisual>().rendererContainer.GetComponentsInChildren<MeshRenderer>();
        foreach (var mr in mrs) 
           foreach (Material m in mr.materials)
               m.SetVector("_DesignMasksSelect", decal);
    }

    /// <summary>
    /// Loading order: the pixel prefab when the UseRetroFleets setting is on and retro fleets are
    /// available, then the race prefab, then the human prefab of modelName. If none is found, the
    /// method returns without a new ship.
    /// </summary>
    public void ShowShip(string raceName, string hullKey, string modelName, Vector4 decal) {
        if (ship != null)
            Destroy(ship);
		raceName = raceName.ToLower ();
        GameObject fab = null;
        var contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
        if(contentSettings.GetBool("UseRetroFleets", false) && (Backend.Core.Client.Get().RetroFleetsAvailable()))
		{
            fab = AssetManager.Get().Resource<GameObject>(Backend.Core.Client.Get().ShieldResource("ContentPrefabs/Tactical/PixelShips/" + raceName + "/" + raceName +"_" + Backend.Fleets.ShipHullModel.GetModelName(hullKey, 0) +"_pixel.prefab"));
        }
		if(fab == null)
			fab = AssetManager.Get().Resource<GameObject>(Backend.Core.Client.Get().ShieldResource("ContentPrefabs/Tactical/Ships/" + raceName + "/" + raceName +"_"+modelName+".prefab" ));
        if (fab != null)
            ship = Instantiate(fab);
        else {
            // it's a nonhuman ship and we don't have a model for it yet
            fab = AssetManager.Get().Resource<GameObject>("ContentPrefabs/Tactical/Ships/human/" + modelName + ".prefab", true);
            if (fab == null)
                return;
            ship = Instantiate(fab);
        }

        ship.GetComponent<TacticalShipVisual>().enabled = false;
        // The container is offset on its local x by hull class. FRIGATE and any class not listed
        // use frigateHeightOffset.
        switch((Backend.Fleets.ShipHullType.HullClassification)SerializedData<Backend.Fleets.ShipHullType>.Get(hullKey).hullClass){
            case Backend.Fleets.ShipHullType.HullClassification.DESTROYER:
                shipContainer.localPosition = new Vector3(destroyerHeightOffset, 0f, 0f);
                break;
            case Backend.Fleets.ShipHullType.HullClassification.CRUISER:
                shipContainer.localPosition = new Vector3(cruiserHeightOffset, 0f, 0f);
                break;
            case Backend.Fleets.ShipHullType.HullClassification.BATTLESHIP:
                shipContainer.localPosition = new Vector3(battleshipHeightOffset, 0f, 0f);
                break;
            case Backend.Fleets.ShipHullType.HullClassification.TITAN:
                shipContainer.localPosition = new Vector3(titanHeightOffset, 0f, 0f);
                break;
            case Backend.Fleets.ShipHullType.HullClassification.DOOMSTAR:
                shipContainer.localPosition = new Vector3(doomstarHeightOffset, 0f, 0f);
                break;
            default:
                shipContainer.localPosition = new Vector3(frigateHeightOffset, 0f, 0f);
                break;
        }

        ship.transform.parent = shipContainer;
        ship.transform.localPosition = Vector3.zero;
        ship.transform.localRotation = Quaternion.identity;
        ship.transform.localScale = Vector3.one*(SerializedData<Backend.Fleets.ShipHullType>.Get(hullKey).shipDesignScale);
        // After scaling, the ship is shifted by the offset from its pivot to Utils.FindGOCenter,
        // so the point that call returns lands where the pivot was.
        ship.transform.position = ship.transform.position - (Utils.FindGOCenter(ship) - ship.transform.position);

        var mrs = ship.GetComponent<TacticalShipVisual>().rendererContainer.GetComponentsInChildren<MeshRenderer>();
  
		foreach (var mr in mrs) {
			// add our upgrade effect script to each renderer
			mr.gameObject.AddComponent<ShipUpgradeFX>();
           foreach (Material m in mr.materials)
               m.SetVector("_DesignMasksSelect", decal);
		}
		// Hands the ship to the orbit camera, which starts easing toward that hull's distance and
		// field of view.
		GetComponent<MouseRotateShipDesign>().ChangeShip(ship);
    }

	public void StartShipUpgrade() {
		if (ship != null) {
			// turn on the effect for every renderer
	        var mrs = ship.GetComponent<TacticalShipVisual>().rendererContainer.GetComponentsInChildren<MeshRenderer>();
			foreach (var mr in mrs) {
		       var mat = mr.GetComponent<ShipUpgradeFX>();
		       mat.StartUpgradeFX();
			}
		}
    }

    public void HideShip() {
        if (ship != null)
            Destroy(ship);
    }

    public override void OnStageEnabled() {
        base.OnStageEnabled();
		blackFade.Reset();
    }

    public void EnableShipRotation(bool enable) {
        GetComponent<MouseRotateShipDesign>().mouseEnabled = enable;
    }

    public bool HasShip() {
        return ship != null;
    }

    public void OnPopup(bool isShown) {
        // Blurs the blueprint and tooltip movies while a popup shows and stops rotation until it
        // closes.
        UIManager.Get().GetCurrentState().Blur(isShown, new SWFMovie[] { 
			UIManager.Get ().GetCurrentState ().GetSWF<SWFShipBlueprintManagement>(),
            UIManager.Get().GetCurrentState().GetSWF<SWFTooltip>()
        });
        EnableShipRotation(!isShown);
    }

    private void RefreshCircularGrid() {
        circularGridCircleAngleStep = Mathf.Max(circularGridCircleAngleStep, 1);

        // Angle gap between radial lines: 10 lines give 36 degrees. A radial line is only placed
        // where the circle's angle step lands on a multiple of this.
        int circularGridLineStep = (int)(Mathf.Floor(360f / circularGridLineCount));
        int c = 0;
        float circleSeparation = 0f;

        for (int j = 0; j < circularGridCircleCount; j++) {
            VectorLine circle = GetGridLine();

            if (j == 0) {
                circleSeparation += circularGridInitialSeparation;
            }
            else {
                // The radius grows by a gap that increases each ring. With the defaults the radii
                // are 1, 13, 26.2, 40.6 and 56.2.
                circleSeparation += circularGridCircleSeparation + ((j - 1) * circularGridCircleIncreaseFactor);
            }
            var points = circle.points2;

            points.Clear();

            Vector3 coord = Vector3.zero;
            Vector3 p = Vector3.zero;
            // Runs up to 360 inclusive so the last segment closes the circle. Each segment joins
            // the previous point to the current one.
            for (int i = 0; i <= 360; i = i + circularGridCircleAngleStep) {
                p.x = Mathf.Cos(i * Mathf.Deg2Rad) * circleSeparation;
                p.y = gridHeight;
                p.z = Mathf.Sin(i * Mathf.Deg2Rad) * circleSeparation;

                // Radial lines start from the innermost ring. The c check stops at the line count,
                // so the 360-degree point does not add an eleventh line.
                if ((j == 0) && ((i % circularGridLineStep) == 0) && (c < circularGridLineCount)) {
                    VectorLine line = GetGridLine();
                    var pointsLine = line.points2;
                    pointsLine.Clear();

                    Vector3 coordLine = Vector3.zero;
                    Vector3 pLine = p;
                    // Points outward and horizontally from the ring point. The ray is normalized,
                    // so a distance of 12 along it reaches radius 13, the second ring.
                    Ray ray = new Ray(pLine, new Vector3(pLine.x, 0f, pLine.z));

                    line = GetGridLine();
                    pointsLine = line.points2;
                    pointsLine.Clear();

                    // Radial lines from the initial circle to the farther circle
                    float lineSeparation = 0f;
                    coordLine = Vector3.zero;
                    pLine = p;
                    for (int k = 0; k < circularGridCircleCount; k++) {
                        if (k != 0) {
                            // Uses the same gap series as the rings, so each radial segment ends
                            // exactly on the next ring outward.
                            lineSeparation += circularGridCircleSeparation + ((k - 1) * circularGridCircleIncreaseFactor);
                            pLine = ray.GetPoint(lineSeparation);
                            AddLine(coordLine, pLine, ref pointsLine);
                        }
                        coordLine = pLine;
                    }

                    // A line with no visible segment is left inactive.
                    line.active = pointsLine.Count > 0;

                    line.SetColor(gridColor);
                    line.Draw();

                    ++c;
                }

                // Circle segments inside the camera frustum
                if (i != 0) {
                    AddLine(coord, p, ref points);
                }

                coord = p;
            }

            circle.active = points.Count > 0;

            if (j == (circularGridCircleCount - 1)) {
                Color outerColor = gridColor;
                // The outermost ring is drawn slightly more opaque: an alpha of 0.5 becomes 0.625,
                // and an alpha of 1 stays at 1.
                outerColor.a = Mathf.Min(1f, gridColor.a + 0.125f);
                circle.SetColor(outerColor);
            }
            else {
                circle.SetColor(gridColor);
            }

            circle.Draw();
        }
    }
    private VectorLine GetGridLine() {
        int index = currentGridLineIdx++;

        if (index == gridLinePool.Count) {
            VectorLine line = new VectorLine("line_" + index, new List<Vector2>(), lineTexture, lineWidth, LineType.Discrete);
            line.Draw();
            line.active = false;
            gridLinePool.Add(line);
            return line;
        }

        return gridLinePool[index];
    }

    private void ClipLine(Vector3 a, ref Vector3 b) {
        // Clips against the six frustum planes in turn. Each plane can pull b closer to a.
        Plane[] planes = GeometryUtility.CalculateFrustumPlanes(camera);
        for (int i = 0; i < planes.Length; i++){
            ClipPlane(planes[i], a, ref b);
        }
    }

    /// <summary>
    /// Clip segments which end points are outside the camera frustum.
    /// </summary>
    /// <param name="p">Plane.</param>
    /// <param name="a">Start point</param>
    /// <param name="b">End point.</param>
    private void ClipPlane(Plane p, Vector3 a, ref Vector3 b) {
        Ray ray = new Ray(a, b - a);
        float enter = 0f;
        // Moves b to the point where the ray from a toward b meets the plane, but only when the
        // plane lies ahead along that ray.
        if (p.Raycast(ray, out enter)) {
            b = ray.GetPoint(enter);
        }
    }

    /// <summary>
    /// Converts coordinates to normalized viewport space
    /// </summary>
    /// <returns>The coordinate in viewport space.</returns>
    private Vector3 GetHomogeneousCoord(Vector3 coord) {
        return camera.WorldToViewportPoint(coord);
    }

    /// <summary>
    /// Determines whether the homogenous coord (in the normalized viewport space) is inside de camera frustum or not.
    /// </summary>
    /// <returns><c>true</c> if the point is inside the camera frustum; otherwise, <c>false</c>.</returns>
    /// <param name="point">Point in viewport space.</param>
    private bool IsInFrustum(Vector3 point) {
        // Viewport z is the distance from the camera in world units, so it is compared with the
        // clip planes. x and y must lie strictly between 0 and 1.
        if (point.z >= camera.nearClipPlane && point.z <= camera.farClipPlane
            && point.x > 0 && point.x < 1
            && point.y > 0 && point.y < 1) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clipping the segment, then adds the 2 segment edges to a given points list.
    /// </summary>
    /// <returns>False if the line if out of the frustum.</returns>
    /// <param name="a">Start point.</param>
    /// <param name="b">End point.</param>
    /// <param name="points">Points array.</param>
    private bool AddLine(Vector3 a, Vector3 b, ref List<Vector2> points) {
        Vector3 hA = GetHomogeneousCoord(a);
        Vector3 hB = GetHomogeneousCoord(b);

        bool isAVisible = IsInFrustum(hA);
        bool isBVisible = IsInFrustum(hB);

        // Only the hidden end is clipped. A segment with both ends outside is dropped, even if its
        // middle crosses the view.
        if (isAVisible && !isBVisible) {
            ClipLine(a, ref b);
        }
        else if (!isAVisible && isBVisible) {
            ClipLine(b, ref a);
        }
        else if (!isAVisible && !isBVisible) {
            return false;
        }

        // Screen positions are stored as Vector2, so depth is dropped. With LineType.Discrete,
        // each pair of points forms one segment.
        points.Add(camera.WorldToScreenPoint(a));
        points.Add(camera.WorldToScreenPoint(b));

        return true;
    }
}
