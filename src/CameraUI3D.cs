/*
 * Each frame, copies the pose of the main camera's parent and the main camera's field of view onto
 * uiCam, so the UI view follows the main view.
 */
using UnityEngine;

public class CameraUI3D : MonoBehaviour {

	public Camera uiCam;

	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
       
		if((Camera.main != null))
		{
			uiCam.transform.position = Camera.main.transform.parent.transform.position;
			uiCam.transform.rotation = Camera.main.transform.parent.transform.rotation;
            uiCam.fieldOfView = Camera.main.fieldOfView; 
		}
	}
}
