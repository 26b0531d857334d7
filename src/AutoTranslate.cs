/*
 * Moves the object each frame at a constant world-space velocity in units per second.
 */
using UnityEngine;

public class AutoTranslate : MonoBehaviour
{
	public Vector3 velocity;

	void Start()
	{

	}
	
	void Update()
	{
		Vector3 pos = transform.position;
		pos += velocity * Time.deltaTime;
		transform.position = pos;

	}
}
