/*
 * Draws and drives one on-map icon for a group of fleets that move together, treating the first
 * entry of the tracked list as the primary fleet for ID, owner checks, paths and animation
 * reports. Setup must run first: it stores owner and manager, builds the ship model under a
 * container that LateUpdate rescales for hover and selection, and wires the blink controller.
 * External systems push zoom, proximity, contact and pixel-radar flags through the DoVisibleBy
 * methods. The Visible properties combine those flags, and the Refresh methods pass the result on
 * to the blink effects, markers and collider. Ship colour, estimated paths and animations are
 * driven on demand by outside callers.
 */
using System.Collections.Generic;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using UnityEngine;

/// <summary>
/// Handles a constitution of ships that share an icon and move together,
/// may be a system orbiting fleet, a squadron that is currently executing an order or just a single ship.
/// </summary>
[RequireComponent (typeof (FleetIconBlinkFXController))]
[RequireComponent(typeof(PathDrawer))]
public class FleetIconCommon : MonoBehaviour, FleetIconVisibilityChanged
{
    /// <summary>
    /// Current animation phase, kept only so DispatchAnimBegin and DispatchAnimEnded can report it
    /// to the manager.
    /// </summary>
    public enum AnimationState
    {
        None    = 0,
        Orbit   = 1,
        Move    = 2,
        Reach   = 3,
        Teleport= 4,
        Explode = 5
    }

    public FleetIconSettings setup;

    public GalaxyTargeteable targeteable;

    /// <summary>
    /// Add on top here the 3D model of the squadron.
    /// NOTE: be careful to set the pivot in the center of the thing (because the rotation of the whole represents the way, front-facing, of the squad).
    /// NOTE: also may be useful to set this same pivot over the star-icon, because it's scale is also used to set the linear size of the thing.
    /// </summary>
    public Transform modelContainer;
    public MeshRenderer selectionMarker;
    public MeshRenderer targetedReticle;

    public Renderer shipRenderer;

    GameObject shipVisualIcon;

    public PathBuilder coursePath = new PathBuilder();

    StarSystemFleetsManager manager;

    FleetIconBlinkFXController blinkController;

    Civilization owner;

    PathDrawer estimatedPathDrawer;

    List<VisualFleet> trackedFleets = new List<VisualFleet>();

    /// <summary>
    /// Visibility inputs set from outside. All except contact start true, so a new icon is hidden
    /// only until contact or radar rules say otherwise.
    /// </summary>
    bool isVisibleByContact;
    bool isVisibleByPixelPerfect = true;
    bool isVisibleByProximity = true;
    bool isVisibleByZoom = true;

    bool isSelected;
    bool isMouseHovering;

    public bool shouldCheckPixelPerfectRadar;

    public GameObject visualFXFocusMarker;
    public GameObject visualFXBlackhole;

    /// <summary>
    /// Container created on the first model build and parented to modelContainer. LateUpdate scales
    /// it, so LateUpdate depends on Setup having built a model.
    /// </summary>
    GameObject fleetAnimator;

    public bool redirecting;

    float overScaleTarget = 1f;
    float overScaleCurrent = 1f;
    /// <summary>
    /// Hull scale of the current model, multiplied into the hover/selection scale each frame.
    /// </summary>
    float finalHullScale = 1f;
    /// <summary>
    /// Cached _AddLight value of the ship material. Zero means it has not been read yet, and
    /// darkenFactor is half of it.
    /// </summary>
    float normalFactor;
    float darkenFactor;
    float scaleVelocity;

    /// <summary>
    /// Prefab path of the model now shown. A rebuild with the same resolved hull path is skipped.
    /// </summary>
    string lastShipIconPath = string.Empty;

    public FleetIconCommon.AnimationState currentAnimState;
    Animation  shipVisualAnimation;

    public Animation splitAnim;

    public Color minGuardColor;
    public Color maxGuardColor;
    public float guardColorLerpTime;
    /// <summary>
    /// Running time of the guard outline pulse, wrapped back to zero once it passes
    /// guardColorLerpTime.
    /// </summary>
    float currentGuardColorTime;

