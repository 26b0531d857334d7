/*
 * Pins a GameObject to its tactical object's backend position through a kinematic rigidbody, set
 * once in Init and again every physics step.
 */
using UnityEngine;
using Backend;
using GameCore;
using UnityEngine.Rendering;
using Backend.Tactical;

public class TacticalObjectVisualPos : MonoBehaviour
{
    private TacticalObjectVisual obj;

    private Rigidbody body = null;

    public void Init(TacticalObjectVisual owner)
    {
        this.obj = owner;

        // Kinematic, so physics never moves it. Init must run before FixedUpdate, which reads both
        // obj and body.
        body = gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        transform.position = obj.TacticalObjectPosition;
    }

    public void FixedUpdate()
    {
        transform.position = obj.TacticalObjectPosition;
        // Setting both the transform and the body position keeps the two in agreement each fixed
        // step.
        body.position = obj.TacticalObjectPosition;
    }
}
