/// <summary>
/// Hosts the options movie, either from the main menu or in game. The game behind is blurred only
/// in the in-game case, and unblurred again when the state is popped. Escape first clears any
/// pending control-mapping click. It then leaves either by resetting the main-menu camera and
/// popping itself, or by popping to the "options" marker.
/// </summary>
public class UIStateOptions : UIState
{
    private bool pFromMainMenu;

    public UIStateOptions(bool pushedFromMainMenu) : base(string.Empty)
    {
        this.pFromMainMenu = pushedFromMainMenu;
    }

    public override void OnPushed(UIState from)
    {
        AddSWF<SWFOptions>();
        if (!this.pFromMainMenu)
        {
            Blur(true);
        }
    }

    public override void OnPopped(UIState to)
    {
        if (!this.pFromMainMenu)
        {
            Blur(false);
        }
    }

    public override bool OnEscape()
    {
        // required to fix logic error with widget removed state being allowed to disable input
        GameInput.Get().ReleaseDisableInput( this.GetSWF<SWFOptions>());

        // While a control-mapping action is awaiting input, escape only cancels that and returns
        // false, leaving the options screen open.
        if (GameInput.Get().controlMappingCustom.hasActionClicked)
        {
            GameInput.Get().controlMappingCustom.ClearActionClicked();
            return false;
        }
        else if (this.pFromMainMenu)
        {
            // From the main menu, the camera goes back to its intro state before this state is
            // popped directly.
            MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Intro);
            UIManager.Get().PopState(this);
        }
        else
        {
            // In game, popping to the "options" marker pushed by SWFInGameOptions.OnOptions
            // removes this screen.
            UIManager.Get().PopState("options");
        }
        return true;
    }
}