    public StarSystemFleetsManager Manager
    {
        get { return manager; }
        set { manager = value; }
    }

    public VisualFleet TrackedFleet
    {
        get
        {
            // With no tracked fleets there is no primary, so callers get null. FirstVisibleFleet
            // falls back to this when none is visible.
            if (trackedFleets.Count == 0)
                return null;

            return trackedFleets[0];
        }
    }

    public VisualFleet FirstVisibleFleet
    {
        get
        {
            foreach (var f in trackedFleets)
            {
                if (f.IsVisible())
                    return f;
            }

            return TrackedFleet;
        }
    }

    public List<VisualFleet> TrackedFleets
    {
        get { return trackedFleets; }
    }

    public PathDrawer EstimatedPathDrawer
    {
        get { return estimatedPathDrawer; }
    }

    public int ID
    {
        get
        {
            if (trackedFleets.Count == 0)
                return -1;

            return trackedFleets[0].ID;
        }
    }

    public Backend.Civilizations.Civilization Owner
    {
        get { return owner; }
    }

    public RaceType Race
    {
        get { return owner.race; }
    }

    public bool IsSelected
    {
        // Reads the marker's state rather than isSelected, so a selected icon hidden by visibility
        // reports false.
        get { return selectionMarker.gameObject.activeInHierarchy; }
    }

    public PathBuilder.SnapData NextMovePosition
    {
        get
        {
            // Combines the primary fleet's path index and its final progress into one position
            // along the course path, e.g. index 2 plus 0.4 gives 2.4 for the snapshot.
            float d = TrackedFleet.TravelPathIndex + TrackedFleet.TravelProgressFinal;
            return coursePath.GetPathSnapShot( d );
        }
    }

    public void Setup(VisualFleet ownerToSet, StarSystemFleetsManager manager)
    {
        this.manager = manager;

        owner = ownerToSet.Owner;

        // The course path needs owner and manager before any path is built on it.
        coursePath.Setup(owner, manager);

        ChangeVisualFleetIcon(ownerToSet.Owner.race, ownerToSet.Ships);

        // The renderer found by ChangeVisualFleetIcon is disabled right after creation.
        shipRenderer.enabled = false;

        // DontRequireReceiver lets this notify other components on the object without failing when
        // none handles Initialized.
        SendMessage("Initialized", ownerToSet, SendMessageOptions.DontRequireReceiver);

        // Must follow the owner assignment, because the marker tint uses the owner's race colour.
        SetupSelectionMarker();

        blinkController = GetComponent<FleetIconBlinkFXController>();
        blinkController.Setup(this, this);
    }

    public void LateUpdate()
    {
        // Hovered or selected icons grow toward focusedScaleFactor, others back to 1.
        overScaleTarget = ( isMouseHovering || isSelected ? setup.focusedScaleFactor : 1.0f );

        // SmoothDamp eases the current scale toward the target over overScaleTime, keeping its
        // velocity in scaleVelocity between frames.
        overScaleCurrent = Mathf.SmoothDamp( overScaleCurrent, overScaleTarget, ref scaleVelocity, setup.overScaleTime );

        // Final scale is the hover factor times the hull scale, e.g. 1.2 with hull scale 2 settles
        // at 2.4.
        fleetAnimator.transform.localScale = Vector3.one * overScaleCurrent * finalHullScale;
    }

    public Vector3 GetLookAtDefault()
    {
        return transform.position + new Vector3(1, 0, -1);
    }

    /// <summary>
    /// List of fleets with the visual fleets plotting requests.
    /// </summary>
    public List<FrontendSplittingData> GetSplittingData()
    {
        List<FrontendSplittingData> content = new List<FrontendSplittingData>();

        foreach (VisualFleet f in trackedFleets)
        {
            content.Add(new FrontendSplittingData(f));
        }

        return content;
    }

