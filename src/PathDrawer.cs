using UnityEngine;
using System.Collections.Generic;
using Backend;
using Backend.Core;

/// <summary>
/// Class to Draw travel paths
/// </summary>
public class PathDrawer : MonoBehaviour
{
    /// <summary>
    /// setup var containing shared or instance properties.
    /// </summary>
    public PathDrawerSettings setup;

    /// <summary>
    /// redraw check needed.
    /// </summary>
    public bool redraw;

    /// <summary>
    /// if this state is true the eta text is shown.
    /// </summary>
    public bool mustShowEtaText;

    /// <summary>
    /// Travel line effect ref.
    /// </summary>
    private OutlineRenderer outline;

    /// <summary>
    /// source builder for this instance.
    /// </summary>
    private PathBuilder builder = null;

    /// <summary>
    /// fleet owner.
    /// </summary>
    private VisualFleet fleet;

    /// <summary>
    /// Container for avoid go to hierarchy scenario gameobject
    /// </summary>
    private GameObject dotContainer;

    /// <summary>
    /// current segment index start, this is incremented by stepping.
    /// </summary>
    private int segmentIndexStart = 0;

    /// <summary>
    /// Position where has to draw ETA Text. the position given from builder when setup.
    /// </summary>
    private Vector3? etaTextPos;

    /// <summary>
    /// dots list to draw
    /// </summary>
    private List<GameObject> dots = new List<GameObject>();

    /// <summary>
    /// dots up to this index are hidden.
    /// </summary>
    private int initialDotToDraw = -1;

    /// <summary>
    /// if this is a fixed eta this var has to be > 0
    /// </summary>
    private int fixedEtas = 0;

    /// <summary>
    /// gallaxy cam controller
    /// </summary>
    private GalaxyCamera galaxyCam;

    /// <summary>
    /// fleet path drawer owner.
    /// </summary>
    public VisualFleet FleetOwner { get { return fleet; } }

    /// <summary>
    /// path drawer builder.
    /// </summary>
    public PathBuilder Builder { get { return builder; } }

    /// <summary>
    /// creates a Path drawer instance for a fleet
    /// </summary>
    /// <param name="forFleet">VisualFleet target</param>
    /// <returns>PathDrawer instance</returns>
	public static PathDrawer Create(VisualFleet forFleet, PathDrawerSettings setup, PathBuilder builder, bool showETA = true)
    {
        // The private overload builds the game object and sets setup and fleet, which SetStep and
        // Redraw below rely on.
        PathDrawer path = Create(forFleet, setup);
        path.mustShowEtaText = showETA;
        path.builder = builder;
        // The step and dot must be set before Redraw, since Redraw uses segmentIndexStart and
        // initialDotToDraw to choose what is shown.
        path.SetStep(builder.Step, builder.Dot);
        // When the step is past the end of the path there is no source point, so Vector3.zero is
        // passed instead of indexing out of range.
        if (path.segmentIndexStart < builder.FullPathPosition.Count)
          path.Redraw(builder.FullPathPosition[path.segmentIndexStart]);
        else
        {
          path.Redraw(Vector3.zero);
        }
        // SetFocused does nothing until an outline exists, and Redraw only creates one when the
        // fleet is visible and some dot is drawable.
        path.SetFocused(false);
        // The galaxy camera is read here, after Redraw, and DrawETA uses its zoom when the label
        // is placed.
        path.galaxyCam = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
        return path;
    }

    /// <summary>
    /// Creates the specified for fleet.
    /// </summary>
    /// <param name="forFleet">For fleet.</param>
	private static PathDrawer Create(VisualFleet forFleet, PathDrawerSettings setup)
    {
        StageGalaxyView gl = GameStage.Ref.GetStage<StageGalaxyView>();
        // The shared container is created lazily on first use, so every drawer ends up under the
        // galaxy view's transform.
        if (gl.pathDrawersContainer == null)
        {
            gl.pathDrawersContainer = new GameObject("PathDrawersContainer");
            gl.pathDrawersContainer.transform.position = Vector3.zero;
            gl.pathDrawersContainer.transform.parent = gl.transform;
        }
        string gameObjectname = "fleet " + forFleet.ID + "(FISS) " + setup.debugName;
        GameObject root = new GameObject("PathFor " + gameObjectname, typeof(PathDrawer));
        root.transform.parent = gl.pathDrawersContainer.transform;
        root.transform.position = Vector3.zero;
        PathDrawer drawer = root.GetComponent<PathDrawer>();
        drawer.setup = setup;
        drawer.fleet = forFleet;
        return drawer;
    }

