/*
 * Keeps one 3D icon per fleet group on the galaxy view, in step with fleet events from the
 * VisualFleetsManager on the same GameObject, and handles selection, hover comparisons, reticles
 * and move orders for those icons. The fleet callbacks all go through SafeAddTracking and
 * SafeRemoveTracking, which keep visualFleets (fleet to icon) in step with each icon's tracked
 * fleets. Icons parked at a node are also indexed in orbiters, one icon per civilization per node,
 * so fleets of one civilization that reach the same node are merged into a shared icon and split
 * apart again when one of them leaves. Selection state lives in selectedFleetIcon and
 * focusedFleet, which are set together in SelectFleetIcon and cleared together in
 * RemoveFleetIconSelection. Icon radar visibility is recomputed from the tracked fleets, and show,
 * hide, change and move events are broadcast as MessageFleetIconVisibilityChanged.
 */
using UnityEngine;
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Civilizations;
using Backend.Tutorials;
using System.Collections;
using System.Collections.Generic;
using System;

/**
 * This class is responsible for managing everything related to the fleet icons
 * on the star system view.
 * It also controls the tracking on any selected fleet.
 * 
 * On messages received:
 *   UIFleetFocused: Try to select a fleet icon for the provided focusedFleet.
 *   
 */
public class StarSystemFleetsManager : MonoBehaviour, IFleetManagerListener, IMessageReceiver, IParkingProvider
{
	/// <summary>
	/// Prefab cloned by GenerateFleetIcon for every new icon; it must carry FleetIconCommon and
	/// FleetIconStarSystem2 components.
	/// </summary>
	public FleetIconStarSystem2 fleetIconPrefab3D;
	public StageGalaxyView galaxyView;
	/// <summary>
	/// Tuning values for orbit radii, arc range and zoom scaling, read by GetOrbitingRadius,
	/// GetOrbitingPosition and GetOrbitingArcFixedPos.
	/// </summary>
	public FleetIconSettings fleetIconSetup;
	/// <summary>
	/// Queried by IsPixelPerfectVisible to tell whether a world position lies inside radar
	/// coverage.
	/// </summary>
	public RadarVisibilityGrid visibilityGrid;
	
	/// <summary>
	/// Source of the fleet callbacks; taken from the same GameObject in Awake, and also asked to
	/// lock and unlock fleet changes while icons animate.
	/// </summary>
	private VisualFleetsManager fleetsManager;
	private Reporter report = new Reporter("StarSystemFleets");
	/// <summary>
	/// Maps each tracked fleet to the icon that draws it. Several fleets can map to the same icon
	/// when they were merged in orbit, so the values can repeat and must be deduplicated before
	/// per-icon work.
	/// </summary>
	private Dictionary<VisualFleet, FleetIconStarSystem2> visualFleets = new Dictionary<VisualFleet, FleetIconStarSystem2>();
	/// <summary>
	/// Per navigation node, the icons parked there, at most one per civilization. A node's entry is
	/// created on first arrival and removed by RemoveOrbiterTracking when its last orbiter leaves.
	/// </summary>
	private Dictionary<NavigationNode, OrbitingIcons> orbiters = new Dictionary<NavigationNode, OrbitingIcons>();
	
	/// <summary>
	/// Parent object for all icons, created in Awake under the galaxy view so the icons follow its
	/// transform.
	/// </summary>
	private GameObject iconsContainer;
	/// <summary>
	/// When set by a guided tutorial message, SelectFleetIcon ignores every fleet except this one.
	/// </summary>
	private VisualFleet selectableFleetByTutorial = null;
	/// <summary>
	/// Icon currently selected; it pairs with focusedFleet, which says which of the icon's tracked
	/// fleets is in focus.
	/// </summary>
	private FleetIconStarSystem2 selectedFleetIcon = null;
	public VisualFleet focusedFleet = null;
	/// <summary>
	/// Last value passed to ChangeStarSystemFleetIconsZoomvisibility; new icons copy it, and the
	/// selection UI and travel path are shown only while it is true.
	/// </summary>
	private bool isVisibleByZoom = false;
	/// <summary>
	/// Icons whose tutorial highlight is running, kept so the highlight can be stopped on each of
	/// them later.
	/// </summary>
	private List<FleetIconStarSystem2> guidedTutorialHighlights = new List<FleetIconStarSystem2>();
	/// <summary>
	/// Icons showing an attack reticle. Several handlers check this set to cancel attack picking
	/// when a targeted icon moves, is destroyed or changes visibility.
	/// </summary>
	HashSet<FleetIconStarSystem2> reticlesShown = new HashSet<FleetIconStarSystem2>();

    /// <summary>
    /// Lazily yields the icon of each tracked fleet, so an icon shared by merged fleets appears
    /// once per fleet.
    /// </summary>
    public IEnumerable<FleetIconStarSystem2> GetVisualFleetIcons()
    {
        foreach (FleetIconStarSystem2 f in visualFleets.Values)
            yield return f;
    }

    /// <summary>
    /// Returns a snapshot set of the distinct icons, so callers can loop over it while the
    /// dictionary changes and each icon is visited once.
    /// </summary>
    public IEnumerable<FleetIconStarSystem2> GetIconsStarSystem()
    {
        return new HashSet<FleetIconStarSystem2>(visualFleets.Values);
    }

    public VisualFleet FocusedFleet { get { return focusedFleet; } }

	/// <summary>
	/// Registers as listener of the VisualFleetsManager if one exists on this GameObject, then
	/// creates the icon container. galaxyView must already be assigned, because the container is
	/// parented to its transform.
	/// </summary>
	public void Awake()
	{
		fleetsManager = GetComponent<VisualFleetsManager>();
		if (fleetsManager != null)
			fleetsManager.RegisterListener(this);
		
		if (iconsContainer == null)
		{
			iconsContainer = new GameObject("StarSystemFleetIcons");
			iconsContainer.transform.SetParent(galaxyView.transform);
			iconsContainer.transform.localPosition = Vector3.zero;
		}
    }

    /// <summary>
    /// Subscribes to client messages and to both hub sinks. MessageOnFleetChanged goes through the
    /// late sink, so it is handled after observers on the regular sink. Each registration must have
    /// a matching call in OnDisable.
    /// </summary>
    public void OnEnable()
	{
        var hub = VelnotoGame.Get();
        Client.Get().RegisterMessageObserver<MessageOnFleetSplitData>(this);
        Client.Get().RegisterMessageObserver<MessageUIFleetFocused>(this);
        Client.Get().RegisterMessageObserver<MessageOnPlayerTurnEnded>(this);
        Client.Get().RegisterMessageObserver<MessageOnFleetActionTravelBlackHole>(this);
        Client.Get().RegisterMessageObserver<MessageOnFleetActionTravelAntaranPortal>(this);
        hub.MsgSink.RegisterObserver<MessageNestedIconSelected>(this);
		hub.MsgSink.RegisterObserver<MessageSelectedShipsChanged>(this);
        hub.MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
		hub.LateMsgSink.RegisterObserver<MessageOnFleetChanged>(this);
	}

	/// <summary>
	/// Undoes every subscription made in OnEnable. Only the hub unregistrations are guarded against
	/// a missing hub; the client calls run in every case.
	/// </summary>
	public void OnDisable()
	{
        var hub = VelnotoGame.Get();
        if (hub != null)
        {
			hub.MsgSink.UnregisterObserver<MessageNestedIconSelected>(this);
			hub.MsgSink.UnregisterObserver<MessageSelectedShipsChanged>(this);
			hub.MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
			hub.LateMsgSink.UnregisterObserver<MessageOnFleetChanged>(this);
		}
        Client.Get().UnregisterMessageObserver<MessageOnFleetSplitData>(this);
        Client.Get().UnregisterMessageObserver<MessageUIFleetFocused>(this);
        Client.Get().UnregisterMessageObserver<MessageOnPlayerTurnEnded>(this);
        Client.Get().UnregisterMessageObserver<MessageOnFleetActionTravelBlackHole>(this);
        Client.Get().UnregisterMessageObserver<MessageOnFleetActionTravelAntaranPortal>(this);
    }

	/// <summary>
	/// Returns the icon drawing the given fleet, or null when the fleet is null or not tracked
	/// here.
	/// </summary>
	public FleetIconStarSystem2 GetFleetIcon(VisualFleet fleet)
	{
		if (fleet == null)
			return null;
		
		FleetIconStarSystem2 fiss = null;
		if (!visualFleets.TryGetValue(fleet, out fiss))
		{
			// Fleet was already tracked by a mergedInto fleet.
			return null;
		}
		
		return fiss;
	}

	/// <summary>
	/// Like GetFleetIcon but logs a warning when the fleet has no icon or a null icon. The fleet
	/// must not be null, since it is used directly as a dictionary key and no guard comes first.
	/// </summary>
	public FleetIconStarSystem2 GetValidFleetIcon(VisualFleet fleet)
	{
		FleetIconStarSystem2 validFleetIcon = null;
		if (!visualFleets.TryGetValue(fleet, out validFleetIcon))
		{
			Debug.LogWarning("VisualFleetsManager->DeriveFleetChangedMessage: visualFleets[msg.FocusedFleet] is not a valid key: " + fleet.ToString());
			return null;
		}
		
		if (validFleetIcon == null)
		{
			Debug.LogWarning("VisualFleetsManager->DeriveFleetChangedMessage: visualFleets[msg.FocusedFleet] is null");
			return null;
		}
		
		return validFleetIcon;
	}

