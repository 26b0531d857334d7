/*
 * Moves a camera reference along a cubic Bezier curve from outterReference to innerReference,
 * driven by zoomProgress in 0..1. Each frame Update folds wheel input into a decaying zoom
 * accumulator. While that accumulator is nonzero, Update places the camera on the curve and
 * re-aims it using the world point under the cursor. LateUpdate saves the cursor position so the
 * next frame can form a drag delta. Start must run first, because it fetches cameraReference.
 */
using UnityEngine;

public class GalaxyCamController : MonoBehaviour
{
  public Transform outterReference;
  public Transform innerReference;

  public float zoomSpeed;
  public float maxCameraLimit;
  public float zoomingVal;
  public float minCameraLimit;

  Vector3 mouseLastPos;
  Vector3 mouseCurrPos;
  bool dragging;
  Vector3 inertiaToApplyToMouse;

  Transform cameraReference;

  float zoomAccumDelta = 0.0f;

  public float movementInertiaDivider;
  public float movementInertiaDrag;

  public float zoomInertiaFactor;

  [Range(0, 1)]
  public float zoomProgress = 0;
  public float outterTangentStrength = 1;
  public float innerTangentStrength = 1;

  public Plane lowerPlane = new Plane(Vector3.up, Vector3.zero);

  void Start()
  {
    GameInput inpt = GameInput.Get();
    mouseLastPos = inpt.GetInputPosition();
    cameraReference = GameStage.Ref.cameraObj;
  }

  void Update()
  {
    GameInput inpt = GameInput.Get();

    mouseCurrPos = inpt.GetInputPosition();

    float currentZoomDelta = GameInput.Get().Wheel(false, true, false);

    if (currentZoomDelta == 0)
    {
      // Without wheel input, the accumulator moves toward zero by the factor squared and snaps to
      // zero once within one step. For example, with factor 0.5 the value 1 goes 0.75, 0.5, 0.25,
      // 0.
      if (zoomAccumDelta > zoomInertiaFactor*zoomInertiaFactor)
        zoomAccumDelta -= zoomInertiaFactor*zoomInertiaFactor;
      else if (zoomAccumDelta < -(zoomInertiaFactor*zoomInertiaFactor))
        zoomAccumDelta += zoomInertiaFactor*zoomInertiaFactor;
      else
        zoomAccumDelta = 0;
    }
    else
    {
      // Wheel input adds to the accumulator, so repeated scrolling builds speed.
      zoomAccumDelta += currentZoomDelta*zoomInertiaFactor;
    }

    float zoomDelta = zoomAccumDelta*zoomSpeed;

    Vector3 dragDelta = Vector3.zero;
    if (GameInput.Get().OnClick())
    {
      dragDelta = mouseLastPos - mouseCurrPos;
    }

    //ZOOM
    {
      if (zoomDelta != 0)
      {
        Camera cam = GameStage.Ref.gameCamera;
        // Uses the camera height as the depth along the view axis when projecting the cursor into
        // the world.
        Vector3 lookAtPoint = cam.ScreenToWorldPoint(new Vector3(mouseCurrPos.x, mouseCurrPos.y, cam.transform.position.y));

        ProcessZoom(zoomDelta, lookAtPoint);
        RefreshInnerLookAtPosition(lookAtPoint);
      }

      //DRAG
      ProcessDrag(dragDelta);
    }
  }

  void LateUpdate()
  {
    mouseLastPos = mouseCurrPos;
  }

  void ProcessZoom(float zoomDelta, Vector3 lookAtPoint)
  {
    zoomProgress += zoomDelta;
    // Clamping keeps the position on the curve segment between the two references.
    zoomProgress = Mathf.Clamp01(zoomProgress);
    cameraReference.position = GetPathPositionAt(zoomProgress);
  }

  void RefreshInnerLookAtPosition(Vector3 lookAtPoint)
  {
    Vector3 outpos = lookAtPoint;
    outpos.y = innerReference.position.y;

    Vector3 inside = innerReference.position;
    inside.y = 0;

    Vector3 innerRight = innerReference.right;

    // Builds a basis from innerReference's right axis: dirRgt is perpendicular to the view ray and
    // that axis, and dirUp is perpendicular to both; the camera then faces along dirUp.
    Vector3 dirFwd = (lookAtPoint - cameraReference.position).normalized;
    Vector3 dirRgt = Vector3.Cross(dirFwd, innerRight);
    Vector3 dirUp = Vector3.Cross(innerRight, dirRgt);

    cameraReference.LookAt(cameraReference.position + dirUp);

    Debug.DrawRay(cameraReference.position, innerRight, Color.red, 5f);
    Debug.DrawRay(cameraReference.position, dirRgt, Color.yellow, 5f);
    Debug.DrawRay(cameraReference.position, dirUp, Color.cyan, 5f);
    Debug.DrawLine(cameraReference.position, lookAtPoint, Color.magenta, 5f);
  }

  void ProcessDrag(Vector3 dragDelta)
  {
  }

  void DragGoogleEarth()
  {
    GameInput gi = GameInput.Get();
    Camera cam = GameStage.Ref.gameCamera;

    if (!dragging)
    {
      if (gi.IsDragging(GameInput.MouseClickSide.LEFT))
      {
        dragging = true;
        inertiaToApplyToMouse = new Vector3(0f, 0f, 0f);
      }
    }

    if (dragging)
    {
      // Shifts innerReference by the world-space cursor movement. The inertia is 15 times that
      // movement; each frame it translates cameraReference by the inertia divided by
      // movementInertiaDivider, then shrinks it by movementInertiaDrag.
      Vector3 lastpos = cam.ScreenToWorldPoint(new Vector3(mouseLastPos.x, mouseLastPos.y, cam.transform.position.y));
      Vector3 currpos = cam.ScreenToWorldPoint(new Vector3(mouseCurrPos.x, mouseCurrPos.y, cam.transform.position.y));
      inertiaToApplyToMouse = (lastpos - currpos) * 15;
      innerReference.position = innerReference.position + (lastpos - currpos);
    }

    if (!gi.IsDragging(GameInput.MouseClickSide.LEFT))
    {
      dragging = false;
    }

    if (inertiaToApplyToMouse.magnitude > 0)
    {
      cameraReference.transform.Translate(
        inertiaToApplyToMouse.x / movementInertiaDivider,
        0,
        inertiaToApplyToMouse.z / movementInertiaDivider
      );

      inertiaToApplyToMouse = inertiaToApplyToMouse*movementInertiaDrag;
    }
  }

  public Vector3 GetPathPositionAt(float t)
  {
    // Control points are the two reference positions, each offset along its forward axis by its
    // tangent strength; OnDrawGizmos draws the same curve in 12 segments.
    return Utils.CalculateBezierPoint(t, outterReference.position, outterReference.position + outterReference.forward * outterTangentStrength, innerReference.position - innerReference.forward * innerTangentStrength, innerReference.position);
  }

  void OnDrawGizmos()
  {
    Gizmos.color = Color.red;
    Gizmos.DrawWireSphere(innerReference.position, 0.5f);
    Gizmos.color = Color.red;
    Gizmos.DrawWireSphere(outterReference.position, 0.5f);
    Gizmos.color = Color.green;
    if (cameraReference)
    {
      Gizmos.DrawWireSphere(cameraReference.position, 0.5f);
    }

    Utils.GizmosDrawBezier(outterReference.position, outterReference.position + outterReference.forward * outterTangentStrength, innerReference.position - innerReference.forward * innerTangentStrength, innerReference.position, 12);
  }
}