    /// <summary>
    /// removes from hierarchy and avoid further use, destroy pathToDestroy instance.
    /// </summary>
    /// <param name="pathToDestroy">Path to destroy.</param>
	public static void Remove(ref PathDrawer pathToDestroy)
    {
        // Takes the caller's reference by ref and nulls it, so the caller cannot keep using a
        // destroyed drawer; a null reference is ignored.
        if (pathToDestroy == null) return;
        Destroy(pathToDestroy.gameObject);
        pathToDestroy = null;
    }

    /// <summary>
    /// Shows the specified must show.
    /// </summary>
    /// <param name="mustShow">If set to <c>true</c> must show.</param>
    public void Show(bool mustShow, int fixedETAs = 0)
    {
        this.gameObject.SetActive(mustShow);
        // A value above zero replaces the fleet's remaining ETA in the label; zero means use the
        // live value.
        fixedEtas = fixedETAs;
    }

    /// <summary>
    /// set draw starting using index
    /// </summary>
    /// <param name="step">index starting for drawing.</param>
    /// <param name="enable">index of the last hidden dot.</param>
    public void SetStep(int step, int enable)
    {
        segmentIndexStart = step;
        initialDotToDraw = enable;
    }

    /// <summary>
    /// sets the focused state.
    /// </summary>
    /// <param name="showFocused">effect color selection.</param>
    public void SetFocused(bool showFocused)
    {
        // Both the settings and the outline are needed; before the first successful Draw the call
        // is a no-op.
        if ((setup != null) && (outline != null))
            outline.Material.SetColor("_TintColor", showFocused ? setup.focusedColor : setup.unfocusedColor);
    }

    /// <summary>
    /// sets line effects.
    /// </summary>
    /// <param name="l">line reference.</param>
    /// <param name="c">color.</param>
    /// <param name="m">material.</param>
    /// <param name="w">width (not used here).</param>
    public void SetLineAttributes(OutlineRenderer l, Color c, Material m, float w)
    {

        if (l == null)
        {
            Debug.LogError("Ops!!! something was really wrong on start!! check inspector!!. Returning.");
            return;
        }

        l.Material = m;
    }

    /// <summary>
    /// every frame update.
    /// </summary>
    void Update()
    {
        // Update indexes FullPathPosition at segmentIndexStart with the same bounds check that
        // Create makes.
        if (this.redraw)
        {
            if (segmentIndexStart < builder.FullPathPosition.Count)
                Redraw(builder.FullPathPosition[segmentIndexStart]);
            else
                Redraw(Vector3.zero);
            this.redraw = false;
        }
    }

    /// <summary>
    /// This gui method is mostly used for debugg and tweak the eta text rendered. Works as a layer using canvas immediate mode.
    /// </summary>
    void OnGUI()
    {

        // Only the Repaint event draws, so the label is drawn once per OnGUI cycle and not again
        // for layout or input events.
        if (Event.current.type != EventType.Repaint) return;

        // check if eta text has to be shown or not
        if ((this.mustShowEtaText) && (setup.etaVisible) && (fleet.IsVisible())) {
            // A position is picked here only when Redraw has not set one and the builder has a dot
            // after the current one.
            if ((etaTextPos == null) && (builder.Dot < builder.ETAPathPosition.Count - 1))
            {
                // set the text position on second position, why ???
                // well Outline position for a single step segment on first position is the same that fleet eta path position,
                // and the text remains unreachable for visual.
                // this way we can say that we have a space on safe zone.
                // safe zone is the position accesible from mouse, so the text has to be place outside that range,
                // at least outside of half of radious of outline.
                etaTextPos = builder.ETAPathPosition[builder.Dot + 1];
            }

            // draw only if texpos was sucessfully setted, on drawers that are not this way no position is setted.
            if (etaTextPos != null) DrawEtaTexts();
        }


    }

    public void Refresh(Vector3 sourcePosition)
    {
        // Re-reads step and dot from the builder so that hidden dots and the line start follow the
        // fleet's progress.
        SetStep(builder.Step, builder.Dot);
        Redraw(sourcePosition);
    }

