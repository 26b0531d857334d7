/*
 * Tracks a velocity that Accelerate pushes along a direction, capped at maxSpeed, and
 * Desaccelerate pulls toward zero; callers drive it each frame.
 */
using UnityEngine;

[System.Serializable]
public class VectorAcceleration
{
  public Vector3 currentSpeed = Vector3.zero;

  public float acceleration = 50;
  public float desacceleration = 20;
  public float maxSpeed = 4;

  public VectorAcceleration()
  {
  }

  public VectorAcceleration(float acceleration, float desacceleration, float maxSpeed)
  {
    this.acceleration = acceleration;
    this.desacceleration = desacceleration;
    this.maxSpeed = maxSpeed;
  }

  public Vector3 GetCurrentSpeed()
  {
    return currentSpeed;
  }

  public void Accelerate(Vector3 dir, float dt)
  {

    // The direction is not normalized, so its length scales the push. For example, acceleration 50
    // with dt 0.02 and a unit direction adds 1 per call; past the cap, the speed is rescaled to
    // maxSpeed with its direction kept.
    currentSpeed += (dir)*(acceleration*dt);
    if (currentSpeed.magnitude > maxSpeed)
    {
      currentSpeed = currentSpeed.normalized*maxSpeed;
    }
  }

  public void Desaccelerate(float dt)
  {
    // MoveTowards stops at zero rather than reversing direction.
    currentSpeed = Vector3.MoveTowards(currentSpeed, Vector3.zero, desacceleration*Time.deltaTime);
  }

  public void Stop()
  {
    currentSpeed = Vector3.zero;
  }
}
