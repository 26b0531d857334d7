/*
 * Plays the end-game victory cinematic as a stage. Launch picks the winner's race and victory
 * type, loads a race and victory prefab or the placeholder, and parents it under the stage. It
 * then starts subtitles, a delayed narrator voice, music and ambience. Update adds up elapsedTime,
 * fires the configured SFX whose delay has passed, and calls FinishAnimation once
 * cinematicDuration is reached. End stops the audio, runs CleanUp to destroy the instance and
 * reset timers, then pops the UI states and the stage. In test mode no skip button is shown and
 * the stage stays open when the run finishes.
 */
using System;
using UnityEngine;
using Backend.Core;
using System.Collections;
using Backend.Civilizations;
using System.Collections.Generic;
using System.Linq;
using static Backend.Core.Universe;

public class StageCinematicVictoryView : Stage
{
    public static string Identifier = "StageVictoryView";

    //****** USE a prefab place holder taking placeholder material for FX
    bool useCinematicPlaceholderPrefab = true;

    //****** USE default Cinematic VIctory time
    float defaultCinematicTime = 2f;

	// Cinematic path. {0} is RaceName, {1} is VictoryKey, {2} is RaceName
    const string prefabPath = "ContentPrefabs/Cinematics/EndGame/{0}/Victory_{1}_{2}";

	// Cinematic path for the PlaceHolder, in case cinematic prefab is not found.
	const string placeHolderPrefabPath = "ContentPrefabs/Cinematics/EndGame/PlaceHolder/Victory_Placeholder";

    // Reference to cinematic replay player
    CinematicSubtitlePlayer subtitlePlayer;

    /// <summary>
    /// Set by DebugLaunch and cleared at the end of End; while true, the skip UI, input handling
    /// and automatic End are bypassed.
    /// </summary>
    bool onTestMode = false;

    /// <summary>
    /// The pending narrator coroutine, kept so CleanUp can stop it and a delayed voice cannot start
    /// after a relaunch or End.
    /// </summary>
    IEnumerator lastCoroutine;

    /// <summary>
    /// One sound cue: SFX_Key is the audio key and delay is the number of seconds after launch at
    /// which RunSFXDelayTimer plays it.
    /// </summary>
    [Serializable]
    public class SFX
    {
        public string SFX_Key = string.Empty;
        public float delay = 0f;

        /// <summary>
        /// Set when the cue fires so it plays once per run; CleanUp clears it. These objects are
        /// the serialized instances themselves, so the flag is written onto the inspector data.
        /// </summary>
        [HideInInspector]
        public bool trigged = false;
    }

    /// <summary>
    /// Links a victory type to its cue list; Launch uses the first entry whose type matches.
    /// </summary>
    [Serializable]
    public class CinematicSFXData
    {
        public VictoryType type = VictoryType.Military;
        public SFX[] sfxGroup = new SFX[0];
    }

    public CinematicSFXData[] cinematicGroup;
    List<SFX> sfxList = new List<SFX>();
    /// <summary>
    /// Holds the sources returned for played cues so that StopSFX can stop them.
    /// </summary>
    List<AudioSourceConfig> audioSourceList = new List<AudioSourceConfig>();

    public System.Action onPlayCallback;
    public System.Action animationFinishCallback;
    public System.Action stageEndCallback;
    public System.Action onDebugLaunch;

    private StageCinematicVictoryTestTool testTool;
    private float elapsedTime = 0;
    private float cinematicDuration;
    private bool showTimer = true;

    /// <summary>
    /// Guards FinishAnimation so it runs once per launch; CleanUp resets it.
    /// </summary>
    private bool animationFinish = false;
    private AudioSourceConfig narratorVoiceAudioSourceConfig;

    private UIStateCinematicVictory uiState;

    public static bool MustShowCinematicVictory(VictoryType victoryType)
    {
        // None and Diplomatic victories get no cinematic; every other type does.
        return victoryType != VictoryType.None && victoryType != VictoryType.Diplomatic;
    }

