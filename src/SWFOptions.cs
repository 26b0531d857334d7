/// <summary>
/// Drives the options screen of a Scaleform movie. On being added, it turns graphics, gameplay,
/// control, sound, interface, content and accessibility settings into FlashString payloads and
/// hands each one to a matching SWF method. The user's edits come back through public handler
/// methods whose names travel inside those payloads. Most handlers write one key to a UserSettings
/// group and save at once; the graphics, sound and language handlers also apply the change to
/// Unity, AudioManager or Localization, and several refill their section afterwards. FlashString is
/// a shared static builder, so each fill clears it, nests entries with PushStruct/PopStruct and
/// sends ToString before anything else uses it. Control rows depend on GameInput's control mapping,
/// whose callbacks are registered in OnAdded and cleared in OnRemoved, while currentType remembers
/// which control view to rebuild.
/// </summary>
public class SWFOptions : SWFMovie
{
	/// <summary>
	/// Control views the controls tab can show. OnControlTypeChanged casts the int from the movie
	/// straight to this enum, so the member order (0, 1, 2) is what the movie has to send.
	/// </summary>
	public enum ControlType
	{
		KEYBOARD,
		GAMEPAD,
		TOBII
	}

	/// <summary>
	/// Message name that OnShowSubtitlesChanged dispatches on Messages together with the new bool;
	/// anything listening for it has to match this exact spelling.
	/// </summary>
	public const string onShowSubtitlesToogle = "onShowSubtitlesToogle";

	/// <summary>
	/// Static, so one sink is shared by every SWFOptions instance and stays reachable through
	/// Messages without a reference to a screen.
	/// </summary>
	private static MessageSink messages = new MessageSink();

	/// <summary>
	/// Control view currently shown. FillCurrentControlOptions rebuilds from it when the mapping
	/// reports a joystick, and onControlDefaultsClicked sets it back to KEYBOARD.
	/// </summary>
	private SWFOptions.ControlType currentType;

	/// <summary>
	/// Gamma slider value, held only in this instance: FillGraphicsOptions sends it and
	/// OnGammaChanged overwrites it, so each new screen starts again at 60.
	/// </summary>
	private float gammaValue = 60f;

	/// <summary>
	/// Exposes the static sink so other code can reach the subtitle toggle messages without holding
	/// this screen.
	/// </summary>
	public static MessageSink Messages
	{
		get
		{
			return SWFOptions.messages;
		}
	}

	/// <summary>
	/// Loads the movie at swfPath with Scaleform's ShowAll scale mode; no settings reach the movie
	/// until OnAdded runs.
	/// </summary>
	public SWFOptions(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
	}

	public override bool IgnoresDoHitTest()
	{
		return true;
	}

	/// <summary>
	/// Sends every section's payload in turn. Each Fill call clears the shared FlashString first,
	/// so the calls must run one after another and never interleave. The controls section opens on
	/// KEYBOARD.
	/// </summary>
	public override void OnAdded(UIState byState)
	{
		base.OnAdded(byState);
		// Asks GameInput to disable input, passing this screen as the requester, for as long as
		// the options screen is up.
		GameInput.Get().RequestDisableInput(this);
		this.FillScreen();
		this.FillGraphicsOptions();
		this.FillGameplayOptions();
		this.FillControlsOptions(SWFOptions.ControlType.KEYBOARD);
		this.FillSoundOptions();
		this.FillInterfaceOptions();
		this.FillContentOptions();
		this.FillAccessibilityOptions();
        // Must match the type just passed to FillControlsOptions, since FillCurrentControlOptions
        // rebuilds from this field.
        this.currentType = SWFOptions.ControlType.KEYBOARD;
		// Lets the control mapping call back into this screen. refreshOptionsCallback resends
		// every binding label through RefreshOptions, and joystickConnectedCallback rebuilds the
		// visible control view through FillCurrentControlOptions.
		GameInput.Get().controlMappingCustom.refreshOptionsCallback = new UnityEngine.Events.UnityAction(this.RefreshOptions);
		GameInput.Get().controlMappingCustom.joystickConnectedCallback = new UnityEngine.Events.UnityAction(this.FillCurrentControlOptions);

    }

	/// <summary>
	/// Undoes OnAdded's hooks. Any action still waiting for a key is cleared first, then both
	/// callbacks are set to null so the mapping stops calling into a removed screen.
	/// </summary>
	public override void OnRemoved(UIState byState)
	{
		base.OnRemoved(byState);
		if (GameInput.Get().controlMappingCustom.hasActionClicked)
		{
			GameInput.Get().controlMappingCustom.ClearActionClicked(false);
		}
		GameInput.Get().controlMappingCustom.refreshOptionsCallback = null;
		GameInput.Get().controlMappingCustom.joystickConnectedCallback = null;
	}

