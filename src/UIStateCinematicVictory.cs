/*
 * Manages the skip button shown over the victory cinematic. The button is created hidden with the
 * FE_SKIP label. The stage reveals it on input and wires its callback.
 */
using System.Linq;

public class UIStateCinematicVictory : UIState
{
    private SWFBackButton skipButton;
	private string skipButtonLabelKey = "FE_SKIP";

    public UIStateCinematicVictory()
        : base(string.Empty)
    {
    }

    public override void OnPushed(UIState from)
    {
        skipButton = AddSWF<SWFBackButton>(string.Empty, true, false);
        ShowSkipButton(false);
        SetSkipButtonLabel(skipButtonLabelKey);
    }

    public void ShowSkipButton(bool show)
    {
        skipButton.Visible = show;
    }

    public bool IsSkipButtonVisible()
    {
        return skipButton.Visible;
    }

    public void SetSkipButtonLabel(string labelName)
    {
        skipButton.SetLabel(labelName);
    }

    public void SetOnSkipCallback(SWFBackButton.DelegateCallback OnSkipButton)
    {
        skipButton.onButtonCallback = OnSkipButton;
    }

    public override bool OnEscape()
    {
        // Escape clears the callback, so the button cannot also end the stage, then ends the stage
        // directly.
        skipButton.onButtonCallback = null;

        GameStage.Ref.GetStage<StageCinematicVictoryView>().End();

        return true;
    }

    public override void OnDemoted(UIState by)
    {
        base.OnDemoted(by);
    }
}
