/*
 * Drives the galaxy-map camera every frame. LateUpdate does one of three things: plays a scripted
 * CameraTransition, follows a locked planet or combat scene, or runs free control. In free
 * control, Zoom, Pan, UpdateFoV and UpdatePosition turn wheel, key, drag, screen-edge and eye-gaze
 * input into a zoom value in [0..1] and a ground target point. UpdatePosition converts zoom and
 * targetPos into the rig's pitch and distance, so most entry points only edit zoom, targetZoom or
 * targetPos and let the next frame place the camera. Planet and combat locks save the rig pose and
 * field of view on entry and restore them on exit, swapping UI states as they go. Initialize is
 * needed before LateUpdate, since it adds the extended view, reads settings and sets
 * cameraReference.
 */
using Backend.Core;
using Backend.Settlements;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Galaxy.GalaxyModels;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Rewired;

using Tobii.EyeTracking;
using System;
using System.Linq;

public class GalaxyCamera : MonoBehaviour, IMessageReceiver
{
    /// <summary>
    /// Set from guided-tutorial messages; while a tutorial step runs, the arrow keys no longer
    /// switch colonies in planet lock view.
    /// </summary>
    private bool isRunningGuidedTutorial;
    #region Movement Parameters

    public float movementSpeed;

    public bool borderMovementEnabledOnEditor;

    /// <summary>
    /// Added in Initialize; UpdatePosition gives it the zoom and an animating flag, then shifts the
    /// rig by its ExtendedViewOffset.
    /// </summary>
    private MapCameraExtendedView extendedView;
    private SettingsGroup tobiiSettings;

    // Drag control variables.

    public float panReleaseDecay = 0.9f;
    private Vector3 inputPosition; // Last known position from which the drag was done.
    private Vector3 lastInputPan; // Used for post-decay after drag release.
    private bool inputDrag; // Is the user dragging?
    /// <summary>
    /// Screen input position sampled at the start of each galaxy-view frame; Zoom uses it as the
    /// default anchor point.
    /// </summary>
    private Vector3 inputPos;
    /// <summary>
    /// Ground point the camera looks at; UpdatePosition places the rig at this point minus the view
    /// direction times the zoom-derived distance.
    /// </summary>
    private Vector3 targetPos;
    /// <summary>
    /// While true, Pan eases targetPos toward centeringTo each frame; wheel zoom, axis or edge
    /// panning, dragging, Tab and new transitions clear it.
    /// </summary>
    private bool centering;
    private Vector3 centeringTo;
    /// <summary>
    /// Keeps the last non-zero pan input, so edge speed still has a direction while
    /// borderMovementSpeed decelerates after input stops.
    /// </summary>
    private Vector3 panDirection;

    // Border pan.

    public float cameraBoundingLimit = 150.0f;
    /// <summary>
    /// Scales how fast Pan pulls targetPos back once the screen centre's ground point is farther
    /// from the origin than the allowed radius.
    /// </summary>
    public float rubberBanding = 5.0f;

    /// <summary>
    /// True: a cursor anywhere in the edge band pans along the direction from screen centre to
    /// cursor. False: each edge sets its own axis to plus or minus one.
    /// </summary>
    public bool borderMovementByAngle = true;
    /// <summary>
    /// Accelerated while any pan input exists and decelerated otherwise; Pan reads only the x
    /// component of its current speed.
    /// </summary>
    public VectorAcceleration borderMovementSpeed;
    /// <summary>
    /// Multiplier on edge pan speed by zoom; the default rises from 0.15 at zoom 0 to 1 at zoom 1.
    /// </summary>
    public AnimationCurve borderMovementSpeedByZoom = AnimationCurve.Linear(0, 0.15f, 1, 1);
    public float borderMovementBandSize = 10.0f;

    // Zoom control variables.

    public bool altZoomEnabled = true;
    /// <summary>
    /// Camera distance at zoom 1 when altZoomEnabled; Initialize replaces it with the height
    /// computed to fit the whole galaxy.
    /// </summary>
    public float altZoomGalaxyDistance = 200.0f;
    public float altZoomSystemDistanceFar = 50.0f;
    public float altZoomSystemDistanceNear = 3.0f;
    /// <summary>
    /// Enables the band between the galaxy limit and altZoomBarrierThredshold in which Zoom keeps
    /// pushing targetZoom back down, plus the snap to 1 when a zoom-out passes the threshold.
    /// </summary>
    public bool altZoomBarrierEnabled = true;
    public bool altZoomBarrierDoubleWheelBreak = true;
    /// <summary>
    /// Zoom at or below this counts as star-system view (IsZoomShowingStarSystems); crossing it
    /// plays the zoom sounds.
    /// </summary>
    public float altZoomBarrierThredshold = 0.8f;
    /// <summary>
    /// Strength of the pull in the barrier band; each frame Zoom removes (targetZoom - limit) *
    /// force * dt plus force * 0.05 * dt.
    /// </summary>
    public float altZoomBarrierForce = 4.0f;

    /// <summary>
    /// minZoom and maxZoom set the camera distance range only when altZoomEnabled is false;
    /// Initialize also sets maxZoom to the computed galaxy height.
    /// </summary>
    public float minZoom = 3.0f;
    public float maxZoom = 200.0f;

    public bool accumulateWheelSteps = true; //does the mouse wheel accumulate speed.
    public float zoomSpeedWheel = .5f; // Camera will be updated every seconds, needs a zoom factor to make things smoother.
    public float zoomAccelerationWheel = 0.9f; // Allows to have different zoom speeds at galaxy level and system level
    public float zoomAccelerationWheelReduce = 10; // Allows to have different zoom speeds at galaxy level and system level
   
    /// <summary>
    /// Per-frame easing fraction in thousandths at 60 fps: 98 moves zoom 9.8% of the remaining gap
    /// per 1/60 s frame.
    /// </summary>
    public float zoomSmoothness = 98f; // Zoom easing.
    /// <summary>
    /// Scales each wheel step by zoom; which end of the curve is read depends on the wheel
    /// direction (see Zoom).
    /// </summary>
    public AnimationCurve ZoomingRate = AnimationCurve.Linear(0, 1, 1, 0.5f);

    /// <summary>
    /// Wheel input summed across consecutive wheel frames when accumulateWheelSteps is set; reset
    /// to zero on the first frame without wheel input.
    /// </summary>
    private float accumulatedWheel;
    /// <summary>
    /// True after Tab zoomed fully out; a second Tab returns to savedZoom, and wheel input or
    /// leaving zoom 1 toward another target clears it.
    /// </summary>
    private bool forcedZoom;
    /// <summary>
    /// Must be assigned in the scene: Tab writes the pre-zoom-out target position into it and later
    /// uses it as the smart-targeting goal.
    /// </summary>
    public Transform savedTransform;

    // Zoom management functions.

    public float zoom = 1.0f; // Current zoom [0..1], relative to maxSize and minSize.
    /// <summary>
    /// Zoom eases toward this every frame; Zoom clamps it to [0..1] before easing.
    /// </summary>
    public float targetZoom = 1.0f; // Target zoom [0..1].
    /// <summary>
    /// Zoom level remembered by the Tab zoom-out and by the gaze bungee zoom, restored when they
    /// end.
    /// </summary>
    private float savedZoom = 1.0f;

    // Field of View management.

    private float cameraPitch;
    /// <summary>
    /// Pitch curve sampled at 1 - zoom and scaled by -45 degrees; with the default, zoom 1 looks
    /// straight down and zoom 0 tilts to 45 degrees.
    /// </summary>
    public AnimationCurve TiltFactor = AnimationCurve.Linear(0, 0, 1, 1);  // Field of View when close.
    /// <summary>
    /// UpdateFoV samples FOVChange at 1 - zoom, so with the default linear curve zoom 1 gives
    /// FieldOfViewMin and zoom 0 gives FieldOfViewMax.
    /// </summary>
    public float FieldOfViewMin = 60; // Field of View when close.
    public float FieldOfViewMax = 120; // Field of View when far.
    public AnimationCurve FOVChange = AnimationCurve.Linear(0, 0, 1, 1);

    // Camera rotation.

	public Vector3 camRotation = Vector3.zero;
    /// <summary>
    /// Scales camRotation by the curve at 1 - zoom before UpdatePosition applies it as the game
    /// camera's local rotation.
    /// </summary>
    public AnimationCurve camRotationCurve = AnimationCurve.Linear(0, 1, 1, 1);

    // Skybox color management.

    public bool skyboxColorEnabled = false;
    public Color skyboxColorNear = Color.grey;
    public Color skyboxColorFar = Color.grey;
    public AnimationCurve skyboxColorCurve = AnimationCurve.Linear(0, 0, 1, 1);
    /// <summary>
    /// Copied from the current skybox on first use so tint changes go to this instance, which then
    /// replaces RenderSettings.skybox.
    /// </summary>
    private Material skyboxMaterial = null;

    // Visual Intro.

    public float introDuration = 4.0f;
    /// <summary>
    /// Set by SetIntro; when the transition finishes, LateUpdate pops the intro UI state and clears
    /// it.
    /// </summary>
    private bool introActive = false;

    // Star System View controls.

    public float starLockZoom; // If zoom changes too fast, instead use the zoom level.
    public float starLockDamp = .1f;
    public float starLockIntroDelay = 2.0f;
    /// <summary>
    /// Added to a star's position to form the destination for star transitions and
    /// StartTransitionToGalaxyVisualPosition.
    /// </summary>
    public Vector3 starLockOffset = Vector3.zero;
    
    public GameObject combatPrefabAsteroid;
    public GameObject combatPrefabWarpGate;
    public GameObject combatPrefabGeneric;
    public GameObject combatPrefabAntaranRelic;
    public GameObject combatPrefabAntaranPortal;
    public Material combatSkybox;
    /// <summary>
    /// Scene instantiated for non-planet combat locks; ExitLockView and ExitLockViewUI destroy it
    /// and restore the skybox saved in combatOrigSkybox.
    /// </summary>
    private GameObject combatGameObject;
    private Material combatOrigSkybox;

    /// <summary>
    /// Centering moves targetPos by 1/centeringPower of the remaining gap per frame: 10 closes 10%
    /// each frame.
    /// </summary>
    public float centeringPower = 10;

    public bool smartTargetingEnabled = true;
    /// <summary>
    /// Radius, multiplied by the galaxy scale, around the ground point under the cursor within
    /// which a zoom-in picks a star to glide toward.
    /// </summary>
    public float smartTargetingDistance = 1.0f;
    /// <summary>
    /// Reset on each zoom-in frame that has a target; once it runs out and zoom is within 0.01 of
    /// its target, LateUpdate ends smart targeting.
    /// </summary>
    public float smartTargetingDuration = 0.3f;
    public float smartTargetingCancelDistance = 0.05f;
    /// <summary>
    /// Sampled at zoom; MoveTowards covers distance * power * dt each frame, so 3 at 60 fps closes
    /// 5% of the gap per frame, and 0 disables the glide.
    /// </summary>
    public AnimationCurve smartTargetingCenterPower = AnimationCurve.Linear(0, 3, 1, 3);

    private Transform smartTargetingAt;
    private float smartTargetingTimer;
    private bool smartTargetingIsActive;


    /// <summary>
    /// Offset added to the planet view camera's position, scaled by planetLockZoomInCurve over
    /// planetLockZoomInDuration after a lock.
    /// </summary>
    public Vector3 planetLockZoomIn;
    public float planetLockZoomInDuration = 1.0f;
    public AnimationCurve planetLockZoomInCurve = AnimationCurve.Linear(0, 0, 1, 1);
    private float planetLockZoomInTimer = 0.0f;

    private bool planetLocked;
    private Vector3 planetLockCamOrigPos;
    private Quaternion planetLockCamOrigRot;
    private float planetLockOrigFOV;
    /// <summary>
    /// Locked body: a PlanetInfo for planet locks or any CelestialBodyInfo for combat locks.
    /// Non-null blocks free camera control in LateUpdate; with planetLockAt also set, the camera
    /// follows the planet.
    /// </summary>
    private CelestialBodyInfo planetLockPi;
    /// <summary>
    /// Transform of the locked planet; its parent is the StarIcon used for planet indexing and the
    /// object raised while locked.
    /// </summary>
    private Transform planetLockAt;
    private bool interplanetaryInterpolation;

    public AnimationCurve interplanetarySpeed = AnimationCurve.EaseInOut(0, 7.5f, 1, 10);
    public AnimationCurve interplanetaryScaling = AnimationCurve.EaseInOut(0, 7.5f, 1, 10);
    public float interplanetaryTransitionLength = 1.0f;

    public ActivityManager activeMgr;

    /// <summary>
    /// Chooses which of the four showFullPlanet offset and rotation pairs is used; ExitLockView,
    /// ExitLockViewUI and SetPlanetLockUI reset it to None.
    /// </summary>
    private MessageCombatType combatLockType;

    /// <summary>
    /// When set, Zoom moves targetPos in step with zoom progress from bungeeZoomInitialZoom to
    /// targetZoom instead of easing toward the target star.
    /// </summary>
    private bool matchSmartTargetingWithZoom;
    private Vector3 matchWithZoomCameraInitialPosition;
    private float bungeeZoomInitialZoom;

