/*
 * Runs a standalone test scene for mentat research events: it picks one MentatVisual among the
 * scene's children and lets the user play any research event by key. The user can also switch
 * mentats, toggle subtitles and change subtitle and voice languages through immediate-mode DUI
 * controls. OnAwake resolves the active mentat through SetupDebug, attaches the CameraUsing child
 * to that mentat's camera, creates a subtitle player and records the current languages and
 * subtitle setting. OnStartGUI builds the controls, whose callbacks go to OnButtonPressed,
 * OnSelectOption and OnChooseMentat. The Exit button writes the recorded languages and setting
 * back before invoking onExitCallback.
 */
using UnityEngine;
using DUI;
using System.Collections.Generic;
using System.Linq;

public class MentatResearchVisualTestTool : DUIScene
{
    #region Variables
    public bool showHelp = true;    
    public delegate void DelegateCallback();
    /// <summary>
    /// Invoked by the Exit button after languages and settings are restored; OnAwake sets it to
    /// quit the application when no VelnotoGame instance exists.
    /// </summary>
    public DelegateCallback onExitCallback = null;
    public GameObject mentatCharacter;
    /// <summary>
    /// Race name passed to PlayMentatResearchEvent; set by SetupDebug, SetMentat and ChangeMentat.
    /// </summary>
    string raceName = string.Empty;
    private MentatVisual currentMentatVisual = null;
    /// <summary>
    /// Maps mentat game object names to race names; filled once by SetupDebug and read whenever a
    /// mentat is resolved by its object name.
    /// </summary>
    private Dictionary<string, string> mentatName = new Dictionary<string, string>();
    private const int buttonsCount = 4;
    private float buttonWidth = 250;
    private float buttonHeight = 30;
    /// <summary>
    /// Passed as the height argument of every dropdown built in OnStartGUI.
    /// </summary>
    private int dropDownHeightInButtons = 10;
    private DUIButton exitButton = null;
    private DUIButton showSubtitles = null;
    private Transform cameraUsing = null;
    private DUIDropdown events = null;
    /// <summary>
    /// Set by TestSceneStart; sends SetupDebug down the branch that skips YAML loading and the
    /// backend lookup.
    /// </summary>
    private bool ArtBuildScene = false;

    /// <summary>
    /// Every MentatVisual under this object, inactive ones included; the mentat dropdown lists
    /// their names and ChangeMentat searches them.
    /// </summary>
    MentatVisual[] mentatVisualInstances = null;
    string[] mentatGameobjectName = null;
    private GenericSubtitlePlayer subtitlePlayer = null;
    /// <summary>
    /// Captured in OnAwake, together with the subtitle flag below, so the Exit button can undo any
    /// language changes made while testing.
    /// </summary>
    private Language originalLanguage = null;
    private Language originalSubtitleLanguage = null;
    private Language originalvoiceLanguage = null;
    bool originalShowsubtitles = false;
    #endregion

    #region Initialize
    protected override void OnAwake()
    {
        // Falls back to the first MentatVisual among the children, inactive ones included.
        if ( mentatCharacter == null )
        {
            Debug.LogError("Character Mentat iS NULL!, try to get child with Mentat Visual component...");
            mentatCharacter = GetComponentsInChildren<MentatVisual>(true).FirstOrDefault().gameObject;
        }


        // Must run before the camera setup below, because it sets currentMentatVisual, whose
        // ImportedCamera receives CameraUsing.
        SetupDebug();

        cameraUsing = this.gameObject.transform.FindChild("CameraUsing");
        // Parenting to the mentat camera and zeroing the local transform makes CameraUsing follow
        // that camera; SwitchCameraUsing repeats this when the mentat changes.
        cameraUsing.parent = currentMentatVisual.ImportedCamera.transform;
        cameraUsing.localPosition = new Vector3(0, 0, 0);
        cameraUsing.localRotation = new Quaternion(0, 0, 0, 0);

        // With help off, the LoadScenes and LoadMentats children under CameraUsing are hidden.
        if (!showHelp)
        {
            cameraUsing.FindChild("LoadScenes").gameObject.SetActive(false);
            cameraUsing.FindChild("LoadMentats").gameObject.SetActive(false);
        }

        mentatVisualInstances = gameObject.transform.GetComponentsInChildren<MentatVisual>(true);

        // Without a game instance the tool runs on its own, so exiting closes the application.
        if ( VelnotoGame.Get() == null )
        {
            onExitCallback = () =>
            {
                Application.Quit();
            };
            
        }

        // Only one player is added; ShowSubtitle and CleanSubtitle write through this field.
        if( subtitlePlayer == null )
        {
            subtitlePlayer = this.gameObject.AddComponent<GenericSubtitlePlayer>();
            subtitlePlayer.Create("ContentPrefabs/UI/UI Subtitles Advisor Research");
        }

        this.originalLanguage = Localization.Get().GetCurrentLanguage();
        this.originalSubtitleLanguage = Localization.Get().GetCurrentSubtitleLanguage();
        this.originalvoiceLanguage = Localization.Get().GetCurrentVoiceLanguage();
        
        SettingsGroup setting = UserSettings.GetSettings(UserSettings.Type.Interface);
        // Defaults to false when the setting is missing.
        originalShowsubtitles = setting.GetBool("ShowSubtitles", false);
    }

