// Stand-in for the camera image effects the game uses (nothing is rendered): only the members the game calls; they
// keep their values (enabled comes from Behaviour).
using UnityEngine;

public class Bloom : MonoBehaviour { }

public class DepthOfFieldScatter : MonoBehaviour
{
	public float focalLength;
	public float focalSize;
}