    void Awake()
    {
        // Without a game instance the stage runs on its own, so the test tool component is
        // attached to drive it.
        if (VelnotoGame.Get() == null)
        {
                testTool = gameObject.GetComponent<StageCinematicVictoryTestTool>();
                if (testTool == null)
                {
                    testTool = gameObject.AddComponent<StageCinematicVictoryTestTool>();
                }
        }
    }

    public override void OnStageLoaded()
    {
        base.OnStageLoaded();
    }

    private void ShowSkipButtonUI()
    {
        if (onTestMode) return;

        // The button is shown once and stays visible; later input does nothing more.
        if (uiState.IsSkipButtonVisible())
        {
            return;
        }

        uiState.ShowSkipButton(true);
    }

    private void CleanUp()
    {
        this.StopAmbienceMusic();
        this.StopMusic();
        this.StopNarratorVoice();
        StopSFX();
        elapsedTime = 0f;
        if (lastCoroutine != null)
        {
            StopCoroutine(lastCoroutine);
        }

        // Resets the flags on the current list before Launch swaps in the list for the new victory
        // type.
        sfxList.ForEach(m =>
        {
            m.trigged = false;
        });

        // Selects only the direct children of the stage. Each one is detached before Destroy
        // because Destroy takes effect at end of frame, and the detach removes it from this
        // hierarchy at once.
        Transform[] tans = gameObject.transform.GetComponentsInChildren<Transform>(true).Where(m => m != transform && m.parent == transform).ToArray();
        try
        {
            for(int i = 0; i < tans.Length; i++)
            {
                tans[i].SetParent(null);
                UnityEngine.Object.Destroy(tans[i].gameObject);
            }
        }
        catch(System.Exception ex)
        {
            Debug.LogException(ex);
        }

        if (narratorVoiceAudioSourceConfig != null)
        {
            narratorVoiceAudioSourceConfig.Stop();
        }

        animationFinish = false;
        narratorVoiceAudioSourceConfig = null;

        // Unhooks OnSkipButton so a stale skip cannot end a later run.
        if (uiState != null)
        {
            uiState.SetOnSkipCallback(null);
        }
    }

    public void Launch(MessageCinematicVictory messageCinematicVictory)
    {
        // A real launch disables the test tool so it does not also drive the stage.
        if (gameObject.GetComponent<StageCinematicVictoryTestTool>() != null)
        {
            gameObject.GetComponent<StageCinematicVictoryTestTool>().enabled = false;
        }

        // Looks up the winner by ID and casts it to MajorCivilization to read its race.
        var majorCiv = Client.GetUniverse().GetObject(messageCinematicVictory.GetWinnerCivilizationID()) as MajorCivilization;
        Launch(majorCiv.race, messageCinematicVictory.GetVictoryType());
    }

    public void DebugLaunch()
    {
        onTestMode = true;
        if(gameObject.GetComponent<StageCinematicVictoryTestTool>() == null)
        {
            gameObject.AddComponent<StageCinematicVictoryTestTool>();
        }
        gameObject.GetComponent<StageCinematicVictoryTestTool>().enabled = true;
        if (onDebugLaunch != null)
        {
            onDebugLaunch();
        }
    }

    public void LaunchFromTestTool(RaceType race, VictoryType victoryType)
    {
        if (race != null)
        {
            Launch(race, victoryType);
        }
    }

    bool CinematicPrefabExists(string raceName, string victoryType)
    {
        string placeholderLocator = prefabPath;
        // Same path scheme as Launch. Here the caller supplies the names, and CanShowCinematic
        // passes the title-cased race filename.
        placeholderLocator = string.Format(placeholderLocator, raceName, victoryType, raceName);
        GameObject pref = AssetManager.Get().Resource<GameObject>(placeholderLocator, false);
        return pref != null;
    }

