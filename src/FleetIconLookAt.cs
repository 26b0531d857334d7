using Backend.Core;
using Backend.Civilizations;
using UnityEngine;

/// <summary>
/// The fleet rotation controller responsible for rotating a fleet's lookat
/// towards a given position once rotated, will stay there indefinetly
/// unless lock boolean is set to false
/// </summary>
public class FleetIconLookAt : MonoBehaviour
{
	public float rotationSpeed = 5f;
	public Transform targetTransform;
	private bool locked = true;
	/// <summary>
	/// Mouse positions within this distance of the icon keep the last target, so the icon does not
	/// spin when the cursor is over it.
	/// </summary>
	private float deadZone = 0.6f;
	private Vector3 blendingPosition = Vector3.zero;
	private Vector3 lockedPoint;
	private Vector3 futureLockedPoint;//Used to calculate the future rotation to start banking in time
	private Vector3 previousLockedPosition;
	private bool positiveTilt;
	private float originTiltAngle;
	private float tiltAngle;
	private float tiltTimer;
	private float lookAtTimer;
	private Quaternion lookAtRotation;
	private float blendTimer;
	private bool blending;
	public AnimationCurve reachingBlendCurve;//Used to smooth out the look-at interpolation into a target
	private float tiltInPlaceTimer;
	private float finalTiltInPlaceAngle;//This is required to revert back to 0 in case the ship tilted too much
	void Start()
	{
		if (targetTransform == null)
		{
			targetTransform = transform;
		}
		lookAtRotation = targetTransform.rotation;
		originTiltAngle = targetTransform.rotation.eulerAngles.z;
	}
	public virtual void Update() {
		Vector3 position = Vector3.zero;
		Quaternion desiredRotation = Quaternion.identity;

		if (!locked)
		{
			//Single Ray intersection plane
			var plane = new Plane(Vector3.up, targetTransform.position);
			var ray = GameStage.Ref.gameCamera.ScreenPointToRay(Input.mousePosition);
			float hitpoint = 0;
			// If the ray misses the horizontal plane, the position stays at zero and is then
			// checked against the dead zone like any other point.
			if (plane.Raycast(ray, out hitpoint))
			{
				position = ray.GetPoint(hitpoint);
			}

			if (Vector3.Distance(targetTransform.position, position) > deadZone)
			{
				lockedPoint = position;
				futureLockedPoint = targetTransform.position;
			}
			else
			{
				position = lockedPoint;
			}
		}
		else
		{
			position = lockedPoint;
		}


		// LookRotation needs a nonzero direction; a target right at the icon leaves the rotation
		// unchanged.
		if (lockedPoint - targetTransform.position != Vector3.zero)
		{
			desiredRotation = Quaternion.LookRotation(lockedPoint - targetTransform.position);
			if (!locked)
			{
				//Banking effect when rotating towards a free position
				if (previousLockedPosition != lockedPoint)
				{
					finalTiltInPlaceAngle = targetTransform.rotation.eulerAngles.y - desiredRotation.eulerAngles.y;

					while (finalTiltInPlaceAngle > 180f)
					{
						finalTiltInPlaceAngle -= 360f;
					}
					while (finalTiltInPlaceAngle < -180f)
					{
						finalTiltInPlaceAngle += 360f;
					}
					tiltInPlaceTimer = 0f;
					finalTiltInPlaceAngle *= 2.5f;
				}
				tiltInPlaceTimer += Time.deltaTime;
				// After half a second the in-place bank is set back to zero, so it does not stay
				// on.
				if (tiltInPlaceTimer > 0.5f)
				{
					tiltInPlaceTimer = 0f;
					finalTiltInPlaceAngle = 0f;
				}
				if (Mathf.Abs(finalTiltInPlaceAngle) > 30f)
				{
					if (finalTiltInPlaceAngle > 0f)
					{
						finalTiltInPlaceAngle = 30f;
					}
					else
					{
						finalTiltInPlaceAngle = -30f;
					}
				}

				tiltAngle = Mathf.LerpAngle(finalTiltInPlaceAngle, 0f, tiltInPlaceTimer);
				originTiltAngle = targetTransform.rotation.eulerAngles.z;
			}
			else
			{
				//Toward the next position it will be at
				if (futureLockedPoint - targetTransform.position != Vector3.zero)
				{
					// Bank comes from the yaw difference between the locked target and the coming
					// point, times 2.5 and clamped to ±30 degrees.
					tiltAngle = desiredRotation.eulerAngles.y - Quaternion.LookRotation(futureLockedPoint - targetTransform.position).eulerAngles.y;
				}
				else
				{
					tiltAngle = 0f;
				}

				tiltAngle *= 2.5f;
				if (Mathf.Abs(tiltAngle) > 30f)
				{
					if (tiltAngle > 0f)
					{
						tiltAngle = 30f;
					}
					else
					{
						tiltAngle = -30f;
					}
				}
			}

			//Tilt timer depending on the angle change rate
			if (tiltTimer > 0.5f || positiveTilt != (tiltAngle > 0f))
			{
				tiltTimer = 0f;
				originTiltAngle = targetTransform.rotation.eulerAngles.z;
			}
			positiveTilt = tiltAngle > 0f;
			tiltTimer += Time.deltaTime;

			if (blending && blendingPosition - targetTransform.position != Vector3.zero)
			{
				Quaternion blendRotation = Quaternion.LookRotation(blendingPosition - targetTransform.position);
				//Blending the look-at position strongly towards the destination with interpolation curve smoothing
				float blendedAngle = Mathf.LerpAngle(desiredRotation.eulerAngles.y, blendRotation.eulerAngles.y, Mathf.Max(reachingBlendCurve.Evaluate(blendTimer), 0.03f));
				desiredRotation = Quaternion.Euler(desiredRotation.eulerAngles.x, blendedAngle, Mathf.LerpAngle(originTiltAngle, tiltAngle, tiltTimer * 2f));
			}
			else
			{
				desiredRotation = Quaternion.Euler(desiredRotation.eulerAngles.x, desiredRotation.eulerAngles.y, Mathf.LerpAngle(originTiltAngle, tiltAngle, tiltTimer * 2f));
			}

			//Toward the current Turn angle
			lookAtTimer += Time.deltaTime * rotationSpeed * 0.3f;
			// About 2/(rotationSpeed*0.3) seconds per turn cycle; at speed 5 that is about 1.33 s.
			// After that the start rotation is set to the current target and blending stops.
			if (lookAtTimer > 2f)
			{
				lookAtTimer = 0f;
				lookAtRotation = desiredRotation;
				blending = false;
			}
			targetTransform.rotation = Quaternion.Slerp(lookAtRotation, desiredRotation, lookAtTimer / 2f);
		}
		previousLockedPosition = lockedPoint;
	}

