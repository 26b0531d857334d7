/*
 * Keeps one scene-wide switcher that registers Stage components by their concrete type and keeps
 * exactly one of them active. SetCurrent moves the previous stage into LastStage, runs the disable
 * and enable callbacks, broadcasts MessageGameStageOpened, and turns the main camera on or off for
 * each stage. ChangeCamera and RestoreCamera swap the active camera temporarily.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Velnoto's "Stage" system is a simple view switcher. There can only be ONE Stage
/// enabled at any time, and switching deactivates and activates their main component.
/// </summary>
public class GameStage : MonoBehaviour
{
    private static GameStage instance = null;

    public static GameStage Ref
    {
        get
        {
            return instance;
        }
    }

    public static GameObject Obj
    {
        get
        {
            return (instance != null ? instance.gameObject : null);
        }
    }

    public Transform cameraObj;
    public Camera gameCamera;

    /// <summary>
    /// Reads instance without a check, so it works only after Awake has assigned it.
    /// </summary>
    public static CustomCameraPostFX Fade { get { return instance.ccPostFX; } }
    
    private Dictionary<Type, Stage> stages = new Dictionary<Type, Stage>();

	private CustomCameraPostFX ccPostFX;

    private Stage last;
    private Stage current;
    public Stage LastStage
    {
        get { return last; }
    }
    public Stage CurrentStage
    {
        get { return current; }
    }

    /// <summary>
    /// The first GameStage becomes the instance; any later one logs a warning and destroys its own
    /// GameObject at once.
    /// </summary>
    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            ccPostFX = gameCamera.GetComponent<CustomCameraPostFX>();
        }
        else
        {
            Debug.LogWarning("Zombie Stage: Game stage has been created twice, check your code");
            DestroyImmediate(gameObject);
        }
    }

	public void SetCurrent<T>() where T : Stage
    {
        SetCurrent(GetStage<T>());
    }

	public void SetCurrent(Stage newStage)
	{
		// Reselecting the current stage does nothing, so LastStage keeps its value.
		if (newStage == current)
			return;

		last = current;
		current = newStage;

		if(last != null)
		{
			last.OnStageDisabled();
			VelnotoGame.Get().DispatchMessage(new MessageGameStageOpened(last, false));
		}
		
		// A stage that is already active skips the enable callbacks and the opened message.
		if(!current.gameObject.activeSelf)
		{
			current.OnStagePreEnable();
			current.gameObject.SetActive(true);
			current.OnStageEnabled();
			VelnotoGame.Get().DispatchMessage(new MessageGameStageOpened(current, true));
		}

		gameCamera.gameObject.SetActive(current.useMainCamera);

		// Every other registered stage is deactivated, including ones switched on outside this
		// method.
		foreach (Stage stage in stages.Values)
		{
			if (current != stage)
				stage.gameObject.SetActive(false);
		}
	}

    /// <summary>
    /// SetCurrent stores the stage being left in last, so after going from A to B, each pop toggles
    /// between A and B rather than walking back through a history.
    /// </summary>
    public void PopStage()
    {
        if (last == null)
            return;
        SetCurrent(last);
    }

    /// <summary>
	/// Adds the stage to the stage manager, is called by Stage on "Awake".
	/// </summary>
	public void Add(Stage stage)
    {
        // Dictionary.Add throws if a stage of the same concrete type is already registered.
        stages.Add(stage.GetType(), stage);
		stage.OnStageLoaded();

		VelnotoGame.Get().OnStageAdded(stage);
    }

    public void Remove(Stage stage)
    {
        stages.Remove(stage.GetType());
    }

    /// <summary>
    /// The lookup uses the exact typeof(T), so a base class does not find a derived stage; it
    /// returns null when nothing matches.
    /// </summary>
    public T GetStage<T>() where T : class
    {
        Stage s = null;
        stages.TryGetValue(typeof(T), out s);
        return s as T;
    }

	#region ChangeCamera

	private Camera oldCam;
	private Transform oldTransform;

	/// <summary>
	/// Only one previous camera is kept, so a second call before RestoreCamera saves the first
	/// replacement instead of the original.
	/// </summary>
	public void ChangeCamera(Camera newCam)
	{
		gameCamera.gameObject.SetActive(false);
		oldCam = gameCamera;
		gameCamera = newCam;
		gameCamera.gameObject.SetActive(true);

		oldTransform = cameraObj;
		cameraObj = newCam.transform.parent.transform;
	}

	public void RestoreCamera()
	{
		if (oldCam == null)
			return;

		gameCamera.gameObject.SetActive(false);
		gameCamera = oldCam;
		gameCamera.gameObject.SetActive(true);

		cameraObj = oldTransform;

		oldCam = null;
	}

	#endregion // ChangeCamera
}
