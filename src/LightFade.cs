/*
 * Drives the Light intensity from curveIntensity scaled by IntensityFactor, sampling the curve at
 * elapsed time minus WaitTime; ResetLight zeroes the intensity and restarts the timer.
 */
using UnityEngine;

public class LightFade : MonoBehaviour
{
    public float WaitTime;
    private float Timer;

    public void ResetLight()
    {
        GetComponent<Light>().intensity = 0;
        Timer = 0;
    }

    public AnimationCurve curveIntensity;

    public float IntensityFactor = 1.0f;

	
	
	// Update is called once per frame
	void Update ()
	{
        GetComponent<Light>().intensity = curveIntensity.Evaluate(Timer - WaitTime) * IntensityFactor;
        Timer += Time.deltaTime;
	}
}