    /// <summary>
    /// redraws outline and dots based on builder given data.
    /// </summary>
    /// <param name="sourcePosition">Source position where text eta has to be. there we have ensured space to show the text.</param>
    public void Redraw(Vector3 sourcePosition)
    {
        // Own fleets default to the whole line and every dot.
        int currentSegmentEnd = builder.FullPathPosition.Count;
        int lastDotToDraw = builder.ETAPathPosition.Count;

        // ignore if fleet is hidden
        if (!fleet.IsVisible()) return;


        // For foreign fleets the shown route is cut at the first segment past the hidden dots
        // whose destination node is unknown to the local civilization.
        if (fleet.Owner.ID != Client.GetLocalCivilizationID())
        {
            // in this case the fleet are not from our player and wants to avoid show the complete
            // path to this fleet, some of this path can be unknown for us, since fleet is not ours.
            Backend.Civilizations.Civilization localCiv = Client.GetLocalPlayerCivilization();
            currentSegmentEnd = 0;
            lastDotToDraw = 0;
            for (int i = 0; i < builder.SegmentDataCount; ++i)
            {
                PathBuilder.EtaNodeSegments segment = builder.GetSegmentData(i);
                // The first segment is always shown, and a segment is only cut once at least one
                // dot past initialDotToDraw is already counted.
                if ((i != 0) && (lastDotToDraw > initialDotToDraw) &&
                    (!localCiv.IsNavigationNodeKnown(segment.dstNode)))
                {
                    break;
                }

                currentSegmentEnd = segment.end;
                lastDotToDraw += segment.Etas;

                // Stops after the first segment that brings a dot past initialDotToDraw into view,
                // so only the next visible leg is shown.
                if (lastDotToDraw > initialDotToDraw) break;
            }
        }

        // With no dot to draw the line and dots are left as they were.
        if (lastDotToDraw == 0)
            return;

        // With the source option off, the label goes on the last shown dot, lastDotToDraw - 1,
        // which is in range because lastDotToDraw is above zero here.
        if (setup.etaDrawAtSource)
            etaTextPos = sourcePosition;
        else
            etaTextPos = builder.ETAPathPosition[lastDotToDraw - 1];

        Draw(builder.FullPathPosition, builder.ETAPathPosition, currentSegmentEnd, lastDotToDraw);
    }


    /// <summary>
    /// Draw the specified outline points and etaPositions. check parameters AND Debug.
    /// </summary>
    /// <param name="data">data of shape to be drawed .</param>
    /// <param name="pos">position of dot nodes to be drawed .</param>
    /// <param name="segmentIndexEnd">position in the outline points line where drawing ends.</param>
    /// <param name="lastDotToDraw">last dot to interpret and draw to create an Outline object</param>
    private void Draw(List<Vector3> data, List<Vector3> pos, int segmentIndexEnd, int lastDotToDraw)
    {
        // The outline is made once and reused; the material is copied so that tint changes in
        // SetFocused affect this drawer only.
        if (outline == null)
        {
            outline = new GameObject("PathLine", typeof(OutlineRenderer)).GetComponent<OutlineRenderer>();
            outline.transform.parent = this.transform;
            outline.transform.position = Vector3.zero;
            outline.reshapeDistance = setup.lineFix;
            outline.uvscale = setup.uvScaling;
            SetLineAttributes(outline, Color.white, new Material(setup.commonPathMaterial), setup.lineWidth);
        }

        // Dots are parented to the line object, so they are hidden and destroyed with the drawer.
        dotContainer = outline.gameObject;

        DrawLine(data, segmentIndexEnd);
        DrawPoints(pos, lastDotToDraw);
    }

    /// <summary>
    /// draws Outline object using outlinepoints data and some checks.
    /// </summary>
    /// <param name="data">data of shape to be drawed .</param>
    /// <param name="hops">position in the data line where drawing ends.</param>
	private void DrawLine(List<Vector3> data, int hops)
    {
        if (this.outline == null)
        {
            Debug.LogWarning("Ops!! line renderer object it's not setted!!! check inspector. Returning");
            return;
        }

        if ((data == null) || (data.Count == 0))
        {
            Debug.LogWarning("Ops!! trying to draw null or zero line object!! check feed data!. Returning");
            return;
        }

        // For example hops 5 and segmentIndexStart 5 gives 0, so the line is disabled rather than
        // built from no segments.
        int hopsDiff = hops - segmentIndexStart;
        if (hopsDiff <= 0)
        {
            outline.enabled = false;
            return;
        }

        outline.enabled = true;

        // Points from 0 up to hops are passed, with segmentIndexStart telling the outline where to
        // begin.
        outline.Build(data.GetRange(0, hops), setup.lineWidth, setup.lineWidth * 0.5f, false, segmentIndexStart);

    }

