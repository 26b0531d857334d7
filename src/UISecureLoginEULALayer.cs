/*
 * Shows a scrolling EULA and privacy-policy text for the current UI language, with accept and
 * decline buttons. On awake, LoadContentFile picks asset paths from the two static language maps
 * and builds a cached LanguageContentData that loads both texts and splits them into lines. It
 * then clones a hidden "Item" template under the scroll content once per line. Buttons are enabled
 * only after the Enter animation finishes. Presses go through OnButtonPressed to the accept or
 * decline delegates that other code registers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
 
public class UISecureLoginEULALayer : UILayer
{
    /// <summary>
    /// Loads one language's EULA and privacy text and keeps it split into lines; LoadContentFile
    /// caches one instance per language code so those assets are read once per language.
    /// </summary>
    class LanguageContentData
    {
        private byte[] byteData;
        private string stringData = string.Empty;
        private string[] splitedStringData;

        /// <summary>
        /// Each text falls back to the English path, with a warning, when its asset comes back null
        /// or empty. If English is missing too, C# treats the null operand in the final
        /// concatenation as an empty string, so the split still yields at least one entry.
        /// </summary>
        public LanguageContentData(string eulaFilePath, string privacyPolicyFilePath)
        {
            string acceptData = AssetManager.Get().Resource<string>(eulaFilePath, false);
            if (string.IsNullOrEmpty(acceptData))
            {
                string message = "[UISecureLoginEULALayer] can not get EULA text from file: [{0}] Using Default EULA in Language: English!";
                message = StringEnrichment.Format(message, eulaFilePath);
                Debug.LogWarning(message);

                acceptData = AssetManager.Get().Resource<string>(eulaFileMap[defaultLanguage], false);
            }

            if (acceptData != null && acceptData != string.Empty)
            {
                // Each line feed becomes a line feed followed by the platform newline, so the
                // split below gives an extra entry after every original line. Example with "\n" as
                // newline: "A\nB" becomes "A\n\nB" and splits into "A", "", "B"; with "\r\n" it
                // gives "A", "\r", "B".
                acceptData = acceptData.Replace("\n", "\n" + Environment.NewLine);
            }

            string privacyData = AssetManager.Get().Resource<string>(privacyPolicyFilePath, false);
            if (string.IsNullOrEmpty(privacyData))
            {
                string message = "[UISecureLoginEULALayer] can not get Privacy Policy Text from file: [{0}] Using Default Privacy Policy in Language: English!";
                message = StringEnrichment.Format(message, privacyPolicyFilePath);
                Debug.LogWarning(message);

                privacyData = AssetManager.Get().Resource<string>(privacyPolicyFileMap[defaultLanguage], false);
            }

            if (privacyData != null && privacyData != string.Empty)
            {
                privacyData = privacyData.Replace("\n", "\n" + Environment.NewLine);
            }

            string fullText = (acceptData + privacyData);
            // Each element becomes one Text item in the scroll list, EULA lines first, then
            // privacy-policy lines.
            splitedStringData = fullText.Split('\n');
        }

        public string GetStringData()
        {
            return stringData;
        }

        public string[] GetSplittedStringData()
        {
            return splitedStringData;
        }

        public byte[] GetByteData()
        {
            return byteData;
        }
    }

    /// <summary>
    /// Used for fallback paths both in LoadContentFile and inside LanguageContentData, so both maps
    /// must contain this key or those lookups throw KeyNotFoundException.
    /// </summary>
    private const string defaultLanguage = "en";
    /// <summary>
    /// Maps a language short name to its EULA asset; "es-la" shares the "es-es" file, and unlisted
    /// languages fall back to English.
    /// </summary>
    private static Dictionary<string, string> eulaFileMap = new Dictionary<string, string> { { "en", "Localization/eula_en.txt" },
                                                                                             { "ru", "Localization/eula_ru.txt" },
                                                                                             { "de", "Localization/eula_de.txt" },
                                                                                             { "fr", "Localization/eula_fr.txt" },
                                                                                             { "pl", "Localization/eula_pl.txt" },
                                                                                             { "cs", "Localization/eula_cs.txt" },
                                                                                             { "tr", "Localization/eula_tr.txt" },
                                                                                             { "es-es", "Localization/eula_es-es.txt" },
                                                                                             { "es-la", "Localization/eula_es-es.txt" },
                                                                                             { "pt-br", "Localization/eula_pt-br.txt" },
                                                                                             { "ko", "Localization/eula_ko.txt" },
                                                                                             { "jp", "Localization/eula_jp.txt" } };

    /// <summary>
    /// Only two languages have their own policy; for example, "de" pairs eula_de.txt with
    /// privacy_policy_en.txt.
    /// </summary>
    private static Dictionary<string, string> privacyPolicyFileMap = new Dictionary<string, string> { { "en", "Localization/privacy_policy_en.txt" },
                                                                                                       { "ru", "Localization/privacy_policy_ru.txt" } };

    private Button declineButton;
    private Button acceptButton;

    private ScrollRect scrollRect;
    private Scrollbar scrollBar;
    private Transform viewPort;
    private Transform content;

    // Languages
    private List<GameObject> instanciateItems = new List<GameObject>();
    private Dictionary<string, LanguageContentData> contentData = new Dictionary<string, LanguageContentData>();

    // Actions
    private Action onAcceptButtonAction;
    private Action onDeclineButtonAction;

    /// <summary>
    /// Component lookups come first because every later step uses them, and the scrollbar is moved
    /// only after the line items exist.
    /// </summary>
    protected override void OnAwake()
    {
        acceptButton   = GetUIComponent<Button>("Ok Button");
        declineButton  = GetUIComponent<Button>("No Button");
        scrollRect = GetUIComponent<ScrollRect>("Scroll View");
        scrollBar = GetUIComponent<Scrollbar>("Scrollbar Vertical");
        viewPort = scrollRect.transform.FindChild("Viewport");
        content = viewPort.FindChild("Content");
        content.GetComponent<RectTransform>().localPosition = Vector3.zero;
        ResetTriggers();
        LoadContentFile();
        scrollBar.value = 1.0F;//// For Go TOP

        // @NOTE : Enable GameObject on Editor!!
        content.gameObject.SetActive(true);
    }

    /// <summary>
    /// Builds or reuses the cached text for the current language and appends one cloned Text item
    /// per line; earlier clones are not removed here.
    /// </summary>
    private void LoadContentFile()
    {
        string languageName = Localization.Get().GetCurrentLanguage().ShortName;

        if (!contentData.ContainsKey(languageName))
        {
            // Start from the English paths and override each one on its own, so a language can
            // have its own EULA but the English policy.
            string eulaFilePath = eulaFileMap[defaultLanguage];
            string privacyPolicyFilePath = privacyPolicyFileMap[defaultLanguage];

            if (eulaFileMap.ContainsKey(languageName))
            {
                eulaFilePath = eulaFileMap[languageName];
            }

            if (privacyPolicyFileMap.ContainsKey(languageName))
            {
                privacyPolicyFilePath = privacyPolicyFileMap[languageName];
            }

            LanguageContentData contentData = new LanguageContentData(eulaFilePath, privacyPolicyFilePath);
            this.contentData.Add(languageName, contentData);
        }

        string[] splitedStringData = contentData[languageName].GetSplittedStringData();

        // The template is switched on while cloning so every clone, which copies its active state,
        // starts active; switching it off afterwards keeps the template from showing as an extra
        // line.
        GameObject goReference = content.transform.FindChild("Item").gameObject;
        goReference.SetActive(true);
        for (int i = 0; i < splitedStringData.Length; i++)
        {
            GameObject newGO = Instantiate(goReference);
            newGO.GetComponent<Text>().text = splitedStringData[i];
            newGO.transform.SetParent(content.transform);
            // SetParent keeps world position by default, so local position and scale are reset to
            // place the clone relative to Content.
            newGO.transform.localPosition = Vector3.zero;
            newGO.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
            instanciateItems.Add(newGO);
        }
        goReference.SetActive(false);

        SettingsGroup interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);
        // ShowEULA counts as true when the setting is absent.
        bool usEula = interfaceSettings.GetBool("ShowEULA", true);
        if (usEula)
        {
            LocalizeTexts();
        }
    }

    private string GetStringFromBytes(byte[] bytes)
    {
        using (var stream = new MemoryStream(bytes))
        using (var reader = new StreamReader(stream))
        {
            return reader.ReadToEnd();
        }
    }
    
    /// <summary>
    /// The caller's action runs only after the Enter animation finishes and the buttons are
    /// enabled, so no press can arrive mid-animation.
    /// </summary>
    public override void OnEnterAction(Action action = null)
    {
        gameObject.SetActive(true);
        PlayAnimation("Enter", delegate (string s)
        {
            EnableButtons();
            if (action != null) action();
        });
    }
 
 
    public override void OnExitAction(Action action = null)
    {
        DisableButtons();
        PlayAnimation("Exit", delegate (string animationTrigger)
        {
            if (action != null) { action(); }
            SetActive(false);
        });
    }
 
    protected override void OnButtonPressed(Button button)
    {
        if (button == declineButton)
        {
            OnButtonDecline();
        }
        else if (button == acceptButton)
        {
            OnButtonAccept();
        }
    }
 
    /// <summary>
    /// Does nothing when the layer is already inactive; unlike OnExitAction it leaves the button
    /// state unchanged during the Exit animation.
    /// </summary>
    public override void Close(Action actionOnCloseEnd = null)
    {
        if (!IsActive())
            return;

        PlayAnimation("Exit", delegate (string animationTrigger)
        {
            if (actionOnCloseEnd != null) { actionOnCloseEnd(); }

            SetActive(false);
        });
    }

    private void DestroyInstanciateItems()
    {
        for (int i = instanciateItems.Count - 1; i >= 0; i--)
        {
            instanciateItems[i].transform.SetParent(null);
            Destroy(instanciateItems[i]);
        }

        instanciateItems.Clear();
    }

    /// <summary>
    /// Handlers combine into a multicast delegate: registering a method twice makes it run twice
    /// per press, and each unregister removes one occurrence.
    /// </summary>
    public void RegistryOnAcceptButton(Action action)
    {
        onAcceptButtonAction += action;
    }

    public void UnregistryOnAcceptButton(Action action)
    {
        onAcceptButtonAction -= action;
    }

    public void RegistryOnDeclineButton(Action action)
    {
        onDeclineButtonAction += action;
    }

    public void UnregistryOnDeclineButton(Action action)
    {
        onDeclineButtonAction -= action;
    }

    private void OnButtonAccept()
    {
        if (onAcceptButtonAction != null)
        {
            onAcceptButtonAction();
        }
    }

    private void OnButtonDecline()
    {
        if (onDeclineButtonAction != null)
        {
            onDeclineButtonAction();
        }
    }

    /// <summary>
    /// Resets every Trigger parameter, looked up by name hash, so a trigger left set earlier cannot
    /// start a transition; it is skipped when there is no animator controller.
    /// </summary>
    private void ResetTriggers()
    {
        if (animatorController != null)
        {
            int[] triggers = animatorController.parameters.Where(m => m.type == AnimatorControllerParameterType.Trigger).Select(m => m.nameHash).ToArray();
            for (int i = 0; i < triggers.Length; i++)
            {
                animatorController.ResetTrigger(triggers[i]);
            }
        }
    }
}