    public PathDrawerSettings GetCoursedPathSetup()
    {
        // The path style is chosen in order: the local player's own fleets first, then fleets
        // hostile to the local player, then everyone else.
        if (Owner.ID == Client.GetLocalCivilizationID())
            return setup.pathSetupPlayer;
        else if (Owner.IsHostileTo(Client.GetLocalPlayerCivilization()))
            return setup.pathSetupThreat;
        else
            return setup.pathSetupNoPlayer;
    }

    public void OnSelect()
    {
        isSelected = true;
        DoSetSelection();
    }

    public void OnUnselect()
    {
        isSelected = false;
        DoRemoveSelection();
    }

    public void DoSetSelection()
    {
        // The marker is shown only when the user can see the icon. RefreshMarkersAndVisualHelpers
        // shows it later if visibility returns while isSelected is set.
        if (VisibleByUser)
        {
            ShowSelectionMarker(true);
        }
    }

    void DoRemoveSelection()
    {
        // Also ends any focus effect still playing, so deselection hides it at once.
        OnFocusMarkerEnded();
        ShowSelectionMarker(false);
    }

    public void DoVisibleByZoom(bool isNowVisibleByZoom)
    {
        isVisibleByZoom = isNowVisibleByZoom;
    }

    public void DoVisibleByProximity(bool isNowVisibleByRadar)
    {
        isVisibleByProximity = isNowVisibleByRadar;
    }

    public void DoVisibleByContact(bool isNowVisible)
    {
        isVisibleByContact = isNowVisible;
    }

    public void DoVisibleByPixelPerfect(bool isNowVisible)
    {
        isVisibleByPixelPerfect = isNowVisible;
    }

    public bool InsidePixelRadar
    {
        get
        {
            return isVisibleByPixelPerfect;
        }
    }

    public bool VisibleByRadar
    {
        get
        {
            return isVisibleByProximity;
        }
    }

    public bool VisibleByContact
    {
        get
        {
            return isVisibleByContact;
        }
    }

    public bool VisibleByZoom
    {
        get
        {
            return isVisibleByZoom;
        }
    }

    public bool VisibleByPixelRadar
    {
        get
        {
            // shouldCheckPixelPerfectRadar chooses which radar flag counts: the pixel-perfect one
            // when set, the proximity one otherwise.
            return (shouldCheckPixelPerfectRadar && isVisibleByPixelPerfect) ||
                (!shouldCheckPixelPerfectRadar && isVisibleByProximity);
        }
    }

    public bool VisibleByGame
    {
        get
        {
            // Game visibility ignores zoom. VisibleByUser adds the zoom condition on top.
            return VisibleByContact || VisibleByPixelRadar;
        }
    }

    public bool VisibleByUser
    {
        get
        {
            return VisibleByZoom && ( VisibleByContact || VisibleByPixelRadar );
        }
    }

    public bool VisibleBySystem
    {
        get
        {
            // Like VisibleByUser, but uses the proximity flag directly whatever
            // shouldCheckPixelPerfectRadar says.
            return VisibleByZoom && ( VisibleByContact || VisibleByRadar );
        }
    }

    public bool BlinkControllerVisible
    {
        get
        {
            return blinkController.Visible;
        }
    }

    public void RefreshIconVisibilityByZoom()
    {
        // A zoom change snaps the blink effect straight to its shown or hidden end state with no
        // fade.
        if (VisibleByZoom) blinkController.EndShowFX(); else blinkController.EndHideFX();
    }

    public void RefreshIconVisibilityByRadar( bool justPop )
    {
        if (VisibleByZoom)
        {
            // Acts only when game visibility and the blink controller disagree. justPop jumps to
            // the end state, otherwise the fade starts.
            if (VisibleByGame && !blinkController.Visible)
            {
                if (justPop) blinkController.EndShowFX(); 
                else blinkController.StartShowFX();
            }
            else if (!VisibleByGame && blinkController.Visible)
            {
                if (justPop) blinkController.EndHideFX(); 
                else blinkController.StartHideFX();
            }
        }
        else
        {
            // When zoomed out, the controller records the radar state but is forced hidden, so
            // zooming back in has the right state to show.
            blinkController.SetupVisibility(VisibleByRadar);
            blinkController.EndHideFX();
        }
    }