	private void Launch(RaceType race, VictoryType victoryType)
	{
		// A relaunch first tears down the previous instance, audio, coroutine and skip callback.
		CleanUp();

		// Get sfx list instance
		if(cinematicGroup != null)
		{
			CinematicSFXData cinematicData = cinematicGroup.FirstOrDefault(m => m.type == victoryType);
			if(cinematicData != null)
			{
				sfxList = cinematicData.sfxGroup.ToList();
			}
		}

		// Instantiate cinematic
		string placeholderLocator = prefabPath;
		// Formatting the enum gives its name. For filename F and VictoryType.Military the path is
		// ContentPrefabs/Cinematics/EndGame/F/Victory_Military_F.
		placeholderLocator = string.Format(placeholderLocator, race.filename, victoryType, race.filename);
		GameObject cinematicPrefab = AssetManager.Get().Resource<GameObject>(placeholderLocator, false);
		if (cinematicPrefab == null)
		{
			string placeholderMsg = "[StageVictoryView] Can not find Cinematic Victory from path: [{0}]. Try to load Default Placeholder cinematic from path: [{1}]!";
			placeholderMsg = string.Format(placeholderMsg, placeholderLocator, placeHolderPrefabPath);
			Debug.LogWarning(placeholderMsg);

			cinematicPrefab = AssetManager.Get().Resource<GameObject>(placeHolderPrefabPath, false);
			if (cinematicPrefab == null)
			{
				Debug.LogError("[StageVictoryView] Error on Launch! can not find default placeholder cinematic prefab: " + placeHolderPrefabPath + ". Close Stage!");
				// With neither prefab available the stage ends at once and nothing below runs.
				this.End();
				return;
			}
		}

		GameObject clone = MonoBehaviour.Instantiate(cinematicPrefab);
		// Animation events reach components on the Animator's own GameObject, so each Animator
		// gets a CharacterAnimatorEventListener if it lacks one.
		Animator[] animList = clone.GetComponentsInChildren<Animator>(true);
		if(animList != null && animList.Length > 0)
		{
			for(int i = 0; i < animList.Length; i++)
			{
				GameObject animObj = animList[i].gameObject;
				if(animObj.GetComponent<CharacterAnimatorEventListener>() == null)
				{
					animObj.AddComponent<CharacterAnimatorEventListener>();
				}
			}
		}

		// Turns off the mouse rotation components carried by the prefab, so clicks, which bring up
		// the skip button, do not drive them.
		MouseRotateRaceSelection[] mouseRotators = clone.GetComponentsInChildren<MouseRotateRaceSelection>(true);
		if(mouseRotators != null && mouseRotators.Length > 0)
		{
			for(int i = 0; i < mouseRotators.Length; i++)
			{
				mouseRotators[i].enabled = false;
			}
		}

		// Places the instance at the stage origin with unit scale.
		clone.transform.SetParent(this.transform);
		clone.transform.localPosition = Vector3.zero;
		clone.transform.localScale = new Vector3(1,1,1);
		clone.transform.rotation = new Quaternion();

		CustomCameraPostFX postFx = clone.GetComponentsInChildren<CustomCameraPostFX>().FirstOrDefault(m => m.gameObject.activeInHierarchy == true);
		if(postFx != null)
		{
			// The run length comes from the first active post-FX. If there is none,
			// the default cinematic time is used.
			cinematicDuration = postFx.defaultPostEffectLength;
		}
		else
		{
			cinematicDuration = defaultCinematicTime;
		}

		// Removes the fade components themselves; their GameObjects stay.
		var fxOverlay = clone.GetComponentsInChildren<RaceSelectionLightFade>();
		for (int i = 0; i < fxOverlay.Length; i++)
		{
			GameObject.Destroy(fxOverlay[i]);
		}

		subtitlePlayer = this.gameObject.GetComponent<CinematicSubtitlePlayer>();
		if (subtitlePlayer == null)
		{
			subtitlePlayer = this.gameObject.AddComponent<CinematicSubtitlePlayer>();
		}

		string id = "{0}_victory";
		// The subtitle ID is the lower-cased type name: Military gives "military_victory".
		id = string.Format(id, victoryType);
		id = id.ToLower();

        // Finds the Canvas child by exact name, inactive ones included; this yields null if none
        // exists.
        var canvasUI = this.GetComponentsInChildren<Canvas>(true).FirstOrDefault(m => m.gameObject.name == "Canvas");
		subtitlePlayer.Init(race.filename.ToUpper(), id, Localization.Get().GetCurrentSubtitleLanguage(), canvasUI);
		// Places the subtitle text 300 units below centre and sets its font size to 26.
		subtitlePlayer.GetUIText().transform.localPosition = new Vector3(0, -300, 0);
		subtitlePlayer.GetUIText().fontSize = 26;

		// Push UI skip button
		if (VelnotoGame.Get() != null && !onTestMode)
		{
			UIManager.Get().PushState<UIStateClearScreen>();
			uiState = UIManager.Get().PushState<UIStateCinematicVictory>();
			uiState.SetOnSkipCallback(OnSkipButton);
		}

		StartAudioAndSubtitles(race, victoryType);

		if(onPlayCallback != null)
		{
			onPlayCallback();
		}

		PlayMusic(race, victoryType);
		PlayAmbienceMusic(race, victoryType);
	}

