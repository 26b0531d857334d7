/*
 * Drives the Scaleform main menu movie: it sends button availability to the Flash side, keeps
 * input disabled until the intro animation ends, and answers the menu's click callbacks. Most
 * clicks push a new UIState, clear the current state and move the main menu camera; play-online
 * and the LAN choices instead pop the main menu state. Button availability depends on
 * Client.multiplayerAvailable, which the operational-state listener updates before calling
 * RefreshButtonAvailability. When the intro animation ends, input is enabled and a pending
 * Client.autoJoinGame, if set, is joined.
 */
using UnityEngine;
using Backend.Core;
using Scaleform;

public class SWFMainMenu : SWFMovie
{
    /// <summary>
    /// Set on the first accepted exit click, so repeated clicks do not request quitting again.
    /// </summary>
    bool gameRequestQuit;
    public SWFMainMenu(string swfPath) : base(swfPath,Scaleform.ScaleModeType.SM_ShowAll)
    {
        // The values are positional arguments to SetButtonAvailability, and the second carries
        // multiplayer availability. RefreshButtonAvailability sends the same sequence, so the two
        // must change together.
        FlashString.Clear();
        FlashString.Append(true);
        FlashString.Append(Client.Get().multiplayerAvailable);
        FlashString.Append(true);
        FlashString.Append(true);
        FlashString.Append(true);
        FlashString.Append("FE_NEED_GOG_MULTIPLAYER");
        FlashString.Append("FE_DISCLAIMER_GOG");
        CallSWFMethod("SetButtonAvailability", FlashString.ToString());
        SetWGNetVisibility(false);

        // Input stays disabled until MainMenuAnimationEnd calls SetDisableInput(false).
        SetDisableInput(true);
    }
    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
    }

    public void PlayStartAnimation()
    {
        SetDisableInput(true);
        CallSWFMethod("PlayAnimation");
    }

    public void SkipAnimation()
    {
        CallSWFMethod("SkipAnimation");
    }

    public void RefreshButtonAvailability()
    {
        // Cleared first so that values appended earlier are not sent again.
        FlashString.Clear();
        FlashString.Append(true);
        FlashString.Append(Client.Get().multiplayerAvailable);
        FlashString.Append(true);
        FlashString.Append(true);
        FlashString.Append(true);
        FlashString.Append("FE_NEED_GOG_MULTIPLAYER");
        FlashString.Append("FE_DISCLAIMER_GOG");
        CallSWFMethod("SetButtonAvailability", FlashString.ToString());
    }
    public void SetWGNetVisibility(bool visibility)
    {
        CallSWFMethod("SetWGNetVisibility", visibility);
    }
    public void onExitGameClicked()
    {
        VelnotoGame game = Client.Get().baseGame as VelnotoGame;
        // Only a VelnotoGame can be quit from here; for other game types the click does nothing.
        // The current state is cleared and mouse input blocked before the quit request.
        if (game != null && !gameRequestQuit)
        {
            UIManager.Get().GetCurrentState().Clear();
            GameInput.Get().DisableMouseInput(true);
            gameRequestQuit = true;
            game.RequestApplicationQuit(false);
        }
    }
    public void onLanJoinClicked(string host)
    {
        closeGUI();
    }
    public void onLanCreateClicked()
    {
        closeGUI();
    }
    public void onSinglePlayerClicked()
    {
        UIManager.Get().PushState(new UIState("singlePlayer"));
        UIManager.Get().GetCurrentState().Clear();
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.SinglePlayer);
    }
    public void onModsClicked()
    {
        // Passes null, and advanceToMods does not read its parameter.
        advanceToMods(null);
    }
    public void advanceToMods(object param)
    {
        UIManager.Get().PushState(new UIState("mods"));
        UIManager.Get().GetCurrentState().Clear();
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Mods);
    }

    public void onPlayOnlineClicked()
    {
        closeGUI();
    }
    public void onOptionsClicked()
    {
        UIManager.Get().PushState(new UIState("options"));
        UIManager.Get().GetCurrentState().Clear();
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Options);
    }
    public void onCreditsClicked()
    {
        UIManager.Get().PushState(new UIState("credits"));
        UIManager.Get().GetCurrentState().Clear();
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Credits);
    }
    public void onMultiPlayerClicked()
    {
        UIManager.Get().PushState(new UIState("multiplayer"));
        UIManager.Get().GetCurrentState().Clear();
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Browser);
    }
    public void onWGNetClicked()
    {
        UIStateDravazaNetLogin state = new UIStateDravazaNetLogin();
        UIManager.Get().PushState(state);
        UIManager.Get().GetCurrentState().Clear();
        // The account check runs only after the login state has been pushed and cleared.
        state.RunCheckForBoundDravazaAccountBehave();
    }
    
    public void SetDisableInput(bool disableInput)
    {
        // inputDisabled is not declared in this class, so it comes from SWFMovie.
        this.inputDisabled = disableInput;
    }

    public void OnAnimDelayFinished()
    {
        if (UIManager.Get().GetState<UIStateMainMenu>() != null)
            UIManager.Get().GetState<UIStateMainMenu>().OnAnimDelayFinished();
        // Mouse input is re-enabled whether or not a UIStateMainMenu is present.
        GameInput.Get().DisableMouseInput(false);
    }

    public void MainMenuAnimationEnd()
    {
        //Trigger join game ASAP
        SetDisableInput(false);
        if (UIManager.Get().GetState<UIStateMainMenu>() != null)
            UIManager.Get().GetState<UIStateMainMenu>().MainMenuAnimationEnd();
         // A join stored on Client.autoJoinGame starts here, after input has been re-enabled and
         // the main menu state has been told the animation ended.
         if (Client.Get().autoJoinGame != null)
         {
            Client.Get().OnJoinRequested(Client.Get().autoJoinGame);
         }

    }
    public void closeGUI()
    {
        // Used by the play-online and LAN handlers, which only leave the main menu.
        UIManager.Get().PopState<UIStateMainMenu>();
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        SWFMouseButton mask = AcceptMouseEvents();
        if (mask != SWFMouseButton.NONE && GameInput.Get().GetNavigationActionDown("CONFIRM"))
        {
        }
    }
}
