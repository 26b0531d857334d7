/*
 * Plays an intro cinematic as a chain of Animation takes, one per step, each paired by index with
 * a camera post-effect and an optional object in deactive. Awake resolves the language, derives
 * the race name used for audio and subtitle files, and swaps in a CinematicSubtitlePlayer. Play
 * enables the first pair and sets state to VideoInit. From then on, Update drives the state
 * machine None → VideoInit → VideoPlay → End, and CheckPlaying advances takes as each one stops.
 * Either the final take ending or ForceSkipCinematic pops the cinematic UI state, stops tracked
 * audio, raises CinematicEnd and shows the cursor again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Core;
using UnityEngine;

public class CinematicPlaylist : Stage
{
#region PUBLIC

    /// <summary>
    /// When true, Start calls Play itself; otherwise another caller must call Play before the
    /// cinematic starts.
    /// </summary>
    public bool standAlonePlay;

    /// <summary>
    /// takes, vfx and deactive are read by the same index, so vfx must be at least as long as
    /// takes, and a non-empty deactive at least as long as vfx.
    /// </summary>
    public Animation[] takes;
    public CustomCameraPostFX[] vfx;

    public GameObject[] deactive;

    public int currentTake;
    private CutState state;
    private UIStateCinematic uiStateCinematic;
    private CinematicSubtitlePlayer cinematicSubtitlePlayer;
    private UnityEngine.Coroutine narratorCoroutine;
    /// <summary>
    /// The order of this table matches the CinematicLanguage values 0–11, so an index into it
    /// converts directly to the enum and back.
    /// </summary>
    private static string[] languages = new string[] { "English", "Russian", "German", "French", "Polish", "Czech", "Turkish", "Spanish (Spain)", "Spanish (Latin America)", "Portuguese (Brazil)", "Korean", "Japanese" };
    
    public CutState State
    {
        get
        {
            return state;
        }
    }
    [Serializable]
    public enum CinematicLanguage
    {
        ENGLISH = 0,
        RUSSIAN = 1,
        GERMAN = 2,
        FRENCH = 3,
        POLISH = 4,
        CZECH = 5,
        TURKISH = 6,
        SPANISH_SPAIN = 7,
        SPANISH_LATOIN_AMERICA = 8,
        PORTUGUESE_BRAZIL = 9,
        KOREAN = 10,
        JAPANESE = 11
    }
    public enum CutState
    {
        None,
        VideoInit, VideoPlay,
        End
    }
    public CinematicLanguage language;

    public void ChangeLanguage(Language newLanguage)
    {
        // The last matching position in the languages table becomes the enum value; on no match
        // (-1) the current language is kept.
        int languageIndex = System.Array.LastIndexOf(CinematicPlaylist.languages, newLanguage);
        if (languageIndex != -1)
        {
            language = (CinematicLanguage)languageIndex;
        }
    }
    public delegate void OnCinematicEnd();
    public event OnCinematicEnd CinematicEnd;
#endregion

#region PRIVATE

    private const float maxMousePointerPositionDelta = 4f;

    public float skipButtonPosYFactor = 0.8f;

    private Vector3 lastMousePointPosition = Vector3.zero;
    private float timeToHideCursor = 1.0f;
    private float mouseTimmer;

    private bool checkMouseInput;

    public float sfxDelay = 1.00f;
    private float elapsedTime;
    private bool sfxPlayed;
    private string raceFileName = string.Empty;

    private List<AudioSourceConfig> audioSources = new List<AudioSourceConfig>();
    #endregion

    void Awake()
    {
        if (VelnotoGame.Get() != null)
            ChangeLanguage(Localization.Get().GetCurrentLanguage());
        else
        {
            // Set the language for Skip-Intro, etc, even before the VelnotoGame prefab is instantiated.
            string languageString = languages[(int)language];
            // Looks up the entry whose Name equals the inspector-chosen language's table string,
            // then switches localization to its short name.
            string languageShort = Localization.Get().GetLanguageList().LastOrDefault(m => m.Name == languageString).ShortName;
            Localization.Get().ChangeLanguage(languageShort);
            ChangeLanguage(Localization.Get().GetCurrentLanguage());
        }
        
        // The cursor starts hidden; CheckMouseInput shows it again only on mouse movement or
        // clicks.
        UnityEngine.Cursor.visible = false;

        lastMousePointPosition = Input.mousePosition;

        checkMouseInput = true;

        if (VelnotoGame.Get() == null)
        {
            if (takes[0] != null)
            {
                // Without a running game, the race comes from the first take's name up to its
                // first underscore, e.g. "TriE_01" gives "TriE", mapped below to "Trilarian" and
                // then upper-cased to "TRILARIAN". The name must contain an underscore, or Remove
                // is given -1 and throws.
                raceFileName = takes[0].name.Remove(takes[0].name.IndexOf("_"));

                if (raceFileName == "Sillicoid") raceFileName = "Silicoid";
                if (raceFileName == "GnoE") raceFileName = "Gnolam";
                if (raceFileName == "EleE") raceFileName = "Elerian";
                if (raceFileName == "TriE") raceFileName = "Trilarian";

                raceFileName = raceFileName.ToUpper();
            }
        }
        else
        {
            Backend.Civilizations.RaceType raceType = (Client.GetUniverse().GetRaceByKey(Client.GetLocalPlayer().raceKey));
            raceFileName = Client.Get().ShieldResource(raceType.filename, true);
        }
        // The plain SubtitlePlayer is disabled so that only the cinematic subtitle player added
        // next drives the intro subtitles.
        SubtitlePlayer subtitlePlayer = gameObject.GetComponent<SubtitlePlayer>();
        if (subtitlePlayer != null)
            subtitlePlayer.enabled = false;
        this.cinematicSubtitlePlayer = this.gameObject.AddComponent<CinematicSubtitlePlayer>();
        Canvas canvas = this.gameObject.transform.GetComponentsInChildren<Canvas>().FirstOrDefault(m => m.gameObject.name == "Canvas");
        cinematicSubtitlePlayer.Init(raceFileName, "intro", Localization.Get().GetCurrentSubtitleLanguage(), canvas);
        // Custom races get no subtitles: both the player and its canvas are hidden, and
        // StartAudioAndSubtitles returns early for them too.
        if (this.IsCustomRace() && this.cinematicSubtitlePlayer != null)
        {
            this.cinematicSubtitlePlayer.SetVisible(false);
            canvas.gameObject.SetActive(false);
        }
    }

    public override void Start()
    {
        base.Start();
        
        state = CutState.None;
        if (standAlonePlay)
        {
            Play();
        }
    }

    private void PlayAudio(string audioKey, params object[] parameters)
    {
        // Every started source is kept in audioSources so StopCinematicAudioSources can stop it
        // when the cinematic ends or is skipped.
        AudioSourceConfig audioSourceConfig = AudioManager.Ref.Play(audioKey, null, false, parameters);

        if (audioSourceConfig != null)
        {
            audioSources.Add(audioSourceConfig);
        }
    }

    public void Play()
    {
        // All pairs are switched off before the first is switched on, so only take 0's effect and
        // object are active.
        for (int i = 0; i < vfx.Length; i++)
        {
            vfx[i].gameObject.SetActive(false);
            if (deactive != null && deactive.Length > 0)
                deactive[i].gameObject.SetActive(false);
        }
        vfx[0].gameObject.SetActive(true);

        if (deactive != null && deactive.Length > 0)
            deactive[0].gameObject.SetActive(true);
          
        // Resets the first effect before Update's VideoInit branch starts take 0.
        vfx[0].Reset();

        state = CutState.VideoInit;

        elapsedTime = 0.0f;

        PlayAudio("MUSIC_INTRO");
        PlayAudio("INTRO_AMBIENCE");
    }

    /// <summary>
    /// Each frame runs the state step, then the back-button check, cursor handling and the one-shot
    /// ship sound delay.
    /// </summary>
    public override void Update()
    {
        // Uses Unity's object test, so a missing or destroyed effect for the current take stops
        // the whole frame's processing.
        if (!vfx[currentTake])
        {
            UnityEngine.Debug.LogWarning("Not set vfx script!!! ...do nothing");
            return;
        }
        switch (state)
        {
            case CutState.VideoInit:
                takes[currentTake].Play();

                // Narration is started only when entering take 0, so later takes do not restart
                // it.
                if(currentTake == 0)
                    StartAudioAndSubtitles();

                state = CutState.VideoPlay;

                if (UIManager.Get() != null)
                {
                    uiStateCinematic = UIManager.Get().PushState<UIStateCinematic>(this);
                }
                break;
            case CutState.VideoPlay:
                {
                    state = CheckPlaying();
                    break;
                }
        }

        {
            // Any key other than Escape reveals the back button while the cinematic UI state
            // exists.
            if (uiStateCinematic != null && GameInput.Get() != null && !GameInput.Get().GetKey(KeyCode.Escape) && GameInput.Get().IsAnyKeyPressed())
            {
                uiStateCinematic.ShowBackButton();
            }
        }
        
        if(checkMouseInput)
        CheckMouseInput();

        // elapsedTime advances every frame in every state and is reset only by Play; once it
        // reaches sfxDelay the ship sound plays once, with the lower-cased race name as its
        // parameter.
        elapsedTime += Time.deltaTime;

        if (elapsedTime >= sfxDelay)
        {
            if (!sfxPlayed)
            {
                PlayAudio("INTRO_SHIP", raceFileName.ToLower());
                elapsedTime = 0.0f;
                sfxPlayed = true;
            }
        }
    }

    /// <summary>
    /// Delays the narrator by the first subtitle line's start time, e.g. a first line starting at
    /// 2.5 waits 2.5 seconds; with no lines the delay is 0.
    /// </summary>
    private void StartAudioAndSubtitles()
    {
        if (this.IsCustomRace()) return;
        if (this.cinematicSubtitlePlayer.GetSubtitleLines() != null)
        {
            CinematicSubtitles.SubtitleLine firstLine = this.cinematicSubtitlePlayer.GetSubtitleLines().FirstOrDefault();
            float delayForFirstLineThis = 0.0f;
            if (firstLine != null)
                delayForFirstLineThis = firstLine.GetStartTime();
            narratorCoroutine = StartCoroutine(this.PlayNarratorAudio(delayForFirstLineThis));
        }
    }
    
    private IEnumerator PlayNarratorAudio(float delay)
    {
        yield return new WaitForSeconds(delay);

        // Only a Russian voice language adds the "Russian/" path segment; every other language
        // passes an empty segment.
        string languagePath = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" ? "Russian/" : string.Empty;

        var sourceConfig = AudioManager.Ref.Play("CINEMATIC_AUDIO", null, false, Utils.ToTitleCase(raceFileName), languagePath);
        SubtitlePlayer subs = GetComponent<SubtitlePlayer>();
        if (subs)
        {
            // The returned source is handed to a SubtitlePlayer, if present, so it can follow the
            // narrator audio.
            subs.audioRef = sourceConfig.Source;
            subs.Play();
        }
    }

    private void StopCinematicChannels()
    {
        AudioManager.Ref.StopChannel("VO");
    }

    private void StopCinematicAudioSources()
    {
        for (int i = 0; i < audioSources.Count; i++)
        {
            if (audioSources[i] != null)
            {
                audioSources[i].Stop();
            }
        }

        // Clearing the list after stopping keeps a later stop from reaching sources that were
        // already stopped.
        audioSources.Clear();
    }
    
    /// <summary>
    /// Ends the cinematic at once: the narrator coroutine is cancelled before it can start audio,
    /// all effects are hidden, CinematicEnd is raised, and state becomes End so Update no longer
    /// steps takes.
    /// </summary>
    public void ForceSkipCinematic()
    {
        UIManager.Get().PopState(uiStateCinematic);
        if (narratorCoroutine != null) StopCoroutine(narratorCoroutine);
        for (int i = 0; i < vfx.Length; i++)
        {
            vfx[i].gameObject.SetActive(false);
        }
        if (CinematicEnd != null) CinematicEnd();
        state = CutState.End;
        UnityEngine.Cursor.visible = true;
        checkMouseInput = false;

        StopCinematicChannels();
        StopCinematicAudioSources();
    }

    /// <summary>
    /// Polls the current take; while it is playing, the state stays VideoPlay. With three takes,
    /// index 0 moves to 1, then to 2, and the end sequence runs when take 2 stops.
    /// </summary>
    private CutState CheckPlaying()
    {
        {
            if (!takes[currentTake].isPlaying)
            {
                if (currentTake < takes.Length - 1)
                {
                    vfx[currentTake].gameObject.SetActive(false);

                    if (deactive != null && deactive.Length > 0)
                        deactive[currentTake].gameObject.SetActive(false);

                    // The outgoing pair is disabled before the index advances, and the new pair is
                    // enabled, reset and played in the same frame.
                    currentTake++;

                    vfx[currentTake].gameObject.SetActive(true);

                    if (deactive != null && deactive.Length > 0)
                        deactive[currentTake].gameObject.SetActive(true);

                    vfx[currentTake].Reset();

                    takes[currentTake].Play();
                }
                else
                {
                    if (UIManager.Get() != null)
                    {
                        UIManager.Get().PopState(uiStateCinematic);
                    }
                    
                    StopCinematicChannels();
                    StopCinematicAudioSources();

                    if (CinematicEnd != null) CinematicEnd();

                    // Only the last pair is switched off here, because earlier ones were already
                    // disabled as the chain advanced.
                    vfx[vfx.Length - 1].gameObject.SetActive(false);
                    
                    if (deactive != null && deactive.Length > 0)
                        deactive[vfx.Length - 1].gameObject.SetActive(false);

                    state = CutState.End;
                    UnityEngine.Cursor.visible = true;
                    checkMouseInput = false;
                }
            }
            return state;
        }
    }

    /// <summary>
    /// While the cursor is hidden, any movement resets the idle timer, and a move above 4 pixels in
    /// one frame or any mouse button press shows it. While it is visible, movement is not tracked,
    /// so the cursor hides again about timeToHideCursor (1 s) after it was shown, even if the mouse
    /// keeps moving.
    /// </summary>
    private void CheckMouseInput()
    {
        mouseTimmer += Time.deltaTime;

        if (UnityEngine.Cursor.visible == false)
        {
            float mouseMovingDeltaMagnitude = (Input.mousePosition - lastMousePointPosition).magnitude;

            if (mouseMovingDeltaMagnitude > 0)
            {
                mouseTimmer = 0;
            }

            if (mouseMovingDeltaMagnitude > maxMousePointerPositionDelta)
            {
                UnityEngine.Cursor.visible = true;
            }

            lastMousePointPosition = Input.mousePosition;

            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
            {
                mouseTimmer = 0;
                UnityEngine.Cursor.visible = true;
            }
        }
        else
        {
            if (mouseTimmer >= this.timeToHideCursor)
            {
                // The position is stored at hide time so the next hidden-state delta measures
                // movement from that point.
                lastMousePointPosition = Input.mousePosition;
                UnityEngine.Cursor.visible = false;
            }
        }
    }

    /// <summary>
    /// Returns false when there is no client or universe, such as when the cinematic runs before
    /// the game is created.
    /// </summary>
    private bool IsCustomRace()
    {
        if (Client.Get() != null && Client.GetUniverse() != null)
        {
            return Client.GetUniverse().GetLocalPlayerCivilization().race.isCustom;
        }

        return false;
    }
}
