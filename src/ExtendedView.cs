/*
 * Turns eye-tracker gaze into yaw and pitch offsets for an extended camera view. While the user is
 * present, each Update steers a view target toward the gaze point and pulls it back when the gaze
 * sits in a centering deadzone. YawOffset and PitchOffset then ease toward angles scaled from that
 * target. When tracking is disabled or no user is present, the offsets decay to zero. Subclasses
 * apply the offsets in UpdateTransform, which runs at the end of every Update.
 */
using UnityEngine;
using System;
using Tobii.EyeTracking;
using UnityEngine.UI;
using System.Collections.ObjectModel;
using System.Security.AccessControl;

public abstract class ExtendedView : MonoBehaviour
{
    #region Public interface

    public float YawOffset { get; protected set; }
    public float PitchOffset { get; protected set; }

    public abstract Transform CameraTransformWithoutExtendedView { get; }

    #endregion Public interface

	public Image OptionalReturnToCenterStimuli;

	public  AnimationCurve DistanceToSpeedCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
	public Vector2 Sensitivity = new Vector2(5, 5);
	public bool PauseInCleanUIDeadzones = true;
	public float ViewCenteringDeadzoneSize = 0.1f;

	[Range(0f, 45f)]
	public float MaxEyeLeftYaw = 30f;
	[Range(0f, 45f)]
	public float MaxEyeRightYaw = 30f;
	public float MaxEyeUpPitch = 25f;
	public float MaxEyeDownPitch = 5f;

