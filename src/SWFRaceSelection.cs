/*
 * Builds the race-selection menu screen and the UI state that hosts it. When the state is
 * presented, it recreates the movie. The movie reads every major-civilization race from serialized
 * data, packs each race's fields and base perks into one nested FlashString and passes it to the
 * Flash side, then starts the intro animation. Button callbacks from the movie stop voice-over,
 * move the main-menu camera and then either push the match-setup state and create a single-player
 * game, or pop back. The chosen race key, or the custom-race popup's base race, decides the
 * keyboard colour the state applies.
 */
using System.Linq;
using System.Collections.Generic;

using UnityEngine;
using Scaleform;

using Backend;
using Backend.Civilizations;

public class SWFRaceSelection : SWFMovie
{
    /// <summary>
    /// Stays empty until OnRaceSelected runs; while it is empty and no popup is open,
    /// UIStateRaceSelection.ApplyKeyboardScheme lights nothing.
    /// </summary>
    public string selectedRaceKey = string.Empty;

    public SWFRaceSelection(string swfPath)
        : base(swfPath, ScaleModeType.SM_ShowAll)
	{
	}

	public void FillCivsData()
	{
        // Clearing first means the string sent at the end holds only this call's structure; the
        // client's game init runs before the race data is read.
        FlashString.Clear();
        Backend.Core.Client.Get().InitGame();

        RaceType[] raceTypes;
        SerializedData<RaceType>.ToArray(out raceTypes);
        // Sorting descending on a bool puts available races (true) ahead of unavailable ones, and
        // LINQ ordering is stable, so each group keeps its serialized order.
        raceTypes = raceTypes.OrderByDescending(r => r.isAvailable).ToArray();

        for (int i = 0; i < raceTypes.Length; ++i)
        {
            // Only major-civilization races are sent; every other race type is skipped entirely.
            if (raceTypes[i].type == MajorCivilization.TYPE)
            {
                // One struct per race, whose field order is read positionally by the Flash side:
                // key, name, color, thumbnail, logo, first emperor name, short and long
                // description, major flag, availability, filename, audio, then a nested perk list
                // and an unavailable-text key.
                FlashString.PushStruct();
                FlashString.Append(raceTypes[i].key);
                FlashString.Append(raceTypes[i].name);
                FlashString.Append(raceTypes[i].color);
                FlashString.Append(raceTypes[i].thumbnail);
                FlashString.Append(raceTypes[i].logo);
                // Indexing [0] needs every major race to have at least one emperor name, or this
                // throws.
                FlashString.Append(raceTypes[i].emperorNames[0]);
                FlashString.Append(raceTypes[i].shortDescription);
                FlashString.Append(raceTypes[i].description);
                FlashString.Append(raceTypes[i].type == MajorCivilization.TYPE);
                // False only for one of the four gated races whose availability check fails; see
                // CheckDLCRace.
                FlashString.Append(CheckDLCRace(raceTypes[i].key));
                FlashString.Append(raceTypes[i].filename);
                FlashString.Append(raceTypes[i].audio);
                FlashString.PushStruct();

                // Keeps only perks with a level above zero, so perks a race lacks are never
                // listed.
                List<KeyValuePair<RacialPerk, int>> perks = raceTypes[i].GetBaseRacialPerks().Where(p => p.Value > 0).Cast<KeyValuePair<RacialPerk, int>>().ToList();

                foreach (var pair in perks)
                {
                    var perk = pair.Key;
                    var perkLevel = pair.Value;

                    FlashString.PushStruct();
                    FlashString.Append(perk.GetLevelIcon(perkLevel));
                    string categoryText = string.Empty;

                    // Only perks without subperks get a localized category prefix, so the line
                    // reads "Category: level name"; perks with subperks show the level name alone.
                    if (perk.subperks.Count == 0)
                    {
                        categoryText = Localization.Get().GetText(perk.category) + ": ";
                    }

                    string textInfo = string.Format("{0}{1}", categoryText, Localization.Format(perk.GetLevelName(perkLevel), perk.GetLevelDescriptionParameter(perkLevel)));
                    FlashString.Append(textInfo);

                    // Perks with subperks send their key as the third field; the rest send a
                    // prebuilt tooltip: the level icon markup, the heading in bold upper case, a
                    // blank line, then the formatted level description.
                    if (perk.subperks.Count > 0)
                    {
                        FlashString.Append(perk.key);
                    }
                    else
                    {
                        FlashString.Append(StringEnrichment.Get().ToFlashIconWithPath(perk.GetLevelIcon(perkLevel)) +
                                           string.Format("{0}\n\n{1}", "<b>" + textInfo.ToUpper() + "</b>",
                                                              Localization.Format(perk.GetLevelDescription(perkLevel), perk.GetLevelDescriptionParameter(perkLevel))));
                    }

                    FlashString.PopStruct();
                }

                // An empty entry follows the last perk before the perk list is closed, which also
                // happens when a race has no perks.
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
                // Terran gets its own unavailable-text key; every other race shares the DLC one.
                FlashString.Append(raceTypes[i].key == "race_terran" ? "ID_UNAVAILABLE_RACE_TERRAN" : "ID_UNAVAILABLE_RACE_DLC");
                FlashString.PopStruct();
            }
        }

        CallSWFMethod("FillCivsData", FlashString.ToString());
	}

