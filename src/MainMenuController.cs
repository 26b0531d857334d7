/*
 * Drives the main menu scene. A single camera eases toward one of several preset camera objects
 * chosen by cameraState, and when it arrives OnTransitionEnded pushes or pops the UI state for
 * that screen. At start it also creates one hidden emperor model per major civilization, shows one
 * at a time during race selection, and plays that race's narration after a short real-time delay.
 * The static self reference, set in Awake, lets UI states reach this controller through Get.
 */
using UnityEngine;
using System;
using System.Collections;
using Backend.Core;
using Backend.Civilizations;
using System.Collections.Generic;
using System.Linq;

public class MainMenuController : MonoBehaviour
{
    [SerializeField] private Camera mainMenuCamera;
    /// <summary>
    /// Indexed by (int)cameraState, so it needs one entry per CameraState member, in declaration
    /// order. Each entry also needs Camera and DepthOfFieldScatter components for Update.
    /// </summary>
    public GameObject[] Cameras;
    /// <summary>
    /// Indexed the same way as Cameras; SetCameraState activates only the entry for the new state.
    /// </summary>
    public GameObject[] ShowHideObjects;
    public CameraState cameraState;
    static MainMenuController self;
    /// <summary>
    /// The state whose screen is currently set up. While it differs from cameraState, Update treats
    /// a transition as pending.
    /// </summary>
    private CameraState prevState;

    /// <summary>
    /// Used as a per-frame Lerp factor. At 10 and a 0.016 s frame, each frame covers 16% of the
    /// remaining gap, so the camera approaches its target without ever landing on it exactly.
    /// </summary>
    public float TransitionSpeed = 10.0f;
    /// <summary>
    /// Serves both as a world distance and as an angle in degrees when deciding that a transition
    /// has ended.
    /// </summary>
    public float transitionEndedTolerance = 0.1f;
    /// <summary>
    /// Maps race key to its instantiated emperor; LoadEmperors fills it and UnloadEmperors empties
    /// it.
    /// </summary>
    private Dictionary<string, GameObject> emperorCache = new Dictionary<string, GameObject>();
    public Transform emperorContainer;
    public GameObject currentEmperor;

    private string playerSelectedRace;
    public string PlayerSelectedRace
	{
		get { return playerSelectedRace; }
	}

    private IEnumerator currentRoutine;
    [NonSerialized]
    private static bool OneTimePrecache = true;

    /// <summary>
    /// Set on entering race selection and cleared by PlayNarratorAudio, so ShowEmperor replays
    /// narration for an already shown emperor once per entry.
    /// </summary>
    private bool replayAudio = false;

    public static MainMenuController Get()
    {
        return self;
    }

    public enum CameraState
    {
        Intro,
        Options,
        SaveLoad,
        SinglePlayer,
        MatchSetup,
        RaceSelection,
        Browser,
        Credits,
        Mods
    }

    void Awake()
	{
        self = this;
        // Matching prevState to the starting state keeps Update from firing a transition for the
        // initial screen.
        prevState = cameraState;
    }

    private void PreCacheSWF()
    {
        UIManager.Get().PreCacheSWF<SWFMatchSetup>();
        UIManager.Get().PreCacheSWF<SWFRaceSelection>();
        UIManager.Get().PreCacheSWF<SWFLoadingScreen>();
    }
	
	public void LoadEmperors()
	{
		RaceType[] races;
		RaceType.ToArray(out races);

        for (int i = 0; i < races.Length; i++)
		{
			// Only major civilizations get an emperor model.
			if (races[i].type == MajorCivilization.TYPE)
			{
				// Any exception, such as a missing prefab, skips that race and lets the loop
				// continue.
				try {
					GameObject emperorPrefab = AssetManager.Get().Resource<GameObject>("ContentPrefabs/RaceSelection/" + Client.Get().ShieldResource(races[i].filename));
					
					GameObject emperor = Instantiate(emperorPrefab);
					
					// Add animation listener to the emperor's animator
					{
						// The listener is added to the first Animator found, inactive children
						// included, and only if that object lacks one.
						var animator = emperor.GetComponentsInChildren<Animator>(true).FirstOrDefault();
						
						if (animator != null)
						{
							var goAnimator = animator.gameObject;
							
							if (goAnimator != null && goAnimator.GetComponent<CharacterAnimatorEventListener>() == null)
							{
								goAnimator.AddComponent<CharacterAnimatorEventListener>();
							}
						}
					}

					emperorCache.Add(races[i].key, emperor);
					
					emperor.transform.parent = emperorContainer;
					emperor.transform.localScale = new Vector3(1,1,1);
					emperor.transform.localEulerAngles = new Vector3(0,0,0);
					emperor.transform.localPosition = Vector3.zero;
					// Emperors are cached inactive; ShowEmperor activates one at a time.
					emperor.SetActive(false);	
				
				} catch (Exception) { 
				}
			}
		}
	}
	