	/// <summary>
	/// Copies the keys first, because RemoveFleetTracking removes entries from visualFleets and a
	/// dictionary cannot be changed while it is being enumerated.
	/// </summary>
	public void RemoveAllFleetsTracking()
	{
		var allFleets = new List<VisualFleet>(visualFleets.Keys);
		// All fleets was destroyed. For this reason we need to submit the
		// LostInCombat destory reason because all fleets where removed in
		// combat.
		foreach (var fleet in allFleets)
		{
			RemoveFleetTracking(fleet, Fleet.DestroyReason.LostInCombat);
		}
	}

	/// <summary>
	/// Number of civilizations with an icon parked at the node, since OrbitingIcons holds at most
	/// one icon per civilization; 0 when nobody orbits there.
	/// </summary>
	public int GetNumOrbitingFleets(NavigationNode node)
	{
		OrbitingIcons orbitingIcons = null;
		if (orbiters.TryGetValue(node, out orbitingIcons))
		{
			return orbitingIcons.Count;
		}

		return 0;
	}

	/// <summary>
	/// Radius of the parking ring around a node. A warpgate with a settlement uses a fixed radius.
	/// A warpgate without one and with 0 or 1 orbiters returns 0, which puts the icon at the gate's
	/// centre. Other nodes are cast to CelestialBody and use the body's own radius.
	/// </summary>
	public float GetOrbitingRadius(NavigationNode node)
	{
		float radius = 0;

		Warpgate warpgate = node as Warpgate;
		if (warpgate != null)
		{
			StageGalaxyView stageGalaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
			VisualNodeData nodeData = stageGalaxyView.galaxyManager.Get<VisualNodeData>(node.ID);
			if (nodeData != null && nodeData.HasSettlement())
			{
				radius = fleetIconSetup.warpgateParkingRadiusWithSettlement;
			}
			else
			{
				// With more than one civilization parked, the ring grows by one step per
				// civilization and shrinks with zoom. Example: min 2, step 0.5, 3 civs, zoom 1,
				// factor 0.5 gives 2 + 1.5 - 0.5 = 3.
				int numOrbitingFleets = GetNumOrbitingFleets(node);
				if (numOrbitingFleets > 1)
				{
					GalaxyCamera galaxyCamera = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
					float distFactor = fleetIconSetup.scaleFactorByZoomMultiplier;
					float parkingRadiusMin = fleetIconSetup.warpgateParkingRadiusMin;
					float parkingRadiusStep = fleetIconSetup.warpgateParkingRadiusStep;
					radius = parkingRadiusMin + (parkingRadiusStep * numOrbitingFleets) - (galaxyCamera.zoom * distFactor);
				}
			}
		}
		else
		{
			CelestialBody body = node as CelestialBody;
			radius = body.GetRadius();
		}
		
		return radius;
	}

	/// <summary>
	/// Called when a fleet starts to move. If its icon also tracks other fleets, the mover gets its
	/// own new icon placed in orbit at its travel source, and the old icon keeps the rest.
	/// Otherwise the same icon travels and is taken out of the node's orbit list. Returns the icon
	/// that will animate the move.
	/// </summary>
	private FleetIconStarSystem2 CheckFleetSplitting(VisualFleet fleet)
	{
		FleetIconStarSystem2 fleetIconA = null;
		FleetIconStarSystem2 fleetIconB = GetValidFleetIcon(fleet);
		if (fleetIconB.Common.TrackedFleets.Count > 1)
		{	
			// Checked before SafeRemoveTracking, because removing the focused fleet clears the
			// selection and focusedFleet with it.
			bool shouldReselectOnFinish = (focusedFleet == fleet);
			
			SafeRemoveTracking(fleetIconB, fleet);
			fleetIconA = GenerateFleetIcon(fleet);
			SafeAddTracking(fleetIconA, fleet);

			// The original FleetIconA was move, inform him about that.
			fleetIconB.Orbiter.ChangedBySplitting();
			fleetIconB.Common.AnimateSpawning();

			// The new icon starts at the source node so the move animation begins from the shared
			// orbit spot.
			fleetIconA.Orbiter.PlaceInOrbit(fleet.TravelSource);

			// Both icons apply visibility without effects: the new one from the moving fleet, the
			// old one from its first remaining fleet.
			ChangeFleetIconVisibility(fleetIconA, fleet.IsVisible(), true);
			ChangeFleetIconVisibility(fleetIconB, fleetIconB.FirstTrackedFleet.IsVisible(), true);

			if (shouldReselectOnFinish)
				fleet.RequestSelection(true);
		}
		else
		{
			fleetIconA = fleetIconB;

			// Cleanup all previous tracking until the moment we have split.
			// There is no need to wait for split finish animation.
			if (fleetIconA.IsOrbiting())
			{
				// This fleet has been moving to this orbit recently.
				// It is no longer traveling so no feed to his orbiting icon.
				RemoveOrbiterTracking(fleetIconA.GetComponent<FleetIconOrbiter>());
			}
		}
		
		return fleetIconA;
	}

    /// <summary>
    /// Thin wrapper so every radar visibility change goes through the icon's SetVisibilityByRadar;
    /// skipFx suppresses the show and hide effects.
    /// </summary>
    private void ChangeFleetIconVisibility(FleetIconStarSystem2 fleetIcon, bool isVisible, bool skipFx = false)
    {
		fleetIcon.SetVisibilityByRadar(isVisible, skipFx);
    }
    /// <summary>
    /// Callback from an icon once its visibility has changed. Hiding the selected icon drops the
    /// selection. Show is broadcast only when the icon still tracks a fleet, while Hide is
    /// broadcast in every case.
    /// </summary>
    public void OnFleetIconVisibilityChanged(FleetIconStarSystem2 fleetIcon, bool isVisible)
    {
        if(!isVisible && selectedFleetIcon == fleetIcon) RemoveFleetIconSelection();
        if (isVisible) {
			if(fleetIcon.TrackedFleets.Count > 0) VelnotoGame.Get().MsgSink.Dispatch(new MessageFleetIconVisibilityChanged(fleetIcon, MessageFleetIconVisibilityChanged.ChangeType.Show));
		} else VelnotoGame.Get().MsgSink.Dispatch(new MessageFleetIconVisibilityChanged(fleetIcon, MessageFleetIconVisibilityChanged.ChangeType.Hide));
    }

    /// <summary>
    /// Called once a fleet has taken orbit. If the fleet's icon is already the civilization's
    /// orbiter at that node, nothing changes. If no icon of that civilization is parked there, the
    /// fleet's icon takes the slot. Otherwise the fleet is moved onto the parked icon, which merges
    /// the two groups.
    /// </summary>
    private void CheckFleetMerging(VisualFleet fleet)
	{
		// Here, a fleet is simply orbiting. This is only to CheckForMerging.
		FleetIconStarSystem2 iconToOrbit = GetValidFleetIcon(fleet);
		// Looks up the icon that the fleet's owner already keeps at the node the fleet now orbits.
		FleetIconStarSystem2 orbitingIcon = GetOrbitingIcon(fleet.Orbiting, fleet.Owner);

		// Check if the orbit position is ours... no merging
		if (orbitingIcon == iconToOrbit)
			return;

		// Checked before tracking changes, because SafeRemoveTracking clears the selection when it
		// removes the focused fleet.
		bool shouldReselectOnFinish = (focusedFleet == fleet);

		if (orbitingIcon == null)
		{
			// Ups. There are not fleet orbiting the same destiny for this civ.
			// So... place the fleet in orbit.
			iconToOrbit.Orbiter.RebuildPathDrawers();
			PlaceIconInOrbit(iconToOrbit, fleet.Orbiting);
			iconToOrbit.PrepareAnimation(FleetIconCommon.AnimationState.Orbit);
		}
		else
		{
			// Visibility of both icons is read before the move, since the arriving icon may be
			// destroyed once it loses its last fleet.
			bool visibleByRadar0 = iconToOrbit.Common.VisibleByRadar;
			bool visibleByRadar1 = orbitingIcon.Common.VisibleByRadar;
			bool pixelPerfect0 = iconToOrbit.Common.InsidePixelRadar;
			bool pixelPerfect1 = orbitingIcon.Common.InsidePixelRadar;

			SafeRemoveTracking(iconToOrbit, fleet, true);
			SafeAddTracking(orbitingIcon, fleet);

			// The merged icon is visible if either icon was, by radar and by pixel-perfect check
			// alike; effects are skipped so the merge does not blink.
			ChangeFleetIconVisibility(orbitingIcon, visibleByRadar0 || visibleByRadar1, true);
			orbitingIcon.Common.DoVisibleByPixelPerfect(pixelPerfect0 || pixelPerfect1);
		}

		// The node's entry exists here in both branches: PlaceIconInOrbit creates it, or the
		// parked icon was found in it.
		orbiters[fleet.Orbiting].RefreshOrbitPositions();
		
		if (shouldReselectOnFinish)
			fleet.RequestSelection(true);
    }