	/// <summary>
	/// Instantly turn the icon towards the position given,
	/// not recommended for already maneuvering units
	/// </summary>
	/// <param name="pos"></param>
	public void ForceLookAt(Vector3 pos)
	{
		locked = true;
		lockedPoint = pos;
		blendTimer = 1f;
		blendingPosition = pos;
		// Above 2, so the next Update resets the slerp and keeps the snapped facing, not a turn
		// from an old rotation.
		lookAtTimer = 3f;
		targetTransform.rotation = Quaternion.LookRotation(pos - targetTransform.position);
		lookAtRotation = targetTransform.rotation;
	}
	
	/// <summary>
	/// Locked the look at position to the one given
	/// </summary>
	/// <param name="pos"></param>
	public void SetLockedPoint(Vector3 pos)
	{
		locked = true;
		lockedPoint = pos;
		lookAtRotation = targetTransform.rotation;
		futureLockedPoint = pos;
	}
	/// <summary>
	/// Allows units to turn and face a free position
	/// </summary>
	public void UnlockLookingTarget()
	{
		locked = false;
	}
	/// <summary>
	/// Blend the look-at position to a heading position
	/// </summary>
	/// <param name="progress"></param>
	/// <param name="position"></param>
	public void Blend(float progress, Vector3 position)
	{
		// Progress 0 or at least 1 turns blending off, so blending only works for 0 < progress <
		// 1.
		if (progress == 0f || progress >= 1f)
		{
			blending = false;
			return;
		}
		blending = true;
		blendTimer = progress;
		blendingPosition = position;
	}
}
