/*
 * Snaps the main camera to this object's position and rotation, either at Start when enabled or on
 * request. When the object is selected in the editor, it draws the main camera's frustum at this
 * pose.
 */
using UnityEngine;

public class CameraReference : MonoBehaviour {
	
	public bool AlignMainCameraOnStart;

	
    void Start () {

		if (AlignMainCameraOnStart) {
			AlignMainCamera();
		}
	}

	public void AlignMainCamera() {
		Camera.main.transform.position = transform.position;
		Camera.main.transform.rotation = transform.rotation;
	}
	
	void OnDrawGizmosSelected() {
		DrawGizmos();
	}
	
	public void DrawGizmos()
	{
		Gizmos.matrix = transform.localToWorldMatrix;
		Gizmos.DrawWireCube(Vector3.zero, Vector3.one * Camera.main.nearClipPlane);
		Gizmos.DrawFrustum(Vector3.zero, Camera.main.fieldOfView, Camera.main.farClipPlane, Camera.main.nearClipPlane, Camera.main.aspect);
		// Resetting the matrix keeps gizmos drawn after this one from inheriting this transform.
		Gizmos.matrix = Matrix4x4.identity;
	}
}
