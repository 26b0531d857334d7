/*
 * Drives timed camera animations, either between two or three KeyFrame snapshots (position,
 * rotations, field of view) or as a ground-level pan paired with a zoom value. A Start method sets
 * the mode, the endpoints and the duration. Update must then run once per frame: it advances
 * currentTime by Time.deltaTime and writes the interpolated state. Callers read that state through
 * GetCurrent in keyframe modes, or GetPosition and GetZoom in zoom modes. A nonzero totalTime
 * marks the transition as playing, and Update zeroes it once time runs out.
 */
using UnityEngine;

[System.Serializable]
public class CameraTransition
{
  public class KeyFrame
  {
    public Vector3 pos;
    public Quaternion rot;
    public Quaternion localRot;
    public float fov;

    public KeyFrame()
    {
    }

    /// <summary>
    /// Copies each field, so the working keyframe can change without altering the keyframe it was
    /// built from.
    /// </summary>
    public KeyFrame(KeyFrame key)
    {
      this.pos = key.pos;
      this.rot = key.rot;
      this.localRot = key.localRot;
      this.fov = key.fov;
    }
  }

  Vector3 currentPosition;
  Vector3 sourcePosition;
  Vector3 targetPosition;
  float currentZoom;
  float sourceZoom;
  float midZoom;
  float targetZoom;

  float currentTime;
  float totalTime;

  public float minTime = 0.75f;
  public float maxTime = 1.5f;

  KeyFrame current;

  KeyFrame k1;
  KeyFrame k2;
  KeyFrame k3;

  public AnimationCurve zoomCurve = AnimationCurve.Linear(0, 0, 1, 1);
  public AnimationCurve transitionCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

  TransitionMode mode;

  enum TransitionMode
  {
    Keyframes2,
    Keyframes3,
    ZoomOutIn,
    ZoomLerp
  }

  public bool IsPlaying()
  {
    // A zero duration is the idle state, which is why Stop only clears totalTime.
    return totalTime != 0;
  }

  public bool IsZoomTransition()
  {
    return mode == TransitionMode.ZoomLerp || mode == TransitionMode.ZoomOutIn;
  }

  public void Stop()
  {
    totalTime = 0;
  }

  public Vector3 GetPosition()
  {
    return currentPosition;
  }

  public float GetZoom()
  {
    return currentZoom;
  }

  public void StartTransition(KeyFrame k1, KeyFrame k2, float time)
  {
    this.mode = TransitionMode.Keyframes2;
    this.k1 = k1;
    this.k2 = k2;
    currentTime = 0;
    totalTime = time;
    current = new KeyFrame(k1);
  }

  public void StartTransition(KeyFrame k1, KeyFrame k2, KeyFrame k3, float time)
  {
    this.mode = TransitionMode.Keyframes3;
    this.k1 = k1;
    this.k2 = k2;
    this.k3 = k3;
    currentTime = 0;
    totalTime = time;
    current = new KeyFrame(k1);
  }

  public void StartZoomTransition(Vector3 from, Vector3 to, float sourceZoom, float midZoom, float targetZoom, float time = 0,
    bool direct = false)
  {
    this.sourcePosition = from;
    this.targetPosition = to;

    // Flattening y keeps the pan on the ground plane and makes the distance below purely
    // horizontal.
    sourcePosition.y = 0;
    targetPosition.y = 0;

    currentPosition = sourcePosition;
    currentZoom = sourceZoom;
    this.sourceZoom = sourceZoom;
    this.midZoom = midZoom;
    this.targetZoom = targetZoom;

    if (time == 0)
    {
      float minDis = 5;
      float maxDis = 150;

          float dis = Vector3.Distance(sourcePosition, targetPosition);
      // Maps distance into 0..1 between 5 and 150 units. For example, dis 77.5 gives 0.5, and with
      // the default boost of 0.75 the time becomes Lerp(0.5625, 1.125, 0.5) = 0.84375 seconds.
      float distanceT = Mathf.Clamp01((dis - minDis)/(maxDis - minDis));

      time = Mathf.Lerp(minTime*UserSettings.GetSettings(UserSettings.Type.Gameplay).GetFloat("GalaxyAnimationSpeedBoost", 0.75f),
        maxTime * UserSettings.GetSettings(UserSettings.Type.Gameplay).GetFloat("GalaxyAnimationSpeedBoost", 0.75f), distanceT);
    }

    currentTime = 0;
    totalTime = time;

    if (direct)
    {
      // With both values at 1, the first Update sees currentTime >= totalTime and jumps straight
      // to the target.
      currentTime = totalTime = 1;
    }

    mode = TransitionMode.ZoomLerp;

    // A mid zoom above both ends, or below both ends (next check), makes a two-phase zoom
    // out-and-in; otherwise the zoom blends directly.
    if (midZoom > sourceZoom && midZoom > targetZoom)
    {
      mode = TransitionMode.ZoomOutIn;
    }

    if (midZoom < sourceZoom && midZoom < targetZoom)
    {
      mode = TransitionMode.ZoomOutIn;
    }

  }