	/// <summary>
	/// Starts tracking a newly added fleet. A fleet created in orbit joins its civilization's icon
	/// at that node, or gets a new orbiting icon. A fleet created in transit gets its own icon,
	/// whose move animation is prepared and finished at once so it appears in place without
	/// animating.
	/// </summary>
	private void AddFleetTracking(VisualFleet f)
	{
		if (f.IsOrbiting())
		{
			FleetIconStarSystem2 fissOrbiting = GetOrbitingIcon(f.Orbiting, f.Owner);
			bool existTracking = fissOrbiting != null;
			if (fissOrbiting == null)
				fissOrbiting = AcquireOrbitingIcon(f);

			SafeAddTracking(fissOrbiting, f);
			fissOrbiting.PrepareAnimation(FleetIconCommon.AnimationState.Orbit);
			orbiters[f.Orbiting].RefreshOrbitPositions();

			// If this orbiting icon has any tracking, it should keep his previus status.
			ChangeFleetIconVisibility(fissOrbiting, existTracking ? fissOrbiting.Common.VisibleByRadar : f.IsVisible(), existTracking);
		}
		else
		{
			FleetIconStarSystem2 fissMove = GenerateFleetIcon(f);
			SafeAddTracking(fissMove, f);
			fissMove.PrepareAnimation(FleetIconCommon.AnimationState.Move);
			fissMove.FinishAnimation();
			ChangeFleetIconVisibility(fissMove, f.IsVisible());
		}
	}

	/// <summary>
	/// Drops the selection when the removed fleet is the focused one on the selected icon, then
	/// detaches the fleet. This compares focusedFleet.ID, so focusedFleet must be set whenever the
	/// fleet's icon is the selected one.
	/// </summary>
	private void RemoveFleetTracking(VisualFleet fleet, Fleet.DestroyReason destroyReason)
	{
		FleetIconStarSystem2 fissIcon = GetValidFleetIcon(fleet);

		if (fissIcon == selectedFleetIcon && fleet.ID == focusedFleet.ID)
			RemoveFleetIconSelection();

		SafeRemoveTracking(fissIcon, fleet);
	}
	
	/// <summary>
	/// Detaches a fleet from an icon and from visualFleets. If the icon ends up with no fleets, a
	/// Hide is sent when the fleet was visible, the icon leaves its orbit, and it is destroyed when
	/// canDestroy is true, in which case null is returned. An icon that keeps fleets has its
	/// visibility recomputed and a Changed event sent, and its GameObject is returned.
	/// </summary>
	private GameObject SafeRemoveTracking(FleetIconStarSystem2 fiss, VisualFleet fleetToRemove, bool mergeReason = false, bool canDestroy = true)
    {
		// Removing the focused fleet drops the whole selection; if the selected icon only loses
		// another fleet, its splitting UI is refreshed to show the smaller group.
		if (focusedFleet != null && fleetToRemove.ID == focusedFleet.ID)
		{
			RemoveFleetIconSelection();
		} 
		else if (selectedFleetIcon != null && selectedFleetIcon == fiss)
		{
			selectedFleetIcon.RefreshSplittingUI();
		}

		FleetIconCommon common = fiss.GetComponent<FleetIconCommon>();
		// The path is reset before the fleet is removed, so the icon will not go on drawing the
		// departed fleet's route.
		common.ResetPath();
		common.RemoveTracking(fleetToRemove);
		visualFleets.Remove(fleetToRemove);
			
		if (common.TrackedFleets.Count == 0)
		{
			if (fleetToRemove.IsVisible())
				VelnotoGame.Get().MsgSink.Dispatch(new MessageFleetIconVisibilityChanged(fiss, MessageFleetIconVisibilityChanged.ChangeType.Hide));

			if (fiss.IsOrbiting())
				RemoveOrbiterTracking(fiss.GetComponent<FleetIconOrbiter>());
			
			if (canDestroy)
			{
				Destroy(fiss.gameObject);
				return null;
            }
        }
		else
		{
			RefreshFleetIconVisibility(fiss);
			VelnotoGame.Get().MsgSink.Dispatch(new MessageFleetIconVisibilityChanged(fiss, MessageFleetIconVisibilityChanged.ChangeType.Changed));
        }
		
		return fiss.gameObject;
	}
	
	/// <summary>
	/// Attaches a fleet to an icon and records it in visualFleets. A fleet that is already a key
	/// there is logged and left unchanged in the dictionary, and the rest of the method is skipped.
	/// Otherwise visibility is recomputed, and a visible fleet gets the blink effect and a Changed
	/// event.
	/// </summary>
	private void SafeAddTracking(FleetIconStarSystem2 fiss, VisualFleet fleetToAdd)
	{
		FleetIconCommon common = fiss.GetComponent<FleetIconCommon>();
		common.AddTracking(fleetToAdd);
		if (visualFleets.ContainsKey(fleetToAdd))
		{
			Debug.LogWarning("That fleet is already tracked." + fleetToAdd.ToString());
			return;
		}
		visualFleets[fleetToAdd] = fiss;
		RefreshFleetIconVisibility(fiss);

		if (fleetToAdd.IsVisible())
		{
			common.SetupFXBlinkVisibility(true);
			VelnotoGame.Get().MsgSink.Dispatch(new MessageFleetIconVisibilityChanged(fiss, MessageFleetIconVisibilityChanged.ChangeType.Changed));
        }
    }

    /// <summary>
    /// True when the civilization has an icon parked at the node.
    /// </summary>
    private bool ExistOrbitingIcon(NavigationNode node, Civilization owner)
    {
		OrbitingIcons orbitingIcons = null;
		if (orbiters.TryGetValue(node, out orbitingIcons))
		{
			FleetIconOrbiter existOrbiter = orbitingIcons.GetByCivilization(owner);
			if (existOrbiter != null)
				return true;
		}
		return false;
    }

	/// <summary>
	/// The civilization's parked icon at the node, or null when the node has no orbiters or none
	/// from that civilization.
	/// </summary>
	private FleetIconStarSystem2 GetOrbitingIcon(NavigationNode node, Civilization owner)
	{
		OrbitingIcons orbitingIcons = null;
		if (orbiters.TryGetValue(node, out orbitingIcons))
		{
			FleetIconOrbiter existOrbiter = orbitingIcons.GetByCivilization(owner);
			if (existOrbiter != null)
				return existOrbiter.GetComponent<FleetIconStarSystem2>();
		}
		return null;
	}

	/// <summary>
	/// Adds the icon to the node's orbit list, creating the list on first use. A civilization that
	/// already has an orbiter there keeps it, and the new icon is only logged.
	/// </summary>
	private void PlaceIconInOrbit(FleetIconStarSystem2 icon, NavigationNode node)
	{
		OrbitingIcons orbitingIcons = null;
		if (orbiters.TryGetValue(node, out orbitingIcons))
		{
			FleetIconOrbiter existOrbiter = orbitingIcons.GetByCivilization(icon.Owner);
			if (existOrbiter == null)
			{
				orbiters[node].Add(icon.GetComponent<FleetIconOrbiter>());
			}
			else
			{
				Debug.LogWarning("Can't place in orbit. Orbit already taken.");
			}
		}
		else
		{
			// Just create the entry for this orbit
			orbiters[node] = new OrbitingIcons();
			orbiters[node].Add(icon.GetComponent<FleetIconOrbiter>());
		}
	}

	/// <summary>
	/// Returns the civilization's icon for the node the fleet orbits. An existing parked icon is
	/// reused. Otherwise the slot is filled with arrivingGO's icon, after Reset, or with a freshly
	/// generated one. The fleet itself is not attached here; callers do that with SafeAddTracking.
	/// </summary>
	private FleetIconStarSystem2 AcquireOrbitingIcon(VisualFleet fleetOwner, GameObject arrivingGO = null)
	{
		FleetIconStarSystem2 icon = null;

		OrbitingIcons orbitingIcons = null;
		if (orbiters.TryGetValue(fleetOwner.Orbiting, out orbitingIcons))
		{
			// There are orbiting icons in this node.
			// Copy if exists.			
			FleetIconOrbiter existOrbiter = orbitingIcons.GetByCivilization(fleetOwner.Owner);
			if (existOrbiter == null)
			{
				// Define a new orbit for this civ and fleet
                if (arrivingGO != null)
                {
					icon = arrivingGO.GetComponent<FleetIconStarSystem2>();
					icon.Reset();
                } else
                {
					icon = GenerateFleetIcon(fleetOwner);
				}

				orbiters[fleetOwner.Orbiting].Add(icon.GetComponent<FleetIconOrbiter>());
            } else
            {
				icon = existOrbiter.GetComponent<FleetIconStarSystem2>(); 
			}
		}
		else
		{
			// Just create the entry for this orbit
			orbiters[fleetOwner.Orbiting] = new OrbitingIcons();

			// Define a new orbit for this civ and fleet
			if (arrivingGO != null)
			{
				icon = arrivingGO.GetComponent<FleetIconStarSystem2>();
				icon.Reset();
			}
			else
			{
				icon = GenerateFleetIcon(fleetOwner);
			}
	
			orbiters[fleetOwner.Orbiting].Add(icon.GetComponent<FleetIconOrbiter>());
		}

		return icon;
	}

	/// <summary>
	/// Takes an orbiter out of its node's list. Disabled orbiters and ones with no node are only
	/// logged. A node left empty is dropped from orbiters; otherwise the remaining icons are
	/// re-spaced.
	/// </summary>
	private void RemoveOrbiterTracking(FleetIconOrbiter orbiter)
	{
        if (!orbiter.enabled || orbiter.Orbiting == null)
        {
			Debug.LogWarning("This icon is not orbiting nothing. Can't remove at all.");
			return;
        }

		OrbitingIcons orbitingIcons = null;
		if (orbiters.TryGetValue(orbiter.Orbiting, out orbitingIcons))
		{
			orbitingIcons.Remove(orbiter);
			if (orbitingIcons.IsEmpty())
			{
				orbiters.Remove(orbiter.Orbiting);
			}
			else
			{
				orbiters[orbiter.Orbiting].RefreshOrbitPositions();
			}
		}
		else
		{
			report.Warning("This icon is orbiting something different than the one we are tracking. \nIcon orbiting: " + orbiter.Orbiting.ToString() + ". There is no icons orbiting in that node.");
		}
	}
	
