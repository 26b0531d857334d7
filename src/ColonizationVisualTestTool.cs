/*
 * Runs a standalone test scene for colonization cinematics: the user picks a major-civilization
 * race and a biome, then plays the event in the StageColonizationView on the same GameObject. The
 * scene can also switch subtitle and voice languages, toggle subtitles and their timer, pause time
 * and audio, and reload the YAML data without restarting. Dropdowns and the Play button report
 * through OnSelectOption, and CheckPlayStatus keeps Play disabled until both a race and a biome
 * are chosen. The languages and subtitle setting found at startup are captured in OnAwake and
 * written back when Close is pressed.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using QiHe.Yaml;

using Backend;
using Backend.Civilizations;
using Backend.Galaxy;

using DUI;

using Is = System;

public class ColonizationVisualTestTool : DUIScene
{
    Camera cameraHelper;

    Rect buttonRect;
    Rect playButtonRect;
    Rect pauseButtonRect;

    public float timeToPlayShipSFX = 5f;

    int dropDownHeightInButtons = 10;

    float buttonWidth = 80f;
    float buttonHeight = 30f;
    float playButtonWidth = 100f;
    float playButtonHeight = 100f;

    GUIStyle buttonStyle;
    RaceType selectedRace;
    PlanetBiomeType selectedBiome;
    DUIButton playButton;
    StageColonizationView colonizationView;
    GenericSubtitlePlayer subtitlePlayer;
    List<PlanetBiomeType> biomesTest;
    bool paused;
    bool showSubtitles;
    bool showTimer = true;
    float originalTimeScale;
    /// <summary>
    /// These are parallel lists filled by Pause: times[i] holds the playback position of
    /// pausedAudioSources[i], so both are cleared and filled together.
    /// </summary>
    List<AudioSourceConfig> pausedAudioSources = new List<AudioSourceConfig>();
    List<float> times = new List<float>();
    Language originalSubtitleLanguage;
    Language originalVoiceLanguage;
    bool originalShowSubtitles;

    /// <summary>
    /// Static, so the YAML files are loaded only once per process, even when this scene is created
    /// again.
    /// </summary>
    static bool biomeYaml = false;
    /// <summary>
    /// Records the original time scale, languages and subtitle setting before any control can
    /// change them. Close restores the languages and setting, and UnPause restores the time scale.
    /// The timer starts visible only when subtitles were on.
    /// </summary>
    protected override void OnAwake(){
        originalTimeScale = Time.timeScale;
        paused = false;
        originalSubtitleLanguage = Localization.Get().GetCurrentSubtitleLanguage();
        originalVoiceLanguage = Localization.Get().GetCurrentVoiceLanguage();

        SettingsGroup gameSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
        originalShowSubtitles = gameSettings.GetBool("ShowSubtitles", false);
        showSubtitles = originalShowSubtitles;
        showTimer = showSubtitles;
    }

    protected override void OnStart()
    {
        buttonRect = new Rect(0, 0f, buttonWidth, buttonHeight);
        playButtonRect = new Rect(0, 0f, playButtonWidth, playButtonHeight);
        pauseButtonRect = new Rect(0, 0f, playButtonWidth * 0.75f, playButtonHeight * 0.75f);
        colonizationView = gameObject.GetComponent<StageColonizationView>();
    }

    protected override void OnStartGUI()
    {
        // Adds a grey fallback camera only when the scene has no main camera. OnPlayButton turns
        // it off before launching.
        if (Camera.main == null)
        {
            cameraHelper = gameObject.AddComponent<Camera>();
            cameraHelper.clearFlags = CameraClearFlags.SolidColor;
            cameraHelper.backgroundColor = Color.grey;
        }

        if (!biomeYaml)
        {
            biomeYaml = true;
            YamlHelper.LoadYamls(new List<string>(){
                "GameplayData/RaceTypes",
                "GameplayData/RaceTypesDLC",
                "GameplayData/PlanetData/PlanetBiomeTypes",
                "GameplayData/Subtitles",
                "GameplayData/SubtitlesDLC"
            });
        }

        buttonStyle = new GUIStyle(GUI.skin.button);

        // Only major civilizations are offered. Each RaceType is attached as user data to its
        // option, so OnSelectOption gets the race object directly.
        RaceType[] races = SerializedData<RaceType>.ToArray().Where(m => m.type == "MajorCivilization").ToArray();
        DUIDropdown raceDropdown = new DUIDropdown("Select Race", buttonRect, dropDownHeightInButtons, races.Select(m => m.Name).ToArray(), buttonStyle, "race", OnSelectOption);
        raceDropdown.MoveTo(DUIScreenInfo.ScreenPoint.TOP_LEFT);
        raceDropdown.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        raceDropdown.SetEnable(true);
        raceDropdown.SetResizeWhenOver(true);
        raceDropdown.GetDUIScroll().SetUserDataToEachButtonChild(races);
        AddChild(raceDropdown, "raceDropdown");

        // Only biomes with a cinematic are offered, and a synthetic Orion entry with just a name
        // and cinematic is appended. Display names lose the prefix and are lowercased, so
        // PLANET_BIOME_TYPE_ORION becomes orion, and OnSelectOption matches back on these names.
        biomesTest = PlanetBiomeType.ToArray().Where(m => !string.IsNullOrEmpty(m.cinematic)).Distinct().ToList();
        PlanetBiomeType orion = new PlanetBiomeType();
        orion.name = "PLANET_BIOME_TYPE_ORION";
        orion.cinematic = "Orion";
        biomesTest.Add(orion);
        string[] biomesNames = biomesTest.Select(m => m.name).ToArray();
        for(int i = 0; i < biomesNames.Length; i++) 
        {
            biomesNames[i] = biomesNames[i].Replace("PLANET_BIOME_TYPE_", string.Empty);
            biomesNames[i] = biomesNames[i].ToLower();
        }
        DUIDropdown biomes = new DUIDropdown("Select Biome", buttonRect, dropDownHeightInButtons, biomesNames, buttonStyle, "biome", OnSelectOption); 
        // Each dropdown is placed to the right of the previous one by adding its width. The top
        // row therefore runs race, biome, subtitle language, voice language, subtitles.
        biomes.SetPosition(raceDropdown.GetPosition() + new Vector2(raceDropdown.GetWidth(), 0));
        biomes.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        biomes.SetEnable(true);
        biomes.SetResizeWhenOver(true);
        AddChild(biomes, "biomesDropdown");

        // Play starts disabled, and its label "play" routes presses through OnSelectOption to
        // OnPlayButton.
        playButton = new DUIButton(playButtonRect, "Play Event", OnSelectOption);
        playButton.SetLabel("play");
        playButton.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);
        playButton.SetEnable(false);
        playButton.SetGUIStyle(buttonStyle);
        AddChild(playButton, "playButton");
        playButton.ShowHoverAllways(true);

        string[] languageNames = Localization.Get().GetLanguageList().Select(m => m.Name).ToArray();
        DUIDropdown subtitleLanguageSelection = new DUIDropdown("Subtitle Language", buttonRect, dropDownHeightInButtons, languageNames, buttonStyle, "subtitleLanguage", OnSelectOption);
        subtitleLanguageSelection.SetPosition(biomes.GetPosition() + new Vector2(biomes.GetWidth(), 0));
        subtitleLanguageSelection.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        subtitleLanguageSelection.SetEnable(true);
        // Language objects are attached as user data in the same order as the names, so the chosen
        // option yields its Language.
        subtitleLanguageSelection.GetDUIScroll().SetUserDataToEachButtonChild(Localization.Get().GetLanguageList().ToArray());
        AddChild(subtitleLanguageSelection, "subtitleLanguageDropdown");

        string[] voiceLanguageNames = Localization.Get().GetVoiceLanguageList().Select(m => m.Name).ToArray();
        DUIDropdown voiceLanguageSelection = new DUIDropdown("Voice Language", buttonRect, dropDownHeightInButtons, voiceLanguageNames, buttonStyle, "voiceLanguage", OnSelectOption);
        voiceLanguageSelection.SetPosition(subtitleLanguageSelection.GetPosition() + new Vector2(subtitleLanguageSelection.GetWidth(), 0));
        voiceLanguageSelection.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        voiceLanguageSelection.SetEnable(true);
        voiceLanguageSelection.GetDUIScroll().SetUserDataToEachButtonChild(Localization.Get().GetVoiceLanguageList().ToArray());
        AddChild(voiceLanguageSelection, "voiceLanguageDropdown");

        string[] showSubtitleLabels = {"Show Subtitles", "Hide Subtitles"};
        DUIDropdown subtitlesVisibility = new DUIDropdown("Subtitles", buttonRect, dropDownHeightInButtons, showSubtitleLabels, buttonStyle, "showSubtitles", OnShowSubtitleButton);
        subtitlesVisibility.SetPosition(voiceLanguageSelection.GetPosition() + new Vector2(voiceLanguageSelection.GetWidth(), 0));
        subtitlesVisibility.SetDropdownType(DUIDropdown.DropdownType.CLICK);
        subtitlesVisibility.SetEnable(true);
        string[] showSubtitlesOptions = {"show", "hide"};
        subtitlesVisibility.GetDUIScroll().SetUserDataToEachButtonChild(showSubtitlesOptions);
        AddChild(subtitlesVisibility, "showSubtitlesDropdown");

        DUIButton pauseButton = new DUIButton(pauseButtonRect, "Pause", OnPauseButton);
        pauseButton.SetLabel("pause");
        pauseButton.MoveTo(DUIScreenInfo.ScreenPoint.BOTTOM_LEFT);
        pauseButton.SetGUIStyle(buttonStyle);
        AddChild(pauseButton, "pauseButton");
        pauseButton.ShowHoverAllways(true);

        DUIButton closeButton = new DUIButton(playButtonRect, "Close", OnCloseButton);
        closeButton.SetLabel("close");
        closeButton.MoveTo(DUIScreenInfo.ScreenPoint.BOTTOM_RIGHT);
        closeButton.SetGUIStyle(buttonStyle);
        AddChild(closeButton, "closeButton");
        closeButton.ShowHoverAllways(true);

        DUIButton refreshButton = new DUIButton(pauseButtonRect, "Refresh", OnRefreshButton);
        refreshButton.SetLabel("refresh");
        refreshButton.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);
        // Refresh sits at the top right like Play, shifted down by Play's height so it lands
        // directly beneath it.
        refreshButton.SetPosition(refreshButton.GetPosition() + new Vector2(0, playButton.GetHeight()));
        refreshButton.SetGUIStyle(buttonStyle);
        AddChild(refreshButton, "refreshButton");
        refreshButton.ShowHoverAllways(true);
    }

    /// <summary>
    /// Turns off the asset cache so localization, links and the YAML files are read anew. Subtitle
    /// entries are cleared first so the reload starts from an empty set, and the cache is then
    /// turned back on. If any step throws, the exception is logged and the cache stays off.
    /// </summary>
    private void ReLoadYAMLS()
    {
        try
        {
            AssetManager.Get().UseCache = false;
            Localization.Get().Load();
            LinkTable.Get().Load();
            SerializedData<CinematicSubtitles>.ClearCollections();
            YamlHelper.LoadYamls(new List<string>(){
                    "GameplayData/RaceTypes",
                    "GameplayData/RaceTypesDLC",
                    "GameplayData/PlanetData/PlanetBiomeTypes",
                    "GameplayData/Subtitles",
                    "GameplayData/SubtitlesDLC"
                });

            AssetManager.Get().UseCache = true;
        } 
        catch(Is.Exception exc)
        {
            Debug.LogException(exc);
        }
    }

    private void OnRefreshButton(DUIButton button)
    {
        ReLoadYAMLS();
    }

    private void OnSelectOption(DUIButton button)
    {
        string title = button.GetTitle();
        // Dispatches on the button's label, which names the control the press came from. Every
        // press ends in CheckPlayStatus.
        switch(button.GetLabel())
        {
            case "race":
                if(button.GetUserData<RaceType>() != null)
                {
                    RaceType race = button.GetUserData<RaceType>();
                    selectedRace = race;
                }
                break;
            case "biome":
                // Looks for the clicked option's title as a substring of each lowercased biome
                // name and takes the first hit, or null when none matches. For example, "orion"
                // finds PLANET_BIOME_TYPE_ORION.
                selectedBiome = biomesTest.Where(m => m.name.ToLower().Contains(button.GetTitle())).FirstOrDefault();
                break;
            case "play":
                OnPlayButton();
                break;
            case "subtitleLanguage":
                Language subtitleLanguage = button.GetUserData<Language>();
                if(subtitleLanguage != null)
                {
                    ChangeSubtitleLanguage(subtitleLanguage);
                }
                break;
            case "voiceLanguage":
                Language voiceLanguage = button.GetUserData<Language>();
                if(voiceLanguage != null)
                {
                    ChangeVoiceLanguage(voiceLanguage);
                }
                break;
        }
        CheckPlayStatus();
    }

    private void ChangeSubtitleLanguage(Language newSubtitleLanguage)
    {
        Localization.Get().ChangeSubtitleLanguage(newSubtitleLanguage.ShortName);
    }

    private void ChangeVoiceLanguage(Language newVoiceLanguage)
    {
        Localization.Get().ChangeVoiceLanguage(newVoiceLanguage.ShortName);
    }

    public override void UpdateScene()
    {
        // The base call also toggles UI visibility on Space, so one Space press hides or shows the
        // UI and flips the timer below.
        base.UpdateScene();

        // Keys: P toggles pause, R replays the event, Q toggles subtitles, and Space toggles the
        // timer.
        if(Input.GetKeyDown(KeyCode.P))
        {
            if(paused)
            {
                UnPause();
            }
            else
            {
                Pause();
            }
        }
        if(Input.GetKeyDown(KeyCode.R))
        {
            OnPlayButton();
        }
        if(Input.GetKeyDown(KeyCode.Q))
        {
            // Uses the value before the field is flipped. With subtitles on, Q calls
            // ShowSubtitles(false) and then stores false.
            ShowSubtitles(!showSubtitles);
            showSubtitles = !showSubtitles;
        }

        if(Input.GetKeyDown(KeyCode.Space))
        {
            ShowTimer(!showTimer);
            showTimer = !showTimer;
        }
    }

    public void ShowTimer(bool show)
    {
        if(subtitlePlayer != null && subtitlePlayer != null)
        {
            subtitlePlayer.ShowTimer(show);
        }

    }

    private void HideSubtitles()
    {
        SettingsGroup gameSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
        gameSettings.Set("ShowSubtitles", false);
        UserSettings.Save();
        OnShowSubtitles(false);
    }

    public void OnShowSubtitleButton(DUIButton button)
    {
        if(button.GetUserData() != null && button.GetUserData().GetType() == typeof(string))
        {
            string userData = (string)button.GetUserData();
            ShowSubtitles(userData == "show");
        }
    }

    /// <summary>
    /// Sets the timer flag to match and saves the setting. It then shows or hides the first
    /// CinematicSubtitlePlayer under the view, searching inactive children too.
    /// </summary>
    public void ShowSubtitles(bool show)
    {
        showTimer = show;
        SettingsGroup gameSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
        gameSettings.Set("ShowSubtitles", show);
        UserSettings.Save();
        if(colonizationView != null)
        {
            CinematicSubtitlePlayer subtitles = colonizationView.GetComponentsInChildren<CinematicSubtitlePlayer>(true).FirstOrDefault();
            if(subtitles != null)
            {
                subtitles.SetVisible(show);
            }
        }
    }

    private void OnShowSubtitles(bool show)
    {
        // The search includes inactive children, so a canvas hidden by an earlier call can still
        // be found and shown again.
        Canvas canvas = gameObject.GetComponentsInChildren<Canvas>(true).FirstOrDefault(m => m.name == "Canvas");
        if(canvas != null)
        {
            canvas.gameObject.SetActive(show);
        }
    }

    private void CheckPlayStatus()
    {
        // Play is enabled only while both a race and a biome are selected.
        playButton.SetEnable(selectedRace != null && selectedBiome != null);
    }

    private void OnPlayButton()
    {
        // Unpausing first restores the time scale and the pause button's white tint, so a replay
        // never starts frozen.
        if(paused)
        {
            GetChildByName<DUIButton>("pauseButton").SetHoverColor(Color.white);
            UnPause();
        }
        // Stops the previous run's coroutines and sounds and unloads its resources before
        // launching, so the runs do not overlap.
        colonizationView.StopAllCoroutines();
        colonizationView.StopAmbienceAndSFX();
        colonizationView.UnloadResources();
        if(cameraHelper != null)
        {
            cameraHelper.enabled = false;
        }
        colonizationView.LaunchTest(selectedRace, selectedBiome);
        Reset();
        subtitlePlayer.StartTimer();
    }

    private void OnPauseButton(DUIButton button)
    {
        if(!paused)
        {
            // A red hover tint marks the paused state, and white marks running.
            button.SetHoverColor(Color.red);
            Pause();
        }
        else
        {
            button.SetHoverColor(Color.white);
            UnPause();
        }
    }

    private void OnCloseButton(DUIButton button)
    {
        // Restores the languages and subtitle setting captured in OnAwake and saves them before
        // quitting the application.
        Reset();
        Localization.Get().ChangeSubtitleLanguage(originalSubtitleLanguage.ShortName);
        Localization.Get().ChangeVoiceLanguage(originalVoiceLanguage.ShortName);
        SettingsGroup gameSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
        gameSettings.Set("ShowSubtitles", originalShowSubtitles);
        UserSettings.Save();
        Application.Quit();
    }

    private void Pause()
    {
        paused = true;
        // A time scale of 0 freezes time-scaled updates. Audio is handled separately because the
        // time scale does not pause an AudioSource.
        Time.timeScale = 0;

        // Snapshots only the sources that are playing, along with their positions, then pauses
        // each one. For example, two sources at 3.2 and 10 seconds give times [3.2, 10].
        times.Clear();
        pausedAudioSources.Clear();
        AudioSourceConfig[] sources = AudioManager.Ref.gameObject.GetComponentsInChildren<AudioSourceConfig>();
        pausedAudioSources.AddRange(sources.Where(m => m.Source.isPlaying));
        times.AddRange(pausedAudioSources.Select(m => m.Source.time));
        for(int i = 0; i < pausedAudioSources.Count(); i++)
        {
            pausedAudioSources[i].Source.Pause();
            Coroutine.Instance.StopAllCoroutines();
        }
    }

    private void UnPause()
    {
        paused = false;
        // Restores the scale captured in OnAwake instead of assuming 1. Each stored source resumes
        // and is set back to its saved time, and destroyed sources compare equal to null and are
        // skipped. The lists stay filled until the next Pause clears them.
        Time.timeScale = originalTimeScale;
        for(int i = 0; i < pausedAudioSources.Count(); i++)
        {
            if(pausedAudioSources[i] != null)
            {
                pausedAudioSources[i].Source.UnPause();
                pausedAudioSources[i].Source.time = times[i];
            }
        }
    }
    
    private void Reset()
    {
        
    }

    public PlanetBiomeType GetSelectedPlanetBiome()
    {
        return selectedBiome;
    }

    public void OnCinematicEnd()
    {
        // Stops the subtitle timer that OnPlayButton started.
        subtitlePlayer.StopTimer();
    }

    private void OnStageEnd()
    {
        Close();
    }

    private void Close() {
        UnPause();
        Reset();
    }

}