    public void RefreshMarkersAndVisualHelpers()
    {
        // Model, selection marker, clicking collider and reticle all follow VisibleByUser, so
        // hidden fleets cannot be picked.
        fleetAnimator.SetActive(VisibleByUser);
        ShowSelectionMarker(VisibleByUser && isSelected);
        if (targeteable.GetComponent<Collider>() != null)
            targeteable.GetComponent<Collider>().enabled = VisibleByUser;
        targetedReticle.enabled = VisibleByUser;
    }

    public void AddTracking(VisualFleet fleetToTrack)
    {
        if (fleetToTrack == null)
        {
            Debug.LogWarning("fleetToTrack == null !!");
            return;
        }

        if (trackedFleets.Contains(fleetToTrack))
        {
            Debug.LogWarning("fleetToTrack already tracked in this icon !!");
            return;
        }

        // A new fleet goes to the front and becomes the primary fleet behind ID, TrackedFleet and
        // the animation reports.
        trackedFleets.Insert(0, fleetToTrack);
        SendMessage("OnFleetTrackingChanged");
    }

    public void RemoveTracking(VisualFleet fleetToRemove)
    {
        // Removing a fleet that is not tracked changes nothing, but the tracking-changed message
        // is still sent.
        trackedFleets.Remove(fleetToRemove);
        SendMessage("OnFleetTrackingChanged");
    }

    public void OnShipsConstitutionChanged(List<ShipInfo> newShipsConstitution)
    {
        // With no fleet tracked, no model rebuild happens.
        if (TrackedFleets.Count == 0)
            return;

        if (owner == null)
        {
            Debug.LogError("Trying to change ship constitution in a fleet icon that doesn't have owner");
            return;
        }

        ChangeVisualFleetIcon(owner.race, newShipsConstitution);
    }

    public string GetFleetHullPrefab(RaceType race, List<ShipInfo> ships, out float hullScale)
    {
        // Scale 1 and an empty path mean no hull prefab could be chosen, and the caller falls back
        // to other prefabs.
        hullScale = 1f;
        if (ships == null)
            return string.Empty;

        List<ShipBlueprint> all = FleetHelper.ExtractBlueprints(ships);
        List<ShipBlueprint> ordered = FleetHelper.ReorderByPriority(all);

        if (ordered.Count == 0)
            return string.Empty;

        // The first blueprint after ReorderByPriority decides the model for the whole group.
        ShipHullType type = ordered[0].hull;

        if (string.IsNullOrEmpty(type.GetPrefab()))
            return string.Empty;

        string prefab = type.GetPrefab();
        hullScale = type.hullScale;
        // The %civ% placeholder in the hull prefab path is replaced with the race-specific
        // resource name from ShieldResource.
        return prefab.Replace ("%civ%", 
                               Client.Get().ShieldResource(race.filename.ToLower(), true));
    }