	/// <summary>
	/// Lazily yields the icon of each civilization parked at the node, looked up through its
	/// orbiter's tracked fleet; an orbiter whose fleet is not in visualFleets yields null.
	/// </summary>
	public IEnumerable<FleetIconStarSystem2> GetOrbitingFleetIcons(NavigationNode node)
	{
		OrbitingIcons orbitingIcons = null;
		if (orbiters.TryGetValue(node, out orbitingIcons))
		{
            foreach (FleetIconOrbiter orbiter in orbitingIcons.AllOrbiters)
                yield return GetFleetIcon(orbiter.TrackedFleet);
        }
	}

	/// <summary>
	/// World position for a civilization's icon around a node. The node centre is flattened to y =
	/// 0 and offset along the ring at the civilization's arc angle. A radius of 0 or less returns
	/// the centre.
	/// </summary>
	public Vector3 GetOrbitingPosition(Backend.Civilizations.Civilization owner, NavigationNode node)
	{
		if (node == null)
		{
			report.Error("Ops!! Can't be null a navigation node on orbiting!!!. Returning zero position.");
			return Vector3.zero;
		}
		
		Vector3 nodePosition = GetNavNodeVisualPosition(node);
		nodePosition.y = 0;

		float orbitingRadius = GetOrbitingRadius(node);
		
		orbitingRadius = (orbitingRadius < 0) ? 0 : orbitingRadius;

		if (orbitingRadius > 0)
		{
			float radius = 0;
			// A higher zoom pulls icons closer to the node centre by zoom times
			// scaleFactorByZoomMultiplier.
			float distFactor = galaxyView.galaxyCameraController.zoom * fleetIconSetup.scaleFactorByZoomMultiplier;
			Warpgate warpgate = node as Warpgate;
			if (warpgate != null)
			{
				radius = orbitingRadius - distFactor;
			}
			else
			{
				// Planet and star radii are scaled like the rendered bodies and pushed out by the
				// base orbitARadius.
				float radiusScaled = orbitingRadius * galaxyView.setup.scalePlanets;
				radius = fleetIconSetup.orbitARadius + radiusScaled - distFactor;
			}
			
			float arc = GetOrbitingArc(owner, node);
			// Angle in degrees from orbitArcStart; sine feeds x and cosine feeds z. Example: start
			// 90 and arc 0 give 90 degrees, which is sin 1 and cos 0, so the icon sits straight
			// along +x at the ring radius.
			float arcRadians = (fleetIconSetup.orbitArcStart + arc) * Mathf.Deg2Rad;
			nodePosition.x += radius * Mathf.Sin(arcRadians);
			nodePosition.z += radius * Mathf.Cos(arcRadians);
		}
		
		return nodePosition;
	}

	/// <summary>
	/// Arc offset for the civilization at the node: 0 when the node has no orbit entry, the
	/// orbiter's own OrbitingArcStep when the civilization is parked there, and otherwise the fixed
	/// slot from GetOrbitingArcFixedPos.
	/// </summary>
	public float GetOrbitingArc(Civilization owner, NavigationNode node)
	{
		if (!orbiters.ContainsKey(node))
		{
			return 0;
		}

		FleetIconOrbiter orbiter = orbiters[node].GetByCivilization(owner);
		if (orbiter == null)
		{
			return GetOrbitingArcFixedPos(owner, node);
		}

		return orbiter.OrbitingArcStep;
	}

	/// <summary>
	/// Splits the arc range evenly among civilizations and returns this civilization's slot. With a
	/// missing node or no orbit entry, all fleet-capable civilizations share it; otherwise the
	/// civilizations parked at the node do, plus the owner. Example: start 0, end 180, 3 civs,
	/// index 2 gives 180 / 3 * 2 = 120.
	/// </summary>
	public float GetOrbitingArcFixedPos(Civilization owner, NavigationNode node)
	{
		List<Civilization> civs;
        if (node == null || !orbiters.ContainsKey(node))
        {
            civs = GalaxyUtils.GetFleetCapableCivilizations(owner.universe);
        }
        else
        {
            // Civs returns a new list, so adding the owner here leaves the node's own dictionary
            // untouched.
            civs = orbiters[node].Civs;
            if (orbiters[node].GetByCivilization(owner) == null) civs.Add(owner);
		}

		int numFp100Civs = civs.Count;
		int myCivIndex100 = GalaxyUtils.GetFixedCivilizationOrbitIndex(owner, civs);
		float fp100 = (fleetIconSetup.orbitArcEnd - fleetIconSetup.orbitArcStart) / numFp100Civs * myCivIndex100;

		return fp100;
	}
	
	/// <summary>
	/// Turns the backend node position into view space with Utils.Vec3ToInvVector3 and scales it by
	/// Universe.scale.
	/// </summary>
	public Vector3 GetNavNodeVisualPosition(NavigationNode node)
	{
		return Utils.Vec3ToInvVector3(node.Position) * Universe.scale;
	}

	public void OnFleetAdded(VisualFleet fleetAdded, MessageOnFleetCreated.Reason reason)
	{
		AddFleetTracking(fleetAdded);
	}

	public void OnFleetRemoved(VisualFleet fleetToRemove)
	{
		RemoveFleetTracking(fleetToRemove, fleetToRemove.DestroyReason);
	}

	/// <summary>
	/// A fleet arriving at a node being picked as an attack target cancels the picking, ends its
	/// move animation, and then merges into or claims its civilization's orbit slot.
	/// </summary>
	public void OnFleetTakingOrbit(VisualFleet fleetOrbiting)
	{
		FleetIconStarSystem2 fiss = GetFleetIcon(fleetOrbiting);
		
		if (fiss && galaxyView.IsPicking(StageGalaxyView.State.PickToAttack)
			&& galaxyView.IsPickingAttackOverNode(fleetOrbiting.Orbiting))
			galaxyView.SetTargetPicking(StageGalaxyView.State.None);

		if (fiss)
			fiss.FinishAnimation();
		
		CheckFleetMerging(fleetOrbiting);
	}
	
	/// <summary>
	/// Recomputes the icon's visibility from its tracked fleets; an untracked fleet yields a null
	/// icon, which the refresh ignores.
	/// </summary>
	public void OnFleetVisibilityChanged(VisualFleet fleet, bool isMoving)
	{
		FleetIconStarSystem2 fiss = GetFleetIcon(fleet);
		RefreshFleetIconVisibility(fiss);
	}

	/// <summary>
	/// The icon is shown if any of its tracked fleets is visible and hidden otherwise. It is
	/// changed only when the current radar state differs, so repeated calls do no harm. An icon
	/// under an attack reticle cancels attack picking first.
	/// </summary>
	private void RefreshFleetIconVisibility(FleetIconStarSystem2 fleetIcon)
	{
		if (fleetIcon 
			&& galaxyView.IsPicking(StageGalaxyView.State.PickToAttack)
			&& HasActiveReticle(fleetIcon))
			galaxyView.SetTargetPicking(StageGalaxyView.State.None);

		if (fleetIcon)
		{
			bool anyVisible = false;
			foreach (var fleet in fleetIcon.TrackedFleets)
			{
				if (fleet.IsVisible())
					anyVisible = true;
			}

            if (fleetIcon.Common.VisibleByRadar && !anyVisible)
            {
				ChangeFleetIconVisibility(fleetIcon, false);
				
			} else if (!fleetIcon.Common.VisibleByRadar && anyVisible)
            {
				ChangeFleetIconVisibility(fleetIcon, true);
			}
		}
	}

	/// <summary>
	/// Refreshes the icon after its ships change. When the fleet is being merged, the icon shows
	/// the destination fleet's ships. The focus passes to the merge destination if the altered
	/// fleet had it.
	/// </summary>
	public void OnFleetAltered(VisualFleet fleetAltered, VisualFleet mergeDest)
	{
		FleetIconStarSystem2 fiss = GetFleetIcon(fleetAltered);
		if (fiss)
		{
			if (mergeDest != null)
			{
				fiss.Common.OnShipsConstitutionChanged(mergeDest.Ships);
			}
			else
			{
				fiss.Common.OnShipsConstitutionChanged(fleetAltered.Ships);
			}			
			VelnotoGame.Get().MsgSink.Dispatch(new MessageFleetIconVisibilityChanged(fiss, MessageFleetIconVisibilityChanged.ChangeType.Changed));
		}
		
		if (mergeDest != null && focusedFleet != null && fleetAltered == focusedFleet)
		{
			// I am the focused fleet! Relay the focus to who replaces me.
			mergeDest.RequestSelection(true);
		}
	}
	
	/// <summary>
	/// Redraws the icon's route for the new destination and clears its redirecting flag.
	/// </summary>
	public void OnFleetRedirected(VisualFleet fleetRedirected)
	{
		FleetIconStarSystem2 fiss = GetFleetIcon(fleetRedirected);
		if (fiss)
		{
			fiss.RedirectPath(fleetRedirected);
			fiss.Common.redirecting = false;
		}
	}

	public void OnFleetRedirectCompleted(VisualFleet fleetRedirected)
	{
	}

