/*
 * Keeps a fleet icon parked in orbit around a navigation node and draws the courses of the fleets
 * it tracks. PlaceInOrbit snaps the icon to the orbit slot that the shared manager gives for its
 * owner and node. Each Update then turns the orbit arc toward the manager's target, re-reads the
 * position, raises anim begin and end events on visible moves, and re-aims the icon. One
 * PathDrawer per visible travelling fleet is built with a PathBuilder that starts at the icon; the
 * drawers are rebuilt when tracking changes and destroyed on Cleanup. Initialize reads the orbited
 * node to name the object, so PlaceInOrbit must run first.
 */
using UnityEngine;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Fleets;
using System.Collections.Generic;
using Backend.Core;

[RequireComponent(typeof(FleetIconCommon))]
public class FleetIconOrbiter : MonoBehaviour {
    /// <summary>
    /// Compared with a squared distance, so an icon counts as moving once it shifts more than 0.1
    /// units in one frame.
    /// </summary>
    private const float moveThreshold = 0.01f;

    public float defaultLookAtAngle = 0.0f;

    private NavigationNode orbitingNode = null;

    private FleetIconCommon fleetIconCommon;
    /// <summary>
    /// Arc the icon currently sits at; UpdateOrbitingPosition turns it toward orbitArcTargetPos
    /// every frame.
    /// </summary>
    private float orbitArcCurrentPos = 0;
    private float orbitArcTargetPos = 0;
    private FleetIconLookAt fleetIconLookAt;
    /// <summary>
    /// True between the DispatchAnimBegin and DispatchAnimEnded calls made in Update, so each move
    /// raises one begin and one end rather than one per frame.
    /// </summary>
    private bool changingOrbitPosition = false;
    private List<PathDrawer> pathDrawers = new List<PathDrawer>();

    /// <summary>
    /// Position at the start of the current frame, used by Update to measure how far the icon
    /// moved.
    /// </summary>
    private Vector3 lastSavedPosition = Vector3.zero;

    public NavigationNode Orbiting { get { return orbitingNode; } }
    public Civilization Owner { get { return fleetIconCommon.Owner; } }
    public VisualFleet TrackedFleet { get { return fleetIconCommon.TrackedFleet; } }
    public List<VisualFleet> TrackedFleets { get { return fleetIconCommon.TrackedFleets; } }
    public float OrbitingArcStep { get { return orbitArcCurrentPos; } }

    public virtual void Awake()
    {
        fleetIconCommon = GetComponent<FleetIconCommon>();
        fleetIconLookAt = GetComponent<FleetIconLookAt>();
    }

    public void Initialize() {
        this.enabled = true;
        AssignName();
        RebuildPathDrawers();
    }

    public void Cleanup() {
        this.enabled = false;
        orbitingNode = null;

        // Only the local player's own icons get LightenShip on cleanup.
        if (fleetIconCommon.Owner.ID == Client.GetLocalCivilizationID())
        {
            fleetIconCommon.LightenShip();
        }

        RemoveAllPathDrawers();
    }

    void OnFleetTrackingChanged() {
        RebuildPathDrawers();
    }

    public void ChangedBySplitting() {
        this.fleetIconLookAt.ForceLookAt(fleetIconCommon.GetLookAtDefault());
    }

    public void AssignName()
    {
        // Reads Orbiting, so the icon must already have been placed in orbit.
        this.gameObject.name = "FISS (" + this.fleetIconCommon.Race.Name + ") at " + Orbiting.DebugShortName();
    }

    public void PlaceInOrbit(NavigationNode nodeToOrbit)
    {
        // Current and target arc are set equal, so the icon appears at its slot without the
        // redocking slide that Update plays when they differ.
        orbitArcTargetPos = fleetIconCommon.Manager
                                .GetOrbitingArcFixedPos(Owner, nodeToOrbit);
        orbitArcCurrentPos = orbitArcTargetPos;
        transform.position = fleetIconCommon.Manager
                                .GetOrbitingPosition(Owner, nodeToOrbit);

        // Saving the snapped position keeps the next Update from treating this jump as a move and
        // firing DispatchAnimBegin.
        lastSavedPosition = transform.position;
        changingOrbitPosition = false;
        orbitingNode = nodeToOrbit;

        // UpdateRotation can read TrackedFleet, so it is skipped while no fleet is tracked.
        if (fleetIconCommon.TrackedFleets.Count > 0)
        {
            UpdateRotation();
        }
    }

    public void RefreshOrbitingPosition(int orbitersCount)
    {
        // Only the target changes here; Update slides orbitArcCurrentPos toward it over the
        // following frames.
        orbitArcTargetPos = fleetIconCommon.Manager
                                .GetOrbitingArcFixedPos(Owner, orbitingNode);
    }

    public void RebuildPathDrawers() {
        // Old drawers are destroyed first so a rebuild never leaves two drawers for the same
        // fleet.
        RemoveAllPathDrawers();
        BuildPathDrawers();
    }

    void RemoveAllPathDrawers() {
        foreach (PathDrawer path in pathDrawers) {
            Destroy(path.gameObject);
        }
        pathDrawers.Clear();
    }

