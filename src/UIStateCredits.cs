/// <summary>
/// UI state that shows the credits movie when pushed and always reports Escape as handled. When
/// opened from the main menu, Escape restores the intro camera and pops this state. Otherwise it
/// pops the state named "credits".
/// </summary>
public class UIStateCredits : UIState {
    private bool pFromMainMenu;

    public UIStateCredits(bool pushedFromMainMenu) 
        : base(string.Empty) {
        pFromMainMenu = pushedFromMainMenu;
    }

    public override void OnPushed(UIState from)
    {
        AddSWF<SWFCredits>(string.Empty);
    }

    public override bool OnEscape()
    {
        if (pFromMainMenu)
        {
            MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Intro);
            UIManager.Get().PopState(this);
        }
        else 
        {
            UIManager.Get().PopState("credits");
        }

        return true;
    }
}
