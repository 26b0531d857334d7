/*
 * Scales this object uniformly by its distance from the galaxy camera, mapping nearDistance to
 * farDistance onto nearScale to farScale through scaleCurve. Update polls until the galaxy view is
 * current and caches its camera transform. From then on LateUpdate recomputes the scale, and Start
 * does both at once if the stage is already active.
 */
using UnityEngine;

public class DistanceScaling : MonoBehaviour
{
    public float camDist;
    public bool useRealDistance = false;

    public float nearDistance = 1;
    public float farDistance = 100;
    public float nearScale = 4;
    public float farScale = 1;
    public AnimationCurve scaleCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    public bool disableAtLowerScale = true;
    Transform trans = null;

    float lastScale, scale;
    bool isSetted = false;

    public virtual void Start()
    {
        // -1 makes the first computed scale be applied unless it is exactly -1.
        lastScale = -1;
        scale = transform.localScale.x;
        DoUpdate();
        if (isSetted) DoLateUpdate();
    }

    public void Update()
    {
        if (isSetted) return;
        DoUpdate();
    }

    public virtual void LateUpdate()
    {
        if (!isSetted) return;
        DoLateUpdate();
    }

    void DoUpdate()
    {
        if (GameStage.Ref.CurrentStage is StageGalaxyView)
        {
            trans = GameStage.Ref.cameraObj;
            isSetted = true;
        }
    }

    void DoLateUpdate()
    {
        if (useRealDistance)
        {
            camDist = Vector3.Distance(trans.position, transform.position);
        }
        else
        {
            camDist = trans.position.y - transform.position.y;
        }

        if (camDist < nearDistance)
        {
            scale = nearScale;
        }
        else if (camDist > farDistance)
        {
            scale = farScale;
        }
        else if (farDistance != nearDistance)
        {
            // With the defaults (1, 100, 4, 1) and camDist 50.5, progress is 0.5 and the ease
            // curve gives 0.5, so the scale is 4 - 1.5 = 2.5.
            float progress = (camDist - nearDistance) / (farDistance - nearDistance);
            float delta = farScale - nearScale;
            scale = nearScale + (scaleCurve.Evaluate(progress) * delta);
        }
        else scale = nearScale;

        if (lastScale != scale)
        {
            // A zero or negative result becomes 0.001, which is below the 0.002 cutoff, so the
            // renderer is hidden.
            if (scale <= 0) scale = 0.001f; // prevent transform from having a 0 scale.
            lastScale = scale;
            transform.localScale = new Vector3(scale, scale, scale);
            if (GetComponent<Renderer>() != null && disableAtLowerScale)
                GetComponent<Renderer>().enabled = scale > 0.002f;
        }
    }
}
