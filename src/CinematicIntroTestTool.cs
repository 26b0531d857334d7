/*
 * Builds a test scene for previewing race intro cinematics. The user picks a major-civilization
 * race, a subtitle language, a voice language and whether subtitles show, then plays that race's
 * intro prefab. OnAwake saves the current time scale, languages and subtitle setting, and
 * OnCloseButton puts them back before quitting. OnStart loads the YAML data and sizes the buttons,
 * and OnStartGUI builds the widgets. The callbacks then find those widgets again by the names
 * passed to AddChild, so those names and the labels set on each widget must stay in step with the
 * lookups. Pause, UnPause and Play share two parallel lists of paused audio sources and their
 * playback times.
 */
using UnityEngine;
using DUI;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;


public class CinematicIntroTestTool: DUIScene
{

    /// <summary>
    /// All four dropdowns share this rect for their size; each one is then moved with MoveTo or
    /// SetPosition, so its zero origin is not where it ends up.
    /// </summary>
    private Rect buttonRect;
    private int dropDownHeightInButtons = 10;  
    float   buttonWidth = 80;
    float   buttonHeight = 30;

    private Rect playButtonRect;
    private float playButtonWidth = 100;
    private float playButtonHeight = 100;

    /// <summary>
    /// Set to 0.75 of the play button's size, 75 by 75 with the defaults, and also used by the
    /// refresh button.
    /// </summary>
    private Rect pauseButtonRect;

    /// <summary>
    /// Flipped by Pause and UnPause; the pause button and the P key both read it to decide which
    /// one to call.
    /// </summary>
    private bool                paused = false;
    private bool                showSubtitles;
    private bool                showTimer = true;
    /// <summary>
    /// Captured in OnAwake so UnPause can restore it after Pause sets the time scale to zero.
    /// </summary>
    private float               originalTimeScale;
    /// <summary>
    /// Kept in step with times: times[i] holds the playback position of pausedAudioSources[i] at
    /// the moment of pausing.
    /// </summary>
    private List<AudioSourceConfig> pausedAudioSources = new List<AudioSourceConfig>();
    private List<float> times = new List<float>();

    GUIStyle buttonStyle;

    RaceType raceTypeSelected;

    GameObject currentScene;
    /// <summary>
    /// The {0} placeholder receives the selected race's filename passed through Utils.ToTitleCase.
    /// </summary>
    private static string scenePrefabPath = "ContentPrefabs/Cinematics/Intros/{0} - CinematicIntro";

    /// <summary>
    /// These three values are read once in OnAwake and written back in OnCloseButton, so changes
    /// made with the tool do not outlast it.
    /// </summary>
    Language originalSubtitleLanguage;
    Language originalVoiceLanguage;
    bool originalShowSubtitles;

    protected override void OnAwake()
    {
        base.OnAwake();
        originalTimeScale = Time.timeScale;
        paused = false;
        originalSubtitleLanguage    = Localization.Get().GetCurrentSubtitleLanguage();
        originalVoiceLanguage       = Localization.Get().GetCurrentVoiceLanguage();
        SettingsGroup settings      = UserSettings.GetSettings(UserSettings.Type.Interface);
        originalShowSubtitles       = settings.GetBool("ShowSubtitles", false);
        showSubtitles               = originalShowSubtitles;
    }

    private void LoadYAMLS()
    {
        try
        {
            YamlHelper.LoadYamls( new List<string> {
                "GameplayData/Globals",
                "GameplayData/RaceTypes",
                "GameplayData/RaceTypesDLC",
                "GameplayData/Subtitles",
                "GameplayData/SubtitlesDLC"
            });
        }
        catch (System.Exception e)
        {
            // The exception is logged and not rethrown, so the scene still starts with whatever
            // data did load.
            Backend.Core.Client.LogException(e);
        }
    }

