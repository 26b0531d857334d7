/*
 * Swaps a static and an animated control by the local y of VisibilityValue: at 0.01 or above the
 * animated one shows, at 0.005 or below the static one, and in between the last state holds.
 */
using UnityEngine;

public class PsilonControlVisibility : MonoBehaviour 
{

    public Transform VisibilityValue;

    public GameObject StaticControl;
    public GameObject AnimatedControl;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () 
    {
        if (VisibilityValue.transform.localPosition.y >= 0.01f)
        {
            StaticControl.SetActive(false);
            AnimatedControl.SetActive(true);
        }
        else if(VisibilityValue.transform.localPosition.y <= 0.005f)
        {
            StaticControl.SetActive(true);
            AnimatedControl.SetActive(false);
        }
	}
}