    /// <summary>
    /// Handles one step of a fleet's travel. CheckFleetSplitting gives the icon that moves, which
    /// is prepared as Reach on the final step and as Move otherwise. The animation is skipped when
    /// the icon is hidden and both ends look the same to the local player, when the user settings
    /// turn animations off for own or for other fleets, or when neither the icon nor its next path
    /// point is on camera.
    /// </summary>
    public void OnFleetMoving(VisualFleet fleetMoved, bool reaching, BitField visibilitySrc, BitField visibilityDst)
    {
        FleetIconStarSystem2 fissMoving = null;
		if ((fissMoving = CheckFleetSplitting(fleetMoved)) != null)
		{
			if (fissMoving && galaxyView.IsPicking(StageGalaxyView.State.PickToAttack)
				&& HasActiveReticle(fissMoving))
				galaxyView.SetTargetPicking(StageGalaxyView.State.None);
			
			fissMoving.PrepareAnimation(reaching ? FleetIconCommon.AnimationState.Reach : FleetIconCommon.AnimationState.Move);

            Civilization local = Client.GetLocalPlayerCivilization();
            // Bit index is the local civilization's index: true means that end of the move is
            // visible to the local player.
            bool isVisibleSrc = visibilitySrc.Get(local.index);
            bool isVisibleDst = visibilityDst.Get(local.index);
            
			bool noAnimation = (!fissMoving.GetVisibility()) && (isVisibleSrc == isVisibleDst);
			if (!noAnimation && UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("DisablePlayerFleetAnimations", false) && Client.GetLocalCivilizationID() == fleetMoved.Owner.ID)
				noAnimation = true;
			if (!noAnimation && UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("DisableOthersFleetAnimations", false) && Client.GetLocalCivilizationID() != fleetMoved.Owner.ID)
				noAnimation = true;
			
			PathBuilder.SnapData nextMoveData = fissMoving.Common.NextMovePosition;
			bool visibleByCamera = Utils.IsVisibleOnCamera(fissMoving.transform);
			bool visibleByNextPoint = Utils.IsVisibleOnCamera(nextMoveData.pathPosition);
			if (!visibleByCamera && !visibleByNextPoint)
				noAnimation = true;

			if (!noAnimation)
			{
				// Crossing between visible and hidden space makes the icon re-check pixel-perfect
				// radar while it animates.
				if (isVisibleSrc != isVisibleDst)
					fissMoving.Common.shouldCheckPixelPerfectRadar = true;
				
				fissMoving.RunAnimation();
			}
		}

		if (reaching)
		{
			// Icons already at the destination are re-spaced ahead of time as if the owner had
			// arrived, so the newcomer's slot is free.
			RefreshDestinyOrbitingPositions(fleetMoved.TravelDest, fleetMoved.Owner);
		}
	}

	/// <summary>
	/// Teleports use the same split handling as moves, but prepare a Teleport animation;
	/// destination orbits are always re-spaced for the owner.
	/// </summary>
	public void OnFleetTeleport(VisualFleet fleetMoved)
	{
		FleetIconStarSystem2 fiss = null;

		if ((fiss = CheckFleetSplitting(fleetMoved)) != null)
		{
			fiss.PrepareAnimation(FleetIconCommon.AnimationState.Teleport);
		}

		RefreshDestinyOrbitingPositions(fleetMoved.TravelDest, fleetMoved.Owner);
	}
	
	/// <summary>
	/// Ends any running animation on the fleet's icon, if the fleet still has one.
	/// </summary>
	public void OnFleetMoveFinished(VisualFleet fleetMoved)
	{
		FleetIconStarSystem2 fiss = GetFleetIcon(fleetMoved);
		if (fiss)
			fiss.FinishAnimation();
	}
	
	/// <summary>
	/// Only prepares the explosion for combat losses, supernovas and shipwrecks, and plays it only
	/// when the icon is visible. Tracking is removed separately through OnFleetRemoved.
	/// </summary>
	public void OnFleetDestroyed(VisualFleet fleetToDestroy)
	{
        FleetIconStarSystem2 fiss = GetFleetIcon(fleetToDestroy);

        if (fiss && galaxyView.IsPicking(StageGalaxyView.State.PickToAttack) && HasActiveReticle(fiss))
        {
            galaxyView.SetTargetPicking(StageGalaxyView.State.None);
        }

        if (fiss &&
				(fleetToDestroy.DestroyReason == Fleet.DestroyReason.LostInCombat
				|| fleetToDestroy.DestroyReason == Fleet.DestroyReason.Supernova
				|| fleetToDestroy.DestroyReason == Fleet.DestroyReason.Shipwreck))
		{
			fiss.PrepareAnimation(FleetIconCommon.AnimationState.Explode);
			if (fiss.GetVisibility())
            {
				fiss.RunAnimation();
            }
		}
    }

	/// <summary>
	/// Dispatches on message type. Turn end drops the selection; nested icon selection and UI focus
	/// select or refocus an icon; ship selection changes go to the focused icon. A black-hole
	/// travel action sends the focused fleet on to a connected black hole. Fleet changes at the
	/// selected icon's node refresh its splitting UI, and tutorial messages set or clear the
	/// selection gate and highlight.
	/// </summary>
	public void OnMessage(Message message)
	{
        if (message.IsType<MessageOnPlayerTurnEnded>())
        {
            RemoveFleetIconSelection();
        }
		else if (message.IsType<MessageNestedIconSelected>())
		{
			var msg = message as MessageNestedIconSelected;
			if (msg.fleetToSelect == null)
			{
				RemoveFleetIconSelection();
				return;
			}
			SelectFleetIcon(msg.fleetToSelect, msg.forceRefresh);
			if (selectedFleetIcon != null && msg.showFocusMarker)
            {
				selectedFleetIcon.Common.ShowFocusMarker();
			}
		}
		else if (message.IsType<MessageUIFleetFocused>())
		{
			var msg = message as MessageUIFleetFocused;
			// A fleet already inside the selected icon only needs its focus refreshed, with no
			// reselection events.
			if (selectedFleetIcon != null && selectedFleetIcon.TrackedFleets.Contains(msg.focusedFleet))
			{
				RefreshSelectedFleetsUI(msg.focusedFleet);
			}
			else
			{
				SelectFleetIcon(msg.focusedFleet);
			}
		}
		else if (message.IsType<MessageSelectedShipsChanged>())
		{
			var msg = message as MessageSelectedShipsChanged;
			// Looks up the icon through the focused fleet as a dictionary key, so that fleet must
			// be tracked here.
			visualFleets[msg.FocusedFleet].SetFocusedFleet(msg.FocusedFleet, msg.SplitedShips);
		}
		else if (message.IsType<MessageOnFleetActionTravelBlackHole>())
		{
			var msg = message as MessageOnFleetActionTravelBlackHole;
			VisualFleet movedFleet = fleetsManager.GetVisualFleet(msg.GetFleet);
			var star = movedFleet.Orbiting as Star;
			if (star != null && star.IsBlackHole())
			{
				// The target is the first neighbour of the black hole that is itself a black hole;
				// with none, nothing moves. TryMoveFleetsToDestiny acts on focusedFleet.
				NavigationNode target = null;
				foreach (var connection in movedFleet.Orbiting.connections)
				{
					var connectedStar = connection as Star;
					if (connectedStar != null && connectedStar.IsBlackHole())
					{
						target = connectedStar;
						break;
					}
				}
				if (target != null)
				{
					TryMoveFleetsToDestiny(target);
				}
			}
		}
		else if (message.IsType<MessageOnFleetChanged>())
		{
			var sversion = message.Cast<MessageOnFleetChanged>();
			if (selectedFleetIcon != null && selectedFleetIcon.Orbiting != null && sversion.targets.Contains(selectedFleetIcon.Orbiting.ID))
			{
				// Passes whether the fleets manager tracks this change, so the selected icon can
				// refresh its splitting UI to match.
				bool trackeddd = fleetsManager.IsFleetChangeTracked(sversion);
				selectedFleetIcon.RefreshSplittingUI(focusedFleet, trackeddd);
			}
		}
		else if (message.IsType<MessageGuidedTutorial>())
		{
			var guidedTutorialMessage = message.Cast<MessageGuidedTutorial>();
			// The gate is set even to null, which lifts the tutorial restriction on selection.
			selectableFleetByTutorial = guidedTutorialMessage.focusedFleet;
			if (guidedTutorialMessage.focusedFleet != null)
			{
				RemoveAllGuidedTutorialHighlight();
				AddGuidedTutorialHighlight(guidedTutorialMessage.focusedFleet);
			}
			else
			{
				RemoveAllGuidedTutorialHighlight();
			}
		}
    }
	
	/// <summary>
	/// Stops each highlight before clearing the list, so no icon keeps highlighting once it is out
	/// of the list.
	/// </summary>
	private void RemoveAllGuidedTutorialHighlight()
	{
		foreach (var guidedTutorialHighlight in guidedTutorialHighlights)
		{
			guidedTutorialHighlight.StopGuidedTutorialHightlight();
		}
		guidedTutorialHighlights.Clear();
	}

	/// <summary>
	/// The fleet must have an icon; the result of GetFleetIcon is used without a null check.
	/// </summary>
	private void AddGuidedTutorialHighlight(VisualFleet visualFleet)
	{
		FleetIconStarSystem2 visualIcon = GetFleetIcon(visualFleet);
		visualIcon.StartGuidedTutorialHighlight();
		guidedTutorialHighlights.Add(visualIcon);
	}

