/*
 * Hosts the save/load movie as a UI state. The constructor flags set the movie's multiplayer mode
 * and decide whether the screen below is blurred and how escape leaves the state.
 */
using UnityEngine;

public class UIStateSaveLoad : UIState
{
    SWFSaveLoad swfSavedGames;
    bool pushedFromMainMenu;
    bool isMultiplayer = false;

    public UIStateSaveLoad(bool pushedFromMainMenu = false, bool isMultiplayer = false) : base(string.Empty)
    {
        this.pushedFromMainMenu = pushedFromMainMenu;
        this.isMultiplayer = isMultiplayer;
    }

    public override void OnPushed(UIState from)
    {
        swfSavedGames = AddSWF<SWFSaveLoad>();
        swfSavedGames.SetMultiplayer(isMultiplayer);
        swfSavedGames.OnSaveToSteamCloud(false);
        swfSavedGames.PlayAnimation();

        if (!pushedFromMainMenu) Blur(true);
    }

    public override void OnPopped(UIState to)
    {
        TimelineManager.Get().SetCloudUsage(false);
    }

    public override bool OnEscape()
    {
        // From the main menu, the state pops itself and turns the camera back to single-player.
        // Otherwise it removes the blur and pops the state named "saveLoad", which
        // SWFBrowser.OnLoadGame pushes.
        if (pushedFromMainMenu)
        {
            MainMenuController.Get().SetCameraState(MainMenuController.CameraState.SinglePlayer);
            swfSavedGames.SkipAnimation();
            UIManager.Get().PopState(this);
        }
        else
        {
            Blur(false);
            UIManager.Get().PopState("saveLoad");
        }
        return true;
    }
}
