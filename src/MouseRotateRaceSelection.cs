/*
 * Spins a model about its local Y axis in response to mouse drags, or to the horizontal camera
 * axis when the last controller was a joystick. Input adds to a velocity that is damped once input
 * stops and clamped to MaxRotationSpeed. The velocity is added each frame to pitchYaw, which is
 * clamped and written as local Euler angles. Outside ship design mode, having no input eases the
 * transform back toward the rotation stored in Start and skips the Euler write for that frame.
 * ResetRotation, which RaceSelectionLightFade calls, restores the stored rotation at once.
 */
using UnityEngine;

public class MouseRotateRaceSelection : MonoBehaviour
{
  public float speed = 10f;
  public Vector2 minPitchYaw = new Vector2(0f, -360f);
  public Vector2 maxPitchYaw = new Vector2(90f, 360f);
  public Vector2 pitchYawSensitivity = new Vector2(4,3f);
  /// <summary>
  /// In Update, x becomes the angle about Y and y becomes the angle about Z in Quaternion.Euler(0,
  /// x, y).
  /// </summary>
  public Vector2 pitchYaw = new Vector2(60f, 0f);
  public bool mouseEnabled = true;
  public float RotationAcceleration = 1f;
  public float SlowdownForce = 1f;
  public float MinRotationSpeed = 3f;
  public float MaxRotationSpeed = 10f;

  /// <summary>
  /// Local rotation captured in Start, used both for the ease-back and for ResetRotation.
  /// </summary>
  Quaternion OriginalRotation;
  public bool VerticalRotation;
  public float PlusRot;

  private float RotationSpeed;
  private float RotationSpeedY;
  public bool ShipDesignMode = false;

  void Start()
  {
    OriginalRotation = transform.localRotation;

    if (ShipDesignMode)
    {
      // Ship mode starts pitchYaw from the current angles, so the first Update does not snap the
      // model.
      pitchYaw.y = transform.localRotation.eulerAngles.z;
      pitchYaw.x = transform.localRotation.eulerAngles.y;
    }
  }

  public void ResetRotation()
  {
    transform.localRotation = OriginalRotation;
    RotationSpeed = 0;
    RotationSpeedY = 0;
    // Outside ship design mode only x is cleared here. The next Update blends the rotation back when there is no input.
    pitchYaw.x = 0;
    if (ShipDesignMode)
    {
      pitchYaw.y = OriginalRotation.eulerAngles.z;
      pitchYaw.x = OriginalRotation.eulerAngles.y;
    }
}

  void Update()
  {
    bool easingBack = false;
    if(GameInput.Get().lastControllerType != Rewired.ControllerType.Joystick)
    {
      if (mouseEnabled && Input.GetMouseButton(0))
      {
        // With mouse X of 5, sensitivity 4 and deltaTime 0.016, this subtracts 0.64 from the
        // velocity on that frame.
        RotationSpeed -= Input.GetAxis("Mouse X") * pitchYawSensitivity.x * 2f * Time.deltaTime;
      }
      else if (!ShipDesignMode)
      {
        // Sets easingBack so that the Euler write at the end of Update does not override this
        // blend.
        transform.rotation = Quaternion.Lerp(transform.rotation, OriginalRotation, Time.deltaTime);
        pitchYaw.y = 0;
        pitchYaw.x = 0;
        easingBack = true;
      }

      if (!Input.GetMouseButton(0) && Mathf.Abs(RotationSpeed) != 0)
      {
        // Damping only runs while the button is up, so a held button with no movement keeps the
        // current speed.
        RotationSpeed = Mathf.Lerp(RotationSpeed, 0, SlowdownForce * 5f * Time.deltaTime);
      }
    }
    else
    {
      float Movement = GameInput.Get().GetMovement("CAMERA_MOVE_HORIZONTAL");
      if (mouseEnabled && Movement != 0)
      {
        RotationSpeed -= Movement * pitchYawSensitivity.x * 2f * Time.deltaTime;
      }
      else if (!ShipDesignMode)
      {
        transform.rotation = Quaternion.Lerp(transform.rotation, OriginalRotation, Time.deltaTime);
        pitchYaw.y = 0;
        pitchYaw.x = 0;
        easingBack = true;
      }

      if (Movement == 0 && Mathf.Abs(RotationSpeed) != 0)
      {
        RotationSpeed = Mathf.Lerp(RotationSpeed, 0, SlowdownForce * 5f * Time.deltaTime);
      }
    }

    // Within 10 degrees of either limit, the Z velocity is damped toward 0.
    if (pitchYaw.y < minPitchYaw.y + 10)
    {
      RotationSpeedY = Mathf.Lerp(RotationSpeedY, 0, SlowdownForce * 5f * Time.deltaTime);
    }

    if (pitchYaw.y > maxPitchYaw.y - 10)
    {
      RotationSpeedY = Mathf.Lerp(RotationSpeedY, 0, SlowdownForce * 5f * Time.deltaTime);
    }
    RotationSpeed = Mathf.Clamp(RotationSpeed, -MaxRotationSpeed, MaxRotationSpeed);
    RotationSpeedY = Mathf.Clamp(RotationSpeedY, -MaxRotationSpeed, MaxRotationSpeed);

    // Speed is added once per frame and is not scaled by deltaTime, so the spin rate follows the
    // frame rate.
    pitchYaw.x += RotationSpeed;
    pitchYaw.y += RotationSpeedY;

    // The x range uses minPitchYaw.x and maxPitchYaw.x, which are 0 to 90 by default.
    pitchYaw.x = Mathf.Clamp(pitchYaw.x, minPitchYaw.x, maxPitchYaw.x);
    pitchYaw.y = Mathf.Clamp(pitchYaw.y, minPitchYaw.y, maxPitchYaw.y);
   
    
    if (!easingBack)
    {
      transform.localRotation = Quaternion.Euler(0, pitchYaw.x, pitchYaw.y);
    }
  } 
}
