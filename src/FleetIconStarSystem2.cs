using System.Collections.Generic;
using Backend.Core;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Fleets;
using UnityEngine;

/// <summary>
/// FleetIconStarSystem2 is responsible for the visual interaction of the
/// fleet icons in the star systems.
/// <para>
/// FleetIconCommon sets up and maintain the artifacts used by both orbiting
/// and moving fleets.
/// </para>
/// <para>
/// FleetIconOrbiter is responsible for showing the fleet orbiting.
/// FleetIconTraveller is responsible for showing the fleet moving.
/// </para>
/// </summary>
[RequireComponent(typeof(FleetIconCommon))]
public class FleetIconStarSystem2 : MonoBehaviour
{
    private int fleetIconID = 0;
    private VisualFleet focusedFleet = null;
    private List<ShipInfo> focusedShips = null;

    public FleetIconCommon fleetIconCommon = null;
    public FleetIconOrbiter fleetIconOrbiter = null;
    public FleetIconTraveller fleetIconTraveller = null;
    public FleetIconBHTraveller fleetIconBHTraveller = null;
    public FleetIconLookAt fleetIconLookAt = null;

	private bool exploding = false;
	private float explodingTimer = 0;
	public float explosionAnimTime = 0.5f;

	public int ID
	{
        get { return fleetIconCommon == null ? -1 : fleetIconCommon.ID;}
    }
    public Civilization Owner
    {
        get { return fleetIconCommon.Owner; } 
   }

    public List<VisualFleet> TrackedFleets
    {
        get { return fleetIconCommon.TrackedFleets; } 
    }

    public VisualFleet FirstTrackedFleet
    {
        get { return fleetIconCommon.TrackedFleet; } 
    }

    public VisualFleet FocusedFleet
    {
        get { return focusedFleet != null && focusedFleet.IsVisible() ? focusedFleet : fleetIconCommon.FirstVisibleFleet; } 
    }

    public List<ShipInfo> FocusedShips
    {
        get { return (focusedShips != null && focusedShips.Count > 0) ? focusedShips : (FocusedFleet != null? FocusedFleet.Ships : null); } 
    }

    public bool IsOrbiting()
    {
        return fleetIconOrbiter.enabled;
    }

    public bool IsUsingFTLEngines
    {
        get{ return false;}
    }

    public NavigationNode Orbiting
    {
        get { return fleetIconOrbiter.Orbiting;}
    }

    public NavigationNode TravelSource
    {
        get { return fleetIconTraveller.movingNodeSource; }
    }

    public NavigationNode TravelDestination
    {
        get { return fleetIconTraveller.movingNodeDest; }
    }

    public FleetIconCommon Common
    {
        get
        {
            return fleetIconCommon;
        }
    }

    public FleetIconOrbiter Orbiter
    {
        get
        {
            return fleetIconOrbiter;
        }
    }

    public FleetIconTraveller Traveller
    {
        get{ 
            return fleetIconTraveller; 
        }
    }

    public bool GetVisibility()
    {
        return fleetIconCommon.VisibleBySystem;
    }

    public int FleetIconID
    {
        get { return fleetIconID; }
    }

    private static int lastFleetIconID = 0;
    public virtual void Awake()
    {
        // IDs come from a static counter shared by every instance, so each icon gets a distinct,
        // increasing number starting at 0 for the first Awake in this session.
        fleetIconID = lastFleetIconID++;
    }

    public virtual void Update()
    {
        // The explosion only ends after the timer strictly exceeds explosionAnimTime; with the
        // default 0.5 s, anim-ended is dispatched on the first frame past half a second.
        if (exploding)
        {
            explodingTimer += Time.deltaTime;
            if (explodingTimer > explosionAnimTime)
            {
                Common.DispatchAnimEnded();
                exploding = false;
            }
        }
        //Pixel Perfect Visuals only if it's an enemy fleet and in the zoom level where it matters.
        if (Common.VisibleByZoom 
            && Client.GetLocalCivilizationID() != Owner.ID)
        {
            bool oldVisible = Common.InsidePixelRadar;
            float detectionDistance = Common.GetDetectionDistance();
            // Defaults to visible, so while pixel-perfect checks are switched off an enemy fleet
            // in zoom range counts as inside the radar.
            bool newVisible = true;
            //is pixel perfect radar active?
            if ( Common.shouldCheckPixelPerfectRadar )
            {
                newVisible = Common.Manager.IsPixelPerfectVisible(this.transform.position, detectionDistance);
            }

            // Refresh and notify only on a change, so the per-frame check does not redo visibility
            // work while the state holds.
            if (oldVisible != newVisible)
            {
                Common.DoVisibleByPixelPerfect(newVisible);
                Common.RefreshIconVisibilityByRadar(false);
                OnVisibilityChanged();
            }
        }
        else
        {
            //if not zoom visible, radar visibility dont matter
            Common.DoVisibleByPixelPerfect(true);
        }
    }

