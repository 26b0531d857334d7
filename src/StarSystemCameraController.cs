/*
 * Moves the star-system camera rig. The wheel dollies it along its local forward axis, a left drag
 * pans it against the pointer's world-space movement, and otherwise it eases back toward the
 * position captured in OnEnable.
 */
using UnityEngine;

public class StarSystemCameraController : MonoBehaviour {

	public Transform camObject;
	private Vector3 lastMousePos;
	private Vector3 cameraPos;
	private float zoomToGalaxyThreshold;
	private float zoomToPlanetThreshold;
    public float zoomWheelTolerance = 1.0f;


    [Range(0.5f, 10f)]
    public float movementDrag = 1f;

	// Use this for initialization
	void Start () 
	{
        lastMousePos = GameInput.Get().GetInputPosition();
	}

	private void OnEnable()
	{
		// Both wheel sums restart each time the component is enabled.
		zoomToGalaxyThreshold = 0.0f;
		zoomToPlanetThreshold = 0.0f;

		camObject = GameStage.Ref.cameraObj;
		cameraPos = camObject.position;
	}
	
	// Update is called once per frame
	private void Update () 
	{
        float wheelVal = GameInput.Get().Wheel();
        if (wheelVal < 0)
        {
            zoomToGalaxyThreshold += wheelVal;
            camObject.Translate(Vector3.forward * wheelVal);
        }
        else if (wheelVal > 0)
        {
            zoomToPlanetThreshold += wheelVal;
            camObject.Translate(Vector3.forward * wheelVal);
        }

        GameInput gameInput = GameInput.Get();

        if (gameInput.IsDragging(GameInput.MouseClickSide.LEFT))
        {
            Camera subCamera = camObject.GetComponentInChildren<Camera>();
            Vector3 mousePos = subCamera.ScreenToWorldPoint(new Vector3(gameInput.GetInputPosition().x, gameInput.GetInputPosition().y, subCamera.transform.position.y));
            Vector3 oldMousePos = subCamera.ScreenToWorldPoint(new Vector3(lastMousePos.x, lastMousePos.y, subCamera.transform.position.y));
            // Dividing by one plus the move length damps big jumps: with drag 1, a 3-unit move
            // pans 0.75 units, while a 0.1-unit move pans about 0.09.
            float dragMod = 1 + (mousePos - oldMousePos).magnitude;
            camObject.Translate( -((mousePos - oldMousePos) / (dragMod * movementDrag)));
        }
        else
        {
            // Each frame closes 20% of the gap divided by movementDrag; with drag 1, a 10-unit gap
            // shrinks by 2 units.
            camObject.Translate((cameraPos - camObject.position) * 0.2f/movementDrag);
        }

        // Stored every frame, dragging or not, so a new drag measures from the last pointer
        // position.
        lastMousePos = GameInput.Get().GetInputPosition();
    }
}
