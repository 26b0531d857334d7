/*
 * Shows a popup telling the player their account is not activated, with back, check and
 * create-new-account choices. Show fills the localized texts, inserting the saved account email
 * into the message, activates the object and enables the buttons only after the Enter animation
 * ends. A press goes through OnButtonPressed to the matching handler. Each handler runs its stored
 * callback, if any, and then calls Hide, which disables the buttons before the Exit animation and
 * deactivates the object when that animation finishes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIWGLoginActivationPopupLayer : UILayer
{
	private Text titleText;

	private Text messageText;

	private Text backButtonText;

	private Text checkActivationButtonText;

	private Text createNewAccountButtonText;

	private Button backButton;

	private Button checkActivationButton;

	private Button createNewAccountButton;

	/// <summary>
	/// Callbacks persist across Show calls: passing null to Show keeps whatever callback an earlier
	/// Show stored instead of clearing it.
	/// </summary>
	private Action onBackButtonCallback;

	private Action onCheckActivationButtonCallback;

	private Action onCreateNewAccountButtonCallback;

	protected override void OnAwake()
	{
		titleText = GetUIComponent<Text>("Title Text");
		// These first texts are temporary, because Show sets both again and only Show puts the
		// email into the message.
		titleText.text = Localization.Get().GetText("FE_WG_LOGIN_CONFIRM_POPUP_ACCOUNT_NOT_ACTIVATED_TITLE");
		titleText.text = titleText.text.ToUpper();
		messageText = GetUIComponent<Text>("Message Text");
		messageText.text = Localization.Get().GetText("FE_WG_LOGIN_CONFIRM_POPUP_ACCOUNT_NOT_ACTIVATED_MESSAGE");
		backButton = GetUIComponent<Button>("Back Button");
		// Each label is the child named "Text" under its button; without that child FindChild
		// returns null and GetComponent throws here.
		backButtonText = backButton.transform.FindChild("Text").GetComponent<Text>();
		checkActivationButton = GetUIComponent<Button>("Check Activation Button");
		checkActivationButtonText = checkActivationButton.transform.FindChild("Text").GetComponent<Text>();
		createNewAccountButton = GetUIComponent<Button>("Create New Account Button");
		createNewAccountButtonText = createNewAccountButton.transform.FindChild("Text").GetComponent<Text>();
		canNavigate = false;
	}

	public void Show(Action onBackButtonCallback, Action onCheckActivationButtonCallback, Action onCreateNewAccountButtonCallback)
	{
		titleText.text = Localization.Get().GetText("FE_WG_LOGIN_CONFIRM_POPUP_ACCOUNT_NOT_ACTIVATED_TITLE").ToUpper();
		backButtonText.text = Localization.Get().GetText("UPPER:FE_BACK");
		checkActivationButtonText.text = Localization.Get().GetText("UPPER:FE_WG_CHECK");
		createNewAccountButtonText.text = Localization.Get().GetText("UPPER:FE_WG_CANCEL");
		string text = Localization.Get().GetText("FE_WG_LOGIN_CONFIRM_POPUP_ACCOUNT_NOT_ACTIVATED_MESSAGE");
		// The localized message serves as the format pattern, and the saved account email is its
		// argument.
		text = StringEnrichment.Format(text, DravazaLogin.Instance.GetSavedDravazaAccountEmail());
		messageText.text = text;
		base.gameObject.SetActive(true);
		if (onBackButtonCallback != null)
		{
			this.onBackButtonCallback = onBackButtonCallback;
		}
		if (onCheckActivationButtonCallback != null)
		{
			this.onCheckActivationButtonCallback = onCheckActivationButtonCallback;
		}
		if (onCreateNewAccountButtonCallback != null)
		{
			this.onCreateNewAccountButtonCallback = onCreateNewAccountButtonCallback;
		}
		PlayAnimation("Enter", delegate
		{
			EnableButtons();
		});
	}

	public void Hide()
	{
		// Buttons go off before the Exit animation starts, so they cannot fire a second callback
		// while it plays.
		DisableButtons();
		PlayAnimation("Exit", delegate
		{
			base.gameObject.SetActive(false);
		});
	}

	protected override void OnButtonPressed(Button button)
	{
		if (button == backButton)
		{
			OnBackButton();
		}
		else if (button == checkActivationButton)
		{
			OnCheckActivationButton();
		}
		else if (button == createNewAccountButton)
		{
			OnCreateNewAccountButton();
		}
	}

	private void OnBackButton()
	{
		// The callback runs before Hide begins, while the popup is still active.
		if (onBackButtonCallback != null)
		{
			onBackButtonCallback();
		}
		Hide();
	}

	private void OnCheckActivationButton()
	{
		if (onCheckActivationButtonCallback != null)
		{
			onCheckActivationButtonCallback();
		}
		Hide();
	}

	private void OnCreateNewAccountButton()
	{
		if (onCreateNewAccountButtonCallback != null)
		{
			onCreateNewAccountButtonCallback();
		}
		Hide();
	}
}
