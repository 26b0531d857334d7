/*
 * A Unity UI layer where a player enters the email, password and captcha of an existing account to
 * bind it, and can also pick a region, switch to registration or skip. The input-field callbacks
 * copy each field's text into three strings, and RefreshButtonState enables the bind button from
 * those copies. Captcha loading starts when the Enter animation ends: RefreshCaptchaRequest sets
 * captchaRequested and locks the captcha controls until RequestCaptchaTextureSuccess or
 * RequestCaptchaTextureFailed answers. A bind request goes to DravazaLogin. Success exits the
 * layer and notifies the parent state, while failure marks errors, shows at most one popup and
 * fetches a new captcha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Implements IMessageReceiver so OnMessage gets the layer enter and exit messages from
/// UIWGRegionLayer.Messages, which OnAwake registers and OnDestroy unregisters.
/// </summary>
public class UIWGLoginExistingAccountLayer : UILayer, IMessageReceiver
{
    /// <summary>
    /// Opened in the system browser by OnLogoButton.
    /// </summary>
    private const String wargammingURL = "http://www.wargaming.net/";
    private const String registerURL = "https://www.wargaming.net/registration";

    /// <summary>
    /// Copies of the field texts. The value-change and edit-end callbacks update them, Reset clears
    /// them, and RefreshButtonState and the bind request read them instead of the InputFields.
    /// </summary>
    private string emailTyped = string.Empty;
    private string passwordTyped = string.Empty;
    private string captchaTyped = string.Empty;
    /// <summary>
    /// True while a captcha request is outstanding, so OnReloadCaptchaButton ignores extra presses.
    /// Either captcha response clears it, and so do the Exit animations of OnExitAction, Close and
    /// the bind success path.
    /// </summary>
    private bool captchaRequested = false;

    /// <summary>
    /// The keys must match the realm strings from DravazaLogin and the keys of flagMap.
    /// </summary>
    private static Dictionary<string, string> regionMap = new Dictionary<string, string>()
    {
        { "na", "FE_WG_LOGIN_REGION_NORTHAMERICA" },
        { "asia", "FE_WG_LOGIN_REGION_ASIA" },
        { "brilalio", "FE_WG_LOGIN_REGION_BRILALIO" },
        { "eu", "FE_WG_LOGIN_REGION_EUROPE" },
        { "ru", "FE_WG_LOGIN_REGION_RUSSIA" }
    };

    #region MonoBehaviour Methods

    /// <summary>
    /// Although these fields are serialized, OnAwake reassigns every one of them from
    /// GetUIComponent by child name, so whatever the inspector holds is replaced.
    /// </summary>
    [SerializeField]
    private InputField captchaInputField;

    [SerializeField]
    private InputField emailInputField;

    [SerializeField]
    private InputField passwordInputField;

    [SerializeField]
    private Image captchaImage;

    [SerializeField]
    private Image loadingCaptcha;

    [SerializeField]
    private Button reloadCaptchaButton;

    [SerializeField]
    private Button bindButton;

    [SerializeField]
    private Button skipRegistrationButton;

    [SerializeField]
    private Button registerNowButton;

    [SerializeField]
    private Button logoButton;

    [SerializeField]
    private Button regionButton;

    [SerializeField]
    private Text captchaErrorText;

    [SerializeField]
    private Text grantErrorText;

    [SerializeField]
    private Text emailHelperText;

    [SerializeField]
    private Text capsLockPasswordText;

    [SerializeField]
    private Text regionButtonText;

    /// <summary>
    /// Maps a realm key to its flag Image, using the same keys as regionMap. After ShowRegionFlag,
    /// at most one of these flags is active.
    /// </summary>
    private Dictionary<string, Image> flagMap;

    /// <summary>
    /// Looks up all child components and sets the starting state: captcha field and bind button
    /// non-interactable, loading image and all helper and error texts hidden. isInit is set only
    /// after these lookups, so Reset does not touch the fields before they are assigned.
    /// </summary>
    protected override void OnAwake()
    {
        captchaInputField = this.GetUIComponent<InputField>("Captcha Input Field");
        captchaInputField.interactable = false;
        emailInputField = this.GetUIComponent<InputField>("E-Mail Input Field");
        captchaImage = GetUIComponent<Image>("CaptchaImage");
        loadingCaptcha = GetUIComponent<Image>("Loading Captcha");
        loadingCaptcha.gameObject.SetActive(false);
        passwordInputField = GetUIComponent<InputField>("Password Input Field");
        reloadCaptchaButton = GetUIComponent<Button>("Reload Captcha Button");
        skipRegistrationButton = GetUIComponent<Button>("Skip Registration Button");
        bindButton = GetUIComponent<Button>("Sign In Button");
        bindButton.interactable = false;
        registerNowButton = GetUIComponent<Button>("Register Now Button");
        logoButton = GetUIComponent<Button>("Logo Button");
        regionButton = GetUIComponent<Button>("Region Button");
        captchaErrorText = GetUIComponent<Text>("Captcha Error Text");
        captchaErrorText.gameObject.SetActive(false);
        grantErrorText = GetUIComponent<Text>("Grant Error Text");
        grantErrorText.gameObject.SetActive(false);
        emailHelperText = GetUIComponent<Text>("Email Helper Text");
        emailHelperText.gameObject.SetActive(false);
        capsLockPasswordText = GetUIComponent<Text>("Caps Lock On Password Text");
        capsLockPasswordText.gameObject.SetActive(false);

        isInit = true;

        // Initialize input listeners.
        RegistryInputListener(KeyCode.Escape
            , UILayer.InputListener.ButtonState.DOWN
            , OnSkipRegistrationButton
        );

        // Caps Lock updates the password warning, but only while the password field is selected
        // (see OnCapsLockButton).
        RegistryInputListener(KeyCode.CapsLock
            , UILayer.InputListener.ButtonState.DOWN
            , OnCapsLockButton
        );

        // The same arguments are passed to UnregisterObserver in OnDestroy.
        UIWGRegionLayer.Messages.RegisterObserver<Message>(this, -1);

        RidiculousFixInputCaret();

        regionButtonText = GetUIComponent<Text>("Your Region Text");

        #region FlagMap
        // Must be filled before DisableAllFlags, which iterates its values.
        flagMap = new Dictionary<string, Image>();
        flagMap.Add("ru", GetUIComponent<Image>("Region Flag Russia"));
        flagMap.Add("eu", GetUIComponent<Image>("Region Flag Europe"));
        flagMap.Add("asia", GetUIComponent<Image>("Region Flag Asia"));
        flagMap.Add("na", GetUIComponent<Image>("Region Flag North America"));
        flagMap.Add("brilalio", GetUIComponent<Image>("Region Flag BRILALIO"));
        #endregion

        // Hides every flag, then shows the one for the realm DravazaLogin already holds, if any.
        DisableAllFlags();
        SetCurrentRegionFlag();
    }

    /// <summary>
    /// Undoes the registrations made in OnAwake: both key listeners and the region-layer observer.
    /// </summary>
    public void OnDestroy()
    {
        UnregistryInputListener(KeyCode.CapsLock
            , UILayer.InputListener.ButtonState.DOWN
        );

        UnregistryInputListener(KeyCode.Escape
            , UILayer.InputListener.ButtonState.DOWN
        );

        UIWGRegionLayer.Messages.UnregisterObserver<Message>(this, -1);
    }

    /// <summary>
    /// An empty realm from DravazaLogin means no region is chosen, and then neither the flags nor
    /// the label are touched. OnEnterAction calls this again so a region picked elsewhere shows up
    /// when the layer reopens.
    /// </summary>
    private void SetCurrentRegionFlag()
    {
        var currentRealm = DravazaLogin.Instance.GetRealmURL();

        if (currentRealm != String.Empty)
        {
            ShowRegionFlag(currentRealm);
        }
    }

    /// <summary>
    /// Hides all flags first, so a realm missing from regionMap leaves no flag visible and the
    /// label unchanged. For "eu", the key FE_WG_LOGIN_REGION_EUROPE is localized and put into the
    /// selected-region template. The flag and the label are changed only if flagMap also holds
    /// "eu".
    /// </summary>
    public void ShowRegionFlag(String realm)
    {
        DisableAllFlags();

        if (regionMap.ContainsKey(realm))
        {
            var currentRegionLocalizationKey = regionMap[realm];
            var currentRegionLocalizedString = Localization.Get().GetText(currentRegionLocalizationKey);

            var regionButtonLabelStringTemplate = Localization.Get().GetText("FE_WG_LOGIN_REGION_SELECTED_MESSAGE");
            // String.Format puts the localized region name into the template's placeholder, so the
            // template is expected to contain one.
            regionButtonLabelStringTemplate = String.Format(regionButtonLabelStringTemplate, currentRegionLocalizedString);

            if (flagMap.ContainsKey(realm))
            {
                flagMap[realm].gameObject.SetActive(true);
                regionButtonText.text = regionButtonLabelStringTemplate;
            }
        }
    }

    /// <summary>
    /// Copies the values to an array and deactivates every flag, including ones that are already
    /// hidden.
    /// </summary>
    private void DisableAllFlags()
    {
        var allFlags = flagMap.Values.ToArray();

        for (int i = 0; i < allFlags.Length; ++i)
        {
            allFlags[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Selecting the password field can only show the Caps Lock warning. Hiding it happens on value
    /// change, on edit end, or through the Caps Lock key.
    /// </summary>
    protected override void OnSelect(Selectable selectable)
    {
        if (selectable == passwordInputField)
        {
            if (this.IsCapsLockOn())
            {
                capsLockPasswordText.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Routes a press to its handler by reference comparison. A button not in this list does
    /// nothing.
    /// </summary>
    protected override void OnButtonPressed(Button button)
	{
        if(button == bindButton)
        {
            OnBindAccountButton();
        }
        else if(button == reloadCaptchaButton)
        {
            OnReloadCaptchaButton();
        }
        else if(button == registerNowButton)
        {
            OnRegisterNowButton();
        }
        else if(button == logoButton)
        {
            OnLogoButton();
        }
        else if(button == skipRegistrationButton)
        {
            OnSkipRegistrationButton();
        }
        else if(button == regionButton)
        {
            OnRegionButton();
        }
	}

    /// <summary>
    /// Keeps the copies current on every keystroke. For the password field it also re-checks Caps
    /// Lock each time, and the activeInHierarchy tests avoid calling SetActive when the warning is
    /// already in the right state. Every change ends by re-evaluating the bind button.
    /// </summary>
    protected override void OnInputFieldValueChange(InputField inputField, string value)
    {
        if(inputField == captchaInputField)
        {
            captchaTyped = value;
        }
        else if(inputField == emailInputField)
        {
            emailTyped = value;
        }
        else if(inputField == passwordInputField)
        {
            passwordTyped = value;
            if(this.IsCapsLockOn())
            {
                if(!capsLockPasswordText.gameObject.activeInHierarchy)
                {
                    capsLockPasswordText.gameObject.SetActive(true);
                }
            }
            else
            {
                if(capsLockPasswordText.gameObject.activeInHierarchy)
                {
                    capsLockPasswordText.gameObject.SetActive(false);
                }
            }
        }

        RefreshButtonState();
    }

    /// <summary>
    /// Email is checked only at edit end. "player" shows the helper text, while "" or "a@b" hides
    /// it. The bind button still needs the '@' through RefreshButtonState.
    /// </summary>
    protected override void OnInputFieldEditEnd(InputField inputField, string value)
    {
        if(inputField == captchaInputField)
        {
            captchaTyped = value;
        }
        else if(inputField == emailInputField)
        {
            emailTyped = value;

            if (emailTyped != string.Empty && !emailTyped.Contains("@"))
            {
                OnEmailInvalidError();
            }
            else
            {
                RestoreEmailInvalidError();
            }
        }
        else if(inputField == passwordInputField)
        {
            passwordTyped = value;
            // Leaving the password field always hides the Caps Lock warning, whatever the key
            // state.
            capsLockPasswordText.gameObject.SetActive(false);
        }

        RefreshButtonState();
    }

    /// <summary>
    /// Ignored when the layer is inactive. Otherwise it clears the request flag, shows the captcha
    /// image, unlocks the captcha field and reload button, and re-evaluates the bind button, which
    /// RefreshCaptchaRequest had disabled.
    /// </summary>
    private void RequestCaptchaTextureSuccess(Texture2D texture)
    {
        if(!IsActive())
        {
            return;
        }

        captchaRequested = false;
        loadingCaptcha.gameObject.SetActive(false);
        captchaImage.gameObject.SetActive(true);
        captchaInputField.interactable = true;
        reloadCaptchaButton.interactable = true;
        RefreshButtonState();

        StopLoadingAnimation();
        // With a null texture the previous sprite stays on the image.
        if (texture != null)
        {
            // The rect covers the whole texture, and (0.5, 0.5) puts the sprite's pivot at its
            // centre.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            captchaImage.sprite = sprite;
        }
    }

    /// <summary>
    /// Returns animator layer 1 to its "Default" state.
    /// </summary>
    private void StopLoadingAnimation()
    {
        animatorController.Play(Animator.StringToHash("Default"), 1);
    }

    /// <summary>
    /// Unlike the success path, this leaves the captcha image hidden and the captcha field
    /// non-interactable, so only the reload button is usable afterwards.
    /// </summary>
    private void RequestCaptchaTextureFailed(WWW www)
    {
        // A failed request ends the loading state so the reload button can start a new one.
        captchaRequested = false;
        if(!IsActive())
        {
            return;
        }

        loadingCaptcha.gameObject.SetActive(false);
        reloadCaptchaButton.interactable = true;
        StopLoadingAnimation();
    }

    /// <summary>
    /// Enables binding only when email, password and captcha are all non-empty and the email
    /// contains '@'. For example, "a@b", "x", "k" enables it, while the same with an empty captcha
    /// disables it. No other email format is checked.
    /// </summary>
    private void RefreshButtonState()
    {
        bool buttonState = emailTyped != string.Empty && emailTyped.Contains("@") && passwordTyped != string.Empty && captchaTyped != string.Empty;
        bindButton.interactable = buttonState;
    }

    /// <summary>
    /// Clears any error texts and shows the new-account layer only after this layer's Exit
    /// animation finishes, through the OnExitAction callback.
    /// </summary>
    private void OnRegisterNowButton()
    {
        captchaErrorText.gameObject.SetActive(false);
        grantErrorText.gameObject.SetActive(false);

        OnExitAction(delegate
        {
            WargamingLoginFrontend.Instance.ShowNewAccountLayer();
        });
    }

    /// <summary>
    /// Clears the previous error texts, shows the request popup and sends the three typed values
    /// asynchronously. On failure, one branch of OnBindAccountFailed either hides the popup or
    /// closes the request.
    /// </summary>
    private void OnBindAccountButton()
    {
        captchaErrorText.gameObject.SetActive(false);
        grantErrorText.gameObject.SetActive(false);

        WargamingLoginFrontend.Instance.ShowBindingAccountRequestPopup();

        DravazaLogin.Instance.RequestBindAccountAsync(new DravazaLogin.DravazaAccountData(emailTyped, passwordTyped, captchaTyped, string.Empty), OnBindAccountSuccess, OnBindAccountFailed);
    }

    private void OnLogoButton()
    {
        // Opens the external site without leaving or changing this layer.
        Application.OpenURL(wargammingURL);
    }

    /// <summary>
    /// Escape also comes here through the key listener registered in OnAwake. Controls are disabled
    /// before closing, and CloseRequest runs at the end of the Exit animation.
    /// </summary>
    private void OnSkipRegistrationButton()
    {
        DisableButtons();
        DisableInput();
        Close(WargamingLoginFrontend.Instance.CloseRequest);
    }

    /// <summary>
    /// Asks the parent state to show the region layer with this layer as owner. While the region
    /// layer is up, OnMessage disables this layer's input.
    /// </summary>
    private void OnRegionButton()
    {
        var parentState = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        parentState.ShowRegionLayer(Localization.Get().GetText("FE_WG_LOGIN_REGION_LAYER_MESSAGE_DOWN"), this);
    }

    /// <summary>
    /// Starts the Exit animation but does not wait for it: the blur is hidden, the fields are reset
    /// and the parent is notified straight away. The layer deactivates only when the animation
    /// ends.
    /// </summary>
    private void OnBindAccountSuccess (WWW www)
    {
        EventSystem.current.SetSelectedGameObject(null);

        PlayAnimation("Exit", delegate(string s)
        {
            captchaRequested = false;
            SetActive(false);
        });

        WargamingLoginFrontend.Instance.HideBlurLayer();
        this.Reset();
        var parentState = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        parentState.OnDravazaNetAccountBindRequestSuccess();
    }

    /// <summary>
    /// Logs each error and lets CheckErrors mark field-level problems. It then re-enables the
    /// controls and requests a fresh captcha. Finally it picks one popup outcome; only the first
    /// matching branch runs, checked in this order.
    /// </summary>
    private void OnBindAccountFailed(WWW www, DravazaLogin.HTTPResponseError[] errors)
    {
        Debug.LogWarning("[UIWGNewAccountLayer] OnBindAccountFailed(): Got Failure HTTP Request with following errors: ");
        for (int i = 0; i < errors.Length; i ++)
        {
            Debug.LogWarning("[UIWGNewAccountLayer] HTTPResponseErrror: " + errors[i].ToString());
        }
        this.CheckErrors(errors);

        EnableButtons();
        EnableInputFields();
        EnableInput();

        this.RefreshCaptchaRequest();
        // If the errors include both ERROR_405_NOT_ALLOWED and UNKNOWN, only the 405 branch runs
        // and the popup is hidden instead of the request being closed.
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.EXTERNAL_ALREADY_BOUND))
        {
            WargamingLoginFrontend.Instance.ShowExternalAlreadyBound(2f, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup();
            });
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.GOG_INVALID_ENCRYPTED_SESSION_TICKET))
        {
            DravazaLogin.HTTPResponseError error = errors.FirstOrDefault(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.INVALID_EXTERNAL_PARAMETERS);
            WargamingLoginFrontend.Instance.ShowGenericError(2f, () => 
            {
                WargamingLoginFrontend.Instance.HideTaskPopup();
            }, error);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.ERROR_405_NOT_ALLOWED))
        {
            DravazaLogin.HTTPResponseError error = errors.FirstOrDefault(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.ERROR_405_NOT_ALLOWED);
            WargamingLoginFrontend.Instance.ShowGenericError(2f, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup();
            }, error);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UNKNOWN))
        {
            DravazaLogin.HTTPResponseError error = errors.FirstOrDefault(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UNKNOWN);
            // UNKNOWN is the only outcome that closes the whole login request instead of just
            // hiding the popup.
            WargamingLoginFrontend.Instance.ShowGenericError(2f, () =>
            {
                WargamingLoginFrontend.Instance.CloseRequest();
            }, error);
        }
        else
        {
            // With no popup-level error, the popup is hidden and any field messages set by
            // CheckErrors stay visible.
            WargamingLoginFrontend.Instance.HideTaskPopup();
        }
    }

    /// <summary>
    /// Each error type is tested on its own, so a single response can trigger several handlers. The
    /// order only matters where handlers touch the same texts.
    /// </summary>
    private void CheckErrors(DravazaLogin.HTTPResponseError[] errors)
    {
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.EMAIL_INVALID))
        {
            OnEmailInvalidError();
        }

        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.EMAIL_MIN_LENGHT))
        {
            OnEmailMinLengthError();
        }

        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.EMAIL_BLANK))
        {
            OnEmailBlankError();
        }
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.PASSWORD_MIN_LENGHT))
        {
            OnPasswordMinLengthError();
        }
        
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.PASSWORD_MAX_LENGHT))
        {
            OnPasswordMaxLengthError();
        }
        
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.PASSWORD_BLANK))
        {
            OnPasswordBlankError();
        }
        
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.NICKNAME_MIN_LENGHT))
        {
            OnNicknameMinLengthError();
        }
        
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.NICKNAME_MAX_LENGHT))
        {
            OnNickNameMaxLenghtError();
        }
        
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.NICKNAME_BLANK))
        {
            OnBlankNicknameError();
        }
        
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UID_CONFLICT))
        {
            OnUIDConflict();
        }
        
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.NICKNAME_CONFLICT))
        {
            OnNicknameConflict();
        }

        // Both captcha errors show a localized message in captchaErrorText and move selection to
        // the captcha field. The caller then starts a new captcha request, which makes that field
        // non-interactable until the new image arrives.
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.CHALLANGE_INVALID))
        {
            OnChallangeRequestFailed();
        }

        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.CHALLANGE_NOT_FOUND))
        {
            OnChallangeNotFound();
        }

        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.INVALID_GRANT))
        {
            OnInvalidGrant();
        }
    }

    /// <summary>
    /// Shown either by a server EMAIL_INVALID error or by the local '@' check at edit end. It is
    /// hidden again by RestoreEmailInvalidError.
    /// </summary>
    private void OnEmailInvalidError()
    {
        emailHelperText.gameObject.SetActive(true);
    }

    private void OnEmailMinLengthError()
    {
    }

    private void OnEmailBlankError()
    {
    }

    private void RestoreEmailInvalidError()
    {
        emailHelperText.gameObject.SetActive(false);
    }

    private void OnPasswordMinLengthError()
    {
    }

    private void OnPasswordMaxLengthError()
    {
    }

    private void OnPasswordBlankError()
    {
    }

    private void OnNicknameMinLengthError()
    {
    }

    private void OnNickNameMaxLenghtError()
    {
    }

    private void OnBlankNicknameError()
    {
    }

    private void OnUIDConflict()
    {
    }

    private void OnNicknameConflict()
    {
    }

    private void OnChallangeRequestFailed()
    {
        WargamingLoginFrontend.Instance.HideTaskPopup();
        captchaErrorText.gameObject.SetActive(true);
        captchaErrorText.text = Localization.Get().GetText("FE_WG_LOGIN_INVALID_CHALLANGE");
        EventSystem.current.SetSelectedGameObject(captchaInputField.gameObject);
    }

    private void OnChallangeNotFound()
    {
        WargamingLoginFrontend.Instance.HideTaskPopup();
        captchaErrorText.gameObject.SetActive(true);
        captchaErrorText.text = Localization.Get().GetText("FE_WG_LOGIN_CHALLANGE_NOT_FOUND");
        EventSystem.current.SetSelectedGameObject(captchaInputField.gameObject);
    }

    /// <summary>
    /// The grant error stays visible until the next bind, reload or register press clears it.
    /// </summary>
    private void OnInvalidGrant()
    {
        grantErrorText.gameObject.SetActive(true);
        WargamingLoginFrontend.Instance.HideTaskPopup();
    }

    /// <summary>
    /// Has no guard of its own. Callers that must not start a second request go through
    /// OnReloadCaptchaButton.
    /// </summary>
    private void RefreshCaptchaRequest()
    {
        // This is set first so a reload press during the request returns early, and the
        // response, successful or failed, clears it.
        captchaRequested = true;
        captchaInputField.interactable = false;
        captchaImage.gameObject.SetActive(false);
        loadingCaptcha.gameObject.SetActive(true);
        captchaImage.gameObject.SetActive(false);
        loadingCaptcha.gameObject.SetActive(true);
        reloadCaptchaButton.interactable = false;
        OnPointerExitButton(reloadCaptchaButton);
        // This stays disabled after a failed captcha request, because only the success callback
        // calls RefreshButtonState. The next input change then re-evaluates it.
        bindButton.interactable = false;
        // RequestCaptchaTextureSuccess or RequestCaptchaTextureFailed ends this animation on layer 1
        // through StopLoadingAnimation.
        PlayAnimation("LoadingCaptcha");

        DravazaLogin.Instance.RequestCaptchaChallangeAsync(RequestCaptchaTextureSuccess, RequestCaptchaTextureFailed);
    }

    /// <summary>
    /// Drops the press while a request is in flight. Otherwise it clears both error texts and
    /// starts a new request.
    /// </summary>
    private void OnReloadCaptchaButton()
    {
        if(captchaRequested)
        {
            return;
        }

        captchaErrorText.gameObject.SetActive(false);
        grantErrorText.gameObject.SetActive(false);
        RefreshCaptchaRequest();
    }

    /// <summary>
    /// Clears UI selection after every animation. The end of "Enter" starts a captcha request
    /// directly, without the captchaRequested guard.
    /// </summary>
    protected override void OnAnimationEnd(string lastTrigger)
    {
        EventSystem.current.SetSelectedGameObject(null);
        if(lastTrigger == "Enter")
        {
            RefreshCaptchaRequest();
        }
    }

    /// <summary>
    /// Activates the layer and refreshes the region flag before animating. When "Enter" ends, it
    /// re-enables the controls, requests a captcha through the guarded path, runs the caller's
    /// action and then focuses the email field.
    /// </summary>
    public override void OnEnterAction(System.Action action = null)
    {
        SetActive(true);
        SetCurrentRegionFlag();

        PlayAnimation("Enter", delegate(string animationEndedTrigger)
        {
            this.EnableButtons();
            this.EnableInput();
            this.EnableInputFields();
            OnReloadCaptchaButton();

            if (action != null) action();

            RidiculousFixInputCaret();
            SelectAction(emailInputField);
        });
    }

    /// <summary>
    /// Disables all controls before the Exit animation so nothing can be used during it. At the end
    /// it clears the captcha flag and runs the caller's action before deactivating.
    /// </summary>
    public override void OnExitAction(System.Action action = null)
    {
        DisableButtons();
        DisableInput();
        DisableInputFields();
        PlayAnimation("Exit", delegate(string animationTrigger)
        {
            captchaRequested = false;

            if (action != null) action();
            SetActive(false);
        });
    }

    /// <summary>
    /// Does nothing when the layer is already inactive, and in that case actionOnCloseEnd is never
    /// called. Otherwise it stops the captcha loading animation, locks the controls and hides the
    /// captcha image once Exit ends.
    /// </summary>
    public override void Close(System.Action actionOnCloseEnd = null)
    {
        if(IsActive())
        {
            StopLoadingAnimation();
            DisableButtons();
            DisableInput();
            DisableInputFields();
            EventSystem.current.SetSelectedGameObject(null);
            PlayAnimation("Exit", delegate(string animationTrigger)
            {
                captchaRequested = false;

                if(captchaImage != null)
                {
                    captchaImage.gameObject.SetActive(false);
                }

                if (actionOnCloseEnd != null) actionOnCloseEnd();
                SetActive(false);
            });
        }
    }

    /// <summary>
    /// Clears the visible fields and also resets the copies explicitly. Before OnAwake has run
    /// (isInit false) it does nothing.
    /// </summary>
    public override void Reset()
    {
        if(isInit)
        {
            emailInputField.text = string.Empty;
            passwordInputField.text = string.Empty;
            captchaInputField.text = string.Empty;
            captchaTyped = string.Empty;
            emailTyped = string.Empty;
            passwordTyped = string.Empty;
        }
    }

    /// <summary>
    /// Ignored while this layer is inactive. Only a layer whose runtime type is exactly
    /// UIWGRegionLayer toggles input; subclasses of it do not match.
    /// </summary>
    public void OnMessage(Message message)
    {
        if (!gameObject.activeInHierarchy)
            return;

        if (message.IsType<MessageOnUILayerEnter>())
        {
            var msg = message as MessageOnUILayerEnter;

            if (msg.GetUILayer() != null && msg.GetUILayer().GetType() == typeof(UIWGRegionLayer))
            {
                DisableInput(); //Not in enable or disable buttons, because here we want simple disable the buttons. Only the input, nothing else.
            }
        }
        else if (message.IsType<MessageOnUILayerExit>())
        {
            var msg = message as MessageOnUILayerExit;

            if (msg.GetUILayer() != null && msg.GetUILayer().GetType() == typeof(UIWGRegionLayer))
            {
                EnableInput(); //Not in enable or disable buttons, because here we want simple enable the buttons. Only the input, nothing else.
            }
        }
    }
    #endregion MonoBehaviour Methods

    /// <summary>
    /// Acts only when the selected object is the password field. It then shows or hides the warning
    /// to match the current Caps Lock state.
    /// </summary>
    private void OnCapsLockButton()
    {
        if (EventSystem.current.currentSelectedGameObject != null 
            && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() 
            && EventSystem.current.currentSelectedGameObject == passwordInputField.gameObject)
        {
            capsLockPasswordText.gameObject.SetActive(this.IsCapsLockOn());
        }
    }
}
