/*
 * Draws a fleet's galaxy-view icon with immediate-mode GUI, and moves and turns the icon's
 * transform toward targets each frame. PrepareAnimation places the transform and sets the move and
 * look targets for a state. RunAnimation then starts movement for the moving states and reports
 * the start to the manager. Update moves, turns and checks for arrival, and reports the end back
 * to the manager. The first tracked fleet supplies the travel data, and hover and selection events
 * from the sibling GalaxyTargeteable drive focus drawing and the selection message.
 */
using UnityEngine;

using Backend.Fleets;
using Backend.Galaxy;
using Backend.Civilizations;

using System.Collections.Generic;
public class FleetIconGalaxy : MonoBehaviour
{

    /// <summary>
    /// States chosen through PrepareAnimation; only GoingToOrbit, GoingToDeparting and TransitMove
    /// are animated by RunAnimation.
    /// </summary>
    public enum AnimState
    {
		Orbiting, 
		GoingToDeparting,
        Departing,
        TransitMove,
		TransitWait,
		GoingToOrbit,
        Teleported
    };
    /// <summary>
    /// Unique per instance, taken from the static counter in Awake.
    /// </summary>
    private int id = 0;
    public FleetIconSettings setup;
    public GalaxyFleetsManager manager;
    public float alpha = 1.0f;

    public float animSpeedFTL = 1.0f;

    public float rotationSpeed = 500.0f;
    public bool debugRebuildPathLines = false;
    //Fleet info
    private List<VisualFleet> trackedFleets = new List<VisualFleet>();
    private AnimState animState = AnimState.GoingToOrbit;

    //For printing
    public bool mustDrawSelection = false;
    public bool mustDrawFocused = false;

    //For rotation
    public bool mustLookAtTarget = false;
    public bool mustAnimateRotation = false;
    /// <summary>
    /// Drawn rotation in degrees, passed to GUIUtility.RotateAroundPivot and moved toward
    /// iconFinalAngle in Update.
    /// </summary>
    private float angle = 0;//Rotation angle
    /// <summary>
    /// Pixel offset added to the draw rectangle but not to the rotation pivot.
    /// </summary>
    private Vector2 offsetCenter = new Vector2(0.1f, -1.5f);

    //For movement
    private Vector3 currentPos2D;
    /// <summary>
    /// World position the transform moves toward while moving is set.
    /// </summary>
    private Vector3 animateTo;
    /// <summary>
    /// World point used to compute iconFinalAngle while mustLookAtTarget is set.
    /// </summary>
    private Vector3 lookAt;

    //Ownnership
    private Civilization owner;
    public NavigationNode orbiting = null;

    private PathDrawer estimatedPathDrawer = null;

    public int ID
    {
        get { return id; }
    }

    public VisualFleet FleetObj
    {
        // Null when nothing is tracked, whereas TrackedFleet indexes directly and throws on an
        // empty list.
        get { return trackedFleets.Count > 0 ? trackedFleets[0] : null; }
    }

    public Civilization Owner
    {
        get { return owner; }
    }

    public NavigationNode Orbiting
    {
        get { return orbiting; }
    }

    public AnimState CurrentAnimState
    {
        get { return animState; }
    }

    public List<VisualFleet> TrackedFleets
    {
        get { return trackedFleets; }
    }

    public VisualFleet TrackedFleet
    {
        get { return trackedFleets[0]; }
    }

    private bool moving = false;
    private float iconFinalAngle;
    private bool runningAnimation = false;
    public bool mustRedraw = false;
    /// <summary>
    /// Shared by all icons, so the first icon created gets ID 0.
    /// </summary>
    private static int lastAssignedID = 0;

    public void Awake()
    {
        id = lastAssignedID++;

        //Register delegates
        GalaxyTargeteable galaxyTargeteable = GetComponent<GalaxyTargeteable>();
        galaxyTargeteable.iconGalaxy = this;
        galaxyTargeteable.OnCursorOverChange += OnCursorOverChanged;
        galaxyTargeteable.OnSelectedChange += OnSelectionChanged;
    }

