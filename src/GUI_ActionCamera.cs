/*
 * A component holding a render texture, with empty Start and Update methods.
 */
using UnityEngine;

public class GUI_ActionCamera : MonoBehaviour {
	public RenderTexture texture;

	void Start () {
	}
	
	void Update () {
    }
}