	private void StartAudioAndSubtitles(RaceType race, VictoryType victoryType)
	{
		// Custom races get no subtitles and no narrator voice.
		if (race.isCustom)
		{
			subtitlePlayer.SetVisible(false);
			return;
		}

		// The voice waits until the first subtitle line's start time, or 1 second when there are
		// no lines.
		float firstSubtitleStartTime = 1f;
		if (subtitlePlayer != null && subtitlePlayer.GetSubtitleLines() != null)
		{
			var subtitleLine = subtitlePlayer.GetSubtitleLines().FirstOrDefault();
			if (subtitleLine != null)
			{
				firstSubtitleStartTime = subtitleLine.GetStartTime();
			}
		}

		// The type arrives upper-cased, so Military yields the narrator key
		// VICTORY_MILITARY_AUDIO.
		lastCoroutine = PlayNarratorAudio(race, victoryType.ToString().ToUpper(), firstSubtitleStartTime);
		this.StartCoroutine(lastCoroutine);
	}

	string ShieldRaceName(string filename)
	{
		var messageHandler = Client.Get();
		return messageHandler.ShieldResource(filename, true);
	}

	IEnumerator PlayNarratorAudio(RaceType race, string victoryType, float delay)
	{
		yield return new WaitForSeconds(delay);

		// Russian voice assets are looked up under a "Russian/" sub-path; every other language
		// uses the base path.
		string languageParameter = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" ? "Russian/" : string.Empty;
		string narratorAudioKey = "VICTORY_" + victoryType.ToUpper() + "_AUDIO";
		narratorVoiceAudioSourceConfig = AudioManager.Ref.Play(narratorAudioKey, null, false, race.filename, languageParameter);

		// If a SubtitlePlayer is attached, it is bound to the voice source and started with it.
		SubtitlePlayer subs = gameObject.GetComponent<SubtitlePlayer>();
		if (subs)
		{
			subs.audioRef = narratorVoiceAudioSourceConfig.Source;
			subs.Play();
		}
	}

	private void OnSkipButton()
	{
		this.End();
	}

	private void PlayMusic(RaceType race, VictoryType victoryType)
	{
		string musicKey = "VICTORY_{0}";
		// Military gives VICTORY_MILITARY; PlayAmbienceMusic adds _AMBIENCE to the same key.
		musicKey = string.Format(musicKey, victoryType.ToString().ToUpper());
		AudioManager.Ref.Play(musicKey, null, false, race.filename);
	}

	private void PlayAmbienceMusic(RaceType race, VictoryType victoryType)
	{
		string ambienceKey = "VICTORY_{0}_AMBIENCE";
		ambienceKey = string.Format(ambienceKey, victoryType.ToString().ToUpper());
		AudioManager.Ref.Play(ambienceKey, null, false, race.filename);
	}

	private void StopNarratorVoice()
	{
		if (narratorVoiceAudioSourceConfig != null)
		{
			narratorVoiceAudioSourceConfig.Stop();
		}
	}

	private void StopMusic()
	{
		AudioManager.Ref.StopChannel("Music", false);
	}

	private void StopAmbienceMusic()
	{
		AudioManager.Ref.StopChannel("Ambience", false);
	}

    public bool CanShowCinematic(MessageCinematicVictory messageCinematicVictory)
    {
		// Using the PlaceHolderFX prefab, is applicable to any race & victory type, in absence of well implemented per race/victory.
        if (this.useCinematicPlaceholderPrefab)
            return true;

        var majorCiv = Client.GetUniverse().GetObject(messageCinematicVictory.GetWinnerCivilizationID()) as MajorCivilization;
        return CinematicPrefabExists(majorCiv.race.filename.ToTitleCase(), messageCinematicVictory.GetVictoryType().ToString());
    }