    public void Update()
    {
        if (moving)
        {
            // Speed comes from setup.animSpeedFTL in world units per second, and MoveTowards never
            // overshoots animateTo.
            transform.position = Vector3.MoveTowards(transform.position, animateTo, setup.animSpeedFTL * Time.deltaTime);
        }

        if (mustLookAtTarget)
        {
            // Standing on the look point gives no direction, so the current angle is kept.
            if (transform.position == lookAt)
            {
                iconFinalAngle = angle;
            }
            else
            {
                iconFinalAngle = CalculateAngle2D(transform.position, lookAt);
            }
        }

        // Turns at rotationSpeed degrees per second by the shortest way round, or snaps when
        // rotation animation is off.
        if (angle != iconFinalAngle)
        {
            if (mustAnimateRotation)
            {
                angle = Mathf.MoveTowardsAngle(angle, iconFinalAngle, rotationSpeed * Time.deltaTime);
            }
            else
            {
                angle = iconFinalAngle;
            }
        }

        // Runs after the move so that arrival is detected on the frame the target is reached.
        CheckAnimationEnded();

        if (mustRedraw)
        {
            mustRedraw = false;
            // Replays the current state with no node, so each branch falls back to the orbited
            // node or to the target it already holds.
            PrepareAnimation(animState, null);
        }
    }

    public void OnDestroy()
    {
        GalaxyTargeteable gt = GetComponent<GalaxyTargeteable>();
        gt.iconGalaxy = this;
        gt.OnCursorOverChange -= OnCursorOverChanged;
        gt.OnSelectedChange -= OnSelectionChanged;
    }

    /// <summary>
    /// Copies placement and animation progress but not angle, owner or tracked fleets; the next
    /// Update moves angle toward the copied iconFinalAngle.
    /// </summary>
    public void CopyStatusFrom(FleetIconGalaxy source)
    {
        transform.position = source.transform.position;
        transform.rotation = source.transform.rotation;

        animState = source.CurrentAnimState;
        animateTo = source.animateTo;
        lookAt = source.lookAt;
        mustLookAtTarget = source.mustLookAtTarget;
        iconFinalAngle = source.iconFinalAngle;
        mustLookAtTarget = source.mustLookAtTarget;

        moving = source.moving;
        runningAnimation = source.runningAnimation;
    }

    public void OnCursorOverChanged(GalaxyTargeteable targeteable, bool isOver)
    {
        mustDrawFocused = isOver;
    }

    public void OnSelectionChanged(GalaxyTargeteable targeteable, bool isSelected)
    {
        if (isSelected)
        {
            VelnotoGame.Get().DispatchMessage(new MessageNestedIconSelected(TrackedFleet,false,false));
        }
    }
    /// <summary>
    /// Must run before PrepareAnimation, RebuildName or drawing, which all use manager and owner.
    /// </summary>
    public void Setup(GalaxyFleetsManager manager, Civilization owner)
    {
        this.manager = manager;
        this.owner = owner;
    }


