/*
 * Each frame sets the look-at solver's body, head and eyes weights from how closely the
 * character's forward matches the camera transform's forward, each capped by its public weight.
 */
using UnityEngine;

public class CharacterLookAtClamp : MonoBehaviour {
	
	public RootMotion.FinalIK.LookAtIK lookAt;
    public Transform CameraPos;
    public float BodyWeight = 1.0f;
    public float HeadWeight = 1.0f;
    public float EyesWeight = 1.0f;

	void Start () {
	
	}
	
	void Update () {
	
        // The dot product is 1 when both face the same way and negative when facing away, which
        // clamps to 0; a dot of 0.5 with BodyWeight 0.3 gives 0.3.
        lookAt.solver.bodyWeight = Mathf.Clamp(Vector3.Dot(transform.forward, CameraPos.forward), 0.0f, BodyWeight);
        lookAt.solver.headWeight = Mathf.Clamp(Vector3.Dot(transform.forward, CameraPos.forward), 0.0f, HeadWeight);
        lookAt.solver.eyesWeight = Mathf.Clamp(Vector3.Dot(transform.forward, CameraPos.forward), 0.0f, EyesWeight);
        
	}
}