	/// <summary>
	/// Paired with ReportAnimationEnd: broadcasts MoveStart and locks the fleet's last change in
	/// the fleets manager until the animation ends. The selected focused fleet's splitting UI is
	/// refreshed with the animating flag set.
	/// </summary>
	public void ReportAnimationBegin(VisualFleet fleet, FleetIconCommon.AnimationState animState)
	{
		VelnotoGame.Get().MsgSink.Dispatch(new MessageFleetIconVisibilityChanged(GetValidFleetIcon(fleet), MessageFleetIconVisibilityChanged.ChangeType.MoveStart));
		fleetsManager.LockLastFleetChange(fleet.ID);

        if (selectedFleetIcon != null && focusedFleet != null && focusedFleet == fleet)
        {
			selectedFleetIcon.RefreshSplittingUI(fleet, true);
        }
    }

	/// <summary>
	/// Counterpart of ReportAnimationBegin: broadcasts MoveEnd, unlocks the fleet's change and
	/// refreshes the selected focused fleet's splitting UI with the flag cleared.
	/// </summary>
	public void ReportAnimationEnd(VisualFleet fleet, FleetIconCommon.AnimationState animState)
	{
		VelnotoGame.Get().MsgSink.Dispatch(new MessageFleetIconVisibilityChanged(GetValidFleetIcon(fleet), MessageFleetIconVisibilityChanged.ChangeType.MoveEnd));
		fleetsManager.UnlockLastFleetChange(fleet.ID);

        if (selectedFleetIcon != null && focusedFleet != null && focusedFleet == fleet)
        {
			selectedFleetIcon.RefreshSplittingUI(fleet, false);
        }
    }

    /**
	 * Called from FleetIconStarSystem2 when the mouse icon is hovering a fleet icon.
	 **/
	public void ReportFleetHovering(FleetIconStarSystem2 fissHovering, bool over)
	{
		// Leaving the icon sends an empty compare message, which the combat compare popups take as
		// a request to hide.
		if (!over)
		{
			// Request to hide all floating stuff that compares fleets during combat.
			Client.Get().DispatchMessage(new MessageShowFleetCompare());
			return;
		}

		// A comparison is shown only while a different icon is selected, the selected icon belongs
		// to the local player and the hovered icon to someone else.
		if (selectedFleetIcon != null
			&& fissHovering != null
			&& selectedFleetIcon.FleetIconID != fissHovering.FleetIconID)
		{
			var stageView = GameStage.Ref.GetStage<StageGalaxyView>();
			
			NavigationNode orbiting = fissHovering.Orbiting;
			Civilization myCiv = Client.GetLocalPlayerCivilization();
			
			VisualNodeData nodeData = orbiting != null ? stageView.galaxyManager.Get<VisualNodeData>(orbiting.ID) : null;
			
			Civilization fissHoverOwner = fissHovering.Owner;
			
			if (selectedFleetIcon.Owner.ID == myCiv.ID && selectedFleetIcon.Owner.ID != fissHoverOwner.ID)
			{
				// The local side starts from the ships picked in the split UI.
				List<ShipInfo> splitShips = UIManager.Get().GetState<UIStateGalaxy>().GetSplitData();
				List<ShipInfo> hoveringShips = new List<ShipInfo>();
				
				VisualSettlementData settlementHovered = nodeData != null ? nodeData.Settlement : null;
				// The node's settlement is kept only when it belongs to the hovered owner or to
				// the selected icon's owner; a third party's settlement is left out.
				if (settlementHovered != null && settlementHovered.Owner.ID != fissHoverOwner.ID
					&& selectedFleetIcon.Owner.ID != settlementHovered.Owner.ID)
					settlementHovered = null;
				
				// When the hovered icon is at another node, the local civilization's other fleets
				// already orbiting that node are added to the local side.
				if (orbiting != null && selectedFleetIcon.Orbiting != null && selectedFleetIcon.Orbiting.ID != orbiting.ID)
				{
					// Stack ships.
					var fleets = orbiting.GetOrbitingFleets(selectedFleetIcon.Owner, false);
					foreach (Fleet fleet in fleets)
					{
						FleetHelper.AddShipsToShipInfoList(ref splitShips, fleet.Ships);
					}
				}
				
				foreach (VisualFleet fe in fissHovering.TrackedFleets)
				{
					hoveringShips.AddRange(fe.Ships);
				}
				
				Client.Get().DispatchMessage(new MessageShowFleetCompare(myCiv,
				                                                         splitShips,
				                                                         fissHoverOwner,
				                                                         hoveringShips,
				                                                         settlementHovered,
				                                                         fissHovering.transform));
			}
		}
	}

	/// <summary>
	/// Same comparison as ReportFleetHovering, but against a settlement: the defending side is the
	/// settlement owner's fleets orbiting the settlement's node, anchored at that node's visual.
	/// </summary>
	public void ReportSettlementHovering(VisualSettlementData hoveringSettlement, bool over)
	{
		if (!over)
		{
			// Request to hide all floating stuff that compares fleets during combat.
			Client.Get().DispatchMessage(new MessageShowFleetCompare());
			return;
		}

		if (selectedFleetIcon == null)
			return;

		// The check returns early when the reporter's Warning call returns true.
		if (hoveringSettlement == null && report.Warning("Invalid parameter. hoveringSettlement is null."))
			return;

		NavigationNode place = hoveringSettlement.PlacementSource;
		
		Civilization settlementOwner = hoveringSettlement.Owner;
		Civilization myCiv = Client.GetLocalPlayerCivilization();
		if (selectedFleetIcon.Owner.ID == myCiv.ID && selectedFleetIcon.Owner.ID != settlementOwner.ID)
		{
			var stageView = GameStage.Ref.GetStage<StageGalaxyView>();
			List<ShipInfo> splitShips = UIManager.Get().GetState<UIStateGalaxy>().GetSplitData();
			List<ShipInfo> hoveringShips = new List<ShipInfo>();
			
			// From another node, the local civilization's fleets already orbiting the settlement's
			// node are added to the local side.
			if (selectedFleetIcon.Orbiting != null && selectedFleetIcon.Orbiting.ID != place.ID)
			{
				// Stack ships.
				var fleets = stageView.fleetsManager.GetOrbitingFleets(place.ID, selectedFleetIcon.Owner, settlementOwner);
				foreach (VisualFleet fleet in fleets)
				{
					splitShips.AddRange(fleet.Ships);
				}
			}
			
			// Whatever the hovering fleet has.
			var hoveringFleets = stageView.fleetsManager.GetOrbitingFleets(place.ID, settlementOwner, selectedFleetIcon.Owner);
			foreach (VisualFleet fe in hoveringFleets)
			{
				hoveringShips.AddRange(fe.Ships);
			}

			
			// Without a visual for the node, no comparison is sent.
			NavNodeVisual fissNavObject = stageView.Get<NavNodeVisual>(place.ID);
			if (fissNavObject == null)
				return;
				
			Client.Get().DispatchMessage(new MessageShowFleetCompare(myCiv,
				                                                     splitShips,
				                                                     settlementOwner,
				                                                     hoveringShips,
				                                                     hoveringSettlement,
				                                                     fissNavObject.transform));
		}
	}

	/// <summary>
	/// Stores the zoom flag and applies it to each distinct icon. With a selection and visible
	/// icons, the focus UI and the chosen ships are restored; otherwise targets, the travel path
	/// and compare popups are hidden.
	/// </summary>
	public void ChangeStarSystemFleetIconsZoomvisibility(bool mustBeVisible)
	{
		isVisibleByZoom = mustBeVisible;
		foreach (var visualFleet in GetIconsStarSystem())
		{
			visualFleet.SetZoomVisibility(mustBeVisible);
		}

		if (selectedFleetIcon != null && isVisibleByZoom)
		{
			if (isVisibleByZoom)
            {
				RefreshSelectedFleetsUI(focusedFleet);
				// The icon's own FocusedShips are passed back, so the ship choice made in the
				// split UI survives the refresh.
				visualFleets[focusedFleet].SetFocusedFleet(focusedFleet, visualFleets[focusedFleet].FocusedShips);
			}
			else
            {
				HideReachableTargets();
			}
				
		}
		else
		{
			HideReachableTargets();
			HideEstimatedTravelPath();
			Client.Get().DispatchMessage(new MessageShowFleetCompare());
		}
	}
	
	/// <summary>
	/// Asks the radar visibility grid about the position with a distance of 1.
	/// </summary>
	public bool IsPixelPerfectVisible(Vector3 position, float detectDistance)
	{
        return visibilityGrid.IsPositionVisible(position, 1f);
    }
	
	/// <summary>
	/// Clones the prefab at the origin under the icon container and wires its FleetIconCommon back
	/// to this manager, then copies the current zoom visibility so the new icon matches existing
	/// ones.
	/// </summary>
	private FleetIconStarSystem2 GenerateFleetIcon(VisualFleet owner)
	{
		GameObject go = Instantiate(fleetIconPrefab3D.gameObject, new Vector3(0,0,0), Quaternion.identity) as GameObject;
		go.transform.parent = iconsContainer.transform;

		FleetIconCommon fic = go.GetComponent<FleetIconCommon>();
		fic.Setup(owner, this);
		FleetIconStarSystem2 fiss = go.GetComponent<FleetIconStarSystem2>();
		fiss.SetZoomVisibility(isVisibleByZoom);
		
		return fiss;
	}