    /// <summary>
    /// This method setups the initial transform values.
    /// </summary>
    /// <param name="newAnimState"></param>
    /// <param name="targetNode"></param>
    public void PrepareAnimation(AnimState newAnimState, NavigationNode targetNode = null)
    {
        //simple code to prepare the initial transform

        if (newAnimState == AnimState.GoingToOrbit)
        {
            // Sets only the targets; the icon does not move until RunAnimation sets moving.
            if (targetNode == null)
            {
                targetNode = orbiting;
            }

            animateTo = manager.GetOrbitingPosition(owner, targetNode);
            lookAt = animateTo;
            mustLookAtTarget = true;
        }
        else if (newAnimState == AnimState.Orbiting)
        {
            //teleport
            transform.position = manager.GetOrbitingPosition(owner, this.Orbiting);

            //target, look at
            iconFinalAngle = 0f;

            //move
            mustLookAtTarget = false;
            // Orbiting is static: the icon is placed directly at the orbit position, faces angle 0
            // and does not move.
            moving = false;
        }
        else if (newAnimState == AnimState.GoingToDeparting)
        {
            // A null targetNode (a redraw) keeps the target set when the departure was prepared;
            // the orbited node is already cleared by then.
            if (targetNode != null)
            {
                animateTo = manager.GetNavNodeVisualPosition(targetNode);
            }
            lookAt = animateTo;  
        }
        else if (newAnimState == AnimState.Departing)
        {
            if (targetNode == null)
            {
                targetNode = orbiting;
            }

            //teleport
            transform.position = manager.GetNavNodeVisualPosition(targetNode);

            //target, look at
            NavigationNode lookAtNode = TrackedFleet.GetNextDestination(1);
            Vector3 lookAtPos = manager.GetNavNodeVisualPosition(lookAtNode);
            iconFinalAngle = CalculateAngle2D(transform.position, lookAtPos);

            //move
            mustLookAtTarget = false;
            moving = false;
        }
        else if (newAnimState == AnimState.TransitMove)
        {
            //source, target
            Vector3 source = manager.GetNavNodeVisualPosition(this.TrackedFleet.TravelSource);
            Vector3 target = manager.GetNavNodeVisualPosition(this.TrackedFleet.TravelDest);
            Vector3 dir = target - source;
            float mod = dir.magnitude;
            dir.Normalize();
            //teleport
            transform.position = source + dir * mod * TrackedFleet.TravelProgressInitial;
            animateTo = source + dir * mod * TrackedFleet.TravelProgressFinal;
            lookAt = target;
        }
        else if (newAnimState == AnimState.Teleported)
        {
            //source, target
            Vector3 source = manager.GetNavNodeVisualPosition(this.TrackedFleet.TravelSource);
            Vector3 target = manager.GetNavNodeVisualPosition(this.TrackedFleet.TravelDest);
            Vector3 dir = target - source;
            float mod = dir.magnitude;
            dir.Normalize();
            //teleport
            transform.position = source + dir * mod * TrackedFleet.TravelProgressFinal;
            animateTo = source + dir * mod * TrackedFleet.TravelProgressFinal;
            lookAt = target;
        }
        // The earlier branches never match TransitWait, so this plain if runs only for that state:
        // it places the icon at the initial progress with movement stopped while it keeps facing
        // the target.
        if (newAnimState == AnimState.TransitWait)
        {
            Vector3 source = manager.GetNavNodeVisualPosition(this.TrackedFleet.TravelSource);
            Vector3 target = manager.GetNavNodeVisualPosition(this.TrackedFleet.TravelDest);
            Vector3 dir = target - source;
            float mod = dir.magnitude;
            dir.Normalize();
            //teleport
            transform.position = source + dir * mod * TrackedFleet.TravelProgressInitial;
            animateTo = source + dir * mod * TrackedFleet.TravelProgressFinal;
            lookAt = target;
            moving = false;
            mustLookAtTarget = true;

        }
        // The state is stored after the branches, so RebuildName reports the new state.
        this.animState = newAnimState;
        RebuildName();

    }

    /// <summary>
    /// For every other state this only stays in place; only the three moving states set moving and
    /// report a begin.
    /// </summary>
    public void RunAnimation()
    {
        if (animState == AnimState.GoingToOrbit)
        {
            ReportAnimationBegin();
            moving = true;
        }
        if (animState == AnimState.TransitMove)
        {
            ReportAnimationBegin();
            moving = true;
            mustLookAtTarget = true;
        }
        else if (animState == AnimState.GoingToDeparting)
        {
            ReportAnimationBegin();
            moving = true;
            mustLookAtTarget = true;
        }
    }

    private void CheckAnimationEnded()
    {
        //ignore non animated.
        if (!runningAnimation)
        {
            return;
        }

        if (animState == AnimState.GoingToOrbit)
        {
            if (!IsIconMoving())
            {
                ReportAnimationEnd();
            }
        }
        else if (animState == AnimState.GoingToDeparting)
        {
            if (!IsIconMoving())
            {
                ReportAnimationEnd();
            }
        }
        else if (animState == AnimState.TransitMove)
        {
            if (IsIconMoving() == false)
            {
                // On arrival a fleet that is reaching its destination switches to GoingToOrbit at
                // the destination's root without ending. moving and runningAnimation stay set, so
                // the icon glides into orbit, and the GoingToOrbit branch reports the single end.
                if (this.TrackedFleet.IsReaching())
                {
                    //ready to orbit.
                    PrepareAnimation(AnimState.GoingToOrbit, this.TrackedFleet.TravelDest.Root);
                }
                else
                {
                    //Simply wait
                    ReportAnimationEnd();
                }
            }
        }    
    }

    private void ReportAnimationBegin()
    {
        // This flag is the only thing that makes CheckAnimationEnded report an end.
        runningAnimation = true;
        manager.ReportAnimationBegin(TrackedFleet);
    }

    private void ReportAnimationEnd()
    {
        runningAnimation = false;
        manager.ReportAnimationEnd(TrackedFleet);
    }