    protected override void OnStart()
    {
        AudioManager.Ref.Play("MUSIC_RESEARCH");
    }
   
    public void TestSceneStart()
    {
        // Set before SetupDebug so that call takes the ArtBuild branch.
        ArtBuildScene = true; 
        if ( mentatCharacter == null )
        {
            Debug.LogError("Character Mentat iS NULL!!!!!!!!");
        }

        SetupDebug();
    }

    //Needed for ArtBuild
    public void SetupDebug()
    {
        if (!ArtBuildScene)
        {
            // Event definitions and globals are loaded so events can be listed and played.
            YamlHelper.LoadYamls(new List<string>() { "GameplayData/MentatResearchEvent", "GameplayData/Globals" });

            // The Count guard keeps repeated calls from adding the same keys again, which
            // Dictionary.Add would reject with an exception.
            if ( mentatName.Count <= 0 )
            {
                mentatName.Add("alkari_mentat", "Alkari");
                mentatName.Add("bulrathi_mentat", "Bulrathi");
                mentatName.Add("darlok_mentat", "Darlok");
                mentatName.Add("elerian_mentat", "Elerian");
                mentatName.Add("human_mentat", "Human");
                mentatName.Add("klackon_mentat", "Klackon");
                mentatName.Add("meklar_mentat", "Meklar");
                mentatName.Add("mrrshan_mentat", "Mrrshan");
                mentatName.Add("psilon_mentat", "Psilon");
                mentatName.Add("sakkra_mentat", "Sakkra");
                mentatName.Add("silicoid_mentat", "Silicoid");
                mentatName.Add("trilarian_mentat", "Trilarian");
                mentatName.Add("terran_mentat", "Terran");
                mentatName.Add("gnolam_mentat", "Gnolam");
            }

            // Without a backend client the race comes from the mentat object name, e.g.
            // "human_mentat" gives "Human"; that name must be a key above, since the indexer
            // throws for unknown keys. With a client, the local player's race filename is
            // title-cased instead.
            if (Backend.Core.Client.Get() == null)
            {
                raceName = mentatName[mentatCharacter.name];
            }
            else
            {
                raceName = Backend.Core.Client.GetLocalPlayerCivilization().race.filename.ToTitleCase();
            }

            currentMentatVisual = mentatCharacter.GetComponent<MentatVisual>();
        }
        else if (ArtBuildScene)
        {
            // The race again comes from the object name, so mentatName must already hold that key.
            raceName = mentatName[mentatCharacter.name];
            currentMentatVisual = mentatCharacter.GetComponent<MentatVisual>();
        }

        // Routes the visual's subtitle text to ShowSubtitle.
        if (currentMentatVisual != null)
        {
            currentMentatVisual.SetShowSubtitleAction(ShowSubtitle);
        }
    }
    #endregion