    private void ReLoadYAMLS()
    {
        try
        {
            // deactivate caching
            AssetManager.Get().UseCache = false;

            Localization.Get().Load();

            LinkTable.Get().Load();

            // Existing subtitle data is cleared before the same five files that LoadYAMLS reads
            // are loaded again, with asset caching off around the reload.
            SerializedData<CinematicSubtitles>.ClearCollections(null);

            YamlHelper.LoadYamls( new List<string> {
                "GameplayData/Globals",
                "GameplayData/RaceTypes",
                "GameplayData/RaceTypesDLC",
                "GameplayData/Subtitles",
                "GameplayData/SubtitlesDLC"
            });

            // reactivate the cache
            AssetManager.Get().UseCache = true;

        }
        catch (System.Exception e)
        {
            Backend.Core.Client.LogException(e);
        }

    }

    protected override void OnStart()
    {
        base.OnStart();

        // The race types and subtitles loaded here are what the race dropdown and the subtitle
        // player later read.
        LoadYAMLS();

        buttonRect      = new Rect(0, 0, buttonWidth, buttonHeight);
        playButtonRect  = new Rect(0, 0, playButtonWidth, playButtonHeight);
        pauseButtonRect = new Rect(0, 0, playButtonWidth * 0.75f, playButtonHeight * 0.75f);
    }

    protected override void OnStartGUI()
    {
        // Copied from GUI.skin, which Unity only exposes during GUI code, so the style is built
        // here and not in OnStart.
        buttonStyle = new GUIStyle(GUI.skin.button);

        #region Race Dropdown
        // Only races whose type is "MajorCivilization" are offered, and each one is labelled by
        // its filename.
        RaceType[] raceTypeTable        = SerializedData<RaceType>.ToArray().Where(m => m.type == "MajorCivilization").ToArray();
        string[] raceTypesNames         = raceTypeTable.Select(m => m.filename).ToArray();
        var ddRaceType                  = new DUIDropdown("Select Race", buttonRect, dropDownHeightInButtons, raceTypesNames, buttonStyle, "race", OnRaceSelected);
        ddRaceType.MoveTo(DUI.DUIScreenInfo.ScreenPoint.TOP_LEFT);  
        ddRaceType.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        ddRaceType.SetEnable(true);
        // Receives the same array the names came from, in the same order, so each button carries
        // the RaceType matching its label; OnRaceSelected reads it.
        ddRaceType.GetDUIScroll().SetUserDataToEachButtonChild(raceTypeTable);

        AddChild(ddRaceType, "raceDropdown");
        #endregion

        #region Subtitles Language Dropdown
        string[] subtitlesLanguages = Localization.Get().GetLanguageList().Select(m => m.NativeName).ToArray();
        var ddSubtitleLanguage      = new DUIDropdown("Subtitle Language", buttonRect, dropDownHeightInButtons, subtitlesLanguages, buttonStyle, "subtitleLanguage", OnLanguageButton);
        // Placed just right of the race dropdown; the voice and subtitle dropdowns chain the same
        // way, forming one row from the top left.
        ddSubtitleLanguage.SetPosition(ddRaceType.GetPosition() + new Vector2(ddRaceType.GetWidth(), 0));
        ddSubtitleLanguage.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        ddSubtitleLanguage.SetEnable(true);
        // Each button carries a Language object; OnLanguageButton tells this dropdown from the
        // voice one by the label "subtitleLanguage".
        ddSubtitleLanguage.GetDUIScroll().SetUserDataToEachButtonChild(Localization.Get().GetLanguageList().ToArray());

        AddChild(ddSubtitleLanguage, "subtitleLanguagesDropdown");
        #endregion

        #region Voice Language Dropdown
        string[] voiceLanguages     = Localization.Get().GetVoiceLanguageList().Select(m => m.NativeName).ToArray();
        var ddVoiceLanguage         = new DUIDropdown("Voice Language", buttonRect, dropDownHeightInButtons, voiceLanguages, buttonStyle, "voiceLanguage", OnLanguageButton);
        ddVoiceLanguage.SetPosition(ddSubtitleLanguage.GetPosition() + new Vector2(ddSubtitleLanguage.GetWidth(), 0));
        ddVoiceLanguage.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        ddVoiceLanguage.SetEnable(true);
        ddVoiceLanguage.GetDUIScroll().SetUserDataToEachButtonChild(Localization.Get().GetVoiceLanguageList().ToArray());

        AddChild(ddVoiceLanguage, "voiceLanguagesDropdown");

        #endregion

        #region Show Subtitles Dropdown

        string[] showSubtitlesOption    = new string[] { "Show Subtitles", "Hide Subtitles" };
        var ddShowSubtitles             = new DUIDropdown("Subtitles", buttonRect, dropDownHeightInButtons, showSubtitlesOption,
                                              buttonStyle, "showSubtitles", OnShowSubtitleButton);
        ddShowSubtitles.SetPosition(ddVoiceLanguage.GetPosition() + new Vector2(ddVoiceLanguage.GetWidth(), 0));
        ddShowSubtitles.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        ddShowSubtitles.SetEnable(true);

        // Parallel to the option texts: "Show Subtitles" carries "show" and "Hide Subtitles"
        // carries "hide", which OnShowSubtitleButton compares against.
        string[] showSubtitlesUserData  = new string[] { "show", "hide" };
        ddShowSubtitles.GetDUIScroll().SetUserDataToEachButtonChild(showSubtitlesUserData);

        AddChild(ddShowSubtitles, "showSubtitlesDropdown");

        #endregion

        #region Play Button
        var btnPlay = new DUIButton(
                                        playButtonRect,
                                        "Play",
                                        OnPlayButton,
                                        null
                                    );
        btnPlay.SetLabel("play");
        btnPlay.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);
        // Play stays disabled until CheckPlayStatus sees a selected race.
        btnPlay.SetEnable(false);
        btnPlay.SetGUIStyle(buttonStyle);
        AddChild(btnPlay, "playButton");
        btnPlay.ShowHoverAllways(true);