	public void UnloadEmperors()
	{
		if (emperorContainer != null)
		{
			int idx = emperorContainer.childCount;
			// Counts down because DestroyImmediate removes a child at once, which shifts the
			// indices of any later children.
			while (--idx >= 0)
			{
				Transform child = emperorContainer.GetChild(idx);
				DestroyImmediate(child.gameObject);
			}

            // The cache is cleared because all of its entries were just destroyed.
            emperorCache.Clear();
			
			Destroy(emperorContainer.gameObject);	
		}
	}
	
	public void ShowEmperor(string name, string audioKey)
	{
        // An uncached race skips this shortcut and falls through to TryGetValue below.
        GameObject cachedEmperor;
        if (emperorCache.TryGetValue(name, out cachedEmperor) && cachedEmperor == currentEmperor)
        {
            currentEmperor.SetActive(true);
            // Narration repeats for the same emperor only when replayAudio is set.
            if(replayAudio)
                PlayNarratorAudio(audioKey);
            return;
        }

		if (currentEmperor != null)
		    currentEmperor.SetActive(false);

	    // On a miss TryGetValue sets currentEmperor to null, so nothing shows and
	    // playerSelectedRace keeps its old value.
	    if (emperorCache.TryGetValue(name,out currentEmperor))
	    {
            currentEmperor.SetActive(true);
            playerSelectedRace = name;
            PlayNarratorAudio(audioKey);
        }
	}

	private void PlayNarratorAudio(string audioKey)
	{
        replayAudio = false;
        // Stopping the previous routine keeps at most one narration waiting.
        if (currentRoutine != null)
        {
            StopCoroutine(currentRoutine);
        }

        SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
        // When the DisableResearchAdvisor gameplay setting is true, no narration is started.
        if(!gameplaySettings.GetBool("DisableResearchAdvisor",false))
        {
            currentRoutine = playRaceAyudio(1.5f, "RACE_DESCRIPTION_AUDIO");
            StartCoroutine(currentRoutine);
        }
	}

    public void StopPlayAudioCorrutine()
    {
        if (currentRoutine != null)
        {
            StopCoroutine(currentRoutine);
        }
    }

    IEnumerator WaitForRealSeconds(float delay)
    {
        float start = Time.realtimeSinceStartup;
        // Real time ignores Time.timeScale. With start 10.0 and delay 1.5, it yields each frame
        // until 11.5.
        while (Time.realtimeSinceStartup < start + delay)
        {
            yield return null;
        }
    }

    IEnumerator playRaceAyudio(float delay, string audioKey)
    {
        yield return StartCoroutine(WaitForRealSeconds(delay));
        // If the player left race selection during the delay, the narration is dropped.
        if (cameraState != CameraState.RaceSelection)
        {
            yield break;
        }

        var localization = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" ? "Russian/" : string.Empty;

        // The narration file is chosen from the selected race's filename in title case, under a
        // Russian/ subfolder when Russian voices are active.
        AudioManager.Ref.Play(audioKey, null, false, Client.Get().ShieldResource(SerializedData<RaceType>.Get(playerSelectedRace).filename).ToTitleCase(), localization);
        // Cleared so later stops don't target a routine that has already finished.
        currentRoutine = null;

        yield return null;
    }

	public void OnDisable()
	{
		UnloadEmperors();

        if (currentRoutine != null)
        {
            StopCoroutine(currentRoutine);
        }
	}
	
	public void SetCameraState(CameraState state)
	{
		cameraState = state;
		foreach (GameObject child in ShowHideObjects)
		{
            child.SetActive(false);
		}
		
		// prevState is left untouched here, which lets Update detect the change and call
		// OnTransitionEnded once the camera arrives.
		ShowHideObjects[(int)cameraState].SetActive(true);
	}

