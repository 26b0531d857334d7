/*
 * UI state for the custom race popup. When presented, it blurs the background and adds the popup
 * movie. OpenPopup fills that movie for a base race and then applies the keyboard scheme. Escape
 * pops the state and resets the popup's values.
 */
using System.Linq;
using UnityEngine;
using Backend.Core;
using Backend.Civilizations;

public class UIStateCustomRacePopup : UIState {
    private SWFCustomRacePopup swfCustomRacePopup;

    public UIStateCustomRacePopup() 
        : base(string.Empty) {
    }

    public override void OnPresented(UIState from)
    {
        base.OnPresented(from);

        Blur(true);
        swfCustomRacePopup = AddSWF<SWFCustomRacePopup>(string.Empty);
    }

    /// <summary>
    /// Needs OnPresented to have run first, because swfCustomRacePopup is created there.
    /// </summary>
    public void OpenPopup(string baseRace, bool isMatchSetup = false)
    {
        swfCustomRacePopup.Fill(baseRace, isMatchSetup);
        ApplyKeyboardSchemeEx();
    }

    public void CloseCustomRacePopup()
    {
        swfCustomRacePopup.ResetValues();
    }

    public override bool OnEscape()
    {
        PopState();
        CloseCustomRacePopup();
        return true;
    }

    protected override void ApplyKeyboardScheme()
    {
        // Does nothing without a popup, a selected base race or a matching RaceType. Otherwise it
        // sets every Funcpad key to the race color converted by Utils.IntToColor, then calls Flush
        // once after all keys are set.
        string baseRace = null;
        if (swfCustomRacePopup != null)
        {
            baseRace = swfCustomRacePopup.selectedBaseRace;
        }
        if (string.IsNullOrEmpty(baseRace))
        {
            return;
        }

        RaceType race = SerializedData<RaceType>.Get(baseRace);
        if (race == null)
        {
            return;
        }

        LogitechKeyboardManager.Get().GetKeys(KeyZone.Funcpad).ForEach(k =>
        {
            k.Set(Utils.IntToColor(race.color));
        });

        LogitechKeyboardManager.Get().Flush();
    }
}
