/*
 * Moves the camera between emperor camera anchors, either at once or by a timed blend.
 * FocusEmperor records the current pose and field of view and sets a waypoint. Update then moves
 * timer toward transitionLength each frame and blends position, rotation and field of view toward
 * the waypoint. When the blend ends it fires endOfTransition once. AttachToCandidate and
 * JumpToEmperor place the camera directly. AttachToCandidate also parents the camera to the anchor
 * and clears the waypoint.
 */
using UnityEngine;

using Backend;

[RequireComponent(typeof(Camera))]
public class CouncilCamera : MonoBehaviour {
    private Camera myCam;
    private Vector3 lastPosition;
    private Quaternion lastOrientation;
    private GameObject waypoint;
    private float startingFOV;
    private float targetFOV;
    public TransitionCallback endOfTransition;

    public float timer;
    public AnimationCurve translationCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    public AnimationCurve rotationCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    public float transitionLength = 1;

    public delegate void TransitionCallback();

    void Start() {
        myCam = gameObject.GetComponent<Camera>();
        startingFOV = myCam.fieldOfView;

        lastPosition = transform.position;
        lastOrientation = transform.rotation;
    }

    void Update() {
        if(waypoint != null) {

            // MoveTowards clamps at transitionLength, so timer lands exactly on it and the
            // equality test below can pass. With length 1, timer at 0.9 and a 0.3 s frame, timer
            // becomes 1, not 1.2.
            timer = Mathf.MoveTowards(timer, transitionLength, Time.deltaTime);
            transform.position = Vector3.Lerp(lastPosition, waypoint.transform.position, translationCurve.Evaluate(timer / transitionLength));
            transform.rotation = Quaternion.Lerp(lastOrientation, waypoint.transform.rotation, rotationCurve.Evaluate(timer / transitionLength));
            myCam.fieldOfView = Mathf.Lerp(startingFOV, targetFOV, timer / transitionLength);

            if(timer == transitionLength) {
                if (endOfTransition != null) {
                    endOfTransition();
                    endOfTransition = null;
                }
            }
        }
    }

    public void AttachToCandidate(EmperorController targetCandidate) {
        if(targetCandidate != null) {
            transform.position = targetCandidate.cameraPosition.transform.position;
            transform.rotation = targetCandidate.cameraPosition.transform.rotation;
            transform.parent = targetCandidate.cameraPosition.transform;
            // Field of view is the fovGuide's local height times 100, so a guide at y = 0.6 gives
            // 60 degrees.
            myCam.fieldOfView = targetCandidate.fovGuide.transform.localPosition.y * 100;

            // Clearing the waypoint stops Update from blending the now-parented camera away from
            // the anchor.
            waypoint = null;
        }
    }

    public void JumpToEmperor(EmperorController targetEmperor) {
        if(targetEmperor != null) {
            transform.position = targetEmperor.cameraPosition.transform.position;
            transform.rotation = targetEmperor.cameraPosition.transform.rotation;
            myCam.fieldOfView = targetEmperor.fovGuide.transform.localPosition.y * 100;
        }
    }

    public void FocusEmperor(EmperorController targetEmperor, TransitionCallback endCallback) {
        timer = 0;

        // FocusEmperor can run before Start has cached the camera, so the camera is fetched here
        // when missing.
        if (myCam == null) {
            myCam = gameObject.GetComponent<Camera>();
        }
        startingFOV = myCam.fieldOfView;

        lastPosition = transform.position;
        lastOrientation = transform.rotation;

        if (targetEmperor != null) {
            waypoint = targetEmperor.cameraPosition;
            targetFOV = targetEmperor.fovGuide.transform.localPosition.y * 100;

            endOfTransition = endCallback;
        }
        else {
            // With no target the blend is cancelled, and the callback is dropped without being
            // called.
            waypoint = null;

            targetFOV = startingFOV;
            endOfTransition = null;
        }
    }

    public bool IsPlayingTransition() {
        return waypoint != null && timer < transitionLength;
    }
}