	private void FillScreen()
	{
		// The payload is a flat sequence with no keys, so the movie can tell entries apart only by
		// their order; reorder these Append calls only together with the movie.
		FlashString.Clear();
		FlashString.Append("UPPER:FE_OPTIONS_TITLE_SCREEN");
		FlashString.Append("FE_OPTIONS_SUBTITLE_SCREEN");
		FlashString.Append("UPPER:FE_OPTIONS_GRAPHIC_SETTINGS");
		FlashString.Append("UPPER:FE_OPTIONS_CONTROL_SETTINGS");
		FlashString.Append("UPPER:FE_OPTIONS_SOUND_SETTINGS");
		FlashString.Append("UPPER:FE_OPTIONS_GRAPHICS");
		FlashString.Append("UPPER:FE_OPTIONS_CONTROLS");
		FlashString.Append("UPPER:FE_OPTIONS_SOUND");
		FlashString.Append("UPPER:FE_OPTIONS_INTERFACE");
		FlashString.Append("UPPER:FE_OPTIONS_DORMEVIK_SETTINGS");
		FlashString.Append("UPPER:FE_OPTIONS_CONTENT_SETTINGS");
		FlashString.Append("UPPER:FE_OPTIONS_GAMEPLAY");
		FlashString.Append("FE_OPTIONS_DISCLAIMER");
		FlashString.Append("UPPER:FE_CONTROLS_PRESS_KEY");
		FlashString.Append("UPPER:FE_DORMEVIK_OPTIONS_TITLE");
		FlashString.Append("UPPER:FE_OPTIONS_GAMEPLAY_SETTINGS");
		FlashString.Append("UPPER:FE_OPTIONS_CONTROL_SETTINGS_TITLE");
		// Six constant true flags precede the game-state flag, and all of them are read by
		// position like the labels above.
		FlashString.Append(true);
		FlashString.Append(true);
		FlashString.Append(true);
		FlashString.Append(true);
		FlashString.Append(true);
		FlashString.Append(true);
		// True whenever the game is in any state other than Menu.
		FlashString.Append(VelnotoGame.Get().GetState() != GameState.Menu);
		this.CallSWFMethod("FillScreen", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Each content option is one struct of label, displayed value, enabled flag, callback name and
	/// one more localization key. The callback name is what the movie calls back with the new bool,
	/// so it must name a public method here.
	/// </summary>
	private void FillContentOptions()
	{
		SettingsGroup contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
		bool retroFleetsAvailable = Backend.Core.Client.Get().RetroFleetsAvailable();
		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append("FE_PIXEL_SHIPS");
		// Shown as checked only when the saved flag is set and retro fleets are available. For
		// example, a saved true with availability false shows unchecked while the stored setting
		// stays true.
		FlashString.Append(contentSettings.GetBool("UseRetroFleets", false) && retroFleetsAvailable);
		// Availability also decides whether the toggle is enabled; the other three toggles are
		// always sent as enabled.
		FlashString.Append(Backend.Core.Client.Get().RetroFleetsAvailable());
		FlashString.Append("OnPixelOptionClicked");
		FlashString.Append("FE_NEED_TALTAZA_GOG");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_MAINTAIN_ZOOM_WHILE_PANNING");
		// Read from the Gameplay group, not Content, which is the group
		// OnMaintainZoomDuringCameraMoveClicked writes to.
		FlashString.Append(UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("MaintainZoomDuringCameraMove", false));
		FlashString.Append(true);
		FlashString.Append("OnMaintainZoomDuringCameraMoveClicked");
		FlashString.Append("FE_NEED_TALTAZA_GOG");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_SHOW_COLONY_CINEMATIC");
		FlashString.Append(contentSettings.GetBool("ShowColonyCinematic", true));
		FlashString.Append(true);
		FlashString.Append("OnColonyCinimaticOptionClicked");
		FlashString.Append("FE_NEED_TALTAZA_GOG");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_SHOW_TACTICAL_CINEMATIC");
		FlashString.Append(contentSettings.GetBool("ShowTacticalCinematic", true));
		FlashString.Append(true);
		FlashString.Append("OnTacticalCinimaticOptionClicked");
		FlashString.Append("FE_NEED_TALTAZA_GOG");
		FlashString.PopStruct();
		// Closes the option list after the last struct.
		FlashString.Append(string.Empty);
		this.CallSWFMethod("FillContentOptions", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Saves the retro-fleet choice. If a ship blueprint management state is open, it also sends
	/// that screen a RefreshShip message so the open blueprint view can update.
	/// </summary>
	public void OnPixelOptionClicked(bool value)
	{
		SettingsGroup contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
		contentSettings.Set("UseRetroFleets", value);
		UserSettings.Save();
		// GetState returns null when no such state is on the UI stack, so the message is sent only
		// when that screen exists.
		if (UIManager.Get().GetState<UIStateShipBlueprintManagement>(0, string.Empty) != null)
		{
			UIManager.Get().DispatchMessage<SWFShipBlueprintManagement>(new Message("RefreshShip", null));
		}
	}

	public void OnColonyCinimaticOptionClicked(bool value)
	{
		SettingsGroup contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
		contentSettings.Set("ShowColonyCinematic", value);
		UserSettings.Save();
	}

	public void OnTacticalCinimaticOptionClicked(bool value)
	{
		SettingsGroup contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
		contentSettings.Set("ShowTacticalCinematic", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Saves radar visibility and, when a galaxy view stage exists, refreshes all its radar zones
	/// so the change shows at once; with no galaxy view, only the setting changes.
	/// </summary>
	public void OnRadarOnOptionClicked(bool value)
	{
		SettingsGroup contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
		contentSettings.Set("RadarOn", value);
		UserSettings.Save();
		StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
		if (galaxyView != null)
		{
			galaxyView.radarZoneManager.RefreshAll();
		}
	}

	public void OnMaintainZoomDuringCameraMoveClicked(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("MaintainZoomDuringCameraMove", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Saves the tactical circle flag and, when a tactical view stage exists, rebuilds its grid
	/// overlay right away.
	/// </summary>
	public void OnTacticalGridOptionClicked(bool value)
	{
		SettingsGroup contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
		contentSettings.Set("ShowTacticalCircle", value);
		UserSettings.Save();
		StageTacticalView tacticalView = GameStage.Ref.GetStage<StageTacticalView>();
		if (tacticalView != null)
		{
			tacticalView.tacticalOverlay.RefreshGridDesign(true);
		}
	}

	/// <summary>
	/// Saves the mod tool upload flag; nothing else in this screen reacts to it.
	/// </summary>
	public void OnUploadModToolClicked(bool value)
	{
		SettingsGroup contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);
		contentSettings.Set("UploadModTool", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Sends the two labels for the account section, FE_NONE and FE_LINK when called with no
	/// arguments. The redeem-code button is hidden only after the fill, so the section is still
	/// filled when the button ends up hidden.
	/// </summary>
	private void FillDORMEVIKOptions(string emailLabel = "FE_NONE", string buttonLabel = "FE_LINK")
	{
		FlashString.Clear();
		FlashString.Append(emailLabel);
		FlashString.Append(buttonLabel);
		this.CallSWFMethod("FillDORMEVIKOptions", new object[]
		{
			FlashString.ToString()
		});
		if (!DravazaLogin.Instance.IsReedemCodeFlowEnabled())
		{
			this.HideReedemCodeButton();
		}
	}

	private void HideReedemCodeButton()
	{
		this.CallSWFMethod("disableDORMEVIKSettings", new object[0]);
	}

	/// <summary>
	/// Builds one section of gaze options. Each entry is label, control kind (bool, slider or
	/// keyBinding), current value and callback name. The two keyBinding entries carry fixed key
	/// text and the number 1, not values read from the input mapping; the TOBII case of
	/// FillControlsOptions reads the mapping instead.
	/// </summary>
	private void FillAccessibilityOptions()
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append("FE_TOBII");
		FlashString.PushStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_BUNGEE_AT_GAZE");
		FlashString.Append("bool");
		// Gaze toggles default to true when nothing is saved, unlike most gameplay toggles, which
		// default to false.
		FlashString.Append(accessibilitySettings.GetBool("BungeeAtGaze", true));
		FlashString.Append("OnBungeeAtGazeChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_CENTER_AT_GAZE");
		FlashString.Append("bool");
		FlashString.Append(accessibilitySettings.GetBool("CenterAtGaze", true));
		FlashString.Append("OnCenterAtGazeChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_BUNGEE_AT_GAZE_ACTIVATION_DELAY");
		FlashString.Append("slider");
		// The slider runs from 0 to 100 while the stored delay runs from 0.1 to 0.5, using slider
		// = (delay - 0.1) / 0.4 * 100. The default 0.3 therefore shows as 50, and
		// OnBungeeAtGazeActivationDelayChanged applies the inverse.
		float activationDelay = accessibilitySettings.GetFloat("BungeeAtGazeActivationDelay", 0.3f);
		FlashString.Append((activationDelay - 0.1f) / 0.4f * 100f);
		FlashString.Append("OnBungeeAtGazeActivationDelayChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_EXTENDED_VIEW");
		FlashString.Append("bool");
		FlashString.Append(accessibilitySettings.GetBool("ExtendedViewEnabled", true));
		FlashString.Append("OnExtendedViewChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_EXTENDED_VIEW_RANGE");
		FlashString.Append("slider");
		// Stored as a 0 to 1 fraction and shown on a 0 to 100 slider, so the default 0.5 shows as
		// 50.
		FlashString.Append(accessibilitySettings.GetFloat("ExtendedViewRange", 0.5f) * 100f);
		FlashString.Append("OnExtendedViewRangeChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_EXTENDED_VIEW_SENSITIVITY");
		FlashString.Append("slider");
		FlashString.Append(accessibilitySettings.GetFloat("ExtendedViewSensitivity", 0.5f) * 100f);
		FlashString.Append("OnExtendedViewSensitivityChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_ZOOM_AT_GAZE");
		FlashString.Append("bool");
		FlashString.Append(accessibilitySettings.GetBool("ZoomAtGaze", true));
		FlashString.Append("OnZoomAtGazeChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_GAMEPAD_WRAP_ON_MOVE");
		FlashString.Append("bool");
		FlashString.Append(accessibilitySettings.GetBool("GamepadWarpOnMove", true));
		FlashString.Append("OnGamepadWarpOnMoveChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_GAZE_BUTTON_PRIMARY");
		FlashString.Append("keyBinding");
		FlashString.Append("Left Shift");
		FlashString.Append(1);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_GAZE_BUTTON_SECONDARY");
		FlashString.Append("keyBinding");
		FlashString.Append("Mouse 3");
		FlashString.Append(1);
		FlashString.PopStruct();

		// Closes the option list, then pops the list struct and the section struct in that order,
		// so the nesting stays balanced.
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		this.CallSWFMethod("FillAccessibilityOptions", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Each accessibility handler below writes one key in the Accessibility group and saves
	/// immediately. The key must be the same string the fill reads, here BungeeAtGaze, or the
	/// toggle will not reflect the saved value.
	/// </summary>
	public void OnBungeeAtGazeChanged(bool value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("BungeeAtGaze", value);
		UserSettings.Save();
	}

	public void OnCenterAtGazeChanged(bool value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("CenterAtGaze", value);
		UserSettings.Save();
	}

	public void OnExtendedViewChanged(bool value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("ExtendedViewEnabled", value);
		UserSettings.Save();
	}

	public void OnZoomAtGazeChanged(bool value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("ZoomAtGaze", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Writes GamepadWarpOnPress. Only the TOBII control view offers this toggle;
	/// FillAccessibilityOptions does not.
	/// </summary>
	public void OnGamepadWarpOnPressChanged(bool value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("GamepadWarpOnPress", value);
		UserSettings.Save();
	}

	public void OnGamepadWarpOnMoveChanged(bool value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("GamepadWarpOnMove", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Inverse of the fill's mapping: delay = value / 100 * 0.4 + 0.1. A slider value of 50 gives
	/// 0.3, 0 gives 0.1 and 100 gives 0.5.
	/// </summary>
	public void OnBungeeAtGazeActivationDelayChanged(int value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("BungeeAtGazeActivationDelay", value / 100f * 0.4f + 0.1f);
		UserSettings.Save();
	}

	/// <summary>
	/// Stores the slider integer unchanged. The gamepad views read it back with a default of 50, so
	/// this setting stays on the 0 to 100 scale, unlike the fraction-based sliders.
	/// </summary>
	public void OnGamepadSpeedChanged(int value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("GamepadSpeed", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Divides by 100 to store a fraction: a slider value of 75 saves 0.75, which the fill
	/// multiplies back to 75.
	/// </summary>
	public void OnExtendedViewRangeChanged(int value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("ExtendedViewRange", value / 100f);
		UserSettings.Save();
	}

	public void OnExtendedViewSensitivityChanged(int value)
	{
		SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
		accessibilitySettings.Set("ExtendedViewSensitivity", value / 100f);
		UserSettings.Save();
	}

	/// <summary>
	/// Builds two sections: general interface options (language dropdowns and toggles) and tactical
	/// combat options (floating text, health bars and one dropdown per tactical notification type).
	/// A dropdown entry nests its choices as (text, value) structs, followed by the callback name
	/// and the selected value.
	/// </summary>
	private void FillInterfaceOptions()
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		// -1 is the fallback when no health-bar mode is saved, and it matches none of the dropdown
		// values 0 to 3.
		int showHealthBar = gameplaySettings.GetInt("ShowHealthBar", -1);
		bool showFloatingText = gameplaySettings.GetBool("ShowFloatingText", false);
		bool disableOthersFleetAnimations = gameplaySettings.GetBool("DisableOthersFleetAnimations", false);
		bool disablePlayerFleetAnimations = gameplaySettings.GetBool("DisablePlayerFleetAnimations", false);
		SettingsGroup interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
		bool showSubtitles = interfaceSettings.GetBool("ShowSubtitles", false);
		bool showIntroCinematic = interfaceSettings.GetBool("ShowIntroCinematic", false);

		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append(string.Empty);
		FlashString.PushStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_LANGUAGE");
		FlashString.Append("dropDown");
		FlashString.PushStruct();
		// Each language is listed by native name with its list index as value, so the index sent
		// back to OnLanguageChanged points into GetLanguageList.
		for (int i = 0; i < Localization.Get().GetLanguageList().Count; i++)
		{
			Language language = Localization.Get().GetLanguageList()[i];
			FlashString.PushStruct();
			FlashString.Append(language.NativeName);
			FlashString.Append(i);
			FlashString.PopStruct();
		}
		FlashString.PopStruct();
		FlashString.Append("OnLanguageChanged");
		FlashString.Append(Localization.Get().CurrentLanguageIndex);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_VOICE_LANGUAGE");
		FlashString.Append("dropDown");
		FlashString.PushStruct();
		// Voice languages come from their own list, and OnVoiceLanguageChanged resolves the
		// returned index against GetVoiceLanguageList.
		for (int i = 0; i < Localization.Get().GetVoiceLanguageList().Count; i++)
		{
			Language voiceLanguage = Localization.Get().GetVoiceLanguageList()[i];
			if (voiceLanguage == null)
			{
				return;
			}
			FlashString.PushStruct();
			FlashString.Append(voiceLanguage.NativeName);
			FlashString.Append(i);
			FlashString.PopStruct();
		}
		FlashString.PopStruct();
		// The language dropdowns call popup methods instead of applying the choice directly, so a
		// change is made only after the user confirms it.
		FlashString.Append("ShowVoiceLanguageChangedConfirmPopup");
		FlashString.Append(Localization.Get().CurrentVoiceLanguageIndex);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SUBTITLE_LANGUAGE");
		FlashString.Append("dropDown");
		FlashString.PushStruct();
		// Subtitle choices reuse the interface language list, so OnSubtitleLanguageChanged
		// resolves the index against GetLanguageList.
		for (int i = 0; i < Localization.Get().GetLanguageList().Count; i++)
		{
			Language subtitleLanguage = Localization.Get().GetLanguageList()[i];
			if (subtitleLanguage == null)
			{
				return;
			}
			FlashString.PushStruct();
			FlashString.Append(subtitleLanguage.NativeName);
			FlashString.Append(i);
			FlashString.PopStruct();
		}
		FlashString.PopStruct();
		FlashString.Append("ShowSubtitleLanguageChangedConfirmPopup");
		FlashString.Append(Localization.Get().CurrentSubtitleLanguageIndex);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_SHOW_SUBTITLES");
		FlashString.Append("bool");
		// Each toggle shows the value read at the top of the method, so these reads and the
		// handlers that save them use the same keys.
		FlashString.Append(showSubtitles);
		FlashString.Append("OnShowSubtitleChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_SHOW_INTRO_CINEMATIC");
		FlashString.Append("bool");
		FlashString.Append(showIntroCinematic);
		FlashString.Append("OnShowIntroCinematicChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_SHOW_ENEMY_FAST_ANIMATION");
		FlashString.Append("bool");
		FlashString.Append(disableOthersFleetAnimations);
		FlashString.Append("OnEnemyFastAnimationChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_SHOW_PLAYER_FAST_ANIMATION");
		FlashString.Append("bool");
		FlashString.Append(disablePlayerFleetAnimations);
		FlashString.Append("OnPlayerFastAnimationChanged");
		FlashString.PopStruct();

		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.Append(string.Empty);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("UPPER:FE_TACTICAL_COMBAT");
		FlashString.PushStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_SHOW_FLOATING_TEXT");
		FlashString.Append("bool");
		FlashString.Append(showFloatingText);
		FlashString.Append("OnFloatingTextChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_SHOW_HEALTH_BAR");
		FlashString.Append("dropDown");
		// Health bar values 0 to 3 are saved as they are by OnShowHealthBarChanged, and the saved
		// value preselects one of them.
		FlashString.PushStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_OFF");
		FlashString.Append(0);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_ON");
		FlashString.Append(1);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_BARS_ONLY_SELECTED");
		FlashString.Append(2);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_BARS_ONLY_DAMAGED");
		FlashString.Append(3);
		FlashString.PopStruct();
		FlashString.PopStruct();
		FlashString.Append("OnShowHealthBarChanged");
		FlashString.Append(showHealthBar);
		FlashString.PopStruct();

		// One dropdown per serialized tactical notification type. The setting key is the type's
		// key converted by Utils.ToCamelCase and trimmed, and the OnNotificationChanged handlers
		// apply the same conversion, so reads and writes meet on one key.
		foreach (Backend.Tactical.TacticalNotificationType notificationType in SerializedData<Backend.Tactical.TacticalNotificationType>.ToArray())
		{
			string settingKey = Utils.ToCamelCase(notificationType.key, true).Trim();
			// 0 is the fallback, which preselects the FE_ON choice.
			int notificationMode = gameplaySettings.GetInt(settingKey, 0);
			FlashString.PushStruct();
			FlashString.Append(notificationType.name);
			FlashString.Append("dropDown");
			FlashString.PushStruct();
			FlashString.PushStruct();
			FlashString.Append("FE_ON");
			FlashString.Append(0);
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append("FE_ON_AND_PAUSE");
			FlashString.Append(1);
			FlashString.PopStruct();
			FlashString.PushStruct();
			FlashString.Append("FE_OFF");
			FlashString.Append(2);
			FlashString.PopStruct();
			FlashString.PopStruct();
			// The callback name is built by appending the setting key, so a notification type has
			// a working callback only if a public method with exactly that name exists in this
			// class.
			FlashString.Append("OnNotificationChanged" + settingKey);
			FlashString.Append(notificationMode);
			FlashString.PopStruct();
		}

		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		this.CallSWFMethod("FillInterfaceOptions", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Builds a general gameplay section and a tactical combat section. Each entry is label, kind,
	/// current value and callback name. Each section closes its list with one empty entry before
	/// its two pops.
	/// </summary>
	private void FillGameplayOptions()
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		bool disableGnn = gameplaySettings.GetBool("disable_gnn", false);
		bool disableAdvisor = gameplaySettings.GetBool("DisableAdvisor", false);
		bool disableResearchAdvisor = gameplaySettings.GetBool("DisableResearchAdvisor", false);
		bool disableCameraFocus = gameplaySettings.GetBool("DisableOnTurnCameraFocus", false);
		bool cameraBorderPan = gameplaySettings.GetBool("CameraBorderPan", false);
		bool autoTurn = gameplaySettings.GetBool("AutoTurn", false);
		bool showFirstBattlePopup = gameplaySettings.GetBool("ShowFirstBattlePopup", false);
		bool pauseOnStart = gameplaySettings.GetBool("PauseOnStart", false);
		bool enableAI = gameplaySettings.GetBool("EnableAI", false);
		// -1 is the fallback for both camera modes, and it matches no value in either dropdown.
		int startCameraMode = gameplaySettings.GetInt("StartCameraMode", -1);
		int resetCameraMode = gameplaySettings.GetInt("ResetCameraMode", -1);

		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append(string.Empty);
		FlashString.PushStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_GNN");
		FlashString.Append("bool");
		FlashString.Append(disableGnn);
		FlashString.Append("OnGnnChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_ADVISOR");
		FlashString.Append("bool");
		FlashString.Append(disableAdvisor);
		FlashString.Append("OnAdvisorChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_RESEARCH_ADVISOR");
		FlashString.Append("bool");
		FlashString.Append(disableResearchAdvisor);
		FlashString.Append("OnResearchAdvisorChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_DISABLE_CAMERA_FOCUS");
		FlashString.Append("bool");
		FlashString.Append(disableCameraFocus);
		FlashString.Append("OnDisableCameraFocusChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_CAMERA_BORDER_PAN");
		FlashString.Append("bool");
		FlashString.Append(cameraBorderPan);
		FlashString.Append("OnCameraBorderPanChanged");
		FlashString.PopStruct();

		// Auto turn is offered only outside multiplayer, although the saved AutoTurn value is read
		// in both cases.
		if (!NetworkLayer.Get().IsMultiplayer())
		{
			FlashString.PushStruct();
			FlashString.Append("FE_AUTO_TURN");
			FlashString.Append("bool");
			FlashString.Append(autoTurn);
			FlashString.Append("OnAutoTurnChanged");
			FlashString.PopStruct();
		}

		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("UPPER:FE_TACTICAL_COMBAT");
		FlashString.PushStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_PAUSE_ON_START_TEXT");
		FlashString.Append("bool");
		FlashString.Append(pauseOnStart);
		FlashString.Append("OnStartPausedTextChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		// The start camera dropdown offers values 1 to 3.
		FlashString.Append("FE_TACTICAL_CAMERA_START");
		FlashString.Append("dropDown");
		FlashString.PushStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_TACTICAL_CAMERA_TOPDOWN");
		FlashString.Append(1);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_TACTICAL_CAMERA_ISOMETRIC");
		FlashString.Append(2);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_TACTICAL_CAMERA_CINEMATIC");
		FlashString.Append(3);
		FlashString.PopStruct();
		FlashString.PopStruct();
		FlashString.Append("OnStartCameraMode");
		FlashString.Append(startCameraMode);
		FlashString.PopStruct();

		FlashString.PushStruct();
		// Reset values begin at 0 for no reset; values 1 and 2 reuse the camera labels and numbers
		// of the start dropdown.
		FlashString.Append("FE_TACTICAL_CAMERA_ON_PAUSE");
		FlashString.Append("dropDown");
		FlashString.PushStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_TACTICAL_CAMERA_RESET_NONE");
		FlashString.Append(0);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_TACTICAL_CAMERA_TOPDOWN");
		FlashString.Append(1);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_TACTICAL_CAMERA_ISOMETRIC");
		FlashString.Append(2);
		FlashString.PopStruct();
		FlashString.PopStruct();
		FlashString.Append("OnPauseResetCameraMode");
		FlashString.Append(resetCameraMode);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_ENABLE_AI_TEXT");
		FlashString.Append("bool");
		FlashString.Append(enableAI);
		FlashString.Append("OnEnableAITextChanged");
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_FIRST_BATTLE_POPUP");
		FlashString.Append("bool");
		FlashString.Append(showFirstBattlePopup);
		FlashString.Append("OnShowFirstBattlePopupChanged");
		FlashString.PopStruct();

		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.PopStruct();
		this.CallSWFMethod("FillGameplayOptions", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Each notification handler looks up its type by serialized id and saves under the same
	/// camel-cased key that FillInterfaceOptions reads, so both sides agree whatever ToCamelCase
	/// produces.
	/// </summary>
	public void OnNotificationChangedSquadronDestinationReach(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		Backend.Tactical.TacticalNotificationType notificationType = SerializedData<Backend.Tactical.TacticalNotificationType>.Get("squadron_destination_reach");
		gameplaySettings.Set(Utils.ToCamelCase(notificationType.key, true).Trim(), value);
		UserSettings.Save();
	}

	public void OnNotificationChangedSquadronDestroysTarget(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		Backend.Tactical.TacticalNotificationType notificationType = SerializedData<Backend.Tactical.TacticalNotificationType>.Get("squadron_destroyed_target");
		gameplaySettings.Set(Utils.ToCamelCase(notificationType.key, true).Trim(), value);
		UserSettings.Save();
	}

	public void OnNotificationChangedSquadronIsDestroyed(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		Backend.Tactical.TacticalNotificationType notificationType = SerializedData<Backend.Tactical.TacticalNotificationType>.Get("squadron_is_destroyed");
		gameplaySettings.Set(Utils.ToCamelCase(notificationType.key, true).Trim(), value);
		UserSettings.Save();
	}

	public void OnNotificationChangedSpecialReadyToFire(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		Backend.Tactical.TacticalNotificationType notificationType = SerializedData<Backend.Tactical.TacticalNotificationType>.Get("special_ready_to_fire");
		gameplaySettings.Set(Utils.ToCamelCase(notificationType.key, true).Trim(), value);
		UserSettings.Save();
	}

	public void OnNotificationChangedEnemySquadronAttemptingRetreat(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		Backend.Tactical.TacticalNotificationType notificationType = SerializedData<Backend.Tactical.TacticalNotificationType>.Get("enemy_squadron_attempting_retreat");
		gameplaySettings.Set(Utils.ToCamelCase(notificationType.key, true).Trim(), value);
		UserSettings.Save();
	}

	public void OnNotificationChangedSquadronIsRetreated(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		Backend.Tactical.TacticalNotificationType notificationType = SerializedData<Backend.Tactical.TacticalNotificationType>.Get("squadron_is_retreated");
		gameplaySettings.Set(Utils.ToCamelCase(notificationType.key, true).Trim(), value);
		UserSettings.Save();
	}

	public void OnNotificationChangedLeaderShipIsDestroyed(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		Backend.Tactical.TacticalNotificationType notificationType = SerializedData<Backend.Tactical.TacticalNotificationType>.Get("lead_ship_is_destroyed");
		gameplaySettings.Set(Utils.ToCamelCase(notificationType.key, true).Trim(), value);
		UserSettings.Save();
	}

	public void OnNotificationChangedEnemyLeaderShipIsDestroyed(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		Backend.Tactical.TacticalNotificationType notificationType = SerializedData<Backend.Tactical.TacticalNotificationType>.Get("enemy_lead_ship_is_destroyed");
		gameplaySettings.Set(Utils.ToCamelCase(notificationType.key, true).Trim(), value);
		UserSettings.Save();
	}

	/// <summary>
	/// Stores the dropdown value as it is; FillGameplayOptions preselects from the same key.
	/// </summary>
	public void OnStartCameraMode(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("StartCameraMode", value);
		UserSettings.Save();
	}

	public void OnPauseResetCameraMode(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("ResetCameraMode", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Writes DisableOthersFleetAnimations, the key the FE_SHOW_ENEMY_FAST_ANIMATION toggle is
	/// filled from.
	/// </summary>
	public void OnEnemyFastAnimationChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("DisableOthersFleetAnimations", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Writes DisablePlayerFleetAnimations, the key the FE_SHOW_PLAYER_FAST_ANIMATION toggle is
	/// filled from.
	/// </summary>
	public void OnPlayerFastAnimationChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("DisablePlayerFleetAnimations", value);
		UserSettings.Save();
	}

	public void OnDisableCameraFocusChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("DisableOnTurnCameraFocus", value);
		UserSettings.Save();
	}

	public void OnCameraBorderPanChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("CameraBorderPan", value);
		UserSettings.Save();
	}

	public void OnFloatingTextChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("ShowFloatingText", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Takes the dropdown value 0 to 3 unchanged.
	/// </summary>
	public void OnShowHealthBarChanged(int value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("ShowHealthBar", value);
		UserSettings.Save();
	}

	public void OnStartPausedTextChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("PauseOnStart", value);
		UserSettings.Save();
	}

	public void OnEnableAITextChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("EnableAI", value);
		UserSettings.Save();
	}

	public void OnShowFirstBattlePopupChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("ShowFirstBattlePopup", value);
		UserSettings.Save();
	}

	public void OnCinematicTextChanged(bool value)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("CinematicCameraOnStart", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Opens the login flow. It pushes a new login state, clears that state once it is current,
	/// turns off the blur component on the UI camera, then starts the bound-account check with
	/// OnDravazaNetLoginSuccess as the success callback and null as the second argument.
	/// </summary>
	public void onDORMEVIKButtonClicked()
	{
		UIStateDravazaNetLogin loginState = new UIStateDravazaNetLogin();
		UIManager.Get().PushState(loginState);
		UIManager.Get().GetCurrentState().Clear();
		VelnotoGame.Get().UICamera.GetComponent<VelnotoBlur>().enabled = false;
		loginState.RunCheckForBoundDravazaAccountBehave(new System.Action(this.OnDravazaNetLoginSuccess), null);
	}

	/// <summary>
	/// On success, switches the account section to its linked wording and closes the pending login
	/// front-end request.
	/// </summary>
	private void OnDravazaNetLoginSuccess()
	{
		this.ShowDravazaNetLoginOptions(true);
		WargamingLoginFrontend.Instance.CloseRequest();
	}

	/// <summary>
	/// Picks the linked or not-linked label from accountBinded, reveals the login option in the
	/// movie, then refills the account section with the redeem-code button label.
	/// </summary>
	private void ShowDravazaNetLoginOptions(bool accountBinded)
	{
		string emailLabel = accountBinded ? "FE_DRAVAZA_ACCOUNT_LINKED" : "FE_DRAVAZA_ACCOUNT_NOT_LINKED";
		string buttonLabel = "FE_GET_REEDEM_CODE";
		this.CallSWFMethod("showDORMEVIKLoginOption", new object[0]);
		this.FillDORMEVIKOptions(emailLabel, buttonLabel);
	}

	/// <summary>
	/// Starts the redeem-code request through a fresh login state. Here the blur is turned off
	/// before the state is pushed rather than after.
	/// </summary>
	public void onDORMEVIKActionClicked()
	{
		VelnotoGame.Get().UICamera.GetComponent<VelnotoBlur>().enabled = false;
		UIStateDravazaNetLogin loginState = new UIStateDravazaNetLogin();
		UIManager.Get().PushState(loginState);
		UIManager.Get().GetCurrentState().Clear();
		loginState.RequestReedemCode();
	}

	/// <summary>
	/// Sends entries for resolution, full screen, quality, vsync, antialiasing and gamma. Each list
	/// carries its choices followed by the selected index or value, so the selection is appended
	/// only after the choices.
	/// </summary>
	private void FillGraphicsOptions()
	{
		FlashString.Clear();
		UnityEngine.Resolution[] resolutions = UnityEngine.Screen.resolutions;
		int selectedResolution = 0;
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_RESOLUTION");
		FlashString.PushStruct();
		// With no reported resolutions, four fixed sizes are offered and the first one is
		// selected.
		if (resolutions.Length >= 1)
		{
			// On Linux in full screen, only the last entry of Screen.resolutions is listed and
			// selected. OnFullScreenOptionChanged switches to that same entry when full screen is
			// turned on there.
			if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.LinuxPlayer && UnityEngine.Screen.fullScreen)
			{
				UnityEngine.Resolution largest = resolutions[resolutions.Length - 1];
				FlashString.Append(largest.width.ToString() + "x" + largest.height.ToString());
				selectedResolution = 0;
			}
			else
			{
				int index = 0;
				foreach (UnityEngine.Resolution resolution in resolutions)
				{
					FlashString.Append(resolution.width.ToString() + "x" + resolution.height.ToString());
					// Selects the entry that matches the current screen size; if none matches,
					// index 0 stays selected. For example, a 1600x900 window with resolutions
					// 1280x720, 1600x900 and 1920x1080 selects index 1.
					if (resolution.width == UnityEngine.Screen.width && resolution.height == UnityEngine.Screen.height)
					{
						selectedResolution = index;
					}
					index++;
				}
			}
		}
		else
		{
			FlashString.Append("1920x1080");
			FlashString.Append("1440x1050");
			FlashString.Append("1280x720");
			FlashString.Append("1152x864");
			selectedResolution = 0;
		}
		// Closes the resolution list before the selected index is appended outside it.
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.Append(selectedResolution);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_FULL_SCREEN");
		FlashString.Append(UnityEngine.Screen.fullScreen);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_QUALITY");
		string[] qualityNames = UnityEngine.QualitySettings.names;
		for (int i = 0; i < qualityNames.Length; i++)
		{
			FlashString.PushStruct();
			FlashString.Append(i);
			// Quality labels are localization keys built from Unity's quality level names, so
			// "Very High" becomes FE_VERY_HIGH. Here each choice puts the index before the key.
			FlashString.Append("FE_" + qualityNames[i].Replace(" ", "_").ToUpper());
			FlashString.PopStruct();
		}
		// The selection is Unity's current quality index, which points into the list just built.
		FlashString.Append(UnityEngine.QualitySettings.GetQualityLevel());
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_VSYNC");
		// Any nonzero vSyncCount shows as enabled; OnVerticalSyncChanged only ever sets 0 or 1.
		FlashString.Append(UnityEngine.QualitySettings.vSyncCount != 0);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_AA");
		// Antialiasing choices pair a sample count (0, 2, 4 or 8) with its label, and the current
		// QualitySettings.antiAliasing value is sent as the selection.
		FlashString.PushStruct();
		FlashString.Append(0);
		FlashString.Append("FE_DISABLED");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append(2);
		FlashString.Append("2x");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append(4);
		FlashString.Append("4x");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append(8);
		FlashString.Append("8x");
		FlashString.PopStruct();
		FlashString.Append(UnityEngine.QualitySettings.antiAliasing);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_GAMMA");
		FlashString.Append(this.gammaValue);
		FlashString.PopStruct();
		this.CallSWFMethod("FillGraphicsOptions", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Each channel entry is label, volume scaled from 0–1 up to 0–100, and setter name. For
	/// example, a Master volume of 0.75 shows as 75.
	/// </summary>
	public void FillSoundOptions()
	{
		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SOUND_MASTER");
		FlashString.Append(AudioManager.Ref.GetVolume("Master") * 100f);
		FlashString.Append("SetMasterVolume");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SOUND_SFX");
		FlashString.Append(AudioManager.Ref.GetVolume("SFX") * 100f);
		FlashString.Append("SetSFXVolume");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SOUND_CHARACTER");
		FlashString.Append(AudioManager.Ref.GetVolume("VO") * 100f);
		FlashString.Append("SetVOVolume");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SOUND_MUSIC");
		FlashString.Append(AudioManager.Ref.GetVolume("Music") * 100f);
		// The callback name must match SetMusicrVolume exactly, spelling included, because it
		// names the method below.
		FlashString.Append("SetMusicrVolume");
		FlashString.PopStruct();
		this.CallSWFMethod("FillSoundOptions", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Each channel setter forwards to OnSoundChanged with the AudioManager channel name, which
	/// also serves as the settings key.
	/// </summary>
	public void SetMasterVolume(int value)
	{
		this.OnSoundChanged("Master", value);
	}

	public void SetSFXVolume(int value)
	{
		this.OnSoundChanged("SFX", value);
	}

	public void SetVOVolume(int value)
	{
		this.OnSoundChanged("VO", value);
	}

	public void SetMusicrVolume(int value)
	{
		this.OnSoundChanged("Music", value);
	}

	/// <summary>
	/// Applies the volume at once as value / 100, so 80 becomes 0.8, but saves the raw integer. The
	/// Sound group therefore holds 0 to 100 values keyed by channel name.
	/// </summary>
	public void OnSoundChanged(string channel, int value)
	{
		AudioManager.Ref.SetVolume(channel, value / 100f);
		SettingsGroup soundSettings = UserSettings.GetSettings(UserSettings.Type.Sound);
		soundSettings.Set(channel, value);
		UserSettings.Save();
	}

	/// <summary>
	/// Rebuilds whichever control view is showing. Registered as the joystick-connected callback,
	/// it lets a newly connected gamepad swap the connect-to-assign rows for bindings read from the
	/// mapping.
	/// </summary>
	public void FillCurrentControlOptions()
	{
		this.FillControlsOptions(this.currentType);
	}

	/// <summary>
	/// Builds the payload for one control view and sends it to the movie's FillControlsOptions.
	/// Binding rows are label, keyBinding, bound element name (FE_NONE when it is "None"), action
	/// name and controller type as an int; the last two fields match OnBindingClicked's parameters.
	/// </summary>
	public void FillControlsOptions(SWFOptions.ControlType type)
	{
		switch (type)
		{
		case SWFOptions.ControlType.KEYBOARD:
		{
			// The keyboard view has three sections, from the STRATEGY_ACTIONS, TACTICAL_ACTIONS
			// and CAMERA categories. Camera rows use the FE_CAMERA_ label prefix instead of
			// FE_CONTROLS_.
			System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> strategyActions = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Keyboard, "STRATEGY_ACTIONS", false);
			System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> tacticalActions = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Keyboard, "TACTICAL_ACTIONS", false);
			System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> cameraActions = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Keyboard, "CAMERA", false);
			FlashString.Clear();

			FlashString.PushStruct();
			FlashString.Append("FE_CONTROL_STRAGETGY");
			FlashString.PushStruct();
			foreach (Keybinding.ControlMappingCustom.InputFieldData data in strategyActions)
			{
				FlashString.PushStruct();
				FlashString.Append("FE_CONTROLS_" + data.actionName);
				FlashString.Append("keyBinding");
				// The mapping reports an unbound action as "None", which is swapped for the
				// FE_NONE localization key.
				FlashString.Append(data.elementIdentifierName == "None" ? "FE_NONE" : data.elementIdentifierName);
				FlashString.Append(data.actionName);
				FlashString.Append((int)data.controllerType);
				FlashString.PopStruct();
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.Append(string.Empty);
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_CONTROL_TACTICAL");
			FlashString.PushStruct();
			foreach (Keybinding.ControlMappingCustom.InputFieldData data in tacticalActions)
			{
				FlashString.PushStruct();
				FlashString.Append("FE_CONTROLS_" + data.actionName);
				FlashString.Append("keyBinding");
				FlashString.Append(data.elementIdentifierName == "None" ? "FE_NONE" : data.elementIdentifierName);
				FlashString.Append(data.actionName);
				FlashString.Append((int)data.controllerType);
				FlashString.PopStruct();
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.Append(string.Empty);
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_CAMERA");
			FlashString.PushStruct();
			foreach (Keybinding.ControlMappingCustom.InputFieldData data in cameraActions)
			{
				FlashString.PushStruct();
				FlashString.Append("FE_CAMERA_" + data.actionName);
				FlashString.Append("keyBinding");
				FlashString.Append(data.elementIdentifierName == "None" ? "FE_NONE" : data.elementIdentifierName);
				FlashString.Append(data.actionName);
				FlashString.Append((int)data.controllerType);
				FlashString.PopStruct();
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			break;
		}
		// The gamepad view always starts with the sensitivity slider; the rows after it depend on
		// whether a joystick is connected.
		case SWFOptions.ControlType.GAMEPAD:
		{
			SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
			FlashString.Clear();
			// With no joystick there are no bindings to read. Rows are listed from Rewired action
			// categories looked up by id, shown as keyBindingInfo with FE_CONNECT_TO_ASSIGN, and
			// carry no action name or controller type.
			if (!GameInput.Get().HasJoystickConnected())
			{
				FlashString.PushStruct();
				FlashString.Append("FE_CURSOR");
				FlashString.PushStruct();
				FlashString.PushStruct();
				FlashString.Append("FE_GAMEPAD_SENSITIVITY");
				FlashString.Append("slider");
				FlashString.Append(accessibilitySettings.GetFloat("GamepadSpeed", 50f));
				FlashString.Append("OnGamepadSpeedChanged");
				FlashString.PopStruct();
				foreach (Rewired.InputAction action in Rewired.ReInput.mapping.ActionsInCategory(2))
				{
					// The MOUSE_SCROLLWHEEL action gets two rows, with + and - appended to its
					// descriptive name; every other action gets one.
					if (action.name == "MOUSE_SCROLLWHEEL")
					{
						FlashString.PushStruct();
						FlashString.Append("FE_CURSOR_" + action.descriptiveName + "+");
						FlashString.Append("keyBindingInfo");
						FlashString.Append("FE_CONNECT_TO_ASSIGN");
						FlashString.PopStruct();
						FlashString.PushStruct();
						FlashString.Append("FE_CURSOR_" + action.descriptiveName + "-");
						FlashString.Append("keyBindingInfo");
						FlashString.Append("FE_CONNECT_TO_ASSIGN");
						FlashString.PopStruct();
					}
					else
					{
						FlashString.PushStruct();
						FlashString.Append("FE_CURSOR_" + action.descriptiveName);
						FlashString.Append("keyBindingInfo");
						FlashString.Append("FE_CONNECT_TO_ASSIGN");
						FlashString.PopStruct();
					}
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append(string.Empty);
				FlashString.PopStruct();

				FlashString.PushStruct();
				FlashString.Append("FE_CAMERA");
				FlashString.PushStruct();
				foreach (Rewired.InputAction action in Rewired.ReInput.mapping.ActionsInCategory(7))
				{
					FlashString.PushStruct();
					FlashString.Append("FE_CAMERA_" + action.descriptiveName);
					FlashString.Append("keyBindingInfo");
					FlashString.Append("FE_CONNECT_TO_ASSIGN");
					FlashString.PopStruct();
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append(string.Empty);
				FlashString.PopStruct();

				FlashString.PushStruct();
				FlashString.Append("FE_NAVIGATION");
				FlashString.PushStruct();
				foreach (Rewired.InputAction action in Rewired.ReInput.mapping.ActionsInCategory(1))
				{
					FlashString.PushStruct();
					FlashString.Append("FE_NAVIGATION_" + action.descriptiveName);
					FlashString.Append("keyBindingInfo");
					FlashString.Append("FE_CONNECT_TO_ASSIGN");
					FlashString.PopStruct();
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
			}
			else
			{
				FlashString.PushStruct();
				FlashString.Append("FE_CURSOR");
				FlashString.PushStruct();
				FlashString.PushStruct();
				FlashString.Append("FE_GAMEPAD_SENSITIVITY");
				FlashString.Append("slider");
				FlashString.Append(accessibilitySettings.GetFloat("GamepadSpeed", 50f));
				FlashString.Append("OnGamepadSpeedChanged");
				FlashString.PopStruct();
				// With a joystick connected, rows come from the joystick bindings of the MOUSE,
				// CAMERA and NAVIGATION categories, in the same row format as the keyboard view.
				System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> mouseActions = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Joystick, "MOUSE", false);
				foreach (Keybinding.ControlMappingCustom.InputFieldData data in mouseActions)
				{
					FlashString.PushStruct();
					FlashString.Append("FE_CURSOR_" + data.actionName);
					FlashString.Append("keyBinding");
					FlashString.Append(data.elementIdentifierName == "None" ? "FE_NONE" : data.elementIdentifierName);
					FlashString.Append(data.actionName);
					FlashString.Append((int)data.controllerType);
					FlashString.PopStruct();
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append(string.Empty);
				FlashString.PopStruct();

				FlashString.PushStruct();
				FlashString.Append("FE_CAMERA");
				FlashString.PushStruct();
				System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> cameraActions = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Joystick, "CAMERA", false);
				foreach (Keybinding.ControlMappingCustom.InputFieldData data in cameraActions)
				{
					FlashString.PushStruct();
					FlashString.Append("FE_CAMERA_" + data.actionName);
					FlashString.Append("keyBinding");
					FlashString.Append(data.elementIdentifierName == "None" ? "FE_NONE" : data.elementIdentifierName);
					FlashString.Append(data.actionName);
					FlashString.Append((int)data.controllerType);
					FlashString.PopStruct();
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append(string.Empty);
				FlashString.PopStruct();

				FlashString.PushStruct();
				FlashString.Append("FE_NAVIGATION");
				FlashString.PushStruct();
				System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> navigationActions = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Joystick, "NAVIGATION", false);
				foreach (Keybinding.ControlMappingCustom.InputFieldData data in navigationActions)
				{
					FlashString.PushStruct();
					FlashString.Append("FE_NAVIGATION_" + data.actionName);
					FlashString.Append("keyBinding");
					FlashString.Append(data.elementIdentifierName == "None" ? "FE_NONE" : data.elementIdentifierName);
					FlashString.Append(data.actionName);
					FlashString.Append((int)data.controllerType);
					FlashString.PopStruct();
				}
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
				FlashString.Append(string.Empty);
				FlashString.PopStruct();
			}
			break;
		}
		// The TOBII view mixes toggles and sliders with one binding each for keyboard and mouse
		// and two for the gamepad. Indexing [0] requires the keyboard and mouse TOBII categories
		// to hold at least one binding each.
		case SWFOptions.ControlType.TOBII:
		{
			SettingsGroup accessibilitySettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
			FlashString.Clear();
			FlashString.PushStruct();
			FlashString.Append("FE_TOBII");
			FlashString.PushStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_CENTER_AT_GAZE");
			FlashString.Append("bool");
			FlashString.Append(accessibilitySettings.GetBool("CenterAtGaze", true));
			FlashString.Append("OnCenterAtGazeChanged");
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_BUNGEE_AT_GAZE");
			FlashString.Append("bool");
			FlashString.Append(accessibilitySettings.GetBool("BungeeAtGaze", true));
			FlashString.Append("OnBungeeAtGazeChanged");
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_BUNGEE_AT_GAZE_ACTIVATION_DELAY");
			FlashString.Append("slider");
			float activationDelay = accessibilitySettings.GetFloat("BungeeAtGazeActivationDelay", 0.3f);
			// Same delay-to-slider mapping as in FillAccessibilityOptions, so the default 0.3
			// shows as 50.
			FlashString.Append((activationDelay - 0.1f) / 0.4f * 100f);
			FlashString.Append("OnBungeeAtGazeActivationDelayChanged");
			FlashString.PopStruct();

			System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> keyboardGaze = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Keyboard, "TOBII", false);
			FlashString.PushStruct();
			FlashString.Append("FE_KEYBOARD_" + keyboardGaze[0].actionName);
			FlashString.Append("keyBinding");
			FlashString.Append(keyboardGaze[0].elementIdentifierName == "None" ? "FE_NONE" : keyboardGaze[0].elementIdentifierName);
			FlashString.Append(keyboardGaze[0].actionName);
			FlashString.Append((int)keyboardGaze[0].controllerType);
			FlashString.PopStruct();

			System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> mouseGaze = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Mouse, "TOBII", false);
			FlashString.PushStruct();
			FlashString.Append("FE_MOUSE_" + mouseGaze[0].actionName);
			FlashString.Append("keyBinding");
			FlashString.Append(mouseGaze[0].elementIdentifierName == "None" ? "FE_NONE" : mouseGaze[0].elementIdentifierName);
			FlashString.Append(mouseGaze[0].actionName);
			FlashString.Append((int)mouseGaze[0].controllerType);
			FlashString.PopStruct();

			// Fetched whether or not a joystick is connected, but indexed only when one is; with a
			// joystick, [0] and [1] require at least two entries. Without one, info rows asking to
			// connect a gamepad are listed instead.
			System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> gamepadGaze = GameInput.Get().controlMappingCustom.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Joystick, "TOBII", true);
			if (GameInput.Get().HasJoystickConnected())
			{
				FlashString.PushStruct();
				FlashString.Append("FE_GAMEPAD_" + gamepadGaze[0].actionName);
				FlashString.Append("keyBinding");
				FlashString.Append(gamepadGaze[0].elementIdentifierName == "None" ? "FE_NONE" : gamepadGaze[0].elementIdentifierName);
				FlashString.Append(gamepadGaze[0].actionName);
				FlashString.Append((int)gamepadGaze[0].controllerType);
				FlashString.PopStruct();
			}
			else
			{
				FlashString.PushStruct();
				FlashString.Append("FE_GAMEPAD_GAZE_BUTTON_PRIMARY");
				FlashString.Append("keyBindingInfo");
				FlashString.Append("FE_CONNECT_TO_ASSIGN");
				FlashString.PopStruct();
			}

			FlashString.PushStruct();
			FlashString.Append("FE_ZOOM_AT_GAZE");
			FlashString.Append("bool");
			FlashString.Append(accessibilitySettings.GetBool("ZoomAtGaze", true));
			FlashString.Append("OnZoomAtGazeChanged");
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_EXTENDED_VIEW");
			FlashString.Append("bool");
			FlashString.Append(accessibilitySettings.GetBool("ExtendedViewEnabled", true));
			FlashString.Append("OnExtendedViewChanged");
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_EXTENDED_VIEW_RANGE");
			FlashString.Append("slider");
			FlashString.Append(accessibilitySettings.GetFloat("ExtendedViewRange", 0.5f) * 100f);
			FlashString.Append("OnExtendedViewRangeChanged");
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_EXTENDED_VIEW_SENSITIVITY");
			FlashString.Append("slider");
			FlashString.Append(accessibilitySettings.GetFloat("ExtendedViewSensitivity", 0.5f) * 100f);
			FlashString.Append("OnExtendedViewSensitivityChanged");
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_GAMEPAD_WRAP_ON_MOVE");
			FlashString.Append("bool");
			FlashString.Append(accessibilitySettings.GetBool("GamepadWarpOnMove", true));
			FlashString.Append("OnGamepadWarpOnMoveChanged");
			FlashString.PopStruct();

			FlashString.PushStruct();
			FlashString.Append("FE_GAMEPAD_WARP_ON_PRESS_ENABLED");
			FlashString.Append("bool");
			FlashString.Append(accessibilitySettings.GetBool("GamepadWarpOnPress", true));
			FlashString.Append("OnGamepadWarpOnPressChanged");
			FlashString.PopStruct();

			// The second gamepad binding row appears after the warp toggles, and its entry must
			// sit at index 1 of the joystick TOBII list.
			if (GameInput.Get().HasJoystickConnected())
			{
				FlashString.PushStruct();
				FlashString.Append("FE_GAMEPAD_" + gamepadGaze[1].actionName);
				FlashString.Append("keyBinding");
				FlashString.Append(gamepadGaze[1].elementIdentifierName == "None" ? "FE_NONE" : gamepadGaze[1].elementIdentifierName);
				FlashString.Append(gamepadGaze[1].actionName);
				FlashString.Append((int)gamepadGaze[1].controllerType);
				FlashString.PopStruct();
			}
			else
			{
				FlashString.PushStruct();
				FlashString.Append("FE_GAMEPAD_GamepadWarp");
				FlashString.Append("keyBindingInfo");
				FlashString.Append("FE_CONNECT_TO_ASSIGN");
				FlashString.PopStruct();
			}

			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
			break;
		}
		}
		// Whichever case ran cleared FlashString before building, so only that view's rows are
		// sent.
		this.CallSWFMethod("FillControlsOptions", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Only one action waits for input at a time: any pending action is cleared before the clicked
	/// one is marked, and the int from the movie is cast back to Rewired.ControllerType.
	/// </summary>
	public void OnBindingClicked(string action, int controllerType)
	{
		if (GameInput.Get().controlMappingCustom.hasActionClicked)
		{
			GameInput.Get().controlMappingCustom.ClearActionClicked(false);
		}
		GameInput.Get().controlMappingCustom.SetActionClicked((Rewired.ControllerType)controllerType, action);
	}

	public void OnKeyAssigned(string actionName, string keyAssigned)
	{
	}

	/// <summary>
	/// Routes the Back button through the current UI state's OnEscape.
	/// </summary>
	public void OnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}

	/// <summary>
	/// Resolution changes wait for confirmation. OK passes the chosen string to applyResolution,
	/// and Cancel refills the graphics section so the dropdown shows the current size again.
	/// </summary>
	public void OnResolutionChanged(string res)
	{
		UIManager.Get().ShowPopup("UPPER:POPUP_CONFIRMATION_TITLE", "FE_CONFIRMATION_CHANGE_RESOLUTION", new ButtonData[]
		{
			new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(this.applyResolution), res, false),
			new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel", new ButtonCallback(this.ResetOnCancelPopup), null, false)
		});
	}

	private void ResetOnCancelPopup(object value)
	{
		this.FillGraphicsOptions();
	}

	private void applyResolution(object value)
	{
		// Expects width-x-height text: "1280x720" splits on 'x' into 1280 and 720. The current
		// full screen state is kept, and the size is saved in the same text form.
		string[] parts = value.ToString().Split(new char[] { 'x' });
		int width = int.Parse(parts[0]);
		int height = int.Parse(parts[1]);
		UnityEngine.Screen.SetResolution(width, height, UnityEngine.Screen.fullScreen);
		SettingsGroup graphicsSettings = UserSettings.GetSettings(UserSettings.Type.Graphics);
		graphicsSettings.Set("Resolution", width + "x" + height);
		UserSettings.Save();
		// Refills after a 0.1 delay. Screen.SetResolution takes effect only after the current
		// frame, so an immediate refill would still read the old size.
		Coroutine.Invoke(new System.Action(() => this.FillGraphicsOptions()), 0.1f);
	}

	/// <summary>
	/// Turning on full screen under Linux also switches to the last listed resolution, the one
	/// FillGraphicsOptions lists in that mode. Every other case only sets Screen.fullScreen.
	/// </summary>
	public void OnFullScreenOptionChanged(bool fullScreen)
	{
		if (fullScreen && UnityEngine.Application.platform == UnityEngine.RuntimePlatform.LinuxPlayer)
		{
			UnityEngine.Resolution[] resolutions = UnityEngine.Screen.resolutions;
			UnityEngine.Resolution largest = resolutions[resolutions.Length - 1];
			UnityEngine.Screen.SetResolution(largest.width, largest.height, fullScreen);
		}
		else
		{
			UnityEngine.Screen.fullScreen = fullScreen;
		}
		SettingsGroup graphicsSettings = UserSettings.GetSettings(UserSettings.Type.Graphics);
		graphicsSettings.Set("Fullscreen", UnityEngine.Screen.fullScreen);
		UserSettings.Save();
		Coroutine.Invoke(new System.Action(() => this.FillGraphicsOptions()), 0.1f);
	}

	/// <summary>
	/// The quality level arrives as a string index from the dropdown. Unity quality levels carry
	/// their own vSync count, so the saved vsync value is reapplied afterwards, falling back to the
	/// count the new level set when nothing is saved.
	/// </summary>
	public void OnQualityChanged(string idx)
	{
		SettingsGroup graphicsSettings = UserSettings.GetSettings(UserSettings.Type.Graphics);
		UnityEngine.QualitySettings.SetQualityLevel(int.Parse(idx), true);
		UnityEngine.QualitySettings.vSyncCount = graphicsSettings.GetInt("vsync", UnityEngine.QualitySettings.vSyncCount);
		graphicsSettings.Set("Quality", UnityEngine.QualitySettings.GetQualityLevel());
		UserSettings.Save();
		Coroutine.Invoke(new System.Action(() => this.FillGraphicsOptions()), 0.1f);
	}

	/// <summary>
	/// Stores the toggle value under disable_gnn as given; the fill reads the same key, so a
	/// checked box means the key is true.
	/// </summary>
	public void OnGnnChanged(bool disableGNN)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("disable_gnn", disableGNN);
		UserSettings.Save();
	}

	public void OnAdvisorChanged(bool disableAdvisor)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("DisableAdvisor", disableAdvisor);
		UserSettings.Save();
	}

	public void OnAutoTurnChanged(bool autoTurn)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("AutoTurn", autoTurn);
		UserSettings.Save();
	}

	public void OnResearchAdvisorChanged(bool disableResearchAdvisor)
	{
		SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gameplaySettings.Set("DisableResearchAdvisor", disableResearchAdvisor);
		UserSettings.Save();
	}

	/// <summary>
	/// Maps the toggle to 1 or 0 and saves that count rather than the bool;
	/// onGraphicsDefaultsClicked treats a saved 1 as on.
	/// </summary>
	public void OnVerticalSyncChanged(bool vsync)
	{
		UnityEngine.QualitySettings.vSyncCount = vsync ? 1 : 0;
		SettingsGroup graphicsSettings = UserSettings.GetSettings(UserSettings.Type.Graphics);
		graphicsSettings.Set("vsync", UnityEngine.QualitySettings.vSyncCount);
		UserSettings.Save();
	}

	/// <summary>
	/// Parses the dropdown string, so "4" becomes 4, and saves the value Unity reports back after
	/// the assignment.
	/// </summary>
	public void OnAAChanged(string value)
	{
		UnityEngine.QualitySettings.antiAliasing = int.Parse(value);
		SettingsGroup graphicsSettings = UserSettings.GetSettings(UserSettings.Type.Graphics);
		graphicsSettings.Set("AA", UnityEngine.QualitySettings.antiAliasing);
		UserSettings.Save();
	}

	/// <summary>
	/// Updates only the field that FillGraphicsOptions sends next time; the movie passes a double,
	/// which is narrowed to float.
	/// </summary>
	public void OnGammaChanged(double value)
	{
		this.gammaValue = (float)value;
	}

	/// <summary>
	/// Shows a confirmation popup first. OK passes the boxed index to onLanguageOk, and Cancel
	/// refills the interface section.
	/// </summary>
	public void OnLanguageChanged(int languageIndex)
	{
		UIManager.Get().ShowPopup("UPPER:POPUP_CONFIRMATION_TITLE", "FE_CONFIRMATION_LANGUAGE", new ButtonData[]
		{
			new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(this.onLanguageOk), languageIndex, false),
			new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel", new ButtonCallback(this.onLanguageCanceled), null, false)
		});
	}

	/// <summary>
	/// Resolves the index against GetLanguageList, switches by ShortName, then tells the movie that
	/// a language change happened by passing the string "true".
	/// </summary>
	private void onLanguageOk(object languageIndex)
	{
		Localization.Get().ChangeLanguage(Localization.Get().GetLanguageList()[(int)languageIndex].ShortName);
		this.CallSWFMethod("LanguageChanged", new object[]
		{
			"true"
		});
	}

	/// <summary>
	/// Shared cancel handler for all three language popups: refilling the interface section puts
	/// each dropdown back on the current index.
	/// </summary>
	public void onLanguageCanceled(object languageIndex)
	{
		this.FillInterfaceOptions();
	}

	/// <summary>
	/// The view is built from the argument before currentType is updated, so after this returns
	/// currentType names the view just requested.
	/// </summary>
	public void OnControlTypeChanged(int controltype)
	{
		this.FillControlsOptions((SWFOptions.ControlType)controltype);
		this.currentType = (SWFOptions.ControlType)controltype;
	}

	public void ShowVoiceLanguageChangedConfirmPopup(int languageIndex)
	{
		UIManager.Get().ShowPopup("UPPER:POPUP_CONFIRMATION_TITLE", "FE_CONFIRMATION_VOICE_LANGUAGE", new ButtonData[]
		{
			new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(this.OnVoiceLanguageChanged), languageIndex, false),
			new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel", new ButtonCallback(this.onLanguageCanceled), null, false)
		});
	}

	public void ShowSubtitleLanguageChangedConfirmPopup(int languageIndex)
	{
		UIManager.Get().ShowPopup("UPPER:POPUP_CONFIRMATION_TITLE", "FE_CONFIRMATION_SUBTITLE_LANGUAGE", new ButtonData[]
		{
			new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", new ButtonCallback(this.OnSubtitleLanguageChanged), languageIndex, false),
			new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel", new ButtonCallback(this.onLanguageCanceled), null, false)
		});
	}

	/// <summary>
	/// The short name is resolved from GetVoiceLanguageList first. Unlike onLanguageOk, the movie
	/// is told of the change before ChangeVoiceLanguage runs.
	/// </summary>
	public void OnVoiceLanguageChanged(object parameter)
	{
		string shortName = Localization.Get().GetVoiceLanguageList()[(int)parameter].ShortName;
		this.CallSWFMethod("LanguageChanged", new object[]
		{
			"true"
		});
		Localization.Get().ChangeVoiceLanguage(shortName);
	}

	public void OnSubtitleLanguageChanged(object parameter)
	{
		// Resolves against the interface language list, the same list the subtitle dropdown was
		// filled from.
		string shortName = Localization.Get().GetLanguageList()[(int)parameter].ShortName;
		this.CallSWFMethod("LanguageChanged", new object[]
		{
			"true"
		});
		Localization.Get().ChangeSubtitleLanguage(shortName);
	}

	/// <summary>
	/// Saves the flag, then broadcasts it on the shared Messages sink under onShowSubtitlesToogle
	/// so code outside this screen can react.
	/// </summary>
	public void OnShowSubtitleChanged(bool enableSubtitles)
	{
		SettingsGroup interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
		interfaceSettings.Set("ShowSubtitles", enableSubtitles);
		UserSettings.Save();
		SWFOptions.messages.Dispatch(new Message(SWFOptions.onShowSubtitlesToogle, enableSubtitles));
	}

	public void OnShowIntroCinematicChanged(bool value)
	{
		SettingsGroup interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
		interfaceSettings.Set("ShowIntroCinematic", value);
		UserSettings.Save();
	}

	/// <summary>
	/// Resends only the binding labels instead of rebuilding the view. It sends one flat list of
	/// (controller type, action name, element) structs across the keyboard and mouse categories,
	/// plus the joystick categories when a joystick is connected.
	/// </summary>
	public void RefreshOptions()
	{
		Keybinding.ControlMappingCustom mapping = GameInput.Get().controlMappingCustom;
		// Cleared once here because each RefreshKeybinds call appends to the same builder.
		FlashString.Clear();
		this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Keyboard, "STRATEGY_ACTIONS", false));
		this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Keyboard, "TACTICAL_ACTIONS", false));
		this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Keyboard, "CAMERA", false));
		this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Keyboard, "TOBII", false));
		this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Mouse, "TOBII", false));
		if (GameInput.Get().HasJoystickConnected())
		{
			this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Joystick, "MOUSE", false));
			this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Joystick, "CAMERA", false));
			this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Joystick, "NAVIGATION", false));
			this.RefreshKeybinds(mapping.GetActionsAndIdentifiersByCategory(Rewired.ControllerType.Joystick, "TOBII", false));
		}
		this.CallSWFMethod("UpdateKeyBindings", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Appends to the builder the caller has already cleared; the caller sends it. The field order
	/// is controller type, action name, element, with "None" shown as FE_NONE.
	/// </summary>
	private void RefreshKeybinds(System.Collections.Generic.List<Keybinding.ControlMappingCustom.InputFieldData> inputFieldDataList)
	{
		foreach (Keybinding.ControlMappingCustom.InputFieldData data in inputFieldDataList)
		{
			FlashString.PushStruct();
			FlashString.Append((int)data.controllerType);
			FlashString.Append(data.actionName);
			FlashString.Append(data.elementIdentifierName == "None" ? "FE_NONE" : data.elementIdentifierName);
			FlashString.PopStruct();
		}
	}

	/// <summary>
	/// Applies each graphics default through its change handler, so each one is both applied to
	/// Unity and saved, then refills the section. OnQualityChanged also schedules its own delayed
	/// refill.
	/// </summary>
	public void onGraphicsDefaultsClicked()
	{
		SettingsGroup defaults = UserSettings.GetDefaultSettings(UserSettings.Type.Graphics);
		this.OnQualityChanged(defaults.GetInt("Quality", -1).ToString());
		this.OnAAChanged(defaults.GetInt("AA", -1).ToString());
		// A saved vsync count of 1 counts as on, matching what OnVerticalSyncChanged stores.
		this.OnVerticalSyncChanged(defaults.GetInt("vsync", -1) == 1);
		this.OnFullScreenOptionChanged(defaults.GetBool("Fullscreen", false));
		this.FillGraphicsOptions();
	}

	/// <summary>
	/// Applies and saves the default volumes through OnSoundChanged. It then rebuilds the sound
	/// section from those integers directly rather than reading AudioManager, so they already sit
	/// on the 0 to 100 scale without rescaling.
	/// </summary>
	public void onSoundDefaultsClicked()
	{
		SettingsGroup defaults = UserSettings.GetDefaultSettings(UserSettings.Type.Sound);
		int masterVolume = defaults.GetInt("Master", -1);
		int sfxVolume = defaults.GetInt("SFX", -1);
		int voiceVolume = defaults.GetInt("VO", -1);
		int musicVolume = defaults.GetInt("Music", -1);
		this.OnSoundChanged("Master", masterVolume);
		this.OnSoundChanged("SFX", sfxVolume);
		this.OnSoundChanged("VO", voiceVolume);
		this.OnSoundChanged("Music", musicVolume);
		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SOUND_MASTER");
		FlashString.Append(masterVolume);
		FlashString.Append("SetMasterVolume");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SOUND_SFX");
		FlashString.Append(sfxVolume);
		FlashString.Append("SetSFXVolume");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SOUND_CHARACTER");
		FlashString.Append(voiceVolume);
		FlashString.Append("SetVOVolume");
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append("FE_OPTIONS_SOUND_MUSIC");
		FlashString.Append(musicVolume);
		FlashString.Append("SetMusicrVolume");
		FlashString.PopStruct();
		this.CallSWFMethod("FillSoundOptions", new object[]
		{
			FlashString.ToString()
		});
	}

	/// <summary>
	/// Routes each gameplay default through its handler so that it is saved, then refills the
	/// section from the saved values.
	/// </summary>
	public void onGameplayDefaultsClicked()
	{
		SettingsGroup defaults = UserSettings.GetDefaultSettings(UserSettings.Type.Gameplay);
		this.OnGnnChanged(defaults.GetBool("disable_gnn", false));
		this.OnAdvisorChanged(defaults.GetBool("DisableAdvisor", false));
		this.OnResearchAdvisorChanged(defaults.GetBool("DisableResearchAdvisor", false));
		this.OnDisableCameraFocusChanged(defaults.GetBool("DisableOnTurnCameraFocus", false));
		this.OnAutoTurnChanged(defaults.GetBool("AutoTurn", false));
		this.OnStartPausedTextChanged(defaults.GetBool("PauseOnStart", false));
		this.OnStartCameraMode(defaults.GetInt("StartCameraMode", -1));
		this.OnPauseResetCameraMode(defaults.GetInt("ResetCameraMode", -1));
		this.OnEnableAITextChanged(defaults.GetBool("EnableAI", false));
		this.OnShowFirstBattlePopupChanged(defaults.GetBool("ShowFirstBattlePopup", false));
		this.FillGameplayOptions();
	}

	/// <summary>
	/// Content defaults are fixed here rather than read from default settings: retro fleets and
	/// maintain zoom off, both cinematics and the radar on. The radar handler also refreshes a live
	/// galaxy view if one exists.
	/// </summary>
	public void onContentDefaultsClicked()
	{
		this.OnPixelOptionClicked(false);
		this.OnMaintainZoomDuringCameraMoveClicked(false);
		this.OnColonyCinimaticOptionClicked(true);
		this.OnTacticalCinimaticOptionClicked(true);
		this.OnRadarOnOptionClicked(true);
		this.FillContentOptions();
	}

	/// <summary>
	/// Resets joystick, mouse, custom and keyboard mappings to their defaults, resets the movie's
	/// control type dropdown, and returns the screen to the KEYBOARD view.
	/// </summary>
	public void onControlDefaultsClicked()
	{
		GameInput.Get().ResetByDefault(Rewired.ControllerType.Joystick);
		GameInput.Get().ResetByDefault(Rewired.ControllerType.Mouse);
		GameInput.Get().ResetByDefault(Rewired.ControllerType.Custom);
		GameInput.Get().ResetByDefault(Rewired.ControllerType.Keyboard);
		this.CallSWFMethod("resetControlTypeDropDown", new object[0]);
		this.currentType = SWFOptions.ControlType.KEYBOARD;
		// Goes through OnControlTypeChanged so the view is rebuilt and currentType stays set to
		// KEYBOARD.
		this.OnControlTypeChanged((int)this.currentType);
		this.FillControlsOptions(this.currentType);
	}

	/// <summary>
	/// Applies interface defaults without confirmation popups by calling the OK handlers directly,
	/// then saves the display toggles through their handlers.
	/// </summary>
	public void onInterfaceDefaultsClicked()
	{
		SettingsGroup interfaceSettings = UserSettings.GetDefaultSettings(UserSettings.Type.Interface);
		SettingsGroup gameplaySettings = UserSettings.GetDefaultSettings(UserSettings.Type.Gameplay);
		// Finds the default language by ShortName, ignoring case: a stored "EN" matches "en". The
		// index then goes through the same handler as a confirmed popup choice.
		int languageIndex = Localization.Get().GetLanguageList().FindIndex((Language language) => language.ShortName.ToLower().Equals(interfaceSettings.GetString("Language", string.Empty).ToLower()));
		this.onLanguageOk(languageIndex);
		int voiceLanguageIndex = Localization.Get().GetVoiceLanguageList().FindIndex((Language language) => language.ShortName.ToLower().Equals(interfaceSettings.GetString("VoiceLanguage", string.Empty).ToLower()));
		this.OnVoiceLanguageChanged(voiceLanguageIndex);
		int subtitleLanguageIndex = Localization.Get().GetLanguageList().FindIndex((Language language) => language.ShortName.ToLower().Equals(interfaceSettings.GetString("SubtitleLanguage", string.Empty).ToLower()));
		this.OnSubtitleLanguageChanged(subtitleLanguageIndex);
		this.OnShowSubtitleChanged(interfaceSettings.GetBool("ShowSubtitles", false));
		this.OnEnemyFastAnimationChanged(gameplaySettings.GetBool("DisableOthersFleetAnimations", false));
		this.OnPlayerFastAnimationChanged(gameplaySettings.GetBool("DisablePlayerFleetAnimations", false));
		this.OnFloatingTextChanged(gameplaySettings.GetBool("ShowFloatingText", false));
		this.OnShowHealthBarChanged(gameplaySettings.GetInt("ShowHealthBar", -1));
		// The refill comes last so the section shows every default just saved.
		this.FillInterfaceOptions();
	}
}
