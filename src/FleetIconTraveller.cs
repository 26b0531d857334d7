/*
 * Moves one fleet icon along the course path held by its FleetIconCommon and draws the travel
 * line. Initialize builds the path. StartMoveAnimation reads the current segment's length and step
 * length. Each Update then adds a per-frame distance, scaled by speed settings and by curves near
 * node ends, and turns it into a progress value of the form path index plus segment fraction. That
 * value is clamped to the fleet's final progress for this turn and used to place the icon. When
 * the end is reached, the movement flag is cleared and the end is reported through the common
 * component. For visible impulse moves, a short engine warm-up timer grown in LateUpdate holds
 * movement back until it completes.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using AI;
using Backend;
using Backend.Civilizations;
using Backend.Galaxy;

public class FleetIconTraveller : MonoBehaviour
{
	/// <summary>
	/// Engine warm-up timer. A value of 0 means idle and EngineReady passes. Starting a move sets
	/// it to 0.01, and LateUpdate grows it toward impulseHeatTime divided by the speed boost, which
	/// with the default boost of 1.75 is 0.3 / 1.75 ≈ 0.171 s.
	/// </summary>
	private float impulseHeatCurrentTime = 0f;
	private float impulseHeatTime = 0.3f;
	
	private FleetIconCommon fleetIconCommon = null;
	private FleetIconLookAt fleetIconLookAt = null;
	
	/// <summary>
	/// Distance covered within the current step. It is compared against currentStepDistance, the
	/// segment length divided by its ETA count, and divided by currentSegmentDistance to turn it
	/// into progress.
	/// </summary>
	private float currentAdvancedDistance = 0f;
	private float currentStepDistance = 0f;
	private float currentSegmentDistance = 0f;
	
	public GameObject visualFXImpulse;
	public GameObject visualFXWarp;
	public GameObject visualFXWarpExplosion;

	private bool movingFleet;
	private PathDrawer travellingPathDrawer = null;
	
	public bool isBlackHoleTravel = false;
	public NavigationNode movingNodeSource;
	public NavigationNode movingNodeDest;
	
	private FleetIconCommon Common
	{
		get { return fleetIconCommon; }
	}
	
	private FleetIconSettings Setup
	{
		get { return fleetIconCommon.setup; }
	}
	
	private VisualFleet TrackedFleet
	{
		get { return fleetIconCommon.TrackedFleet; }
	}
	
	public bool IsAnimatedMoving
	{
		get { return enabled && movingFleet; }
	}
	
	private bool IsWarpFirstJump()
	{
		// A first jump means this turn's travel starts at the very beginning of the segment.
		return (fleetIconCommon.TrackedFleet.TravelProgressInitial == 0f);
	}
	
	private bool IsTravellingLastETA()
	{
		// True on the final turn: travel ends at the node (final progress 1) and the index is the
		// last segment. A path of 4 nodes has segments 0 to 2, so the index must be 2.
		return ((TrackedFleet.TravelProgressFinal == 1f) && (TrackedFleet.TravelPathIndex == (TrackedFleet.TravelPath.Count - 2)));
	}

	
	
	virtual public void Awake()
	{
		fleetIconCommon = GetComponent<FleetIconCommon>();
		fleetIconLookAt = GetComponent<FleetIconLookAt>();
	}
	virtual public void Start()
	{
	}
	
	/// <summary>
	/// Order matters: AssignName reads the destination, and RebuildPath places the icon, builds the
	/// course and creates the drawer.
	/// </summary>
	public virtual void Initialize()
	{
		enabled = true;
		
		CheckConsistency();
	    AssignName();
	    RebuildPath();
	}
	
	/// <summary>
	/// Disabling the component stops Update and makes IsAnimatedMoving false.
	/// </summary>
	public virtual void Cleanup()
	{
		enabled = false;
		
		PathDrawer.Remove(ref travellingPathDrawer);
	}
	
	private void OnFleetTrackingChanged()
	{
		// An icon left with no fleet (destroyed at the frame's end) stops travelling at once.
		if(TrackedFleet == null)
		{
			Cleanup();
		}
	}

	// Update is called once per frame
	virtual public void Update()
	{
		// This is computed even when the icon is not moving, so UpdateRotation at the end always
		// gets the current position on the path.
		float fullTravelProgress = TrackedFleet.TravelPathIndex + TrackedFleet.TravelProgressInitial;

		if (movingFleet  && EngineReady())
		{
			float advanceDistance = 0f;
			float nodeAccelerationProgression = 1f;
			
			// is_last means travel ends at the node this turn; is_first means it began at the
			// segment start.
			bool is_last = (Common.TrackedFleet.TravelProgressFinal == 1.0f);
			bool is_first = (Common.TrackedFleet.TravelProgressInitial == 0.0f);
			
			if(Common.TrackedFleet.IsInInterStellarTravel())
			{
				if(is_last && currentAdvancedDistance > (currentStepDistance - Setup.warpArrivingNavigationNodeTravelCurveDistance)) // last half node
				{
					// This is the fraction of the way into the closing stretch. With a curve
					// distance of 2, a step of 10 and 9 already covered: (2 − 1) / 2 = 0.5.
					float dist_into_action = (Setup.warpArrivingNavigationNodeTravelCurveDistance - (currentStepDistance - currentAdvancedDistance)) / Setup.warpArrivingNavigationNodeTravelCurveDistance;
					
					nodeAccelerationProgression = Setup.warpArrivingNavigationNodeTravelCurve.Evaluate(dist_into_action);;
					
				}else if(!is_last && currentAdvancedDistance > (currentStepDistance - Setup.warpArrivingMiddleNodeTravelCurveDistance)) // middle node
				{
					float dist_into_action = (Setup.warpArrivingMiddleNodeTravelCurveDistance - (currentStepDistance - currentAdvancedDistance)) / Setup.warpArrivingMiddleNodeTravelCurveDistance;
					
					nodeAccelerationProgression = Setup.warpArrivingMiddleNodeTravelCurve.Evaluate(dist_into_action);
					
				}else if(!is_first && currentAdvancedDistance < Setup.warpDepartingMiddleNodeTravelCurveDistance) // middle node
				{
					float dist_into_action = currentAdvancedDistance / Setup.warpDepartingMiddleNodeTravelCurveDistance;
					
					nodeAccelerationProgression = Setup.warpDepartingMiddleNodeTravelCurve.Evaluate(dist_into_action);
				}
				
				// Distance for this frame. For example, 18 × 1.75 = 31.5 units per second, so a
				// 0.02 s frame with factor 1 advances 0.63.
				advanceDistance = (float)((Time.deltaTime * (Setup.animSpeedFTL * UserSettings.GetSettings(UserSettings.Type.Gameplay).GetFloat("TravelAnimationSpeedBoost",1.75f) * nodeAccelerationProgression)));
			}
			else
			{
				if(is_last && currentAdvancedDistance > (currentStepDistance - Setup.impulseArrivingNavigationNodeTravelCurveDistance)) // last half node
				{
					nodeAccelerationProgression = Setup.impulseArrivingNavigationNodeTravelCurve.Evaluate(((Setup.impulseArrivingNavigationNodeTravelCurveDistance - (currentStepDistance - currentAdvancedDistance)) / Setup.impulseArrivingNavigationNodeTravelCurveDistance));
				}
				else if(!is_last && (currentAdvancedDistance) > (currentStepDistance - Setup.impulseArrivingMiddleNodeTravelCurveDistance))// middle node
				{
					nodeAccelerationProgression = Setup.impulseArrivingMiddleNodeTravelCurve.Evaluate(((Setup.impulseArrivingMiddleNodeTravelCurveDistance - (currentStepDistance - currentAdvancedDistance)) / Setup.impulseArrivingMiddleNodeTravelCurveDistance));
				}
				else if(is_first && (currentAdvancedDistance < (Setup.impulseDepartingNavigationNodeTravelCurveDistance))) // first full node
				{
					nodeAccelerationProgression = Setup.impulseDepartingNavigationNodeTravelCurve.Evaluate((currentAdvancedDistance / Setup.impulseDepartingNavigationNodeTravelCurveDistance));
				}
				else if(!is_first && (currentAdvancedDistance) < (Setup.impulseDepartingMiddleNodeTravelCurveDistance))// middle node
				{
					nodeAccelerationProgression = Setup.impulseDepartingMiddleNodeTravelCurve.Evaluate((currentAdvancedDistance / Setup.impulseDepartingMiddleNodeTravelCurveDistance));
				}
				
				advanceDistance = (float)(Time.deltaTime * (Setup.animSpeedImpulse * UserSettings.GetSettings(UserSettings.Type.Gameplay).GetFloat("TravelAnimationSpeedBoost", 1.75f) * nodeAccelerationProgression));
			}
			
			// The 0.05 floor keeps a curve value near zero from stalling the icon.
			currentAdvancedDistance += Mathf.Max(advanceDistance, 0.05f); // at least always move 0.05
			// The covered share of the whole segment is added to index plus initial progress. For
			// example, index 1, initial 0.25 and 3 covered of a segment of 12 give 1.5.
			fullTravelProgress += currentAdvancedDistance / currentSegmentDistance;
			
			// Fix overadvancing
			if(fullTravelProgress > TrackedFleet.TravelPathIndex + TrackedFleet.TravelProgressFinal)
			{
				fullTravelProgress = TrackedFleet.TravelPathIndex + TrackedFleet.TravelProgressFinal;
			}
			
			bool done = UpdateFleetAnimation(fullTravelProgress);
			if(done)
			{
				OnFleetMovementAnimationEnded();
			}
		}
		
		UpdateRotation(fullTravelProgress);
	}
	
	virtual public void LateUpdate()
	{
		// The timer grows only while between 0 (exclusive) and the target, so an idle timer stays
		// at 0 and a finished one stops growing.
		float finalEngineTime = impulseHeatTime * (1f / UserSettings.GetSettings(UserSettings.Type.Gameplay).GetFloat("TravelAnimationSpeedBoost", 1.75f));
		if(impulseHeatCurrentTime < finalEngineTime && impulseHeatCurrentTime > 0f)
		{
			impulseHeatCurrentTime += Time.deltaTime;
		}
	}
	
	public void AssignName()
	{
		gameObject.name = "FISS (" + Common.Owner.Name + ") moving to " + Common.TrackedFleet.TravelDest.DebugShortName();
	}
	
	public bool EngineReady()
	{
	    // Fleets the user cannot see never wait for the warm-up.
	    if (!fleetIconCommon.VisibleByUser)
			return true;
			
		if(impulseHeatCurrentTime == 0f)
		{
			return true;
		}
		float finalEngineTime = impulseHeatTime * (1f / UserSettings.GetSettings(UserSettings.Type.Gameplay).GetFloat("TravelAnimationSpeedBoost",1.75f));
		
		return impulseHeatCurrentTime >= finalEngineTime;
	}
	
	private void CheckConsistency()
	{
		// Exactly one tracked fleet is expected. Otherwise a warning is logged and the name gets
		// an "ERR" prefix, but initialization continues.
		int c = fleetIconCommon.TrackedFleets.Count;

		if(c == 0)
		{
			Debug.LogWarning("This icon is not tracking fleets at all? something wrong here!\n");
			this.gameObject.name = "ERR " + this.gameObject.name;
			return;
		}
		if(c > 1)
		{
			Debug.LogWarning("This icon is tracking more than 1 fleet when in transit. something wrong here!\n");
			this.gameObject.name = "ERR " + this.gameObject.name;
			return; 
		} 	     
	}
	
	// Relay Callbacks from FleetManagerIconManager
	
	public void OnUnselect()
	{
		OnFocusedFleetChanged(null);
	}
	
	public void OnFocusedFleetChanged(VisualFleet focusedFleet)
	{
		if((bool)travellingPathDrawer)
		{
			// Passing null, as OnUnselect does, unfocuses the line. Otherwise only a matching
			// fleet ID focuses it.
			travellingPathDrawer.SetFocused(focusedFleet != null && focusedFleet.ID == TrackedFleet.ID);
		}
	}
	
	public void OnVisibilityChanged()
	{
		bool visible = Common.VisibleByUser;
		
		RefreshTravelFXVisibility();
		
		if((bool)travellingPathDrawer)
		{
			// The line is hidden on the final turn of non-warp travel and shown otherwise while
			// visible to the user.
			travellingPathDrawer.Show(visible && (!IsTravellingLastETA() || Common.TrackedFleet.IsInInterStellarTravel()), 0);
		}
	}
	
	
	// Visual Stuff...
	
	public void RefreshTravelFXVisibility()
	{
		// FX need both user and pixel-radar visibility. Monster civilizations get no impulse FX,
		// and the warp explosion shows only on a first warp jump.
		bool visible = fleetIconCommon.VisibleByUser && fleetIconCommon.VisibleByPixelRadar;
		
		bool show_impulse = visible && !Common.TrackedFleet.IsInInterStellarTravel() && !(Common.Owner is MonsterCivilization);
		bool show_ftl     = visible && Common.TrackedFleet.IsInInterStellarTravel();
		bool show_ftl_exp = show_ftl && IsWarpFirstJump();
		
		visualFXImpulse.SetActive(show_impulse);
		visualFXWarp   .SetActive(show_ftl);
		visualFXWarpExplosion.SetActive(show_ftl_exp);
	}

	public void ShowTravelFX(bool enable, bool explode = false)
	{
		// If any of the three FX objects is missing, nothing changes.
		if(visualFXImpulse == null || visualFXWarp == null || visualFXWarpExplosion == null)
			return;
		
		if(!enable || !fleetIconCommon.VisibleByUser)
		{
			visualFXImpulse.SetActive(false);
			visualFXWarp.SetActive(false);
			visualFXWarpExplosion.SetActive(false);
		}
		else if(Common.TrackedFleet.IsInInterStellarTravel()) // to hyperspacing
		{
			// Entering warp resets the warm-up, so EngineReady passes at once.
			impulseHeatCurrentTime = 0f;
			
			visualFXImpulse.SetActive(false);
			visualFXWarp.SetActive(true);
			visualFXWarpExplosion.SetActive(explode);
		}
		else // to impulse
		{
			visualFXImpulse.SetActive(true);
			visualFXWarp.SetActive(false);
			visualFXWarpExplosion.SetActive(false);
			
			// The warm-up starts only when idle, so one already running is not restarted.
			if(impulseHeatCurrentTime == 0f)
			{
				impulseHeatCurrentTime = 0.01f;
			}
		}
		SetFXPositions();
	}
	
	public void ResetFXPositions()
	{
		visualFXImpulse.transform.position = Common.modelContainer.position;
        visualFXImpulse.transform.parent = Common.modelContainer.transform;
		
		visualFXWarpExplosion.transform.position = Common.modelContainer.transform.position;
        visualFXWarpExplosion.transform.parent = Common.modelContainer.transform;
		
		visualFXWarp.transform.position = Common.modelContainer.transform.position;
        visualFXWarp.transform.parent = Common.modelContainer.transform;
	}
	
	public void SetFXPositions()
	{
		// Each anchor stays on the icon's own transform unless the ship model's parent has the
		// named child.
		Transform visualFXImpulseTrf 	 = transform;
		Transform visualFXWarpTrf    	 = transform;
		Transform visualFXWarpExplosionTrf = transform;
		
		if((bool)(Common.shipRenderer.gameObject.transform.parent.FindChild("FXBack")))
			visualFXImpulseTrf = Common.shipRenderer.gameObject.transform.parent.FindChild("FXBack");
		
		if((bool)(Common.shipRenderer.gameObject.transform.parent.FindChild("FXBack")))
			visualFXWarpTrf = Common.shipRenderer.gameObject.transform.parent.FindChild("FXCenter");
		
		if((bool)(Common.shipRenderer.gameObject.transform.parent.FindChild("FXBack")))
			visualFXWarpExplosionTrf    = Common.shipRenderer.gameObject.transform.parent.FindChild("FXFront");
		
		// Engine fx
		visualFXImpulse.transform.position = visualFXImpulseTrf.position;
        visualFXImpulse.transform.parent 	= visualFXImpulseTrf.transform;
		
		// Explosion FX
		visualFXWarpExplosion.transform.position = visualFXImpulseTrf.position;
        visualFXWarpExplosion.transform.parent = visualFXImpulseTrf.transform;
		
		// FTL fx
		visualFXWarp.transform.position = visualFXWarpTrf.position;
        visualFXWarp.transform.parent = visualFXWarpTrf.transform;
		visualFXWarp.transform.FindChild("ShipIcon_Warp_FX_Back").transform.position = visualFXImpulseTrf.position;
		visualFXWarp.transform.FindChild("ShipIcon_Warp_FX_Front").transform.position = visualFXWarpExplosionTrf.position;
	}
	
	public void RebuildPath()
	{
		Common.coursePath.Reset(true);
		
		// An icon at the origin is treated as not yet placed and is moved to the owner's orbit
		// position at the travel source.
		if(transform.position == Vector3.zero)
		{
			transform.position = Common.Manager.GetOrbitingPosition(Common.Owner, TrackedFleet.TravelSource);
		}
		
		Common.coursePath.CreateFullPath(transform.position, Common.TrackedFleet);
		// The snapshot moves the course state to the current progress, which the drawer then uses
		// for its step.
		Common.coursePath.GetPathSnapShot(Common.TrackedFleet.TravelPathIndex + Common.TrackedFleet.TravelProgressInitial);
		
		RebuildPathDrawer();
	}
	
	public void PrepareMoveAnimation(bool finishing = false)
	{
		Common.coursePath.GetPathSnapShot(Common.TrackedFleet.TravelPathIndex + Common.TrackedFleet.TravelProgressInitial);

		if((bool)travellingPathDrawer)
		{
			travellingPathDrawer.SetStep(Common.coursePath.Step, Common.coursePath.Dot);
		}
		
		UpdateFleetAnimation(Common.TrackedFleet.TravelPathIndex + Common.TrackedFleet.TravelProgressInitial);
		
		if(!finishing)// to avoid sudden jumps when we are going to not pass even remotely by this node again
			UpdateRotation(Common.TrackedFleet.TravelPathIndex + Common.TrackedFleet.TravelProgressInitial);
		
		RefreshTravelFXVisibility();
	}
	
	public void StartMoveAnimation()
	{
		if(Common.TrackedFleet.IsInInterStellarTravel()) // to hyperspacing
		{
			impulseHeatCurrentTime = 0f;
		}
		else // to impulse
		{
			if(impulseHeatCurrentTime == 0f)
			{
				impulseHeatCurrentTime = 0.01f;
			}
		}
		RefreshTravelFXVisibility();
		
		movingFleet = true;
		
		if(Common.coursePath.HasCourseStablished())
		{
			PathBuilder.EtaNodeSegments data = Common.coursePath.GetSegmentData(Common.TrackedFleet.TravelPathIndex);
			
			// This guards the division by Etas below; on bad data the method returns before any
			// distance is set.
			if(data == null || data.distance == 0 || data.Etas == 0)
			{
				Debug.LogWarning("Incongruent data: segmentData");
				return;
			}
			
			// For example, a segment of 12 with 3 ETAs gives a step of 4.
			currentStepDistance =  data.distance / data.Etas;
			currentSegmentDistance = data.distance;
			currentAdvancedDistance = 0f;
		}  
	}
	
	public void OnFleetMovementAnimationEnded()
	{
		movingFleet = false;
		
		visualFXWarpExplosion.SetActive(false);
		
		// A blend of 0 drops the look-at blending applied on the last ETA.
		fleetIconLookAt.Blend(0f, Vector3.zero);
		
		fleetIconCommon.DispatchAnimEnded();
	}
	
	public void ForceFinalAnimPosition() 
	{
		PrepareMoveAnimation(true);
		
		// Once no ETA remains, the course is cleared.
		if(TrackedFleet.TravelRemainingETA == 0)
		{
			fleetIconCommon.coursePath.Reset(true);
		}
		
		if(fleetIconCommon.VisibleByRadar)
		{
			// When the icon is radar-visible, the galaxy UI is told to refresh icon flag
			// positions.
			UIManager.Get().GetState<UIStateGalaxy>().SetDirtyIconFlagsPositions();
		}
	}
	
	private void RebuildPathDrawer()
	{
		// Without a course, any existing drawer is kept as it is.
		if(!Common.coursePath.HasCourseStablished())
			return;
		
		PathDrawer.Remove(ref travellingPathDrawer);
		
		travellingPathDrawer = PathDrawer.Create(Common.TrackedFleet, Common.GetCoursedPathSetup(), Common.coursePath, true);
		travellingPathDrawer.Show(
			fleetIconCommon.VisibleByUser && (!IsTravellingLastETA() || Common.TrackedFleet.IsInInterStellarTravel()),
			0
		);
	}
	
	protected bool UpdateFleetAnimation(float fullTravelProgress)
	{
		// pathProgress is the fraction within the current segment. With final progress 0.5, the
		// move counts as done once the fraction reaches 0.4995.
		float pathProgress = fullTravelProgress - Common.TrackedFleet.TravelPathIndex;
		
		transform.position = fleetIconCommon.coursePath.GetPathSnapShot(fullTravelProgress).pathPosition;
		
		if((bool)travellingPathDrawer)
		{
			travellingPathDrawer.SetStep(Common.coursePath.Step, Common.coursePath.Dot);
			travellingPathDrawer.Redraw(transform.position);
		}
		
		return (pathProgress / TrackedFleet.TravelProgressFinal) >= 0.999f;
	}

	protected void UpdateRotation(float progress)
	{
		// Update Rotation
		if(fleetIconCommon.coursePath.HasCourseStablished())
		{
			PathBuilder.SnapData nextSnap = Common.coursePath.GetPathSnapShot(progress, false);
			
			// Correct for in place jump dest-source-dest (NaviNode mode)
			if(nextSnap.pathDirection == Vector3.zero)
			{
				Debug.LogWarning("PathDirection is Vector3.zero");
				nextSnap = Common.coursePath.GetPathSnapShot(progress, false);
			}
			
			// The fixed point of looking at. This will fire only when the fleet stops at its centre.
	        fleetIconLookAt.ForceLookAt(nextSnap.LookAt);
			fleetIconLookAt.SetLockedPoint(nextSnap.LookAt);
			
			// Blending
		 	if(IsTravellingLastETA())
			{
				if(currentStepDistance == 0f)
				{
					return;
				}
				fleetIconLookAt.Blend(currentAdvancedDistance / currentStepDistance, Common.GetLookAtDefault());
			}
		}
	}
}