    public void Reset()
    {
        fleetIconTraveller.ShowTravelFX(false);
    }

    public virtual void OnEnable()
    {
        if (Common.targeteable)
        {
            Common.targeteable.OnCursorOverChange += OnCursorOverChanged;
            Common.targeteable.OnSelectedChange += OnSelectedStateChanged;
        }
    }

    public virtual void OnDisable()
    {
        if (Common.targeteable)
        {
            Common.targeteable.OnCursorOverChange -= OnCursorOverChanged;
            Common.targeteable.OnSelectedChange -= OnSelectedStateChanged;
        }
    }

    public void OnFleetTrackingChanged()
    {
        //if the focused fleet is not in the tracked list anymore, clear the focus
        if (!TrackedFleets.Contains(focusedFleet))
        {
            focusedFleet = null;
            focusedShips = null;
        }

        // Ship constitution is refreshed from FocusedShips, which falls back to the first visible
        // fleet when the focus was cleared.
        Common.OnShipsConstitutionChanged(FocusedShips);

        //notify about the changes in the fleet system (showfleet)
        MessageSink dispatcher = VelnotoGame.Get().MsgSink;
        dispatcher.Dispatch(new MessageFleetIconVisibilityChanged(this, MessageFleetIconVisibilityChanged.ChangeType.Changed));
    }

    private void OnCursorOverChanged(GalaxyTargeteable affectedTargeteable, bool isOver)
    {
        //release mode this crashed
        if (this == null)
        {
            return;
        }

        // Hidden icons ignore hover: no over effect, no hover report and no scale change.
        if (!Common.VisibleByUser)
        {
            return;
        }

        Common.SetOverEffect(isOver);

        if (Common.TrackedFleets.Count > 0)
        {
            Common.Manager.ReportFleetHovering(this, isOver);
            UIStateGalaxy t = UIManager.Get().GetState<UIStateGalaxy>();
            // Hovering adds 0.1 to the ship icon scale of the first tracked fleet; leaving resets
            // the extra to 0.
            t.UpdateShipIconScale(this.Common.TrackedFleet.ID,  isOver ? 0.1f : 0f );
        }
    }

    public virtual void OnSelectedStateChanged(GalaxyTargeteable affected,  bool newStatus)
    {
        //if it went selected, then open its ui
        if (newStatus)
        {
            VelnotoGame.Get().DispatchMessage(new MessageNestedIconSelected(this.FirstTrackedFleet, false, true));
        }
    }

    public void ShowEstimatedTravelPath(VisualFleet forFleet, NavigationNode destiny, float travelSpeed = 0.0f)
    {
        // While the move animation plays, any estimated path is hidden instead of shown.
        if (Traveller.IsAnimatedMoving)
        {
            fleetIconCommon.HideEstimatedTravelPath();
        }
        else
        {
            fleetIconCommon.ShowEstimatedTravelPath(forFleet, destiny, travelSpeed);
        }
    }

    public void HideEstimatedTravelPath()
    {
        fleetIconCommon.HideEstimatedTravelPath();
    }

    /// Called when zoom changes visibility for local player.
    /// <param name="isNowVisible">If true, zoom enough to see icon.</param>
    public void SetZoomVisibility(bool isNowVisible)
    {
        fleetIconCommon.DoVisibleByZoom(isNowVisible);
        Common.RefreshIconVisibilityByZoom();
        OnVisibilityChanged();
    }

    /// Called when radar changes visibility for local player.
    /// <param name="isNowVisible">If true, fleet is inside local player radar and must render.</param>
    public void SetVisibilityByRadar(bool isNowVisible, bool skipFx)
    {
        fleetIconCommon.DoVisibleByProximity(isNowVisible);
        // A radar update turns off the pixel-perfect check, so Update keeps newVisible true until
        // something sets the flag again.
        fleetIconCommon.shouldCheckPixelPerfectRadar = false;
        fleetIconCommon.RefreshIconVisibilityByRadar(skipFx);
        OnVisibilityChanged();
    }

