/*
 * Drives the tactical battle camera as a singleton component. Init takes pitch, yaw, zoom and pan
 * from the battlefield config and user settings, and picks a start pose near the local side's ship
 * with the highest hull class. Each Update either plays a timed transition or, in the Game state,
 * applies gaze, pan, zoom and rotation input in that order. The transition is the opening fly-in
 * while firstTransition is set, or the return to the default pose after OnBattlePaused zeroes
 * transitionTimer. The input steps write panPos, wantedPanPos, heightPos, zoom and pitchYaw, and
 * UpdateCamera turns them into the transform and each child camera's field of view.
 */
using System;
using System.Linq;
using Tobii.EyeTracking;
using UnityEngine;

public class TacticalCamera : MonoBehaviour
{
	private void Awake()
	{
		// Set in Awake so Get() already has a value when other components run Start; if several
		// instances wake, the last one wins.
		TacticalCamera.self = this;
		this.stv = GameStage.Ref.GetStage<StageTacticalView>();
		// Starting at transitionDuration makes GetCurrentZoom and GetCurrentPitch report no
		// transition until OnBattlePaused or SetTransitionTimer resets the timer.
		this.transitionTimer = this.transitionDuration;
	}

	private void Start()
	{
		// The first Camera found in children is used for GetWorldPos rays, while UpdateCamera sets
		// the field of view on every child camera.
		this.cam = base.GetComponentInChildren<Camera>();
		this.input = GameInput.Get();
		this.tobiiSettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		// UpdateCamera feeds this component the zoom and adds its ExtendedViewOffset along the
		// camera's right and up axes.
		this.extendedView = base.gameObject.AddComponent<MapCameraExtendedView>();
		this.extendedView.scaleNear = 0.01f;
		this.extendedView.scaleFar = 0.5f;
		this.InitializeGameCamera();
	}

	public static TacticalCamera Get()
	{
		return TacticalCamera.self;
	}

	public Camera GetCamera()
	{
		return this.cam;
	}

