using UnityEngine;
using UnityEngine.UI;
public class AnimateLoading : MonoBehaviour {

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		// Negative angle about forward axis turns clockwise; rate is per frame, not per second.
		transform.Rotate(Vector3.forward, -2.0f);
	}
}
