/*
 * Minimap camera. While enabled, it frames the battlefield from above and lets a left-drag inside
 * its ViewportHandler rect pan the tactical camera, blocking other mouse input while dragging.
 * Each frame it outlines the main camera's ground footprint.
 */
using Backend;
using Backend.Tactical;
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class TacticalMinimapCamera : MonoBehaviour
{
	const float origCamDamp = 0f;
	
	public TacticalCamera tacticalCamera;
	
	ViewportHandler handler;
	LineRenderer line;
	Camera cam;
	
	void Start()
	{
		handler = GetComponent<ViewportHandler>();
		line = GetComponent<LineRenderer>();
		// Nine points trace the corners back to the start, then the same loop in reverse.
		line.SetVertexCount(9);
	}
	
	void OnEnable()
	{
		if (tacticalCamera == null 
		    || tacticalCamera.stv == null 
		    || tacticalCamera.stv.Battlefield == null)
		{
			return;
		}
		
		Battlefield battlefield = tacticalCamera.stv.Battlefield;
		
		tacticalCamera.panDamping = origCamDamp;
		// Centred over the battlefield 20 units up; the orthographic half-height is half the
		// battlefield width, so the field's width spans the view's height.
		GetComponent<Camera>().transform.position = new Vector3(battlefield.width / 2.0f, 20, battlefield.height / 2.0f);
		GetComponent<Camera>().orthographicSize = battlefield.width / 2.0f;
	}
	
	Vector3 ProjectClamped(Vector3 viewport)
	{
		Ray ray = cam.ViewportPointToRay(viewport);
		return Utils.GroundIntersect(ray.origin, ray.direction, 0.0f);
	}
	
	void OnDisable()
	{
		tacticalCamera.panDamping = origCamDamp;
		GameInput.Get().DisableMouseInput(false);
	}
	
	void Update()
	{
		cam = Camera.main;
		
		if (Input.GetMouseButton(0))
		{
			Vector2 mousePos = Input.mousePosition;
			// Flips y to a top-left origin to match finalRect, then makes the position relative to
			// the rect.
			mousePos.y = Screen.height - mousePos.y;
			mousePos.x -= handler.finalRect.x;
			mousePos.y -= handler.finalRect.y;
			
			if (mousePos.x > 0 && mousePos.y > 0 && mousePos.x < handler.finalRect.width && mousePos.y < handler.finalRect.height)
			{	
				tacticalCamera.panDamping = 0.48f;
				GameInput.Get().DisableMouseInput(true);
				
				// Uses the unflipped mouse position, since ScreenPointToRay expects a bottom-left
				// origin.
				Ray ray = GetComponent<Camera>().ScreenPointToRay(Input.mousePosition);
				Vector3 point = Utils.GroundIntersect(ray.origin, ray.direction, 0.0f);
				tacticalCamera.SetWantedPos(point);
			}
		}
		else if (Input.GetMouseButtonUp(0))
		{
			tacticalCamera.panDamping = origCamDamp;
			GameInput.Get().DisableMouseInput(false);
		}
		
		
		Vector3 bottomLeft = ProjectClamped(new Vector3(0.0f, 0.0f));
		Vector3 topLeft = ProjectClamped(new Vector3(0.0f, 1.0f));
		Vector3 topRight = ProjectClamped(new Vector3(1.0f, 1.0f));
		Vector3 bottomRight = ProjectClamped(new Vector3(1.0f, 0.0f));
		
		int i = 0;
		line.SetPosition(i++, bottomLeft);
		line.SetPosition(i++, topLeft);
		line.SetPosition(i++, topRight);
		line.SetPosition(i++, bottomRight);
		line.SetPosition(i++, bottomLeft);
		line.SetPosition(i++, bottomRight);
		line.SetPosition(i++, topRight);
		line.SetPosition(i++, topLeft);
		line.SetPosition(i++, bottomLeft);
		
		// Looks straight down with the main camera's yaw, so up on the minimap follows the main
		// camera's facing.
		GetComponent<Camera>().transform.rotation = Quaternion.Euler(90, cam.transform.rotation.eulerAngles.y, 0);
	}
}
