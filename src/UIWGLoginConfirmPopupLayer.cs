/*
 * Shows a confirmation popup with accept and back buttons, plus a cancel button that only
 * ShowActivationAccount reveals; OnAwake and Hide keep it hidden. Both show methods set the texts,
 * activate the layer, and enable input, buttons and fields only when the Enter animation
 * completes. Every press, and the Escape key, which maps to cancel, first asks
 * WargamingLoginFrontend to hide the confirm popup. The handler then runs the stored callback and
 * clears it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIWGLoginConfirmPopupLayer : UILayer
{
	private Text titleText;

	private Text messageText;

	private Text acceptButtonText;

	private Text cancelButtonText;

	private Text backButtonText;

	private Button backButton;

	private Button acceptButton;

	private Button cancelButton;

	private Action onAcceptButtonCallback;

	private Action onCancelButtonCallback;

	private Action onBackButtonCallback;

	protected override void OnAwake()
	{
		titleText = GetUIComponent<Text>("Title Text");
		messageText = GetUIComponent<Text>("Message Text");
		backButton = GetUIComponent<Button>("Back Button");
		backButtonText = backButton.transform.FindChild("Text").GetComponent<Text>();
		acceptButton = GetUIComponent<Button>("Accept Button");
		acceptButtonText = acceptButton.transform.FindChild("Text").GetComponent<Text>();
		cancelButton = GetUIComponent<Button>("Cancel Button");
		// Cancel starts inactive and non-interactable, so the plain Show variant presents only
		// accept and back.
		cancelButton.interactable = false;
		cancelButton.gameObject.SetActive(false);
		cancelButtonText = cancelButton.transform.FindChild("Text").GetComponent<Text>();
		canNavigate = false;
		// Escape goes to the cancel handler even when the cancel button is hidden; OnDestroy
		// removes this registration.
		RegistryInputListener(KeyCode.Escape, UILayer.InputListener.ButtonState.DOWN, OnCancelButton);
	}

	public void OnDestroy()
	{
		UnregistryInputListener(KeyCode.Escape, UILayer.InputListener.ButtonState.DOWN);
	}

	/// <summary>
	/// Passing null keeps any callback stored by an earlier call that never fired. The cancel
	/// callback is left as it was.
	/// </summary>
	public void Show(string titleText, string messageText, string acceptButtonLabel, string backButtonLabel, Action onAcceptButtonCallback = null, Action onBackButtonCallback = null)
	{
		SetActive(true);
		this.titleText.text = titleText.ToUpper();
		this.messageText.text = messageText;
		acceptButtonText.text = acceptButtonLabel;
		backButtonText.text = backButtonLabel;
		if (onAcceptButtonCallback != null)
		{
			this.onAcceptButtonCallback = onAcceptButtonCallback;
		}
		if (onBackButtonCallback != null)
		{
			this.onBackButtonCallback = onBackButtonCallback;
		}
		PlayAnimation("Enter", delegate
		{
			EnableInput();
			EnableButtons();
			EnableInputFields();
		});
	}

	public void ShowActivationAccount(string titleText, string messageText, string acceptButtonLabel, string cancelButtonLabel, string backButtonLabel, Action onAcceptButtonCallback, Action onCancelButtonCallback, Action onBackButtonCallback)
	{
		SetActive(true);
		this.titleText.text = titleText.ToUpper();
		this.messageText.text = messageText;
		acceptButtonText.text = acceptButtonLabel;
		cancelButtonText.text = cancelButtonLabel;
		backButtonText.text = backButtonLabel;
		// Only this variant makes the cancel button visible; Hide hides it again so a following
		// plain Show does not display it.
		cancelButton.gameObject.SetActive(true);
		if (onAcceptButtonCallback != null)
		{
			this.onAcceptButtonCallback = onAcceptButtonCallback;
		}
		if (onCancelButtonCallback != null)
		{
			this.onCancelButtonCallback = onCancelButtonCallback;
		}
		if (onBackButtonCallback != null)
		{
			this.onBackButtonCallback = onBackButtonCallback;
		}
		PlayAnimation("Enter", delegate
		{
			EnableInput();
			EnableButtons();
			EnableInputFields();
		});
	}

	public void Hide()
	{
		cancelButton.interactable = false;
		cancelButton.gameObject.SetActive(false);
		// Input, buttons and fields are turned off before the Exit animation, so no press reaches
		// a handler while the popup leaves.
		DisableInput();
		DisableButtons();
		DisableInputFields();
		PlayAnimation("Exit", delegate
		{
			SetActive(false);
		});
	}

	protected override void OnButtonPressed(Button button)
	{
		if (button == backButton)
		{
			OnBackButton();
		}
		else if (button == cancelButton)
		{
			OnCancelButton();
		}
		else if (button == acceptButton)
		{
			OnAcceptButton();
		}
	}

	private void OnCancelButton()
	{
		// The frontend is asked to hide the popup before the callback runs, so anything the
		// callback opens comes after that request.
		WargamingLoginFrontend.Instance.HideConfirmPopup();
		if (onCancelButtonCallback != null)
		{
			onCancelButtonCallback();
		}
		// Clearing after the call makes a stored callback fire at most once. The other two stay
		// set: after Accept, a back callback from the same Show remains for a later Show that
		// passes null for back.
		onCancelButtonCallback = null;
	}

	private void OnBackButton()
	{
		WargamingLoginFrontend.Instance.HideConfirmPopup();
		if (onBackButtonCallback != null)
		{
			onBackButtonCallback();
		}
		onBackButtonCallback = null;
	}

	private void OnAcceptButton()
	{
		WargamingLoginFrontend.Instance.HideConfirmPopup();
		if (onAcceptButtonCallback != null)
		{
			onAcceptButtonCallback();
		}
		onAcceptButtonCallback = null;
	}
}
