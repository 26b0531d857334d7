/*
 * Activates every object in objToHide while this object's renderer is visible to any camera, and
 * deactivates them when no camera sees it.
 */
using UnityEngine;

public class ResearchMentatParticleActivator : MonoBehaviour 
{

    public GameObject[] objToHide;
	
	
	// Use this for initialization
	void Start () 
    {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    void OnBecameVisible()
    {
        foreach (GameObject toggledObject in objToHide)
        {
            toggledObject.SetActive(true);
        }
    }
    void OnBecameInvisible()
    {
        foreach (GameObject toggledObject in objToHide)
        {
            toggledObject.SetActive(false);
        }
    }

}
