/*
 * Modal state that blurs the screen behind it and, when pushed, adds and opens the tactical
 * preferences popup movie from "Tactical/". Popping the state removes the blur.
 */
using System;
using UnityEngine;
using Scaleform;
using Backend.Core;

public class UIStateTacticalPreferencesPopup : UIState
{
    private SWFTacticalPreferencesPopup swfTacticalPreferencesPopup;

    public SWFTacticalPreferencesPopup SWFPreferencePopup
    {
        get
        {
            return swfTacticalPreferencesPopup;
        }
    }

    public UIStateTacticalPreferencesPopup()
        : base(String.Empty)
    {
        Modal = true;
    }

    public override void OnPushed(UIState from)
    {
        Blur(true);
        swfTacticalPreferencesPopup = AddSWF<SWFTacticalPreferencesPopup>("Tactical/");
        swfTacticalPreferencesPopup.Open();
    }

    public override void OnPopped(UIState to)
    {
        Blur(false);
        base.OnPopped(to);
    }

    public override bool OnEscape()
    {
        // The popup's Done handler calls OnEscape on the current state, which reaches this method
        // while this state is on top, so Done also closes the popup.
        UIManager.Get().PopState(this);
        return true;
    }
}
