using System;
using Rewired;
using UnityEngine;
using SDL2Wrapper;
using Tobii.EyeTracking;

/// <summary>
/// Extended view driven by eye gaze: shifts the map view by the gaze offset and snaps the OS cursor
/// to the nearest focusable object while no other input is moving.
/// </summary>
public class MapCameraExtendedView : ExtendedView {
	private float _limitMax = 50.0f;

	private float _sensitivityMin = 1.0f;
	private float _sensitivityMax = 10.0f;

	private float _cursorSnapRadius;

	public float scaleNear = 0.1f;
	public float scaleFar = 1.0f;

	private GameObject _lastSnapObject;

	private Vector2 _lastSnapObjectDisplayPosition;
	private Vector2? _lastDelta;
	
	private Vector2 _lastSnapObjectScreenPosition;
	
	private float _limitMin;
	private Vector2 _viewDelta;

	public Vector2 ExtendedViewOffset { get; private set; } 
	
	private float _decayDelay = 1.0f;
	private float _decayTime = 0.5f;
	private float _lastActiveTime;
	
	private bool _isPaused;
	private bool _isFocused;

	private float _zoom = 1.0f;
	
	private float _wheelValue;

	public void SetZoom(float zoom)
	{
		_zoom = zoom;
	}
	
	public override Transform CameraTransformWithoutExtendedView {
		get {
			return transform;
		}
	}

	/// <summary>
	/// Left empty so the base class never moves this transform; the gaze shift is only published
	/// through ExtendedViewOffset.
	/// </summary>
	protected override void UpdateTransform () {
		return;
	}
	
	protected override void Start ()
	{
		_isFocused = true;
		_cursorSnapRadius = 50.0f;
		
		// EaseInOut plus a flat key at 0.7 keeps speed at zero up to that point on the curve, so
		// small gaze distances do not move the view.
		DistanceToSpeedCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
		DistanceToSpeedCurve.AddKey(new Keyframe(0.7f, 0, 0, 0));
		
		MaxEyeLeftYaw = 50.0f;
		MaxEyeRightYaw = 50.0f;
		
		MaxEyeUpPitch = 35.0f;
		MaxEyeDownPitch = 35.0f;

		ViewCenteringDeadzoneSize = 0f;
	}

