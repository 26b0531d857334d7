/*
 * Holds an animation, a moon object and a ship container set in the Inspector, and has no
 * behaviour of its own.
 */
using UnityEngine;

public class ColonizationControl : MonoBehaviour
{
	public Animation anim;

	public GameObject moonGameobject;

	public GameObject shipContainer;
}
