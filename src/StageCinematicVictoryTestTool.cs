/*
 * Editor test harness for the victory cinematic. It builds a DUI panel of dropdowns for race,
 * victory type, subtitle language and voice language, plus play, pause, options, close and refresh
 * buttons, and starts StageCinematicVictoryView with the chosen race and victory type. OnAwake
 * saves the current languages, subtitle setting and time scale and hooks the view's callbacks.
 * When the view reports that its stage has ended, Close restores those saved values. Pause and
 * UnPause freeze Time.timeScale and audio, keeping the playing sources and their playback times in
 * two parallel lists that Play empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DUI;
using Backend.Civilizations;
using static Backend.Core.Universe;

public class StageCinematicVictoryTestTool : DUIScene {
  /// <summary>
  /// Passed to every DUIDropdown as the list height, counted in buttons.
  /// </summary>
  private int dropDownHeightInButtons = 10;
  private float buttonWidth = 80f;
  private float buttonHeight = 30f;
  /// <summary>
  /// The play and close buttons are 100x100. The pause and refresh buttons use 0.75 of this size,
  /// which is 75x75.
  /// </summary>
  private float playButtonWidth = 100f;
  private float playButtonHeight = 100f;
  private Rect buttonRect;
  private Rect playButtonRect;
  private Rect pauseButtonRect;
  private GUIStyle buttonStyle;
  private Camera cameraHelper;
  private AudioListener audioListenerHelper;
  /// <summary>
  /// Null until a race is picked; the play button stays disabled while this is null.
  /// </summary>
  private RaceType raceTypeSelected;
  /// <summary>
  /// Reset sets this back to Military.
  /// </summary>
  private VictoryType victoryTypeSelected = VictoryType.Military;
  private StageCinematicVictoryView stageVictoryView;
  private Language originalSubtitleLanguage;
  private Language originalVoiceLanguage;
  private bool originalShowSubtitles;
  private bool paused;
  /// <summary>
  /// Captured once in OnAwake, so UnPause returns to this value rather than to the 0 that Pause
  /// sets.
  /// </summary>
  private float originalTimeScale;
  /// <summary>
  /// Parallel lists: times[i] holds the playback time of pausedAudioSources[i] at the moment of the
  /// pause.
  /// </summary>
  private List<AudioSourceConfig> pausedAudioSources = new List<AudioSourceConfig>();
  private List<float> times = new List<float>();
  /// <summary>
  /// Ordered VO, Music, SFX, matching the option titles by index.
  /// </summary>
  private ExposedParameterData[] exposedParameters;
  protected override void OnAwake() {
    base.OnAwake();
    stageVictoryView = gameObject.GetComponent<StageCinematicVictoryView>();
    // The helper camera and listener are created only when the scene has no main camera. Play
    // disables them and OnDebugLauched turns them back on.
    if (Camera.main == null) {
      cameraHelper = gameObject.AddComponent<Camera>();
      cameraHelper.clearFlags = CameraClearFlags.SolidColor;
      cameraHelper.backgroundColor = Color.magenta;
      audioListenerHelper = gameObject.AddComponent<AudioListener>();
    }

    // Force enable script for editor runtime.
    stageVictoryView.enabled = true;
    // These callbacks drive the helper toggling and lead to Close when the stage ends.
    stageVictoryView.onPlayCallback += OnAnimationPlay;
    stageVictoryView.animationFinishCallback += OnAnimationFinish;
    stageVictoryView.stageEndCallback += OnStageEnd;
    stageVictoryView.onDebugLaunch += OnDebugLauched;
    // The saved languages and subtitle flag are restored by Reset. Subtitles are forced on for the
    // length of the session.
    originalSubtitleLanguage = Localization.Get().GetCurrentSubtitleLanguage();
    originalVoiceLanguage = Localization.Get().GetCurrentVoiceLanguage();
    var interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
    originalShowSubtitles = interfaceSettings.GetBool("ShowSubtitles");
    interfaceSettings.Set("ShowSubtitles", true);
    originalTimeScale = Time.timeScale;
    paused = false;
  }

  private void LoadYAMLS() {
    // Exceptions are logged and not rethrown, so the panel still builds with whatever data did
    // load.
    try {
      YamlHelper.LoadYamls(new List<string> { "GameplayData/RaceTypes", "GameplayData/RaceTypesDLC", "GameplayData/Subtitles", "GameplayData/SubtitlesDLC" });
    } catch (Exception e) {
      Backend.Core.Client.LogException(e);
    }
  }

  private void ReLoadYAMLS() {
    try {
      // Turns the asset cache off so the reload reads the data again, then turns it back on. If
      // any step throws, the catch logs the exception and UseCache stays false.
      AssetManager.Get().UseCache = false;
      Localization.Get().Load();
      LinkTable.Get().Load();
      // The subtitle collections are cleared before the same YAML list is loaded again.
      SerializedData<CinematicSubtitles>.ClearCollections();
      YamlHelper.LoadYamls(new List<string> { "GameplayData/RaceTypes", "GameplayData/RaceTypesDLC", "GameplayData/Subtitles", "GameplayData/SubtitlesDLC" });
      AssetManager.Get().UseCache = true;
    } catch (Exception e) {
      Backend.Core.Client.LogException(e);
    }
  }

  protected override void OnStart() {
    base.OnStart();
    // Fills the RaceType data that OnStartGUI lists in the race dropdown.
    LoadYAMLS();
    buttonRect = new Rect(0, 0, buttonWidth, buttonHeight);
    playButtonRect = new Rect(0, 0, playButtonWidth, playButtonHeight);
    pauseButtonRect = new Rect(0, 0, playButtonWidth * 0.75f, playButtonHeight * 0.75f);
    // Each constructor reads the mixer volume for its name at this moment. That value is what
    // Mute(false) restores later.
    exposedParameters = new ExposedParameterData[]{
      new ExposedParameterData("VO"),
      new ExposedParameterData("Music"),
      new ExposedParameterData("SFX")
    };
  }

  protected override void OnStartGUI() {
    // A single copy of the skin's button style, shared by every control on the panel.
    buttonStyle = new GUIStyle( GUI.skin.button );

    // Only races of type MajorCivilization are listed. Their names become the titles and the race
    // objects become user data by the same index.
    var raceTypes = SerializedData<Backend.Civilizations.RaceType>.ToArray().Where(m => m.type == "MajorCivilization").ToArray();
    var raceTypeTitles = raceTypes.Select(m => m.Name).ToArray();

    DUIDropdown raceTypeDropdown = new DUIDropdown("Select Race", this.buttonRect, dropDownHeightInButtons, raceTypeTitles, buttonStyle, "race", OnRaceSelected);
    raceTypeDropdown.MoveTo(DUIScreenInfo.ScreenPoint.TOP_LEFT);
    raceTypeDropdown.SetDropdownType(DUIDropdown.DropdownType.CLICK);
    raceTypeDropdown.SetEnable(true);
    raceTypeDropdown.GetDUIScroll().SetUserDataToEachButtonChild(raceTypes);
    AddChild(raceTypeDropdown, "raceDropdown");

    var victoryTypeTitles = new string[]{ "Military", "Economic", "Scientific" };
    // Stored as boxed ints, which OnVictoryTypeSelected casts back to VictoryType.
    var victoryTypeUserData = new object[]{ (int)VictoryType.Military, (int)VictoryType.Economic, (int)VictoryType.Scientific };
    DUIDropdown victoryTypeDropdown = new DUIDropdown("Select Type", this.buttonRect, dropDownHeightInButtons, victoryTypeTitles, buttonStyle, "type", OnVictoryTypeSelected);
    // The dropdowns are chained left to right; each one is placed at the previous one's position
    // plus its width.
    victoryTypeDropdown.SetPosition(raceTypeDropdown.GetPosition() + new Vector2(raceTypeDropdown.GetWidth(), 0));
    victoryTypeDropdown.SetDropdownType(DUIDropdown.DropdownType.CLICK);
    victoryTypeDropdown.SetEnable(true);
    victoryTypeDropdown.GetDUIScroll().SetUserDataToEachButtonChild(victoryTypeUserData);
    AddChild(victoryTypeDropdown, "victoryTypeDropdown");

    var subtitleLanguages = Localization.Get().GetLanguageList().Select(m => m.NativeName).ToArray();
    // The subtitle and voice dropdowns share OnLanguageButton, which tells them apart by comparing
    // the clicked button's label with "subtitleLanguage" and "voiceLanguage".
    DUIDropdown subtitleLanguagesDropdown = new DUIDropdown("Subtitle Language", this.buttonRect, dropDownHeightInButtons, subtitleLanguages, buttonStyle, "subtitleLanguage", OnLanguageButton);
    subtitleLanguagesDropdown.SetPosition(victoryTypeDropdown.GetPosition() + new Vector2(victoryTypeDropdown.GetWidth(), 0));
    subtitleLanguagesDropdown.SetDropdownType(DUIDropdown.DropdownType.CLICK);
    subtitleLanguagesDropdown.SetEnable(true);
    subtitleLanguagesDropdown.GetDUIScroll().SetUserDataToEachButtonChild(Localization.Get().GetLanguageList().ToArray());
    AddChild(subtitleLanguagesDropdown, "subtitleLanguagesDropdown");

    var voiceLanguages = Localization.Get().GetVoiceLanguageList().Select(m => m.NativeName).ToArray();
    DUIDropdown voiceLanguagesDropdown = new DUIDropdown("Voice Language", this.buttonRect, dropDownHeightInButtons, voiceLanguages, buttonStyle, "voiceLanguage", OnLanguageButton);
    voiceLanguagesDropdown.SetPosition(subtitleLanguagesDropdown.GetPosition() + new Vector2(subtitleLanguagesDropdown.GetWidth(), 0));
    voiceLanguagesDropdown.SetDropdownType(DUIDropdown.DropdownType.CLICK);
    voiceLanguagesDropdown.SetEnable(true);
    voiceLanguagesDropdown.GetDUIScroll().SetUserDataToEachButtonChild(Localization.Get().GetVoiceLanguageList().ToArray());
    AddChild(voiceLanguagesDropdown, "voiceLanguagesDropdown");

    DUIButton playButton = new DUIButton(this.playButtonRect, "Play Event", OnPlayButton);
    playButton.SetLabel("play");
    playButton.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);
    // Starts disabled; CheckPlayStatus enables it once a race is chosen.
    playButton.SetEnable(false);
    playButton.SetGUIStyle(this.buttonStyle);
    AddChild(playButton, "playButton");
    playButton.ShowHoverAllways(true);

    DUIButton pauseButton = new DUIButton(this.pauseButtonRect, "Pause", OnPauseButton);
    pauseButton.SetLabel("pause");
    pauseButton.MoveTo(DUIScreenInfo.ScreenPoint.BOTTOM_LEFT);
    pauseButton.SetGUIStyle(this.buttonStyle);
    AddChild(pauseButton, "pauseButton");
    pauseButton.ShowHoverAllways(true); 
         
    string[] optionsTitles = new string[]{ "Voice Off", "Music Off", "SFX Off"};
    DUIDropdown options = new DUIDropdown("Options", this.buttonRect, dropDownHeightInButtons, optionsTitles, buttonStyle, "options", OnOptionButton);
    // Gives each option button the exposedParameters entry at the same index. This requires the
    // titles to list voice, music and SFX in that order, and to be no more than three.
    var optionButtons = options.GetDUIScroll().GetChilds<DUIButton>().ToArray();
    for (int i = 0; i < optionButtons.Length; i++) {
      optionButtons[i].SetUserData(exposedParameters[i]);
    }

    // Opens on hover and stays open after a click, so several channels can be toggled in turn.
    options.SetDropdownType(DUIDropdown.DropdownType.MOUSE_HOVER);
    // Placed directly to the left of the play button.
    options.SetPosition(playButton.GetPosition() - new Vector2(options.GetWidth(), 0));
    options.hideOnClick = false;
    options.markLastButton = false;
    AddChild(options, "optionsDropdown");

    DUIButton closeButton = new DUIButton(this.playButtonRect, "Close", OnCloseButton);
    closeButton.SetLabel("close");
    closeButton.MoveTo(DUIScreenInfo.ScreenPoint.BOTTOM_RIGHT);
    closeButton.SetGUIStyle(this.buttonStyle);
    AddChild(closeButton, "closeButton");
    closeButton.ShowHoverAllways(true);

    DUIButton refreshButton = new DUIButton(this.pauseButtonRect, "Refresh", OnRefreshButton);
    refreshButton.SetLabel("refresh");
    refreshButton.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);
    // Moved down by the play button's height, so it sits just under the play button.
    refreshButton.SetPosition(refreshButton.GetPosition() + new Vector2(0, playButton.GetHeight()));
    refreshButton.SetGUIStyle(this.buttonStyle);
    AddChild(refreshButton, "refreshButton");
    refreshButton.ShowHoverAllways(true);
  }

  /// <summary>
  /// Clears the selection, disables the play button, restores the languages and ShowSubtitles value
  /// saved in OnAwake, and saves the settings.
  /// </summary>
  private void Reset() {
    paused = false;
    raceTypeSelected = null;
    victoryTypeSelected = VictoryType.Military;

    var playButton = GetChildByName<DUIButton>("playButton");
    playButton.SetEnable(false);
    playButton.SetHoverColor(Color.red);
    Localization.Get().ChangeSubtitleLanguage(originalSubtitleLanguage.ShortName);
    Localization.Get().ChangeVoiceLanguage(originalVoiceLanguage.ShortName);
    var interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
    interfaceSettings.Set("ShowSubtitles", originalShowSubtitles);
    UserSettings.Save();
  }

  /// <summary>
  /// A button without RaceType user data keeps the previous race, but the play state is still
  /// rechecked.
  /// </summary>
  private void OnRaceSelected(DUIButton button) {
    var race = button.GetUserData<RaceType>();
    if (race != null) {
      raceTypeSelected = race;
    }
    CheckPlayStatus();
  }

  private void OnVictoryTypeSelected(DUIButton button) {
    if (button.GetUserData() != null) {
      victoryTypeSelected = (VictoryType)button.GetUserData();
      CheckPlayStatus();
    }
  }

  /// <summary>
  /// The title acts as the toggle state. Clicking "Music Off" mutes music and relabels the button
  /// "Music On", and clicking it again restores the volume.
  /// </summary>
  private void OnOptionButton(DUIButton button) {
    switch (button.GetTitle()) {
      case "Voice Off":
        button.SetTitle("Voice On");
        // Compares the exact runtime type, so only ExposedParameterData user data leads to a Mute
        // call.
        if (button.GetUserData() != null && button.GetUserData().GetType() == typeof(ExposedParameterData)) {
          var exposedData = (ExposedParameterData)button.GetUserData();
          Mute(exposedData, true);
        }
        break;
      case "Music Off":
        button.SetTitle("Music On");
        if (button.GetUserData() != null && button.GetUserData().GetType() == typeof(ExposedParameterData)) {
          var exposedData = (ExposedParameterData)button.GetUserData();
          Mute(exposedData, true);
        }
        break;
      case "SFX Off":
        button.SetTitle("SFX On");
        if (button.GetUserData() != null && button.GetUserData().GetType() == typeof(ExposedParameterData)) {
          var exposedData = (ExposedParameterData)button.GetUserData();
          Mute(exposedData, true);
        }
        break;
      case "Music On":
        button.SetTitle("Music Off");
        if (button.GetUserData() != null && button.GetUserData().GetType() == typeof(ExposedParameterData)) {
          var exposedData = (ExposedParameterData)button.GetUserData();
          Mute(exposedData, false);
        }
        break;
      case "Voice On":
        button.SetTitle("Voice Off");
        if (button.GetUserData() != null && button.GetUserData().GetType() == typeof(ExposedParameterData)) {
          var exposedData = (ExposedParameterData)button.GetUserData();
          Mute(exposedData, false);
        }
        break;
      case "SFX On":
        button.SetTitle("SFX Off");
        if (button.GetUserData() != null && button.GetUserData().GetType() == typeof(ExposedParameterData)) {
          var exposedData = (ExposedParameterData)button.GetUserData();
          Mute(exposedData, false);
        }
        break;
      case "Show Subtitles":
        button.SetTitle("Hide Subtitles");
        ShowSubtitles();
        break;
      case "Hide Subtitles":
        button.SetTitle("Show Subtitles");
        HideSubtitles();
        break;
    }
  }

  private void OnShowSubtitles(bool show) {
    // Does nothing when no GenericSubtitlePlayer is on this object.
    var subtitlePlayer = gameObject.GetComponent<GenericSubtitlePlayer>();
    if (subtitlePlayer != null) {
      if (show) {
        subtitlePlayer.Show();
      } else {
        subtitlePlayer.Hide();
      }
    }
  }

  /// <summary>
  /// Saves the setting before hiding the player, so the choice outlives this session.
  /// </summary>
  private void HideSubtitles() {
    var interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
    interfaceSettings.Set("ShowSubtitles", false);
    UserSettings.Save();
    OnShowSubtitles(false);
  }

  private void ShowSubtitles() {
    var interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
    interfaceSettings.Set("ShowSubtitles", true);
    UserSettings.Save();
    OnShowSubtitles(true);
  }

  private void OnLanguageButton(DUIButton button) {
    if (button.GetLabel() == "subtitleLanguage") {
      var language = button.GetUserData<Language>();
      if (language != null) {
        Localization.Get().ChangeSubtitleLanguage(language.ShortName);
      }
    } else if (button.GetLabel() == "voiceLanguage") {
      var language = button.GetUserData<Language>();
      if (language != null) {
        Localization.Get().ChangeVoiceLanguage(language.ShortName);
      }
    }
  }

  private void CheckPlayStatus() {
    var playButton = GetChildByName<DUIButton>("playButton");
    // Only a race is required, since victoryTypeSelected always has a value. The hover color is
    // green when ready and red when not.
    bool enabled = raceTypeSelected != null;
    playButton.SetEnable(enabled);
    playButton.SetHoverColor(enabled ? Color.green : Color.red);
  }

  private void OnPlayButton(DUIButton button) {
    // Restores the time scale before the launch. Any sources that UnPause resumes are then stopped
    // by Play.
    UnPause();
    Play(raceTypeSelected, victoryTypeSelected);
  }

  private void OnPauseButton(DUIButton button) {
    // Toggles on the paused flag; the button's hover color is red while paused.
    if (!paused) {
      button.SetHoverColor(Color.red);
      Pause();
    } else {
      button.SetHoverColor(Color.white);
      UnPause();
    }
  }

  private void Pause() {
    paused = true;
    // Freezes scaled time; audio is paused separately below.
    Time.timeScale = 0;
    times.Clear();
    pausedAudioSources.Clear();

    var audioSources = AudioManager.Ref.gameObject.GetComponentsInChildren<AudioSourceConfig>();
    // Only sources playing right now are kept, and their times are read from the filtered list, so
    // index i matches in both lists.
    pausedAudioSources.AddRange(audioSources.Where(m => m.Source.isPlaying));
    times.AddRange(pausedAudioSources.Select(m => m.Source.time));

    for (int i = 0; i < pausedAudioSources.Count(); i++) {
      pausedAudioSources[i].Source.Pause();
      // Runs inside the loop, so coroutines are stopped only when at least one source was playing.
      Coroutine.Instance.StopAllCoroutines();
    }
  }

  private void UnPause() {
    paused = false;
    Time.timeScale = originalTimeScale;
    for (int i = 0; i < pausedAudioSources.Count(); i++) {
      // Entries that compare equal to null are skipped, leaving their times unused.
      if (pausedAudioSources[i] != null) {
        pausedAudioSources[i].Source.UnPause();
        // Sets the saved position after resuming, so a source paused at 12.5 s carries on from
        // 12.5 s.
        pausedAudioSources[i].Source.time = times[i];
      }
    }
  }

  private void Play(RaceType race, VictoryType victoryType) {
    // Prevent overlapping.
    for (int i = 0; i < pausedAudioSources.Count(); i++) {
      // Stops the recorded sources and empties both lists, so a later UnPause has nothing left to
      // resume.
      pausedAudioSources[i].Stop();
    }
    times.Clear();
    pausedAudioSources.Clear();
    if (cameraHelper != null) {
      // The helper camera and listener are switched off before the launch.
      cameraHelper.enabled = false;
    }
    if (audioListenerHelper != null) {
      audioListenerHelper.enabled = false;
    }
    stageVictoryView.LaunchFromTestTool(race, victoryType);
  }

  private void OnRefreshButton(DUIButton button) {
    ReLoadYAMLS();
  }

  private void OnCloseButton(DUIButton button) {
    // State is restored in Close, which is reached through the view's stageEndCallback.
    stageVictoryView.End();
  }

  private void Close() {
    // UnPause runs before Reset, so the time scale and audio are restored before the selection is
    // cleared.
    UnPause();
    Reset();
  }

  private void MuteMusic() {
    Mute(exposedParameters[1], true);
  }

  private void Mute(ExposedParameterData data, bool muted) {
    // When muted, the exposed parameter is set to 0. Otherwise it gets the volume read at
    // construction, so a Music value of -10 at start is set back to -10.
    float VolumeDB = muted ? 0 : data.GetOriginalExposedValue();
    AudioManager.Ref.SetVolume(data.GetExposedName(), VolumeDB);
  }

  private void OnDebugLauched() {
    // Turns the helpers back on only when a VelnotoGame exists and both helpers were created,
    // which happens only when the scene had no main camera.
    if (VelnotoGame.Get() != null && cameraHelper != null && audioListenerHelper != null) {
      cameraHelper.enabled = true;
      audioListenerHelper.enabled = true;
    }
  }

  private void OnAnimationPlay() {
    // The helper listener is switched off as soon as the animation starts.
    if (audioListenerHelper != null) {
      audioListenerHelper.enabled = false;
    }
  }

  private void OnAnimationFinish() {
  }

  private void OnStageEnd() {
    Close();
  }

  /// <summary>
  /// Pairs a mixer exposed-parameter name with the volume it had when the tool started.
  /// </summary>
  private class ExposedParameterData {
    private string exposedName = string.Empty;
    private float originalExposeValue;

    public ExposedParameterData(string exposedName) {
      this.exposedName = exposedName;
      originalExposeValue = AudioManager.Ref.GetVolume(exposedName);
    }

    public string GetExposedName() {
      return exposedName;
    }

    public float GetOriginalExposedValue() {
      return originalExposeValue;
    }
  }
}