    private void RebuildName()
    {
        // Builds a label such as "FIG (Owner:2) Orbiting Node". It reads Owner.Name, so Setup must
        // run first.
        string str = "FIG (" + this.Owner.Name + ":" + TrackedFleets.Count + ") ";
        if(TrackedFleets.Count == 0)
        {
            name = str;
            return;
        }
        if((animState == AnimState.Orbiting || animState == AnimState.GoingToOrbit) && Orbiting != null)
        {
            name = str + "Orbiting " + Orbiting.Name;
            return;
        }
        if((animState == AnimState.Departing || animState == AnimState.GoingToDeparting)
            && TrackedFleet != null && TrackedFleet.GetNextDestination(1) != null)
        {
            name = str  + "Departing to " + TrackedFleet.GetNextDestination(1).Root.Name;
            return;
        }
        if ((animState == AnimState.TransitWait ||  animState == AnimState.TransitMove)
            && TrackedFleet != null && TrackedFleet.TravelDest != null)
        {
            name = str + "Transit to " + TrackedFleet.TravelDest.Root.Name;
            return;
        }
        name = str + animState.ToString();
    }

    public void DrawFleetIcon()
    {
        // The screen position is stored even when alpha is zero, so GetCollisionArea stays current
        // for hidden icons.
        currentPos2D = WorldInGalaxyToScreen(transform.position);

        if (alpha == 0)
        {
            return;
        }

        float finalScale = setup.IconNormalScale * (mustDrawFocused ? setup.focusedScaleFactor : 1 );

        // Scales with screen height against 1080: a scale of 1 with focus factor 1.2 at 720 pixels
        // gives 1.2 × 720 / 1080 = 0.8.
        finalScale = finalScale * Screen.height / 1080.0f;

        if(!mustDrawSelection)
        {
            // The unselected icon is sized from IconSelect but drawn with IconNormal inside
            // DrawFleetIcon.
            DrawFleetIcon(currentPos2D, setup.IconSelect, angle, finalScale);
        }
        else
        {
            DrawIconSelection(currentPos2D, angle, finalScale);
        }

    }

    //src and dst, are in world space
    protected float CalculateAngle2D(Vector3 src, Vector3 dst)
    {
        // Both points are converted to GUI screen coordinates, with y flipped and depth dropped. A
        // target to the right gives 90 degrees and a target to the left gives −90 degrees.
        src = Camera.main.WorldToScreenPoint(src);
        src.y = Screen.height - src.y;
        src.z = 0;
        dst = Camera.main.WorldToScreenPoint(dst);
        dst.y = Screen.height - dst.y;
        dst.z = 0;
        return -Quaternion.FromToRotation(dst - src, Vector3.up).eulerAngles.z + 180;
    }

    private bool IsIconMoving()
    {
        // Counts as moving only while moving is set and the icon is at least 0.001 world units
        // from animateTo.
        return moving && (transform.position - animateTo).magnitude >= 0.001f;
    }


    public Vector3 WorldInGalaxyToScreen(Vector3 pos)
    {
        pos = Camera.main.WorldToScreenPoint(pos);
        // Screen points have their origin at the bottom left, and GUI space has it at the top
        // left.
        pos.y = Screen.height - pos.y;
        return pos;
    }

    /// <summary>
    /// Centred on the last drawn position and sized from IconNormal and collideAreaFactor, without
    /// the focus or screen-height scaling. It has zero size when IconNormal is null.
    /// </summary>
    public Rect GetCollisionArea()
    {
        float width = 0.0f;
        float height = 0.0f;

        if (setup.IconNormal != null)
        {
            width = setup.IconNormal.width * setup.IconNormalScale * setup.collideAreaFactor;
            height = setup.IconNormal.height * setup.IconNormalScale * setup.collideAreaFactor;
        }

        return new Rect(currentPos2D.x - width / 2, currentPos2D.y - height / 2, width, height);
    }
    private Vector3 GetLookAtDefault(Vector3 relativeTo)
    {
        return relativeTo + new Vector3(0f, 0f, 1.0f);
    }
    public void DrawFleetIcon(Vector3 pos, Texture img, float angle, float scale)
    {
        // The rectangle's size comes from img, while the texture drawn is setup.IconNormal.
        float w = img.width * scale;
        float h = img.height * scale;

        Color c = Utils.IntToColor(owner.race.color);
        c.a = alpha;
        GUI.color = c;
        Rect destiny = new Rect(pos.x - w / 2 + offsetCenter.x, pos.y - h / 2 + offsetCenter.y, w, h);
        // The GUI matrix is saved and restored so that the rotation does not carry over to later
        // GUI draws.
        Matrix4x4 savedState = GUI.matrix;
        GUIUtility.RotateAroundPivot(angle, pos);
        GUI.DrawTexture(destiny, setup.IconNormal);
        GUI.matrix = savedState;
    }