  public KeyFrame GetCurrent()
  {
    return current;
  }

  public void Update()
  {

    if (!IsPlaying())
    {
      return;
    }

    if (currentTime >= totalTime)
    {
      totalTime = 0;
      //fast forward transition
      switch (mode)
      {
        case TransitionMode.Keyframes2:
          current = k2;
          break;
        case TransitionMode.Keyframes3:
          current = k3;
          break;
        case TransitionMode.ZoomLerp:
        case TransitionMode.ZoomOutIn:
          currentPosition = targetPosition;
          currentZoom = targetZoom;
          break;
      }
    }

    if (mode == TransitionMode.Keyframes2)
    {
      float t2 = transitionCurve.Evaluate(Mathf.Clamp01(currentTime/totalTime));

      current.pos = Vector3.Lerp(k1.pos, k2.pos, t2);
      current.rot = Quaternion.Lerp(k1.rot, k2.rot, t2);
      current.localRot = Quaternion.Lerp(k1.localRot, k2.localRot, t2);
      current.fov = Mathf.Lerp(k1.fov, k2.fov, t2);
    }
    else if (mode == TransitionMode.Keyframes3)
    {
      float t2 = transitionCurve.Evaluate(Mathf.Clamp01(currentTime/totalTime));
      float orgT = t2;

      // Both halves evaluate zoomCurve at the same eased time; the second half blends between k3
      // and k2.
      if (t2 <= 0.5f)
      {
        t2 = zoomCurve.Evaluate(orgT);

        current.pos = Vector3.Lerp(k1.pos, k2.pos, t2);
        current.rot = Quaternion.Lerp(k1.rot, k2.rot, t2);
        current.localRot = Quaternion.Lerp(k1.localRot, k2.localRot, t2);
        current.fov = Mathf.Lerp(k1.fov, k2.fov, t2);
      }
      else
      {
        t2 = zoomCurve.Evaluate(orgT);

        current.pos = Vector3.Lerp(k3.pos, k2.pos, t2);
        current.rot = Quaternion.Lerp(k3.rot, k2.rot, t2);
        current.localRot = Quaternion.Lerp(k3.localRot, k2.localRot, t2);
        current.fov = Mathf.Lerp(k3.fov, k2.fov, t2);
      }

    }
    else
    {
      //Linear
      float t2 = transitionCurve.Evaluate(Mathf.Clamp01(currentTime/totalTime));

      //Clamp inside the boundaries and convert to S representation by zoom and x positions
      //  ZOOM FUNC: y = zoomCurve(x)
      //  POS Function: x = transitionCurve
      //NOTE: X Result must be bounded to 0-1 to avoid broken views and calculations of wrong non-sense positions
      t2 = Mathf.Clamp01(t2);

      currentPosition = Vector3.Lerp(sourcePosition, targetPosition, t2);

      //Fake zoom distinction
      if (mode == TransitionMode.ZoomOutIn)
      {
        // With source 10, mid 30, target 20 and a linear zoomCurve: t2 0.25 gives 0.25*20+10 = 15,
        // and t2 0.75 gives 0.75*10+20 = 27.5.
        if (t2 < 0.5f)
          currentZoom = zoomCurve.Evaluate(t2)*(midZoom - sourceZoom) + sourceZoom;
        else
          currentZoom = zoomCurve.Evaluate(t2)*(midZoom - targetZoom) + targetZoom;
      }
      else if (mode == TransitionMode.ZoomLerp)
      {
        currentZoom = Mathf.Lerp(sourceZoom, targetZoom, t2);
      }
    }

    // Time advances after evaluation, so the first frame shows the start state.
    currentTime += Time.deltaTime;
  }
}
