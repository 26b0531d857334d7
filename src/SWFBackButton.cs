using Scaleform;

public class SWFBackButton : SWFMovie {

  public delegate void DelegateCallback();
  public DelegateCallback onButtonCallback;

  public SWFBackButton(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll) {
    AlwaysOnTop = true;
  }

  public override void OnPopped(UIState byState) {
    CallSWFMethod("Reset");
  }

  public void SetLabel(string text) {
    CallSWFMethod("SetLabel", text);
  }

  public void OnBackButton() {
    if (onButtonCallback == null) {
      // With no callback assigned, the press is handled as Escape by the current UI state.
      UIManager.Get().GetCurrentState().OnEscape(); // the back button replaced the Esc key, will call to do back button event this will handle who is on top and should be notified
    } else {
      onButtonCallback();
    }
  }

  public override void OnUpdate() {
    base.OnUpdate();

    // Input is handled only while the movie accepts mouse events.
    if (AcceptMouseEvents() != SWFMouseButton.NONE) {

      // During cinematics the button works whatever the turn or visibility. Everywhere else it
      // must be visible and it must be the human player's turn.
      if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStateCinematic)) {
        if (GameInput.Get().OnUCPEvent("SWFBackButton::OnUpdate")) {
          GameInput.Get().setUCPEventHandled();
          OnBackButton();
        }
      } 
      else if (Visible && VelnotoGame.Get().IsHumanPlayersTurn) {
        if (GameInput.Get().OnUCPEvent("SWFBackButton::OnUpdate")) {
          GameInput.Get().setUCPEventHandled();
          OnBackButton();
        }
      }

    }
  }
}