	/// <summary>
	/// Previews the route to the hovered node for the focused fleet, only when it is the local
	/// player's, the node differs from its orbit, icons are zoom-visible and ships are chosen to
	/// move.
	/// </summary>
	public void ShowEstimatedTravelPath(NavigationNode navNode)
	{
		// If no fleet.
		if (focusedFleet == null || navNode == null)
			return;

		if (navNode == focusedFleet.Orbiting)
			return;
			
		if (focusedFleet.Owner.ID != Client.GetLocalCivilizationID())
			return;

		if (!isVisibleByZoom)
			return;

		List<ShipInfo> splitShips = UIManager.Get().GetState<UIStateGalaxy>().GetSplitData();
		if (splitShips.Count == 0)
			return;

		// Speed comes from GalaxyUtils.GetMinTravelSpeed over the chosen ships.
		float speed = GalaxyUtils.GetMinTravelSpeed(splitShips);

		visualFleets[focusedFleet].ShowEstimatedTravelPath(focusedFleet, navNode, speed);
	}
	
	/// <summary>
	/// Needs selectedFleetIcon, which is why RemoveFleetIconSelection calls it before clearing the
	/// field.
	/// </summary>
	public void HideEstimatedTravelPath()
	{
		if (selectedFleetIcon == null)
			return;
			
		selectedFleetIcon.HideEstimatedTravelPath();
    }

	/// <summary>
	/// Tries to send the focused fleet's chosen ships to the target. When
	/// AnySelectedFleetCanTravelTo refuses, a flux popup or a blockade popup explains why. When it
	/// accepts, the move is ordered, the rally point is sent and the icon is redirected. If
	/// CanTravelTo still refuses, as it may for an explored advanced warpgate, a locked-wormhole or
	/// blockade popup is shown instead.
	/// </summary>
	public void TryMoveFleetsToDestiny(NavigationNode navTarget)
	{
		Client.Get().DispatchMessage(new MessageShowFleetCompare());

		if (navTarget == null)
		{
			return;
		}

		if (!AnySelectedFleetCanTravelTo(navTarget))
		{
			if (Client.GetUniverse().isHyperspaceFluxActive())
			{
				// Hyperspace flux is tested first and returns before the path check runs.
				UIManager.Get().ShowPopup(Localization.Get().GetText("HYPERSPACE_FLUX_TITLE"), Localization.Get().GetText("HYPERSPACE_FLUX_DESCRIPTION"), "assets/popup_headers/hyperspace_flux.png", string.Empty, new ButtonData("POPUP_DONE_BUTTON", "Done"));
				return;
			}

			if (focusedFleet == null)
				return;

			Civilization owner;
			// VerifyTravel also outputs the civilization that blocks the path, named in the popup.
			PathResult result = focusedFleet.VerifyTravel(navTarget, out owner);
			if (result == PathResult.BlockedByBorder || result == PathResult.BlockedByShips)
			{
				string militaryAccessName = Localization.Get().GetText(new Backend.Diplomacy.OpenBorders().GetDealItemName());
				UIManager.Get().ShowPopup(Localization.Get().GetText("LOCKED_BLOCKADED_POPUP_TITLE"),
					Localization.Format("LOCKED_BLOCKADED_POPUP_DESCRIPTION", owner.Name, militaryAccessName), "assets/popup_headers/blocked_wormhole.png", string.Empty, new ButtonData("POPUP_DONE_BUTTON", "Done"));
			}
			return;
		}

		if (focusedFleet == null)
		{
			return;
		}

		List<ShipInfo> splitShips = UIManager.Get().GetState<UIStateGalaxy>().GetSplitData();
		if (focusedFleet.CanTravelTo(navTarget, true))
		{
			focusedFleet.DoTurnActionMove(navTarget, splitShips);

			Client.Send(new Backend.Civilizations.ActionRallyPoint(focusedFleet.Owner.ID, navTarget.ID, true));

            selectedFleetIcon.Orbiter.ForceRedirectByUser(navTarget);

			// A fleet may still have multiple turn actions pending.
			// only deselect if it does not.
			if ((focusedFleet.CanMove() && !focusedFleet.CanMoveAllShips())
				|| !focusedFleet.HasTurnActionsAtNode(navTarget, splitShips))
			{
				// The ship list and the icon are captured before the stage callback, so the
				// constitution update below uses what was chosen even if the callback changes the
				// selection.
				List<ShipInfo> splitToMove = new List<ShipInfo>(splitShips);

				var iconSelected = selectedFleetIcon;
				GameStage.Ref.GetStage<StageGalaxyView>().OnUserActionAppliedOnFleet(focusedFleet, StageGalaxyView.FleetAction.Move);

				iconSelected.Common.OnShipsConstitutionChanged(splitToMove);
			}

		}
		else
		{
			Civilization owner;
			PathResult result = focusedFleet.VerifyTravel(navTarget, out owner);

			if (result == PathResult.BlockedByAdvancedWarpgate)
			{
				UIManager.Get().ShowPopup(Localization.Get().GetText("LOCKED_WORMHOLE_POPUP_TITLE"), Localization.Get().GetText("LOCKED_WORMHOLE_POPUP_DESCRIPTION"), "assets/popup_headers/unstable_wormhole.png", string.Empty, new ButtonData("POPUP_DONE_BUTTON", "Done"));
			}
			else if (result == PathResult.BlockedByBorder || result == PathResult.BlockedByShips)
			{
				string militaryAccessName = Localization.Get().GetText(new Backend.Diplomacy.OpenBorders().GetDealItemName());
				UIManager.Get().ShowPopup(Localization.Get().GetText("LOCKED_BLOCKADED_POPUP_TITLE"),
					Localization.Format("LOCKED_BLOCKADED_POPUP_DESCRIPTION", owner.Name, militaryAccessName), "assets/popup_headers/blocked_wormhole.png", string.Empty, new ButtonData("POPUP_DONE_BUTTON", "Done"));
			}
		}
	}
	
	/// <summary>
	/// True only for the local player's focused fleet on the human turn, while the galaxy UI state
	/// exists, with the target other than its orbit and not an ordinary star; black holes and
	/// Antaran portals are allowed. An advanced warpgate whose far end was explored by the owner
	/// passes before CanTravelTo runs.
	/// </summary>
	public bool AnySelectedFleetCanTravelTo(NavigationNode navTarget)
	{
		if (navTarget == null)
		{
			return false;
		}

		if (focusedFleet == null)
		{
			return false;
		}
		if (focusedFleet.Orbiting != null && focusedFleet.Orbiting == navTarget)
		{
			return false;
		}
		if (focusedFleet.Owner.ID != Client.GetLocalCivilizationID())
		{
			return false;
		}

        if (navTarget is Star && !((Star)navTarget).IsBlackHole() && !((Star)navTarget).IsAntaranPortal())
        {
            return false;
        }

        var uimanager = UIManager.Get();
		UIStateGalaxy stateStarSystem = uimanager.GetState<UIStateGalaxy>();
        
		if (stateStarSystem == null)
			return false;

		if (!VelnotoGame.Get().IsHumanPlayersTurn)
			return false;

		if(navTarget is Warpgate)
		{
			Warpgate warpgate = (Warpgate)navTarget;
			if(warpgate.linkType == LinkType.Advanced && warpgate.GetEndPoint().Root.WasExploredBy(focusedFleet.Owner))
			{
				return true;
			}
		}
		return focusedFleet.CanTravelTo(navTarget, true);
	}
	
	
	/// <summary>
	/// Selects the fleet's icon and makes the fleet the focus. The previous icon gets OnUnselect,
	/// and the new one gets OnSelect unless both icon and fleet are unchanged. The splitting and
	/// focus UI refresh when icons are zoom-visible and something changed or forceRefresh is set.
	/// Nothing changes for untracked fleets or those blocked by the tutorial gate.
	/// </summary>
	private void SelectFleetIcon(VisualFleet fleetToSelect, bool forceRefresh = false)
	{
		if (fleetToSelect == null)
		{
			Debug.LogWarning("(StarSystemFleetsManager) Trying to select a null fleet");
			return;
		}

		if (selectableFleetByTutorial != null && fleetToSelect != selectableFleetByTutorial)
		{
			return;
		}

		var fiss = GetFleetIcon(fleetToSelect);
		if (fiss == null)
		{
			Debug.LogWarning("(StarSystemFleetsManager) Trying to select a fleet not tracked");
			return;
		}

		if (selectedFleetIcon != null && selectedFleetIcon != fiss)
		{
			// Unity SendMessage calls OnUnselect on every component of the old icon's GameObject.
			selectedFleetIcon.gameObject.SendMessage("OnUnselect");
		}

		// Both checks are taken before the fields are overwritten below.
		bool fissWasSelected = selectedFleetIcon == fiss;
		bool fleetWasSelected = (focusedFleet == fleetToSelect);

		// This is the new selected object!
		selectedFleetIcon = fiss;
		focusedFleet = fleetToSelect;

		if (!fissWasSelected || !fleetWasSelected)
		{
			selectedFleetIcon.gameObject.SendMessage("OnSelect");
		}
		
		if (isVisibleByZoom)
		{
			if (!fissWasSelected || !fleetWasSelected || forceRefresh)
			{
				selectedFleetIcon.RefreshSplittingUI(fleetToSelect, false);
				RefreshSelectedFleetsUI(focusedFleet);
			}
		}

    }

	public FleetIconStarSystem2 GetSelectedFleetIcon()
	{
		return selectedFleetIcon;
	}
	
	public bool IsAnyFleetIconSelected()
	{
		return (selectedFleetIcon != null);
	}
	