    #region UI
    /// <summary>
    /// Builds all controls: events dropdown at top centre, Exit in the bottom-right corner, mentat
    /// dropdown at top left, and the subtitle toggle at top right with the two language dropdowns
    /// stacked below it.
    /// </summary>
    protected override void OnStartGUI()
    {
        //UI Font
        Font font = Resources.Load("Fonts/Laconic_Light") as Font;

        //UI Button Style
        GUIStyle styleButton = new GUIStyle(GUI.skin.button);
        styleButton.font = font;
        styleButton.fontSize = 12;

        //Events dropdown
        Backend.Diplomacy.MentatResearchEvent[] asArray = SerializedData<Backend.Diplomacy.MentatResearchEvent>.ToArray();
        string[] arrayOfStrings = new string[asArray.Length];
        // Each entry title is an event key; OnButtonPressed later passes the pressed title to
        // PlayMentatResearchEvent.
        for (int e = 0; e < asArray.Length; e++)
        {
            arrayOfStrings[e] = asArray[e].key;
        }

        //UI Button Style
        GUIStyle styleDropDown = new GUIStyle(GUI.skin.button);

        Rect rect = new Rect(0, 0, buttonWidth, buttonHeight);
        this.events = new DUIDropdown("Select Event", rect, dropDownHeightInButtons, arrayOfStrings, styleDropDown, "event", OnButtonPressed, null, DUIDropdown.DropdownType.CLICK);
        events.MoveTo(DUIScreenInfo.ScreenPoint.TOP_MID);
        events.SetDropdownType(DUIDropdown.DropdownType.MOUSE_HOVER);
        events.SetGUIStyle(styleButton);

        Color color = Color.white;
        color.a = 0.2f;
        events.SetHoverColor(color);

        AddChild(events, "events");

        // A 100 by 100 button whose lower-right corner sits on DUIScreenInfo.bottomRight;
        // OnButtonPressed recognises it by reference, not by label.
        exitButton = new DUIButton(new Rect(DUIScreenInfo.bottomRight.x - 100, DUIScreenInfo.bottomRight.y - 100, 100, 100), "Exit", OnButtonPressed, null);
        exitButton.SetGUIStyle(styleDropDown);
        AddChild(exitButton);

        //Dropdown mentat
        GUIStyle style = new GUIStyle(GUI.skin.label);
        style.font = font;
        style.fontSize = 12;
        style.alignment = TextAnchor.UpperLeft;

        // Titles are game object names, so OnChooseMentat and ChangeMentat can match them back to
        // mentatVisualInstances.
        mentatGameobjectName = mentatVisualInstances.Select(m => m.gameObject.name).ToArray();
        DUIDropdown dropdown = new DUIDropdown("Choose Mentat", rect, dropDownHeightInButtons, mentatGameobjectName, styleDropDown, "mentat", OnChooseMentat, null, DUIDropdown.DropdownType.CLICK);
        dropdown.MoveTo(DUIScreenInfo.ScreenPoint.TOP_LEFT);
        dropdown.SetDropdownType(DUIDropdown.DropdownType.MOUSE_HOVER);
        AddChild(dropdown, "mentatDropdown");

        //Show Subtitles
        string subtitleString = "Show Subtitles";
        // The title names the action the next click performs: with subtitles saved as shown, it
        // reads "Hide Subtitles".
        if ( this.originalShowsubtitles )
        {
            subtitleString = "Hide Subtitles";
        }
        this.showSubtitles = new DUIButton(rect, subtitleString, OnSelectOption, null);
        this.showSubtitles.SetLabel("subtitles");
        this.showSubtitles.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);
        this.showSubtitles.SetGUIStyle(styleDropDown);
        // The current on/off state travels as the button's user data and is flipped by
        // OnSelectOption.
        this.showSubtitles.SetUserData(this.originalShowsubtitles);

        AddChild(this.showSubtitles, "showSubtitles");

        // ***** Subtitles dropdown
        string[] subtitleArrayLanguages = Localization.Get().GetLanguageList().Select(m => m.Name).ToArray();

        DUIDropdown subtitleDropdown = new DUIDropdown("Subtitle Language", rect, dropDownHeightInButtons, subtitleArrayLanguages, styleDropDown, "subtitleLanguages", OnButtonPressed, null, DUIDropdown.DropdownType.CLICK);
        subtitleDropdown.SetDropdownType(DUIDropdown.DropdownType.MOUSE_HOVER);
        // Placed directly under the subtitle toggle.
        subtitleDropdown.SetPosition(this.showSubtitles.GetPosition() + new Vector2(0, this.showSubtitles.GetHeight()));
        subtitleDropdown.hideOnClick = true;
        subtitleDropdown.markLastButton = true;
        // Each entry carries its Language object, which OnButtonPressed reads back with
        // GetUserData<Language>; titles and objects both come from GetLanguageList, so they line
        // up only if it returns the same order each time.
        subtitleDropdown.GetDUIScroll().SetUserDataToEachButtonChild(Localization.Get().GetLanguageList().ToArray());
        AddChild(subtitleDropdown, "subtitleLanguagesDropdown");