    public AnimationCurve AmountOfScreenShiftDependingOnCameraPitch = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);
    public bool ScaleScreenShiftByBasePitch = true;

	public bool IsEnabled = true;

	/// <summary>
	/// Multiplies Sensitivity in the angle lerps: with Sensitivity 5 at 60 frames per second, each
	/// frame closes about 5.8 percent of the gap.
	/// </summary>
	private const float Responsiveness = 0.7f;
    private Vector2 _infiniteScreenViewTargetRel;
    private GazePoint _lastValidGazePoint = null;
    private float _timeWithoutPresenceSecs;


    protected virtual void Start()
    {
    }

    protected virtual void Update()
    {
		if (IsEnabled && EyeTracking.GetUserPresence().IsUserPresent) {
			_timeWithoutPresenceSecs = 0f;

			GazePoint gazePoint = EyeTracking.GetGazePoint();
            
			if (gazePoint.IsValid) {
				_lastValidGazePoint = gazePoint;
			}

			// A focused CleanUI deadzone freezes the target, but the angles still ease toward it.
			bool shouldPauseInfiniteScreen = PauseInfiniteScreen();

			if (!shouldPauseInfiniteScreen) {
				// The centre is used until a valid gaze arrives; afterwards the last valid point
				// is kept even when gaze goes invalid.
				Vector2 gazePointCenteredRelative = new Vector2(0f, 0f);
				
				if (_lastValidGazePoint != null) {
					// Maps viewport 0..1 to -1..1 around the centre; viewport (0.75, 0.5) gives
					// (0.5, 0).
					gazePointCenteredRelative = (_lastValidGazePoint.Viewport - new Vector2(0.5f, 0.5f)) * 2f;
				}
				
				UpdateViewTarget(gazePointCenteredRelative);
			}

			UpdateInfiniteScreenAngles();
		} else {
			DecayInfiniteScreenAngles();
		}

		UpdateTransform();
	}

    protected abstract void UpdateTransform();

    private void UpdateViewTarget(Vector2 normalizedCenteredGazeCoordinates)
	{
		normalizedCenteredGazeCoordinates.x = Mathf.Clamp(normalizedCenteredGazeCoordinates.x, -1f, 1f);
		normalizedCenteredGazeCoordinates.y = Mathf.Clamp(normalizedCenteredGazeCoordinates.y, -1f, 1f);

        Vector2 direction = normalizedCenteredGazeCoordinates - _infiniteScreenViewTargetRel;
		// Speed comes from the curve at the gap clamped to 0..1, and the step is along the unit
		// direction and scaled by unscaled frame time. For example, a gap of 0.5 on the default
		// curve gives 0.5, and with Sensitivity 5 over 0.02 s the step is 0.05.
		float distance = Mathf.Clamp(direction.magnitude, 0f, 1f);

		float viewCenterLookSpeed = DistanceToSpeedCurve.Evaluate(distance);
        Vector2 directionNormalized = direction;
        directionNormalized.Normalize();
        _infiniteScreenViewTargetRel.x += directionNormalized.x * viewCenterLookSpeed * Sensitivity.x * Time.unscaledDeltaTime;
		_infiniteScreenViewTargetRel.y += directionNormalized.y * viewCenterLookSpeed * Sensitivity.y * Time.unscaledDeltaTime;

        
        // Without a stimulus image, or before any valid gaze, the gaze's distance from centre in
        // -1..1 space is tested. Otherwise the GUI gaze distance to the image's anchored position
        // is divided by the screen diagonal.
        bool shouldMoveTowardsCenter = OptionalReturnToCenterStimuli == null || _lastValidGazePoint == null ?
            normalizedCenteredGazeCoordinates.magnitude < ViewCenteringDeadzoneSize :
            Vector2.Distance(_lastValidGazePoint.GUI, OptionalReturnToCenterStimuli.GetComponent<RectTransform>().anchoredPosition) / new Vector2(Screen.width, Screen.height).magnitude < ViewCenteringDeadzoneSize;
        
       

        if (shouldMoveTowardsCenter) {
            _infiniteScreenViewTargetRel.x = Mathf.Lerp(_infiniteScreenViewTargetRel.x, 0f, Sensitivity.x * Time.unscaledDeltaTime);
            _infiniteScreenViewTargetRel.y = Mathf.Lerp(_infiniteScreenViewTargetRel.y, 0f, Sensitivity.y * Time.unscaledDeltaTime);
        }
    }

    private void UpdateInfiniteScreenAngles()
    {
        // The limit is chosen by side; a target x of 0.5 with MaxEyeRightYaw 30 gives 15 degrees,
        // and the clamp caps larger targets.
        float MaxEyeYaw = _infiniteScreenViewTargetRel.x >= 0f ? MaxEyeRightYaw : MaxEyeLeftYaw;

        float absoluteTargetYaw = Mathf.Clamp(_infiniteScreenViewTargetRel.x * MaxEyeYaw, -MaxEyeLeftYaw, MaxEyeRightYaw);

        float MaxEyePitch = _infiniteScreenViewTargetRel.y >= 0f ? MaxEyeUpPitch : MaxEyeDownPitch;

        float absoluteTargetPitch = Mathf.Clamp(_infiniteScreenViewTargetRel.y * MaxEyePitch, -MaxEyeDownPitch, MaxEyeUpPitch);

        if (ScaleScreenShiftByBasePitch)
        {
            // Parent pitch above 90 wraps to negative, then maps to 0..1 for the curve: 0 gives
            // 0.5, 90 gives 1, -90 gives 0. Only yaw is scaled.
            var basePitch = transform.parent.localRotation.eulerAngles.x > 90f ? transform.parent.localRotation.eulerAngles.x - 360f : transform.parent.localRotation.eulerAngles.x;
            var relativeCameraPitch = basePitch / 90f;
            var RBC = (relativeCameraPitch + 1) / 2;
            var shiftScreen = AmountOfScreenShiftDependingOnCameraPitch.Evaluate(RBC);

            absoluteTargetYaw *= shiftScreen;
        }

        YawOffset = Mathf.LerpAngle(YawOffset, absoluteTargetYaw, Sensitivity.x * Responsiveness * Time.unscaledDeltaTime);

        PitchOffset = Mathf.LerpAngle(PitchOffset, absoluteTargetPitch, Sensitivity.y * Responsiveness * Time.unscaledDeltaTime);
    }

    private void DecayInfiniteScreenAngles()
    {
        YawOffset = Mathf.LerpAngle(YawOffset, 0f, Sensitivity.x * Responsiveness * Time.unscaledDeltaTime);

        PitchOffset = Mathf.LerpAngle(PitchOffset, 0f, Sensitivity.y * Responsiveness * Time.unscaledDeltaTime);

        // Quick fade out when we're close to zero
        if (Mathf.Abs(YawOffset) <= 1f) {
            YawOffset = 0f;
        }

        if (Mathf.Abs(PitchOffset) <= 1f) {
            PitchOffset = 0f;
        }
    }

    private bool PauseInfiniteScreen()
    {
        bool shouldPauseScreen = false;

        // True as soon as any focused CleanUI marked as an infinite-screen deadzone is found.
        if (PauseInCleanUIDeadzones) {
            ReadOnlyCollection<CleanUI> cleanUiElements = CleanUI.GetCleanUIElements();

            foreach (CleanUI cui in cleanUiElements) {
                if (cui.IsInfiniteScreenDeadZone && cui.HasFocus) {
                    shouldPauseScreen = true;
                    break;
                }
            }
        }

        return shouldPauseScreen;
    }
}