    void ChangeVisualFleetIcon(RaceType race, List<ShipInfo> ships)
    {
        GameObject oldVisualIcon = shipVisualIcon;
        GameObject newVisualIcon = null;

        float hullScale = 1f;

        // Create visual fleet
        string prefabPath = GetFleetHullPrefab(race, ships, out hullScale);
        if (!string.IsNullOrEmpty(prefabPath))
        {
            // Same resolved path as the current model means the model, its rotation and its
            // renderer are kept.
            if (lastShipIconPath == prefabPath)
            {
                return;
            }

            PrefabResource prefabRes = new PrefabResource(prefabPath);
            newVisualIcon = prefabRes.Get();
        }

        // Fallback order: hull prefab, then the race default icon, then the settings default
        // prefab.
        if( newVisualIcon == null )
        {
            if (!string.IsNullOrEmpty(race.defaultFleetIcon))
            {
                prefabPath = race.defaultFleetIcon;
                PrefabResource prefabRes = new PrefabResource(prefabPath);
                newVisualIcon = prefabRes.Get();
                if (newVisualIcon == null)
                {
                    Debug.LogWarning(race.Name + " Race fleet icon prefab not found in resource system: " + prefabPath);
                }
            }
            else
            {
                Debug.LogWarning(race.Name + " Hull Fleet icon prefab not found in resource system: " + prefabPath);
            }
        }

        if (newVisualIcon == null)
            newVisualIcon = setup.fleetIconDefaultPrefab;

        // The chosen prefab is instantiated. The recorded path is whichever path was last tried,
        // which may be the hull path even when a default prefab was used.
        shipVisualIcon = Instantiate(newVisualIcon);
        lastShipIconPath = prefabPath;

        if (fleetAnimator == null)
        {
            fleetAnimator = new GameObject("VisualShipContainer");
            fleetAnimator.transform.parent = modelContainer.transform;
        }

        finalHullScale = hullScale;
        fleetAnimator.transform.localPosition = Vector3.zero;
        fleetAnimator.transform.localScale = Vector3.one * hullScale;

        shipVisualIcon.transform.parent = fleetAnimator.transform;
        shipVisualIcon.transform.localPosition = Vector3.zero;
        // The prefab's own scale is kept after reparenting, so hull scale is applied only through
        // the container.
        shipVisualIcon.transform.localScale = newVisualIcon.transform.localScale;

        if (oldVisualIcon != null)
        {
            // The old model's rotation carries over, so the icon keeps its heading when the model
            // changes.
            shipVisualIcon.transform.localRotation = oldVisualIcon.transform.localRotation;
            // A renderer of the old model goes with it, so the new model's renderer is looked up
            // below.
            if (shipRenderer != null && shipRenderer.transform.IsChildOf(oldVisualIcon.transform))
            {
                shipRenderer = null;
            }
            Destroy(oldVisualIcon);
        }

        shipVisualAnimation = shipVisualIcon.GetComponent<Animation>();

        // Setup linking.
        GalaxyTargeteableLink linker = shipVisualIcon.GetComponent<GalaxyTargeteableLink>();
        if (linker != null)
        {
            linker.targeteableSource = targeteable;
            // A link component routes targeting to this icon's targeteable and may name the
            // renderer to tint.
            shipRenderer = linker.renderer;
        }

        // Without a link, a skinned mesh is tried before a plain mesh. When a link exists but
        // names none, the same search is used.
        if (shipRenderer == null)
        {
            shipRenderer = shipVisualIcon.GetComponentInChildren<SkinnedMeshRenderer>();
        }

        if (shipRenderer == null)
        {
            shipRenderer = shipVisualIcon.GetComponentInChildren<MeshRenderer>();
        }

        if (shipRenderer == null)
        {
            Debug.LogError("ShipRenderer is still null?? something wrong here. " + race.Name + " --> " + prefabPath);
        }

        // Force retrigger of FX Positions.
        this.GetComponent<FleetIconTraveller>().ResetFXPositions();
        this.GetComponent<FleetIconTraveller>().SetFXPositions();
    }

    void SetupSelectionMarker()
    {
        if (selectionMarker != null && selectionMarker.material.HasProperty("_TintColor"))
        {
            // The marker is tinted with the owner's race colour but keeps its original alpha.
            Color baseColor = selectionMarker.material.GetColor("_TintColor");
            Color newColor = Utils.IntToColor(Owner.race.color);
            newColor.a = baseColor.a;
            selectionMarker.material.SetColor("_TintColor", newColor);
        }
    }

    public void ShowSelectionMarker(bool mustShow)
    {
        selectionMarker.gameObject.SetActive(mustShow);
    }

    public void ShowReticle(bool mustShow)
    {
        targetedReticle.gameObject.SetActive(mustShow);
    }

