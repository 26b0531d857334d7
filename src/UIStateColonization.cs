/*
 * A modal UI state for the colonization cinematic. When pushed, it adds a skip button that stays
 * hidden until ShowSkipButton is called, plus a colonization panel showing planet info, and it
 * hides the tutorial and the multiplayer bar. Popping restores the bar and sends messages to show
 * and refresh the empire bar. Escape asks the colonization stage to exit the cinematic.
 */
using UnityEngine;

public class UIStateColonization : UIState
{
    private SWFBackButton swfBackButton;
    private SWFColonization swfColonization;

    public UIStateColonization() : base("UIStateColonization")
    {
        Modal = true;
    }
    
    public override void OnPushed(UIState from)
    {
        this.swfBackButton = AddSWF<SWFBackButton>(string.Empty, true, false);
        this.swfBackButton.SetLabel("FE_SKIP");
        this.swfBackButton.Visible = false;

        UIManager.Get().HideTutorial();
        UIManager.Get().SetMultiplayerBarVisibility(false);

        this.swfColonization = AddSWF<SWFColonization>(string.Empty, true, false);

        this.swfColonization.ShowPlanetInfo();
    }

    public override void OnDemoted(UIState by)
    {
        base.OnDemoted(by);

        // Reverses the HideTutorial call made in OnPushed.
        UIManager.Get().ShowTutorial();
    }

    public override void OnPopped(UIState to)
    {
        base.OnPopped(to);

        // swfColonization is assigned only in OnPushed, so popping relies on a push having run
        // first.
        swfColonization.ResetLabels();
        UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("ShowEmpireBar", null));
        UIManager.Get().DispatchMessage<SWFEmpireTopBar>(new Message("UpdateEmpireData", null));
        UIManager.Get().SetMultiplayerBarVisibility(true);
    }

    public void ShowSkipButton()
    {
        if (!swfBackButton.Visible)
        {
            swfBackButton.Visible = true;
        }
    }
    public override bool OnEscape()
    {
        GameStage.Ref.GetStage<StageColonizationView>().ExitCinematic();
        
        return true;
    }
}
