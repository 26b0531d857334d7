/*
 * Component whose Setup accepts a NavNodeVisual but does nothing with it.
 */
using UnityEngine;

public class DebugNavNodeTrigger : MonoBehaviour
{
	public DebugNavNodeTrigger() { }
	public void Start() { }

	public void Setup(NavNodeVisual nodeVisual)
	{
	}
}