    public void ShowFocusMarker()
    {
        // While the effect is already playing, a second call does not queue another timed end.
        if (visualFXFocusMarker.activeSelf)
            return;

        visualFXFocusMarker.SetActive(true);

        ParticleSystem ps = visualFXFocusMarker.GetComponent<ParticleSystem>();

        // The marker switches itself off after one particle-system duration. An early
        // OnFocusMarkerEnded makes that later call a no-op.
        Invoke("OnFocusMarkerEnded", ps.duration);
    }

    public void OnFocusMarkerEnded()
    {
        if (visualFXFocusMarker.activeSelf)
            visualFXFocusMarker.SetActive(false);
    }

    public void SetOverEffect(bool isOver)
    {
        isMouseHovering = isOver;
    }

    public void ShowBlackHoleFX(Vector3 spawnPos)
    {
        GameObject go = (GameObject)Instantiate(visualFXBlackhole, spawnPos, Quaternion.identity);
        ParticleSystem ps = go.GetComponent<ParticleSystem>();
        // The black-hole effect object destroys itself once its particle duration has elapsed.
        Destroy(go, ps.duration);
    }

    public void UpdateShipColor()
    {
        if (trackedFleets.Count < 1)
            return;
        
        // Outline colouring applies only to fleets of the local civilization.
        if (TrackedFleet.Owner.ID != Client.GetLocalCivilizationID())
            return;

        // Fleets that cannot move get the dim red outline. Guard and sleep get the pulsing
        // outline. Skipping and all other states get the plain look.
        if (!TrackedFleet.CanMove())
        {
            SetOutlineColor();
        }      
        else if (TrackedFleet.CheckStatus(FleetStatus.Guard))
        {
            DarkenShip();
        }
        else if (TrackedFleet.CheckStatus(FleetStatus.Sleep))
        {
            DarkenShip();
        }
        else if (TrackedFleet.CheckStatus(FleetStatus.Skipping))
        {
            LightenShip();
        }
        else 
        {
             LightenShip();
        }
    }

    public void DarkenShip()
    {
        if (shipRenderer == null || shipRenderer.material == null)
        {
            Debug.LogWarning("Trying to change outline color without a material. Check the initialization secuence because something is wrong there.");
            return;
        }

        // The original light level is read once and reused, so repeated darkening never compounds.
        if (normalFactor == 0)
        {
            normalFactor = shipRenderer.material.GetFloat("_AddLight");
            darkenFactor = normalFactor * 0.5f;
        }

        shipRenderer.material.SetFloat("_AddLight", normalFactor);
        
        // Pulse: during the first half of guardColorLerpTime the outline blends min toward max,
        // during the second half back again. The timer advances each call, so the pulse moves only
        // when this runs every frame.
        if( currentGuardColorTime <= guardColorLerpTime * 0.5f )
            shipRenderer.material.SetColor("_OutlineColor", Color.Lerp(minGuardColor, maxGuardColor, currentGuardColorTime));
        else
            shipRenderer.material.SetColor("_OutlineColor", Color.Lerp(maxGuardColor, minGuardColor, currentGuardColorTime - guardColorLerpTime * 0.5f));

        currentGuardColorTime += Time.deltaTime; 
        if (currentGuardColorTime > guardColorLerpTime)
        {
            currentGuardColorTime = 0.0f;
        }
          
    }

    public void LightenShip()
    {
        if (shipRenderer == null || shipRenderer.material == null)
        {
            Debug.LogWarning("Trying to change outline color without a material. Check the initialization secuence because something is wrong there.");
            return;
        }

        if (normalFactor == 0)
        {
            normalFactor = shipRenderer.material.GetFloat("_AddLight");
            darkenFactor = normalFactor * 0.5f;
        }

        shipRenderer.material.SetFloat("_AddLight", normalFactor);
        // Restores the full light level and a black outline, which undoes both the pulse and the
        // red outline.
        shipRenderer.material.SetColor("_OutlineColor", Color.black);
    }

