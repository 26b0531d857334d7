/*
 * Connects the mods-list movie to the UIStateMods state. Most movie callbacks are forwarded to a
 * matching UIStateMods method, and FillMods pushes a data string back into the movie. When the
 * movie is removed, localization is reloaded, but only if any active mod supplies csv files.
 */
using UnityEngine;
using Backend;
using Backend.Core;

public class SWFModsManager : SWFMovie
{
    public SWFModsManager(string swfPath) : base(swfPath) {}

    // =======================================================================
    // SCALEFORM EVENTS
    // =======================================================================

    public override void OnAdded(UIState byState)
    {
    }

    public override bool IgnoresDoHitTest()
    {
        return true;
    }

    public override void OnRemoved(UIState byState)
    {
        // --- RELOAD LOCALIZATION (including that of all mods) ---
        bool hasMods = Client.Get().GetActiveModPaths("csv", false).Count > 0;
        // With no active csv mod paths the reload is skipped. Load runs before ChangeLanguage, so
        // the current language index is reapplied to the tables that were just loaded.
        if(hasMods)
        {
            Localization.Get().Load();
            Localization.Get().ChangeLanguage(Localization.Get().CurrentLanguageIndex);
        }
    }

    // =======================================================================
    // EVENTS
    // =======================================================================

    public void SwapMods(string id, string id2)
    {
        UIManager.Get().GetState<UIStateMods>().OnSwapMods(id, id2);
    }
    public void FillMods(string data)
    {
        // Both flags are passed to the movie as false along with the data.
        bool needRefresh = false;
        bool activeOnly = false;
        CallSWFMethod("FillMods", data, needRefresh, activeOnly);
    }

    public void OnGetModsClicked()
    {
        UIManager.Get().GetState<UIStateMods>().OpenOverlay();
    }

    public void OnUnsubscribedClicked(string id)
    {
        UIManager.Get().GetState<UIStateMods>().UnsubscribeItem(id);
    }

    public void OnChangeStatusClicked(string strID, bool value)
    {
        UIManager.Get().GetState<UIStateMods>().OnChangeStatus(strID, value);
    }

    public void OnUploadModClicked(string strID)
    {
        UIManager.Get().GetState<UIStateMods>().OpenUploadModScreen(strID);
    }

    public void OnBtnBackClicked()
    {
        // Back is sent to whichever state is current, not to UIStateMods.
        UIManager.Get().GetCurrentState().OnEscape();
    }
}
