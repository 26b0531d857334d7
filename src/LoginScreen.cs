/*
 * Sets the game languages from the system language, builds the EULA and popup layers under the
 * canvas, and holds back the next scene until the splash screens end. Start launches two
 * coroutines that share the async field. LoadGame starts loading loadLevel with activation held
 * back. WaitForSplash polls SplashWC.isAnimating and CinematicIntro.isAnimating every 0.1 seconds,
 * then shows the canvas and goes to OnAgree. OnAgree saves the settings and runs LoadMainMenu,
 * which lets the scene activate once loading is ready. The splash scripts reach this class through
 * the static Instance to switch the login camera.
 */
using Backend;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class LoginScreen : MonoBehaviour
{
    private const string defaultLanguagehelper = "en";
    private const string defaultVoiceLanguagehelper = "en";
    private const bool defaultShowSubtitlesHelper = false;

    /// <summary>
    /// Set by the first Awake to run; later instances leave it as it is, and the splash scripts
    /// check it for null before using it.
    /// </summary>
    private static LoginScreen instance = null;
    public static LoginScreen Instance
    {
        get { return LoginScreen.instance; }
    }

    
    private Texture2D blankTexture;

    public GameObject loadingSprite;
    public GameObject background;
    public Text loader;
    public GameObject secureLoginCamera;
    public string loadLevel = "Startup";
    
    private AsyncOperation async; //track level load to manage scene activation
    private GameObject eulaGameObject;
    private UISecureLoginEULALayer eulaUILayer;
    private GameObject popupHelperGameObject;
    private UIWGPopupHelperLayer popupHelperUILayer;

    // Must be attached usefuly!
    [SerializeField]
    private GameObject canvas;

    void Awake()
    {
        CheckForGlobalLanguage();

        string prefab = "ContentPrefabs/UI/EULA UI Layer";
        var asset = AssetManager.Get().Resource<GameObject>(prefab);
        if (asset != null)
        {
            eulaGameObject = GameObject.Instantiate(asset);
            eulaUILayer = eulaGameObject.GetComponent<UISecureLoginEULALayer>();
            Transform parent = null;
            if (canvas != null)
            {
                parent = canvas.transform;
            }
            eulaGameObject.transform.SetParent(parent);
            // SetParent keeps the world position by default, so the local position, rotation and
            // scale are set afterwards to place the layer relative to the canvas.
            eulaGameObject.transform.localPosition = new Vector3(-1500f, 0f, 0f);
            eulaGameObject.transform.localRotation = new Quaternion(0f, 0f, 0f, 0f);
            eulaGameObject.transform.localScale = new Vector3(1f, 1f, 1f);
            eulaGameObject.SetActive(true);

            // The accept and decline buttons route to OnOKEULAButton and OnNoEULAButton, which
            // hand OnAgree or Quit to the layer's exit action.
            eulaUILayer.RegistryOnAcceptButton(OnOKEULAButton);
            eulaUILayer.RegistryOnDeclineButton(OnNoEULAButton);
            if (parent.gameObject.GetComponent<FontLocalizator>() == null)
            {
                parent.gameObject.AddComponent<FontLocalizator>();
            }
        }
        else
        {
            string error = "[LoginScreen] Failed to instanciate prefab from: [{0}]";
            error = StringEnrichment.Format(error, prefab);
            UnityEngine.Debug.LogWarning(error);
        }

        string uiPopupHelperPrefab = "ContentPrefabs/UI/UI Popup Helper Layer";
        var asset2 = AssetManager.Get().Resource<GameObject>(uiPopupHelperPrefab);
        if (asset2 != null)
        {
            popupHelperGameObject = GameObject.Instantiate(asset2);
            popupHelperUILayer = popupHelperGameObject.GetComponent<UIWGPopupHelperLayer>();
            Transform parent = null;
            if (canvas != null)
            {
                parent = canvas.transform;
            }
            popupHelperGameObject.transform.SetParent(parent);
            popupHelperGameObject.transform.localPosition = new Vector3(-1500f, 0f, 0f);
            popupHelperGameObject.transform.localRotation = new Quaternion(0f, 0f, 0f, 0f);
            popupHelperGameObject.transform.localScale = new Vector3(1f, 1f, 1f);
        }

        // Falls back to a scene search by name when no camera is assigned; OnSplashMovieStart and
        // OnSplashImageFadeOutEnd toggle this object.
        if (secureLoginCamera == null)
        {
            secureLoginCamera = GameObject.Find("SecureLogin Camera");
        }

        if (instance == null)
        {
            instance = this;
        }
    }

    /// <summary>
    /// Runs its body only while SetSystemLanguageAsGlobalLanguage is true, which is its default,
    /// and sets that flag false at the end, so later calls change nothing.
    /// </summary>
    private void CheckForGlobalLanguage()
    {
        var interfaceSettings = UserSettings.GetSettings(UserSettings.Type.Interface);

        var configLanguage = interfaceSettings.GetString("Language", string.Empty);
        var globalLanguage = interfaceSettings.GetBool("SetSystemLanguageAsGlobalLanguage", true);
        if (globalLanguage)
        {
            var systemLanguage = Application.systemLanguage.ToString();
            var newLanguage = string.Empty;

            Debug.Log("[LogingScreen] Try to set game languages with systemLanguage: " + systemLanguage);
            // Matches by substring: the first listed language whose Name contains the
            // SystemLanguage enum name, such as "English", is chosen.
            var language = Localization.Get().GetLanguageList().FirstOrDefault(m => m.Name.Contains(systemLanguage));

            if (!string.IsNullOrEmpty(systemLanguage) && systemLanguage != "Unknown" && language != null)
            {
                newLanguage = language.ShortName;

                // Spanish and Portuguese replace the matched ShortName with the regional variants
                // es-la and pt-br.
                if (systemLanguage == "Spanish")
                {
                    newLanguage = "es-la";
                }
                else if (systemLanguage == "Portuguese")
                {
                    newLanguage = "pt-br";
                }
            }

            // Fallback order is the stored Language setting, then DefaultLanguage, then "en". For
            // example, an Unknown system language with no stored Language and no DefaultLanguage
            // gives "en".
            if (string.IsNullOrEmpty(newLanguage) || systemLanguage == "Unknown" || language == null)
            {
                Debug.Log("[LoginScreen] CheckForGlobalLanguage() Get Unknown language or non listed language, use default Language: English");
                if (!string.IsNullOrEmpty(configLanguage))
                {
                    newLanguage = configLanguage;
                }
                else
                {
                    newLanguage = interfaceSettings.GetString("DefaultLanguage", defaultLanguagehelper);
                }
            }

            var tempLanguage = newLanguage;
            var tempSubtitleLanguage = newLanguage;
            var tempVoiceLanguage = newLanguage;
            var tempShowSubtitles = interfaceSettings.GetBool("ShowSubtitles", defaultShowSubtitlesHelper);

            // If no voice language has this ShortName, the voice falls back to
            // DefaultVoiceLanguage ("en" when unset) and subtitles are forced on. So "pt-br"
            // without a voice track gives an English voice with subtitles.
            if (!Localization.Get().GetVoiceLanguageList().Any(m => m.ShortName == tempVoiceLanguage))
            {
                tempVoiceLanguage = interfaceSettings.GetString("DefaultVoiceLanguage", defaultVoiceLanguagehelper);
                tempShowSubtitles = true;
            }

            Localization.Get().ChangeLanguage(tempLanguage);
            Localization.Get().ChangeSubtitleLanguage(tempSubtitleLanguage);
            Localization.Get().ChangeVoiceLanguage(tempVoiceLanguage);
            // These settings changes are not saved in this method; the UserSettings.Save call in
            // OnAgree writes them.
            interfaceSettings.Set("ShowSubtitles", tempShowSubtitles);
            Debug.Log("[LoginScreen] CheckForGlobalLanguage() Set Language: " + tempLanguage);
            Debug.Log("[LoginScreen] CheckForGlobalLanguage() Set Subtitle Language: " + tempSubtitleLanguage);
            Debug.Log("[LoginScreen] CheckForGlobalLanguage() Set Voice Language: " + tempVoiceLanguage);
            Debug.Log("[LoginScreen] CheckForGlobalLanguage() Show Subtitles: " + tempShowSubtitles);

            interfaceSettings.Set("SetSystemLanguageAsGlobalLanguage", false);
        }
    }

    public void Start()
    {
        //set the background and spinner text
        loader.text = Localization.Get().GetText("FE_LOADING_PLEASE_WAIT");

        // LoadGame is started first because its code up to the first yield runs inside
        // StartCoroutine. That way async is assigned before WaitForSplash, or the LoadMainMenu it
        // may start at once, reads it.
        StartCoroutine(LoadGame()); //load the scene level
        StartCoroutine(WaitForSplash()); //wait until the splashimage is done.
    }

    IEnumerator WaitForSplash()
    {
         while (SplashWC.isAnimating || CinematicIntro.isAnimating)      //do stuff until the splashscreen has finished
        {
            yield return new WaitForSeconds(0.1f);
        }

        canvas.gameObject.SetActive(true);
        var interfaceGroup = UserSettings.GetSettings(UserSettings.Type.Interface);
        var showEULA = interfaceGroup.GetBool("ShowEULA", true);
        if (showEULA)
        {
            interfaceGroup.Set("ShowEULA", false);
            UserSettings.Save();
        }
        showEULA = false;
        
        Cursor.visible = true;

        if (showEULA && eulaGameObject != null)
        {
            background.SetActive(false);
            eulaUILayer.OnEnterAction(null);
        }
        else
        {
            background.SetActive(true);
            eulaGameObject.SetActive(false);
            loader.gameObject.SetActive(true);
            OnAgree();
        }
    }

    IEnumerator LoadGame()
    {
        async = Application.LoadLevelAsync(loadLevel);
        //Stop the level being loaded automatically
        async.allowSceneActivation = false;
        // Yielding on the operation keeps this coroutine alive until the load completes. With
        // activation held back, that waits until LoadMainMenu allows it.
        yield return async;
    }

    public void OnAgree()
    {
        background.SetActive(true);
        loader.gameObject.SetActive(true);

        var interfaceGroup = UserSettings.GetSettings(UserSettings.Type.Interface);
        interfaceGroup.Set("ShowEULA", false);
        UserSettings.Save();
        StartCoroutine(LoadMainMenu());
    }
    
    /// <summary>
    /// Wait until the async scene has finished loading and activate it.
    /// </summary>
    IEnumerator LoadMainMenu()
    {
        // With allowSceneActivation false, Unity's AsyncOperation progress stops at 0.9 until
        // activation is allowed. So 0.9 marks a loaded scene waiting to activate, and waiting for
        // 1.0 here would never finish.
        while (async.progress < 0.9f)
        {
            yield return new WaitForSeconds(0.1f);
        }

        async.allowSceneActivation = true;
    }

    private void Quit()
    {
        Application.Quit();
    }

    private void OnOKEULAButton()
    {
        if (eulaUILayer != null)
        {
            eulaUILayer.OnExitAction(OnAgree);
        }
    }

    private void OnNoEULAButton()
    {
        if (eulaUILayer != null)
        {
            eulaUILayer.OnExitAction(Quit);
        }
    }

    /// <summary>
    /// Called by SplashWC when its movie starts, turning the login camera off while the movie
    /// plays; CinematicIntro's fade-out turns it back on through OnSplashImageFadeOutEnd.
    /// </summary>
    public void OnSplashMovieStart()
    {
        secureLoginCamera.SetActive(false);
    }

    public void OnSplashImageFadeOutEnd()
    {
        secureLoginCamera.SetActive(true);
    }
}
