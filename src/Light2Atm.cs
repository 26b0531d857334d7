/*
 * Copies the assigned light's forward direction into this renderer's material every frame.
 */
using UnityEngine;
public class Light2Atm : MonoBehaviour {
	Material mat;
	public Light l;
	public void Start() {
		// Start must run before Update, which reads mat.
		mat = GetComponent<Renderer>().material;
	}
	
	void Update() {
		if (l != null) {
			mat.SetVector("_LightDir", l.transform.forward );
		}
	}
}
