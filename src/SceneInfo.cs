using UnityEngine;

public class SceneInfo : MonoBehaviour {
	/// <summary>
	/// Public, so Unity serializes it and it is set in the Inspector.
	/// </summary>
	public Camera SceneCamera;
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
