/*
 * Keeps the galaxy-map icons for fleets in step with fleet events from the VisualFleetsManager on
 * the same GameObject. A tracked fleet maps to one icon, but one icon can stand for several
 * fleets: fleets of one civilization orbiting the same node share an icon kept in a per-node,
 * per-civilization table. Movement and redirect callbacks do three things. They split a fleet off
 * a shared icon by duplicating the icon, move icons into and out of orbit, and prepare animation
 * states that run only when the zoom level and user settings allow. Icons in the render list are
 * drawn in OnGUI and hit-tested for cursor picking. Selection arrives through messages and drives
 * the reachable-target and travel-path display.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Diplomacy;
using System.Linq;

/// <summary>
/// Receives fleet lifecycle callbacks as the fleet manager's listener, receives selection messages
/// as an observer, and places orbit icons through GetOrbitingPosition as a parking provider.
/// </summary>
public class GalaxyFleetsManager : UnityEngine.MonoBehaviour, IFleetManagerListener, IMessageReceiver, IParkingProvider
{
	public GameObject 		FleetIconPrefab;
	public StageGalaxyView 	galaxyView;

	/// <summary>
	/// Looked up on the same GameObject in Awake; ReportAnimationBegin and ReportAnimationEnd
	/// require it to be present.
	/// </summary>
	VisualFleetsManager 	fleetsManager;
	/// <summary>
	/// Parent of every generated icon GameObject, created once in Awake under galaxyView.
	/// </summary>
	GameObject 				iconsContainer;
	
	[UnityEngine.HideInInspector]
	public List<FleetIconGalaxy> 	fleetIcons 				= new List<FleetIconGalaxy>();			// Icons being rendered.
	/// <summary>
	/// Several fleets may map to the same icon. SafeAddFleetIconTracking uses Dictionary.Add, which
	/// throws for a fleet already present, so every re-link removes the fleet first.
	/// </summary>
	Dictionary<VisualFleet, FleetIconGalaxy>	fleetIconsTracking 		= new Dictionary<VisualFleet, FleetIconGalaxy>();		// Consolidated tracking of fleets.
	/// <summary>
	/// Per node, at most one icon per civilization. Inner dictionaries are created on demand by
	/// PlaceInOrbit and AcquireOrbitingIcon and dropped by RemoveOrbitingIcon when they empty.
	/// </summary>
	Dictionary<NavigationNode, Dictionary<Civilization, FleetIconGalaxy>> 	orbitingTracking 		= new Dictionary<NavigationNode, Dictionary<Civilization, FleetIconGalaxy>>();	// Holder for orbtiing objects.

	public	FleetIconSettings fleetIconSetup;
	public  bool 	showDebug;
	public  bool 	showIconsByID;
	public  bool 	showOrbitInfo;
	/// <summary>
	/// Suppresses drawing only; picking in CheckFleetIconCursorOver depends on isVisibleByZoom
	/// alone.
	/// </summary>
	public  bool 	hideIcons	= false;

	public FleetIconGalaxy SelectedFleetIcon { get { return selectedFleetIcon; } }

	public void Awake()
	{
		fleetsManager = GetComponent<VisualFleetsManager>();
		if (fleetsManager != null)
		{
			fleetsManager.RegisterListener(this);
		}

		// galaxyView must be assigned before Awake runs, since the container is parented to its
		// transform.
		if (iconsContainer == null)
		{
			iconsContainer = new GameObject("GalaxyFleetIcons");
			iconsContainer.transform.SetParent(galaxyView.transform);
			iconsContainer.transform.localPosition = Vector3.zero;
		}
	}

	public void OnEnable()
	{
		// The nested-icon observer is registered only when the game object exists, while the
		// client observer is registered unconditionally; OnDisable mirrors both calls.
		if (VelnotoGame.Get() != null)
			VelnotoGame.Get().MsgSink.RegisterObserver<MessageNestedIconSelected>(this);		

		Backend.Core.Client.Get().RegisterMessageObserver<MessageUIFleetFocused>(this);				
	}

	public void OnDisable()
	{
		if (VelnotoGame.Get() != null)
			VelnotoGame.Get().MsgSink.UnregisterObserver<MessageNestedIconSelected>(this);

		Backend.Core.Client.Get().UnregisterMessageObserver<MessageUIFleetFocused>(this);				
	}
	
	/// <summary>
	/// Set only by ChangeGalaxyFleetIconsZoomVisibility and false until then, so icons are neither
	/// drawn, animated nor pickable before the view first reports its zoom.
	/// </summary>
	bool isVisibleByZoom;
	public bool VisibleByZoom { get { return isVisibleByZoom; } }
	
	public void OnGUI()
	{
		if(hideIcons == true)
			return;
		
		if(!isVisibleByZoom)
			return;

		// OnGUI runs for several event types each frame; drawing only on Repaint draws each icon
		// once per frame.
		if (Event.current.type != EventType.Repaint)
			return;

		foreach (FleetIconGalaxy fi in fleetIcons)
			fi.DrawFleetIcon();
	}

	/// <summary>
	/// Places a civilization's orbit icon around a node. It takes the node position flattened to y
	/// = 0 and offsets it on a circle of radius orbitARadius at an angle given by the
	/// civilization's fixed slot. The arc from orbitArcStart to orbitArcEnd is split evenly among
	/// all fleet-capable civilizations. Example: start 0, end 180, four civilizations and slot 2
	/// give a step of 45 and an angle of 90 degrees, so sin is 1 and cos is 0, and the icon sits at
	/// x + r with z unchanged.
	/// </summary>
	public Vector3 GetOrbitingPosition(Civilization owner, NavigationNode node)
	{	
		if (node == null)
		{
			Debug.LogError("Ops!! Can't be null a navigation node on orbiting!!!. Returning zero position.");
			return Vector3.zero;
		}

		Vector3 p = GetNavNodeVisualPosition(node); 
		p.y = 0.0f; 

		float nodeRadius = (node as CelestialBody).GetRadius();
		// A node with radius zero or less gets the flattened centre position with no offset.
		if (nodeRadius > 0.0f)
		{	
			List<Civilization> civsWithFleets = GalaxyUtils.GetFleetCapableCivilizations(owner.universe);
			int civCount = civsWithFleets.Count;
			int civOrbitIndex = GalaxyUtils.GetFixedCivilizationOrbitIndex(owner, civsWithFleets);

			float 	r = fleetIconSetup.orbitARadius; 
			float 	step = (fleetIconSetup.orbitArcEnd - fleetIconSetup.orbitArcStart) / civCount; 
			float 	a = (fleetIconSetup.orbitArcStart + step * civOrbitIndex) * Mathf.Deg2Rad;

			p.x += r * Mathf.Sin(a);
			p.z += r * Mathf.Cos(a);
		}
		return p;
	}

	public Vector3 GetNavNodeVisualPosition(NavigationNode node)
	{
		return Utils.Vec3ToInvVector3(node.Position)*Universe.scale;
	}

	public void OnFleetAdded(VisualFleet fleetAdded, MessageOnFleetCreated.Reason reason)
	{
		AddFleetTracking(fleetAdded);
	}

	public void OnFleetRemoved(VisualFleet fleetToRemove)
	{
		RemoveFleetTracking(fleetToRemove); 
	}

	public void OnFleetVisibilityChanged(VisualFleet fleet, bool isMoving)
	{
		FleetIconGalaxy 	fig = GetValidFleetIcon(fleet);
		if (fleet.IsVisible() && !fleetIcons.Contains(fig))
			fleetIcons.Add(fig);
		else if (!fleet.IsVisible() && fleetIcons.Contains(fig))
			fleetIcons.Remove(fig);
	}

	public void OnFleetAltered(VisualFleet fleetAltered, VisualFleet fleetToMerge)
	{
		// NOTHING
	}

	/// <summary>
	/// Removing then re-adding makes AddFleetTracking choose again between an orbit icon and a
	/// fresh transit icon for the new location; the removal destroys the old icon if this fleet was
	/// its last.
	/// </summary>
	public void OnFleetTeleport(VisualFleet fleetTeleported)
	{
		RemoveFleetTracking(fleetTeleported);
		AddFleetTracking(fleetTeleported);	
	}

	/// <summary>
	/// Decides how the icon reacts to one movement step. Animation is skipped when zoomed out, when
	/// the fleet is invisible, or when the user disabled animations for own or foreign fleets. An
	/// ordinary interstellar hop coming next (destinations 1 to 2) makes the icon depart. A fleet
	/// already in interstellar travel gets its icon detached and set to TransitMove, or to
	/// Teleported for a black-hole hop.
	/// </summary>
	public void OnFleetMoving(VisualFleet fleetMoved, bool reaching, BitField visibilitySrc, BitField visibilityDst)
	{
		FleetIconGalaxy 	fig = GetValidFleetIcon(fleetMoved);

		// Should skip animation our not?
		bool 	skipAnimation = !isVisibleByZoom || !fleetMoved.IsVisible();
		// The settings lookups run only while animation is still allowed, and the owner comparison
		// against the local civilization picks which of the two settings applies.
		if (!skipAnimation && UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("DisablePlayerFleetAnimations", false) && Client.GetLocalCivilizationID() == fleetMoved.Owner.ID)
		{
			skipAnimation = true;
		}
		if (!skipAnimation && UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("DisableOthersFleetAnimations", false) && Client.GetLocalCivilizationID() != fleetMoved.Owner.ID)
		{
			skipAnimation = true;
		}

		// Prepare depending on next step
		if (IsNextStepInterstellarTravel(fleetMoved))
		{	
			PrepareIconToDeparting(fleetMoved, fig, fleetMoved.TravelDest, skipAnimation);
		}
		else if (fleetMoved.IsInInterStellarTravel())
		{
			// Step 1: Remove from previous tracking structure.
			if (fig.TrackedFleets.Count > 1)	
			{	
				SafeRemoveFleetIconTracking(fig, fleetMoved);
				fig = DuplicateFleetIcon(fig);
				SafeAddFleetIconTracking(fig, fleetMoved);
			}
			else if (fig.Orbiting != null)
			{
				RemoveOrbitingIcon(fig);
			}

			// Step 2: Transit Move
			if (Fleet.IsBlackHoleTravel(fleetMoved.GetNextDestination(0), fleetMoved.GetNextDestination(1)))
			{		
				fig.PrepareAnimation(FleetIconGalaxy.AnimState.Teleported, null);	
			}
			else
			{
				fig.PrepareAnimation(FleetIconGalaxy.AnimState.TransitMove, null);	
			}
			
			// Run ANIMATION!
			if (!skipAnimation)
				fig.RunAnimation();
		}
	}

	/// <summary>
	/// Puts a visible fleet that stopped outside any star system into TransitWait; fleets inside a
	/// system return early here.
	/// </summary>
	public void OnFleetMoveFinished(VisualFleet fleetMoved)
	{
		if (!fleetMoved.IsVisible())
			return;

		if (fleetMoved.GetStarSystemNode() != null)
			return;

		FleetIconGalaxy fig = GetValidFleetIcon(fleetMoved);
		if (fig != null)
		{
			fig.PrepareAnimation(FleetIconGalaxy.AnimState.TransitWait, null);
		}
	}

	/// <summary>
	/// Handles three arrival cases. A fleet departing to deep space joins its owner's icon at
	/// fleet.Orbiting, or gets its own icon placed there as Departing. A fleet orbiting an anomaly
	/// is placed in orbit. A fleet reaching a star system whose node differs from its icon's orbit
	/// joins the owner's icon there or is placed as Orbiting.
	/// </summary>
	public void OnFleetTakingOrbit(VisualFleet fleet)
	{
		FleetIconGalaxy fig = GetValidFleetIcon(fleet);
		if (fleet.IsDepartingToDeepSpace())
		{
			if (HasOrbitingIcon(fleet.Owner, fleet.Orbiting))
			{
				SafeRemoveFleetIconTracking(fig, fleet);
				fig = GetOrbitingIcon(fleet.Owner, fleet.Orbiting); 
				SafeAddFleetIconTracking(fig, fleet);
			}
			else
			{
				PlaceInOrbit(fig, fleet.Orbiting);
				fig.PrepareAnimation(FleetIconGalaxy.AnimState.Departing, null);
			}
		}
		else if (fleet.IsOrbiting() && fleet.Orbiting is Backend.Galaxy.Anomaly)
		{	
			PlaceInOrbit(fig, fleet.Orbiting);
			fig.PrepareAnimation(FleetIconGalaxy.AnimState.Orbiting, null);				
		}
		else if (fleet.GetStarSystemNode() != null && fig.Orbiting != fleet.GetStarSystemNode())	
		{
			if (HasOrbitingIcon(fleet.Owner, fleet.GetStarSystemNode()))
			{
				SafeRemoveFleetIconTracking(fig, fleet); 
				fig = GetOrbitingIcon(fleet.Owner, fleet.GetStarSystemNode()); 
				SafeAddFleetIconTracking(fig, fleet);						
			}
			else
			{
				PlaceInOrbit(fig, fleet.GetStarSystemNode());
				fig.PrepareAnimation(FleetIconGalaxy.AnimState.Orbiting, null);
			}		
		}
	}
	
	/// <summary>
	/// Acts only for fleets inside a star system. A departing fleet whose icon is not yet Departing
	/// is prepared to depart, with the orbited node as jump node. A fleet that is no longer
	/// travelling and whose icon was Departing is sent back toward the system node with
	/// GoingToOrbit.
	/// </summary>
	public void OnFleetRedirected(VisualFleet fleet)
	{
		FleetIconGalaxy fig = GetFleetIcon(fleet);
		if (fig == null)
		{
			ReportWarning(fleet, "fleet not tracked"); 
			return;
		}
		// Unlike OnFleetMoving, only zoom decides skipping here; user animation settings are not
		// read.
		bool skipAnimation = !isVisibleByZoom;

		// We are just interested in orbitings information. ignore otherwise
		if (fleet.GetStarSystemNode() == null)
			return;

		if (fleet.IsDepartingToDeepSpace())
		{
			if (fig.CurrentAnimState != FleetIconGalaxy.AnimState.Departing)
			{
				PrepareIconToDeparting(fleet, fig, fleet.Orbiting, skipAnimation);
			}
			return;
		}

		if (!fleet.IsInInterStellarTravel() && fig.CurrentAnimState == FleetIconGalaxy.AnimState.Departing)
		{
			if (fig.TrackedFleets.Count > 1)	
			{	
				SafeRemoveFleetIconTracking(fig, fleet);
				fig = DuplicateFleetIcon(fig);
				SafeAddFleetIconTracking(fig, fleet);
			}
			else
			{				
				// The icon must leave orbit tracking here because PlaceInOrbit, called later from
				// OnFleetRedirectCompleted, refuses icons that still have an Orbiting node.
				RemoveOrbitingIcon(fig);
			}

			fig.PrepareAnimation(FleetIconGalaxy.AnimState.GoingToOrbit, fleet.GetStarSystemNode());
			if (!skipAnimation)
				fig.RunAnimation();
		}
	}

	/// <summary>
	/// Finishes a redirect. A departing fleet joins its owner's icon at the orbited node or places
	/// its own icon as Departing. A fleet not in interstellar travel joins the owner's icon at its
	/// system node unless that is already its icon, compared by ID. Otherwise its icon is placed in
	/// orbit, and GoingToOrbit is turned into Orbiting.
	/// </summary>
	public void OnFleetRedirectCompleted(VisualFleet fleetRedirected)
	{
		// NOTE:  We don't care about FigState.Traveling. Animation managed by OnFleetMoving
		// Induce departing. Parks in a node
		if (fleetRedirected.IsDepartingToDeepSpace())
		{
			FleetIconGalaxy fig = GetFleetIcon(fleetRedirected);
			if (fig.CurrentAnimState != FleetIconGalaxy.AnimState.Departing)
			{
				if (HasOrbitingIcon(fleetRedirected.Owner, fleetRedirected.Orbiting))
				{
					SafeRemoveFleetIconTracking(fig, fleetRedirected);
					fig = GetOrbitingIcon(fleetRedirected.Owner, fleetRedirected.Orbiting);
					SafeAddFleetIconTracking(fig, fleetRedirected);					
				}
				else
				{
					PlaceInOrbit(fig, fleetRedirected.Orbiting);
					fig.PrepareAnimation(FleetIconGalaxy.AnimState.Departing, null); 
				}
			}
		}
		else if (!fleetRedirected.IsInInterStellarTravel())
		{
			FleetIconGalaxy fig = GetFleetIcon(fleetRedirected);
			if (HasOrbitingIcon(fleetRedirected.Owner, fleetRedirected.GetStarSystemNode())) 
			{
				FleetIconGalaxy figDst = GetOrbitingIcon(fleetRedirected.Owner, fleetRedirected.GetStarSystemNode());
				if (figDst.ID != fig.ID)
				{
					SafeRemoveFleetIconTracking(fig, fleetRedirected);	
					SafeAddFleetIconTracking(figDst, fleetRedirected);		
				}
			}
			else
			{
				PlaceInOrbit(fig, fleetRedirected.GetStarSystemNode());
				if (fig.CurrentAnimState == FleetIconGalaxy.AnimState.GoingToOrbit)
				{
					fig.PrepareAnimation(FleetIconGalaxy.AnimState.Orbiting, fleetRedirected.GetStarSystemNode());				
				}
			}
		}		
	}

	public void OnFleetDestroyed(VisualFleet fleetToDestroy)
	{
	}

	/// <summary>
	/// A shared icon is split and always gets GoingToDeparting. A lone icon leaves orbit first,
	/// then gets Departing when the jump node is an Anomaly and GoingToDeparting otherwise.
	/// </summary>
	void PrepareIconToDeparting(VisualFleet fleet, FleetIconGalaxy icon, NavigationNode jumpNode, bool skipAnimation)
	{
		if (icon == null)
		{
			ReportWarning(fleet, "Unable to prepare icon to departing. icon == null. " + fleet.ToString());
			return;
		}

		if (icon.TrackedFleets.Count > 1)	
		{			
			SafeRemoveFleetIconTracking(icon, fleet);
			icon = DuplicateFleetIcon(icon);
			SafeAddFleetIconTracking(icon, fleet);							
			icon.PrepareAnimation(FleetIconGalaxy.AnimState.GoingToDeparting, jumpNode);	
		}
		else
		{
			// Step 1: Remove Orbiting
			if (icon.Orbiting != null)
			{
				RemoveOrbitingIcon(icon);
			}
			
			// Step 2: To Departing
			if (jumpNode is Anomaly)
			{
				icon.PrepareAnimation(FleetIconGalaxy.AnimState.Departing, jumpNode);
			}
			else
			{
				icon.PrepareAnimation(FleetIconGalaxy.AnimState.GoingToDeparting, jumpNode);			
			}
		}

		// Run animation
		if (!skipAnimation)
			icon.RunAnimation();
  	}
	
	/// <summary>
	/// True only when both destinations 1 and 2 exist and the hop between them is interstellar but
	/// neither black-hole nor jump-gate travel; a fleet with fewer remaining destinations yields
	/// false.
	/// </summary>
	bool IsNextStepInterstellarTravel(VisualFleet fleetMoved)
	{
		// get references	
		NavigationNode nextNext = fleetMoved.GetNextDestination(2);
		NavigationNode next = fleetMoved.GetNextDestination(1);
		if (next == null || nextNext == null)
			return false;

		// Is interstellar travel?
		bool isIt = Fleet.IsInterstellarTravel(next, nextNext) && !Fleet.IsBlackHoleTravel(next, nextNext) && !Fleet.IsJumpGateTravel(next, nextNext);
		return isIt;
	}

	/// <summary>
	/// Returns null for a null or untracked fleet without logging; GetValidFleetIcon adds the
	/// warning but can still return null.
	/// </summary>
	public FleetIconGalaxy GetFleetIcon(VisualFleet fleet)
	{
		if (fleet == null)
			return null;

		FleetIconGalaxy 	fig = null;
		fleetIconsTracking.TryGetValue(fleet, out fig);

		// Ops..Seems we are not tracking this!..
		return fig;
	}

	public FleetIconGalaxy GetValidFleetIcon(VisualFleet fleet)
	{
		FleetIconGalaxy 	fig = GetFleetIcon(fleet);
		if (fig == null)
		{						
			ReportWarning(fleet, "Unable to Obtain FleetIconGalaxy. Fleet not tracked.");
		}
		return fig;
	}

	/// <summary>
	/// Warns and returns for a fleet already tracked. Inside a star system, a departing fleet
	/// shares its owner's icon at fleet.Orbiting as Departing, and any other fleet shares the icon
	/// at the system node as Orbiting. Outside a system the fleet gets a new icon in TransitWait.
	/// </summary>
	void AddFleetTracking(VisualFleet f)
	{
		if (fleetIconsTracking.ContainsKey(f))
		{
			ReportWarning(f, "Trying to Add tracking of a fleet already tracked.");
			return;
		}

		NavigationNode 	nodeOrbiting = f.GetStarSystemNode();
		FleetIconGalaxy fig = null;

		// Star Oribiting?
		if (nodeOrbiting != null)
		{
			if (f.IsDepartingToDeepSpace())
			{
				fig = AcquireOrbitingIcon(f.Owner, f.Orbiting);
				SafeAddFleetIconTracking(fig, f);
				fig.PrepareAnimation(FleetIconGalaxy.AnimState.Departing, null);
			}
			else
			{
				fig = AcquireOrbitingIcon(f.Owner, f.GetStarSystemNode());
				SafeAddFleetIconTracking(fig, f);
				fig.PrepareAnimation(FleetIconGalaxy.AnimState.Orbiting, null);					
			}
		}
		else // Transitting
		{
			fig = GenerateFleetIcon(f.Owner);
			SafeAddFleetIconTracking(fig, f);
			fig.PrepareAnimation(FleetIconGalaxy.AnimState.TransitWait, null);
		}

		// Track visible for rendering
		OnFleetVisibilityChanged(f, false);
	}

	void RemoveFleetTracking(VisualFleet fleet)
	{
		FleetIconGalaxy fig = GetFleetIcon(fleet);
		if (fig == null)
		{
			ReportWarning(fleet, "Unable to remove fleet tracking. fleet not tracked.");
			return;
		}

		SafeRemoveFleetIconTracking(fig, fleet);
	}

	/// <summary>
	/// Links fleet and icon on both sides and adds the icon to rendering only for its first,
	/// visible fleet. Null arguments warn and change nothing.
	/// </summary>
	void SafeAddFleetIconTracking(FleetIconGalaxy icon, VisualFleet fleet)
	{
		if (icon == null)
		{
			ReportWarning("Invalid parameter: icon == null."); 
			return;
		}
		if (fleet == null)
		{
			ReportWarning("Invalid parameter: fleet == null."); 
			return;
		}

		// Track
		fleetIconsTracking.Add(fleet, icon);
		icon.AddTracking(fleet);

		// Update rendering	
		if (icon.TrackedFleets.Count == 1 && fleet.IsVisible() && !fleetIcons.Contains(icon))
			fleetIcons.Add(icon);
	}

	/// <summary>
	/// Unlinks both sides; when the last fleet leaves, the icon is destroyed. The split pattern
	/// (remove, duplicate, add) is used only when the count is above one, so the source icon
	/// survives to be copied.
	/// </summary>
	void SafeRemoveFleetIconTracking(FleetIconGalaxy icon, VisualFleet fleet)
	{
		if (icon == null)
		{
			ReportWarning("Invalid parameter: icon == null."); 
			return;
		}
		
		if (fleet == null)
		{
			ReportWarning("Invalid parameter: fleet == null."); 
			return;
		}

		// Remove tracking
		icon.RemoveTracking(fleet);
		fleetIconsTracking.Remove(fleet);

		// Destroy if no body else is in
		if (icon.TrackedFleets.Count == 0)
		{
			DestroyFleetIcon(icon);
		}
	} 

	/// <summary>
	/// The prefab must carry a FleetIconGalaxy. The new icon is not tracked, not orbiting and not
	/// rendered until SafeAddFleetIconTracking or PlaceInOrbit registers it.
	/// </summary>
	public FleetIconGalaxy GenerateFleetIcon(Civilization owner)
	{		
		GameObject go = Instantiate(FleetIconPrefab, new Vector3(0,0, 0), Quaternion.identity) as GameObject;
		go.transform.SetParent(iconsContainer.transform);
		FleetIconGalaxy fig = go.GetComponent<FleetIconGalaxy>();
		fig.Setup(this, owner);
		return fig;
	}

	public FleetIconGalaxy DuplicateFleetIcon(FleetIconGalaxy source)
	{
		FleetIconGalaxy fig = GenerateFleetIcon(source.Owner);
		fig.CopyStatusFrom(source);
		return fig;
	}


	/// <summary>
	/// Orbit tracking is cleared before destruction so the orbit table does not keep pointing at a
	/// destroyed icon; Destroy itself takes effect at the end of the frame.
	/// </summary>
	public void DestroyFleetIcon(FleetIconGalaxy icon)
	{
		// Remove tracking first
		if (icon.Orbiting != null)
		{
			RemoveOrbitingIcon(icon);
		}

		if (fleetIcons.Contains(icon))
			fleetIcons.Remove(icon);

		// Destroy!
		Destroy(icon.gameObject);
	}

	#region Orbiting

	/// <summary>
	/// Null arguments warn and return false; a node with no inner table means no icon.
	/// </summary>
	bool HasOrbitingIcon(Civilization owner, NavigationNode orbiting)
	{
		if (owner == null)
		{
			ReportWarning("Invalid parameter: owner == null."); 
			return false;
		}
		if (orbiting == null)
		{
			ReportWarning("Invalid parameter: Orbiting == null."); 
			return false;
		}

		Dictionary<Civilization, FleetIconGalaxy> 	orbiters = null;
		if (!orbitingTracking.TryGetValue(orbiting, out orbiters))
		{
			return false;
		}
		return orbiters.ContainsKey(owner);
	}

	/// <summary>
	/// Warns and returns null at each missing level. The gameObject check uses Unity's overloaded
	/// equality, so a destroyed icon counts as null.
	/// </summary>
	FleetIconGalaxy GetOrbitingIcon(Civilization owner, NavigationNode orbiting)
	{
		if (owner == null)
		{
			ReportWarning("Invalid parameter: owner == null."); 
			return null;
		}
		if (orbiting == null)
		{
			ReportWarning("Invalid parameter: Orbiting == null."); 
			return null;
		}

		Dictionary<Civilization, FleetIconGalaxy> 	orbiters = null;
		if (!orbitingTracking.TryGetValue(orbiting, out orbiters))
		{
			ReportWarning("Unable to obtain orbiting icon. There is no orbiters in this node (" + orbiting.Name + ")");
			return null;
		}

		FleetIconGalaxy fig = null;
		if (!orbiters.TryGetValue(owner, out fig))
		{
			ReportWarning("Unable to obtain orbiting icon. There's no icon of this civilization in the node (" +
				          owner.Name + ";" + orbiting.Name + ")");
			return null;
		}

		if (fig == null || fig.gameObject == null)
		{
			ReportWarning("Unable to obtain orbiting icon. The icon is there but is null. Maybe the gameObject was destroyed before (" +
						  owner.Name + ";" + orbiting.Name + ")");
			return null;
		}

		// Good, it's there..
		return fig;
	}

	/// <summary>
	/// Get-or-create: reuses the owner's icon at the node silently, or generates one, registers it
	/// and sets its orbiting field. Unlike PlaceInOrbit, it never refuses.
	/// </summary>
	FleetIconGalaxy AcquireOrbitingIcon(Civilization owner, NavigationNode orbiting)
	{
		if (owner == null)
		{	
			ReportWarning("Invalid parameter: owner == null."); 
			return null;
		}
		if (orbiting == null)
		{	
			ReportWarning("Invalid parameter: Orbiting == null."); 
			return null;
		}
		
		Dictionary<Civilization, FleetIconGalaxy> 	orbiters = null;
		if (!orbitingTracking.TryGetValue(orbiting, out orbiters))
		{	
			orbiters = new Dictionary<Civilization, FleetIconGalaxy>();
			orbitingTracking.Add(orbiting, orbiters);
		}

		FleetIconGalaxy fig = null;
		if (!orbiters.TryGetValue(owner, out fig))
		{
			fig = GenerateFleetIcon(owner);
			orbiters.Add(owner, fig);
			fig.orbiting = orbiting;
		}
		return fig;
	}		

	/// <summary>
	/// Registers an existing icon in the orbit table. It warns and does nothing if the icon already
	/// orbits something or the owner already has an icon at the node, which is why callers check
	/// HasOrbitingIcon first.
	/// </summary>
	void PlaceInOrbit(FleetIconGalaxy fig, NavigationNode orbiting)
	{
		if (fig == null)
		{
			ReportWarning("Invalid parameter: fig == null."); 
			return;
		}

		if (fig.Orbiting != null)
		{
			ReportWarning(fig, "Unable to place in orbit. Already orbiting something (" + fig.Orbiting.Name + ")");
			return;
		}

		Dictionary<Civilization, FleetIconGalaxy> 	orbiters = null;
		if (!orbitingTracking.TryGetValue(orbiting, out orbiters))
		{
			orbiters = new Dictionary<Civilization, FleetIconGalaxy>();
			orbitingTracking.Add(orbiting, orbiters);
		}

		// Check if others are formerly orbiting
		FleetIconGalaxy fig_test = null;
		if (orbiters.TryGetValue(fig.Owner, out fig_test))
		{
			ReportWarning(fig, "Unable to place in orbit. Other fleet icon already orbiting this node (" + orbiting.Name + ")");
			return;
		}

		// Place in Orbit!
		orbiters.Add(fig.Owner, fig);
		fig.orbiting = orbiting;
	}

	/// <summary>
	/// Removes the entry only when the table holds this exact icon for its owner and node; any
	/// mismatch warns and leaves everything unchanged.
	/// </summary>
	void RemoveOrbitingIcon(FleetIconGalaxy fig)
	{
		Dictionary<Civilization, FleetIconGalaxy> orbiters = null; 

		// Check we have Tracking
		if (fig.Orbiting == null)
		{
			ReportWarning(fig, "Unable to remove FleetIconGalaxy from orbiting tracking. Seems that is not orbiting anything.");
			return;
		}
		if (!orbitingTracking.TryGetValue(fig.Orbiting, out orbiters))
		{
			ReportWarning(fig, "Unable to remove FleetIconGalaxy from orbiting tracking. Seems that is not there.");
			return;
		}

		// Check is ok, action!
		FleetIconGalaxy figTracked = null;
		if (!orbiters.TryGetValue(fig.Owner, out figTracked))
		{
			ReportWarning(fig, "Unable to remove FleetIconGalaxy from orbiting tracking. Seems that is not there.");
			return;
		}
		if (figTracked != fig)
		{
			ReportWarning(fig, "Unable to remove FleetIconGalaxy. Tracked icon is different to this one."); 
			return;
		}

		orbiters.Remove(fig.Owner);
		if (orbiters.Count == 0)
		{	
			// fig.Orbiting is the lookup key here, so fig.orbiting is cleared only after this.
			orbitingTracking.Remove(fig.Orbiting);
		}

		fig.orbiting = null;
	}

	FleetIconGalaxy AcquireTransitingIcon(Civilization owner)
	{
		return null;
	}

	#endregion

	#region helpers

	/// <summary>
	/// The icon drawn as selected, and the particular fleet on it that was chosen; a shared icon
	/// needs both.
	/// </summary>
	FleetIconGalaxy selectedFleetIcon;
	VisualFleet 	 focusedFleet;

	public void ChangeGalaxyFleetIconsZoomVisibility(bool isVisibleNow) 
	{
		isVisibleByZoom = isVisibleNow;
		
		// The bool cast is Unity's liveness test, so a destroyed selected icon counts as no
		// selection.
		if ((bool)selectedFleetIcon)
		{
			if (isVisibleByZoom)
			{
				DoShowReachableTargets(focusedFleet);
			}
			else
			{
				DoHideReachableTargets();
				HideEstimatedTravelPath();
			}
		}
	}

	void ReportWarning(VisualFleet fleet, string report)
	{
		// Every warning is prefixed with the current turn number for ordering in the log.
		string str = "T" + Client.GetUniverse().turn + ": (GalaxyFleetsManager) ";
		if (fleet != null)
		{
			str += "(Fleet " + fleet.ID + ") ";
		}
		Debug.LogWarning(str + ">> " + report);
	}

	void ReportWarning(FleetIconGalaxy fig, string report)
	{
		string str = "T" + Client.GetUniverse().turn + ": (GalaxyFleetsManager) ";
		if (fig != null)
		{
			str += "(" + fig.ToString() + ") ";
		}
		Debug.LogWarning(str + ">> " + report);
	}

	void ReportWarning(string report)
	{
		string str = "T" + Client.GetUniverse().turn + ": (GalaxyFleetsManager) ";
		Debug.LogWarning(str + ">> " + report);
	}

	public void ReportAnimationBegin(VisualFleet fleet)
	{
		// The lock is released only by ReportAnimationEnd with the same fleet ID.
		fleetsManager.LockLastFleetChange(fleet.ID);
	}

	public void ReportAnimationEnd(VisualFleet fleet)
	{
		fleetsManager.UnlockLastFleetChange(fleet.ID);
	}

	void RemoveFleetIconSelection()
	{
		// First time an icon is selected return
		if (selectedFleetIcon == null)
			return;

		selectedFleetIcon.mustDrawSelection = false;
		HideEstimatedTravelPath();
		focusedFleet = null;
		selectedFleetIcon = null;

		DoHideReachableTargets();
	}	

	void SelectFleetIcon(VisualFleet fleetToSelect)
	{
		if (fleetToSelect == null)
		{
			ReportWarning("Trying to select a null fleet.");
			return;
		}

		FleetIconGalaxy iconSelected = GetFleetIcon(fleetToSelect);
		if (iconSelected == null)
		{
			ReportWarning(fleetToSelect, "Trying to select a fleet that is not tracked in the system");
			return;
		}

		// Asignation logic
		bool newIcon = (selectedFleetIcon == iconSelected);
		bool newFleet = (focusedFleet == fleetToSelect);
		if (selectedFleetIcon != null && !newIcon)
		{
			selectedFleetIcon.mustDrawSelection = false;
		}

		// Ok, asign
		selectedFleetIcon = iconSelected;
		focusedFleet = fleetToSelect;
		selectedFleetIcon.mustDrawSelection = true;

		// Show Reachable Targets
		if (isVisibleByZoom)
		{
			DoShowReachableTargets(focusedFleet);
			if (!newIcon || !newFleet)
				selectedFleetIcon.RefreshSplittingUI(focusedFleet);
		}
	}

	public void OnMessage(Message message)
	{
		// A nested-icon message with a null fleet clears the selection; a UI focus message always
		// goes to SelectFleetIcon, which warns on null.
		if (message.IsType<MessageNestedIconSelected>())
		{
			MessageNestedIconSelected msg = message as MessageNestedIconSelected;
			if (msg.fleetToSelect == null)
			{
				RemoveFleetIconSelection(); 
			}
			else
			{
				SelectFleetIcon(msg.fleetToSelect);
			}
		}
		else if (message.IsType<MessageUIFleetFocused>())
		{
			MessageUIFleetFocused msg = message as MessageUIFleetFocused;
			SelectFleetIcon(msg.focusedFleet);
		}
	}

	public GalaxyTargeteable CheckFleetIconCursorOver()
	{
		if (!isVisibleByZoom)
		{
			return null;
		}

		Vector3 inputPos = GameInput.Get().GetInputPosition();
		// Input positions count y from the bottom of the screen, while GUI rectangles count it
		// from the top; the first icon in list order that contains the point wins.
		inputPos.y = Screen.height - inputPos.y ;

		// try hit in any fleet icon
		foreach (FleetIconGalaxy fig in fleetIcons)
		{	
			Rect r = fig.GetCollisionArea();
			if (r.Contains(inputPos))
			{
				return fig.GetComponent<GalaxyTargeteable>();
			}
		}

		// Not hit! 
		return null;
	}
	
	/// <summary>
	/// When the target fails AnySelectedFleetCanTravelTo, only an active hyperspace flux produces a
	/// popup. Direct travel issues the move with the current split data and a rally-point action.
	/// Otherwise VerifyTravel explains the failure, with popups for a locked wormhole and for a
	/// border or ship blockade; other results show nothing.
	/// </summary>
	public void TryMoveFleetsToDestiny(NavigationNode navTarget)
	{	
		if (navTarget == null)
			return;

		// If not something to handle it..forget it!
		if (!AnySelectedFleetCanTravelTo(navTarget))
		{
			if (Client.GetUniverse().isHyperspaceFluxActive())
			{
				UIManager.Get().ShowPopup(
					Localization.Get().GetText("HYPERSPACE_FLUX_TITLE"),
					Localization.Get().GetText("HYPERSPACE_FLUX_DESCRIPTION"),
					"assets/popup_headers/hyperspace_flux.png",
					string.Empty,
					new ButtonData("POPUP_DONE_BUTTON", "Done"));
			}
			return;
		}

		// Ok. The ONLY fleet we have selected (multifleet is deprecated) can travel to this node. Lets roll..
		List<ShipInfo> splittingData = UIManager.Get().GetState<UIStateGalaxy>().GetSplitData();

		if (focusedFleet.CanTravelTo(navTarget))
		{				
			focusedFleet.DoTurnActionMove(navTarget, splittingData); 
			// Inform server, we use server info to green/red if it's blocked or not
			Client.Send(new ActionRallyPoint(focusedFleet.Owner.ID, navTarget.ID, true));
		}
		else
		{		
			Civilization 	  blockingCiv = null;		
			PathResult result = focusedFleet.VerifyTravel(navTarget, out blockingCiv);
			if (result == PathResult.BlockedByAdvancedWarpgate)
			{
				UIManager.Get().ShowPopup(
					Localization.Get().GetText("LOCKED_WORMHOLE_POPUP_TITLE"),
					Localization.Get().GetText("LOCKED_WORMHOLE_POPUP_DESCRIPTION"),
					"assets/popup_headers/unstable_wormhole.png",
					string.Empty,
					new ButtonData("POPUP_DONE_BUTTON", "Done"));
			}
			else if (result == PathResult.BlockedByBorder || result == PathResult.BlockedByShips)
			{
				string visa = Localization.Get().GetText(new OpenBorders().GetDealItemName());
				UIManager.Get().ShowPopup(
					Localization.Get().GetText("LOCKED_BLOCKADED_POPUP_TITLE"),
					Localization.Format("LOCKED_BLOCKADED_POPUP_DESCRIPTION", blockingCiv.Name, visa),
					"assets/popup_headers/blocked_wormhole.png",
					string.Empty,
					new ButtonData("POPUP_DONE_BUTTON", "Done"));
			}
		}
	}

	/// <summary>
	/// False for a null target, no selection, the fleet's own system root, or a foreign fleet. True
	/// for direct travel, or for a target star with any neighbour explored by the owner; this is
	/// looser than CanTravelTo, so TryMoveFleetsToDestiny can still end in a blockade popup.
	/// </summary>
	public bool AnySelectedFleetCanTravelTo(NavigationNode navTarget)
	{	
		if (navTarget == null)
			return false;

		if (!IsAnyFleetSelected())
			return false;

		// Is the same place the fleet is?, return to source!
		NavigationNode navOrigin = focusedFleet.GetStarSystemNode();
		if (navOrigin != null && navOrigin.Root == navTarget) 
			return false;

		// Foreign fleets?
		if (focusedFleet.Owner.ID != Client.GetLocalCivilizationID())
			return false;

		// Can directly move?
		if  (focusedFleet.CanTravelTo(navTarget))
			return true;

		// Actually may not be a route direct..but may be movable!
		if (navTarget is Star)
		{
			foreach (Star s in ((Star)navTarget).GetNeighbouringStars())
			{
				if (s.WasExploredBy(focusedFleet.Owner))
				{
					return true;
				}
			}
		}

		// Ok..we can't..
		return false;
	}

	public void DoShowReachableTargets(VisualFleet trackedFleets)
	{
		// Hack to prevent show reachable units bug with jump gates.
		if (galaxyView.IsPicking(StageGalaxyView.State.PickToTravelJumpGate))
			return;

		// Destinations collapse to their Root unless they are anomalies, so nodes sharing a root
		// become one entry; the fleet's own system node is then removed.
		NavigationNode nodeStart = trackedFleets.GetStarSystemNode();
		List<NavigationNode> lstAllowedDest = FleetHelper.GetAllPossibleDestinations(trackedFleets.Fleet)
			.Select(n => { return (n is Anomaly) ? n : n.Root ; })
			.Distinct()
			.ToList();

		lstAllowedDest.Remove(nodeStart);
		GalaxyUtils.ShowReachableTargets(trackedFleets, lstAllowedDest);
	}

	public void DoHideReachableTargets()
	{
		// Fast and dirty...hide every object
		GalaxyUtils.HideReachableTargets(galaxyView.nodes);
	}

	public bool IsAnyFleetSelected()
	{
		return selectedFleetIcon != null;
	}

	/// <summary>
	/// Requires a local, selected fleet, a node other than the one it orbits, and a non-empty
	/// split; the estimate uses the slowest selected ship's speed.
	/// </summary>
	public void ShowEstimatedTravelPath(NavigationNode navNode)
	{
		if (focusedFleet == null || navNode == null)
			return;

		// Are you in the same destination?
		if (navNode == focusedFleet.Orbiting)
			return;

		// Are you dumb?
		if (focusedFleet.Owner.ID != Client.GetLocalCivilizationID())
			return;

		// We shouere able to travel with this selection!
		List<ShipInfo> splitData = UIManager.Get().GetState<UIStateGalaxy>().GetSplitData();
		if (splitData.Count == 0)
			return;

		// Ok..calc path
		float minSpeed = GalaxyUtils.GetMinTravelSpeed(splitData);

		FleetIconGalaxy fig = GetValidFleetIcon(focusedFleet);
		fig.ShowEstimatedTravelPath(focusedFleet, navNode, minSpeed);
	}

	public void HideEstimatedTravelPath()
	{
		if (selectedFleetIcon != null)
			selectedFleetIcon.HideEstimatedTravelPath();
	}

	#endregion
}