    public void SetOutlineColor()  
    {
        if (shipRenderer.material == null)
        {
            Debug.LogWarning("Trying to change outline color without a material. Check the initialization secuence because something is wrong there.");
            return;
        }

        if (normalFactor == 0)
        {
            normalFactor = shipRenderer.material.GetFloat("_AddLight");
            darkenFactor = normalFactor * 0.5f;
        }

        // Half light plus a red outline marks a fleet that cannot move.
        shipRenderer.material.SetFloat("_AddLight", darkenFactor);
        shipRenderer.material.SetColor ("_OutlineColor", Color.red);
    }

    public void ShowEstimatedTravelPath(VisualFleet forFleet, NavigationNode destiny, float travelSpeed = 0.0f)
    {
        if (estimatedPathDrawer != null)
        {
            // The same destination keeps the existing preview. Any other destination replaces it.
            if (estimatedPathDrawer.Builder.DestinyNode == destiny)
                return;

            HideEstimatedTravelPath();
        }

        // A null destination only clears the preview.
        if (destiny == null)
            return;

        if (estimatedPathDrawer != null)
        {
            Reporter.LogWarning("There's still a reference to a path drawer. Orphan will be generated.");
        }

        List<NavigationNode> estimatedPath = forFleet.PlotPath(destiny);

        PathBuilder estimatedPB = new PathBuilder();
        estimatedPB.Setup(owner, manager);
        // The preview path starts at the icon's current position and uses travel times estimated
        // from the given speed.
        estimatedPB.CreateFullPath(transform.position, estimatedPath,
            Fleet.EstimateTravelTimes(forFleet.Owner, estimatedPath, travelSpeed), false, forFleet.IsRedirecting());

        estimatedPB.GetPathSnapShot(forFleet.TravelProgressInitial);

        estimatedPathDrawer = PathDrawer.Create(forFleet, setup.pathSetupEstimated, estimatedPB, true);
        // Copies the course path's step and dot settings, so the preview draws with the same
        // spacing.
        estimatedPathDrawer.SetStep(coursePath.Step, coursePath.Dot);
        estimatedPathDrawer.Show(VisibleByUser, estimatedPB.GetFullETA());
    }

    public void HideEstimatedTravelPath()
    {
        PathDrawer.Remove(ref estimatedPathDrawer);
    }

    public void ResetPath()
    {
        coursePath.Reset(true);
    }

    public bool IsPlayingAnimation(string animationName)
    {
        if (shipVisualAnimation == null)
            return false;

        return shipVisualAnimation.IsPlaying(animationName);
    }

    public void PlayAnimation (string animationName)
    {
        if (shipVisualAnimation != null)
            shipVisualAnimation.Play(animationName);
    }

    public void SetupAnimation(AnimationState animState)
    {
        currentAnimState = animState;
    }

    public void DispatchAnimBegin()
    {
        Manager.ReportAnimationBegin (TrackedFleet, currentAnimState);
    }

    public void DispatchAnimEnded()
    {
        Manager.ReportAnimationEnd(TrackedFleet, currentAnimState);
    }

    public void OnBecomingInvisibleByPixelRadar()
    {
        
    }

    public void OnBecomingVisibleByPixelRadar()
    {
       
    }

    public void OnSetFullyInvisibleByPixelRadar()
    {
        
    }

    public void OnSetFullyVisibleByPixelRadar()
    {
        
    }

    public float GetDetectionDistance()
    {
        // The largest detection distance among tracked fleets, or 0 when none are tracked.
        float maxValue = 0f;
        foreach( var v in TrackedFleets )
        {
            float d = v.GetDetectionDistance();

            if (d > maxValue)
                maxValue = d;
        }

        return maxValue;
    }

    public void SetupFXBlinkVisibility( bool visible )
    {
        blinkController.SetupVisibility(visible);
    }

    public void AnimateSpawning()
    {
        if (splitAnim != null)
        {
            splitAnim.Play("SplitScaler");
            // Sample applies the animation's current frame immediately instead of waiting for the
            // next update.
            splitAnim.Sample();
        }
    }
}
