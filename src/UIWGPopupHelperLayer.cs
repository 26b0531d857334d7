/*
 * Popup layer with a title, a message and a loading indicator, all driven by animator triggers.
 * Show resets triggers and plays Enter. Hide plays Exit once and deactivates the object when it
 * ends, and the isHiding flag keeps a second Hide from replaying Exit until Show runs again.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class UIWGPopupHelperLayer : UILayer
{
  private bool isHiding = false;
  private Text titleText;
  private Text messageText;

  protected override void OnAwake()
  {
    this.titleText = this.GetUIComponent<Text>("Title Text");
    this.messageText = this.GetUIComponent<Text>("Message Text");
    this.canNavigate = false;
  }

  /// <summary>
  /// Runs on this component, so Unity stops the wait if Hide deactivates the object first and the
  /// action is then dropped.
  /// </summary>
  public void RunWaitForSecondsAndDoAction(float seconds, Action action)
  {
    this.StartCoroutine(this.WaitForSecondsAndDoAction(seconds, action));
  }

  private IEnumerator WaitForSecondsAndDoAction(float seconds, Action action)
  {
    yield return new WaitForSeconds(seconds);
    if (action != null)
      action();
  }

  /// <summary>
  /// An empty argument leaves that text unchanged; the title is shown in upper case.
  /// </summary>
  public void SetText(string titleText = "", string messageText = "")
  {
    if (titleText != string.Empty)
      this.titleText.text = titleText.ToUpper();
    if (!(messageText != string.Empty))
      return;
    this.messageText.text = messageText;
  }

  public void Show(string titleText, string messageText, bool showLoading = true, Action<string> onAnimationEndAction = null)
  {
    this.titleText.text = titleText.ToUpper();
    this.messageText.text = messageText;
    this.isHiding = false;
    this.gameObject.SetActive(true);
    // Stale triggers are cleared first so that Enter is not mixed with a leftover Exit.
    this.ResetAllAnimatorControllerTriggers();
    this.PlayAnimation("Loading");
    this.PlayAnimation("Enter", onAnimationEndAction);
    // Loading is always started, then dismissed at once when showLoading is false.
    if (!showLoading)
      this.HideLoading();
    this.EnableButtons();
  }

  public void Hide(Action actionOnCloseEnd = null)
  {
    // Repeated calls are ignored until Show clears the flag.
    if (this.isHiding)
      return;
    this.DisableButtons();
    this.isHiding = true;
    this.PlayAnimation("Exit", animationTrigger =>
    {
      this.ResetAllAnimatorControllerTriggers();
      this.gameObject.SetActive(false);
      if (actionOnCloseEnd == null)
        return;
      actionOnCloseEnd();
    });
  }

  public void HideLoading()
  {
    this.PlayAnimation("Loading_Exit");
  }

  public void ShowLoading()
  {
    this.PlayAnimation("Loading");
  }

  /// <summary>
  /// Closing an inactive popup does nothing, so actionOnCloseEnd never runs in that case.
  /// </summary>
  public override void Close(Action actionOnCloseEnd = null)
  {
    if (!this.IsActive())
      return;
    this.Hide(actionOnCloseEnd);
  }
}
