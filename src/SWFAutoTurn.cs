/// <summary>
/// Flash UI element drawn on top at priority 1 that shows the current turn and, outside
/// multiplayer, the auto-turn checkbox and its help. Toggling the checkbox stores the AutoTurn
/// gameplay setting and saves it, and unchecking also stops a running auto-turn. RefreshAutoTurn
/// rewrites the turn label and returns early in multiplayer. Otherwise it passes whether auto-turn
/// is running, a help message naming the key bound to pausing it, and the saved setting.
/// </summary>
public class SWFAutoTurn : SWFMovie {
    public SWFAutoTurn(string swfPath) :
        base(swfPath) {
        Priority = 1;
        AlwaysOnTop = true;
    }

    public void OnAutoTurnClicked(bool value) {
        UserSettings.GetSettings(UserSettings.Type.Gameplay).Set("AutoTurn", value);
        UserSettings.Save();
        if (!value) {
            VelnotoGame.Get().DisableRunningAutoTurn();
        }
    }

    public override void OnAdded(UIState byState) {
        string s = Localization.Format("FE_CURRENT_TURN", Backend.Core.Client.GetUniverse().turn);
        CallSWFMethod("SetTurn", new object[] { s });
    }

    public override void OnInit() {
        CallSWFMethod("SetAutoTurnCheckboxVisibility", new object[] { !NetworkLayer.Get().IsMultiplayer() });
    }

    public void RefreshAutoTurn() {
        string s = Localization.Format("FE_CURRENT_TURN", Backend.Core.Client.GetUniverse().turn);
        CallSWFMethod("SetTurn", new object[] { s });

        if (NetworkLayer.Get().IsMultiplayer()) {
            return;
        }
        bool autoTurn = UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("AutoTurn", false);
        bool isRunning = VelnotoGame.Get().IsRunningAutoTurn();
        string key = GameInput.Get().GetKeyForAction(GameInput.StrategyActions.PAUSE_AUTO_TURN);

        string message = Localization.Format("FE_AUTOTURN_HELP_INPROGRESS", key);

        CallSWFMethod("SetAutoTurnHelpVisibility", new object[] { isRunning, message, autoTurn });
    }
}
