/*
 * Popup layer that shows a title and a message. OnAwake caches the two text fields, and Show fills
 * them, upper-casing the title, and then opens the layer.
 */
using System;
using UnityEngine;

public class UITelemetryPopup : UILayer
{
    UnityEngine.UI.Text titleText;
    UnityEngine.UI.Text messageText;



    protected override void OnAwake()
    {
        titleText = GetUIComponent<UnityEngine.UI.Text>("Title Text");
        messageText = GetUIComponent<UnityEngine.UI.Text>("Message Text");
    }


    public override void OnEnterAction(System.Action action = null)
    {
        SetActive(true);

        // Buttons, input and input fields are enabled, and the caller's action is run, only after
        // the Enter animation ends; Loading starts at once.
        PlayAnimation("Enter", animationEndedTrigger =>
        {
            EnableButtons();
            EnableInput();
            EnableInputFields();
            if (action != null)
            {
                action();
            }
        });
        PlayAnimation("Loading", null);
    }


    public override void Close(System.Action actionOnClose = null)
    {
        base.Close(actionOnClose);
        PlayAnimation("Exit", null);
    }

    public void Show(string popupTitle, string popupMessage)
    {
        titleText.text = popupTitle.ToUpper();
        messageText.text = popupMessage;
       
        OnEnterAction();
    }
}
