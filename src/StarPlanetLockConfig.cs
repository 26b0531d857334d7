/*
 * While a planet view is active, tints the ambient light and spawns one randomly chosen prefab
 * from each RandomPrefab group under the planet's base object. Deactivating restores the light and
 * destroys those objects.
 */
using UnityEngine;
using System.Collections.Generic;

public class StarPlanetLockConfig : MonoBehaviour
{
	public Color color = Color.black;
	public GameObject discoverStar;
	public GameObject unknowStarFog;
	private int seed = -1;
	private Color origAmbientLight;
	private bool currentState = false;


	public RandomPrefab[] randomPrefabs;
	private List<GameObject> createdObjects;
	
	public void RevealContent()
	{
	}
	
	public void Set(PlanetInfo pi, bool active = true)
	{		
		// Repeated calls with the same state do nothing, and a first call with false returns here,
		// so createdObjects exists before anything is destroyed.
		if(active == currentState)
			return;
		
		currentState = active;
		
		if(active)
		{
			origAmbientLight = RenderSettings.ambientLight;
			RenderSettings.ambientLight = color;
			
			if(seed == -1)
				seed = new GameRandom().Next();
			
			var index = pi.planetObj.obj.orbitIndex;
			// The seed is drawn once per component and offset by the orbit index, giving each
			// orbit its own seed.
			GameRandom rand = new GameRandom(seed+index);
			createdObjects = new List<GameObject>();
			for(int i = 0; i < randomPrefabs.Length; ++i)
			{
				if(randomPrefabs[i].objs.Length > 0)
				{
					var chosenPrefab = randomPrefabs[i].objs[rand.Next()%randomPrefabs[i].objs.Length];
					if(chosenPrefab == null)
						continue;
					var newObj = (GameObject)Instantiate(chosenPrefab, pi.baseObject.transform.parent.position, Quaternion.identity);
					newObj.transform.parent = pi.baseObject.transform;
					createdObjects.Add(newObj);
				}
			}
		}
		else
		{
			RenderSettings.ambientLight = origAmbientLight;
			for(int i = 0; i < createdObjects.Count; ++i)
			{
				Destroy(createdObjects[i]);
			}
		}
	}
	
	public void Unset(PlanetInfo pi)
	{
		Set(pi, false);
	}
}
