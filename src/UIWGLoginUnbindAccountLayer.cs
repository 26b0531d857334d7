/*
 * Drives an account unbind form with email, password and captcha fields, a captcha image fetched
 * from the login service, and buttons to reload the captcha, submit, go back or open the site from
 * the logo. Typed values are copied into three string fields on every change and edit end, and
 * RefreshButtonState enables unbind only when all three are non-empty. Submitting shows a confirm
 * popup, and confirming sends the request with the copied values and shows a progress popup. On
 * success a timed popup closes and resets the layer. On failure the errors are mapped to messages,
 * the form is re-enabled and a fresh captcha is fetched, while a captchaRequested flag keeps
 * captcha fetches from overlapping.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIWGLoginUnbindAccountLayer : UILayer
{
    // STATICS
    private const string wargammingURL = "http://www.wargaming.net/";
    private const string registerURL = "https://www.wargaming.net/registration";

    // CONSTRUCTOR
    public UIWGLoginUnbindAccountLayer() : base()
    {
    }

    // LIFE CYCLE
    protected override void OnAwake()
    {
		reloadCaptchaButton = GetUIComponent<Button>("Reload Captcha Button");

		unbindButton = GetUIComponent<Button>("Unbind Button");
        // Starts disabled until RefreshButtonState sees all three values filled.
        unbindButton.interactable = false;

		backButton = GetUIComponent<Button>("Back Button");

		logoButton = GetUIComponent<Button>("Logo Button");

		grantErrorText = GetUIComponent<Text>("Grant Error Text");
        grantErrorText.gameObject.SetActive(false);

		captchaErrorText = GetUIComponent<Text>("Captcha Error Text");
        captchaErrorText.gameObject.SetActive(false);

		captchaImage = GetUIComponent<Image>("CaptchaImage");

		emailInputField = GetUIComponent<InputField>("E-Mail Input Field");

		passwordInputField = GetUIComponent<InputField>("Password Input Field");

		captchaInputField = GetUIComponent<InputField>("Captcha Input Field");
        // Stays locked until a captcha image arrives in RequestCaptchaTextureSuccess.
        captchaInputField.interactable = false;

		loadingCaptcha = GetUIComponent<Image>("Loading Captcha");
		// Hidden until RefreshCaptchaRequest starts a fetch.
		loadingCaptcha.gameObject.SetActive(false);

		// The email field is not editable by the user.
		emailInputField.interactable = false;

		emailText = GetUIComponent<Text>("Email");

		capsLockPasswordText = GetUIComponent<Text>("Caps Lock On Password Text");
        capsLockPasswordText.gameObject.SetActive(false);

		SetUserAccountEmailFrontEnd ();

		SetFirstSelectable(passwordInputField);

		// Reset checks isInit because it writes to the input fields fetched above; before OnAwake
		// it does nothing.
		isInit = true;

		RidiculousFixInputCaret();

        // Escape behaves like the back button, and Caps Lock refreshes the caps-lock warning.
        RegistryInputListener (KeyCode.Escape, InputListener.ButtonState.DOWN, OnBackButton);

        RegistryInputListener (KeyCode.CapsLock, InputListener.ButtonState.DOWN, OnCapsLockButton);
    }

    public void OnDestroy()
    {
        // Removed with the same key and button state used when registering in OnAwake.
        UnregistryInputListener (KeyCode.CapsLock, InputListener.ButtonState.DOWN);

        UnregistryInputListener (KeyCode.Escape, InputListener.ButtonState.DOWN);
    }

    protected override void OnButtonPressed(Button button)
    {
        if(button == reloadCaptchaButton)
        {
            OnReloadCaptchaButton();
        }
		else if(button == unbindButton)
		{
			OnUnbindButton();
		}
		else if(button == backButton)
		{
			OnBackButton();
		}
        else if(button == logoButton)
        {
            OnLogoButton();
        }
	}

	protected override void OnInputFieldValueChange(InputField inputField, string value)
	{
		if(inputField == emailInputField)
		{
			emailTyped = value;
		}
		else if(inputField == passwordInputField)
		{
			passwordTyped = value;

            // The caps-lock warning shows while the password is typed with caps lock on and hides
            // otherwise; the activeInHierarchy checks skip redundant SetActive calls.
            if (IsCapsLockOn())
            {
                if (!capsLockPasswordText.gameObject.activeInHierarchy)
                {
                    capsLockPasswordText.gameObject.SetActive(true);
                }
            }
            else
            {
                if (capsLockPasswordText.gameObject.activeInHierarchy)
                {
                    capsLockPasswordText.gameObject.SetActive(false);
                }
            }
		}
		else if(inputField == captchaInputField)
		{
			captchaTyped = value;
		}

        // Every change re-evaluates whether unbind may be pressed.
        RefreshButtonState();
	}

	protected override void OnInputFieldEditEnd (InputField inputField, string value)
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

            if (IsCapsLockOn())
            {
                if (!capsLockPasswordText.gameObject.activeInHierarchy)
                {
                    capsLockPasswordText.gameObject.SetActive(true);
                }
            }
            else
            {
                if (capsLockPasswordText.gameObject.activeInHierarchy)
                {
                    capsLockPasswordText.gameObject.SetActive(false);
                }
            }
		}

        RefreshButtonState();

        // Once editing ends the warning is hidden whatever the branch above set, so it appears
        // only while the password field is being edited.
        capsLockPasswordText.gameObject.SetActive(false);
	}

	protected override void OnSelect(Selectable selectable)
	{
        // Selecting the password field with caps lock on shows the warning at once, before any
        // typing.
        if(selectable == passwordInputField)
        {
            if (IsCapsLockOn())
            {
                capsLockPasswordText.gameObject.SetActive(true);
            }
        }
	}

	private void RefreshButtonState()
	{
		// For example, email "a@b", password "x" and an empty captcha give false, so unbind stays
		// disabled.
		bool canUnbind = (emailTyped != string.Empty) && (passwordTyped != string.Empty) &&  (captchaTyped != string.Empty);
		unbindButton.interactable = canUnbind;
	}

	private void RefreshErrorTexts()
	{
		// Both error messages are cleared before a new submission so stale errors do not linger.
		grantErrorText.gameObject.SetActive(false);
		captchaErrorText.gameObject.SetActive(false);
	}

	private void OnBackButton()
	{
		// CloseRequest is passed as the end action and runs after the Exit animation finishes.
		Close(WargamingLoginFrontend.Instance.CloseRequest);
	}

	private void OnLogoButton()
	{
		Application.OpenURL(wargammingURL);
	}

	private void OnUnbindButton()
	{
		RefreshErrorTexts();

		string popupTitle = Localization.Get().GetText("FE_WG_LOGIN_CONFIRM_POPUP_UNBIND_ACCOUNT_TITLE");
		string popupMessage = Localization.Get().GetText("FE_WG_LOGIN_CONFIRM_POPUP_UNBIND_ACCOUNT_MESSAGE");
		string popupConfirmText = Localization.Get().GetText("UPPER:FE_WG_LOGIN_CONFIRM_POPUP_ACCEPT_BUTTON");
		string popupCancelText = Localization.Get().GetText("UPPER:FE_WG_LOGIN_CONFIRM_POPUP_CANCEL_BUTTON");

		// Confirming runs RequestUnbindAction; cancelling only hides the blur layer.
		WargamingLoginFrontend.Instance.ShowConfirmPopup(popupTitle, popupMessage, popupConfirmText, popupCancelText, RequestUnbindAction, WargamingLoginFrontend.Instance.HideBlurLayer);
	}

	private void RequestUnbindAction()
	{
        string email = emailTyped;
        // The request uses the copied strings rather than reading the input fields, and registers
        // the success and failure callbacks.
        DravazaLogin.Instance.RequestUnbindAccount(email, passwordTyped, captchaTyped, OnUnbindAccountSuccess, OnUnbindAccountFailed);
        WargamingLoginFrontend.Instance.ShowUnbindingAccountPopup();
	}

	private void CheckErrors(DravazaLogin.HTTPResponseError[] errors)
	{
		Debug.LogWarning("[UIWGNewAccountLayer] OnNewWargamingAccountFailure(): Got Failure HTTP Requrest with following errors: ");

		for(int i = 0; i < errors.Length; i++)
		{
			Debug.LogWarning("[UIWGNewAccountLayer] HTTPResponseErrror: " + errors[i].ToString());
		}

        // The types are checked in a fixed priority order and only the first match is handled, so
        // a list holding both CHALLANGE_INVALID and INVALID_GRANT shows only the captcha message.
        if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.EMAIL_INVALID))
        {
            OnEmailInvalidError();
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.EMAIL_MIN_LENGHT))
        {
            OnEmailMinLengthError();
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.EMAIL_BLANK))
        {
            OnEmailBlankError();
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.PASSWORD_MIN_LENGHT))
        {
            OnPasswordMinLengthError();
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.PASSWORD_BLANK))
        {
            OnPasswordBlankError();
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.NICKNAME_MIN_LENGHT))
        {
            OnNicknameMinLengthError();
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.NICKNAME_BLANK))
        {
            OnBlankNicknameError();
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UID_CONFLICT))
        {
            OnUIDConflict();
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.CHALLANGE_INVALID))
		{
			OnChallangeRequestFailed();
		}
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.CHALLANGE_NOT_FOUND))
		{
			OnChallangeNotFound();
		}
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.INVALID_GRANT))
		{
			OnInvalidGrant();
		}
	}

	private void OnEmailInvalidError()
	{
	}

	private void OnEmailMinLengthError()
	{
	}

	private void OnEmailBlankError()
	{
	}

	private void OnPasswordMinLengthError()
	{
	}

	private void OnPasswordBlankError()
	{
	}

	private void OnNicknameMinLengthError()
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
        // Hides the progress popup, shows the invalid-captcha message and moves focus to the
        // captcha field for retyping.
        WargamingLoginFrontend.Instance.HideTaskPopup();
        captchaErrorText.gameObject.SetActive(true);
		captchaErrorText.text = Localization.Get().GetText("FE_WG_LOGIN_INVALID_CHALLANGE");
		EventSystem.current.SetSelectedGameObject(captchaInputField.gameObject);
	}

	private void OnChallangeNotFound()
	{
        // Same flow as an invalid challenge, with the not-found message text.
        WargamingLoginFrontend.Instance.HideTaskPopup();
        captchaErrorText.gameObject.SetActive(true);
		captchaErrorText.text = Localization.Get().GetText("FE_WG_LOGIN_CHALLANGE_NOT_FOUND");
		EventSystem.current.SetSelectedGameObject(captchaInputField.gameObject);
	}

	private void OnInvalidGrant()
	{
		// The grant error keeps its existing text; only its visibility changes.
		grantErrorText.gameObject.SetActive(true);
        WargamingLoginFrontend.Instance.HideTaskPopup();
	}

    private void OnUnbindAccountSuccess()
    {
        System.Action action = ()=>
        {
            WargamingLoginFrontend.Instance.HideBlurLayer();

            System.Action TaskPopupClose = ()=>
            {
                Reset();

                WargamingLoginFrontend.Instance.CloseRequest();
            };

            Close(TaskPopupClose);
        };

        // The action runs once the success popup (given 2f) completes. It hides the blur, closes
        // this layer, and after the Exit animation clears all fields through Reset and then calls
        // CloseRequest.
        WargamingLoginFrontend.Instance.ShowUnbindAccountSuccessPopup(2f, action);
    }

    private void OnUnbindAccountFailed(DravazaLogin.HTTPResponseError[] errors)
    {
        // Error messages are set first; the form is then re-enabled and given a fresh captcha
        // before any popup is dismissed.
        CheckErrors(errors);

        // These mothods are happend before the Instance.HideTaskPopup(null) or Instance.ShowInvalidClientPopup
        EnableButtons();
        EnableInputFields();
        EnableInput();
        RefreshCaptchaRequest();

        // INVALID_CLIENT takes precedence over UNKNOWN. UNKNOWN shows a generic error built from
        // the first unknown entry and then closes the frontend, and any other failure just hides
        // the progress popup.
        if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.INVALID_CLIENT))
        {
            WargamingLoginFrontend.Instance.ShowInvalidClientPopup(2f, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup();
            });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UNKNOWN))
        {
            DravazaLogin.HTTPResponseError errorUnknow = errors.FirstOrDefault(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UNKNOWN);
            WargamingLoginFrontend.Instance.ShowGenericError(2f, () =>
            {
                WargamingLoginFrontend.Instance.CloseRequest();
            }, errorUnknow);
        }
        else
        {
            WargamingLoginFrontend.Instance.HideTaskPopup();
        }
    }

	private void RefreshCaptchaRequest()
	{
		// Guards against overlapping requests. It is cleared when an image arrives, the request
		// fails or the layer exits.
		captchaRequested = true;

		// Captcha input, reload and unbind stay locked until the fetch ends; on success
		// RefreshButtonState re-evaluates unbind.
		captchaInputField.interactable = false;
		reloadCaptchaButton.interactable = false;
		unbindButton.interactable = false;

		captchaImage.gameObject.SetActive(false);
		loadingCaptcha.gameObject.SetActive(true);
        // The loading animation is ended by StopLoadingAnimation in either response handler.
        PlayAnimation("LoadingCaptcha");

		DravazaLogin.Instance.RequestCaptchaChallangeAsync(RequestCaptchaTextureSuccess, RequestCaptchaTextureFailed);
	}

	private void OnReloadCaptchaButton()
	{
		// Presses while a fetch is pending are ignored, so only one captcha request is in flight.
		if(captchaRequested)
		{
			return;
		}
			
		captchaErrorText.gameObject.SetActive(false);
		grantErrorText.gameObject.SetActive(false);

		RefreshCaptchaRequest();
	}

    private void RequestCaptchaTextureSuccess(Texture2D texture)
	{
        // A response that arrives after the layer became inactive is dropped, and the UI is left
        // untouched.
        if(!IsActive())
        {
            return;
        }

		captchaInputField.interactable = false;

		captchaRequested = false;
		loadingCaptcha.gameObject.SetActive(false);

		captchaImage.gameObject.SetActive(true);
		captchaInputField.interactable = true;
		reloadCaptchaButton.interactable = true;

		StopLoadingAnimation();

		RefreshButtonState();

		// With a null texture the controls still unlock, but the previous sprite stays. Otherwise
		// the sprite covers the whole texture with a centered pivot.
		if(texture != null)
		{
			Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));

			captchaImage.sprite = sprite;
		}
	}

	private void StopLoadingAnimation()
	{
		// Plays the "Default" state on animator layer 1, which replaces the loading animation on
		// that layer.
		animatorController.Play(Animator.StringToHash("Default"), 1);
	}

	private void RequestCaptchaTextureFailed(WWW www)
	{
		// The error is logged even when the layer is no longer active.
		Debug.LogWarning(www.error);

		if(!IsActive())
		{
			return;
		}

		captchaRequested = false;
		loadingCaptcha.gameObject.SetActive(false);
		// On failure only reload is re-enabled and the captcha field stays locked, so the user
		// must fetch again before entering a captcha.
		reloadCaptchaButton.interactable = true;

		StopLoadingAnimation();
	}

	public override void OnEnterAction(System.Action action = null)
	{
		// Controls are enabled and the first captcha is fetched only after the Enter animation
		// ends.
		SetActive(true);

		SetUserAccountEmailFrontEnd();

		PlayAnimation("Enter",
			(string animationEndedTrigger)=>
		{
			EnableButtons();
			EnableInputFields();
			EnableInput();

			// Going through OnReloadCaptchaButton skips the fetch if one is pending and clears
			// both error texts.
			OnReloadCaptchaButton();

			if(action != null)
			{
				action();
			}

			RidiculousFixInputCaret();
		});
	}

	public override void OnExitAction(System.Action action = null)
	{
		// Controls are disabled before the Exit animation so nothing can be pressed during it.
		DisableButtons();
		DisableInput();

		PlayAnimation("Exit",
			(string animationTrigger)=>
		{
			// Clearing the flag at the end lets the next entry fetch a captcha again.
			captchaRequested = false;

			if(action != null)
			{
				action();
			}

			// The caller's action runs before the layer is deactivated.
			SetActive(false);
		});
	}

	public override void Close(System.Action actionOnCloseEnd = null)
	{
		//If is already showed, close the UI selecte
		if(IsActive())
		{
			// Unlike OnExitAction, this also stops the loading animation, locks the input fields,
			// clears the UI selection and hides the captcha image. An inactive layer is ignored
			// and its callback is not run.
			StopLoadingAnimation();

			DisableButtons();
			DisableInput();
			DisableInputFields();

			EventSystem.current.SetSelectedGameObject(null);

			PlayAnimation("Exit",
				(string animationTrigger)=>
			{
				captchaRequested = false;
				//doesn't not destroy, just deactivate. Don't look like a good practice, but do work

				if(captchaImage != null)
				{
					captchaImage.gameObject.SetActive(false);
				}

				if(actionOnCloseEnd != null)
				{
					actionOnCloseEnd();
				}

				SetActive(false);
			});
		}
	}

	protected override void OnAnimationEnd(string lastTrigger)
	{
		// The UI selection is cleared after any animation ends.
		EventSystem.current.SetSelectedGameObject(null);
	}

	public override void Reset()
	{
		// The fields exist only after OnAwake, which sets isInit.
		if(isInit)
		{
			emailInputField.text = string.Empty;
			passwordInputField.text = string.Empty;
			captchaInputField.text = string.Empty;
			captchaTyped = string.Empty;
			emailTyped = string.Empty;
			passwordTyped = string.Empty;

			SetUserAccountEmailFrontEnd();
		}
	}

	private void SetUserAccountEmailFrontEnd()
	{
    }

    private void OnCapsLockButton()
    {
        // The warning is updated only while the password field holds focus.
        if (EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() && EventSystem.current.currentSelectedGameObject == passwordInputField.gameObject)
        {
            capsLockPasswordText.gameObject.SetActive(IsCapsLockOn());
        }
    }

	// MEMBERS
	private Button reloadCaptchaButton;
	private Button backButton;
	private Button unbindButton;
	private Button logoButton;

	private InputField emailInputField;
	private InputField passwordInputField;
	private InputField captchaInputField;

	private Text grantErrorText;
	private Text captchaErrorText;

	private Text emailText;
	private Text capsLockPasswordText;

	private Image captchaImage;
	private Image loadingCaptcha;

	/// <summary>
	/// These hold the last typed values; they start empty so unbind begins disabled.
	/// </summary>
	private string emailTyped = string.Empty;
	private string passwordTyped = string.Empty;
	private string captchaTyped = string.Empty;

	/// <summary>
	/// True from the start of a captcha fetch until its response is handled or the layer exits.
	/// </summary>
	private bool captchaRequested = false;
}
