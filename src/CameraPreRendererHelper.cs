/*
 * Hooks a camera's render events for other code: each setter stores one callback, replacing any
 * earlier one, and Unity's OnPreRender and OnPostRender invoke it when it is set.
 */
using UnityEngine;

public class CameraPreRendererHelper : MonoBehaviour
{
	private System.Action onPreRenderCallback;
	private System.Action onPostRenderCallback;

	public void SetPreRenderCallback(System.Action callback)
	{
		onPreRenderCallback = callback;

	}

	public void SetPostRenderCallback(System.Action callback)
	{
		onPostRenderCallback = callback;
	}

	void OnPreRender()
	{
		if (onPreRenderCallback != null)
		{
			onPreRenderCallback();
		}
	}

	void OnPostRender()
	{
		if (onPostRenderCallback != null)
		{
			onPostRenderCallback();
		}
	}
}