	/// <summary>
	/// Cursor snapping runs from OnGUI, once per GUI event, not once per frame.
	/// </summary>
	protected void OnGUI()
	{
		var accessSettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		var extendedViewEnabled = accessSettings.GetBool("ExtendedViewEnabled", true);

		if (extendedViewEnabled && Tobii.EyeTracking.EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
		{
			UpdateCursor();	
		}
	}
    
	protected override void Update ()
	{
		base.Update();
		// Cached here so IsMouseMoving and IsJoystickMoving, called later from OnGUI, read the
		// same wheel value for this frame.
		_wheelValue = GameInput.Get().Wheel(false /* middle mouseWheel */, true /* keyboard */, false /* smooth */);
		var accessSettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		var extendedViewEnabled = accessSettings.GetBool("ExtendedViewEnabled", true);

		if (extendedViewEnabled && Tobii.EyeTracking.EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
		{
			var range = accessSettings.GetFloat("ExtendedViewRange", 0.5f);
			var sensitivity = accessSettings.GetFloat("ExtendedViewSensitivity", 0.5f);

			// _limitMin is never assigned, so it stays 0 and the limit is range * 50; with the
			// default range 0.5 that gives 25 degrees.
			var limit = _limitMin + (_limitMax - _limitMin) * range;
			// Maps sensitivity 0..1 onto 1..10; the default 0.5 gives 5.5 on both axes.
			var sens = _sensitivityMin + (_sensitivityMax - _sensitivityMin) * sensitivity;
		
			MaxEyeUpPitch = limit;
			MaxEyeDownPitch = limit;
			 // Yaw limits are widened by the camera aspect so horizontal reach matches the wider
			 // screen; at 16:9 a limit of 25 becomes about 44.4.
			 MaxEyeLeftYaw = limit * GameStage.Ref.gameCamera.aspect;
			 MaxEyeRightYaw = limit * GameStage.Ref.gameCamera.aspect;
		
			Sensitivity = new Vector2(sens, sens);
			
			// The offset is scaled by zoom, from scaleNear at zoom 0 to scaleFar at zoom 1; at
			// zoom 0.5 this gives 0.55.
			var scale = scaleNear + (scaleFar - scaleNear) * _zoom;
			_viewDelta = new Vector2(YawOffset, PitchOffset) * scale;
			
			ExtendedViewOffset = _viewDelta;

			_lastActiveTime = Time.time;
		}
		else if (Time.time - _lastActiveTime > _decayDelay)
		{
			var t = Time.time - _lastActiveTime - _decayDelay;
			// t is clamped so the scale stays at 0 once the decay has finished.
			var scale = AnimationCurve.EaseInOut(0, 1, _decayTime, 0).Evaluate(Mathf.Clamp(t, 0, _decayTime));
			
			ExtendedViewOffset = _viewDelta * scale;
		}
		else
		{
			ExtendedViewOffset = _viewDelta;
		}
	}
	
	private void OnApplicationFocus(bool focusStatus)
	{
   		_isFocused = focusStatus;
	}

	private void OnApplicationPause(bool pauseStatus)
	{
   		_isPaused = pauseStatus;
	}
	
	private void UpdateCursor()
	{
		// If either of joysticks or mouse is moving or if camera is animating or if it is not focused then do not snap cursor to any object.
		if (IsJoystickMoving() || IsMouseMoving() || IsCameraAnimating || _isPaused || !_isFocused)
		{
			// Clearing the last snap object means the next snap starts again and recomputes the
			// cursor offset.
			_lastSnapObject = null;
			return;
		}
		
		// Get real cursor position from device.

		var cursorPosition = GameInput.CursorPosition;
		
		// Convert it to unity space.
		var unitySpaceCursorPosition = CoordinateConverter.DisplaySpaceToUnityScreenSpace(cursorPosition);
	
		// Find closest object around this cursor position and 
		// if there is no object around cursor position then leave the cursor where it is.

		var closestObject = FocusedObjectsManager.Get().GetClosestObject(unitySpaceCursorPosition, _cursorSnapRadius);
		
		if (closestObject == null)
		{
			_lastSnapObject = null;
			return;
		}
		
		// Get closest object screen space position.
		var closestObjectScreenPosition = CoordinateConverter.WorldToScreenPoint(closestObject.transform.position);
		
		// Convert closest object screen space position from unity screen space to device screen space.
		var closestObjectDisplayPosition = CoordinateConverter.UnityScreenSpaceToDisplaySpace(closestObjectScreenPosition);
		
		// Cursor warping only starts from the second frame on the same object; the first frame
		// just records its position.
		if (closestObject == _lastSnapObject)
		{
			/*
			 * Warping the cursor only takes effect on the next frame,
			 * so the offset of the cursor from the snapped object is cached once
			 * and reused to keep the cursor on the object while it moves.
			*/
			if (!_lastDelta.HasValue)
			{
				_lastDelta = GameInput.CursorPosition - _lastSnapObjectDisplayPosition;
				_lastSnapObjectScreenPosition = CoordinateConverter.DisplaySpaceToUnityScreenSpace(_lastSnapObjectDisplayPosition);
			}
			
			var target = closestObjectDisplayPosition + _lastDelta.Value;

			// SDL warps in global display coordinates, so the target is built in display space,
			// not Unity screen space.
			SDL.SDL_WarpMouseGlobal((int)target.x, (int)target.y); 
		}
		else
		{
			// A new object invalidates the cached offset, so it is measured again on the next
			// matching frame.
			_lastDelta = null;
		}
		
		_lastSnapObject = closestObject;
		_lastSnapObjectDisplayPosition = closestObjectDisplayPosition;
	}
	public bool IsCameraAnimating { get; set; }
	
	private bool IsMouseMoving()
	{
		var deltaX = Input.GetAxis("Mouse X");
		var deltaY = -Input.GetAxis("Mouse Y");

		// Any mouse delta above float epsilon counts as movement and stops snapping.
		if (Math.Abs(deltaY) > Single.Epsilon || Math.Abs(deltaX) > Single.Epsilon)
		{
			return true;
		}

		var deltaWheel = _wheelValue;

		if (deltaWheel != 0.0f)
		{
			return true;
		}

		return false;
	}

	private bool IsJoystickMoving() {
		var player = GameInput.Get().GetPlayer();
        
		// Without a Rewired player, joystick input is treated as idle.
		if (player == null) return false;

		var deltaX = player.GetAxis("MOVE_HORIZONTAL");
		var deltaY = -player.GetAxis("MOVE_VERTICAL");

		if (Math.Abs(deltaY) > Single.Epsilon || Math.Abs(deltaX) > Single.Epsilon)
		{
			return true;
		}
		
		deltaX = player.GetAxis("CAMERA_MOVE_HORIZONTAL");
		deltaY = -player.GetAxis("CAMERA_MOVE_VERTICAL");

		if (Math.Abs(deltaY) > Single.Epsilon || Math.Abs(deltaX) > Single.Epsilon)
		{
			return true;
		}
        
		var deltaWheel = _wheelValue;
		
		if (deltaWheel != 0.0f)
		{
			return true;
		}

		return false;
	}
}
