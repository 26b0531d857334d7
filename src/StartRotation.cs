/*
 * Toggles the AutoRotate component on this object each time the R key is released.
 */
using UnityEngine;

public class StartRotation : MonoBehaviour {

    public bool Enabled;
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {

        if (Input.GetKeyUp("r"))
        {
            // Enabled is not read from the component, so it must start matching AutoRotate's
            // state.
            if (!Enabled)
            {
                GetComponent<AutoRotate>().enabled = true;
                Enabled = true;
            }
            else if (Enabled)
            {
                GetComponent<AutoRotate>().enabled = false;
                Enabled = false;
            }
        }
	}
}
