/*
 * After every Update each frame, copies the position and rotation of the Cameras entry picked by
 * SwitchCamera onto this object, and draws CameraRef as a wire gizmo at each camera.
 */
using UnityEngine;

public class GNNCameraSwitch : MonoBehaviour {


    public Transform SwitchObject;
    public int SwitchCamera;
    public float Factor;
    public Transform[] Cameras;
    public Mesh CameraRef;

	// Use this for initialization
	void Start () 
    {
	}
	
	// Update is called once per frame
	void Update () 
    {

    }

    void LateUpdate()
    {
           // SwitchCamera must be a valid index into Cameras.
           transform.position = Cameras[SwitchCamera].transform.position;
           transform.rotation = Cameras[SwitchCamera].transform.rotation;
    }

    void OnDrawGizmos()
    {
        foreach (Transform t in Cameras)
        {
            Gizmos.DrawWireMesh(CameraRef, 0, t.position, t.rotation);
        }
    }
}
