/*
 * Runs the starmap screen's UI. It adds the empire top bar and listens for tutorial, cheat and
 * server status messages while pushed, then stops listening when popped. OnMessage shows or hides
 * the bar by message identifier and locks its input from the end of the player stage until the
 * turn completes. It also points the guided tutorial overlay at a focused fleet, planet or warp
 * gate. OnUpdate flushes the overlay's pending changes each frame once the overlay exists.
 */
using UnityEngine;

public class UIStateStarmap : UIState {
    private SWFEmpireTopBar swfEmpireBar;
    private SWFWidgetGuidedTutorial swfGuidedTutorial;

    public UIStateStarmap() : base("") { swfGuidedTutorial = null; }

    public override void OnPushed(UIState from) {
        UIManager.Get().InitializeTutorialAdvisor();
        swfEmpireBar = AddSWF<SWFEmpireTopBar>();
        swfEmpireBar.AlwaysOnTop = true;
        swfEmpireBar.Priority = 1;
        // Tutorial and cheat messages arrive through MsgSink and server status through
        // LateMsgSink. OnPopped removes the same three.
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnCheat>(this);
        VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);
    }

    public override void OnPopped(UIState to) {
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnCheat>(this);
        VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageServerStatusChanged>(this);
        base.OnPopped(to);
    }

    public override bool OnEscape() {
        // Return false if we are not handling the escape action, and want
        // another state to be able to, i.e. camera zooms out when not clicking
        // in a window
        return false;
    }

    public override void OnMessage(Message message) {
        // Identifier checks run for every message, separately from the type checks below.
        if (message.identifier == "HideEmpireBar") {
            swfEmpireBar.SetVisibleByGameplay(false);
        } else if (message.identifier == "ShowEmpireBar") {
            swfEmpireBar.SetVisibleByGameplay(true);
        }
        if (message.IsType<MessageServerStatusChanged>()) {
            MessageServerStatusChanged mssc = message as MessageServerStatusChanged;
            // Input is disabled once the player's stage completes and enabled again when the turn
            // completes. Other statuses leave it unchanged.
            if (mssc.newServerStage == Backend.Core.Universe.ServerStatus.PlayerStageCompleted) {
                swfEmpireBar.InputDisabledByTurn = true;
            } else if (mssc.newServerStage == Backend.Core.Universe.ServerStatus.TurnComplete) {
                swfEmpireBar.InputDisabledByTurn = false;
            }
        } else if (message.IsType<MessageGuidedTutorial>()) {
            MessageGuidedTutorial mgt = (MessageGuidedTutorial)message;
            // The overlay is created on the first tutorial message and reused afterward. From then
            // on OnUpdate starts flushing it.
            if (swfGuidedTutorial == null) { swfGuidedTutorial = AddSWF<SWFWidgetGuidedTutorial>(); }
            swfEmpireBar.SetGuidedTutorialState(mgt.CurrentStep != MessageGuidedTutorial.Step.S00_NoTutorial);
            swfEmpireBar.InputDisabledByTutorial = mgt.topBarInputDisabled;
            if (UIManager.Get().swfAdvisor != null) {
                UIManager.Get().swfAdvisor.SetupGuidedTutorial(mgt);
            }
            // The bar starts its tutorial only for a widget key it accepts. Otherwise its tutorial
            // mode is turned off.
            if (swfEmpireBar.IsValidKeyToFocus(mgt.widgetToFocusKey)) {
                swfEmpireBar.StartGuidedTutorial(mgt);
            } else {
                swfEmpireBar.DisableGuidedTutorial();
            }
            StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
            // Earlier markers are hidden first. A fleet takes precedence over a node, and a node
            // that is neither a planet nor a warp gate shows nothing.
            swfGuidedTutorial.HideAll();
            if (mgt.focusedFleet != null) {
                FleetIconStarSystem2 fi = sgv.fleetIcons3D.GetFleetIcon(mgt.focusedFleet);
                swfGuidedTutorial.Show(mgt, fi.transform.position);
            } else if (mgt.focusedNode != null) {
                if (mgt.focusedNode is VisualPlanetData) {
                    // Planets and warp gates are looked up in the stage by the node's ID.
                    swfGuidedTutorial.Show(mgt, sgv.planets[mgt.focusedNode.ID].transform.position);
                } else if (mgt.focusedNode is VisualWarpgateData) {
                    swfGuidedTutorial.Show(mgt, sgv.warpGates[mgt.focusedNode.ID].transform.position);
                }
            }
        }
    }

    public override void OnUpdate(bool isCurrentState) {
        if (swfGuidedTutorial != null) {
            swfGuidedTutorial.FlushFrameChangesToFlash();
        }
    }
}