        #endregion

        #region Pause Button
        var btnPause    = new DUIButton(
                                            pauseButtonRect,
                                            "Pause",
                                            OnPauseButton,
                                            null
                                        );
        btnPause.SetLabel("pause");
        btnPause.MoveTo(DUIScreenInfo.ScreenPoint.BOTTOM_LEFT);
        btnPause.SetGUIStyle(buttonStyle);
        AddChild(btnPause, "pauseButton");
        btnPause.ShowHoverAllways(true);

        #endregion

        #region Close Button
        var btnClose = new DUIButton(
                                        playButtonRect,
                                        "Close",
                                        OnCloseButton,
                                        null
                                    );
        btnClose.SetLabel("close");
        btnClose.MoveTo(DUIScreenInfo.ScreenPoint.BOTTOM_RIGHT);
        btnClose.SetGUIStyle(buttonStyle);
        AddChild(btnClose, "closeButton");
        btnClose.ShowHoverAllways(true);

        #endregion

        #region refresh button

        var btnRefresh = new DUIButton(
                                        pauseButtonRect,
                                        "Refresh",
                                        OnRefreshButton,
                                        null
                                    );
        btnRefresh.SetLabel("refresh");
        btnRefresh.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);
        // Starts at the top right like Play, then is shifted down by Play's height (100 by
        // default) so the two do not overlap.
        btnRefresh.SetPosition(btnRefresh.GetPosition() + new Vector2(0, btnPlay.GetHeight()));
        btnRefresh.SetGUIStyle(buttonStyle);

        AddChild(btnRefresh, "refreshButton");
        btnRefresh.ShowHoverAllways(true);

        #endregion

    }

    private void OnLanguageButton(DUIButton button)
    {
        // Both language dropdowns share this callback and are told apart by the label given at
        // construction; a button without Language user data changes nothing.
        if (button.GetLabel() == "subtitleLanguage")
        {
            var language = button.GetUserData<Language>();
            if(language != null)
            {
                Localization.Get().ChangeSubtitleLanguage(language.ShortName);
            }
        }
        else if(button.GetLabel() == "voiceLanguage")
        {
            var language = button.GetUserData<Language>();
            if (language != null)
            {
                Localization.Get().ChangeVoiceLanguage(language.ShortName);
            }
        }
    }

    public void OnShowSubtitleButton(DUIButton button)
    {
        // Guards the cast, so a button whose user data is missing or not a string is ignored.
        if (button.GetUserData() != null && button.GetUserData().GetType() == typeof(string))
        {
            var show = (string)button.GetUserData();
            ShowSubtitles(show == "show");
        }
    }

    private void OnRaceSelected(DUIButton button)
    {
        // Null user data keeps the earlier selection, but the play button's state is still
        // refreshed.
        var raceType = button.GetUserData<RaceType>();
        if (raceType != null)
        {
            raceTypeSelected = raceType;
        }
        CheckPlayStatus();
    }

    private void CheckPlayStatus()
    {
        var btnPlay = GetChildByName<DUIButton>("playButton");
        bool isValid = raceTypeSelected != null;
        btnPlay.SetEnable(isValid);
        // Green hover marks Play as usable and red marks it as disabled.
        btnPlay.SetHoverColor(isValid ? Color.green : Color.red);
    }

    private void OnRefreshButton(DUIButton button)
    {
        ReLoadYAMLS();
    }

    private void OnPauseButton(DUIButton button)
    {
        if(!paused) { Pause(); }
        else { UnPause(); }
    }

    /// <summary>
    /// Freezes playback by setting the time scale to 0, recording and pausing every audio source
    /// under the AudioManager that is playing, and stopping all coroutines on Coroutine.Instance.
    /// </summary>
    private void Pause()
    {
        paused      = true;
        Time.timeScale   = 0f;
        times.Clear();
        pausedAudioSources.Clear();
        AudioSourceConfig[] configs = AudioManager.Ref.gameObject.GetComponentsInChildren<AudioSourceConfig>();

        // Only sources playing right now are kept, so a source that was already stopped is not
        // resumed later; for example, three sources with one playing give lists of one source and
        // one time.
        pausedAudioSources.AddRange(configs.Where(m => m.Source.isPlaying));
        times.AddRange(pausedAudioSources.Select(m => m.Source.time));

        for (int i = 0; i < pausedAudioSources.Count(); i++)
        {
            pausedAudioSources[i].Source.Pause();
            Coroutine.Instance.StopAllCoroutines();
        }

        var button = GetChildByName<DUIButton>("pauseButton");
        button.SetHoverColor(Color.red);
    }

    /// <summary>
    /// Restores the saved time scale, resumes each recorded source and puts it back at its recorded
    /// time. The lists are not cleared here; Play clears them.
    /// </summary>
    private void UnPause()
    {
        paused = false;
        Time.timeScale = originalTimeScale;

        for(int i = 0; i < pausedAudioSources.Count(); i++)
        {
            // Skips entries whose audio source has been destroyed since the pause.
            if (pausedAudioSources[i] != null)
            {
                pausedAudioSources[i].Source.UnPause();
                pausedAudioSources[i].Source.time = times[i];
            }
        }

        var button = GetChildByName<DUIButton>("pauseButton");
        button.SetHoverColor(Color.white);
    }

    private void OnPlayButton(DUIButton button)
    {
        // Play calls UnPause again itself; this first call restores the time scale and resumes any
        // paused audio before the new cinematic starts.
        UnPause();
        Play(raceTypeSelected);
    }

    /// <summary>
    /// Clears the race selection and disables Play; the time scale is left as it is.
    /// </summary>
    private void Reset()
    {
        paused              = false;
        raceTypeSelected    = null;
        var btnPlay         = GetChildByName<DUIButton>("playButton");
        btnPlay.SetEnable(false);
        btnPlay.SetHoverColor(Color.red);
    }

    private void OnCloseButton(DUIButton button)
    {
        Reset();

        Localization.Get().ChangeSubtitleLanguage(originalSubtitleLanguage.ShortName);
        Localization.Get().ChangeVoiceLanguage(originalVoiceLanguage.ShortName);

        var settings      = UserSettings.GetSettings(UserSettings.Type.Interface);
        settings.Set("ShowSubtitles", originalShowSubtitles);
        // Saved before Application.Quit so the restored setting persists.
        UserSettings.Save();


        Application.Quit();
    }

    public override void UpdateScene()
    {
        base.UpdateScene();

        if (Input.GetKeyDown(KeyCode.P))
        {
            if (paused) { UnPause(); }
            else        { Pause(); }
        }

        if (Input.GetKeyDown(KeyCode.Q))
        {
            // ShowSubtitles gets the toggled value before the field itself is flipped.
            ShowSubtitles(!showSubtitles);
            showSubtitles = !showSubtitles;
        }

        if (Input.GetKeyDown(KeyCode.Space))
        {
            // Same order as the Q key: the new value is applied first, then the field is flipped.
            ShowTimer(!showTimer);
            showTimer = !showTimer;
        }
    }

    /// <summary>
    /// Starts the selected race's intro. It switches off this object's Camera and AudioListener and
    /// stops all channel audio and any paused sources. It then replaces the current cinematic
    /// instance with a fresh one from the prefab and wires up its subtitles and end event.
    /// </summary>
    private void Play(RaceType raceTypeSelected)
    {
        UnPause();

        gameObject.GetComponent<Camera>().enabled   = false;
        gameObject.GetComponent<AudioListener>().enabled = false;

        string path                             = StringEnrichment.Format(scenePrefabPath, Utils.ToTitleCase(raceTypeSelected.filename));
        var prefab                              = AssetManager.Get().Resource<GameObject>(path);

        var audioConfigs = AudioManager.Ref.gameObject.GetComponentsInChildren<ChannelSourceConfig>();
        // Previously paused sources are stopped and both parallel lists cleared, so a later
        // UnPause does not resume audio from an earlier run.
        for (int i = 0; i < audioConfigs.Count(); i++) { audioConfigs[i].Stop(true); }
        for(int i = 0; i < pausedAudioSources.Count(); i++) { pausedAudioSources[i].Stop(); }

        times.Clear();
        pausedAudioSources.Clear();

        // An earlier cinematic instance is destroyed before the new one is created, so only one
        // runs at a time.
        if (currentScene != null) { Destroy(currentScene); currentScene = null; }
        currentScene = GameObject.Instantiate(prefab);
        // Takes the first CinematicPlaylist found; its GameObject must also carry a
        // CinematicSubtitlePlayer and have a child Canvas named "Canvas".
        var cinematicPlaylist = currentScene.GetComponentsInChildren<CinematicPlaylist>().FirstOrDefault();
        var cinematicSubtitlePlayer = cinematicPlaylist.gameObject.GetComponent<CinematicSubtitlePlayer>();

        var canvas = cinematicPlaylist.gameObject.transform.GetComponentsInChildren<Canvas>().FirstOrDefault(m => m.gameObject.name == "Canvas");

        // Subtitles use the race filename, "intro" and the subtitle language current at this
        // moment, so a language change takes effect on the next Play.
        cinematicSubtitlePlayer.Init(raceTypeSelected.filename, "intro", Localization.Get().GetCurrentSubtitleLanguage(), canvas);

        // Subscribed on each new instance, so CinematicIntroEnded re-enables the camera and
        // listener when that cinematic finishes.
        cinematicPlaylist.CinematicEnd += CinematicIntroEnded;

    }

    /// <summary>
    /// Saves the subtitle setting and applies it to the current cinematic's subtitle player;
    /// passing true to GetComponentsInChildren also finds a player on an inactive object. It also
    /// sets showTimer to the same value.
    /// </summary>
    public void ShowSubtitles(bool show)
    {
        showTimer = show;
        SettingsGroup settings      = UserSettings.GetSettings(UserSettings.Type.Interface);
        settings.Set("ShowSubtitles", show);
        UserSettings.Save();
        if (currentScene!=null)
        {
            CinematicSubtitlePlayer subtitlePlayer = currentScene.GetComponentsInChildren<CinematicSubtitlePlayer>(true).FirstOrDefault();
            if (subtitlePlayer!=null)
            {
                subtitlePlayer.SetVisible(show);
            }
        }
    }

    public void ShowTimer(bool show)
    {
        if (currentScene!=null)
        {
            CinematicSubtitlePlayer subtitlePlayer = currentScene.GetComponentsInChildren<CinematicSubtitlePlayer>(true).FirstOrDefault();
            if (subtitlePlayer!=null)
            {
                subtitlePlayer.ShowTimer(show);
            }
        }
    }

    /// <summary>
    /// Undoes Play's camera and listener change and destroys the finished cinematic instance.
    /// </summary>
    public void CinematicIntroEnded()
    {
        gameObject.GetComponent<Camera>().enabled           = true;
        gameObject.GetComponent<AudioListener>().enabled    = true;

        if (currentScene != null)
        {
            GameObject.Destroy(currentScene);
            currentScene = null;
        }
    }

}