    /// <summary>
    /// Gaze button held but the activation delay not yet reached; releasing in this state centres
    /// on the gaze point instead of zooming out.
    /// </summary>
    private bool gazeButtonDelayActive;
    private float gazeButtonAccumulatedDelay;
    /// <summary>
    /// Zoomed out by holding the gaze button; releasing either restores savedZoom or dives into the
    /// star nearest the gaze (see PerformGazeZoom).
    /// </summary>
    private bool bungeeZoomActive;
    private bool shouldStartZoom_UNUSED;
    private bool shouldCenterToGaze_UNUSED;

    /// <summary>
    /// Smoothed ground point near the gaze, used as the anchor when zooming in with gaze tracking.
    /// </summary>
    private Vector3 zoomDestination;

    public CameraTransition transition = new CameraTransition();

    /// <summary>
    /// The rig transform that UpdatePosition, transitions and locks move and rotate; the game
    /// camera's local rotation and field of view are set separately.
    /// </summary>
    private Transform cameraReference;

    /// <summary>
    /// Only its length is read: with six or more entries and no combat, the full-planet view uses
    /// the normal offset plus 0.75 units along the view direction.
    /// </summary>
    public float[] distanceToPlanet;

    public float maximumDistanceToPlane = 10.0f;
    /// <summary>
    /// Visible star and development lists are rebuilt only after the camera moves at least this far
    /// from where they were last built.
    /// </summary>
    public float cacheDist = 0.1f;
    public Rect visibleStarsRect = new Rect(-0.5f, -0.5f, 1.5f, 1.5f);
    /// <summary>
    /// Viewport rectangle used to test planet and warp gate visibility and, widened per star, star
    /// visibility in UpdateVisibleStars.
    /// </summary>
    public Rect visiblePlanetsRect = new Rect(-0.1f, -0.1f, 1.0f, 1.0f);

    public bool showFullPlanet = false;

    /// <summary>
    /// Fleet actions are shown while the camera's height is below this value.
    /// </summary>
    public float showFleetsActionsDistance = 130.0f;

    public AnimationCurve starNamesAlphaCurve = AnimationCurve.Linear(0, 1, 1, 0);
    public AnimationCurve planetInfoAlphaCurve = AnimationCurve.Linear(0, 1, 1, 0);
    public AnimationCurve planetInfoScaleCurve = AnimationCurve.Linear(0, 1, 1, 0);
    public AnimationCurve empireLinesAlphaCurve = AnimationCurve.Linear(0, 0, 1, 1);
    public AnimationCurve transitionCurve = AnimationCurve.Linear(0, 0, 1, 1);

    private HashSet<PlanetInfo> visiblePlanets = new HashSet<PlanetInfo>();
    private List<StarIcon> visibleStars = new List<StarIcon>();
    /// <summary>
    /// Cached result of GetVisibleDevelopments, returned unchanged while the camera stays within
    /// cacheDist.
    /// </summary>
    private HashSet<CelestialBodyInfo> visibleDevelopments = new HashSet<CelestialBodyInfo>();

    /// <summary>
    /// Each offset is subtracted from the reference position captured when full view opens; the
    /// matching rotation is the pose the rig blends to.
    /// </summary>
    public Vector3 showFullPlanet_Normal_Offset = new Vector3(-0.8f, 0.7f, 2.0f);
    public Quaternion showFullPlanet_Normal_Rot = new Quaternion(-0.025f, -0.015f, 0.04f, 1.0f);
    
    public Vector3 showFullPlanet_FleetCombat_Offset = new Vector3(-0.8f, 0.7f, 2.0f);
    public Quaternion showFullPlanet_FleetCombat_Rot = new Quaternion(-0.025f, -0.015f, 0.04f, 1.0f);

    public Vector3 showFullPlanet_Bombard_Offset = new Vector3(-0.8f, 0.7f, 2.0f);
    public Quaternion showFullPlanet_Bombard_Rot = new Quaternion(-0.025f, -0.015f, 0.04f, 1.0f);
    
    public Vector3 showFullPlanet_Invade_Offset = new Vector3(-0.8f, 0.7f, 2.0f);
    public Quaternion showFullPlanet_Invade_Rot = new Quaternion(-0.025f, -0.015f, 0.04f, 1.0f);
    
    public AnimationCurve ShowFullPlanetCurve = AnimationCurve.Linear(0,0,1,1);
    public float showFullPlanetTransitionTime = 1.0f;

    /// <summary>
    /// Rig position when full planet view started; the per-type offsets are measured from it.
    /// </summary>
    private Vector3 showFullPlanetCamRefPos;
    /// <summary>
    /// Seconds into the full-view blend, counted up to showFullPlanetTransitionTime both when
    /// opening and when reverting.
    /// </summary>
    private float showFullPlanetCamPosTimer;
    private Vector3 showFullPlanetPreviousCamPos;
    private Quaternion showFullPlanetPreviousCamRot;
    /// <summary>
    /// True while the rig blends back from full planet view; the blend ends by popping
    /// UIStateFullPlanet.
    /// </summary>
    private bool showFullPlanetRevertInProgress;

    /// <summary>
    /// Set only by SetCombatLockAntaranPortal, so ExitLockView takes the combat-scene path, then
    /// cleared.
    /// </summary>
    private bool isAntaranPortalLock;

    /// <summary>
    /// Remembers that a left drag switched to the drag cursor, so the release can restore the
    /// normal cursor once.
    /// </summary>
    private bool wasDragging = false;

    #endregion

    #region Camera Position Control

    /// <summary>
    /// Receiver for the transition-ended message; when null, the message is dispatched through the
    /// universe instead.
    /// </summary>
    private IMessageReceiver transitionListener;
    private ObjectBase transitionFocus;

    /// <summary>
    /// Snapshot written by PushStarUI and restored by PopStarUI.
    /// </summary>
    private Vector3 stackStarPos;
    private Quaternion stackStarRot;
    private float stackZoom;
    #endregion

    static Func<GameObject, Vector3> gcf;

    /// <summary>
    /// Set by ExitLockViewUI; the next ProjectClamped call with a point past the camera rect clears
    /// it and returns zero instead of a ground hit.
    /// </summary>
    bool exitSaveUI;

    /// <summary>
    /// Camera positions at the last rebuild of the visibility caches; ResetCameraLookingAtCache
    /// zeroes them to force a rebuild.
    /// </summary>
    Vector3 lastPlanetsCamPos;
    Vector3 lastStarsCamPos;
    Vector3 lastDevelopmentsCamPos;

    /// <summary>
    /// Cleared by guided-tutorial messages or setUserZoomInteraction; when false, Pan returns at
    /// once, ignoring keys, edges and drag.
    /// </summary>
    private bool allowUserInteraction = true;

    /// <summary>
    /// Only guided-tutorial messages are handled; each one overwrites both interaction flags and
    /// whether a tutorial is running.
    /// </summary>
    public void OnMessage(Message msg)
    {
        if (msg.IsType<MessageGuidedTutorial>())
        {
            MessageGuidedTutorial gtMessage = msg as MessageGuidedTutorial;
            allowUserInteraction = gtMessage.AllowCameraInteraction;
            allowZoomInteraction = gtMessage.AllowCameraZoom;
            isRunningGuidedTutorial = gtMessage.CurrentStep != MessageGuidedTutorial.Step.S00_NoTutorial;
        }
    }

