/*
 * A modal state that blurs the screen and fills the bug-report movie when pushed; escape pops it
 * back to the "inGameBugReport" marker that SWFInGameOptions.OnBugReport pushed.
 */
using UnityEngine;

public class UIStateInGameBugReport : UIState
{
    private SWFInGameBugReport swfInGameBugReport;
    public UIStateInGameBugReport() : base("UIStateInGameBugReport")
    {
        Modal = true;
    }

    public override void OnPushed(UIState from)
    {
        Blur(true);
        swfInGameBugReport = AddSWF<SWFInGameBugReport>();
        swfInGameBugReport.FillScreen();
    }

    public override bool OnEscape()
    {
        // Remove this state
        UIManager.Get().PopState("inGameBugReport");
        return true;
    }
}
