/*
 * Shows a modal popup with a title, text and buttons, and routes the movie's button clicks to
 * those buttons' callbacks. Fill rebuilds a callback table keyed by button id and sends the
 * encoded buttons to the movie. OnPopupButtonClicked and TryEscapeDefault look callbacks up in
 * that table. While shown, the popup sits on top, disables game input and blurs the current state.
 */
using System.Collections.Generic;
using Scaleform;

public class SWFSpyMissionEndedPopup : SWFMovie
{
    /// <summary>
    /// Holds only buttons that have a callback, keyed by id. A duplicate id among such buttons
    /// makes Dictionary.Add throw.
    /// </summary>
    Dictionary<string, ButtonData> callbackDictionary;

    public SWFSpyMissionEndedPopup(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        Priority = 9999;
        AlwaysOnTop = true;
        callbackDictionary = new Dictionary<string, ButtonData>();
    }

    public void Fill(string title, string content, params ButtonData[] buttons)
    {
        // Cleared before GetFormatedButtonData refills it, so callbacks from an earlier Fill never
        // survive.
        callbackDictionary.Clear();
        CallSWFMethod("SetData", title, content, GetFormatedButtonData(buttons));
    }

    private string GetFormatedButtonData(params ButtonData[] buttonDataList)
    {
        // Each button becomes a struct of its localised text followed by its id. An empty string
        // is appended after the last button.
        FlashString.Clear();
        foreach (ButtonData data in buttonDataList)
        {
            FlashString.PushStruct();
            FlashString.Append(Localization.Get().GetText(data.text));
            if (data.callback != null)
                callbackDictionary.Add(data.id, data);

            FlashString.Append(data.id);
            FlashString.PopStruct();
        }
        FlashString.Append(string.Empty);
        
        return FlashString.ToString();
    }

    public bool TryEscapeDefault()
    {
        // With no callbacks there is nothing to run, so escape counts as handled. Otherwise the
        // first escapeDefault button found in the dictionary's enumeration order runs, and false
        // means none is marked.
        if (callbackDictionary.Count == 0)
            return true;

        foreach (string key in callbackDictionary.Keys)
        {
            ButtonData data = callbackDictionary[key];
            if (data.escapeDefault && data.callback != null)
            {
                data.callback(data.callbackParam);
                return true;
            }
        }
        return false;
    }

    public void OnPopupButtonClicked(string id)
    {
        ButtonData data;
        if (callbackDictionary.TryGetValue(id, out data))
        {
            if (data.callback != null)
                data.callback(data.callbackParam);
        }
    }

    public void OnClickOutside()
    {
    }

    public override void OnAdded(UIState byState)
    {
        // Input is disabled and blur applied while added; OnRemoved releases both for the same
        // owner, this movie.
        GameInput.Get().RequestDisableInput(this);
        base.OnAdded(byState);
        UIManager.Get().GetCurrentState().Blur(true, this);
    }

    public override void OnRemoved(UIState byState)
    {
        GameInput.Get().ReleaseDisableInput(this);
        base.OnRemoved(byState);
        UIManager.Get().GetCurrentState().Blur(false, this);
    }
}