	/// <summary>
	/// Clears the icon's focused fleet, sends OnUnselect, and hides the travel path, the management
	/// GUI and the reachable targets before the fields are cleared, since the path hiding reads
	/// selectedFleetIcon. Then the galaxy keyboard scheme is reapplied.
	/// </summary>
	public void RemoveFleetIconSelection()
	{
		if (selectedFleetIcon == null)
			return;
		
		selectedFleetIcon.SetFocusedFleet(null, null);
		selectedFleetIcon.gameObject.SendMessage("OnUnselect");
		HideEstimatedTravelPath();
		HideFleetManagementGUI();
		HideReachableTargets();
		selectedFleetIcon = null;
		focusedFleet = null;
		UIManager.Get().GetState<UIStateGalaxy>().ApplyKeyboardSchemeEx();
    }

	/**
	 * Show a recticle where the pointer is hovering, to mark the attack target.
	 * */
	public void ShowRecticle(VisualFleet ofFleet)
	{
		FleetIconStarSystem2 fiss = null;
		if (!visualFleets.TryGetValue(ofFleet, out fiss))
			return;
		
		reticlesShown.Add(fiss);
		fiss.Common.ShowReticle(true);
	}
	
	/// <summary>
	/// Icons destroyed meanwhile are skipped; Unity's overloaded null check catches destroyed
	/// objects. The set is cleared in every case.
	/// </summary>
	public void HideAllRecticles()
	{
		foreach (FleetIconStarSystem2 fiss in reticlesShown)
		{
			if (fiss != null && fiss.gameObject != null && fiss.Common != null)
				fiss.Common.ShowReticle(false);
        }
        reticlesShown.Clear();
    }

	/// <summary>
	/// True when the icon currently shows a reticle; false for null.
	/// </summary>
	public bool HasActiveReticle(FleetIconStarSystem2 fiss)
	{
		if (fiss == null)
			return false;
		
		return reticlesShown.Contains(fiss);
	}

	/// <summary>
	/// Moves the focus to the fleet and refreshes its icon without chosen ships. Reachable targets
	/// are redrawn only for the local player's own fleet on a human turn without automatic play.
	/// Untracked fleets are ignored; the movement advice tutorial may be requested first.
	/// </summary>
	public void RefreshSelectedFleetsUI(VisualFleet forFleet)
	{
		if (!visualFleets.ContainsKey(forFleet))
		{
			return;
		}

        if (Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_fleet_movement"))
        {
            Client.Send(new ActionShowTutorial(Client.GetLocalCivilizationID(), true, "advice_fleet_movement", -1));
        }

        focusedFleet = forFleet;
        visualFleets[focusedFleet].SetFocusedFleet(focusedFleet, null);
		if (forFleet.Owner == Client.GetUniverse().GetLocalPlayerCivilization() && !Client.GetLocalPlayer().automaticPlay && VelnotoGame.Get().IsHumanPlayersTurn)
        {
			HideReachableTargets();
			ShowReachableTargets(forFleet);
		}
	}

	/// <summary>
	/// Tells the galaxy UI state to hide the splitting and control panels.
	/// </summary>
	public void HideFleetManagementGUI()
	{
		UIManager.Get().DispatchMessage<UIStateGalaxy>(new MessageHideFleetSplitting());
		UIManager.Get().DispatchMessage<UIStateGalaxy>(new MessageHideFleetControls());
	}

	/// <summary>
	/// Marks every destination passing FilterGalaxyTargeteables; a fleet in transit also gets the
	/// node it last left, so it can be sent back.
	/// </summary>
	private void ShowReachableTargets(VisualFleet fleetToFocus)
	{
		if (fleetToFocus == null)
		{
			Debug.LogWarning("fleetToFocus == null. Something wrong here.");
			return;
		}

		var reachableTargets = FleetHelper.GetAllPossibleDestinations(fleetToFocus.Fleet, FilterGalaxyTargeteables);
		
		// Add Orbiting destination for fleet on hyperspace.
		if (fleetToFocus.Orbiting == null && fleetToFocus.Fleet.LastDepartedNode != null)
			reachableTargets.Add(fleetToFocus.Fleet.LastDepartedNode);
		
		GalaxyUtils.ShowReachableTargets(fleetToFocus,reachableTargets);
    }
    
    /// <summary>
    /// Non-star nodes always pass; stars pass only as black holes or Antaran portals.
    /// </summary>
    public bool FilterGalaxyTargeteables(NavigationNode node)
    {
        return !(node is Star) || ((node as Star).IsBlackHole() || (node as Star).IsAntaranPortal());
    }

	/// <summary>
	/// Clears reachable-target marks from all of the galaxy view's nodes.
	/// </summary>
	public void HideReachableTargets()
	{
		GalaxyUtils.HideReachableTargets(galaxyView.nodes);
	}

	/// <summary>
	/// Re-spaces icons at the destination as if the owner were already parked, reserving its slot.
	/// </summary>
	private void RefreshDestinyOrbitingPositions(NavigationNode destNode, Civilization owner)
	{
		OrbitingIcons orbitingIcons = null;
		if (orbiters.TryGetValue(destNode, out orbitingIcons))
		{
			orbitingIcons.RefreshOrbitPositions(owner);
		}
	}

	/// <summary>
	/// Logs the message prefixed with the current turn and returns true, so it can be used inside a
	/// condition.
	/// </summary>
	bool Report(string msg)
    {
		Debug.LogWarning("T" + Client.GetUniverse().turn + ": " + msg);
		return true;
	}

    /// <summary>
    /// Star separation levels from the focused fleet's orbited star to the node's star, as computed
    /// by the universe for the fleet's owner. Returns -1 when nothing is selected, the fleet is in
    /// transit, or the node has no star.
    /// </summary>
    internal int GetRequiredJumpsCount(NavigationNode navigationNode)
    {
        if (selectedFleetIcon == null || focusedFleet == null ||
            focusedFleet.Orbiting == null ||
            navigationNode == null ||
                navigationNode.GetStar() == null)
        {
            return -1;
        }

        return Client.GetUniverse().GetStarSeparationLevels(focusedFleet.Orbiting.GetStar(), navigationNode.GetStar(), focusedFleet.Owner, true);
    }

    /**
     * There can be multiple icons orbiting in the same place but only one icon per civilization is allowed.
     **/
    class OrbitingIcons
	{
		/// <summary>
		/// Keyed by civilization, which enforces the one-icon-per-civilization rule at a node.
		/// </summary>
		Dictionary<Civilization, FleetIconOrbiter> orbiters = new Dictionary<Civilization, FleetIconOrbiter>();
        public int Count
        {
            get { return orbiters.Count; }
        }

        /// <summary>
        /// A new list on every call, so callers may change it freely.
        /// </summary>
        public List<Civilization> Civs
        {
            get { return new List<Civilization>(orbiters.Keys); }
        }

        public IEnumerable<FleetIconOrbiter> AllOrbiters
        {
            get { return orbiters.Values; }
        }

        public FleetIconOrbiter GetByCivilization(Civilization civ)
		{
			FleetIconOrbiter orbiter = null;
			if(orbiters.TryGetValue(civ, out orbiter))
			{
				return orbiter;
			}
			return null;
		}
		
		/// <summary>
		/// Rejects a second orbiter for a civilization that already has one; the first stays and
		/// the newcomer is only logged.
		/// </summary>
		public void Add(FleetIconOrbiter newOrbiter)
		{
			FleetIconOrbiter existingOrbiter = null;
			if (orbiters.TryGetValue(newOrbiter.Owner, out existingOrbiter))
			{
				Reporter.LogWarning("There is already a fleet of this civilization (" + newOrbiter.Owner.Name + ") in this navigation node.");
				return;
			}

			orbiters[newOrbiter.Owner] = newOrbiter;
		}

		/// <summary>
		/// Removes only the exact orbiter stored for its civilization; a different instance under
		/// the same civilization is logged and kept.
		/// </summary>
		public void Remove(FleetIconOrbiter orbiterToRemove)
		{
			FleetIconOrbiter existingOrbiter = null;
			if (orbiters.TryGetValue(orbiterToRemove.Owner, out existingOrbiter))
			{
				if (existingOrbiter != orbiterToRemove)
				{
					Reporter.LogWarning("There are a diferent orbiter in this navigation node. \n (" + existingOrbiter + ") != (" + orbiterToRemove +")");
					return;
				}
				
				existingOrbiter = orbiterToRemove;

                orbiters.Remove(orbiterToRemove.Owner);
            } else
            {
				Reporter.LogWarning("There are no orbiter of that civilization (" + orbiterToRemove.Owner.Name + ") in this navigation node.");
            }
		}

		public bool IsEmpty()
		{
			return orbiters.Count == 0;
		}

		/**
		 * If prepareFor is not null, it will be calculated how each orbit will
		 * be positioned in the case that gets added another civilization to
		 * orbit at the same position.
		 * */
		public void RefreshOrbitPositions(Civilization prepareFor = null)
		{
			bool inserted = false;
			int calcNumOrbiters = orbiters.Count;
			
			if (prepareFor != null && (!orbiters.ContainsKey(prepareFor)))
			{
				orbiters.Add(prepareFor, null);
				inserted = true;
			}
			
			foreach (var o in orbiters)
			{
				if (o.Value != null)
				{
					o.Value.RefreshOrbitingPosition(calcNumOrbiters);
				}
			}

			if (inserted)
			{
				orbiters.Remove(prepareFor);
			}
		}
	}
}