    /// <summary>
    /// Returns false only when the key is one of the four listed races and the client's matching
    /// availability check fails. For example, "race_gnolam" with GnolamAvailable() false gives
    /// false, while any unlisted race key gives true.
    /// </summary>
    private bool CheckDLCRace(string raceKey)
    {
        if((raceKey == "race_terran" || raceKey == "race_gnolam" || raceKey == "race_elerians" || raceKey == "race_trilarians")) 
        {
            if(raceKey.Contains("race_terran") && false == Backend.Core.Client.Get().TerranKhanateAvailable())
            {
                return false;
            }
            if(raceKey.Contains("race_gnolam") && false == Backend.Core.Client.Get().GnolamAvailable())
            {
                return false;
            }
            if(raceKey.Contains("race_elerians") && false == Backend.Core.Client.Get().ElerianAvailable())
            {
                return false;
            }
            if(raceKey.Contains("race_trilarians") && false == Backend.Core.Client.Get().TrilarianAvailable())
            {
                return false;
            }
        }

        return true;
    }

	public void OnCustomRaceClicked()
	{
        // GetState's cast throws if the registered state is not a UIStateRaceSelection.
        var state = UIManager.Get().GetState<UIStateRaceSelection>();
        // The popup is opened with the race held by MainMenuController rather than
        // selectedRaceKey; voice-over and the audio coroutine are stopped after it opens.
        state.OpenCustomRacePopup(MainMenuController.Get().PlayerSelectedRace);

        AudioManager.Ref.StopChannel("VO");
        MainMenuController.Get().StopPlayAudioCorrutine();
	}

    public override void OnShowTooltip(string tooltip, params object[] additionalData)
    {
        var tooltipData = TooltipGenerator.Get().GetTooltip(tooltip, null, additionalData);
        UIManager.Get().ShowTooltip(tooltipData, this);
    }

    public void OnRaceSelected(string key, string audioKey)
    {
        // Stopping the voice channel first keeps the previous race's line from overlapping the new
        // emperor's audio. The key is stored before the keyboard scheme is reapplied so the state
        // can read it.
        AudioManager.Ref.StopChannel("VO");

        MainMenuController.Get().ShowEmperor(key, audioKey);

        selectedRaceKey = key;
        Owner.ApplyKeyboardSchemeEx();
    }

    /// <summary>
    /// The order is: stop audio, hide the emperor, push a fresh match-setup state and clear it,
    /// move the camera, then create the single-player game with the race stored on
    /// MainMenuController.
    /// </summary>
    public void OnNextClicked()
    {
        AudioManager.Ref.StopChannel("VO");
        MainMenuController.Get().StopPlayAudioCorrutine();

        MainMenuController.Get().HideCurrentEmperor();

        UIManager.Get().PushState(new UIState("matchSetup"));
        UIManager.Get().GetCurrentState().Clear();

        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.MatchSetup);