    public override void Start()
    {
        base.Start();
    }

    public override void Update()
    {
        base.Update();

        // Accumulate time
        elapsedTime += Time.deltaTime;

        // Input is read before the finish check, so a key press on the last frame can still show
        // the skip button.
        CheckInput();

        // Finish animation
        if(elapsedTime >= cinematicDuration && !animationFinish)
        {
            FinishAnimation();
        }

        // Run SFX
        RunSFXDelayTimer();

        // Space toggles the subtitle timer display.
        if (Input.GetKeyDown(KeyCode.Space))
        {
            // Show/Hide timer
            this.ShowTimer(!showTimer);
            showTimer = !showTimer;
        }
    }

    private void RunSFXDelayTimer()
    {
        // At most one cue fires per frame, taken in list order. Two cues with delay 0.5 fire on
        // consecutive frames once 0.5 s has passed.
        var sfx = sfxList.FirstOrDefault(m => { return elapsedTime >= m.delay && !m.trigged; });
        if (sfx != null)
        {
            sfx.trigged = true;
            PlaySFX(sfx);
        }
    }

    private void PlaySFX(SFX sfx)
    {
        var config = AudioManager.Ref.Play(sfx.SFX_Key, null, false);
        if(config != null)
        {
            audioSourceList.Add(config);
        }
    }

    private void StopSFX()
    {
        // Only sources that are still playing are stopped; the list is cleared either way.
        foreach (AudioSourceConfig config in audioSourceList)
        {
            if (config != null && config.Source != null)
            {
                if (config.Source.isPlaying)
                {
                    config.Stop();
                }
            }
        }

        audioSourceList.Clear();
    }

    private void CheckInput()
    {
        if (VelnotoGame.Get() != null && !onTestMode)
        {
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2) || Input.anyKeyDown)
            {
                ShowSkipButtonUI();
            }
        }
    }

    public void ShowTimer(bool show)
    {
        if (subtitlePlayer != null && subtitlePlayer != null)
        {
            subtitlePlayer.ShowTimer(show);
        }
    }

    private void FinishAnimation()
    {
        animationFinish = true;

        if (animationFinishCallback != null)
        {
            animationFinishCallback();
        }

        this.StopAmbienceMusic();
        this.StopMusic();

        // In test mode the stage stays open after the animation ends.
        if (VelnotoGame.Get() != null && !onTestMode)
        {
            End();
        }
    }

    public override void End()
    {
        this.StopSFX();
       
        base.End();

        // Disables every AudioListener under the stage, inactive ones included.
        this.gameObject.GetComponentsInChildren<AudioListener>(true).ToList().ForEach(m =>
        {
            m.enabled = false;
        });

		if(narratorVoiceAudioSourceConfig != null && narratorVoiceAudioSourceConfig.Source.isPlaying)
		{
			narratorVoiceAudioSourceConfig.Stop();
		}

		this.StopAmbienceMusic();
		this.StopMusic();

        // The callback runs before CleanUp destroys the instance.
        if (stageEndCallback != null)
        {
            stageEndCallback();
        }

        this.CleanUp();

        if (GameStage.Ref != null)
        {
            // Only a real run pops the UI states, restores the camera and reports the screen
            // closed; test mode just pops the stage.
            if (!onTestMode)
            {
                UIManager.Get().PopState<UIStateCinematicVictory>(true);
                UIManager.Get().PopState<UIStateClearScreen>(true);
                GameStage.Ref.PopStage();
                GameStage.Ref.RestoreCamera();
                Client.Get().OnMessage(new MessageOnScreenClosed(Identifier));
            }
            else
            {
                GameStage.Ref.PopStage();
            }

            onTestMode = false;
        }
        else
        {
            onTestMode = false;
        }
    }

    public override void OnStageDestroyed()
    {
        // Base teardown runs only when a game instance exists.
        if (VelnotoGame.Get() != null)
        {
            base.OnStageDestroyed();
        }
    }
}
