using UnityEngine;
using System;
public class DumbCameraController : MonoBehaviour
{
	[Range(2,20)]
	public float movementDrag = 2f; //Controls how slowly the camera moves
	
	Transform camObject;
	
	Vector3 lastMousePos; //Stores the mouse position of the last frame, in case this is a drag event
	Vector3 cameraPos; //Resting position the camera returns to when not dragging

	void Start()
	{
		//Init the variable to avoid drag start to jump from the center of the screen
		lastMousePos = GameInput.Get().GetInputPosition();
	}

	void OnEnable()
	{
		// Moves the camera's parent, so Camera.main must have a parent transform or this throws.
		camObject = Camera.main.transform.parent;
		// Position when enabled is where FixedUpdate pulls the camera back to after dragging.
		cameraPos = camObject.transform.position;
	}

	void Update ()
	{
		GameInput gi = GameInput.Get();
		
		if(GameInput.Get().IsDragging(GameInput.MouseClickSide.LEFT) && camObject)
		{
			Camera cam = camObject.GetComponentInChildren<Camera>();
			// Depth equal to camera height maps both mouse points onto the same world plane, so
			// their difference is a world-space drag.
			Vector3 mousePos = cam.ScreenToWorldPoint(new Vector3(gi.GetInputPosition().x,gi.GetInputPosition().y, cam.transform.position.y));
			Vector3 lastPos = cam.ScreenToWorldPoint(new Vector3(lastMousePos.x,lastMousePos.y ,cam.transform.position.y));
			
			// Dividing by 1 + distance damps large jumps: a 3-unit drag with drag 2 moves 3 / 8 =
			// 0.375 units.
			float moveMultiplier = 1 + (mousePos - lastPos).magnitude;
			camObject.transform.Translate((mousePos - lastPos)/ (moveMultiplier * movementDrag), Space.World);
		}
		
		float wheelDelta = GameInput.Get().Wheel(false);
		if(camObject)
		{
			camObject.transform.Translate(Vector3.forward * wheelDelta);
		}

		lastMousePos = gi.GetInputPosition();
	}

	//Called each fixed frame
	void FixedUpdate()
	{
		if(!GameInput.Get().IsDragging(GameInput.MouseClickSide.LEFT) && camObject)
		{
			// Eases back 0.2 / movementDrag of the remaining gap per fixed step; with drag 2 that
			// is 10% each step.
			camObject.transform.Translate((cameraPos - camObject.transform.position) * 0.2f / movementDrag, Space.World);
		}
	}

	
	
	protected void _asd(object o){
		Debug.Log (o.ToString () + "\n");
	}
}