        // ***** voice dropdown 
        string[] voiceArrayLanguages = Localization.Get().GetVoiceLanguageList().Select(m => m.Name).ToArray();

        DUIDropdown voiceDropdown = new DUIDropdown("Voice Language", rect, dropDownHeightInButtons, voiceArrayLanguages, styleDropDown, "voiceLanguages", OnButtonPressed, null, DUIDropdown.DropdownType.CLICK);
        voiceDropdown.SetDropdownType(DUIDropdown.DropdownType.MOUSE_HOVER);
        // Offset down from the subtitle dropdown by one dropdown height.
        voiceDropdown.SetPosition(subtitleDropdown.GetPosition() + new Vector2(0, voiceDropdown.GetHeight()));
        voiceDropdown.hideOnClick = true;
        voiceDropdown.markLastButton = true;
        voiceDropdown.GetDUIScroll().SetUserDataToEachButtonChild(Localization.Get().GetVoiceLanguageList().ToArray());
        AddChild(voiceDropdown, "voiceLanguageDropdown");
    }
    #endregion

    #region UI Mentats
    /// <summary>
    /// Looks the player up on this object rather than using the subtitlePlayer field, and does
    /// nothing if none is attached.
    /// </summary>
    private void OnShowSubtitles( bool  show )
    {
        GenericSubtitlePlayer subtitlePlayer = this.gameObject.GetComponent<GenericSubtitlePlayer>();
        if ( subtitlePlayer != null )
        {
            if ( show ) subtitlePlayer.Show();
            else subtitlePlayer.Hide(false);
        }
    }

    private void OnSelectOption(DUIButton button)
    {
        switch (button.GetLabel())
        {
            case "subtitles":
                // The type check guards the unboxing cast below; a button without bool user data
                // is ignored.
                if (button.GetUserData() != null && (button.GetUserData().GetType() == typeof(System.Boolean)))
                {
                    // Example: stored false means hidden, so the click yields true, shows the
                    // player, stores true and retitles the button to "Hide Subtitles".
                    bool showSubtitles = !(bool)button.GetUserData();
                    OnShowSubtitles(showSubtitles);

                    button.SetUserData(showSubtitles);

                    if ( ! showSubtitles )
                    {
                        button.SetTitle("Show Subtitles");
                    }
                    else
                    {
                        button.SetTitle("Hide Subtitles");
                    }

                    //SAVING .. 
                    SettingsGroup setting = UserSettings.GetSettings(UserSettings.Type.Interface);
                    setting.Set("ShowSubtitles", showSubtitles);
                    UserSettings.Save();
                }
                break;
        }
    }

    
    #endregion

    #region Actions
    /// <summary>
    /// Shared by the Exit button, both language dropdowns and the events dropdown, checked in that
    /// order.
    /// </summary>
    private void OnButtonPressed(DUIButton button)
    {
        if (button == exitButton)
        {
            // Restored by ShortName, the same key the change methods below pass to Localization.
            Localization.Get().ChangeLanguage(this.originalLanguage.ShortName);
            Localization.Get().ChangeSubtitleLanguage(this.originalSubtitleLanguage.ShortName);
            Localization.Get().ChangeVoiceLanguage(this.originalvoiceLanguage.ShortName);

            SettingsGroup setting = UserSettings.GetSettings(UserSettings.Type.Interface);
            setting.Set("ShowSubtitles", this.originalShowsubtitles);
            UserSettings.Save();

            if (onExitCallback != null)
            {
                onExitCallback();
            }
        }
        else if (button.GetLabel() == "subtitleLanguages")
        {
            // Entries without a Language as user data are ignored.
            Language language = button.GetUserData<Language>();
            if (language != null)
            {
                ChangeSubtitleLanguage(button.GetUserData<Language>());
            }
        }
        else if (button.GetLabel() == "voiceLanguages")
        {
            Language language = button.GetUserData<Language>();
            if (language != null)
            {
                ChangeVoiceLanguage(language);
            }
        }
        else
        {
            // Any other button is taken as an event entry: its title is the event key played for
            // the current race.
            Debug.Log("[MentatResearchVisualTestTool] Pressed Event button. Playing Research Event: " + button.GetTitle());
            currentMentatVisual.PlayMentatResearchEvent(raceName, button.GetTitle());
            // ShowText only logs the key of the event now playing.
            ShowText(currentMentatVisual.GetCurrentResearchEventTextKey());
        }
    }
    #endregion

    /// <summary>
    /// Called in ArtBuild
    /// </summary>
    public void SetMentat( string raceName, MentatVisual mentat )
    {
        // Also updates mentatCharacter, so later SetupDebug calls resolve this same mentat.
        this.raceName = raceName;
        this.currentMentatVisual = mentat;
        this.mentatCharacter = mentat.gameObject;

        if (this.currentMentatVisual != null)
        {
            this.currentMentatVisual.SetShowSubtitleAction(ShowSubtitle);
        }
    }

    public void ShowText(string text)
    {
        Debug.Log("[MentatResearchVisualTestTool] Mentat Says: " + text);
    }

    void OnChooseMentat(DUIButton button)
    {

        string gameobjectName = string.Empty;

        // Only entries from the mentat dropdown whose titles appear in mentatGameobjectName lead
        // to a switch.
        if (button.GetLabel() == "mentat")
        {
            gameobjectName = button.GetTitle();
        }

        if (gameobjectName != string.Empty &&
            mentatGameobjectName.Contains(gameobjectName))
        {
            ChangeMentat(gameobjectName);
        }
    }

    void ChangeMentat(string mentatGameobjectName)
    {
        // The subtitle is cleared even when no switch follows.
        CleanSubtitle();
        // If several instances share a name, the last one wins.
        MentatVisual mv = mentatVisualInstances.LastOrDefault(m => m.gameObject.name ==  mentatGameobjectName);

        // Choosing the mentat already shown does nothing.
        if (mv != null && currentMentatVisual != mv)
        {
            // The old mentat's voice is stopped before it is hidden, and the new mentat is
            // activated before the old one is deactivated.
            currentMentatVisual.StopVoice();

            mv.gameObject.SetActive(true);
            currentMentatVisual.gameObject.SetActive(false);

            currentMentatVisual = mv;

            // The object name must be a key of mentatName, because the indexer throws otherwise.
            SetMentat(this.mentatName[mentatGameobjectName], this.currentMentatVisual);
            
            // Moves CameraUsing onto the new mentat's camera.
            SwitchCameraUsing();

            if (this.currentMentatVisual != null)
            {
                this.currentMentatVisual.SetShowSubtitleAction(this.ShowSubtitle);
            }
        }
    }

    void ChangeSubtitleLanguage(Language newSubtitleLanguage)
    {
        Localization.Get().ChangeSubtitleLanguage(newSubtitleLanguage.ShortName);

        // Shows the current event's text again in the new subtitle language, so the change is
        // visible at once.
        ShowSubtitle(Localization.Get().GetCurrentSubtitleLanguage().GetText(currentMentatVisual.GetCurrentResearchEventTextKey()));
    }

    void ChangeVoiceLanguage(Language newVoiceLanguage)
    {
        Localization.Get().ChangeVoiceLanguage(newVoiceLanguage.ShortName);
    }

    void SwitchCameraUsing()
    {
        // Enables the first Camera under the new mentat and reparents CameraUsing to it with a
        // zeroed local transform, as OnAwake does for the first mentat.
        currentMentatVisual.gameObject.transform.GetComponentInChildren<Camera>().enabled = true;
        cameraUsing.parent = currentMentatVisual.gameObject.transform.GetComponentInChildren<Camera>().transform;
        cameraUsing.localPosition = new Vector3(0, 0, 0);
        cameraUsing.localRotation = new Quaternion(0, 0, 0, 0);
    }

    void ShowSubtitle(string text)
    {
        subtitlePlayer.SetText(text);
    }

    void CleanSubtitle()
    {
        // An empty string blanks the subtitle text.
        subtitlePlayer.SetText(string.Empty);
    }
}
