/*
 * Runs the account-registration form: it mirrors four input fields into strings, validates them
 * when a field finishes editing, and enables the register button only when every rule passes and
 * the EULA toggle is on. Validation results are shown by rewriting and recolouring one helper text
 * per field, and the colours captured at wake-up are used to restore them. Registering opens a
 * confirmation popup, then sends the typed data through DravazaLogin, whose success or failure
 * callback either closes the layer or maps each returned error type onto helper texts and a popup.
 * A region flag and label follow the realm reported by DravazaLogin, and input is suspended while
 * the region layer is open.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using System.Linq;
using System;

public class UIWGNewAccountLayer : UILayer, IMessageReceiver
{
    private const string wargammingURL = "http://www.wargaming.net/";
    private const string registerURL = "https://www.wargaming.net/registration";
    /// <summary>
    /// Client-side minimum lengths, checked only in CheckTypedErrors when a field finishes editing;
    /// the server can still reject lengths through the NICKNAME_MIN_LENGHT and PASSWORD_MIN_LENGHT
    /// errors handled in OnNewWargamingAccountFailure.
    /// </summary>
    private const int nickNameMinLength = 3;
    private const int passwordMinLength = 6;

    private InputField   emailInputField;
    private InputField   inGameNameInputField;
    private InputField   passwordInputField;
    private InputField   passwordConfirmInputField;

    private Button   registerButton;
    private Button   backButton;
    private Button   wargamingLogoButton;
    private Button   EULAButton;

    private Text     emailHelperText;
    private Text     nicknameHelperText;
    private Text     passwordHelperText;
    private Text     confirmPasswordHelperText;
    private Text     eulaToogleText;
    private Text     capsLockOnPassword;
    private Text     capsLockOnConfirmPassword;

    private Toggle   EULAToggle;
    
    /// <summary>
    /// Copies of the field contents, kept current by the value-change and edit-end handlers; all
    /// validation and the register request read these strings, not the fields.
    /// </summary>
    private string   emailTyped              = string.Empty;
    private string   nickNameTyped           = string.Empty;
    private string   passwordTyped           = string.Empty;
    private string   confirmPasswordTyped    = string.Empty;

    /// <summary>
    /// Helper-text colours as they were at wake-up, before any error turned them red; every Restore
    /// method and DisableErrorMessages look these up, so only the four helper texts added in
    /// OnAwake may be restored.
    /// </summary>
    Dictionary<Text, Color> originalColors = new Dictionary<Text, Color> ();

    /// <summary>
    /// Set by CheckTypedErrors when any rule fails and cleared only by RefreshTypedErrors. Because
    /// typing alone never re-validates, the register button stays disabled while the user corrects
    /// a value until that field finishes editing.
    /// </summary>
    private bool errorOnType = false;

    //region
    private Text regionButtonText;
    /// <summary>
    /// Maps each realm key from DravazaLogin to the localization key of its region name; the same
    /// five keys are used for flagMap, and a realm absent here leaves every flag hidden.
    /// </summary>
    private static Dictionary<string, string> regionMap = new Dictionary<string, string> { {"na",  "FE_WG_LOGIN_REGION_NORTHAMERICA"},
        {"asia", "FE_WG_LOGIN_REGION_ASIA"},
        {"ngd",  "FE_WG_LOGIN_REGION_NGD"},
        {"eu",   "FE_WG_LOGIN_REGION_EUROPE"},
        {"ru",   "FE_WG_LOGIN_REGION_RUSSIA"}
    };
    /// <summary>
    /// One flag image per realm key, filled in OnAwake; at most one is shown at a time.
    /// </summary>
    private Dictionary<string, Image> flagMap;
    private Button regionButton;
    //end par region

    protected override void OnAwake ()
    {
        // Every control is looked up by its object name, so renaming an object in the hierarchy
        // breaks the matching lookup here.
        emailInputField             = GetUIComponent<InputField>("E-Mail Input Field");
        inGameNameInputField        = GetUIComponent<InputField>("In Game Name Input Field");
        passwordInputField          = GetUIComponent<InputField>("In Game Password Input Field");
        passwordConfirmInputField   = GetUIComponent<InputField>("Confirm Password Input Field");

        backButton                  = GetUIComponent<Button>("Back Button");
        registerButton              = GetUIComponent<Button>("Register Button");
        wargamingLogoButton         = GetUIComponent<Button>("Wargamning.net Logo Button");
        EULAButton                  = GetUIComponent<Button>("EULA Button");
        regionButton                = GetUIComponent<Button>("Region Button");
        
        emailHelperText             = GetUIComponent<Text>("Email Helper Text");
        nicknameHelperText          = GetUIComponent<Text>("Nickname Helper Text");
        passwordHelperText          = GetUIComponent<Text>("Password Helper Text");
        confirmPasswordHelperText   = GetUIComponent<Text>("Confirm Password Helper Text");
        eulaToogleText              = GetUIComponent<Text>("EULA Toogle Text");

        capsLockOnPassword          = GetUIComponent<Text>("Caps Lock On Password Text");
        capsLockOnConfirmPassword   = GetUIComponent<Text>("Caps Lock On Confirm Password Text");

        EULAToggle                  = GetUIComponent<Toggle>("EULA Toggle");

        // Colours are captured here, before any validation can set them to red, so that later
        // restores return to the designed look.
        originalColors.Add(emailHelperText,emailHelperText.color);
        originalColors.Add(nicknameHelperText,nicknameHelperText.color);
        originalColors.Add(passwordHelperText,passwordHelperText.color);
        originalColors.Add(confirmPasswordHelperText,confirmPasswordHelperText.color);

        // Marks the references as assigned; Reset checks this so it can be called before wake-up
        // without touching unassigned fields.
        isInit = true;

        // Escape acts like the back button and Caps Lock refreshes the caps-lock hints; both
        // listeners are removed in OnDestroy.
        RegistryInputListener(KeyCode.Escape, InputListener.ButtonState.DOWN, OnBackButton);
        RegistryInputListener(KeyCode.CapsLock, InputListener.ButtonState.DOWN, OnCapsLockButton);

        // Subscribes to the region layer's messages so OnMessage can suspend input while that
        // layer is open; the subscription is undone in OnDestroy.
        UIWGRegionLayer.Messages.RegisterObserver<Message>(this);

        // The caps-lock hints start hidden and are only shown by OnSelect, OnCapsLockButton or
        // typing into a password field.
        capsLockOnPassword.gameObject.SetActive(false);
        capsLockOnConfirmPassword.gameObject.SetActive(false);

        regionButtonText = GetUIComponent<Text>("Your Region Text");

        // Keys must match those of regionMap, since ShowRegionFlag checks both maps with the same
        // realm string.
        flagMap = new Dictionary<string,Image>();
        flagMap.Add("ru",GetUIComponent<Image>("Region Flag Russia"));
        flagMap.Add("eu",GetUIComponent<Image>("Region Flag Europe"));
        flagMap.Add("asia",GetUIComponent<Image>("Region Flag Asia"));
        flagMap.Add("na",GetUIComponent<Image>("Region Flag North America"));
        flagMap.Add("ngd",GetUIComponent<Image>("Region Flag NGD"));

        // Hides every flag first so that an empty realm leaves none showing, then shows the
        // current realm's flag if there is one.
        DisableAllFlags();
        SetCurrentRegionFlag();

    }

    /// <summary>
    /// Undoes the registrations made in OnAwake so that neither the input listener nor the
    /// region-layer message stream calls back into a destroyed layer.
    /// </summary>
    public void OnDestroy()
    {
        UnregistryInputListener(KeyCode.CapsLock, InputListener.ButtonState.DOWN);
        UnregistryInputListener(KeyCode.Escape, InputListener.ButtonState.DOWN);
        UIWGRegionLayer.Messages.UnregisterObserver<Message>(this);
    }

    /// <summary>
    /// An empty realm is skipped entirely, leaving the flags and region label as they were.
    /// </summary>
    private void SetCurrentRegionFlag()
    {
        var realm = DravazaLogin.Instance.GetRealmURL();
        if(realm!=String.Empty)
        {
            ShowRegionFlag(realm);
        }
    }
    
    /// <summary>
    /// Always hides all flags first, then, for a known realm, shows its flag and rewrites the
    /// region label. The localized region name is formatted into the selected-region message, so
    /// for realm "eu" the label gets the FE_WG_LOGIN_REGION_EUROPE text inside the
    /// FE_WG_LOGIN_REGION_SELECTED_MESSAGE template. An unknown realm ends with no flag shown and
    /// the old label text kept.
    /// </summary>
    public void ShowRegionFlag(string realm)
    {
        DisableAllFlags();
        if(regionMap.ContainsKey(realm))
        {
            var regionKey = regionMap[realm];
            var regionName = Localization.Get().GetText(regionKey);
            var newRegionMessage = Localization.Get().GetText("FE_WG_LOGIN_REGION_SELECTED_MESSAGE");
            newRegionMessage = String.Format(newRegionMessage, regionName);
            if(flagMap.ContainsKey(realm))
            {
                flagMap[realm].gameObject.SetActive(true);
                regionButtonText.text = newRegionMessage;
            }

        }

    }

    /// <summary>
    /// The values are copied into an array before the loop; every flag in flagMap is deactivated.
    /// </summary>
    private void DisableAllFlags()
    {
        var allFlags = flagMap.Values.ToArray();
        for (int i = 0; i < allFlags.Length; i++)
        {
            allFlags[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Clears any selection, shows the layer and refreshes the region flag, then plays the enter
    /// animation. Buttons, keys and fields are only enabled once the animation ends, after which
    /// the optional action runs and the e-mail field receives focus.
    /// </summary>
    public override void OnEnterAction(Action action = null)
    {
        EventSystem.current.SetSelectedGameObject(null);
        SetActive(true);
        SetCurrentRegionFlag();
        PlayAnimation("Enter", (lastTrigger) =>
        {
            EnableButtons();
            EnableInput();
            EnableInputFields();
            RefreshButtonState();

            if (action != null)
                action();

            RidiculousFixInputCaret();
            SelectAction(this.emailInputField, false);
        });

        // Runs immediately as well as after the animation, so the register button already shows
        // the right interactable state while the layer animates in.
        RefreshButtonState();
    }

    /// <summary>
    /// Controls are disabled before the exit animation so nothing can be pressed while the layer
    /// leaves; the action runs before the layer is deactivated, the reverse of the order used in
    /// Close.
    /// </summary>
    public override void OnExitAction(Action action = null)
    {
        DisableButtons();
        DisableInputFields();
        DisableInput();

        EventSystem.current.SetSelectedGameObject(null);

        PlayAnimation("Exit", (lastTrigger) =>
        {
            if (action != null)
                action();

            SetActive(false);
        });
    }

    /// <summary>
    /// The EULA toggle is one of the conditions in RefreshButtonState, so every toggle press
    /// re-evaluates the register button.
    /// </summary>
    protected override void OnTogglePressed(Toggle toggle)
    {
        EventSystem.current.SetSelectedGameObject(null);
        RefreshButtonState();
    }

    /// <summary>
    /// Routes each button press to its handler by reference; a button not listed here is ignored.
    /// </summary>
    protected override void OnButtonPressed (Button button)
    {
        if (button == backButton)
            OnBackButton ();

        else if (button == registerButton)
            OnRegisterButton ();

        else if (button == wargamingLogoButton)
            OnWargamingLogoButton ();

        else if (button == EULAButton)
            OnEULAButton ();

        else if (button == regionButton)
            OnRegionButton ();
    }
    
    /// <summary>
    /// Runs on every keystroke: it only stores the new text and updates the caps-lock hint for the
    /// two password fields, then refreshes the button. Rule checks and helper-text errors wait for
    /// OnInputFieldEditEnd.
    /// </summary>
    protected override void OnInputFieldValueChange (InputField inputField, string value)
    {
        if (inputField == emailInputField)
        {
            emailTyped = value;
        }

        else if (inputField == inGameNameInputField)
        {
            nickNameTyped = value;
        }

        else if (inputField == passwordInputField)
        {
            passwordTyped = value;

            // The activeInHierarchy checks only avoid calling SetActive with the state the hint
            // already has.
            if(IsCapsLockOn())
            {
                if(!capsLockOnPassword.gameObject.activeInHierarchy)
                {
                    capsLockOnPassword.gameObject.SetActive(true);
                }
            }
            else
            {
                if(capsLockOnPassword.gameObject.activeInHierarchy)
                {
                    capsLockOnPassword.gameObject.SetActive(false);
                }
            }
        }

        else if (inputField == passwordConfirmInputField)
        {
            confirmPasswordTyped = value;

            if(IsCapsLockOn())
            {
                if(!capsLockOnConfirmPassword.gameObject.activeInHierarchy)
                {
                    capsLockOnConfirmPassword.gameObject.SetActive(true);
                }
            }
            else
            {
                if(capsLockOnConfirmPassword.gameObject.activeInHierarchy)
                {
                    capsLockOnConfirmPassword.gameObject.SetActive(false);
                }
            }
        }

        RefreshButtonState();
    }

    /// <summary>
    /// Stores the final value, re-runs all rule checks with knowledge of which field just finished,
    /// refreshes the register button, and hides both caps-lock hints because no password field is
    /// being edited any more.
    /// </summary>
    protected override void OnInputFieldEditEnd (InputField inputField, string value)
    {
        if (inputField == emailInputField)
        {
            emailTyped = value;
        }

        else if (inputField == inGameNameInputField)
        {
            nickNameTyped = value;
        }

        else if (inputField == passwordInputField)
        {
            passwordTyped = value;
        }

        else if (inputField == passwordConfirmInputField)
        {
            confirmPasswordTyped = value;
        }
        
        CheckTypedErrors (inputField);
        RefreshButtonState();

        capsLockOnPassword.gameObject.SetActive(false);
        capsLockOnConfirmPassword.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows the caps-lock hint when a password field gains focus with Caps Lock on; it never hides
    /// the hint here, since OnInputFieldEditEnd already hid both hints when focus left.
    /// </summary>
    protected override void OnSelect(Selectable selectable)
    {
        if(selectable == passwordInputField)
        {
            if(IsCapsLockOn())
            {
                capsLockOnPassword.gameObject.SetActive(true);
            }
        }
        if(selectable == passwordConfirmInputField)
        {
            if(IsCapsLockOn())
            {
                capsLockOnConfirmPassword.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: a non-empty e-mail without '@' shows the
    /// invalid error, a non-empty e-mail equal to the password shows the same-as-password error,
    /// and only otherwise is the e-mail helper restored and the password checked.
    /// </summary>
    private void CheckEmailTyped ()
    {
        if (emailTyped != string.Empty && !emailTyped.Contains("@"))
        {
            OnEmailInvalidErrorMessage ();
        }

        else if (emailTyped != string.Empty && emailTyped == passwordTyped)
        {
            OnEmailSameAsPassword ();
        }

        else
        {
            RestoreEmailInvalidError ();
            CheckTypedPassword ();
        }
    }

    private void CheckTypedPassword ()
    {
        string emailTypedSubstring = emailTyped;

        if (emailTyped != string.Empty)
        {
            emailTypedSubstring = emailTyped;

            int indexOf = emailTyped.LastIndexOf ("@");

            if (indexOf != -1)
            {
                emailTypedSubstring = emailTyped.Substring (emailTyped.LastIndexOf ("@"));
            }
            emailTypedSubstring = emailTyped.Replace (emailTypedSubstring, string.Empty);
        }

        // The password rules take precedence in this order: same as nickname, same as the full
        // e-mail, same as the e-mail's local part; the first match sets the password helper, and
        // with no match it is restored.
        if (passwordTyped != string.Empty && passwordTyped == nickNameTyped)
        {
            OnPasswordSameAsNickNameErrorMessage ();
        }

        else if (passwordTyped != string.Empty && passwordTyped == emailTyped)
        {
            OnPasswordSameAsEmailErrorMessage ();
        }
        else if (passwordTyped != string.Empty && passwordTyped == emailTypedSubstring)
        {
            OnPasswordSameAsEmailShort ();
        }

        else
        {
            RestoreInvalidPassword ();
        }

        if (confirmPasswordTyped != string.Empty && confirmPasswordTyped != passwordTyped)
        {
            RestorePasswordsDontMatch ();
        }
        else if (confirmPasswordTyped != string.Empty)
        {
            OnPasswordsDontMatchErrorMessage ();
        }
    }

    /// <summary>
    /// The layer is locked and closed before the activation request starts, so no second
    /// registration can be sent; whichever way the activation request ends, the frontend re-checks
    /// the current account status.
    /// </summary>
    private void OnNewWargamingAccountSuccess (WWW www, DravazaLogin.DravazaAccountData newWargamingAccountRequest)
    {
        DisableButtons ();
        DisableInputFields ();
        DisableInput ();
        WargamingLoginFrontend.Instance.HideTaskPopup (null);
        WargamingLoginFrontend.Instance.ShowCheckWargamingAccountPopup (true);

        Close (null);

        DravazaLogin.Instance.RequestAccountActivationStatus (OnAccountActivationStatusSuccess, OnAccontActivationStatusFailed);
    }

    private void OnAccountActivationStatusSuccess (WWW www)
    {
        WargamingLoginFrontend.Instance.CheckCurrentAccountStatus (false);
    }

    private void OnAccontActivationStatusFailed (WWW www, DravazaLogin.HTTPResponseError[] errors)
    {
        WargamingLoginFrontend.Instance.CheckCurrentAccountStatus (false);
    }

    /// <summary>
    /// Field errors are applied first: each returned error type independently rewrites its field's
    /// helper text, so several helpers can turn red at once, and when two types target the same
    /// helper the one checked later wins. Most of them focus their field only if nothing is
    /// selected yet, so the earliest matching type in this order usually gets the focus. Controls
    /// are then re-enabled, and exactly one popup outcome is chosen by the else-if chain.
    /// </summary>
    private void OnNewWargamingAccountFailure (WWW www, DravazaLogin.DravazaAccountData newWargamingAccountRequest, DravazaLogin.HTTPResponseError [] errors)
    {
        Debug.LogWarning ("[UIWGNewAccountLayer] OnNewWargamingAccountFailure(): Got Failure HTTP Requrest with following errors: ");
        for (int i = 0; i < errors.Length; i++)
        {
            Debug.LogWarning ("[UIWGNewAccountLayer] HTTPResponseErrror: " + errors [i].ToString ());
        }

        if (errors.Any(m=>(m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.EMAIL_INVALID)))
        {
            OnEmailInvalidErrorMessage ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.EMAIL_MIN_LENGHT)))
        {
            OnEmailMinLengthError ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.EMAIL_BLANK)))
        {
            OnEmailBlankError ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.PASSWORD_MIN_LENGHT)))
        {
            OnPasswordMinLengthErrorMessage ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.PASSWORD_MAX_LENGHT)))
        {
            OnPasswordMaxLengthError ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.PASSWORD_BLANK)))
        {
            OnPasswordBlankError ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.PASSWORD_INVALID)))
        {
            OnPasswordInvalid ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.NICKNAME_BLANK)))
        {
            OnBlankNicknameError ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.UID_CONFLICT)))
        {
            OnUIDConflict ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.NICKNAME_CONFLICT)))
        {
            OnNicknameConflict ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.NICKNAME_INVALID)))
        {
            OnNicknameInvalid ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.NICKNAME_ALREADY_TAKEN)))
        {
            OnNickNameExists ();
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.NICKNAME_MIN_LENGHT)))
        {
            OnNicknameMinLengthError (true);
        }

        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.NICKNAME_MAX_LENGHT)))
        {
            OnNicknameMaxLengthError ();
        }

        if (errors.Any(m=>(m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.LOGIN_ALREADY_TAKEN)))
        {
            OnLoginAlreadyTaken ();
        }

        // Re-enabled before the popup chain so the user can correct the form whatever popup
        // appears.
        EnableButtons ();
        EnableInput ();
        EnableInputFields ();

        // Only the first matching type in this chain picks the popup; for example, an error list
        // with both ERROR_404_NOT_FOUND and GENERIC shows only the 404 popup. When none of these
        // types is present, the task popup is simply hidden and the field-level messages above are
        // all the user sees.
        if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.EXTERNAL_ALREADY_BOUND)))
        {
            WargamingLoginFrontend.Instance.ShowExternalAlreadyBound (WargamingLoginFrontend.CLOSE_POPUP_TIME, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup (null);
            });
        }
        else if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.INVALID_EXTERNAL_PARAMETERS)))
        {
            WargamingLoginFrontend.Instance.TimeOutResponse202Popup (WargamingLoginFrontend.CLOSE_POPUP_TIME, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup (null);
                WargamingLoginFrontend.Instance.CloseRequest ();
            });
        }
        else if(errors.Any(m=>(m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.GOG_INVALID_ENCRYPTED_SESSION_TICKET)))
        {
            // FirstOrDefault cannot return null here because Any has just confirmed a matching
            // error exists; that error is passed on so the generic popup can show its details.
            var tmpError = errors.FirstOrDefault(m=>(m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.GOG_INVALID_ENCRYPTED_SESSION_TICKET));
            WargamingLoginFrontend.Instance.ShowGenericError (WargamingLoginFrontend.CLOSE_POPUP_TIME, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup (null);
            }, tmpError);            
        }
        else if(errors.Any(m=>(m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.BIND_DENIED)))
        {
            var tmpError = errors.FirstOrDefault(m=>(m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.BIND_DENIED));
            WargamingLoginFrontend.Instance.ShowGenericError (WargamingLoginFrontend.CLOSE_POPUP_TIME, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup (null);
            }, tmpError);            
        }
        else if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.ERROR_404_NOT_FOUND)))
        {
            WargamingLoginFrontend.Instance.ShowError404Popup (WargamingLoginFrontend.CLOSE_POPUP_TIME, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup (null);
            });
        }
        else if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.TIME_OUT_RESPONSE_202)))
        {
            WargamingLoginFrontend.Instance.TimeOutResponse202Popup (WargamingLoginFrontend.CLOSE_POPUP_TIME, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup (null);
                WargamingLoginFrontend.Instance.CloseRequest ();

            });
        }
        else if (errors.Any(m=>m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UNKNOWN))
        {
            var error = errors.FirstOrDefault(m=>m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UNKNOWN);
            WargamingLoginFrontend.Instance.ShowGenericError (WargamingLoginFrontend.CLOSE_POPUP_TIME,()=>
            {
                WargamingLoginFrontend.Instance.CloseRequest();
            },error);
        }
        else if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.GENERIC)))
        {
            var genericError = errors.FirstOrDefault (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.GENERIC));
            WargamingLoginFrontend.Instance.ShowGenericError (WargamingLoginFrontend.CLOSE_POPUP_TIME, () =>
                {
                    WargamingLoginFrontend.Instance.CloseRequest ();
                }, genericError);
        }
        else if (errors.Any (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.BAD_REQUEST_400)))
        {
            var genericError = errors.FirstOrDefault (m => (m.GetHTTPResponseErrorType () == DravazaLogin.HTTPResponseErrorType.BAD_REQUEST_400));
            WargamingLoginFrontend.Instance.ShowGenericError (WargamingLoginFrontend.CLOSE_POPUP_TIME, () =>
                {
                    WargamingLoginFrontend.Instance.CloseRequest ();
                }, genericError);
        }
        else 
        {
            WargamingLoginFrontend.Instance.HideTaskPopup (null);
        }

    }

    /// <summary>
    /// The error and restore methods below share one pattern: set the helper text from a
    /// localization key and set its colour to red for an error or back to the colour stored in
    /// originalColors.
    /// </summary>
    private void OnEmailInvalidErrorMessage ()
    {
        emailHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_EMAIL_ERROR_INVALID");
        emailHelperText.color = Color.red;
    }

    private void RestoreEmailInvalidError ()
    {
        emailHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_EMAIL_TEXT");
        emailHelperText.color = originalColors[emailHelperText];
    }

    private void OnPasswordsDontMatchErrorMessage ()
    {
        confirmPasswordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_PASSWORD_ERROR_DONT_MATCH");
        confirmPasswordHelperText.color = Color.red;
    }

    private void RestorePasswordsDontMatch ()
    {
        confirmPasswordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_CONFIRM_PASSWORD_TEXT");
        confirmPasswordHelperText.color = originalColors[confirmPasswordHelperText];
    }

    private void OnEmailSameAsPassword ()
    {
        emailHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_ERROR_EMAIL_SAME_PASSWORD");
        emailHelperText.color = Color.red;
    }

    /// <summary>
    /// The server-error handlers move focus to the offending field only when nothing is selected,
    /// so the first handler to run during a failure response keeps the focus.
    /// </summary>
    private void OnEmailMinLengthError ()
    {
        emailHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_EMAIL_ERROR_MIN_LENGHT");
        emailHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (emailInputField.gameObject);
        }
    }

    private void OnEmailBlankError ()
    {
        emailHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_EMAIL_ERROR_BLANK");
        emailHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (emailInputField.gameObject);
        }
    }

    private void OnPasswordMinLengthErrorMessage ()
    {
        // The min-length message has the normal password hint appended after a space, so the
        // requirement stays visible together with the error.
        passwordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_PASSWORD_ERROR_MIN_LENGHT") + " " + Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_PASSWORD_TEXT");
        passwordHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (passwordInputField.gameObject);
        }
    }

    private void OnPasswordMaxLengthError ()
    {
        passwordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_PASSWORD_ERROR_MAX_LENGHT");
        passwordHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (passwordInputField.gameObject);
        }
    }

    private void OnPasswordInvalid ()
    {
        passwordHelperText.text = Localization.Get ().GetText ("UI_WARGAMING_LOGIN_ERROR_PASSWORD") + " " + Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_PASSWORD_TEXT");
        passwordHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (passwordInputField.gameObject);
        }
    }

    private void OnPasswordBlankError ()
    {
        passwordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_PASSWORD_ERROR_BLANK");
        passwordHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (passwordInputField.gameObject);
        }
    }

    private void OnPasswordSameAsNickNameErrorMessage ()
    {
        passwordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_ERROR_NICKNAME_SAME_PASSWORD");
        passwordHelperText.color = Color.red;
    }

    private void RestoreInvalidPassword ()
    {
        passwordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_PASSWORD_TEXT");
        passwordHelperText.color = originalColors[passwordHelperText];
    }

    private void OnNickNameSameAsPasswordMessage ()
    {
        nicknameHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_ERROR_NICKNAME_SAME_PASSWORD");
        nicknameHelperText.color = Color.red;
    }

    private void RestoreNickNameSameAsPassword ()
    {
        nicknameHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_NICKNAME_TEXT");
        nicknameHelperText.color = originalColors[nicknameHelperText];
    }

    private void OnPasswordSameAsEmailErrorMessage ()
    {
        passwordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_ERROR_EMAIL_SAME_PASSWORD");
        passwordHelperText.color = Color.red;
    }

    /// <summary>
    /// Uses the same localization key as OnPasswordSameAsEmailErrorMessage, so a password matching
    /// the full e-mail and one matching only a variant of it show identical text.
    /// </summary>
    private void OnPasswordSameAsEmailShort ()
    {
        passwordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_ERROR_EMAIL_SAME_PASSWORD");
        passwordHelperText.color = Color.red;
    }

    private void OnLoginAlreadyTaken ()
    {
        emailHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_EMAIL_ERROR_ALREADY_TAKEN");
        emailHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (emailInputField.gameObject);
        }
    }

    /// <summary>
    /// Also activates the nickname helper in case it was hidden. Focus is moved only when asked:
    /// the server-error path passes true, while the local check in CheckTypedErrors uses the
    /// default and leaves the focus alone.
    /// </summary>
    private void OnNicknameMinLengthError (bool selectInputField = false)
    {
    
        nicknameHelperText.gameObject.SetActive (true);

        string text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_NICKNAME_ERROR_MIN_LENGHT") + " " + Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_NICKNAME_TEXT");

        nicknameHelperText.text = text;

        nicknameHelperText.color = Color.red;

        if (selectInputField == true)
        {
            if (EventSystem.current.currentSelectedGameObject == null)
            {
                EventSystem.current.SetSelectedGameObject (inGameNameInputField.gameObject);
            }
        }
    }

    private void OnNicknameMaxLengthError ()
    {
        nicknameHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_NICKNAME_ERROR_MAX_LENGHT");
        nicknameHelperText.color = Color.red;
        // Unlike most handlers, this one moves focus to the nickname field even when another
        // object is already selected.
        EventSystem.current.SetSelectedGameObject (inGameNameInputField.gameObject);
    }

    private void OnBlankNicknameError ()
    {
        nicknameHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_NICKNAME_ERROR_BLANK");
        nicknameHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (inGameNameInputField.gameObject);
        }
    }

    private void OnUIDConflict ()
    {
        emailHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_EMAIL_ERROR_UID_CONFLICT");
        emailHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (emailInputField.gameObject);
        }
    }

    private void OnNicknameConflict ()
    {
        nicknameHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_NICKNAME_ERROR");
        nicknameHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (inGameNameInputField.gameObject);
        }
    }

    private void OnNicknameInvalid ()
    {
        nicknameHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_INVALID_NAME");
        nicknameHelperText.color = Color.red;

        // Clearing the selection first makes the nickname field be selected again even if it
        // already had focus, because selecting the object that is already selected does nothing.
        EventSystem.current.SetSelectedGameObject (null);
        EventSystem.current.SetSelectedGameObject (inGameNameInputField.gameObject);
    }

    private void OnNickNameExists ()
    {

        nicknameHelperText.gameObject.SetActive (true);

        nicknameHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_NICKNAME_EXISTS");

        nicknameHelperText.color = Color.red;

        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject (inGameNameInputField.gameObject);
        }
    }

    /// <summary>
    /// Returns all four helpers to their default texts and colours but, unlike RefreshTypedErrors,
    /// leaves errorOnType untouched; it runs just before a registration request so that stale
    /// errors do not remain on screen.
    /// </summary>
    private void DisableErrorMessages ()
    {
        RestoreEmailInvalidError ();
        nicknameHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_NICKNAME_TEXT");
        nicknameHelperText.color = originalColors[nicknameHelperText];
        passwordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_PASSWORD_TEXT");
        passwordHelperText.color = originalColors[passwordHelperText];
        confirmPasswordHelperText.text = Localization.Get ().GetText ("FE_WG_LOGIN_NEW_ACCOUNT_CONFIRM_PASSWORD_TEXT");
        confirmPasswordHelperText.color = originalColors[confirmPasswordHelperText];
    }

    /// <summary>
    /// Leaves via the exit animation and opens the existing-account layer only once that animation
    /// has finished.
    /// </summary>
    private void OnBackButton ()
    {
        Action action = () =>
        {
            WargamingLoginFrontend.Instance.ShowLoginExistingAccountLayer ();
        };

        OnExitAction(action);
    }

    /// <summary>
    /// Opens the region layer through the login UI state, passing this layer along; the region
    /// layer's enter and exit messages then drive OnMessage.
    /// </summary>
    private void OnRegionButton ()
    {
        UIStateDravazaNetLogin state = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        state.ShowRegionLayer(Localization.Get().GetText("FE_WG_NEW_ACCOUNT_REGION_LAYER_MESSAGE_DOWN"),this);
    }

    /// <summary>
    /// Only acts when the focused object is an input field and is one of the two password fields;
    /// the hint then shows exactly when IsCapsLockOn reports true.
    /// </summary>
    private void OnCapsLockButton()
    {
        if(EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>())
        {
            if(EventSystem.current.currentSelectedGameObject == passwordInputField.gameObject)
            {
                capsLockOnPassword.gameObject.SetActive(IsCapsLockOn());
            }
            else if(EventSystem.current.currentSelectedGameObject == passwordConfirmInputField.gameObject)
            {
                capsLockOnConfirmPassword.gameObject.SetActive(IsCapsLockOn());
            }

        }
    }

    /// <summary>
    /// Key input is disabled while the confirmation popup is up; the popup's two callbacks either
    /// restore it (back) or proceed with registration (confirm).
    /// </summary>
    private void OnRegisterButton ()
    {
        string title   = Localization.Get().GetText("FE_WG_LOGIN_CONFIRM_ACCOUNT_TITLE");
        string message = Localization.Get().GetText("FE_WG_LOGIN_CONFIRM_ACCOUNT_MESSAGE");

        // The typed e-mail is inserted into the confirmation message so the user can check the
        // address before the account is created.
        message        = StringEnrichment.Format(message, emailTyped);

        string yes     = Localization.Get().GetText("UPPER:FE_WG_LOGIN_CONFIRM");
        string no      = Localization.Get().GetText("UPPER:FE_BACK");

        DisableInput();

        WargamingLoginFrontend.Instance.ShowConfirmPopup(title, message, yes, no, OnConfirmRegistration, OnBackRegistration);
    }

    private void OnBackRegistration ()
    {
        EnableInput ();

        SelectAction (emailInputField, false);
    }

    /// <summary>
    /// Everything is locked and the helper texts reset before the request, so the form cannot be
    /// changed or resubmitted while it is pending; OnNewWargamingAccountFailure re-enables the
    /// controls, and on success the layer closes.
    /// </summary>
    private void OnConfirmRegistration ()
    {
        DisableButtons ();
        DisableInput ();
        DisableInputFields ();
        DisableErrorMessages ();

        WargamingLoginFrontend.Instance.ShowCreatingNewAccountPopup ();

        // The third argument is passed as an empty string; the other arguments are the mirrored
        // e-mail, password and nickname.
        DravazaLogin.DravazaAccountData newAccountData = new DravazaLogin.DravazaAccountData (emailTyped,passwordTyped,"",nickNameTyped);

        DravazaLogin.Instance.PerformCreateNewDravazaAccount (newAccountData, OnNewWargamingAccountSuccess, OnNewWargamingAccountFailure);
    }

    /// <summary>
    /// Close is given no callback, so the EULA layer is shown straight away while this layer's exit
    /// animation is still playing.
    /// </summary>
    private void OnEULAButton ()
    {
        Close(null);
        WargamingLoginFrontend.Instance.ShowEULALayer ();
    }

    private void OnWargamingLogoButton ()
    {
        Application.OpenURL (wargammingURL);
    }

    /// <summary>
    /// Swaps the red colour tag in the EULA label's rich text for the hover colour while the
    /// pointer is over the EULA button; OnPointerExit swaps it back.
    /// </summary>
    private void OnPointerEnter (BaseEventData baseEventData)
    {
        PointerEventData pointerEventData = baseEventData as PointerEventData;

        var pointerEnterGameObject = pointerEventData.pointerEnter;
        
        if (pointerEnterGameObject == EULAButton.gameObject)
        {
            string toogleText = eulaToogleText.text;
            toogleText = toogleText.Replace("<color=red>", "<color=#16FFDFFF>");
            eulaToogleText.text = toogleText;
        }


    }

    private void OnPointerExit (BaseEventData baseEventData)
    {
        PointerEventData pointerEventData = baseEventData as PointerEventData;

        var pointerEnterGameObject = pointerEventData.pointerEnter;

        if (pointerEnterGameObject == EULAButton.gameObject)
        {
            string toogleText = eulaToogleText.text;
            toogleText = toogleText.Replace("<color=#16FFDFFF>", "<color=red>");
            eulaToogleText.text = toogleText;
        }
    }

    /// <summary>
    /// Clears the selection once any animation ends; in OnEnterAction this runs before or after the
    /// completion callback depending on the base class, so the explicit SelectAction there is what
    /// gives the e-mail field focus.
    /// </summary>
    protected override void OnAnimationEnd (string lastTrigger)
    {
        EventSystem.current.SetSelectedGameObject (null);
    }

    private void RefreshButtonState ()
    {
        registerButton.interactable = (!errorOnType) &&
            emailTyped != string.Empty &&
            emailTyped.Contains ("@") &&
            passwordTyped != string.Empty &&
            confirmPasswordTyped != string.Empty &&
            nickNameTyped != string.Empty &&
            confirmPasswordTyped == passwordTyped &&
            EULAToggle.isOn == true &&
            passwordTyped != nickNameTyped;
    }

    /// <summary>
    /// Starts from a clean state and then runs every rule with no early exit, so several helpers
    /// can show errors at once and any failure sets errorOnType. When two rules write the same
    /// helper, the later one overwrites the earlier one's text.
    /// </summary>
    private void CheckTypedErrors (InputField lastEditedEndInputField)
    {
        RefreshTypedErrors ();

        if (emailTyped != string.Empty && !emailTyped.Contains ("@"))
        {
            OnEmailInvalidErrorMessage ();
            errorOnType = true;
        }

        // A password equal to the nickname marks both the nickname and the password helpers.
        if (passwordTyped != string.Empty && passwordTyped == nickNameTyped)
        {
            OnNickNameSameAsPasswordMessage ();
            OnPasswordSameAsNickNameErrorMessage ();
            errorOnType = true;
        }

        if (nickNameTyped != string.Empty && nickNameTyped.Length < nickNameMinLength)
        {
            OnNicknameMinLengthError ();
            errorOnType = true;
        }

        if (passwordTyped != string.Empty && passwordTyped.Length<passwordMinLength)
        {
            OnPasswordMinLengthErrorMessage ();
            errorOnType = true;
        }            



        if (passwordTyped != string.Empty && emailTyped != string.Empty)
        {
            if (emailTyped == passwordTyped)
            {
                OnPasswordSameAsEmailErrorMessage ();
                errorOnType = true;
            }
            else
            {
                var typedAtSignVersion = emailTyped.Replace ("@", String.Empty);
                if (typedAtSignVersion == passwordTyped 
                        || typedAtSignVersion.ToLower() == passwordTyped
                        || typedAtSignVersion.ToUpper() == passwordTyped)
                {
                    OnPasswordSameAsEmailShort ();
                    errorOnType = true;
                }
                else
                {
                    int indexOf = emailTyped.LastIndexOf("@");
                    if(indexOf != -1)
                    {
                        var subsTringPasswordEmailTyped = emailTyped.Substring (indexOf);
                        // The substring starts at the '@', so it is never empty; Replace then
                        // removes every occurrence of that tail, leaving the local part.
                        if (subsTringPasswordEmailTyped != string.Empty)
                        {
                            subsTringPasswordEmailTyped = emailTyped.Replace (subsTringPasswordEmailTyped, string.Empty);
                        }
                        if(passwordTyped == subsTringPasswordEmailTyped ||
                            subsTringPasswordEmailTyped.ToLower()== passwordTyped ||
                            subsTringPasswordEmailTyped.ToUpper() == passwordTyped )
                        {
                            OnPasswordSameAsEmailShort ();
                            errorOnType = true;
                        }
                    }
                }
            }

        }

        // A mismatch is reported as soon as both passwords are non-empty and differ, whichever
        // field has just finished editing.
        if (confirmPasswordTyped != string.Empty && passwordTyped != string.Empty && confirmPasswordTyped != passwordTyped)
        {
            if(lastEditedEndInputField == passwordConfirmInputField)
            {
                OnPasswordsDontMatchErrorMessage ();
                errorOnType = true;
            }
            else if (lastEditedEndInputField == passwordInputField)
            {
                OnPasswordsDontMatchErrorMessage ();
                errorOnType = true;
            }
            else
            {
                OnPasswordsDontMatchErrorMessage ();
                errorOnType = true;
            }

        }
    }

    /// <summary>
    /// Clears the error flag and returns all four helpers to their defaults; CheckTypedErrors calls
    /// this first so that only the rules still failing show errors afterwards.
    /// </summary>
    private void RefreshTypedErrors ()
    {
        errorOnType = false;

        RestoreEmailInvalidError ();
        RestoreInvalidPassword ();
        RestoreNickNameSameAsPassword ();
        RestorePasswordsDontMatch ();
    }

    /// <summary>
    /// Does nothing when the layer is already inactive, in which case actionOnCloseEnd never runs.
    /// Otherwise errors are cleared, the controls locked and the exit animation played, and the
    /// action runs after the layer is deactivated.
    /// </summary>
    public override void Close(Action actionOnCloseEnd = null)
    {
        if (IsActive () == true)
        {
            RefreshTypedErrors ();

            DisableButtons ();
            DisableInputFields ();
            DisableInput ();
            EventSystem.current.SetSelectedGameObject (null);

            PlayAnimation("Exit", (animationTrigger) =>
                {
                    SetActive(false);

                    if (actionOnCloseEnd!=null)
                        actionOnCloseEnd();
                });
        }
    }

    /// <summary>
    /// After localization, red colour tags in the EULA label become white; the null check covers a
    /// localization pass that runs before OnAwake has found the label.
    /// </summary>
    protected override void OnLocalizateEnd ()
    {
        if (eulaToogleText == null)
        {
            return;
        }

        string toogleText = eulaToogleText.text;
        toogleText = toogleText.Replace("<color=red>", "<color=white>");
        eulaToogleText.text = toogleText;
    }

    /// <summary>
    /// Clears the fields, the EULA toggle and the mirrored strings; the strings are cleared
    /// explicitly so they end up empty whether or not clearing a field fires a value-change
    /// callback. Helper texts and errorOnType are left as they are.
    /// </summary>
    public override void Reset()
    {
        if (isInit)
        {
            emailInputField.text = string.Empty;
            passwordInputField.text = string.Empty;
            passwordConfirmInputField.text = string.Empty;
            inGameNameInputField.text = string.Empty;

            EULAToggle.isOn = false;

            emailTyped = string.Empty;
            passwordTyped = string.Empty;
            nickNameTyped = string.Empty;
            confirmPasswordTyped = string.Empty;
        }
    }

    #region IMessageReceiver implementation

    /// <summary>
    /// Messages are ignored while the layer is inactive. Only a layer whose exact type is
    /// UIWGRegionLayer counts, so key input is off from the moment the region layer enters until it
    /// exits.
    /// </summary>
    public void OnMessage(Message message)
    {
        if(!gameObject.activeInHierarchy) 
        { 
            return; 
        }

        if (message.IsType<MessageOnUILayerEnter>())
        {
            MessageOnUILayerEnter msg = message as MessageOnUILayerEnter;
            if (msg.GetUILayer() != null && msg.GetUILayer().GetType() == typeof(UIWGRegionLayer))
            {
                DisableInput();
            }
        }
        else if (message.IsType<MessageOnUILayerExit>())
        {
            MessageOnUILayerExit msg = message as MessageOnUILayerExit;
            if (msg.GetUILayer() != null && msg.GetUILayer().GetType() == typeof(UIWGRegionLayer))
            {
                EnableInput();
            }
        }
    }
    #endregion IMessageReceiver implementation
}
