using UnityEngine;

public class VelnotoInit : MonoBehaviour 
{
	// Use this for initialization
	void Start () 
	{
		// Boot scene; its only job is to load the main menu.
		Application.LoadLevel("MainMenu");
	}
	
	// Update is called once per frame
	void Update () 
	{
	}
}