	/// Called when visible by inteligence changes visibility for local player.
	/// If lost contact, could still be visible by pixel perfect.
    /// <param name="contactVisibleStatus">If true, fleet is visible by spies of local player.</param>
	public void SetVisibleByFirstContact(bool contactVisibleStatus)
    {
        Common.DoVisibleByContact(contactVisibleStatus);
        Common.RefreshIconVisibilityByRadar(false);
		OnVisibilityChanged();
	}

	/// <summary>
	/// Only the enabled orbiter or traveller is told, and the manager is always given the pixel
	/// radar result last.
	/// </summary>
	public void OnVisibilityChanged()
	{
		Common.RefreshMarkersAndVisualHelpers();
		if(this.Orbiter.enabled)
		{
			this.Orbiter.OnVisibilityChanged();
		}
		if(Traveller.enabled)
		{
			Traveller.OnVisibilityChanged();
		}
	
        //notify that this fleet icon pixel perfect visibility changed
        Common.Manager.OnFleetIconVisibilityChanged(this, Common.VisibleByPixelRadar);
	}

	private void SpawnFleetExplotion()
	{
		GameObject go = UnityEngine.Object.Instantiate(fleetIconCommon.setup.explosion);
		
		//spawn the fleet explotion on top of the icon
		go.transform.position = this.transform.position 
			+ Vector3.up * 0.015f;

		// The explosion takes the icon's local scale, so it matches the icon only when the icon
		// has no scaled parent.
		go.transform.localScale = this.transform.localScale;

        AudioManager.Ref.Play("FLEET_DESTROYED");
	}

    /// <summary>
    /// This method must be called when the list of tracked fleets change, to make sure everything
    /// is in sync
    /// </summary>
    public void SetFocusedFleet(VisualFleet newFocusedFleet, List<ShipInfo> newSelectedShips = null )
    {
        // A null fleet is allowed and clears the focus; a fleet that is not tracked is rejected
        // and nothing changes.
        if (newFocusedFleet != null && !Common.TrackedFleets.Contains(newFocusedFleet))
        {
            Debug.LogError("Trying to focus a fleet that doesn't belong to this fleet icon.");
            return;
        }

        //preserve the selected ships, if any, if the focused fleet is unchanged
        if (focusedFleet == newFocusedFleet && newSelectedShips == null)
        {
            newSelectedShips = focusedShips;
        }

        //set the focused fleet and focused ships
        focusedFleet = newFocusedFleet;
        // An empty list is stored as null so FocusedShips falls back to the whole fleet's ships.
        if (newSelectedShips != null && newSelectedShips.Count > 0 )
        {
            focusedShips = newSelectedShips;
        }
        else
        {
            focusedShips = null;
        }

        //notify the internals of the change
        if (IsOrbiting())
        {
            this.Orbiter.OnFocusedFleetChanged(newFocusedFleet);
        }
        else
        {
            Traveller.OnFocusedFleetChanged(newFocusedFleet);
        }

        Common.OnShipsConstitutionChanged(FocusedShips);
        
        //notify about the changes in the fleet system (showfleet)
        MessageSink dispatcher2 = VelnotoGame.Get().MsgSink;
        dispatcher2.Dispatch(new MessageFleetIconVisibilityChanged(this, MessageFleetIconVisibilityChanged.ChangeType.Changed));
    }

    public string GetFleetStateName()
    {
        return FleetHelper.ExtractShipStateName_DEPRECATED(FocusedShips);
    }

    public FleetHelper.ShipIconState GetFleetStateIcon()
    {
        return FleetHelper.ExtractShipStateIcon(FocusedShips);
    }

    public string GetShipType()
    {
        return FleetHelper.ExtractShipTypes_DEPRECATED(FocusedShips);
    }

    public FleetHelper.ShipIconRank GetShipRank()
    {
        return FleetHelper.ExtractShipRank(FocusedShips);
    }

    public void PrepareAnimation(FleetIconCommon.AnimationState animState)
    {
        Common.SetupAnimation(animState);

        // SetupAnimation runs first so that the checks below read the state it stores, not the
        // argument directly.
        if (Common.currentAnimState == FleetIconCommon.AnimationState.Teleport )
        {
            PrepareToTeleport();
        }

        if (Common.currentAnimState == FleetIconCommon.AnimationState.Orbit)
        {
            PrepareToOrbit();
        }

        if (Common.currentAnimState == FleetIconCommon.AnimationState.Move
            || Common.currentAnimState == FleetIconCommon.AnimationState.Reach)
        {
            // Black-hole travel is decided from the first tracked fleet's source and its next
            // destination; RunAnimation and FinishAnimation repeat this test and must give the
            // same answer.
            if (Fleet.IsBlackHoleTravel(FirstTrackedFleet.TravelSource, FirstTrackedFleet.GetNextDestination(1)))
                PrepareToBlackHoleTravel();
            else
                PrepareToMove();
        }
    }