    /// <summary>
    /// Registration is paired with the unregistration in OnDestroy, using the same type and
    /// argument.
    /// </summary>
    public virtual void Awake()
    {
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this, -1);
    }

    public void OnDestroy()
    {
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this, -1);
    }

    /// <summary>
    /// Zeroing the stored positions makes the next visibility queries rebuild, unless the camera is
    /// within cacheDist of the origin.
    /// </summary>
    public void ResetCameraLookingAtCache()
    {
        lastDevelopmentsCamPos = Vector3.zero;
        lastPlanetsCamPos = Vector3.zero;
        lastStarsCamPos = Vector3.zero;
    }

    /// <summary>
    /// Sets up the extended view, settings and rig, then computes the camera height that fits the
    /// whole galaxy at the widest field of view and uses it as the zoom-1 distance.
    /// </summary>
    public void Initialize()
    {
        extendedView = gameObject.AddComponent<MapCameraExtendedView>();
        extendedView.scaleNear = 0.1f;
        extendedView.scaleFar = 1.0f;

        tobiiSettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);

        cameraReference = GameStage.Ref.cameraObj;

        // Returning here leaves maxZoom and altZoomGalaxyDistance at their inspector values and
        // skips the first placement.
        if (FieldOfViewMin <= 0)
        {
            Debug.LogError("Invalid FieldOfViewMin (" + FieldOfViewMin + ")");
            return;
        }

        GameStage.Ref.gameCamera.fieldOfView = FieldOfViewMin;

        // Calculating the maximum camera height.

        float maxDistance = 0;
        // Largest star distance from the origin gives the galaxy radius before the solar system
        // radius is added.
        foreach (Star star in Client.GetUniverse().Stars)
        {
            if (maxDistance < star.Position.Length())
            {
                maxDistance = star.Position.Length();
            }
        }

        // Use some math to calculate the maximum zoom, the smallest distance between the camera and the galaxy.

        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();

        // Width of galaxy.
        float galaxyW = (maxDistance + SolarSystemGenerator.GetSolarSystemRadius()) * stage.setup.scaleGalaxy;

        // Triangle h.
        float hipotenuse = Mathf.Abs(galaxyW / Mathf.Sin(FieldOfViewMax * 0.5f * Mathf.Deg2Rad));


        // Rotation of the camera!
        float AngleX = (CalculatePitch(1) + 90);
        // The default tilt curve gives CalculatePitch(1) = 0, so AngleX is 90 and the forward
        // vector points straight down, making camHeight equal to the hypotenuse; a galaxyW of 100
        // with a 120 degree maximum FOV gives 100 / sin 60 ≈ 115.5.
        float AngleY = 0;
        float AngleZ = 0;

        Quaternion rot_z = Quaternion.Euler(AngleX, AngleY, AngleZ);
        Vector3 localForward = rot_z * Vector3.forward * hipotenuse;
        // Only the vertical component is kept, so with a tilted zoom-1 pitch the height is less
        // than the full distance.
        float camHeight = Mathf.Abs(localForward.y);

        // Per-size camera offset from the galaxy model data, added only when both the model and
        // the size entry exist.
        GalaxyType galaxyModel = SerializedData<GalaxyType>.Get(Client.Get().config.galaxyModel);
        if (galaxyModel != null)
        {
            ModelledGalaxyData galaxySize = galaxyModel.GetGalaxySize(Client.Get().config.galaxySize);
            if (galaxySize != null)
            {
                camHeight += galaxySize.CameraOffset;
            }
        }

        // Both distance ranges end at this height, so zoom 1 fits the galaxy whether or not
        // altZoomEnabled is set.
        altZoomGalaxyDistance = camHeight;
        maxZoom = camHeight;


        // Default values for the camera.

        Vector3 pos = GameInput.Get().GetInputPosition();
        inputPos = pos;


        // Starts fully zoomed out; pitch is updated before position, since UpdatePosition reads
        // cameraPitch.
        zoom = 1.0f;
        targetZoom = 1.0f;

        UpdatePitch();
        UpdatePosition();
        UpdateFoV();

        isAntaranPortalLock = false;

    }

    public Vector3 GetCamTargetPos() { return targetPos; }
    public float GetCamTargetZoom() { return targetZoom; }

    /// <summary>
    /// Compares camera height, not zoom, so a planet or combat lock that moves the rig changes the
    /// answer.
    /// </summary>
    public bool ShouldShowFleetsActions()
    {
        return DistanceToGround() < showFleetsActionsDistance;
    }

    /// <summary>
    /// Blocks wheel, page keys, Tab and gaze zoom input; scripted zoom changes still run.
    /// </summary>
    private bool allowZoomInteraction = true;
    public void setZoomInteraction(bool zoom) { allowZoomInteraction = zoom; }
    /// <summary>
    /// Sets zoom input and all other user camera interaction together.
    /// </summary>
    public void setUserZoomInteraction(bool zoom) { allowZoomInteraction = zoom; allowUserInteraction = zoom; }

    public bool canInteract() { return allowUserInteraction; }

    /// <summary>
    /// instant sets zoom and its target together; otherwise the target is set and Zoom eases
    /// toward it.
    /// </summary>
    public void SetZoomTo(float zoom, bool instant = false)
    {
        if(!instant)
            this.targetZoom = zoom;
        else
        {
            this.zoom = zoom;
            this.targetZoom = zoom;
        }
    }

    public bool IsZoomShowingGalaxy()
    {
        return !IsZoomShowingStarSystems();
    }

    /// <summary>
    /// With the default threshold of 0.8, zoom 0.8 and below is star-system view; this also decides
    /// which filter set AutoContext uses.
    /// </summary>
    public bool IsZoomShowingStarSystems()
    {
        return zoom <= altZoomBarrierThredshold;
    }

    public bool IsPlayingAutomatedTransition()
    {
        return transition != null && transition.IsPlaying();
    }

    public void SetZoomToOuterStarSystem(bool instant = false)
    {
        // With default fields the limit is 50 / (200 - 3) ≈ 0.254; Initialize changes
        // altZoomGalaxyDistance, so the real value depends on galaxy size.
        SetZoomTo(altZoomSystemDistanceFar / (altZoomGalaxyDistance - altZoomSystemDistanceNear), instant);
    }

    public bool IsTransitioningFromFullToPlanet()
    {
        return showFullPlanetRevertInProgress;
    }

    /// <summary>
    /// Each galaxy-view frame runs at most one of three modes: a playing transition, a planet lock,
    /// or free control when nothing is locked. A combat scene lock sets planetLockPi without
    /// planetLockAt, so neither the lock nor the free mode runs and the camera stays put.
    /// </summary>
    public virtual void LateUpdate()
    {
        // Snap targets for focus are refreshed only while eye gaze is being tracked.
        if (Tobii.EyeTracking.EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
        {
            UpdateGamepadSnapping();
        }

        if (GameStage.Ref.CurrentStage is StageGalaxyView)
        { 
            inputPos = GameInput.Get().GetInputPosition();
                       
            // Capped at 1/30 s, so a long frame moves easing, timers and rubber banding no further
            // than two 60 fps frames.
            float dt = Mathf.Min(Time.deltaTime, 1.0f / 30.0f);

            if (transition.IsPlaying())
            {
                transition.Update();

                // Zoom transitions are replayed through WarpTo, keeping zoom, targetPos and pitch
                // in sync; other transitions set the rig pose straight from the keyframe.
                if (transition.IsZoomTransition())
                    WarpTo(transition.GetPosition(), transition.GetZoom());
                else SetKey(transition.GetCurrent());

                // First frame after the transition ends: close the intro state, reopen the planet
                // UI if a planet is locked, then notify the listener.
                if (!transition.IsPlaying())
                {
                    if (introActive)
                    {
                        UIManager.Get().PopState("intro", true);
                        introActive = false;
                    }

                    // Any planet or espionage state is popped first, so a single fresh
                    // UIStatePlanet for the locked planet ends up on top.
                    if (planetLockPi != null)
                    {
                        if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStatePlanet))
                        {
                            UIManager.Get().PopState<UIStatePlanet>(true);
                        }
                        if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStateEspionage))
                        {
                            UIManager.Get().PopState<UIStateEspionage>(true);
                        }

                        UIManager.Get().PushState<UIStatePlanet>((planetLockPi as PlanetInfo).planetObj.obj, false);
                    }

                    FinishTransition();
                }
            }
            else if (planetLocked || planetLockAt != null || interplanetaryInterpolation)
            {
                // Arrow keys hand colony switching to the planet UI and skip the rest of the
                // frame, including the skybox update.
                if (!isRunningGuidedTutorial && GameInput.Get().GetKeyDown(KeyCode.LeftArrow))
                {
                    LockPreviousColony();
                    return;
                }
                else if (!isRunningGuidedTutorial && GameInput.Get().GetKeyDown(KeyCode.RightArrow))
                {
                    LockNextColony();
                    return;
                }

                if (planetLockPi != null)
                {
                    // Zoom-in timer for the lock animation; 0.5 s into a 1 s duration samples the
                    // curve at 0.5.
                    planetLockZoomInTimer += dt;
                    float planetZoomTimeNormalized = planetLockZoomInTimer / planetLockZoomInDuration;
                    Camera cameraPlanet = planetLockPi.GetViewCamera();

                    Vector3 targetPos;
                    // The first branch keeps the normal offset but moves 0.75 units along the view
                    // direction; combat or a short distance table uses the per-type offset.
                    if (combatLockType == MessageCombatType.None && distanceToPlanet.Length >= 6)
                    {
                        targetPos = showFullPlanetCamRefPos - showFullPlanet_Normal_Offset - transform.forward * -0.75f;
                    }
                    else 
                    {
                        targetPos = showFullPlanetCamRefPos - (Vector3)Utils.EnumToValue(combatLockType,
                            showFullPlanet_Normal_Offset,  
                            showFullPlanet_FleetCombat_Offset, 
                            showFullPlanet_Bombard_Offset, 
                            showFullPlanet_Invade_Offset);
                    }

                   
                    // Rotation is always picked by combat type, whichever branch chose the
                    // position above.
                    Quaternion targetRot = (Quaternion)Utils.EnumToValue(combatLockType,
                        showFullPlanet_Normal_Rot,  
                        showFullPlanet_FleetCombat_Rot, 
                        showFullPlanet_Bombard_Rot, 
                        showFullPlanet_Invade_Rot);

                    // Revert: the timer counts up but the blend uses 1 - t, so the rig starts at
                    // the full-view pose and returns to showFullPlanetPreviousCamPos; the state
                    // pops only once the timer has been clamped to exactly the duration.
                    if (showFullPlanetRevertInProgress)
                    {
                        if (showFullPlanetCamPosTimer < showFullPlanetTransitionTime)
                            showFullPlanetCamPosTimer += dt;
                        else if (showFullPlanetCamPosTimer > showFullPlanetTransitionTime)
                            showFullPlanetCamPosTimer = showFullPlanetTransitionTime;
                        else
                        {
                            showFullPlanetRevertInProgress = false;
                            UIManager.Get().PopState<UIStateFullPlanet>(true);
                        }

                        cameraReference.transform.position = Vector3.Lerp(showFullPlanetPreviousCamPos, targetPos, ShowFullPlanetCurve.Evaluate(1 - showFullPlanetCamPosTimer / showFullPlanetTransitionTime));
                        cameraReference.transform.rotation = Quaternion.Lerp(showFullPlanetPreviousCamRot, targetRot, ShowFullPlanetCurve.Evaluate(1 - showFullPlanetCamPosTimer / showFullPlanetTransitionTime));
                    }
                    else if (showFullPlanet)
                    {
                        // Opening: the timer overshoots on one frame and is clamped back, and at
                        // that point the UI state is told the camera transition finished.
                        if (showFullPlanetCamPosTimer < showFullPlanetTransitionTime)
                            showFullPlanetCamPosTimer += dt;
                        else if (showFullPlanetCamPosTimer > showFullPlanetTransitionTime)
                        {
                            showFullPlanetCamPosTimer = showFullPlanetTransitionTime;
                            UIManager.Get().GetCurrentState().OnCameraTransitionFinished();
                        }

                        cameraReference.transform.position = Vector3.Lerp(showFullPlanetPreviousCamPos, targetPos, ShowFullPlanetCurve.Evaluate(showFullPlanetCamPosTimer / showFullPlanetTransitionTime));
                        cameraReference.transform.rotation = Quaternion.Lerp(showFullPlanetPreviousCamRot, targetRot, ShowFullPlanetCurve.Evaluate(showFullPlanetCamPosTimer / showFullPlanetTransitionTime));
                    }
                    else
                    {
                        // Without full view, the rig follows the planet's own view camera plus the
                        // animated zoom-in offset.
                        cameraReference.transform.position = cameraPlanet.transform.position + planetLockZoomIn * planetLockZoomInCurve.Evaluate(planetZoomTimeNormalized);
                        cameraReference.transform.rotation = cameraPlanet.transform.rotation;
                    }
                    // Field of view follows the planet camera in every lock sub-mode.
                    GameStage.Ref.gameCamera.fieldOfView = cameraPlanet.fieldOfView;
                }
            }
            else if(planetLockPi == null)
            {
                // Smart targeting.

                if (smartTargetingEnabled)
                {
                    // Smart targeting stays active while its timer runs and until zoom settles
                    // within 0.01 of targetZoom.
                    if (smartTargetingTimer > 0.0f)
                        smartTargetingTimer -= dt;
                    if (smartTargetingTimer < 0.0f && Mathf.Abs(targetZoom - zoom) < 0.01f)
                        smartTargetingIsActive = false;
                }

                // Order matters: Zoom edits zoom and targetPos and may anchor around the cursor,
                // Pan adds movement and bounds, then FoV and position apply the result.
                Zoom(dt);
                Pan(dt);
                UpdateFoV();
                UpdatePosition();
            }

            // Runs on every galaxy-view frame except the arrow-key early return.
            UpdateSkybox();
        }
    }

    /// <summary>
    /// Outside galaxy view, or inside a planet or espionage UI, the snap list is emptied; otherwise
    /// every AutoAll targetable object becomes a snap target.
    /// </summary>
    private void UpdateGamepadSnapping()
    {
        bool isGalaxyView = GameStage.Ref.CurrentStage is StageGalaxyView;
      
        bool isSystemView = UIManager.Get().GetCurrentState().GetType() == typeof(UIStatePlanet) ||
            UIManager.Get().GetCurrentState().GetType() == typeof(UIStateEspionage);

        if (!isGalaxyView || isSystemView)
        {
            FocusedObjectsManager.Get().SetSnapObjects(new List<GameObject>());
            return;
        }
        IEnumerable<GameObject> objectsToSnap = GetAllTargetableObjects(VisualTargetsFilter.AutoAll);
        FocusedObjectsManager.Get().SetSnapObjects(objectsToSnap);
    }

    /// <summary>
    /// Clears snap targets so nothing stays snappable while the camera is disabled.
    /// </summary>
    void OnDisable()
    {
        FocusedObjectsManager.Get().SetSnapObjects(new List<GameObject>());
    }

    /// <summary>
    /// Recomputes field of view and rig pose from the current zoom and target, with no easing.
    /// </summary>
    public void ForcedRefresh()
    {
        UpdateFoV();
        UpdatePosition();
    }

    /// <summary>
    /// Without an explicit listener the end message is broadcast through the universe; with one,
    /// only that receiver gets it.
    /// </summary>
    void FinishTransition()
    {
        if (transitionListener == null)
        {
            Client.GetUniverse().DispatchMessage(new MessageCameraTransitionEnded(transitionFocus));
        }
        else
        {
            transitionListener.OnMessage(new MessageCameraTransitionEnded(transitionFocus));
        }
    }



    /// <summary>
    /// Locks pi if nothing is locked; if the lock then held differs from pi, the lock is exited
    /// instead, and ToggleShowFullPlanet returns early because nothing stays locked.
    /// </summary>
    public void SetFullPlanetView(PlanetInfo pi, bool triggeredByCombat, string structureKey = "")
    {
        if (planetLockPi == null)
        {
            SetPlanetLock(pi);
        }

        if (planetLockPi != pi)
        {
            ExitLockView();
        }

        if (!showFullPlanet)
        {
            ToggleShowFullPlanet(triggeredByCombat, structureKey);
        }
    }

    /// <summary>
    /// Ends a revert from outside, popping the full planet state; LateUpdate does the same when its
    /// own timer completes.
    /// </summary>
    public void OnFullToPlanetTransitionEnded()
    {
        showFullPlanetRevertInProgress = false;
        UIManager.Get().PopState<UIStateFullPlanet>(true);
    }

    /// <summary>
    /// Works only while a planet or full-planet UI state is on top, no blend is running, and a body
    /// is locked.
    /// </summary>
    public void ToggleShowFullPlanet(bool triggeredByCombat, string structureKey = "")
    {
        if(UIManager.Get().GetCurrentState() == null || (UIManager.Get().GetCurrentState().GetType() != typeof(UIStatePlanet) && UIManager.Get().GetCurrentState().GetType() != typeof(UIStateFullPlanet)))
            return;
        
        // Avoid toggle spamming.
        if (showFullPlanet && showFullPlanetCamPosTimer < showFullPlanetTransitionTime && showFullPlanetCamPosTimer > 0 || showFullPlanetRevertInProgress )
            return;

        if(planetLockPi == null)
            return;

        showFullPlanet = !showFullPlanet;

        if (showFullPlanet)
        {
            Camera cameraPlanet = planetLockPi.GetViewCamera();
            if (cameraPlanet == null)
                return;

            // Pushes the full-planet UI and starts the blend from the current rig pose, which is
            // also the reference the per-type offsets are subtracted from.
            UIManager.Get().PushState<UIStateFullPlanet>((planetLockPi.celestialBody.obj as Planet), structureKey, triggeredByCombat);

            showFullPlanetCamPosTimer = 0.0f;
            showFullPlanetCamRefPos = cameraReference.transform.position;

            showFullPlanetPreviousCamPos = cameraReference.transform.position;
            showFullPlanetPreviousCamRot = cameraReference.transform.rotation;
        }
        else if (!UIManager.Get().GetState<UIStatePlanet>().OnFullPlanetPopped())
        {
            // When the planet state does not handle the pop itself, the back button is hidden and
            // LateUpdate animates the revert before popping the state.
            UIStateFullPlanet fpState = UIManager.Get().GetCurrentState() as UIStateFullPlanet;
            fpState.HideBack();
            showFullPlanetCamPosTimer = 0.0f;
            showFullPlanetRevertInProgress = true;
        }
        else
        {
            // Otherwise the full planet state is popped at once, with no camera blend.
            UIManager.Get().PopState<UIStateFullPlanet>(true);
        } 
    }

    /// <summary>
    /// A zoomLevel of -1 keeps the current zoom, as does the MaintainZoomDuringCameraMove setting
    /// for any explicit level.
    /// </summary>
    public void StartTransitionTo(Vector3 location, float zoomLevel = -1, ObjectBase focusedOn = null, IMessageReceiver listener = null)
    {
        centering = false;
        if (zoomLevel == -1)
            zoomLevel = zoom;
        else
        {
            // If the player decided to maintain his zoom, do it.
            if (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("MaintainZoomDuringCameraMove", false))
            {
                zoomLevel = zoom;
            }
        }

        // Stored before the early exit, so even a move that goes nowhere notifies the listener.
        transitionListener = listener;
        transitionFocus = focusedOn;

        // Already there: within 1 unit (squared distance under 1) and 0.02 zoom. For example, 0.8
        // units away at the same zoom finishes immediately.
        if ((targetPos - location).sqrMagnitude < 1 && Mathf.Abs(zoomLevel - zoom) < 0.02f)
        {
            FinishTransition();
            return;
        }

        // Zoom transition from the current target and zoom to zoomLevel, passing through a mid
        // zoom that keeps both ends on screen.
        transition.StartZoomTransition(
            targetPos, location,
            zoom, EstimateMidZoom(targetPos, location), zoomLevel,
            0, 
            false);
    }

    // Skybox color management.

    public void UpdateSkybox()
    {
        // Disabled by default, which leaves the skybox untouched.
        if (!skyboxColorEnabled)
            return;

        if (skyboxMaterial == null)
        {
            skyboxMaterial = new Material(RenderSettings.skybox);
        }
        // With the default curve, zoom 0 gives skyboxColorNear and zoom 1 gives skyboxColorFar.
        skyboxMaterial.SetColor("_Tint", Color.Lerp(skyboxColorNear, skyboxColorFar, skyboxColorCurve.Evaluate(zoom)));

        RenderSettings.skybox = skyboxMaterial;
    }

    /// <summary>
    /// Combat scene locks do not set planetLockAt, so they report false here.
    /// </summary>
    public bool IsPlanetLocked()
    {
        return planetLockAt != null;
    }

    // From the zoom where two items are visible, estimate the middle point.

    public float EstimateMidZoom(Vector3 A, Vector3 B)
    {
        // If the player decided to maintain his zoom, do it.
        if (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("MaintainZoomDuringCameraMove", false))
        {
            // With the setting on, transitions keep the current zoom as their mid zoom.
            return zoom;
        }

        // Project the points on the ground.
        A.y = 0.0f;
        // Both points are flattened to the ground plane before the viewport test.
        B.y = 0.0f;

        float zoomStep = 0.1f;

        Vector3 oldPos = targetPos;
        float oldZoom = zoom;

        // Temporarily aims at the midpoint and steps zoom up from 0 by 0.1, moving the real
        // camera, until both points fall inside the [0..1] viewport.
        targetPos = (A + B) * 0.5f;

        for (zoom = 0.0f; zoom <= 1.0f; zoom += zoomStep)
        {
            UpdatePosition();
            UpdateFoV();

            // A point outside the viewport on either axis moves on to the next, wider zoom step.
            Vector3 locationA = GameStage.Ref.gameCamera.WorldToViewportPoint(A);
            if (locationA.x < 0.0f || locationA.y < 0.0f || locationA.x > 1.0f || locationA.y > 1.0f)
                continue;

            Vector3 locationB = GameStage.Ref.gameCamera.WorldToViewportPoint(B);
            if (locationB.x < 0.0f || locationB.y < 0.0f || locationB.x > 1.0f || locationB.y > 1.0f)
                continue;

            break;
        }

        // If no step fits both points, the loop has already run past 1, and that value is
        // returned.
        float midZoom = zoom;

        // Restores the camera; targetZoom is also set to the saved zoom, so any zoom still easing
        // stops where it is.
        zoom = oldZoom;
        targetZoom = oldZoom;

        targetPos = oldPos;

        UpdatePosition();
        UpdateFoV();

        return midZoom;
    }

    #region Unit Tests

    /// <summary>
    /// Locks the camera onto a planet's own view camera, or, with null, restores the saved pose and
    /// unlocks; handles UI and star visuals for both.
    /// </summary>
    public void SetPlanetLock(PlanetInfo pi)
    {
        if (pi != null && !(pi is PlanetInfo))
            return;

        // While a lock is held, changes are accepted only when a planet or full-planet UI state is
        // on top.
        if (planetLockPi != null && UIManager.Get().GetCurrentState().GetType() != typeof(UIStatePlanet) && UIManager.Get().GetCurrentState().GetType() != typeof(UIStateFullPlanet))
            return;

        // Moving to a planet of another star system first unlocks the current one, so the new lock
        // saves the restored free-camera pose.
        if (pi != null && planetLockPi != null && pi.planetObj.obj.Root.ID != (planetLockPi as PlanetInfo).planetObj.obj.Root.ID)
            SetPlanetLock(null);

        // Relocking the same planet, changing while full view is open, and asteroid or relic
        // biomes are all ignored.
        if (pi == planetLockPi && pi != null)
            return;

        if (showFullPlanet)
            return;

        if (pi != null)
        {
            if (pi.planetObj.obj.Biome.key == "biome_asteroid_field" || pi.planetObj.obj.Biome.key == "biome_relics")
            {
                return;
            }
        }
        if (pi != null)
        {
            bool changeSystem = false;
            // First lock: the free-camera pose and field of view are saved for the unlock, and the
            // star's parent object is raised 5000 units on y; unlocking lowers it by the same
            // amount.
            if (planetLockPi == null)
            {
                planetLockCamOrigPos = cameraReference.transform.position;
                planetLockCamOrigRot = cameraReference.transform.rotation;
                planetLockOrigFOV = GameStage.Ref.gameCamera.fieldOfView;

                pi.SetMaterial(true);
                SetStarPlanetLock(pi, true);
                pi.transform.parent.position += new Vector3(0.0f, 5000.0f, 0.0f);
            }
            else
            {
                // Switching within the same system: the previous planet's view and material are
                // turned off, and the parent stays raised.
                changeSystem = true;
                SetStarPlanetLock(planetLockPi as PlanetInfo, false);
                planetLockPi.SetView(false);
                planetLockPi.SetMaterial(false);
                pi.SetMaterial(true);
            }

            // Restarts the zoom-in animation and jumps the rig straight to the planet view camera
            // pose.
            planetLockZoomInTimer = 0.0f;
            planetLocked = true;
            planetLockAt = pi.transform;
            planetLockPi = pi;

            cameraReference.transform.position = pi.GetViewCamera().transform.position;
            cameraReference.transform.rotation = pi.GetViewCamera().transform.rotation;

            GameStage.Ref.gameCamera.fieldOfView = pi.GetViewCamera().fieldOfView;

            SetStarPlanetLock(pi, true);
            planetLockPi.SetView(true);

            // Any planet or espionage state is popped before a fresh UIStatePlanet is pushed; the
            // second argument is true during combat locks.
            if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStatePlanet))
            {
                UIManager.Get().PopState<UIStatePlanet>(true);
            }
            if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStateEspionage))
            {
                UIManager.Get().PopState<UIStateEspionage>(true);
            }

            UIManager.Get().PushState<UIStatePlanet>(pi.planetObj.obj, combatLockType != MessageCombatType.None);
            // changeSystem is true only when switching from a previously locked planet.
            activeMgr.SetPlanet(pi, pi.planetObj.obj, changeSystem);
        }
        else if (pi == null && planetLockPi != null)
        {
            // Unlock: restore pose and field of view, show the star's other bodies, lower the
            // parent back, and pop the planet UI if it is on top.
            cameraReference.transform.position = planetLockCamOrigPos;
            cameraReference.transform.rotation = planetLockCamOrigRot;
            GameStage.Ref.gameCamera.fieldOfView = planetLockOrigFOV;

            SetStarPlanetLock(planetLockPi as PlanetInfo, false);

            planetLockAt.parent.position -= new Vector3(0.0f, 5000.0f, 0.0f);

            planetLockPi.SetView(false);
            planetLockPi.SetMaterial(false);
            planetLockPi = null;
            planetLocked = false;
            planetLockAt = null;

            if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStatePlanet))
            {
                UIManager.Get().PopState<UIStatePlanet>(true);
            }
        }
    }

    /// <summary>
    /// Captures target, rig rotation and zoom for PopStarUI.
    /// </summary>
    public void PushStarUI()
    {
        stackStarPos = targetPos;
        stackStarRot = cameraReference.transform.localRotation;
        stackZoom = zoom;
    }

    /// <summary>
    /// Restores the snapshot instantly, setting zoom and targetZoom together so no easing follows.
    /// </summary>
    public void PopStarUI()
    {
        targetPos = stackStarPos;
        targetZoom = stackZoom;
        this.zoom = stackZoom;

        // Both rig and camera move to the stored ground point; the next free-control frame
        // recomputes the real pose from targetPos and zoom.
        cameraReference.transform.position = stackStarPos;
        GameStage.Ref.gameCamera.transform.position = stackStarPos;

        cameraReference.transform.localRotation = stackStarRot;

        UpdatePitch();

    }

    /// <summary>
    /// Starts a transition towards a StarSystemView, making it the focus.
    /// </summary>
    public void SetStarLockUI(StarIcon sv, bool instant = false)
    {
        // Clears the lock reference directly, without restoring pose or star visuals, then starts
        // the transition.
        planetLockPi = null;

        Vector3 center = targetPos;
        Vector3 star = sv.transform.position + starLockOffset;

        // Unlike SetStarLock, this starts from zoom 1.0 with no mid-zoom estimate and passes true
        // as the last argument.
        transition.StartZoomTransition(
            center, star,
            1.0f,
            0, 0, 0,
            true);
    }

    /// <summary>
    /// Opens full planet view with no blend: the timer starts at the full duration, so LateUpdate
    /// puts the rig on the target pose next frame, and no full-planet UI state is pushed here.
    /// </summary>
    public void ToggleShowFullPlanetUI()
    {
        // Avoid toggle spamming.
        if (showFullPlanet && showFullPlanetCamPosTimer < showFullPlanetTransitionTime && showFullPlanetCamPosTimer > 0.0f || showFullPlanetRevertInProgress)
            return;

        if (planetLockPi == null)
            return;

        showFullPlanet = true;
        showFullPlanetCamPosTimer = showFullPlanetTransitionTime;

        if (showFullPlanet)
        {
            Camera cameraPlanet = planetLockPi.GetViewCamera();
            if (cameraPlanet == null)
                return;

            showFullPlanetCamRefPos = cameraReference.transform.position;
            showFullPlanetPreviousCamPos = cameraReference.transform.position;
            showFullPlanetPreviousCamRot = cameraReference.transform.rotation;
        }
        else
        {
            showFullPlanetCamPosTimer = 0.0f;
            showFullPlanetRevertInProgress = true;
        }

    }

    /// <summary>
    /// UI-driven variant of SetPlanetLock: skips the UI-state guard and never pushes or pops UI
    /// states; a click on the planet already locked opens full view.
    /// </summary>
    public void SetPlanetLockUI(PlanetInfo pi)
    {
        if (pi != null && !(pi is PlanetInfo))
            return;

        if (pi != null && planetLockPi != null && pi.planetObj.obj.Root.ID != (planetLockPi as PlanetInfo).planetObj.obj.Root.ID)
            SetPlanetLockUI(null);

        if (pi == planetLockPi && pi != null)
        {
            if (GameInput.Get().OnClickDown())
            {
                ToggleShowFullPlanetUI();
            }
            return;
        }
            

        if (showFullPlanet)
            return;

        if (pi != null && (pi.planetObj.obj.Biome.key == "biome_asteroid_field" || pi.planetObj.obj.Biome.key == "biome_relics"))
        {
            return;
        }
        
        // Any UI-driven lock change resets the combat framing.
        combatLockType = MessageCombatType.None;

        if (pi != null)
        {
            bool changeSystem = false;

            if (planetLockPi == null)
            {
                planetLockCamOrigPos = cameraReference.transform.position;
                planetLockCamOrigRot = cameraReference.transform.rotation;
                planetLockOrigFOV = GameStage.Ref.gameCamera.fieldOfView;

                pi.SetMaterial(true);
                SetStarPlanetLock(pi, true);
                // Same raise as in SetPlanetLock, undone on unlock below.
                pi.transform.parent.position += new Vector3(0, 5000, 0);
            }
            else
            {
                changeSystem = true;
                SetStarPlanetLock(planetLockPi as PlanetInfo, false);
                planetLockPi.SetView(false);
                planetLockPi.SetMaterial(false);
                pi.SetMaterial(true);
            }

            planetLockZoomInTimer = 0.0f;
            planetLocked = true;
            planetLockAt = pi.transform;
            planetLockPi = pi;

            cameraReference.transform.position = pi.GetViewCamera().transform.position;
            cameraReference.transform.rotation = pi.GetViewCamera().transform.rotation;

            GameStage.Ref.gameCamera.fieldOfView = pi.GetViewCamera().fieldOfView;

            SetStarPlanetLock(pi, true);
            planetLockPi.SetView(true);

            activeMgr.SetPlanet(pi, pi.planetObj.obj, changeSystem);
        }
        else if (pi == null && planetLockPi != null)
        {
            cameraReference.transform.position = planetLockCamOrigPos;
            cameraReference.transform.rotation = planetLockCamOrigRot;
            GameStage.Ref.gameCamera.fieldOfView = planetLockOrigFOV;

            SetStarPlanetLock(planetLockPi as PlanetInfo, false);

            planetLockAt.parent.position -= new Vector3(0, 5000, 0);

            planetLockPi.SetView(false);
            planetLockPi.SetMaterial(false);
            planetLockPi = null;
            planetLocked = false;
            planetLockAt = null;
        }

    }

    /// <summary>
    /// Leaves a lock from the UI. Planets unlock through SetPlanetLockUI. Asteroid fields and
    /// non-planet combat locks restore the saved pose and skybox and destroy the combat scene.
    /// </summary>
    public void ExitLockViewUI()
    {
        if (planetLockPi == null)
        {
            return;
        }

        // Makes the next off-rect ProjectClamped call return zero.
        exitSaveUI = true;
        
        combatLockType = MessageCombatType.None;

        if (planetLockPi is PlanetInfo && !((planetLockPi as PlanetInfo).planetObj.obj.IsAsteroidField()))
        {
            showFullPlanet = false;
            SetPlanetLockUI(null);
        }
        else
        {
            planetLockPi = null; 
            cameraReference.transform.position = planetLockCamOrigPos;
            cameraReference.transform.rotation = planetLockCamOrigRot;
            GameStage.Ref.gameCamera.fieldOfView = planetLockOrigFOV;

            RenderSettings.skybox = combatOrigSkybox;
            Destroy(combatGameObject);
        }
    }

    /// <summary>
    /// Planets that are neither asteroid fields nor relics go to full planet view. Every other
    /// target gets a combat scene prefab picked by its kind and placed at y 5000, whose first
    /// camera (inactive ones included) supplies the pose and field of view.
    /// </summary>
    public void SetCombatLock(CelestialBodyInfo cbi, MessageCombatType combatType)
    {
        CelestialBody combatTarget = null;

        // Set first, so a type change restarts the full-view blend from the current rig pose.
        SetCombatLockType(combatType);

        if (cbi != null && cbi.celestialBody.obj != null)
        {
            combatTarget = cbi.celestialBody.obj;
        }

        if (combatTarget != null && combatTarget is Planet && !(combatTarget as Planet).IsAsteroidField() && !(combatTarget as Planet).IsAntaranRelic())
        {
            MessageGoToObject msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, combatTarget.ID);
            Client.GetUniverse().DispatchMessage(msg);
            // Passes whichever planet is locked at this moment.
            SetFullPlanetView(planetLockPi as PlanetInfo, true); 
        }
        else
        {
            if (combatTarget != null && combatTarget is Warpgate)
            {
                combatGameObject = (GameObject)Instantiate(combatPrefabWarpGate, new Vector3(0, 5000, 0), Quaternion.identity);
            }
            else if (combatTarget is Planet && (combatTarget as Planet).IsAntaranRelic())
            {
                combatGameObject = (GameObject)Instantiate(combatPrefabAntaranRelic, new Vector3(0, 5000, 0), Quaternion.identity);
            }
            else if (combatTarget is Planet && (combatTarget as Planet).IsAsteroidField())
            {
                combatGameObject = (GameObject)Instantiate(combatPrefabAsteroid, new Vector3(0, 5000, 0), Quaternion.identity);
            }
            else if (cbi.starVisual != null && cbi.starVisual.StarData.obj.IsAntaranPortal())
            {
                combatGameObject = (GameObject)Instantiate(combatPrefabAntaranPortal, new Vector3(0, 5000, 0), Quaternion.identity);
            }
            else
            {
                combatGameObject = (GameObject)Instantiate(combatPrefabGeneric, new Vector3(0, 5000, 0), Quaternion.identity);
            }

            // Saves skybox and free-camera pose before switching, for ExitLockView or
            // ExitLockViewUI to restore.
            combatOrigSkybox = RenderSettings.skybox;
            planetLockCamOrigPos = cameraReference.transform.position;
            planetLockCamOrigRot = cameraReference.transform.rotation;
            planetLockOrigFOV = GameStage.Ref.gameCamera.fieldOfView;

            cameraReference.transform.position = combatGameObject.GetComponentsInChildren<Camera>(true)[0].transform.position;
            cameraReference.transform.rotation = combatGameObject.GetComponentsInChildren<Camera>(true)[0].transform.rotation;
            GameStage.Ref.gameCamera.fieldOfView = combatGameObject.GetComponentsInChildren<Camera>(true)[0].fieldOfView;

            RenderSettings.skybox = combatSkybox;
            // Setting planetLockPi without planetLockAt freezes the camera in LateUpdate: neither
            // the planet-follow branch nor the free-control branch runs.
            planetLockPi = cbi;
        }

    }
    
    /// <summary>
    /// Same combat-scene setup, always with the portal prefab; the flag sends ExitLockView down the
    /// combat-scene path.
    /// </summary>
    public void SetCombatLockAntaranPortal(CelestialBodyInfo cbi, MessageCombatType combatType)
    {
        SetCombatLockType(combatType);

        combatGameObject = (GameObject)Instantiate(combatPrefabAntaranPortal, new Vector3(0, 5000, 0), Quaternion.identity);

        combatOrigSkybox = RenderSettings.skybox;
        planetLockCamOrigPos = cameraReference.transform.position;
        planetLockCamOrigRot = cameraReference.transform.rotation;
        planetLockOrigFOV = GameStage.Ref.gameCamera.fieldOfView;

        cameraReference.transform.position = combatGameObject.GetComponentsInChildren<Camera>(true)[0].transform.position;
        cameraReference.transform.rotation = combatGameObject.GetComponentsInChildren<Camera>(true)[0].transform.rotation;
        GameStage.Ref.gameCamera.fieldOfView = combatGameObject.GetComponentsInChildren<Camera>(true)[0].fieldOfView;

        RenderSettings.skybox = combatSkybox;
        planetLockPi = cbi;
        isAntaranPortalLock = true;
    }

    /// <summary>
    /// A changed type restarts the full-view blend from the current rig pose; setting the same type
    /// keeps the blend running.
    /// </summary>
    public void SetCombatLockType(MessageCombatType combatType)
    {
        if (combatLockType != combatType)
        {
            showFullPlanetPreviousCamPos = cameraReference.transform.position;
            showFullPlanetPreviousCamRot = cameraReference.transform.rotation;
            showFullPlanetCamPosTimer = 0.0f;
        }

        combatLockType = combatType;
    }

    /// <summary>
    /// Planet locks (not asteroid, relic or portal) close full view and unlock; every other lock
    /// restores the saved pose and skybox and destroys the combat scene.
    /// </summary>
    public void ExitLockView()
    {
        combatLockType = MessageCombatType.None;

        if (planetLockPi is PlanetInfo && !((planetLockPi as PlanetInfo).planetObj.obj.IsAsteroidField()) && !((planetLockPi as PlanetInfo).planetObj.obj.IsAntaranRelic()) && !isAntaranPortalLock)
        {
            showFullPlanet = false;
            UIManager.Get().PopState<UIStateFullPlanet>(true);
            SetPlanetLock(null);
        }
        else
        {
            planetLockPi = null;
            cameraReference.transform.position = planetLockCamOrigPos;
            cameraReference.transform.rotation = planetLockCamOrigRot;
            GameStage.Ref.gameCamera.fieldOfView = planetLockOrigFOV;

            RenderSettings.skybox = combatOrigSkybox;
            Destroy(combatGameObject);
        }

        if (isAntaranPortalLock)
            isAntaranPortalLock = false;
    }

    /// <summary>
    /// Index of the locked planet in its parent StarIcon's planets array, or -1 when nothing is
    /// locked or the planet is not found.
    /// </summary>
    public int GetCurrentLockedPlanet()
    {
        if (planetLockAt == null)
            return -1;

        StarIcon star = planetLockAt.parent.GetComponent<StarIcon>();
        for (int i = 0; i < star.planets.Length; ++i)
        {
            if (star.planets[i].gameObject == planetLockAt.gameObject)
                return i;
        }

        return -1;
    }

    public GameObject GetCurrentLockedGameObject()
    {
        return combatGameObject;
    }

    /// <summary>
    /// Steps to the previous or next non-asteroid planet of the same star; does nothing without a
    /// locked planet.
    /// </summary>
    public void LockPreviousPlanet()
    {
        if (planetLockAt == null)
        {
            return;
        }
        LockPlanetByIndex(-1);
    }

    public void LockNextPlanet()
    {
        if (planetLockAt == null)
        {
            return;
        }
        LockPlanetByIndex(1);
    }

    /// <summary>
    /// Colony switching is handed to the planet UI, which picks the neighbouring colony.
    /// </summary>
    public void LockPreviousColony()
    {
        UIStatePlanet planetUIState = UIManager.Get().GetState<UIStatePlanet>();
        if (planetUIState != null && planetUIState.swfPlanet != null)
            planetUIState.swfPlanetBasis.MoveToLeftPlanet();
    }

    public void LockNextColony()
    {
        UIStatePlanet planetUIState = UIManager.Get().GetState<UIStatePlanet>();
        if (planetUIState != null && planetUIState.swfPlanetBasis != null)
            planetUIState.swfPlanetBasis.MoveToRightPlanet();
    }


    /// <summary>
    /// Ignored while the planet UI's build popup is open.
    /// </summary>
    public void LockPlanetByIndex(int direction)
    {
        if(UIManager.Get().GetCurrentState() is UIStatePlanet &&(UIManager.Get().GetCurrentState() as UIStatePlanet).isBuildPopupOpen())
	{
	    return;
	}

        StarIcon star = planetLockAt.parent.GetComponent<StarIcon>();

        PlanetInfo foundPlanet = null;
        // Wraps with a non-negative modulo: index 0, direction -1 and 5 planets give -1, whose C#
        // remainder is -1, so 4 is used.
        int candidateIndex = GetCurrentLockedPlanet() + direction;
        candidateIndex = (candidateIndex % star.planets.Length) >= 0 ? candidateIndex % star.planets.Length : (candidateIndex % star.planets.Length + star.planets.Length);

        // Bounded search over up to twice the array length, skipping empty slots and asteroid
        // fields; if none qualifies, nothing changes.
        int maxSearching = star.planets.Length * 2;
        while (--maxSearching >= 0)
        {
            if (star.planets[candidateIndex] != null && star.planets[candidateIndex].GetComponent<AsteroidField>() == null)
            {
                foundPlanet = star.planets[candidateIndex];
                break;
            }
            // Steps one slot in the given direction and wraps at either end.
            candidateIndex += direction;
            if (candidateIndex >= star.planets.Length)
            {
                candidateIndex = 0;
            }
            else if (candidateIndex < 0)
            {
                candidateIndex = star.planets.Length - 1;
            }
        }

        if (foundPlanet != null)
        {
            UIStatePlanet planetUIState = UIManager.Get().GetState<UIStatePlanet>();
            // The SWF screen is closed before relocking, which pushes a new planet state.
            if (planetUIState != null && planetUIState.swfPlanet != null)
                planetUIState.swfPlanet.CallSWFMethod("OnScreenClosed");
            SetPlanetLock(foundPlanet);
        }
    }

    /// <summary>
    /// Intros are similar to StarLock UI, but the view key is not instantaneously set, producing a camera effect.
    /// </summary>
    public void SetIntro(StarIcon sv, IMessageReceiver callbackListener)
    {
        // Listener and focus are stored for FinishTransition when the intro transition ends.
        introActive = true;
        transitionListener = callbackListener;
        transitionFocus = sv.StarData.obj;

        //Hide Silhouettes until it ends
        UIManager.Get().PushState(new UIState("intro"));
        // The empty intro state is pushed and cleared so nothing from earlier states shows until
        // LateUpdate pops it.
        UIManager.Get().GetCurrentState().Clear();

        // Snaps to fully zoomed out over the origin, then flies to the star from zoom 1 through
        // 0.5 to 0 over introDuration.
        targetPos = Vector3.zero;
        targetZoom = 1.0f;
        zoom = 1.0f;

        Vector3 center = targetPos;
        Vector3 star = sv.transform.position + starLockOffset;

        // Send messages to stop fleet positions
        VelnotoGame.Get().synchronizator.NotifyAnimationStarted(-13, new MessageQueueable(true));

        transition.StartZoomTransition(
            center, star,
            zoom,
            0.5f,
            0, introDuration,
            false);
    }

    /// <summary>
    /// Starts a transition towards a StarSystemView, making it the focus.
    /// </summary>
    public void SetStarLock(StarIcon sv, bool instant = false)
    {
        // Clears the lock reference only; pose and star visuals are left as they are.
        planetLockPi = null;

        Vector3 center = targetPos;
        Vector3 star = sv.transform.position + starLockOffset;

        // Flies from the current target and zoom to the star, fully zoomed in, through a mid zoom
        // that keeps both points visible.
        transition.StartZoomTransition(
            center, star,
            zoom, EstimateMidZoom(center, star),
            0, 0,
            false);
    }

    /// <summary>
    /// Same flight as SetStarLock to an arbitrary world point plus starLockOffset, leaving any lock
    /// reference untouched.
    /// </summary>
    public void StartTransitionToGalaxyVisualPosition(Vector3 targetPosition)
    {
        Vector3 center = targetPos;
        Vector3 star = targetPosition + starLockOffset;

        transition.StartZoomTransition(
            center, star, 
            zoom, EstimateMidZoom(center, star),
            0,
            0, 
            false);
    }
    #endregion

    #region Edge panning

    /// <summary>
    /// Adds keyboard or stick pan, screen-edge pan and mouse drag with release inertia to
    /// targetPos. Then eases any centering and pulls the view back inside a zoom-dependent radius.
    /// </summary>
    private void Pan(float dt)
    {
        if (!allowUserInteraction)
            return;

        // Axis input is scaled up when zoomed in: max((1 - zoom) * 3, 1) gives 2.4 at zoom 0.2 and
        // 1 from zoom 2/3 upward.
        float panX = GameInput.Get().GetMovement("CAMERA_MOVE_HORIZONTAL") * Math.Max((1.0f - zoom) * 3.0f, 1.0f);
        float panZ = GameInput.Get().GetMovement("CAMERA_MOVE_VERTICAL") * Math.Max((1.0f - zoom) * 3.0f, 1.0f);
        SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
        // Edge panning runs only when the axes are idle and the setting is on, and in the editor
        // only if borderMovementEnabledOnEditor is set.
        bool cameraBorderPan = settings.GetBool("CameraBorderPan", false);
        // Option to disable camera panning with mouse
        if (panX == 0f && panZ == 0f && cameraBorderPan)
        {
            if (!Application.isEditor || borderMovementEnabledOnEditor)
            {
                // Windowed mode never edge-pans.
                if (Screen.fullScreen)
                {
                    Vector3 posInCam = GameInput.Get().GetInputPosition();
                    if (borderMovementByAngle)
                    {
                        // Cursor within borderMovementBandSize pixels of any edge.
                        if (posInCam.x <= borderMovementBandSize || posInCam.x >= Screen.width - borderMovementBandSize ||
                            posInCam.y <= borderMovementBandSize || posInCam.y >= Screen.height - borderMovementBandSize)
                        {
                            if (Screen.fullScreen || (posInCam.x >= 0 && posInCam.x <= Screen.width && posInCam.y >= 0 && posInCam.y <= Screen.height))
                            {
                                // Direction from screen centre to cursor: at the middle of the
                                // right edge, atan2(0, -w/2) = pi, so panX = 1 and panZ = 0.
                                float angle = Mathf.Atan2((Screen.height / 2) - posInCam.y, (Screen.width / 2) - posInCam.x);
                                panX = -Mathf.Cos(angle);
                                panZ = -Mathf.Sin(angle);
                            }
                        }
                    }
                    else
                    {
                        // Corner positions set both axes, giving a diagonal.
                        if (posInCam.x <= borderMovementBandSize)
                            panX = -1;
                        if (posInCam.x >= Screen.width - borderMovementBandSize)
                            panX = 1;
                        if (posInCam.y <= borderMovementBandSize)
                            panZ = -1;
                        if (posInCam.y >= Screen.height - borderMovementBandSize)
                            panZ = 1;
                    }
                }
            }
        }

        // Any pan input accelerates the shared edge speed and stops centering; with no input the
        // speed decelerates, so movement coasts to a stop.
        if (panX != 0 || panZ != 0)
        {
            borderMovementSpeed.Accelerate(new Vector3(1, 0, 0), dt);
            centering = false;
        }
        else
        {
            borderMovementSpeed.Desaccelerate(dt);
        }

        if (panX != 0 || panZ != 0)
        {
            // Working with normalized direction, but keeping the original scale
            panDirection.x = panX;
            panDirection.y = panZ;
            panDirection = panDirection.normalized * panDirection.magnitude;
        }
        

        // Edge and axis movement is the scalar speed times the remembered direction times the zoom
        // curve, added straight to targetPos in world x and z.
        float edgeControlVectorX = borderMovementSpeed.GetCurrentSpeed().x * panDirection.x * borderMovementSpeedByZoom.Evaluate(zoom);
        float edgeControlVectorZ = borderMovementSpeed.GetCurrentSpeed().x * panDirection.y * borderMovementSpeedByZoom.Evaluate(zoom);

        Vector3 dragVector = new Vector3(0, 0, 0);

        // After a left drag ends on mouse and keyboard, the normal cursor is restored once.
        if(!GameInput.Get().IsDragging(GameInput.MouseClickSide.LEFT) && wasDragging
            &&  GameInput.Get().lastControllerType != Rewired.ControllerType.Joystick 
            && CursorManager.Instance.CurrentCursor != CursorManager.VelnotoCursors.NORMAL )
        {
            CursorManager.Instance.PopAllCursors();
            CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
            wasDragging = false;
        }

        // A left drag moves the map while no pinch zoom is active and the last controller was not
        // a joystick.
        if (GameInput.Get().IsDragging(GameInput.MouseClickSide.LEFT) && !GameInput.Get().IsZoomActive()
            && GameInput.Get().lastControllerType != Rewired.ControllerType.Joystick)
        {
            if (CursorManager.Instance.CurrentCursor != CursorManager.VelnotoCursors.DRAG)
            {
                CursorManager.Instance.PopAllCursors();
                CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.DRAG);
                wasDragging = true;
            }
            Vector3 inPos = GameInput.Get().GetInputPosition();

            // The first drag frame starts from the drag origin, so movement made before the drag
            // was detected is kept.
            if (!inputDrag)
            {
                inputDrag = true;
                inPos = GameInput.Get().GetDragStart(GameInput.MouseClickSide.LEFT);
                inputPosition = inPos;
            }

            // A change in touch count resets the reference to the current position and skips
            // movement this frame, avoiding a jump.
            if (GameInput.Get().GetLastTouchCount() != GameInput.Get().GetTouchCount())
            {
                dragVector = new Vector3(0, 0, 0);
                inPos = GameInput.Get().GetInputPosition();
            }
            else
            {
                // Ground point under the previous position minus the one under the current
                // position: the target moves opposite to the drag, so the ground follows the
                // pointer.
                dragVector = ProjectClamped(inputPosition) - ProjectClamped(inPos);
            }

            inputPosition = inPos;
            centering = false;
        }
        else
        {
            // Stop the inertia
            inputDrag = false;
        }

        // When not dragging, the last frame's drag continues, shrinking by panReleaseDecay per
        // frame (0.9 gives 1.0, 0.9, 0.81...) until it is under 0.01, then stops.
        if (!inputDrag)
        {
            if (lastInputPan.magnitude > 0)
            {
                dragVector = lastInputPan * panReleaseDecay;
                if (dragVector.magnitude < 0.01f)
                {
                    dragVector = new Vector3(0, 0, 0);
                }
            }
            else
            {
                dragVector = new Vector3(0, 0, 0);
            }
        }

        // Stored so the next frame can continue or decay it.
        lastInputPan = dragVector;

        targetPos.x += edgeControlVectorX;
        targetPos.z += edgeControlVectorZ;

        targetPos.x += dragVector.x;
        targetPos.z += dragVector.z;

        // Ground point under the screen centre; its distance from the origin is checked against a
        // radius of 4.25 times the universe size when fully zoomed in, shrinking to 2 times at
        // zoom 1.
        Vector3 center = ProjectClamped(new Vector3(Screen.width / 2, Screen.height / 2, 0));
        float screenRange = center.magnitude;
        float universeSize = Mathf.Max(Client.GetUniverse().sizeX, Client.GetUniverse().sizeY);
        const float zoomMultiplierNear = 4.25f;
        const float zoomMultiplierFar = 2.0f;
        float maxAllowedMoveDistance = Mathf.Lerp(universeSize * zoomMultiplierNear, universeSize * zoomMultiplierFar, zoom);
        if (centering)
        {

            // The centering goal is first pulled inside the allowed radius.
            if (centeringTo.magnitude > maxAllowedMoveDistance)
            {
                Vector3 offset = centeringTo.normalized * (centeringTo.magnitude - maxAllowedMoveDistance);
                centeringTo -= offset;
            }

            // Eases by 1/centeringPower of the gap each frame and stops once within 0.1 units.
            targetPos += (centeringTo - targetPos) / centeringPower;

            if ((centeringTo - targetPos).magnitude < 0.1f)
            {
                centering = false;
            }
        }

        // Beyond the radius, targetPos is pulled back by excess * rubberBanding * dt: 10 units
        // over, at the defaults and 60 fps, gives about 0.83 units per frame.
        if (screenRange > maxAllowedMoveDistance)
        {
            Vector3 delta = center.normalized * (screenRange - maxAllowedMoveDistance) * rubberBanding * dt;
            targetPos.x -= delta.x;
            targetPos.z -= delta.z;
        }
    }

    /// <summary>
    /// Starts easing the target to the ground point under the cursor; Pan does the movement on
    /// later frames.
    /// </summary>
    public void CenterToMousePos()
    {
        Vector3 inPos = GameInput.Get().GetInputPosition();
        centeringTo = ProjectClamped(inPos);
        centering = true;
    }

    private bool IsGazeButtonDown()
    {
        return GameInput.Get().GetAction("GAZE_BUTTON_PRIMARY");
    }

    /// <summary>
    /// Gaze button zoom. A short press centres on the gaze point, and holding past the delay zooms
    /// fully out. Releasing then either restores the earlier zoom or, once nearly fully out, dives
    /// into the star nearest the gaze.
    /// </summary>
    private void PerformGazeZoom(float dt)
    {
        bool shouldZoom = tobiiSettings.GetBool("BungeeAtGaze", true);
        bool shouldCenter = tobiiSettings.GetBool("CenterAtGaze", true);
        float gazeZoomActivationDelay = tobiiSettings.GetFloat("BungeeAtGazeActivationDelay", 0.3f);
        // No gaze zoom while zoom interaction is off or a combat SWF is showing.
        bool allowZoom = allowZoomInteraction && !UIManager.Get().GetCurrentState().ContainsSWF<SWFCombat>();

        GazePoint point = EyeTracking.GetGazePoint();

        if (allowZoom && point.IsValid && EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
        {
            // Pressing starts the delay timer unless a bungee zoom is already running.
            if (!gazeButtonDelayActive && IsGazeButtonDown() && !bungeeZoomActive)
            {
                gazeButtonDelayActive = true;
            }
            if (gazeButtonDelayActive)
            {
                gazeButtonAccumulatedDelay += dt;
                if (shouldZoom)
                {
                    // Without centering enabled the zoom-out starts at once; otherwise it starts
                    // after the delay, 0.3 s by default.
                    if (gazeButtonAccumulatedDelay >= gazeZoomActivationDelay || !shouldCenter)
                    {
                        gazeButtonAccumulatedDelay = 0.0f;
                        gazeButtonDelayActive = false;
                        matchSmartTargetingWithZoom = false;
                        centering = false;
                        bungeeZoomActive = true;
                        targetZoom = 1;
                        savedZoom = zoom;
                    }
                }
            }
            // Released before the delay ran out: centre on the ground point under the gaze.
            if (shouldCenter && gazeButtonDelayActive && !IsGazeButtonDown())
            {
                gazeButtonAccumulatedDelay = 0.0f;
                gazeButtonDelayActive = false;
                centeringTo = ProjectClamped(point.Screen);
                centering = true;
            }

            // Released before the zoom-out got past 0.95: return to the zoom held before the
            // press.
            if (bungeeZoomActive && !gazeButtonDelayActive && !IsGazeButtonDown() && zoom < 0.95f)
            {
                bungeeZoomActive = false;
                targetZoom = savedZoom;
            }

            // Reached only when the block above did not end the bungee, that is, when zoom is at
            // least 0.95.
            if (bungeeZoomActive && !gazeButtonDelayActive && !IsGazeButtonDown())
            {
                bungeeZoomActive = false;
                // Zooms in to at most 0.2 and picks the visible star nearest the gaze on the
                // ground plane.
                targetZoom = Mathf.Min(savedZoom, 0.2f);

                Vector3 gazePoint = ProjectClamped(point.Screen);
                UpdateVisibleStars();
                smartTargetingAt = null;
                float bestDist = float.MaxValue;
                for (int i = 0; i < visibleStars.Count; ++i)
                {
                    Vector3 starPos = visibleStars[i].transform.position;
                    starPos.y = 0;
                    float currentDist = (starPos - gazePoint).magnitude;
                    if (currentDist < bestDist)
                    {
                        bestDist = currentDist;
                        smartTargetingAt = visibleStars[i].transform;
                    }
                }

                // Records the start so Zoom can move the target in proportion to zoom progress
                // toward the star.
                bungeeZoomInitialZoom = zoom;
                matchWithZoomCameraInitialPosition = targetPos;
                matchSmartTargetingWithZoom = true;
            }
        }

    }

    /// <summary>
    /// Turns wheel, page keys, Tab and gaze input into targetZoom changes and applies the zoom
    /// barrier. It then eases zoom toward the target and moves targetPos to keep a screen point
    /// anchored or to glide to a smart target.
    /// </summary>
    private void Zoom(float dt)
    {

        bool allowZoom = allowZoomInteraction && !UIManager.Get().GetCurrentState().ContainsSWF<SWFCombat>();
        float wheel = allowZoom ? GameInput.Get().Wheel(false, true, false) : 0;  

        // Consecutive wheel frames accumulate, and the sum is reshaped as |sum * 10| ^
        // zoomAccelerationWheel / zoomAccelerationWheelReduce, keeping its sign: with the
        // defaults, 0.1 stays 0.1 and 0.3 becomes about 0.27.
        if (wheel != 0)
        {
            if (accumulateWheelSteps)
            {
                accumulatedWheel += wheel;
            }
            else
            {
                accumulatedWheel = wheel;
            }
            //steps multiply the speed
            wheel = Mathf.Pow(Mathf.Abs(accumulatedWheel) * 10, zoomAccelerationWheel) / zoomAccelerationWheelReduce * Mathf.Sign(accumulatedWheel);
            // Wheel input cancels a Tab zoom-out and drops any smart target.
            forcedZoom = false;
            smartTargetingAt = null;
        }
        else if (accumulatedWheel != 0)
        {
            accumulatedWheel = 0;
        }

        // Page keys give a fixed step only while the wheel is idle; PageDown acts like wheel down.
        if(wheel == 0 && accumulatedWheel == 0)
        {
            if (allowZoom && GameInput.Get().GetKey(KeyCode.PageDown))
            {
                wheel -= 0.05f;
            }
            else if (allowZoom && GameInput.Get().GetKey(KeyCode.PageUp))
            {
                wheel += 0.05f;
            }
        }

        // Tab toggles between a full zoom-out and a return, through smart targeting, to the saved
        // zoom and position.
        if (allowZoom && GameInput.Get().GetKeyDown(KeyCode.Tab))
        {
            matchSmartTargetingWithZoom = false;
            centering = false;
            if (forcedZoom)
            {
                targetZoom = savedZoom;
                smartTargetingAt = savedTransform;
                forcedZoom = false;
            }
            else
            {
                forcedZoom = true;
                savedZoom = zoom;
                savedTransform.position = targetPos;
                targetZoom = 1.0f;
            }
        }

        if (Tobii.EyeTracking.EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
        {
            PerformGazeZoom(dt);
        }
        if (wheel != 0)
            centering = false;

        // Wheel up is positive, so increaseZoom is negative and zooms in toward 0; 0.1 of wheel at
        // speed 0.5 moves targetZoom by 0.05 before the rate curve.
        float increaseZoom = wheel * -zoomSpeedWheel;

        // Defaults to the cursor; later replaced by the screen centre or the gaze point.
        Vector3 refPoint = inputPos;

        // Zoom above this limit is treated as the galaxy band; with default fields it is 50 / 197
        // ≈ 0.254.
        float galaxyLimit = altZoomSystemDistanceFar / (altZoomGalaxyDistance - altZoomSystemDistanceNear);

        if (increaseZoom != 0)
        {
            if (altZoomEnabled)
            {
                if (increaseZoom > 0)
                {
                    // Zooming out from inside the galaxy band while the target was already moving
                    // inward jumps straight to zoom 1.
                    if (altZoomBarrierEnabled && zoom >= galaxyLimit && targetZoom < zoom && altZoomBarrierDoubleWheelBreak)
                    {
                        targetZoom = 1;
                        increaseZoom = 0.0f; // Break
                    }
                }
                // Zooming in from the galaxy band first stops at the limit.
                if(increaseZoom < 0 && zoom > galaxyLimit && targetZoom > galaxyLimit)
                {
                    targetZoom = galaxyLimit;
                    increaseZoom = 0.0f;
                }
            }

            // Zoom-ins and small zoom-out sums scale by the rate curve at 1 - zoom; larger
            // zoom-outs scale by the curve at zoom.
            if (accumulatedWheel > 0 || (accumulatedWheel < 0 && Mathf.Abs(accumulatedWheel) < 0.3f))
            {
                targetZoom += increaseZoom * ZoomingRate.Evaluate(1.0f - zoom);
            }
            else
            {
                targetZoom += increaseZoom * ZoomingRate.Evaluate(zoom);
            }

            // A zoom-out passing the barrier threshold, or the limit when the barrier is off,
            // snaps the target to 1.
            if (altZoomEnabled && increaseZoom > 0)
            {
                if (altZoomBarrierEnabled)
                {
                    if (targetZoom > altZoomBarrierThredshold)
                    {
                        targetZoom = 1;
                        increaseZoom = 0;
                    }
                }
                else
                {
                    if (targetZoom > galaxyLimit)
                    {
                        targetZoom = 1;
                        increaseZoom = 0;
                    }
                }
            }

        }

        // Inside the barrier band the target is pulled back toward the limit: at target 0.5, limit
        // 0.254, force 4 and 1/60 s, it drops by (0.246 * 4 + 0.2) / 60 ≈ 0.02.
        if (altZoomEnabled && altZoomBarrierEnabled && targetZoom > galaxyLimit && targetZoom < altZoomBarrierThredshold)
        {
            targetZoom -= (targetZoom - galaxyLimit) * altZoomBarrierForce * dt + altZoomBarrierForce * 0.05f * dt;
        }

		// Close Planet Window if Zoom threshold is hit and it is currently active
		if (targetZoom > zoom && zoom > .1f && UIManager.Get().GetCurrentState().GetType() == typeof(UIStatePlanet)) 
		{
            // Zooming out past 0.1 while the planet UI is on top closes it.
            UIManager.Get().PopState<UIStatePlanet>(true);
		}

        targetZoom = Mathf.Clamp01(targetZoom); // Keep within bounds

        if (targetZoom != zoom)
        {
            // Frame-rate independent easing: each frame covers 9.8% of the gap at 60 fps and 19.6%
            // at the 1/30 s cap.
            float diff = (targetZoom - zoom) * (zoomSmoothness / 1000.0f);

            diff *= (dt / 0.016666668f);

            // Leaving zoom 1 ends a Tab zoom-out.
            if (zoom == 1.0f && targetZoom != zoom)
            {
                forcedZoom = false;
            }

            // Tiny steps snap straight to the target so the ease does not creep forever.
            if (Mathf.Abs(diff) < ZoomingRate.Evaluate(1.0f - zoom) * 0.00001f)
            {
                zoom = targetZoom;
            }
            else
            {
                // Crossing the star-system threshold in either direction plays the matching sound.
                bool preZoomGalaxy = IsZoomShowingStarSystems();
                zoom += diff;
                bool postZoomGalaxy = IsZoomShowingStarSystems();

                if (preZoomGalaxy != postZoomGalaxy)
                {
                    if (postZoomGalaxy)
                        AudioManager.Ref.Play("CAMERA_ZOOM_TO_SYSTEM");
                    else
                        AudioManager.Ref.Play("CAMERA_ZOOM_TO_GALAXY");
                }
            }

            // Pitch follows zoom right away, before the anchoring projections below.
            UpdatePitch();

            GazePoint point = null;
            bool isGazeTrackingActive = false;

            if (EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
            {
                point = EyeTracking.GetGazePoint();
                isGazeTrackingActive = tobiiSettings.GetBool("ZoomAtGaze", true);
            }

            // The gaze point replaces the cursor as anchor when ZoomAtGaze is on and the point is
            // valid.
            if (isGazeTrackingActive && point.IsValid && EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
            {
                refPoint = point.Screen;
            }

            if (diff > 0)
            {
                refPoint = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0);  //wheel to screen center
            }

            Vector3 posRaw, posClamped;

            // Zooming out always anchors on the screen centre; zooming in with gaze anchors on a
            // smoothed nearby object.
            if (diff > 0)
            {
                refPoint = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0);  //wheel to screen center
            }
            else if (isGazeTrackingActive)
            {
                // Nearest star, anomaly or galaxy fleet to the gaze's ground point. While zoom is
                // barely changing the destination jumps to it; otherwise it moves 70% of the way
                // toward each new candidate, damping jitter.
                Vector3 gazePoint = ProjectClamped(refPoint);
                Vector3 newZoom = GetClosestPointTo(gazePoint, VisualTargetsFilter.Stars | VisualTargetsFilter.Anomalies | VisualTargetsFilter.FleetsGalaxy);

                if (Math.Abs(diff) < float.Epsilon)
                {
                    zoomDestination = newZoom;
                }
                else
                {
                    const float zoomSmoothness = 0.7f;
                    zoomDestination = zoomDestination + (newZoom - zoomDestination) * zoomSmoothness;
                }

                posRaw = zoomDestination;
                refPoint = GameStage.Ref.gameCamera.WorldToScreenPoint(posRaw);
            }

            // Ground point under the anchor before and after the rig moves to the new zoom;
            // shifting targetPos by their difference keeps that ground point under the anchor.
            posRaw = ProjectClamped(refPoint);
            UpdatePosition();
            posClamped = ProjectClamped(refPoint);

            // Zooming out cancels smart targeting.
            if (wheel < 0 && smartTargetingIsActive)
            {
                smartTargetingAt = null;
                smartTargetingIsActive = false;
            }

            float centerPower = smartTargetingCenterPower.Evaluate(zoom);

            if (wheel > 0 && smartTargetingEnabled)
            {
                

                // On zoom-in, picks the visible star nearest the ground point under the cursor
                // within smartTargetingDistance times the galaxy scale; with none in range there
                // is no target.
                if (!smartTargetingIsActive && centerPower > 0.01f)
                {
                    StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();

                    Vector3 normScreen = GameInput.Get().GetInputPosition();
                    Vector3 centerGround = ProjectClamped(normScreen);

                    UpdateVisibleStars();
                    smartTargetingAt = null;
                    float bestDist = float.MaxValue;
                    for (int i = 0; i < visibleStars.Count; ++i)
                    {
                        Vector3 starPos = visibleStars[i].transform.position;
                        starPos.y = 0;
                        float currentDist = (starPos - centerGround).magnitude;
                        if (currentDist < smartTargetingDistance * sgv.setup.scaleGalaxy && currentDist < bestDist)
                        {
                            bestDist = currentDist;
                            smartTargetingAt = visibleStars[i].transform;
                        }
                    }
                }
                // Any target refreshes the timer, keeping smart targeting active while the wheel
                // keeps going.
                if (smartTargetingAt != null)
                {
                    smartTargetingTimer = smartTargetingDuration;
                    smartTargetingIsActive = true;
                }

            }

            // Smart targeting replaces anchoring; otherwise targetPos is corrected so the anchor's
            // ground point stays put.
            if (smartTargetingAt != null && centerPower > 0)
            {
                if (matchSmartTargetingWithZoom)
                {
                    // Progress from the bungee start zoom to the target zoom: start 1.0, target
                    // 0.2 and zoom 0.6 give 0.5, halfway from the start position to the star.
                    float activeZoom = Map(zoom, bungeeZoomInitialZoom, targetZoom, 0, 1);
                    targetPos = Vector3.Lerp(matchWithZoomCameraInitialPosition, smartTargetingAt.position, activeZoom);

                    if (activeZoom >= 0.999f)
                    {
                        matchSmartTargetingWithZoom = false;
                    }
                }
                else
                {
                    // Closes distance * centerPower * dt each frame, so the glide slows as it
                    // nears the star.
                    targetPos = Vector3.MoveTowards(targetPos, smartTargetingAt.position, (smartTargetingAt.position - targetPos).magnitude * centerPower * dt);
                }
            }
            else
            {
                targetPos.x += posClamped.x - posRaw.x;
                targetPos.z += posClamped.z - posRaw.z;
            }
        }
    }

    /// <summary>
    /// Nearest targetable position by squared distance; returns Vector3.zero when the filter yields
    /// nothing.
    /// </summary>
    public Vector3 GetClosestPointTo(Vector3 center, VisualTargetsFilter filter)
    {
        Vector3 bestPos = Vector3.zero;
        float bestDist = float.MaxValue;

        IEnumerable<Vector3> objectsToCompare = GetAllTargetablePoints(filter);

        foreach (Vector3 pos in objectsToCompare)
        {
            float currentDist = (pos - center).sqrMagnitude; // SqrMag, less accurate but faster to calculate.
            if (currentDist < bestDist)
            {
                bestDist = currentDist;
                bestPos = pos;
            }
        }

        return bestPos;
    }

    /// <summary>
    /// Lazy projection; the object scan runs again each time the result is enumerated.
    /// </summary>
    public IEnumerable<Vector3> GetAllTargetablePoints(VisualTargetsFilter filter)
    {
        return GetAllTargetableObjects(filter).Select(o => o.transform.position);
    }

    /// <summary>
    /// Iterator over nav nodes that pass the filter and are on screen, then visible system fleet
    /// icons, then every galaxy fleet icon, each group only when its flag is set.
    /// </summary>
    public IEnumerable<GameObject> GetAllTargetableObjects(VisualTargetsFilter filter)
    {
        StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();


        // AutoContext narrows the filter to the system or galaxy set according to the current
        // zoom.
        if ((filter & VisualTargetsFilter.AutoContext) != 0)
        {
            if (IsZoomShowingStarSystems()) //System
            {
                filter &= VisualTargetsFilter.SystemViewAll;
            }
            else //Galaxy
            {
                filter &= VisualTargetsFilter.GalaxyViewAll;
            }
        }

        foreach (NavNodeVisual o in sgv.nodes.Values)
        {
            if (IsNodeValid(o, filter))
            {
                yield return o.targeteable.gameObject;
            }
        }

        //Fleets @ System View!
        if ((filter & VisualTargetsFilter.FleetsStarView) != 0)
        {
            foreach (FleetIconStarSystem2 o in sgv.fleetIcons3D.GetVisualFleetIcons())
            {
                if (o.GetVisibility())
                {
                    yield return o.gameObject;
                }
            }
        }

        if ((filter & VisualTargetsFilter.FleetsGalaxy) != 0)
        {
            foreach (FleetIconGalaxy o in sgv.fleetIcons2D.fleetIcons)
            {
                yield return o.gameObject;
            }
        }
    }

    /// <summary>
    /// A node passes when it is active, on camera, and matches at least one type flag; black holes
    /// count as warp nodes as well as stars.
    /// </summary>
    private bool IsNodeValid(NavNodeVisual o, VisualTargetsFilter filter)
    {
        if (o == null || o.gameObject == null)
            return false;

        // Object Filter
        bool ofAnomalies = o.NodeSource is Anomaly && (filter & VisualTargetsFilter.Anomalies) != 0;
        bool ofPlanets = o.NodeSource is Planet && (filter & VisualTargetsFilter.Planets) != 0;
        bool ofWarps = (o.NodeSource is Warpgate || (o.NodeSource is Star && (o.NodeSource as Star).IsBlackHole())) && (filter & VisualTargetsFilter.WarpNodes) != 0;
        bool ofStars = o.NodeSource is Star && (filter & VisualTargetsFilter.Stars) != 0;

        if (!ofAnomalies && !ofPlanets && !ofWarps && !ofStars)
        {
            return false;
        }

        return o.gameObject.activeInHierarchy && Utils.IsVisibleOnCamera(o.targeteable.transform.position);
    }

    /// <summary>
    /// Locking hides every other planet and warp gate of the star and leaves pi active; unlocking
    /// shows them all again.
    /// </summary>
    private void SetStarPlanetLock(PlanetInfo pi, bool state)
    {
        StarPlanetLockConfig[] lockPlanetConfig = pi.transform.parent.GetComponentsInChildren<StarPlanetLockConfig>(true);

        // Only the first lock config under the star's parent, inactive ones included, is told
        // about the change.
        if (lockPlanetConfig.Length > 0)
        {
            lockPlanetConfig[0].Set(pi, state);
        }

        for (int i = 0; i < pi.starVisual.planets.Length; ++i)
        {
            PlanetInfo other = pi.starVisual.planets[i];
            if (other == null)
            {
                continue;
            }
            other.gameObject.SetActive(!state);
        }

        for (int i = 0; i < pi.starVisual.warpGates.Length; ++i)
        {
            pi.starVisual.warpGates[i].SetActive(!state);
        }

        if (state)
        {
            pi.gameObject.SetActive(true);
        }
    }

    #endregion

    #region Function Misc

    /// <summary>
    /// Linear remap: Map(0.6, 1, 0.2, 0, 1) = (-0.4 * 1) / (-0.8) + 0 = 0.5.
    /// </summary>
    private static float Map(float x, float inMin, float inMax, float outMin, float outMax)
    {
        return (x - inMin) * (outMax - outMin) / (inMax - inMin) + outMin;
    }


    #endregion

    #region Camera Position Recalculation

    private void UpdatePitch()
    {
        cameraPitch = CalculatePitch(zoom);
    }

    /// <summary>
    /// With the default linear TiltFactor, zoom 1 gives 0 degrees, zoom 0.5 gives -22.5 and zoom 0
    /// gives -45.
    /// </summary>
    private float CalculatePitch(float zoomFactor)
    {
        return -TiltFactor.Evaluate(1 - zoomFactor) * 45;
    }

    /// <summary>
    /// With the default curve, zoom 1 gives FieldOfViewMin (60), zoom 0.5 gives 90 and zoom 0 gives
    /// FieldOfViewMax (120).
    /// </summary>
    private void UpdateFoV()
    {
        GameStage.Ref.gameCamera.fieldOfView = FOVChange.Evaluate(1 - zoom) * (FieldOfViewMax - FieldOfViewMin) + FieldOfViewMin;
    }

    /// <summary>
    /// World height of the game camera, not a ray cast to the ground.
    /// </summary>
    public float DistanceToGround()
    {
        return GameStage.Ref.gameCamera.transform.position.y;
    }

    /// <summary>
    /// Casts a ray from a screen point and returns where it meets the ground, through
    /// Utils.GroundIntersect.
    /// </summary>
    private Vector3 ProjectClamped(Vector3 screen)
    {
        // The exitSaveUI flag is consumed only by a point beyond the camera rect's max x or y;
        // such a call returns zero instead of a hit.
        if(screen.x > GameStage.Ref.gameCamera.rect.xMax || screen.y > GameStage.Ref.gameCamera.rect.yMax)
        {
            if(exitSaveUI)
            {
                exitSaveUI = false;
                return Vector2.zero;
            }
        }
        Ray ray = GameStage.Ref.gameCamera.ScreenPointToRay(screen);

        Vector3 p = Utils.GroundIntersect(ray.origin, ray.direction);

        return p;
    }

    /// <summary>
    /// Distance grows linearly with zoom: with near 3 and galaxy 200, zoom 0.5 places the rig 101.5
    /// units back along its view direction from targetPos.
    /// </summary>
    private void UpdatePosition()
    {
        float distanceRef;
        float x = 0;

        if (altZoomEnabled)
        {
            distanceRef = Mathf.Lerp(altZoomSystemDistanceNear, altZoomGalaxyDistance, zoom);
        }
        else
        {
            distanceRef = Mathf.Lerp(minZoom, maxZoom, zoom);
        }

        // Yaw is fixed at 0; pitch + 90 looks straight down at zoom 1 with the default tilt.
        cameraReference.localRotation = Quaternion.Euler(cameraPitch + 90, x, 0);
        cameraReference.position = targetPos - cameraReference.forward * distanceRef;

        extendedView.SetZoom(zoom);
        // Animating while a transition plays, a smart target is being followed, or zoom has not
        // reached its target.
        extendedView.IsCameraAnimating = IsPlayingAutomatedTransition() || (smartTargetingIsActive && smartTargetingAt != null) || Math.Abs(zoom - targetZoom) > float.Epsilon;

        // The extended view offset shifts the rig along its own right and up axes after the
        // target-based placement.
        cameraReference.position += (cameraReference.right * extendedView.ExtendedViewOffset.x + cameraReference.up * extendedView.ExtendedViewOffset.y);

        // Extra game-camera rotation, weighted by camRotationCurve at 1 - zoom.
        Vector3 wRot = camRotation;
        wRot *= camRotationCurve.Evaluate(1 - zoom);
        GameStage.Ref.gameCamera.transform.localRotation = Quaternion.Euler(wRot.x, wRot.y, wRot.z);
    }

    /// <summary>
    /// Applies a transition keyframe directly, bypassing zoom and targetPos.
    /// </summary>
    private void SetKey(CameraTransition.KeyFrame key)
    {
        cameraReference.localRotation = key.rot;
        cameraReference.position = key.pos;
        GameStage.Ref.gameCamera.transform.localRotation = key.localRot;
        GameStage.Ref.gameCamera.fieldOfView = key.fov;
    }

    /// <summary>
    /// Inverse of SetKey: captures the current pose as a keyframe.
    /// </summary>
    private CameraTransition.KeyFrame GetKey()
    {
        return new CameraTransition.KeyFrame
        {
            pos = cameraReference.position,
            rot = cameraReference.localRotation,
            localRot = GameStage.Ref.gameCamera.transform.localRotation,
            fov = GameStage.Ref.gameCamera.fieldOfView
        };
    }

    /// <summary>
    /// Zoom transitions drive the camera through this, keeping zoom, targetZoom and targetPos
    /// consistent with the pose so free control resumes smoothly.
    /// </summary>
    private void WarpTo(Vector3 position, float zoom)
    {
        position.y = 0;

        this.zoom = zoom;
        targetZoom = zoom;

        targetPos = position;

        UpdatePitch();
        UpdateFoV();
        UpdatePosition();

        
    }
    
    // @ Scouting
    private void UpdateVisibleStars()
    {
        // Rebuilds the visible star list unless the camera has moved less than cacheDist since the
        // last build.
        if (!(GameStage.Ref.CurrentStage is StageGalaxyView))
            return;

        StageGalaxyView sgv = (StageGalaxyView)GameStage.Ref.CurrentStage;
        Camera refCam = GameStage.Ref.gameCamera;

        // Cache
        if ((refCam.transform.position - lastStarsCamPos).magnitude < cacheDist)
        {
            return;
        }
        lastStarsCamPos = refCam.transform.position;

        visibleStars.Clear();

        foreach (StarIcon star in sgv.stars.Values)
        {
            // Each star's test rectangle is visiblePlanetsRect grown on all sides by its largest
            // orbit times the galaxy scale: an orbit of 0.05 turns (-0.1, -0.1, 1, 1) into (-0.15,
            // -0.15, 1.1, 1.1).
            Rect starReferenceScreen = new Rect(visiblePlanetsRect);
            float biggerOrbit = star.GetBiggerOrbitRadius() * sgv.setup.scaleGalaxy;
            starReferenceScreen.x -= biggerOrbit;
            starReferenceScreen.y -= biggerOrbit;
            starReferenceScreen.height += biggerOrbit * 2;
            starReferenceScreen.width += biggerOrbit * 2;
            if (Utils.IsVisibleOnCamera(star.gameObject.transform.position, ref starReferenceScreen, refCam))
            {
                visibleStars.Add(star);
            }
        }
    }

    // @ GalaxyView
    public HashSet<CelestialBodyInfo> GetVisibleDevelopments()
    {

        // At galaxy zoom a fresh empty set is returned and the cache is left alone.
        if (IsZoomShowingGalaxy())
        {
            return new HashSet<CelestialBodyInfo>();
        }

        // Without a local civilization, the last cached set is returned.
        Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
        if (Client.GetUniverse() == null || civ == null)
            return visibleDevelopments;


        Camera refCam = GameStage.Ref.gameCamera;

        // Reuses the cached set until the camera moves cacheDist away.
        if ((refCam.transform.position - lastDevelopmentsCamPos).magnitude < cacheDist)
        {
            return visibleDevelopments;
        }
        lastDevelopmentsCamPos = refCam.transform.position;

        visibleDevelopments.Clear();

        UpdateVisibleStars();

        // showAllPlanets or omniscience also shows developments at unknown stars.
        bool showAll = false;

        if (civ.universe.showAllPlanets)
            showAll |= true;

        if (civ.IsOmniscient())
            showAll |= true;

        StarIcon star = null;
        CelestialBodyInfo p = null;
        // Test for every planet
        for (int i = visibleStars.Count - 1; i >= 0; --i)
        {
            star = visibleStars[i];
            // Unknown stars are skipped unless showAll is set.
            if (!civ.IsStarKnown(star.StarData.obj) && !showAll)
            {
                continue;
            }
            for (int j = star.planets.Length - 1; j >= 0; --j)
            {
                if (star.planets[j] != null && Utils.IsVisibleOnCamera(star.planets[j].transform.position, ref visiblePlanetsRect, refCam))
                {
                    p = star.planets[j].GetComponent<PlanetInfo>();
                    // Only on-screen planets and warp gates whose settlement is a NodeDevelopment
                    // are collected.
                    if (p != null && p.celestialBody.obj.Settlement != null && p.celestialBody.obj.Settlement is NodeDevelopment)
                    {
                        visibleDevelopments.Add(p);
                    }              
                }
            }
            for (int j = star.warpGates.Length - 1; j >= 0; --j)
            {
                if (star.warpGates[j] != null && Utils.IsVisibleOnCamera(star.warpGates[j].transform.position, ref visiblePlanetsRect, refCam))
                {
                    p = star.warpGates[j].GetComponent<CelestialBodyInfo>();
                    if (p != null && p.celestialBody.obj.Settlement != null && p.celestialBody.obj.Settlement is NodeDevelopment)
                    {
                        visibleDevelopments.Add(p);
                    }
                }
            }
        }

        return visibleDevelopments;
    }

    #endregion
}
