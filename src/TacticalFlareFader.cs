/*
 * Every frame, fades the attached Light's color from its starting color toward black according to
 * its distance from the main camera.
 */
using UnityEngine;

public class TacticalFlareFader : MonoBehaviour {

	private Light         _light;
    private Camera        cam;
    private Color         origColor;

    public float minDistance = 1f; //start fade
	public float maxDistance = 20f;//fully faded away
	public AnimationCurve fadeCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 0.0f );

	private Color fadeToColor = Color.black;
	
    void Start()
    {
        _light    = GetComponent<Light>();
        // The starting color is captured once, so later external color changes are overwritten.
        origColor = _light.color;
        cam = Camera.main;
    }
	
    void Update()
    {
        float rangeDiff = maxDistance - minDistance;
		Vector3 dist = cam.transform.position - transform.position;
        float distMagnitude = dist.magnitude;
		// The distance is clamped to the range between minDistance and maxDistance, measured from
		// minDistance.
		distMagnitude -= minDistance;
		if(distMagnitude < 0f) {
			distMagnitude = 0f;
		}

		if(distMagnitude > rangeDiff) {
			distMagnitude = rangeDiff;
		}

		// With the defaults and the linear curve, 10.5 units gives (10.5 - 1) / 19 = 0.5, so the
		// light is half faded; near the camera the input is 1 and the fade is 0.
		float fade = fadeCurve.Evaluate( 1f - ( distMagnitude / rangeDiff ) );

		_light.color = Color.Lerp(origColor, fadeToColor, fade);
    }
}
