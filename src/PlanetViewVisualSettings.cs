using UnityEngine;

public class PlanetViewVisualSettings : ScriptableObject 
{
    
    public GameObject buildingPrefab;  //Prefab
    public bool debugShowAreasInfo;    //Areas: true -> draw the areas that can hold a build and the number
    public bool debugShowStructuresSpots; //Buildings: true -> draw editor only button (runtime button for mockup only)
    public bool debugShowShields;       //Shield: true -> show cicle editor only button (runtime button for mockup only)

    public float rotationOffset = 120;  //Rotation offset applied to the planet + any rotation set when in editor mode (to visualy test the planet everywhere ~!)
	/// <summary>
	/// Seconds per planet rotation cycle; 300 would be five minutes.
	/// </summary>
	public float planetCycleTime = 3f;  //Number of seconds for one cyle (300 = 5 mins)
	public float building2DScale = 4.5f;    //Scale factor for buildings to apply when in the galaxy view
	public float building3DScale = 2.5f;    //Scale factor for buildings to apply when in the solar system view
	
	public Color food; 
	public Color general; 
	public Color production; 
	public Color research; 
	public Color military; 
	public Color credits; 

    // Spot settings
	public int spotsCount = 180; //Number of generated spot in the icosphere, this will determine the max number of spots. If they run out the spots will be set an a radial circle around the poles

	/// <summary>
	/// Collider radius is derived as 0.3 * radiusBase / 0.95, so the default gives 0.3.
	/// </summary>
	public float radiusBase = 0.95f;        //Colliders are based on this. Collider radius = 0.3 * base radius / 0.95. this roughly gets the needed coor if they overlap at an angle error of 0.15 decimal degree
	
	public float spotRadius = 0.01f;                //The radius of each spot, used to detect a collition with another spot, RaycastHit::distance > spotRadius
    /// <summary>
    /// Sets spacing along a latitude: interval = 1 / (buildingsPerLongitude * 360), 1/1800 by
    /// default.
    /// </summary>
    public float buildingsPerLongitude = 5;	//Specifies the number of buildings per longitude deg, i.e. inteval = 1.0f/(buildingsPerLongitude * 360);
	
	public float angleError = 0.15f;        //At wath level of angle error do we want to consider two spots to be collinding
	
	//Angles in which we select for cylinders that can hold buildings (to avoid polar deformations)
	[Range(0.0f, 0.5f)]
	public float minimumLatitude = 0.2f;    //Value between [0,1], corresponding to [-pi/2, +pi/2] to specify minimum angle to put a building on (circular
	[Range(0.5f, 1.0f)]
	public float maximumLatitude = 0.8f;    //Value between [0,1], corresponding to [-pi/2, +pi/2] to specify maximum angle to put a building on
}
