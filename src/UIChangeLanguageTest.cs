/*
 * Offers a dropdown of every language and switches the login frontend's language to the one
 * picked. OnStartGUI builds a map from display name to short name and adds the dropdown.
 * OnButtonPressed looks up the pressed button's title in that map.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using DUI;

public class UIChangeLanguageTest : DUIScene
{
    private Dictionary<string, string> languageMap = new Dictionary<string, string>();

    #region Start
    protected override void OnStartGUI()
    {
        float buttonWidth = 100.0f;
        float buttonHeight = 30.0f;
        int testIndex = 10;
        GUIStyle buttonStyle = new GUIStyle(GUI.skin.button);

        Rect position = new Rect(0.0f, 0.0f, buttonWidth, buttonHeight);

        var languagesRawText = Localization.Get().GetLanguageList().Select(m => m.Name).ToArray();
        var languagesShorts = Localization.Get().GetLanguageList().Select(m => m.ShortName).ToArray();

        // Names and short names are paired by index, so both lists must come in the same order; a
        // repeated name makes Dictionary.Add throw.
        for (int i = 0; i < languagesRawText.Count(); i++)
        {
            languageMap.Add(languagesRawText[i], languagesShorts[i]);
        }
       
        DUIDropdown dropdown = new DUIDropdown("Languages", position, testIndex, languagesRawText, buttonStyle, "language", OnButtonPressed);
        dropdown.SetDropdownType(DUIDropdown.DropdownType.MOUSE_HOVER);
        dropdown.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);
        AddChild(dropdown, "languages");
    }
    #endregion



    private void OnButtonPressed(DUI.DUIButton button)
    {
        ChangeLanguage(languageMap[button.GetTitle()]);
        
        
    }

    private void ChangeLanguage(string newLanguageShort)
    {
        WargamingLoginFrontend.Instance.ChangeLanguage(newLanguageShort);
    }
}
