/// <summary>
/// Modal UI state shown while a cinematic playlist plays. When pushed, it adds a hidden back button
/// labelled FE_SKIP and hides both the tutorial and the multiplayer bar; ShowBackButton later
/// reveals the button. Once OnPushed has run, escape forces the playlist to skip and returns true;
/// before that it returns false. Demotion shows the tutorial again, popping restores the
/// multiplayer bar, and the keyboard scheme lights the ESC key through the keyboard LED manager.
/// </summary>
public class UIStateCinematic : UIState
{
    SWFBackButton swfBackButton;
    CinematicPlaylist cinematic;
    bool waitingForEsc;

    public UIStateCinematic(CinematicPlaylist cinematic)
        : base("UIStateCinematic")
    {
        this.cinematic = cinematic;
        Modal = true;
    }

    public override void OnPushed(UIState from)
    {
        waitingForEsc = true;
        swfBackButton = AddSWF<SWFBackButton>(string.Empty, true, false);
        swfBackButton.SetLabel("FE_SKIP");
        swfBackButton.Visible = false;
        UIManager.Get().HideTutorial();

        UIManager.Get().SetMultiplayerBarVisibility(false);
    }

    public override void OnDemoted(UIState by)
    {
        base.OnDemoted(by);
        UIManager.Get().ShowTutorial();
    }

    public override void OnPopped(UIState to)
    {
        base.OnPopped(to);
        UIManager.Get().SetMultiplayerBarVisibility(true);
    }

    public void ShowBackButton()
    {
        if (!swfBackButton.Visible)
        {
            swfBackButton.Visible = true;
        }
    }

    public override bool OnEscape()
    {
        if (!waitingForEsc)
        {
            return false;
        }
        waitingForEsc = true;

        cinematic.ForceSkipCinematic();

        return true;
    }

    protected override void ApplyKeyboardScheme()
    {
        base.ApplyKeyboardScheme();
        LogitechKeyboardManager.Get().SetKey(LedCSharp.LGKey.ESC, LGColors.GENERIC_LightBlue, 1.0f);
        LogitechKeyboardManager.Get().Flush();
    }
}