	/// <summary>
	/// Returns true only when enabled, zoom is at or above abstractZoom, and, during the intro, the
	/// Y position curve has climbed far enough.
	/// </summary>
	public bool IsAbstractMode()
	{
		if (!base.enabled)
		{
			return false;
		}
		if (this.zoom < this.abstractZoom)
		{
			return false;
		}
		if (this.firstTransition)
		{
			// The bound simplifies to abstractZoom * zoomFar. With abstractZoom 0.9 and zoomFar
			// 100, the intro Y curve must reach 90 at the current progress; a non-positive
			// duration counts as finished progress 1.
			if (this.animConfig.animPosY.Evaluate((this.GetAnimDuration() <= 0f) ? 1f : (this.transitionTimer / this.GetAnimDuration())) < this.abstractZoom * (this.zoomNearFree + (this.zoomFar - this.zoomNearFree)))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Changing this switches which setting key the GetDefault methods read and which duration
	/// GetAnimDuration returns.
	/// </summary>
	public bool FirstTransition
	{
		get
		{
			return this.firstTransition;
		}
		set
		{
			this.firstTransition = value;
		}
	}

	/// <summary>
	/// Pan eases panPos toward this value each frame after clamping it to the grid radius.
	/// </summary>
	public void SetWantedPos(Vector3 wantedPanPos)
	{
		this.wantedPanPos = wantedPanPos;
	}

	/// <summary>
	/// The intro uses the config's own duration; pause transitions use transitionDuration.
	/// </summary>
	public float GetAnimDuration()
	{
		if (!this.firstTransition)
		{
			return this.transitionDuration;
		}
		return this.animConfig.animDuration;
	}

	public float GetDefaultZoom()
	{
		// The intro reads StartCameraMode and later transitions read ResetCameraMode. A value of 2
		// picks the isometric config; any other value, including the -1 returned for a missing
		// key, picks top-down. The pitch, yaw and pan defaults below choose the same way.
		string key = (!this.firstTransition) ? "ResetCameraMode" : "StartCameraMode";
		return (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt(key, -1) != 2) ? this.battlefieldCfg.topdownZoom : this.battlefieldCfg.isometricZoom;
	}

	public Vector2 GetDefaultPitchYaw()
	{
		string key = (!this.firstTransition) ? "ResetCameraMode" : "StartCameraMode";
		Vector2 result = (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt(key, -1) != 2) ? this.battlefieldCfg.topDownPitchYaw : this.battlefieldCfg.isometricPitchYaw;
		// The defender gets mirrored yaw, e.g. 30 becomes -30. Side is decided by comparing the
		// battlefield attacker with the local civilization.
		Backend.Tactical.TaskForce.BattlefieldSide battlefieldSide = (this.stv.Battlefield.attackerCivID != Backend.Core.Client.GetLocalCivilizationID()) ? Backend.Tactical.TaskForce.BattlefieldSide.Defender : Backend.Tactical.TaskForce.BattlefieldSide.Attacker;
		if (battlefieldSide == Backend.Tactical.TaskForce.BattlefieldSide.Defender)
		{
			result.y = -result.y;
		}
		return result;
	}

	public Vector3 GetDefaultPanPos()
	{
		string key = (!this.firstTransition) ? "ResetCameraMode" : "StartCameraMode";
		Vector3 result = (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt(key, -1) != 2) ? this.battlefieldCfg.topDownPanPos : this.battlefieldCfg.isometricPanPos;
		Backend.Tactical.TaskForce.BattlefieldSide battlefieldSide = (this.stv.Battlefield.attackerCivID != Backend.Core.Client.GetLocalCivilizationID()) ? Backend.Tactical.TaskForce.BattlefieldSide.Defender : Backend.Tactical.TaskForce.BattlefieldSide.Attacker;
		if (battlefieldSide == Backend.Tactical.TaskForce.BattlefieldSide.Defender)
		{
			// The defender's pan is mirrored on x, e.g. (50, 0, -20) becomes (-50, 0, -20).
			result.x = -result.x;
		}
		return result;
	}

	public void SetDeployMode()
	{
		float deploymentWidth = this.stv.Faction.deploymentWidth;
		float deployPanOffset = 100f - deploymentWidth * 2.7f;
		if (this.stv.GetPlayerSide() == Backend.Tactical.TaskForce.BattlefieldSide.Attacker)
		{
			deployPanOffset *= -1f;
			deployPanOffset -= deploymentWidth;
		}
		Vector3 zero = new Vector3(0f, 0f, 0f);
		// Forces a straight-down view with yaw 0, aimed at the world origin. zoom itself is left
		// to ease toward zoomTarget 1 in Zoom().
		this.pitchYaw.x = 90f;
		this.pitchYaw.y = 0f;
		this.zoomTarget = 1f;
		this.panPos = zero;
		this.wantedPanPos = this.panPos;
	}

	/// <summary>
	/// Subscribed to FadeInEnd in Update, so the post effect turns off once its fade-in ends.
	/// </summary>
	public void CustomDisablePostVFX()
	{
		base.GetComponentInChildren<CustomCameraPostFX>().enabled = false;
	}

	public float GetCurrentZoom()
	{
		// During a pause transition, zoom is lerped toward topDownDefaultZoom by timer fraction
		// and mapped through zoomCurveFree. For example, zoom 0.2, default 1, timer 0.5 of 1 gives
		// t 0.6, which returns curve(0.6). Otherwise the raw zoom is returned without the curve.
		if (this.transitionTimer < this.transitionDuration)
		{
			float t = Mathf.Lerp(this.zoom, this.topDownDefaultZoom, (this.transitionDuration <= 0f) ? 1f : (this.transitionTimer / this.transitionDuration));
			return this.zoomCurveFree.Evaluate(t);
		}
		return this.zoom;
	}

	public Vector2 GetCurrentPitch()
	{
		// Blends toward the default pitch and yaw using the rotTransition easing of the timer
		// fraction.
		if (this.transitionTimer < this.transitionDuration)
		{
			return Vector2.Lerp(this.pitchYaw, this.GetDefaultPitchYaw(), this.rotTransition.Evaluate((this.transitionDuration <= 0f) ? 1f : (this.transitionTimer / this.transitionDuration)));
		}
		return this.pitchYaw;
	}

	public bool IsTransitioning()
	{
		// animDebug keeps this true indefinitely, so Update stays in the transition branch and
		// skips input.
		return this.transitionTimer < this.GetAnimDuration() || this.stv.tacticalSettings.animDebug;
	}

	public bool IsFirstTransitioning()
	{
		return this.IsTransitioning() && this.FirstTransition;
	}

	private void Update()
	{
		StageTacticalView.GameState state = this.stv.State;
		// Runs on the first Game-state frame after any other state, adding a FadeInEnd handler
		// each time the state re-enters Game.
		if (state == StageTacticalView.GameState.Game && this.currentGameState != state)
		{
			base.GetComponentInChildren<CustomCameraPostFX>().FadeInEnd += new CustomCameraPostFX.OnFadeInEnd(this.CustomDisablePostVFX);
		}
		float frameDelta = Time.unscaledDeltaTime;
		// Unscaled time ignores Time.timeScale. During the intro, a frame longer than 0.1 s, such
		// as a loading hitch, advances only 0.016 s, so the fly-in is not skipped.
		if (this.firstTransition && Time.unscaledDeltaTime > 0.1f)
		{
			frameDelta = 0.016f;
		}
		if (this.IsTransitioning())
		{
			// animPlay is a one-shot request: it is cleared, the debug range is set to the end,
			// and the animation restarts from 0.
			if (this.stv.tacticalSettings.animPlay)
			{
				this.stv.tacticalSettings.animPlay = false;
				this.stv.tacticalSettings.animDebugRange = 1f;
				this.transitionTimer = 0f;
			}
			if (this.stv.tacticalSettings.animDebug)
			{
				// While debugging, the config and start position are recomputed every frame, using
				// the same selection as Init. Any exception, such as no ship on our side making
				// First throw, ends this frame's Update before the timer advances.
				try
				{
					int startCameraMode = UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt("StartCameraMode", -1);
					this.animConfig = ((startCameraMode != 2) ? this.stv.tacticalSettings.animToTopDown : this.stv.tacticalSettings.animToIsometric);
					Backend.Tactical.TaskForce.BattlefieldSide ourSide = (this.stv.Battlefield.attackerCivID != Backend.Core.Client.GetLocalCivilizationID()) ? Backend.Tactical.TaskForce.BattlefieldSide.Defender : Backend.Tactical.TaskForce.BattlefieldSide.Attacker;
					// Our side's ships are ordered by highest hull class, with ties going to the
					// smallest absolute z.
					TacticalShipVisual tacticalShipVisual = (from x in (from s in this.stv.tacticalShipVisuals
					where s.Ship.BattlefieldSide == ourSide
					select s).OrderByDescending((TacticalShipVisual s) => s.Ship.blueprint.hull.hullClass).ThenBy((TacticalShipVisual s) => Mathf.Abs(s.Ship.position.z))
					select x).First<TacticalShipVisual>();
					// For example, absoluteOffset (0, 10, 0), relativeOffset (0, 2, -5) and
					// hullClass 3 give (0, 16, -15) above the ship; x is then mirrored for the
					// defender.
					Vector3 vector = this.animConfig.absoluteOffset + this.animConfig.relativeOffset * tacticalShipVisual.Ship.blueprint.hull.hullClass;
					if (ourSide == Backend.Tactical.TaskForce.BattlefieldSide.Defender)
					{
						vector.x = -vector.x;
					}
					this.transitionOriginalPos = tacticalShipVisual.transform.position + vector;
				}
				catch (Exception)
				{
					return;
				}
			}
			this.transitionTimer += frameDelta;
			// For example, timer 0.75 of 1.5 s gives progress 0.5; a non-positive duration jumps
			// straight to 1.
			float progress = (this.GetAnimDuration() <= 0f) ? 1f : (this.transitionTimer / this.GetAnimDuration());
			// Once a debug run passes its end, animDebugRange supplies the progress, so a chosen
			// point of the animation is held.
			if (this.stv.tacticalSettings.animDebug && this.transitionTimer >= this.GetAnimDuration())
			{
				progress = this.stv.tacticalSettings.animDebugRange;
			}
			if (this.firstTransition)
			{
				// Each axis of rotation and position has its own curve, so x, y and z blend at
				// independent rates between the start pose and the default pose.
				Vector3 rotationBlend = new Vector3(this.animConfig.animRotX.Evaluate(progress), this.animConfig.animRotY.Evaluate(progress), this.animConfig.animRotZ.Evaluate(progress));
				Vector3 positionBlend = new Vector3(this.animConfig.animPosX.Evaluate(progress), this.animConfig.animPosY.Evaluate(progress), this.animConfig.animPosZ.Evaluate(progress));
				Vector3 startRotation = this.animConfig.rotation;
				Backend.Tactical.TaskForce.BattlefieldSide battlefieldSide = (this.stv.Battlefield.attackerCivID != Backend.Core.Client.GetLocalCivilizationID()) ? Backend.Tactical.TaskForce.BattlefieldSide.Defender : Backend.Tactical.TaskForce.BattlefieldSide.Attacker;
				if (battlefieldSide == Backend.Tactical.TaskForce.BattlefieldSide.Defender)
				{
					startRotation.y = -startRotation.y;
				}
				Vector3 defaultPitchYaw = this.GetDefaultPitchYaw();
				Vector3 a = this.transitionOriginalPos;
				Vector3 defaultZoomHeight = Vector3.up * (this.zoomNearFree + (this.zoomFar - this.zoomNearFree) * this.zoomCurveFree.Evaluate(this.GetDefaultZoom()));
				// The end point sits behind the default pan position along the default view
				// direction. Its distance is zoomNearFree + (zoomFar - zoomNearFree) *
				// curve(defaultZoom); for example, 4 + 100 * 0.5 = 54 units.
				Vector3 b = this.GetDefaultPanPos() - Quaternion.Euler(this.GetDefaultPitchYaw().x, this.GetDefaultPitchYaw().y, 0f) * Vector3.forward * defaultZoomHeight.y;
				Vector3 euler = Utils.LerpAngle(startRotation, defaultPitchYaw, rotationBlend);
				Vector3 position = Utils.Lerp(a, b, positionBlend);
				base.transform.rotation = Quaternion.Euler(euler);
				base.transform.position = position;
			}
			else
			{
				// Rotation goes from the pose captured in OnBattlePaused to the default. Position
				// then uses the forward of the rotation just set, so the pull-back matches the new
				// view.
				base.transform.rotation = Quaternion.Lerp(this.transitionOriginalRot, Quaternion.Euler(this.GetDefaultPitchYaw().x, this.GetDefaultPitchYaw().y, 0f), this.rotTransition.Evaluate(progress));
				float t = Mathf.Lerp(this.zoom, this.GetDefaultZoom(), progress);
				Vector3 a2 = Vector3.up * (this.zoomNearFree + (this.zoomFar - this.zoomNearFree) * this.zoomCurveFree.Evaluate(t));
				base.transform.position = Vector3.Lerp(this.transitionOriginalPos, this.GetDefaultPanPos() - base.transform.forward * a2.y, this.panTransition.Evaluate(progress));
			}
			// The timer is parked at float.MaxValue so transitions stop, and the default pose is
			// copied into the live state so manual control resumes from it. The message is sent
			// only at the intro's end. firstTransition is cleared last because the GetDefault
			// calls above must still read StartCameraMode.
			if (this.transitionTimer >= this.GetAnimDuration() && !this.stv.tacticalSettings.animDebug)
			{
				this.transitionTimer = float.MaxValue;
				this.pitchYaw = this.GetDefaultPitchYaw();
				this.panPos = this.GetDefaultPanPos();
				this.wantedPanPos = this.panPos;
				this.zoom = this.GetDefaultZoom();
				this.zoomTarget = this.zoom;
				if (this.firstTransition)
				{
					VelnotoGame.Get().MsgSink.Dispatch(new MessageTacticalCameraTransitionEnded());
				}
				this.firstTransition = false;
			}
			// Input is ignored for the whole transition.
			return;
		}
		if (state == StageTacticalView.GameState.Game)
		{
			// Gaze runs first so a new wantedPanPos is smoothed by Pan in the same frame.
			// lastMousePos is updated after all three steps so Pan and InputPitchYaw see the same
			// mouse delta.
			this.currentMousePos = this.input.GetViewportInput();
			this.PerformCenterAtGaze();
			this.Pan();
			this.Zoom();
			this.InputPitchYaw();
			this.lastMousePos = this.currentMousePos;
		}
		if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic)
		{
			// In Cinematic mode, UpdateCamera leaves the transform alone and only applies
			// fovCinematic.
			this.UpdateCamera();
		}
		this.currentGameState = state;
	}

	private bool IsGazeButtonDown()
	{
		return GameInput.Get().GetAction("GAZE_BUTTON_PRIMARY");
	}

	private void PerformCenterAtGaze()
	{
		GazePoint gazePoint = null;
		bool centerAtGaze = false;
		if (EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
		{
			gazePoint = EyeTracking.GetGazePoint();
			centerAtGaze = this.tobiiSettings.GetBool("CenterAtGaze", true);
		}
		// gazePoint is only non-null when tracking, and centerAtGaze is only true then, so the
		// short-circuit guards the dereference.
		if (centerAtGaze && gazePoint.IsValid)
		{
			// Acts on release: when the gaze button goes from down to up, the gazed ground point
			// becomes the pan target.
			if (!this.IsGazeButtonDown() && this.lastGazeButtonDown)
			{
				Vector2 viewport = gazePoint.Viewport;
				Vector3 worldPos = this.GetWorldPos(viewport);
				this.SetWantedPos(worldPos);
			}
		}
		// Recorded every frame, tracked or not, so a release is detected against the true previous
		// state.
		this.lastGazeButtonDown = this.IsGazeButtonDown();
	}

	private void InitializeGameCamera()
	{
		TacticalController.CameraMode cameraMode;
		// The guided tutorial always starts in Free mode; otherwise the StartCameraMode integer is
		// cast to the config enum and mapped.
		if (Backend.Core.Client.Get().IsRunningGuidedTutorial)
		{
			cameraMode = TacticalController.CameraMode.Free;
		}
		else
		{
			cameraMode = TacticalController.CameraConfigToCameraMode((TacticalController.TacticalConfigCameraMode)UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt("StartCameraMode", -1));
		}
		this.stv.tacticalController.SetCameraMode(cameraMode);
	}

	public float Limit(float x, float lim)
	{
		// For example, lim 40 gives x 50 → 10, x 30 → 0, and a negative x such as -5 → -5
		// unchanged.
		return Mathf.Min(x, Mathf.Max(0f, x - lim));
	}

	private void InputPitchYaw()
	{
		Vector2 a = this.minPitchYawFree;
		Vector2 b = this.maxPitchYawFree;
		// Top-down mode swaps in its own pitch and yaw limits.
		if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.TopDown)
		{
			a = this.minPitchYawTopDown;
			b = this.maxPitchYawTopDown;
		}
		if (this.input.GetAction("CAMERA_MODIFIER"))
		{
			float movement = this.input.GetMovement("CAMERA_MOVE_HORIZONTAL");
			float movement2 = this.input.GetMovement("CAMERA_MOVE_VERTICAL");
			if (movement != 0f || movement2 != 0f)
			{
				float movementScale = 0.01f;
				Vector3 b2 = Input.mousePosition;
				b2.x += movement * movementScale;
				b2.y += movement2 * movementScale;
				// a2 works out to -(movement * 0.01, movement2 * 0.01). With movement 1 and
				// sensitivity 1, yaw drops by 0.01 and pitch rises by movement2 * 0.01.
				Vector3 a2 = Input.mousePosition - b2;
				// Rotating from top-down first switches to Free so pitch can change; yaw is
				// changed in any mode.
				if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.TopDown)
				{
					this.stv.tacticalController.SetCameraMode(TacticalController.CameraMode.Free);
				}
				if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.Free)
				{
					this.pitchYaw.x = this.pitchYaw.x - a2.y * this.pitchYawSensitivity.x;
					this.pitchYaw.x = Mathf.Clamp(this.pitchYaw.x, a.x, b.x);
				}
				this.pitchYaw.y = this.pitchYaw.y + a2.x * this.pitchYawSensitivity.y;
				this.pitchYaw.y = Mathf.Clamp(this.pitchYaw.y, a.y, b.y);
				// ROTATE is pushed only once; releasing the modifier restores NORMAL in the else
				// branch.
				if (CursorManager.Instance.CurrentCursor != CursorManager.VelnotoCursors.ROTATE)
				{
					CursorManager.Instance.PopAllCursors();
					CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.ROTATE);
				}
			}
		}
		else if (CursorManager.Instance.CurrentCursor == CursorManager.VelnotoCursors.ROTATE)
		{
			CursorManager.Instance.PopAllCursors();
			CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
		}
		if (this.input.IsDragging(GameInput.MouseClickSide.RIGHT))
		{
			// The delta is in viewport units from GetViewportInput, scaled by pitchYawSensitivity.
			Vector3 b3 = this.currentMousePos - this.lastMousePos;
			if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.TopDown && this.input.IsDragging(GameInput.MouseClickSide.RIGHT))
			{
				this.stv.tacticalController.SetCameraMode(TacticalController.CameraMode.Free);
			}
			if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.Free)
			{
				this.pitchYaw.x = this.pitchYaw.x - b3.y * this.pitchYawSensitivity.x;
				this.pitchYaw.x = Mathf.Clamp(this.pitchYaw.x, a.x, b.x);
			}
			this.pitchYaw.y = this.pitchYaw.y + b3.x * this.pitchYawSensitivity.y;
			this.pitchYaw.y = Mathf.Clamp(this.pitchYaw.y, a.y, b.y);
			if (CursorManager.Instance.CurrentCursor != CursorManager.VelnotoCursors.ROTATE)
			{
				CursorManager.Instance.PopAllCursors();
				CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.ROTATE);
			}
		}
		else if (CursorManager.Instance.CurrentCursor == CursorManager.VelnotoCursors.ROTATE)
		{
			CursorManager.Instance.PopAllCursors();
			CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
		}
		if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.TopDown)
		{
			// In top-down mode, pitch follows zoom and overrides any manual pitch. With near 10,
			// far 90 and a linear curve, zoom 0.5 gives pitch 50.
			this.pitchYaw.x = this.topDownRotationCurve.Evaluate(this.zoom) * (this.farRotationTopDown - this.nearRotationTopDown) + this.nearRotationTopDown;
		}
		this.UpdateCamera();
	}

	public void SetTransitionTimer(float value)
	{
		// 0 restarts a transition; float.MaxValue ends it.
		this.transitionTimer = value;
	}

	public void OnBattleUnpaused()
	{
	}

	public void OnBattlePaused()
	{
		SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		TacticalController.TacticalConfigCameraMode tacticalConfigCameraMode;
		// The tutorial always resets to top-down, and auto-pause suppresses the reset by forcing
		// None.
		if (Backend.Core.Client.Get().IsRunningGuidedTutorial)
		{
			tacticalConfigCameraMode = TacticalController.TacticalConfigCameraMode.TopDown;
		}
		else
		{
			tacticalConfigCameraMode = (TacticalController.TacticalConfigCameraMode)settings.GetInt("ResetCameraMode", -1);
		}
		if (this.stv.tacticalController.autoPauseEnabled)
		{
			tacticalConfigCameraMode = TacticalController.TacticalConfigCameraMode.None;
		}
		if (tacticalConfigCameraMode != TacticalController.TacticalConfigCameraMode.None)
		{
			// Zeroing the timer starts the pause transition in Update. Outside the intro, the
			// current pose is captured as its start; the intro keeps the start pose set in Init.
			this.transitionTimer = 0f;
			if (!this.firstTransition)
			{
				this.transitionOriginalPos = base.transform.position;
				this.transitionOriginalRot = base.transform.rotation;
			}
		}
	}

	private void UpdateCamera()
	{
		if (this.stv.tacticalController.cameraMode != TacticalController.CameraMode.Cinematic)
		{
			this.extendedView.SetZoom(this.zoom);
			base.transform.rotation = Quaternion.Euler(this.pitchYaw.x, this.pitchYaw.y, 0f);
			// The camera sits back from the pan point along its forward by heightPos.y, which Zoom
			// computes, then shifts by the extended view offset.
			base.transform.position = this.panPos - base.transform.forward * this.heightPos.y + base.transform.right * this.extendedView.ExtendedViewOffset.x + base.transform.up * this.extendedView.ExtendedViewOffset.y;
		}
		Camera[] componentsInChildren = base.GetComponentsInChildren<Camera>();
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.Free)
			{
				// Field of view lerps from near to far by the mode's curve of zoom; with the
				// default 60 at both ends it stays 60.
				componentsInChildren[i].fieldOfView = this.fovCurveFree.Evaluate(this.zoom) * (this.fovFarFree - this.fovNearFree) + this.fovNearFree;
			}
			else if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.TopDown)
			{
				componentsInChildren[i].fieldOfView = this.fovCurveTopDown.Evaluate(this.zoom) * (this.fovFarTopDown - this.fovNearTopDown) + this.fovNearTopDown;
			}
			else if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic)
			{
				componentsInChildren[i].fieldOfView = this.fovCinematic;
			}
		}
	}

	private void Pan()
	{
		// No panning while ships are being box-selected.
		if (this.stv.tacticalController.selectingShips)
		{
			return;
		}
		if (this.input.IsDragging(GameInput.MouseClickSide.MIDDLE))
		{
			// The ground points under the last and current mouse are clamped to ±300 per axis.
			// Their difference, capped at 10 units, is subtracted so the dragged ground follows
			// the cursor.
			Vector3 worldPos = this.GetWorldPos(this.lastMousePos);
			Vector3 worldPos2 = this.GetWorldPos(this.currentMousePos);
			Utils.ClampVector(ref worldPos, -300f, 300f);
			Utils.ClampVector(ref worldPos2, -300f, 300f);
			Vector3 vector = worldPos2 - worldPos;
			if (vector.magnitude > 10f)
			{
				vector = vector.normalized * 10f;
			}
			this.panPos -= vector;
			this.wantedPanPos = this.panPos;
			if (CursorManager.Instance.CurrentCursor != CursorManager.VelnotoCursors.DRAG)
			{
				CursorManager.Instance.PopAllCursors();
				CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.DRAG);
			}
		}
		else if (CursorManager.Instance.CurrentCursor == CursorManager.VelnotoCursors.DRAG)
		{
			CursorManager.Instance.PopAllCursors();
			CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
		}
		Vector3 zero = Vector3.zero;
		Vector3 panInput = Vector3.zero;
		if (!this.input.GetAction("CAMERA_MODIFIER"))
		{
			// Keys are rotated by yaw only, so forward pans along the view heading on the ground
			// plane.
			panInput = Quaternion.Euler(0f, this.pitchYaw.y, 0f) * new Vector3(this.input.GetMovement("CAMERA_MOVE_HORIZONTAL"), 0f, this.input.GetMovement("CAMERA_MOVE_VERTICAL"));
			if (panInput.magnitude > 0f)
			{
				if (CursorManager.Instance.CurrentCursor != CursorManager.VelnotoCursors.DRAG)
				{
					CursorManager.Instance.PopAllCursors();
					CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.DRAG);
				}
			}
			else if (!this.input.IsDragging(GameInput.MouseClickSide.MIDDLE) && CursorManager.Instance.CurrentCursor == CursorManager.VelnotoCursors.DRAG)
			{
				CursorManager.Instance.PopAllCursors();
				CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
			}
		}
		// Edge panning applies only without key pan, with the mouse on screen, with no left or
		// right drag and no modifier held. It also needs a fullscreen, non-editor run with
		// CameraBorderPan on.
		if (panInput.magnitude == 0f && this.MouseOnScreen() && !this.input.IsDragging(GameInput.MouseClickSide.LEFT) && !this.input.IsDragging(GameInput.MouseClickSide.RIGHT) && !this.input.GetAction("CAMERA_MODIFIER"))
		{
			// The border is panScreenBorder percent of screen height, converted to a width
			// fraction for x. For example, 4 at 1920×1080 gives borderY 0.04 and borderX 0.0225,
			// and mouseX 0.01 yields strength (0.0225 - 0.01) / 0.0225 ≈ 0.56; the right edge
			// gives a negative value.
			float borderX = this.panScreenBorder / 100f * Screen.height / Screen.width;
			float borderY = this.panScreenBorder / 100f;
			float mouseX = Input.mousePosition.x / Screen.width;
			float mouseY = Input.mousePosition.y / Screen.height;
			SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
			bool borderPanEnabled = settings.GetBool("CameraBorderPan", false);
			if (!Application.isEditor && Screen.fullScreen && borderPanEnabled)
			{
				if (mouseX <= borderX)
				{
					zero.x = (borderX - mouseX) / borderX;
				}
				else if (mouseX >= 1f - borderX)
				{
					zero.x = (1f - borderX - mouseX) / borderX;
				}
				if (mouseY <= borderY)
				{
					zero.y = (borderY - mouseY) / borderY;
				}
				else if (mouseY >= 1f - borderY)
				{
					zero.y = (1f - borderY - mouseY) / borderY;
				}
				Utils.ClampVector(ref zero, -1f, 1f);
			}
			// The edge vector is negated, rotated by the main camera and flattened onto the
			// ground.
			panInput = Camera.main.transform.rotation * -zero;
			panInput.y = 0f;
		}
		if (panInput.magnitude > 0f)
		{
			// Pan velocity moves toward the input direction, with magnitude capped at 1, at
			// panKeyAccel per second of game time, and decays the same way when input stops.
			this.panKeySpeed = Vector3.MoveTowards(this.panKeySpeed, panInput.normalized * Mathf.Min(panInput.magnitude, 1f), this.panKeyAccel * GameTime.deltaTime);
		}
		else
		{
			this.panKeySpeed = Vector3.MoveTowards(this.panKeySpeed, Vector3.zero, this.panKeyAccel * GameTime.deltaTime);
		}
		if (this.panKeySpeed.magnitude > 0f)
		{
			// panKeyRatioByZoom defaults from 0.1 at zoom 0 to 1 at zoom 1, so pans are ten times
			// slower fully zoomed in.
			this.panPos += this.panKeySpeed * this.panMovementSpeed * GameTime.deltaTime * this.panKeyRatioByZoom.Evaluate(this.zoom);
			this.wantedPanPos = this.panPos;
		}
		float gridRadius = this.stv.tacticalOverlay.GetGridRadius();
		// The clamp is per axis, so the pan region is a square of half-width gridRadius.
		Utils.ClampVector(ref this.wantedPanPos, -gridRadius, gridRadius);
		// Each frame closes panDamping of the gap, normalised to 60 fps. For example, damping 0.1
		// at 30 fps closes 0.2 of it; steps under 0.001 snap to the target.
		Vector3 panStep = (this.wantedPanPos - this.panPos) * (GameTime.deltaTime / 0.016666668f) * this.panDamping;
		if (panStep.magnitude < 0.001f)
		{
			this.panPos = this.wantedPanPos;
		}
		else
		{
			this.panPos += panStep;
		}
		this.UpdateCamera();
	}

	private void Zoom()
	{
		// The wheel moves the 0–1 target, and zoom approaches it exponentially. For example,
		// smoothness 5 at 60 fps closes about 8% of the gap per frame.
		this.zoomTarget -= this.input.Wheel(true, true, false) * this.zoomSpeed;
		this.zoomTarget = Mathf.Clamp01(this.zoomTarget);
		this.zoom += (this.zoomTarget - this.zoom) * this.zoomSmoothness * GameTime.deltaTime;
		float zoomRemaining = this.zoomTarget - this.zoom;
		Vector3 viewportInput = this.input.GetViewportInput();
		bool zoomAtGaze = false;
		GazePoint gazePoint = null;
		if (EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
		{
			gazePoint = EyeTracking.GetGazePoint();
			zoomAtGaze = this.tobiiSettings.GetBool("ZoomAtGaze", true);
		}
		// With gaze zoom on, zooming in anchors at the gaze point, and zooming out (target above
		// zoom) anchors at the screen centre.
		if (zoomAtGaze && gazePoint.IsValid)
		{
			viewportInput = gazePoint.Viewport;
			if (zoomRemaining > 0f)
			{
				viewportInput = new Vector3(0.5f, 0.5f, 0f);
			}
		}
		// The anchor's ground point is sampled before the height changes and again after
		// UpdateCamera. The pan shifts by the difference, capped at 15 units, so that point stays
		// under the anchor.
		Vector3 worldPos = this.GetWorldPos(viewportInput);
		float t = this.zoomNearFree;
		AnimationCurve animationCurve = this.zoomCurveFree;
		if (this.stv.tacticalController.cameraMode == TacticalController.CameraMode.TopDown)
		{
			t = this.zoomNearTopDown;
			animationCurve = this.zoomHeightCurveTopDown;
		}
		// Height is near + (zoomFar - near) * curve(zoom); top-down uses its own near distance and
		// curve.
		this.heightPos = Vector3.up * (t + (this.zoomFar - t) * animationCurve.Evaluate(this.zoom));
		this.UpdateCamera();
		if (Mathf.Abs(this.zoomTarget - this.zoom) > 0.0001f)
		{
			Vector3 worldPos2 = this.GetWorldPos(viewportInput);
			Vector3 vector = worldPos - worldPos2;
			if (vector.magnitude > 15f)
			{
				vector = vector.normalized * 15f;
			}
			this.panPos += vector;
			this.wantedPanPos = this.panPos;
			this.UpdateCamera();
		}
		else
		{
			// Within 0.0001 of the target, zoom snaps to it.
			this.zoom = this.zoomTarget;
		}
	}

	private Vector3 GetWorldPos(Vector3 viewportPos)
	{
		// Rays come from the first child camera and are passed to Utils.GroundIntersect at height
		// 0.
		Ray ray = this.cam.ViewportPointToRay(viewportPos);
		return Utils.GroundIntersect(ray.origin, ray.direction, 0f);
	}

	public void SkipIntro(bool onEscape = true)
	{
		if (onEscape)
		{
			// Only an escape skip also skips the controller's intro takes; the post effect fade is
			// always reset and disabled.
			this.stv.tacticalController.SkipIntroTakes();
		}
		CustomCameraPostFX componentInChildren = base.GetComponentInChildren<CustomCameraPostFX>();
		componentInChildren.isFadeIn = false;
		componentInChildren.Reset();
		componentInChildren.enabled = false;
	}

	private void GenerateRandomCurve(ref AnimationCurve curve, int length, int seed)
	{
		curve = new AnimationCurve();
		// This reseeds UnityEngine.Random's shared state.
		UnityEngine.Random.seed = seed;
		for (int i = 0; i < length - 1; i++)
		{
			// Keys 0 to length-2 get random values in [-0.5, 0.5]. The last key sits at length and
			// repeats the value at 0, so for length 4 the keys fall at 0, 1, 2 and 4.
			curve.AddKey(i, UnityEngine.Random.value - 0.5f);
		}
		curve.AddKey(length, curve.Evaluate(0f));
		for (int j = 0; j < length; j++)
		{
			curve.SmoothTangents(j, UnityEngine.Random.value * 0.5f);
		}
	}

	/// <summary>
	/// Needs the battlefield and ship visuals to exist, since First throws when our side has no
	/// ship. firstTransition is set first so the defaults read StartCameraMode and the intro
	/// duration.
	/// </summary>
	public void Init()
	{
		this.firstTransition = true;
		// The battle size enum indexes the config array directly.
		this.battlefieldCfg = this.stv.tacticalSettings.battlefieldConfigs[(int)this.stv.Battlefield.battleSize];
		this.pitchYaw = this.GetDefaultPitchYaw();
		this.zoomTarget = this.GetDefaultZoom();
		this.zoom = this.zoomTarget;
		this.zoomFar = this.battlefieldCfg.zoomFar;
		this.panPos = (this.wantedPanPos = this.GetDefaultPanPos());
		int startCameraMode = UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt("StartCameraMode", -1);
		this.animConfig = ((startCameraMode != 2) ? this.stv.tacticalSettings.animToTopDown : this.stv.tacticalSettings.animToIsometric);
		Backend.Tactical.TaskForce.BattlefieldSide ourSide = (this.stv.Battlefield.attackerCivID != Backend.Core.Client.GetLocalCivilizationID()) ? Backend.Tactical.TaskForce.BattlefieldSide.Defender : Backend.Tactical.TaskForce.BattlefieldSide.Attacker;
		TacticalShipVisual tacticalShipVisual = (from x in (from s in this.stv.tacticalShipVisuals
		where s.Ship.BattlefieldSide == ourSide
		select s).OrderByDescending((TacticalShipVisual s) => s.Ship.blueprint.hull.hullClass).ThenBy((TacticalShipVisual s) => Mathf.Abs(s.Ship.position.z))
		select x).First<TacticalShipVisual>();
		Vector3 vector = this.animConfig.absoluteOffset + this.animConfig.relativeOffset * tacticalShipVisual.Ship.blueprint.hull.hullClass;
		if (ourSide == Backend.Tactical.TaskForce.BattlefieldSide.Defender)
		{
			vector.x = -vector.x;
		}
		// The intro starts at this offset point with the config's rotation, which Update then
		// blends per axis.
		this.transitionOriginalPos = tacticalShipVisual.transform.position + vector;
		this.transitionOriginalRot = Quaternion.Euler(this.animConfig.rotation);
	}

	private bool MouseOnScreen()
	{
		// Bounds are inclusive, so the exact screen edge counts as on screen.
		return Input.mousePosition.x >= 0f && Input.mousePosition.x <= Screen.width && Input.mousePosition.y >= 0f && Input.mousePosition.y <= Screen.height;
	}

	[HideInInspector]
	public StageTacticalView stv;

	/// <summary>
	/// Seconds into the current transition; float.MaxValue means idle.
	/// </summary>
	private float transitionTimer;

	private Vector3 transitionOriginalPos;

	private Quaternion transitionOriginalRot;

	/// <summary>
	/// Overwritten by Init from the battlefield config.
	/// </summary>
	public float zoomFar;

	[Space(10f)]
	public float zoomNearFree = 4f;

	public Vector2 minPitchYawFree = new Vector2(10f, -360f);

	public Vector2 maxPitchYawFree = new Vector2(80f, 360f);

	public AnimationCurve zoomCurveFree = AnimationCurve.Linear(0f, 0f, 1f, 1f);

	public AnimationCurve fovCurveFree = AnimationCurve.Linear(0f, 0f, 1f, 1f);

	public float fovFarFree = 60f;

	public float fovNearFree = 60f;

	public AnimationCurve panTransition = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

	public AnimationCurve rotTransition = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

	public float transitionDuration = 1f;

	public bool LoopIntro;

	public bool PauseIntro;

	[Space(10f)]
	public float zoomNearTopDown = 4f;

	public Vector2 minPitchYawTopDown = new Vector2(10f, -360f);

	public Vector2 maxPitchYawTopDown = new Vector2(80f, 360f);

	public AnimationCurve zoomHeightCurveTopDown = AnimationCurve.Linear(0f, 0f, 1f, 1f);

	public AnimationCurve fovCurveTopDown = AnimationCurve.Linear(0f, 0f, 1f, 1f);

	public float fovFarTopDown = 60f;

	public float fovNearTopDown = 60f;

	public AnimationCurve topDownRotationCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

	public float nearRotationTopDown = 10f;

	public float farRotationTopDown = 90f;

	/// <summary>
	/// Read only by GetCurrentZoom as its transition target.
	/// </summary>
	public float topDownDefaultZoom = 1f;

	private Vector3 lastMousePos;

	[Space(10f)]
	public float fovCinematic = 60f;

	public Vector2 pitchYawSensitivity = new Vector2(1f, 1f);

	[Space(10f)]
	public float zoomSpeed = 1f;

	public float zoomSmoothness = 5f;

	public float zoomTarget = 1f;

	/// <summary>
	/// Normalised 0 to 1, where 1 maps to the zoomFar height.
	/// </summary>
	public float zoom = 1f;

	public float hardcodedCamLimit = 40f;

	[Space(10f)]
	public float abstractZoom = 0.9f;

	[Space(10f)]
	public float panMovementSpeed = 60f;

	public float panDamping = 0.1f;

	public float panKeyAccel = 3f;

	public AnimationCurve panKeyRatioByZoom = AnimationCurve.Linear(0f, 0.1f, 1f, 1f);

	public float forceBoundsLimit = 0.3f;

	public float panScreenBorder = 4f;

	/// <summary>
	/// The pan target that panPos eases toward; input that moves panPos directly also copies it
	/// here.
	/// </summary>
	private Vector3 wantedPanPos;

	private Vector3 panPos;

	/// <summary>
	/// Only the y component is used, as the pull-back distance.
	/// </summary>
	private Vector3 heightPos;

	public Vector2 pitchYaw = new Vector2(60f, 0f);

	/// <summary>
	/// Pan velocity whose magnitude stays at or below 1 before speed scaling.
	/// </summary>
	private Vector3 panKeySpeed;

	private static TacticalCamera self;

	private GameInput input;

	private Camera cam;

	private Vector3 currentMousePos;

	private TacticalSettings.BattlefieldConfig battlefieldCfg;

	private TacticalSettings.CamIntroConfig animConfig;

	private TacticalController.CameraMode previousCameraMode;

	private SettingsGroup tobiiSettings;

	private MapCameraExtendedView extendedView;

	private bool lastGazeButtonDown;

	private float selectedShipSize;

	private float fleetSize;

	private float fleetSizeAttacker;

	private float fleetSizeDefender;

	private float targetFOV;

	private StageTacticalView.GameState currentGameState;

	/// <summary>
	/// Set by Init and cleared when the intro ends. It selects the setting key, duration and blend
	/// path.
	/// </summary>
	private bool firstTransition;

	public TacticalCamera.CutParameters Attacker1 = new TacticalCamera.CutParameters();

	public TacticalCamera.CutParameters Attacker2 = new TacticalCamera.CutParameters();

	public TacticalCamera.CutParameters Defender1 = new TacticalCamera.CutParameters();

	public TacticalCamera.CutParameters Defender2 = new TacticalCamera.CutParameters();

	public TacticalCamera.CutParameters Overview = new TacticalCamera.CutParameters();

	public Vector3 OverviewLookAt = new Vector3(0f, 0f, 0f);

	[Serializable]
	public class CutParameters
	{
		public float StageDistanceFrom = 1f;

		public float StageDistanceTo = -1f;

		public float StageHeight = 0.18f;

		public float StageLookAtHeightOffset = 0f;

		public float StageLookatDistance = 0.17f;

		public float StageFovFactor = 0.6f;

		public float ZLookAtFollowFactor = 0.3f;

		public float ZPositionFollowFactor = 0f;

		public float ZPanSize = 0.4f;

		public float LookatTimeOffset = 0f;

		public Vector3 CenterOffset = new Vector3(0f, 0f, 0f);
	}

	private enum IntroState
	{
		Start,
		AttackerStage1,
		AttackerStage2,
		DefenderStage1,
		DefenderStage2,
		Overview,
		Finish
	}
}
