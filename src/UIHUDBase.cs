/*
 * Holds HUD panel settings such as the SWF folder and file name, the panel name and input capture;
 * its lifecycle, toggle, show and hide methods are all empty.
 */
using UnityEngine;

public class UIHUDBase : MonoBehaviour
{
	public string folderBase;
	public string swfFileName;

	public string panelName;
	public bool shouldCaptureInput;
	public bool Showing;
    protected Camera cameraUI;

	public virtual void Start()
	{
	}

	public void Toggle()
	{
	}

	public void Show()
	{
	}

	public void Hide()
	{
	}

	public virtual void LateUpdate()
	{
	
	}

	void OnDestroy()
	{
	}

	public virtual void OnEnable()
	{
		
	}
	public virtual void OnDisable()
	{
		
	}
}