    public void RunAnimation()
    {
        Common.DispatchAnimBegin();

        if (Common.currentAnimState == FleetIconCommon.AnimationState.Move
            || Common.currentAnimState == FleetIconCommon.AnimationState.Reach)
        {
            if (Fleet.IsBlackHoleTravel(FirstTrackedFleet.TravelSource, FirstTrackedFleet.GetNextDestination(1)))
                fleetIconBHTraveller.StartBlackHoleTravelAnimation();
            else
                Traveller.StartMoveAnimation();
        }

        if (Common.currentAnimState == FleetIconCommon.AnimationState.Explode)
        {
            // The Explode state starts here at run time, not in PrepareAnimation, so the explosion
            // is spawned only when the animation runs.
            PrepareToExplode();
        }
    }

    public void FinishAnimation()
    {
        if (Common.currentAnimState == FleetIconCommon.AnimationState.Move
            || Common.currentAnimState == FleetIconCommon.AnimationState.Reach)
        {
            if (Fleet.IsBlackHoleTravel(FirstTrackedFleet.TravelSource, FirstTrackedFleet.GetNextDestination(1)))
                fleetIconBHTraveller.ForceFinalAnimPosition();
            else
                Traveller.ForceFinalAnimPosition();
        }
    }

    private void PrepareToOrbit()
    {
        //We need to reset this flag when the fleet has reached its destination
        Reset();


        // The orbit is placed before cleaning up the traveller, and the orbiter is initialized
        // last.
        fleetIconOrbiter.PlaceInOrbit(FirstTrackedFleet.Orbiting);

        fleetIconTraveller.Cleanup();
        fleetIconBHTraveller.Cleanup();
        fleetIconOrbiter.Initialize();
    }

    private void PrepareToTeleport()
    {
        //We need to reset this flag when the fleet has reached its destination
        Reset();

        fleetIconTraveller.Cleanup();
        fleetIconOrbiter.Cleanup();
        fleetIconBHTraveller.Cleanup();
    }

    private void PrepareToMove()
    {
        fleetIconOrbiter.Cleanup();
        fleetIconBHTraveller.Cleanup();
        fleetIconTraveller.Initialize();
        // PrepareToMove does not call Reset, so the travel effect is left as it was, unlike every
        // other transition.
        fleetIconTraveller.PrepareMoveAnimation(false);
    }

    private void PrepareToBlackHoleTravel()
    {
        //We need to reset this flag when the fleet has reached its destination
        Reset();

        fleetIconTraveller.Cleanup();
        fleetIconOrbiter.Cleanup();
        fleetIconBHTraveller.Initialize();
    }

    private void PrepareToExplode()
    {
        SpawnFleetExplotion();
        exploding = true;
        explodingTimer = 0;
    }

    //Update and show everything that depends of the orbit
    public void RedirectPath(VisualFleet fleetToRedirect)
    {
        if (IsOrbiting())
        {
            fleetIconOrbiter.RebuildPathDrawers();
        }
        else
        {
            fleetIconTraveller.RebuildPath();
        }
    }

    public void RefreshSplittingUI(VisualFleet fleetToFocus = null, bool isAnimating = false)
    {
        // Defaults to the first tracked fleet; TrackedFleet is expected to be safe to read here,
        // since a fleet missing from the list is only logged.
        if (fleetToFocus == null)
        {
            fleetToFocus = Common.TrackedFleet;
        }

        if (!TrackedFleets.Contains(fleetToFocus))
        {
            Debug.LogWarning("Unable to refresh splitting ui. fleetToFocus not belongning to this fleetIcon.");
            return;
        }
        
        VelnotoGame.Get().DispatchMessage(new MessageShowFleetSplitting(TrackedFleets, fleetToFocus, null, isAnimating));
    }

    internal void StartGuidedTutorialHighlight()
    {
        // Sets the _BlinkTutorial shader property on the renderer's material instance, 1 to turn
        // the blink on and 0 to turn it off.
        Common.shipRenderer.material.SetFloat("_BlinkTutorial", 1.0f);
    }

    internal void StopGuidedTutorialHightlight()
    {
        Common.shipRenderer.material.SetFloat("_BlinkTutorial", 0.0f);
    }
}