    public void DrawIconSelection(Vector2 pos, float angle, float scale)
    {
        float w = setup.IconSelect.width * scale;
        float h = setup.IconSelect.height * scale;

        Color c = Utils.IntToColor(owner.race.color);
        // The owner's race colour is brightened by 0.1 per channel to mark selection; alpha is
        // left as converted.
        c.r += 0.1f;
        c.g += 0.1f;
        c.b += 0.1f;
        GUI.color = c;
        Rect destiny = new Rect(pos.x - w / 2 + offsetCenter.x, pos.y - h / 2 + offsetCenter.y, w, h);
        Matrix4x4 savedState = GUI.matrix;
        GUIUtility.RotateAroundPivot(angle, pos);

        GUI.DrawTexture(destiny, setup.IconSelect);

        GUI.matrix = savedState;
    }

    public void AddTracking(VisualFleet fleet)
    {
        // List.Add accepts a fleet already tracked, so the same fleet can appear twice.
        trackedFleets.Add(fleet);
        RebuildName();
    }
    public void RemoveTracking(VisualFleet fleet)
    {
        // Fleets this icon does not track are ignored with a warning instead of throwing.
        if (!trackedFleets.Contains(fleet))
        {
            Debug.LogWarning("Unable to remove tracking from FleetIconGalaxy (" + name + ") Not belong.");
            return;
        }
        trackedFleets.Remove(fleet);
        RebuildName();
    }

    public void RefreshSplittingUI(VisualFleet fleetToFocus = null)
    {
        // Defaults to the first tracked fleet, so with nothing tracked the TrackedFleet getter
        // throws.
        if (fleetToFocus == null) { fleetToFocus = TrackedFleet; }
        if (!TrackedFleets.Contains(fleetToFocus))
        {
            Debug.LogWarning("Unable to refresh splitting ui. fleetToFocus not belongning to this fleetIcon.");
            return;
        }

        VelnotoGame.Get().DispatchMessage(new MessageShowFleetSplitting(TrackedFleets, fleetToFocus, null, false));
    }

    public VisualFleet GetTrackedFleetReadyToMove()
    {
        if (trackedFleets.Count == 0)
        {
            return null;
        }
        VisualFleet fleet = trackedFleets[0];
        return fleet;

    }

    public void ShowEstimatedTravelPath(VisualFleet forFleet, NavigationNode destiny, float travelSpeed = 0.0f)
    {

        // When the same destination is already shown, nothing changes. Any other destination
        // replaces the old path, and a null destination only hides it.
        if (estimatedPathDrawer != null)
        {
            if (estimatedPathDrawer.Builder.DestinyNode == destiny)
            {
                
                //Already showing it
                return;
            }
            HideEstimatedTravelPath();
        }

        if (destiny == null)
            return;

        StageGalaxyView stageGalaxy = GameStage.Ref.GetStage<StageGalaxyView>();
        GalaxyCamera gCam = stageGalaxy.galaxyCameraController;
        // No path is built while the icon animates or the galaxy camera is in a transition.
        if (runningAnimation || gCam.transition.IsPlaying())
        {
            return;
        }

        List<NavigationNode> fleetPath = forFleet.PlotPath(destiny);

        PathBuilder pathBuilder = new PathBuilder();
        pathBuilder.Setup(owner, manager, true);
        // The path starts from the icon's current world position, with travel times estimated for
        // the fleet's owner and the given speed.
        pathBuilder.CreateFullPath(transform.position, fleetPath, Fleet.EstimateTravelTimes(forFleet.Owner, fleetPath, travelSpeed)
            , false, forFleet.IsRedirecting());
        // The snapshot is taken at the fleet's initial travel progress.
        pathBuilder.GetPathSnapShot(forFleet.TravelProgressInitial);

        estimatedPathDrawer = PathDrawer.Create(forFleet, setup.pathSetupEstimated, pathBuilder, true);
        estimatedPathDrawer.Show(true, pathBuilder.GetFullETA());
    }

    public void HideEstimatedTravelPath()
    {
        // The field is passed by reference to PathDrawer.Remove.
        PathDrawer.Remove(ref estimatedPathDrawer);
    }
}