    void BuildPathDrawers() {
        foreach (var fleet in TrackedFleets) {
            if (!fleet.IsVisible())
            {
                continue;
            }

            // && binds tighter than ||: the trip is black-hole travel when a final destination
            // exists and either the travel source or the orbited node reaches it according to
            // Fleet.IsBlackHoleTravel. Such trips get no drawn path.
            bool isBlackHoleTravel =
                (
                    fleet.TravelFinalDest != null &&
                    (
                        fleet.TravelSource != null &&
                        Fleet.IsBlackHoleTravel(fleet.TravelSource, fleet.TravelFinalDest) ||
                        fleet.Orbiting != null &&
                        Fleet.IsBlackHoleTravel(fleet.Orbiting, fleet.TravelFinalDest)
                    )
                );

            if (fleet.TravelFinalDest != null && !isBlackHoleTravel)
            {
                PathBuilder builder = new PathBuilder();
                builder.Setup(this.Owner, fleetIconCommon.Manager);
                // The course starts at the icon's own position, and the snapshot at
                // TravelProgressFull stores the fleet's current progress in the builder before the
                // drawer is made from it.
                builder.CreateFullPath(transform.position, fleet.TravelPath, fleet.EstimatedTravelTimes, false, fleet.IsRedirecting());
                builder.GetPathSnapShot(fleet.TravelProgressFull);
                PathDrawer pathDrawer = PathDrawer.Create(fleet, fleetIconCommon.GetCoursedPathSetup(), builder, false);
                pathDrawer.Show(fleetIconCommon.VisibleByUser, 0);
                pathDrawers.Add(pathDrawer);
            }
        }
    }

    public void OnFocusedFleetChanged(VisualFleet newFocusedFleet) {
        foreach (PathDrawer pathDrawer in pathDrawers) {
            // Drawers are matched to the focused fleet by ID; a null fleet unfocuses every drawer,
            // which is how OnUnselect clears focus.
            pathDrawer.SetFocused(newFocusedFleet != null && pathDrawer.FleetOwner.ID == newFocusedFleet.ID);
        }
    }


    public virtual void Update()
    {
        // The old position is stored before the manager supplies the new one, so sqrDist below
        // measures only this frame's movement.
        lastSavedPosition = transform.position;

        UpdateOrbitingPosition();
        transform.position = fleetIconCommon.Manager.GetOrbitingPosition(Owner, this.Orbiting);
        if (fleetIconCommon.VisibleByRadar)
        {
            float sqrDist = Vector3.SqrMagnitude(transform.position - lastSavedPosition);
            if (!changingOrbitPosition && sqrDist > moveThreshold)
            {
                fleetIconCommon.DispatchAnimBegin();
                changingOrbitPosition = true;
            }
            else if (changingOrbitPosition && sqrDist <= moveThreshold)
            {
                fleetIconCommon.DispatchAnimEnded();
                changingOrbitPosition = false;
            }
        }

        UpdateRotation();
        fleetIconCommon.UpdateShipColor();
    }
    public void OnSelect()
    {
    }

    public void OnUnselect() {
        OnFocusedFleetChanged(null);
    }

    public void OnVisibilityChanged()
    {
        bool visible = fleetIconCommon.VisibleByUser;
        
        foreach (PathDrawer pathDrawer in pathDrawers) {
            pathDrawer.Show(visible, 0);
        }
    }

    internal void ForceRedirectByUser(NavigationNode navTarget)
    {
        if (fleetIconCommon.EstimatedPathDrawer != null)
        {
            // Aims at a point 0.05 of a hop ahead of the fleet on the estimated path; updatePath
            // false leaves the builder's stored progress untouched.
            Vector3 pos = fleetIconCommon.EstimatedPathDrawer.Builder.GetPathSnapShot(
                            TrackedFleet.TravelPathIndex + 0.05f, false).LookAt;
            fleetIconLookAt.ForceLookAt(pos);
        }
        // While redirecting is set, UpdateRotation returns at once, so the forced look point is
        // not overwritten each frame.
        fleetIconCommon.redirecting = true;
    }

    protected void UpdateRotation()
    {
        Vector3 lookTarget;
        lookTarget = new Vector3();
        // Branch order sets precedence: redirect, then the estimated path, then the single drawn
        // path, then free looking for the local player's selected icon, then the default heading.
        if (fleetIconCommon.redirecting)
        {
            return;
        }
        else if (fleetIconCommon.EstimatedPathDrawer != null)
        {
            lookTarget = fleetIconCommon.EstimatedPathDrawer.Builder.GetPathSnapShot(
                TrackedFleet.TravelPathIndex + 0.05f, false).LookAt;
            fleetIconLookAt.SetLockedPoint(lookTarget);
        }
        else if (TrackedFleets.Count == 1 && pathDrawers.Count == 1 && pathDrawers[0] != null)
        {
            // Taken only with exactly one tracked fleet and one drawer; aims along that drawer's
            // course as the branch above does.
            lookTarget = pathDrawers[0].Builder.GetPathSnapShot(
                TrackedFleet.TravelPathIndex + 0.05f, false).LookAt;
            fleetIconLookAt.SetLockedPoint(lookTarget);
        }
        else if (fleetIconCommon.IsSelected &&
            Owner.ID == Client.GetLocalCivilizationID() &&
            !(Orbiting is Anomaly))
        {
            // exception for anomalies. Always look to target.
            fleetIconLookAt.UnlockLookingTarget();
        }
        else if (Orbiting is Star && ((Star)Orbiting).IsBlackHole())
        {
            fleetIconLookAt.SetLockedPoint(fleetIconCommon.GetLookAtDefault());
        }
        else
        {
            fleetIconLookAt.SetLockedPoint(fleetIconCommon.GetLookAtDefault());
        }
    }

    private void UpdateOrbitingPosition()
    {
        if (orbitArcCurrentPos != orbitArcTargetPos)
        {
            // MoveTowardsAngle takes the shorter way round and lands exactly on the target: from
            // 350 toward 10 with a step of 9 it gives 359, then 368, then returns 10, which also
            // ends the inequality test above.
            orbitArcCurrentPos = Mathf.MoveTowardsAngle(orbitArcCurrentPos,
                                    orbitArcTargetPos,
                                    fleetIconCommon.setup.orbitRedockSpeed * Time.deltaTime);
        }
    }
}
