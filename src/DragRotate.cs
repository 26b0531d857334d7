/*
 * Spins a planet about its vertical axis from drag or stick input, and eases it so a chosen
 * building faces the camera. Update first decides grab or release from a hover raycast and the
 * input state, telling AutoRotate, the full-planet UI state and the galaxy view's ActivityManager.
 * It then either eases toward the building set by CenterOnTarget or, while AutoRotate reports a
 * grab, applies free yaw. Awake disables the component, so Update runs only after something else
 * enables it.
 */
using UnityEngine;

public class DragRotate : MonoBehaviour
{

    private AutoRotate planetRotator;
    /// <summary>
    /// While non-null, Update eases toward this object instead of applying free yaw; it stays set
    /// after centering, so tracking continues.
    /// </summary>
    private GameObject targetBuilding;

    // Yaw
    public float yawSensitivity = 5f;
    /// <summary>
    /// Per-frame clamp in degrees for drag yaw; focus easing uses twenty times this as its max
    /// speed, 200 degrees per second by default.
    /// </summary>
    public float yawSpeedCap = 10f;

    // Yaw focus
    private float currentVelocity = 0f;

    private void Awake()
    {
        planetRotator = gameObject.GetComponent<AutoRotate>();
        enabled = false;
    }

    private bool IsHoveringPlanet()
    {
        // Checks only while the full-planet state is current; a hit counts when this transform is
        // the hit collider's parent or sits beneath it.
        if (UIManager.Get() != null && UIManager.Get().GetCurrentState() is UIStateFullPlanet)
        {
            RaycastHit[] hits;
            Vector3 inputPosition = GameInput.Get().GetInputPosition();
            Ray ray = GameStage.Ref.gameCamera.ScreenPointToRay(inputPosition);
            hits = Physics.RaycastAll(ray);

            foreach (RaycastHit hit in hits)
            {
                if (transform.IsChildOf(hit.collider.gameObject.transform.parent))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void Update()
    {
        // First we need to determine if the player is rotating or is just hovering
        if (planetRotator != null)
        {
            // && binds tighter than ||, so any nonzero horizontal camera axis grabs the planet
            // even when the pointer is not over it.
            if (IsHoveringPlanet() && GameInput.Get().GetMouseButtonDown(0)
                || GameInput.Get().GetMovement("CAMERA_MOVE_HORIZONTAL") != 0)
            {
                planetRotator.OnPlanetGrabbed();

                StageGalaxyView starSystemStage = GameStage.Ref.GetStage<StageGalaxyView>();
                ActivityManager systemActivities = starSystemStage.gameObject.GetComponentInChildren<ActivityManager>();
                UIManager.Get().GetState<UIStateFullPlanet>().OnRotationEngaged();
                systemActivities.StopTraffic();
                systemActivities.isGrabbed = true;
            }
            else if (GameInput.Get().GetMouseButtonUp(0)
                     || GameInput.Get().lastControllerType == Rewired.ControllerType.Joystick
                     && GameInput.Get().GetMovement("CAMERA_MOVE_HORIZONTAL") == 0)
            {
                // Releases on mouse-up, or when a joystick was last used and its horizontal axis
                // is back at zero.
                planetRotator.OnPlanetReleased();

                StageGalaxyView starSystemStage = GameStage.Ref.GetStage<StageGalaxyView>();
                ActivityManager systemActivities = starSystemStage.gameObject.GetComponentInChildren<ActivityManager>();
                UIManager.Get().GetState<UIStateFullPlanet>().OnRotationReleased();
                systemActivities.PlayTraffic();
                systemActivities.isGrabbed = false;
            }
        }

        // Check if we are in the middle of a focus as to not break it
        if (targetBuilding != null)
        {
            float currentRotation = transform.rotation.eulerAngles.y;

            // First get the normalized vector of the target building
            Vector3 normalizedPosition = Vector3.ProjectOnPlane(
                (targetBuilding.transform.position - transform.position),
                Vector3.up).normalized;

            // Get the camera vector
            Vector3 cameraVector = -GameStage.Ref.gameCamera.transform.forward;

            // Calculate the angles
            float buildingRot = Mathf.Atan2(normalizedPosition.z, normalizedPosition.x);
            // Both are Atan2 angles in radians on the XZ plane; the camera's backward vector is
            // used, so the building is centered when it points from the planet toward the camera.
            float cameraRot = Mathf.Atan2(cameraVector.z, cameraVector.x);

            // Finally, get the angle we need to rotate
            float targetRotation = (currentRotation
                       + (Mathf.DeltaAngle(cameraRot, buildingRot) * Mathf.Rad2Deg));

            // Apply a smoothing algorithm to interpolate the values
            float yRotation = Mathf.SmoothDampAngle(
                currentRotation, 
                targetRotation, 
                ref currentVelocity, 0.2f,
                yawSpeedCap * 20f,
                Time.deltaTime);

            // Only yaw is written, so any x or z tilt on this transform becomes zero.
            transform.rotation = Quaternion.Euler(0, yRotation, 0);

            // Turn the building information on and off when strictly necessary
            if (Mathf.Abs(Mathf.DeltaAngle(yRotation, targetRotation)) < 0.1f)
            {
                UIStateFullPlanet state =
                    UIManager.Get().GetState<UIStateFullPlanet>();
                if (UIManager.Get().GetCurrentState() == state)
                {
                    state.OnStructureCentered();
                }
                // Clearing the damp velocity once within 0.1 degrees lets the next focus start
                // from rest.
                currentVelocity = 0;
            }
        }
        else
        {
            if (planetRotator.IsPlanetGrabbed())
            {
                // A nonzero Mouse X wins and is negated; e.g. Mouse X 0.5 with sensitivity 5 gives
                // -2.5 degrees this frame, while Mouse X 3 gives -15, clamped to -10.
                float RawRotation = Input.GetAxis("Mouse X") == 0 ? GameInput.Get().GetMovement("CAMERA_MOVE_HORIZONTAL") : -Input.GetAxis("Mouse X");
                float rotation = Mathf.Clamp(RawRotation * yawSensitivity, -yawSpeedCap, yawSpeedCap);
                this.transform.Rotate(Vector3.up, rotation);

                // A turn of a degree or more in one frame hides the structure panel.
                if (System.Math.Abs(rotation) >= 1)
                {
                    UIManager.Get().GetState<UIStateFullPlanet>().swfPlanetBuildingsInfo.OnHideStructureData();
                }
            }
        }
    }

    public void CenterOnTarget(GameObject newTarget)
    {
        if (newTarget == null)
        {
            // Clearing focus hands the planet back: AutoRotate is re-enabled and told the planet
            // is released.
            targetBuilding = null;
            planetRotator.enabled = true;
            planetRotator.OnPlanetReleased();
        }
        else
        {
            if (!newTarget.transform.IsChildOf(this.gameObject.transform))
            {
                // Only a warning; the object is still adopted as the target below.
                Debug.LogWarning(newTarget + " is not child of " + this.gameObject);
            }

            targetBuilding = newTarget;
            planetRotator.OnPlanetGrabbed();
        }
    }
}
