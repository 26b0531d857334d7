using UnityEngine;


public class HolographicShip : MonoBehaviour 
{
	public MeshRenderer[] shieldSides;
    // Use this for initialization
    void Start () 
	{
		for(int i = 0; i < 4; i++)
		{
			// Gives each side its own material copy so per-side changes do not affect other ships.
			// This expects at least 4 entries.
			shieldSides[i].sharedMaterial = new Material(shieldSides[i].sharedMaterial); 
		}
	}
	
	// Update is called once per frame
	void Update () 
	{

	}
}
