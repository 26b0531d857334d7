/*
 * Popup that shows a code in an input field the user cannot change. Show stores the content and
 * its callbacks, and input is enabled only after the Enter animation finishes. The copy button
 * selects the field and passes the content to its callback. The OK button and Escape both run the
 * OK callback once, then play Exit and deactivate the layer.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIWGReedemCodePopupLayer : UILayer
{
  private string content = string.Empty;
  private Text titleText;
  private Text messageText;
  private Text okButtonText;
  private Text bopyButtonText;
  private Button copyButton;
  private Button okButton;
  private InputField field;
  private Action onOkButtonCallback;
  private Action<string> onCopyButtonCallback;

  protected override void OnAwake()
  {
    this.titleText = this.GetUIComponent<Text>("Title Text");
    this.messageText = this.GetUIComponent<Text>("Message Text");
    this.copyButton = this.GetUIComponent<Button>("Copy Button");
    // Each button's label comes from a child named "Text".
    this.bopyButtonText = this.copyButton.transform.FindChild("Text").GetComponent<Text>();
    this.okButton = this.GetUIComponent<Button>("Ok Button");
    this.okButtonText = this.okButton.transform.FindChild("Text").GetComponent<Text>();
    this.field = this.GetUIComponent<InputField>("Reedem Inputfield");
    this.canNavigate = false;
    this.titleText.text = "FE_WG_REEDEM_POPUP_HELPER_SUCCESS_FREE_CODE_TITLE";
    this.messageText.text = "FE_WG_REEDEM_POPUP_HELPER_SUCCESS_FREE_CODE_MESSAGE";
    this.okButtonText.text = "UPPER:FE_OK";
    this.bopyButtonText.text = "UPPER:FE_WG_REEDEM_POPUP_HELPER_SUCCESS_COPY_TO_CLIPBOARD";
    // Escape follows the same path as the OK button.
    this.RegistryInputListener(KeyCode.Escape, UILayer.InputListener.ButtonState.DOWN, new Action(this.OnAcceptButton));
  }

  /// <summary>
  /// Removes the Escape listener registered in OnAwake.
  /// </summary>
  public void OnDestroy()
  {
    this.UnregistryInputListener(KeyCode.Escape, UILayer.InputListener.ButtonState.DOWN);
  }

  public void Show(string content, Action onAcceptButtonCallback = null, Action<string> onCopyButtonCallback = null)
  {
    this.SetActive(true);
    // Null arguments keep the earlier callbacks. The OK callback is cleared after use, but the
    // copy callback persists across Shows.
    if (onAcceptButtonCallback != null)
      this.onOkButtonCallback = onAcceptButtonCallback;
    if (onCopyButtonCallback != null)
      this.onCopyButtonCallback = onCopyButtonCallback;
    this.content = content;
    this.@field.text = content;
    // Buttons and the field stay disabled until Enter finishes, so nothing can be pressed
    // mid-animation.
    this.PlayAnimation("Enter", s =>
    {
      this.EnableInput();
      this.EnableButtons();
      this.EnableInputFields();
      this.RidiculousFixInputCaret();
    });
  }

  public void Hide()
  {
    this.DisableButtons();
    this.DisableInput();
    this.DisableInputFields();
    this.PlayAnimation("Exit", s =>
    {
      this.SetActive(false);
    });
  }

  /// <summary>
  /// Buttons other than copy and OK are ignored.
  /// </summary>
  protected override void OnButtonPressed(Button button)
  {
    if (button == this.copyButton)
    {
      this.OnCopyButton();
    }
    else
    {
      if (!(button == this.okButton))
        return;
      this.OnAcceptButton();
    }
  }

  private void OnCopyButton()
  {
    this.@field.Select();
    EventSystem.current.SetSelectedGameObject(this.@field.gameObject, null);
    if (this.onCopyButtonCallback == null)
      return;
    this.onCopyButtonCallback(this.content);
  }

  private void OnAcceptButton()
  {
    if (this.onOkButtonCallback != null)
      this.onOkButtonCallback();
    // Cleared so that the OK callback runs at most once per Show.
    this.onOkButtonCallback = null;
    this.Hide();
  }

  protected override void OnInputFieldValueChange(InputField inputField, string value)
  {
    // Any typing is undone at once, so the field always shows the stored content.
    this.@field.text = this.content;
  }

  protected override void OnInputFieldEditEnd(InputField inputField, string value)
  {
    // Edit-end applies the same reset, in case a change slipped past the value-change handler.
    this.@field.text = this.content;
  }
}
