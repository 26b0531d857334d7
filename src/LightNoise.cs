/*
 * Flickers the attached Light between minIntensity and maxIntensity using Perlin noise.
 */
using UnityEngine;

public class LightNoise : MonoBehaviour 
{
	
    private float random;

    public float minIntensity = 0.25f;
    public float maxIntensity = 0.5f;
    public float Speed = 1.0f;

	void Start () 
    {
        // A random start coordinate gives each light its own noise track, so lights flicker out of
        // step.
        random = Random.Range(0.0f, 65535.0f);
	}
	
	void Update () 
    {
        // Perlin noise goes from 0.0 to 1.0
        float perlin = Mathf.PerlinNoise(random, Time.time * Speed);
        GetComponent<Light>().intensity = Mathf.Lerp(minIntensity, maxIntensity, perlin);
	}
}
