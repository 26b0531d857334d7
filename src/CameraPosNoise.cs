/*
 * Jitters this object's local position around where it sat at Start by sampling three per-axis
 * curves over time, each scaled by its own NoiseFactor component.
 */
using UnityEngine;

public class CameraPosNoise : MonoBehaviour 
{
    public float NoiseSpeed = 1.0f;

	public AnimationCurve NoiseCurveX = new AnimationCurve(new Keyframe[] { new Keyframe(0.0f, 0.0f), new Keyframe(1.0f, 0.0f) });
	public AnimationCurve NoiseCurveY = new AnimationCurve(new Keyframe[] { new Keyframe(0.0f, 0.0f), new Keyframe(1.0f, 0.0f) });
	public AnimationCurve NoiseCurveZ = new AnimationCurve(new Keyframe[] { new Keyframe(0.0f, 0.0f), new Keyframe(1.0f, 0.0f) });

    public Vector3 NoiseFactor = Vector3.zero;

    Vector3 OriginalCameraPos = Vector3.zero;

	 // Use this for initialization
	void Start () 
    {
        OriginalCameraPos = this.transform.localPosition;
	}
	
	// Update is called once per frame
	void Update () 
    {
        // Time.time * NoiseSpeed drives all three curves; with the default flat curves at zero, or
        // a zero NoiseFactor, the offset stays zero.
        float x = NoiseCurveX.Evaluate( Time.time * NoiseSpeed );
        float y = NoiseCurveY.Evaluate(Time.time * NoiseSpeed);
        float z = NoiseCurveZ.Evaluate(Time.time * NoiseSpeed);

        this.transform.localPosition = OriginalCameraPos + new Vector3(x * NoiseFactor.x, y * NoiseFactor.y, z * NoiseFactor.z);
	}
}
