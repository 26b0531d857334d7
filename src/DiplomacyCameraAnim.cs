using UnityEngine;

/// <summary>
/// Plays the intro take once when the object starts.
/// </summary>
public class DiplomacyCameraAnim : MonoBehaviour {

    bool IntroPlay = true;

    // Use this for initialization
    void Start () {

        if(IntroPlay)
        {
            GetComponent<Animation>().Play("Take 001");
            IntroPlay = false;
        }

	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
