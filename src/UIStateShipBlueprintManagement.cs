/*
 * Holds the modal UI state of the ship blueprint screen and maps close and escape requests onto
 * the blueprint movie's string state. Popups and edits are cancelled instead of closing the
 * screen, and the view state also gets a highlighted ESC key on Logitech keyboards.
 */
using Backend;
using LedCSharp;

public class UIStateShipBlueprintManagement : UIState {
	private SWFShipBlueprintManagement swfShipBlueprintManagement;

    public UIStateShipBlueprintManagement() : base(string.Empty) {
    }

	public override void OnPushed(UIState from) {
		// Clears the UI stack down to the starmap state, then adds the blueprint movie and loads
		// its data.
		this.ClearUntil<UIStateStarmap>(false);
		Modal = true;
		swfShipBlueprintManagement = this.AddSWF<SWFShipBlueprintManagement>(string.Empty);
		swfShipBlueprintManagement.LoadBlueprintsData();
    }

    public override bool OnForcedClose() {
        if (swfShipBlueprintManagement.state == "popup") {
            swfShipBlueprintManagement.ClosePopupWrapper();
            return false;
        }
        // if we're editing, put us back in the waiting state; don't quit the screen
        if (swfShipBlueprintManagement.state == "edit") {
            swfShipBlueprintManagement.state = "waiting";
            swfShipBlueprintManagement.CancelWrapper();
            return false;
        }
        // we're in the view state on the ship blueprint screen
        if (swfShipBlueprintManagement.state == "view") {
            // Closing is allowed only from the view state. The popup, edit and any other states
            // refuse.
            return true;
        }
        return false;
    }

    public override bool OnEscape() {
        switch (swfShipBlueprintManagement.state) {
            case "view":
                swfShipBlueprintManagement.OnCloseScreen();
                UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("ShowEmpireBar"));
                break;
            case "new":
            case "edit":
                swfShipBlueprintManagement.CancelWrapper();
                break;
            case "popup":
                swfShipBlueprintManagement.ClosePopupWrapper();
                break;
        }

        // Always reports the escape as handled. States not listed here do nothing.
        return true;
    }

    protected override void ApplyKeyboardScheme() {
        base.ApplyKeyboardScheme();

        if (swfShipBlueprintManagement.state == "view") {
            // Lights the ESC key light blue only in the view state, where escape closes the
            // screen.
            LogitechKeyboardManager.Get().GetKeys(LGKey.ESC, 1, 1).ForEach(k => k.Set(LGColors.GENERIC_LightBlue, 1f));
            LogitechKeyboardManager.Get().Flush();
        }
    }
}
