//	AlignBetween2P  - it keeps an object between a reference object and the camera Position at a fixed distance 


using UnityEngine;

/// <summary>
/// Puts the object at lookAt plus an offset pointing toward the camera, with the offset's length
/// equal to its current distance from lookAt.
/// </summary>
public class AlignBetween2P : MonoBehaviour {
	
	
	
	public Transform lookAt;
	private Vector3 deltaLoco;
	public Transform cameraPos;
	
	Quaternion initialRotation;
	
	
	
	// Use this for initialization
	void Start () {
		
		
		// Without an assigned camera the component disables itself after the warning.
		if (cameraPos == null)
		{
			Debug.LogWarning("cameraPos in AlignBetween2P.cs not assigned");
			cameraPos = Camera.main.transform;
			this.enabled = false;
			return;
		}
		
		
		
		initialRotation = transform.localRotation;
		
		float distanceLookTo = Vector3.Distance(transform.position, lookAt.position);
		Vector3 direction = cameraPos.transform.position - transform.position;   //direction of the camera from region center
		deltaLoco = distanceLookTo * direction.normalized;
		
	}
	
	// Update is called once per frame
	void Update () {
		
		// Distance is re-measured each frame, so an object 5 units from lookAt stays 5 units away
		// while swinging toward the camera.
		float distanceLookTo = Vector3.Distance(transform.position, lookAt.position);
		Vector3 direction = cameraPos.transform.position - transform.position;   //direction of the camera from center
		deltaLoco = distanceLookTo * direction.normalized;
		
		transform.position = lookAt.transform.position+deltaLoco;
		
		// Rotation is pinned each frame to the value captured in Start.
		transform.localRotation =  initialRotation;
		
		
	}
	
	void OnDrawGizmosSelected()
	{
		// Display the distance to the parent when selected
		Gizmos.color = Color.grey;
		// Requires the object to have a parent.
		Gizmos.DrawWireSphere(transform.parent.position, Vector3.Distance(transform.position, transform.parent.position) );
		
		Debug.DrawLine(cameraPos.position, lookAt.position, Color.green); 
		
		
	}   
	
	
	//this is needed because unity does not implement console.log
	public static void _asd(object p)
	{
		Debug.Log(p + "\n");
	}
	
	
}