        Backend.Core.Client.Get().CreateSinglePlayer(MainMenuController.Get().PlayerSelectedRace);
    }

    /// <summary>
    /// Same sequence as OnNextClicked, except the game is created with the literal key
    /// "race_random".
    /// </summary>
    public void OnRandomNextClicked()
    {
        AudioManager.Ref.StopChannel("VO");
        MainMenuController.Get().StopPlayAudioCorrutine();

        MainMenuController.Get().HideCurrentEmperor();

        UIManager.Get().PushState(new UIState("matchSetup"));
        UIManager.Get().GetCurrentState().Clear();

        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.MatchSetup);

        Backend.Core.Client.Get().CreateSinglePlayer("race_random");
    }

    /// <summary>
    /// Reverses the forward path: hides the emperor, returns the camera to the single-player
    /// position and pops this race-selection state before stopping audio.
    /// </summary>
    public void OnBackClicked()
    {
        MainMenuController.Get().HideCurrentEmperor();

        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.SinglePlayer);

        UIManager.Get().PopState<UIStateRaceSelection>(true);

        AudioManager.Ref.StopChannel("VO");
        MainMenuController.Get().StopPlayAudioCorrutine();
    }

    public void SkipAnimation()
    {
        CallSWFMethod("SkipAnimation");
    }

    public void PlayAnimation()
    {
        CallSWFMethod("PlayAnimation");
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        // Navigation actions are polled only while the movie accepts mouse events. CONFIRM starts
        // a random-race game and ADVANCE starts one with the chosen race.
        if (SWFMouseButton.NONE != AcceptMouseEvents())
        {
            if (GameInput.Get().GetNavigationActionDown("CONFIRM"))
            {
                OnRandomNextClicked();
            }
            if (GameInput.Get().GetNavigationActionDown("ADVANCE"))
            {
                OnNextClicked();
            }
        }

    }

}

public class UIStateRaceSelection : UIState {
    /// <summary>
    /// Recreated on every OnPresented; the escape and keyboard-scheme logic read it.
    /// </summary>
    private SWFRaceSelection swfRaceSelection = null;
    /// <summary>
    /// Non-null only while the custom-race popup is open; ApplyKeyboardScheme uses that to prefer
    /// the popup's base race.
    /// </summary>
    private SWFCustomRacePopup swfCustomRacePopup = null;

    public UIStateRaceSelection()
            : base(string.Empty)
    {
    }

	public override void OnPresented (UIState from)
	{
		// Removing any earlier instance before adding keeps a single race screen when the state is
		// presented again; the data is filled before the animation plays.
		RemoveSWF<SWFRaceSelection>(true);
		swfRaceSelection = AddSWF<SWFRaceSelection>(string.Empty, true, false);
        swfRaceSelection.FillCivsData();
        swfRaceSelection.PlayAnimation();
	}

    public void OpenCustomRacePopup(string baseRace)
    {
        swfCustomRacePopup = AddSWF<SWFCustomRacePopup>(string.Empty, true, false);
        swfCustomRacePopup.Fill(string.Empty, false);

        // Both the state and the race screen are blurred behind the popup, and the keyboard scheme
        // is reapplied so the colour follows the popup's base race.
        Blur(true);
        swfRaceSelection.Blur(true);
        ApplyKeyboardSchemeEx();
    }

    public void CloseCustomRacePopup()
    {
        // Nulling the field after removal makes the following ApplyKeyboardSchemeEx fall back to
        // the race screen's selected key.
        Blur(false);
        swfCustomRacePopup.ResetValues();

        RemoveSWF<SWFCustomRacePopup>(true);
        swfCustomRacePopup = null;
        ApplyKeyboardSchemeEx();
    }

    public override bool OnEscape()
    {
        // Escape closes the popup when it is open and otherwise acts like the back button;
        // returning true in both cases.
        if (movies.Contains(swfCustomRacePopup))
        {
            CloseCustomRacePopup();
        }
        else
        {
            swfRaceSelection.OnBackClicked();
        }

        return true;
    }

    protected override void ApplyKeyboardScheme()
    {
        // The popup's base race takes precedence over the screen's selection. If neither gives a
        // key, the method returns without touching the keyboard.
        string raceKey = null;

        if (swfCustomRacePopup != null)
        {
            raceKey = swfCustomRacePopup.selectedBaseRace;
        }
        else if (swfRaceSelection != null && !string.IsNullOrEmpty(swfRaceSelection.selectedRaceKey))
        {
            raceKey = swfRaceSelection.selectedRaceKey;
        }

        if (string.IsNullOrEmpty(raceKey)) return;

        var race = SerializedData<RaceType>.Get(raceKey);

        // Colours the main key block in the race colour, then Flush sends the change to the
        // device.
        LogitechKeyboardManager.Get().GetKeys(KeyZone.Keypad).ForEach(k => k.Set(Utils.IntToColor(race.color), 1));

        LogitechKeyboardManager.Get().Flush();
    }
}
