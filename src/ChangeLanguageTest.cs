/*
 * Shows a hover dropdown at the top right listing languages by long name. Picking one maps the
 * long name back to its short name and passes it to Localization.ChangeLanguage.
 */
using UnityEngine;
using DUI;
using System.Linq;
using System.Collections.Generic;

public class ChangeLanguageTest : DUIScene
{
	private Dictionary<string, string> languageMap = new Dictionary<string, string>();

	protected override void OnStartGUI()
	{
		float width = 100;
		float height = 30;
		int fontSize = 10;

		GUIStyle style = new GUIStyle(GUI.skin.button);

		Rect languageButtonRect = new Rect(0, 0, width, height);

		string[] languagesLongNames = Localization.Get().GetLanguageList().Select(m => m.Name).ToArray();
		string[] languagesShortNames = Localization.Get().GetLanguageList().Select(m => m.ShortName).ToArray();

		for(int ctr = 0; ctr < languagesLongNames.Count(); ctr++)
		{
			// Both arrays come from the same language list, so their indices line up.
			// Dictionary.Add throws if two languages share a long name.
			languageMap.Add(languagesLongNames[ctr], languagesShortNames[ctr]);
		}

		DUIDropdown languageDropdown = new DUIDropdown("Languages", languageButtonRect, fontSize, languagesLongNames, style, "language", OnButtonPressed, null, DUIDropdown.DropdownType.CLICK);
		// The dropdown is built as CLICK and then switched to MOUSE_HOVER.
		languageDropdown.SetDropdownType( DUIDropdown.DropdownType.MOUSE_HOVER );
		languageDropdown.MoveTo(DUIScreenInfo.ScreenPoint.TOP_RIGHT);

		AddChild(languageDropdown, "languages");
	}

	private void OnButtonPressed(DUIButton button)
	{
		// The button title must be a long name from the map, otherwise the lookup throws
		// KeyNotFoundException.
		ChangeLanguage(languageMap[button.GetTitle()]);
	}

	private void ChangeLanguage(string newLanguageShort)
	{
		Localization.Get().ChangeLanguage(newLanguageShort);
	}
}