    /// <summary>
    /// Draws the points on screen. checks params.
    /// </summary>
    /// <param name="data">Data.</param>
    /// <param name="lastDotToDraw">Last dot to show.</param>
	private void DrawPoints(List<Vector3> data, int lastDotToDraw)
    {
        if ((data == null) || (data.Count == 0))
        {
            Debug.LogWarning("Ops!! trying to show eta dots with null or zero data!!. Returning");
            return;
        }

        if (setup.dotPrefab == null)
        {
            Debug.LogError("Ops!! prefab creation fail!!!. Breaking.");
            return;
        }

        // One dot object per ETA position, reused between redraws; slots whose object was
        // destroyed are re-instantiated.
        for (int i = 0; i < data.Count; ++i)
        {

            GameObject dot = null;
            if ((i >= dots.Count) || (dots[i] == null))
            {
                dot = Instantiate(setup.dotPrefab);
                if (i >= dots.Count)
                    dots.Add(dot);
                else
                    dots[i] = dot;
            }
            dot = dots[i];
            dot.name = "DotToEta " + i;
            dot.transform.parent = dotContainer.transform;
            dot.transform.position = data[i];
            dot.transform.localScale = Vector3.one * setup.dotScale;
            dot.GetComponent<Renderer>().sharedMaterial = setup.dotMaterial;

            // A dot is active only if its index is after initialDotToDraw and before
            // lastDotToDraw; for example dot 2 with values 1 and 4 is shown.
            bool activeDot = (i > initialDotToDraw) && (i < lastDotToDraw);
            dot.SetActive(activeDot);
        }
    }

    /// <summary>
    /// DrawEtaTexts this instance eta text position with ETA data.
    /// </summary>
    void DrawEtaTexts()
    {
        Vector3 pos2d = Camera.main.WorldToScreenPoint(etaTextPos.Value);
        // Screen space has y going up while GUI space has y going down, so y is flipped.
        pos2d.y = Screen.height - pos2d.y;
        DrawETA(pos2d, Color.white, fixedEtas > 0 ? fixedEtas : fleet.TravelRemainingETA);
    }

    /// <summary>
    /// Draws ETA label in desired screen and side-ward position. (legacy code).
    /// </summary>
    /// <param name="pos2d">Position 2d.</param>
    /// <param name="clr">Clr.</param>
    /// <param name="ETA">ETA.</param>
    public void DrawETA(Vector3 pos2d, Color clr, int ETA = 0)
    {
        string text = string.Empty;
        if (ETA > 0)
        {
            // Singular and plural texts are picked by ETA; a zero or negative ETA draws an empty
            // label.
            text = string.Format(ETA == 1 ? Localization.Get().GetText("FE_TURN") : Localization.Get().GetText("FE_TURNS"), ETA.ToString());
        }

        float angle = (Mathf.PI / 180.0f) * setup.etaAngle;
        // The label's offset shrinks as zoom grows; for example distance 30, zoom 0.5 and factor 1
        // give 30 - 15 = 15 pixels along etaAngle.
        float zoomCorrection = (setup.etaDistance * galaxyCam.zoom * setup.offsetFactorByCamera);

        Vector2 posOffset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (setup.etaDistance - zoomCorrection);
        DoDrawLabel(pos2d + (Vector3)posOffset, new Vector2(32.0f, 32.0f), text, setup.etaColor, setup.etaFont, setup.etaFontSize);

    }

    public void DoDrawLabel(Vector3 pos2d, Vector2 size, string msg, Color clr, Font font, int fontSize)
    {
        // GUI.color is global, so it is put back after the label is drawn.
        Color originalColor = GUI.color;
        GUI.color = clr;
        GUIStyle labelInfoStyle = new GUIStyle();
        labelInfoStyle.fontSize = fontSize;
        labelInfoStyle.normal.textColor = clr;
        labelInfoStyle.font = font;
        GUI.Label(new Rect(pos2d.x, pos2d.y, size.x, size.y), msg, labelInfoStyle);
        GUI.color = originalColor;
    }

}
