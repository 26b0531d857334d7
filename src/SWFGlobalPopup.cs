using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Topmost message popup with localized buttons and optional voice-over.
/// </summary>
public class SWFGlobalPopup : SWFMovie
{
    private Dictionary<string, ButtonData>  callbackDictionary;

    public SWFGlobalPopup(string swfPath) : base(swfPath)
    {
        // It's important to this popup be on the front
        Priority = 9999;
        AlwaysOnTop = true;
        callbackDictionary = new Dictionary<string, ButtonData>();
    }

    public bool HasButtons
    {
        get;set;
    }

    /// <summary>
    /// Only buttons with a callback get registered for clicks and the confirm and escape keys.
    /// </summary>
    public void Fill(string title, string message, string headerPath, params ButtonData[] buttons)
    {
        callbackDictionary.Clear();
        CallSWFMethod("SetData", title, message, headerPath, GetFormatedButtonData(buttons));
    }

    /// <summary>
    /// Russian voice lines come from a separate audio subfolder; other languages use the default
    /// path.
    /// </summary>
    public void Fill(string title, string message, string headerPath, string audioKey, params ButtonData[] buttons)
    {
        HasButtons = buttons != null && buttons.Length > 0;

        Fill(title, message, headerPath, buttons);

        if (!string.IsNullOrEmpty(audioKey))
        {
            string locText = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" ? "Russian/" : string.Empty;
            AudioManager.Ref.Play(audioKey, null, false, locText);
        }
    }
    
    public override bool AcceptsBlur()
    {
        return false;
    }

    private string GetFormatedButtonData(params ButtonData[] buttonDataList)
    {
        FlashString.Clear();

        // Each button is a struct of localized text and id. A duplicate id among buttons with
        // callbacks makes Dictionary.Add throw.
        foreach (ButtonData button in buttonDataList)
        {
            FlashString.PushStruct();
            FlashString.Append(Localization.Get().GetText(button.text));
            if (button.callback != null)
            {
                callbackDictionary.Add(button.id, button);
            }
            FlashString.Append(button.id);
            FlashString.PopStruct();
        }
        // A trailing empty value ends the button list.
        FlashString.Append(string.Empty);

        return FlashString.ToString();
    }

    public override void Blur(bool value)
    {
        // do not allow any blur calls
    }

    /// <summary>
    /// Runs only the callback of a button marked escapeDefault; returns false when none qualifies,
    /// so the popup stays.
    /// </summary>
    public bool TryEscapeDefault() // #781832 replaced legacy ESC behevior to leave GlobalPopup only uppon the default button triggering
    {
        // Reports handled when no button has a callback.
        if (callbackDictionary.Count == 0) // popup has no button - it must take care about ucp event handling on its own
            return true;
        
        foreach (string key in callbackDictionary.Keys)
        {
            ButtonData tmp_button = callbackDictionary[key];
            if (tmp_button.escapeDefault)
            {
                if (tmp_button.callback != null)
                {
                    AudioManager.Ref.StopChannel("VO", false); // kill running VO

                    // Hiding comes before the callback so a callback that opens another popup is
                    // not hidden right after.
                    UIManager.Get().HideGlobalPopup(); // always hide popup first
                    tmp_button.callback(tmp_button.callbackParam);
                    return true;
                }
            }
        }

        return false;
    }
    
    /// <summary>
    /// Runs the first registered callback found; Dictionary key order is not defined, so with
    /// several buttons the chosen one is unpredictable.
    /// </summary>
    public bool TryConfirmDefault()
    {
        if (callbackDictionary.Count == 0) // popup has no button - it must take care about ucp event handling on its own
            return true;
        
        // Cycles through given buttons
        // Not really ideal because of the undefined order situation.
        foreach(string id in callbackDictionary.Keys)
        {
            ButtonData button = callbackDictionary[id];
            if(button.callback != null)
            {

                // Prevents closing the popup after the callback has closed it
                UIManager.Get().HideGlobalPopup();
                // Execute the callback
                button.callback(button.callbackParam);
                return true;
            }
        }
        return false;
    }

    public void OnPopupButtonClicked(string id)
    {
        // Voice-over stops and the popup hides even if the id has no registered callback.
        AudioManager.Ref.StopChannel("VO", false); // kill running VO

        UIManager.Get().HideGlobalPopup(); // always hide popup first

        // Execute button callback according to ButtonID
        ButtonData button;
        if (callbackDictionary.TryGetValue(id, out button))
        {
            if (button.callback != null)
                button.callback(button.callbackParam);
        }
    }

    public void OnClickOutside()
    {
    }



    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
        GameInput.Get().RequestDisableInput(this);
    }

    public override bool Visible
    {
        get
        {
            return base.Visible;
        }
        set
        {
            base.Visible = value;
        }
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        GameInput.Get().ReleaseDisableInput(this);
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        if (GameInput.Get().GetNavigationActionDown("CONFIRM"))
        {
            // Confirm takes precedence over escape in the same frame.
            TryConfirmDefault();
        }
        else if (Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFGlobalPopup::OnUpdate")) // #781832 ESC opens MainMenu again unless on Tactical Screen or if not human players turn - otherwise could be used in confusing circumstances
        {
            // Marks the escape event handled before the callback, so a state pushed by the
            // callback does not also receive it.
            GameInput.Get().setUCPEventHandled(); // tryEscapeDefault might push another state, that handles the esc key after and thus close the newly open SWF -> need to reset here
            TryEscapeDefault();
        }
    }
}
