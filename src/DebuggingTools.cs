/*
 * Component with no fields or behaviour, only a public parameterless constructor.
 */
using UnityEngine;

public class DebuggingTools : MonoBehaviour
{
	public DebuggingTools() { }
}