    private void OnTransitionEnded (CameraState from, CameraState to)
    {
        // Updated first so that Update stops calling this method on later frames.
        prevState = cameraState;

        if (from == CameraState.RaceSelection)
        {
            // Leaving race selection cuts the playing voice-over and any pending narration.
            AudioManager.Ref.StopChannel("VO");

            if (currentRoutine != null)
            {
                StopCoroutine(currentRoutine);
            }
        }
        if (to == CameraState.Options)
        {
            QualitySettings.shadowProjection = ShadowProjection.StableFit;
            UIManager.Get().PushState<UIStateOptions>(true);
        }
        if (to == CameraState.Credits)
        {
            QualitySettings.shadowProjection = ShadowProjection.StableFit;
            UIManager.Get().PushState<UIStateCredits>(true);
        }
        if (to == CameraState.SinglePlayer)
        {
            QualitySettings.shadowProjection = ShadowProjection.StableFit;

            // Coming from Intro opens the single player screen; returning from a deeper screen
            // pops that screen instead.
            if (from != CameraState.Intro)
                UIManager.Get().GetCurrentState().PopState();
            else
                UIManager.Get().PushState<UIStateSinglePlayer>();
        }
        if (to == CameraState.Browser)
        {
            QualitySettings.shadowProjection = ShadowProjection.StableFit;
            UIManager.Get().PushState<UIStateBrowser>();
        }
        if (to == CameraState.Mods)
        {
            QualitySettings.shadowProjection = ShadowProjection.StableFit;
            UIManager.Get().PushState<UIStateMods>();
        }
        if (to == CameraState.MatchSetup)
        {
            QualitySettings.shadowProjection = ShadowProjection.StableFit;
            UIManager.Get().PushState<UIStateMatchSetup>();
        }
        // The save/load screen opens only when coming from single player.
        if (to == CameraState.SaveLoad && from == CameraState.SinglePlayer)
        {
            QualitySettings.shadowProjection = ShadowProjection.StableFit;
            UIManager.Get().PushState<UIStateSaveLoad>(true, false);
        }
        if (to == CameraState.Intro)
        {
            QualitySettings.shadowProjection = ShadowProjection.StableFit;
            UIManager.Get().GetCurrentState().PopState();
            // Popping reveals the main menu, and its OnEscape skips the intro animation if it is
            // still running.
            UIManager.Get().GetState<UIStateMainMenu>().OnEscape();
        }
        if (to == CameraState.RaceSelection)
        {
            replayAudio = true;

            // CloseFit is used only for race selection; every other screen sets StableFit.
            QualitySettings.shadowProjection = ShadowProjection.CloseFit;
            // Entering from single player or the browser pushes race selection; any other origin
            // pops the current state.
            if (from != CameraState.SinglePlayer && from != CameraState.Browser)
                UIManager.Get().GetCurrentState().PopState();
            else
                UIManager.Get().PushState<UIStateRaceSelection>();
        }
    }

    void Start()
    {
        // Start order: precache once, initialize the game client, create the emperors, then start
        // the menu music.
        if (OneTimePrecache)
        {
            PreCacheSWF();
            OneTimePrecache = false;
        }

        Client.Get().InitGame();
        LoadEmperors();
        AudioManager.Ref.Play("MUSIC_MAIN_MENU");
    }

    void Update()
    {
        Camera toCamera = Cameras[(int)cameraState].GetComponent<Camera>();
        mainMenuCamera.transform.position = Vector3.Lerp(mainMenuCamera.transform.position, Cameras[(int)cameraState].transform.position, TransitionSpeed * Time.deltaTime);
        mainMenuCamera.transform.rotation = Quaternion.Lerp(mainMenuCamera.transform.rotation, Cameras[(int)cameraState].transform.rotation, TransitionSpeed * Time.deltaTime);

        // A transition counts as ended only when both the position gap and the rotation angle are
        // below the tolerance.
        if (prevState != cameraState)
        {
            Vector3 tmp1 = mainMenuCamera.transform.position - Cameras[(int)cameraState].transform.position;
            float distance = tmp1.magnitude;

            if (distance < transitionEndedTolerance)
            {
                // Angle between the two rotations in degrees, unaffected by the 0/360 wrap of
                // Euler angles.
                float angle = Quaternion.Angle(mainMenuCamera.transform.rotation, Cameras[(int)cameraState].transform.rotation);

                if (angle < transitionEndedTolerance)
                    OnTransitionEnded(prevState, cameraState);
            }
        }

        mainMenuCamera.fieldOfView = Mathf.Lerp(mainMenuCamera.fieldOfView, toCamera.fieldOfView, TransitionSpeed * Time.deltaTime);

        // Field of view and depth-of-field focus ease toward the target camera's values using the
        // same factor as position.
        float focalLength = Cameras[(int)cameraState].GetComponent<DepthOfFieldScatter>().focalLength;
        float focalSize = Cameras[(int)cameraState].GetComponent<DepthOfFieldScatter>().focalSize;
        mainMenuCamera.gameObject.GetComponent<DepthOfFieldScatter>().focalLength = Mathf.Lerp(mainMenuCamera.GetComponent<DepthOfFieldScatter>().focalLength, focalLength, TransitionSpeed * Time.deltaTime);
        mainMenuCamera.gameObject.GetComponent<DepthOfFieldScatter>().focalSize = Mathf.Lerp(mainMenuCamera.GetComponent<DepthOfFieldScatter>().focalSize, focalSize, TransitionSpeed * Time.deltaTime);
    }

    public void HideCurrentEmperor()
    {
        if (currentEmperor != null)
        {
            currentEmperor.SetActive(false);
        }
    }
}
