/*
 * Holds the game browser screen and an optional create-game popup. Escape closes the popup if it
 * is open; otherwise it sends the camera back to the intro and pops this state.
 */
using UnityEngine;
using Backend.Core;

public class UIStateBrowser : UIState
{
    private SWFCreateGame swfCreateGame;
    private SWFBrowser swfBrowser;

    public UIStateBrowser() : base(string.Empty)
    { }

    public override void OnPushed(UIState from)
    {
        swfBrowser = AddSWF<SWFBrowser>(string.Empty);
    }

    public void ShowCreateGamePopup(bool isOnline)
    {
        swfCreateGame = AddSWF<SWFCreateGame>(string.Empty);
        // Keeps the popup above the browser, which is blurred while the popup is open.
        swfCreateGame.AlwaysOnTop = true;
        swfCreateGame.InitializeDefaultValues();
        swfCreateGame.Show(isOnline);

        swfBrowser.Blur(true);
    }

    public void HideCreateGamePopup()
    {
        RemoveSWF<SWFCreateGame>();
        swfCreateGame = null;
        Blur(false);
        swfBrowser.Blur(false);
    }

    public override bool OnEscape()
    {
        if (swfCreateGame != null)
        {
            HideCreateGamePopup();
        }
        else
        {
            MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Intro);
            UIManager.Get().PopState<UIStateBrowser>(true);
        }
        // Escape is always reported as handled.
        return true;
    }
}
