/*
 * Shows the licence agreement in a scrollable panel, picking the text block that matches the
 * language. Awake caches the scroll rect, scrollbar and Agree button, gathers every child object
 * under the scroll rect and hides the placeholder. It then calls SetLanguageContent, which
 * activates one content object, binds it to the scroll rect and localizes both button labels.
 */
using UnityEngine;
using System;
using System.Linq;

/// <summary>
/// Eula panel. 
/// </summary>
public class SecureLoginEULAPanel : MonoBehaviour
{
    UnityEngine.UI.ScrollRect scrollRect;
    UnityEngine.UI.Scrollbar scrollBar;
    GameObject[] content;
    GameObject currentContent;

    UnityEngine.UI.Button AgreeButton;
    UnityEngine.UI.Scrollbar eulaScrollBar;


    /// <summary>
    ///  Find stuff, populate it, anything else...
    /// </summary>
    void Awake()
    {
        
        scrollRect = gameObject.transform.FindChild("Text Panel").FindChild("Eula ScrollRect").GetComponent<UnityEngine.UI.ScrollRect>();

        scrollBar = gameObject.transform.FindChild("Text Panel").FindChild("Eula Scrollbar").GetComponent<UnityEngine.UI.Scrollbar>();

        // Passing true includes inactive children, so the per-language text objects are found
        // while still hidden; the list also holds the scroll rect's own object.
        content = scrollRect.transform.GetComponentsInChildren<RectTransform>(true).Select(m => m.gameObject).ToArray();
        
        var contentObjPlaceholder = content.FirstOrDefault(m => m.name == "EULA PlaceHolder");

        if (contentObjPlaceholder != null)
        {
            contentObjPlaceholder.SetActive(false);
        }

        AgreeButton = transform.FindChild("Agree Button").GetComponent<UnityEngine.UI.Button>();
        AgreeButton.interactable = true;

        eulaScrollBar = transform.FindChild("Text Panel").FindChild("Eula Scrollbar").GetComponent<UnityEngine.UI.Scrollbar>();

        // This is set before the listener is added, so this first value does not reach
        // OnScrollBarValueChange.
        eulaScrollBar.value = 1;
        eulaScrollBar.onValueChanged.AddListener(value => OnScrollBarValueChange(value));
       

        SetLanguageContent();
        
        


    }

    /// <summary>
    /// Sets the Eula in the same language as the game launcher's language.
    /// </summary>
    void SetLanguageContent()
    {
        var settings = UserSettings.GetSettings(UserSettings.Type.Interface);

        // The saved interface language is used only when the system culture matches no short name.
        var language = settings.GetString("Language", string.Empty);
        var languageCode = System.Globalization.CultureInfo.CurrentCulture.Name;

        var languageShorts = Localization.Get().GetLanguageList().Select(m => m.ShortName).ToArray();

        var findedShortLanguage = string.Empty;
        if (languageCode != null && languageCode != string.Empty)
        {
            // Contains needs the whole culture name inside a short name: for culture "en-US" a
            // short name "en" does not match, so the saved setting is used instead.
            findedShortLanguage = languageShorts.FirstOrDefault(m => m.Contains(languageCode));
        }
        if (findedShortLanguage == string.Empty || findedShortLanguage == null)
            findedShortLanguage = language;

        var languageName = Localization.Get().GetLanguageList().FirstOrDefault(m => m.ShortName == findedShortLanguage).Name;

        // The display name is matched as a substring of object names, so the first content object
        // whose name includes it is the one shown.
        currentContent = content.FirstOrDefault(m => m.name.Contains(languageName));
        currentContent.gameObject.SetActive(true);

        // Pointing the scroll rect at the chosen block makes it the scrolled content, and the
        // value 1 puts the scrollbar back at the same end Awake chose.
        scrollRect.content = currentContent.GetComponent<RectTransform>();
        scrollBar.value = 1;

        var agreeButtonText = transform.FindChild("Agree Button").FindChild("Text").GetComponent<UnityEngine.UI.Text>();
        // The label's text in the scene serves as the lookup key and is replaced by its
        // translation, so each label can be translated only once.
        agreeButtonText.text = Localization.Get().GetText(agreeButtonText.text);


        var declineButtonText = transform.FindChild("Decline Button").FindChild("Text").GetComponent<UnityEngine.UI.Text>();
        declineButtonText.text = Localization.Get().GetText(declineButtonText.text);


    }
    void OnScrollBarValueChange(float value)
    {
        if (value <= 0.08f)
        {
        }
    }
}
