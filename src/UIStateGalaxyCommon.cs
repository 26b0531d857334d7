/*
 * Serves as the galaxy-view UI state that owns the empire bottom bar, the auto-turn control and
 * the planet building info movie. OnPushed creates the movies and subscribes to the sequencer
 * queue and several message sinks, and OnUnload must remove each of those subscriptions. Incoming
 * messages about tutorials, server turn stages, fleets, spies and camera focus feed the refresh,
 * input-lock and banner calls on the two bars. Background messages show or hide both bars together
 * with the bottom blur.
 */
using Backend;
using Backend.Core;
using System;
using System.Linq;
using UnityEngine;

public class UIStateGalaxyCommon : UIState
{
    private SWFEmpireBottomBar swfEmpireBottomBar;
    private SWFAutoTurn swfAutoTurn;
    private VelnotoGame hg;
    public SWFPlanetBuildingInfo swfPlanetBuildingsInfo;
    public UIStateGalaxyCommon() : base(System.String.Empty) { }

    public override void OnPresented(UIState from)
    {
        // Depends on OnPushed having already created the bottom bar.
        swfEmpireBottomBar.RefreshNotifications();
    }
    public override void OnPushed(UIState from)
    {
        hg = VelnotoGame.Get();

        // Refreshes the next-turn and auto-turn controls whenever the synchronizator's message
        // queue empties.
        hg.synchronizator.EventOnMessageQueueEmpty += OnSequencerMessageQueueEmpty;
        
        swfEmpireBottomBar = this.AddSWF<SWFEmpireBottomBar>(string.Empty, true, false);
        swfAutoTurn = this.AddSWF<SWFAutoTurn>(string.Empty, true, false);
        swfPlanetBuildingsInfo = this.AddSWF<SWFPlanetBuildingInfo>("PlanetView/PlanetBuildingInfo.swf", true, false);

        hg.MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
        hg.MsgSink.RegisterObserver<MessageOnCheat>(this);
        // MessageCameraFocuser is registered here and again on LateMsgSink below, and both
        // registrations route to the same refresh in OnMessage.
        hg.MsgSink.RegisterObserver<MessageCameraFocuser>(this);
        Client.Get().RegisterMessageObserver<MessageRefreshNextTurnButton>(this);

        hg.LateMsgSink.RegisterObserver<MessageOnFleetChanged>(this);
        hg.LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);

        hg.LateMsgSink.RegisterObserver<MessageOnPlanetSpiesChanged>(this);

        hg.LateMsgSink.RegisterObserver<MessageCameraFocuser>(this);
    }
    
    public override void OnUnload()
    {
        base.OnUnload();
        // Each unsubscription here matches a registration in OnPushed; any left out would keep
        // this state receiving events after unload.
        hg.synchronizator.EventOnMessageQueueEmpty -= OnSequencerMessageQueueEmpty;
        hg.MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
        hg.MsgSink.UnregisterObserver<MessageOnCheat>(this);
        hg.MsgSink.UnregisterObserver<MessageCameraFocuser>(this);
        Client.Get().UnregisterMessageObserver<MessageRefreshNextTurnButton>(this);
        hg.LateMsgSink.UnregisterObserver<MessageOnFleetChanged>(this);
        hg.LateMsgSink.UnregisterObserver<MessageServerStatusChanged>(this);
        hg.LateMsgSink.UnregisterObserver<MessageOnPlanetSpiesChanged>(this);
        hg.LateMsgSink.UnregisterObserver<MessageCameraFocuser>(this);
    }

    public void OnSequencerMessageQueueEmpty()
    {
        if (this.swfEmpireBottomBar != null)
        {
            this.swfEmpireBottomBar.RefreshNextTurnButton();
        }
        
        if (this.swfAutoTurn != null)
        {
            this.swfAutoTurn.RefreshAutoTurn();
        }
    }

    public override void OnBackgroundMessage(Message message, System.Type toStateType)
    {
        if (message.identifier == "HideEmpireBottomBar")
        {
            swfEmpireBottomBar.Visible = false;
            swfAutoTurn.Visible = false;
            GameStage.Fade.HideBottomBlur();
        }
        else if (message.identifier == "ShowEmpireBottomBar")
        {
            swfEmpireBottomBar.Visible = true;
            swfAutoTurn.Visible = true;
            GameStage.Fade.ShowBottomBlur();
        }
    }

    public override void OnMessage(Message msg)
    {
        if (msg.IsType<MessageGuidedTutorial>())
        {
            MessageGuidedTutorial message = msg as MessageGuidedTutorial;

            // Auto-turn input stays locked for any tutorial step other than S00_NoTutorial.
            swfAutoTurn.inputDisabled = message.CurrentStep != MessageGuidedTutorial.Step.S00_NoTutorial;

            // A full lock disables the bar's input. Otherwise input is re-enabled, and for the
            // next-turn or move-fleets focus steps the current guidance is cleared before new
            // guidance starts from the message.
            if (message.lockAllEmpireBottomBar)
            {
                swfEmpireBottomBar.InputDisabledByTutorial = true;
                swfEmpireBottomBar.DisableGuidedTutorial();
            }
            else
            {
                // Guided tutorial: End-Turn
                if (message.focusOnNextTurnButton == true)
                {
                    swfEmpireBottomBar.InputDisabledByTutorial = false;
                    swfEmpireBottomBar.DisableGuidedTutorial();
                    swfEmpireBottomBar.StartGuidedTutorial(message);
                }
                else if (message.focusOnMovePendingFleets == true)
                {
                    swfEmpireBottomBar.InputDisabledByTutorial = false;
                    swfEmpireBottomBar.DisableGuidedTutorial();
                    swfEmpireBottomBar.StartGuidedTutorial(message);
                }
                else
                {
                    swfEmpireBottomBar.InputDisabledByTutorial = false;
                    swfEmpireBottomBar.DisableGuidedTutorial();
                }
            }
        }
        else if (msg.IsType<MessageRefreshNextTurnButton>())
        {
            swfEmpireBottomBar.RefreshNotifications();
            swfEmpireBottomBar.RefreshNextTurnButton();
            swfAutoTurn.RefreshAutoTurn();

        }
        else if (msg.IsType<MessageServerStatusChanged>())
        {
            MessageServerStatusChanged message = msg.Cast<MessageServerStatusChanged>();

            // PlayerStageCompleted locks input until TurnComplete unlocks it. Processing shows the
            // banner for the civilization being played, and ProcessingComplete or
            // AdvanceUniverseTurn clears it. TurnComplete also clears the banner and refreshes
            // turn data.
            if (message.newServerStage == Universe.ServerStatus.PlayerStageCompleted)
            {
                swfEmpireBottomBar.InputDisabledByTurn = true;
                swfEmpireBottomBar.RefreshMoveFleetsButton();
                swfEmpireBottomBar.RefreshNextTurnButton();
                swfAutoTurn.RefreshAutoTurn();
            }
            else if (message.newServerStage == Universe.ServerStatus.Processing)
            {
                swfEmpireBottomBar.SetPlayingIABanner(message.playingCivilization);
                swfEmpireBottomBar.RefreshNextTurnButton();
                swfAutoTurn.RefreshAutoTurn();
            }
            else if (message.newServerStage == Universe.ServerStatus.ProcessingComplete || message.newServerStage == Universe.ServerStatus.AdvanceUniverseTurn)
            {
                swfEmpireBottomBar.SetPlayingIABanner(null);
                swfEmpireBottomBar.RefreshNextTurnButton();
                swfAutoTurn.RefreshAutoTurn();
                
            }
            else if (message.newServerStage == Universe.ServerStatus.TurnComplete)
            {
                swfEmpireBottomBar.InputDisabledByTurn = false;
                swfEmpireBottomBar.RefreshMoveFleetsButton();
                swfEmpireBottomBar.SetPlayingIABanner(null);
                swfEmpireBottomBar.RefreshNextTurnButton();
                swfAutoTurn.RefreshAutoTurn();
                swfEmpireBottomBar.RefreshTurnData();
            }
        }
        else if (msg.IsType<MessageOnFleetChanged>())
        {
            MessageOnFleetChanged message = msg.Cast<MessageOnFleetChanged>();

            // Reacts only to changes to fleets owned by the local civilization.
            if (swfEmpireBottomBar != null && message.FocusedFleet.owner.ID == Client.GetLocalCivilizationID())
            {
                swfEmpireBottomBar.RefreshNextTurnButton();
                swfAutoTurn.RefreshAutoTurn();
                swfEmpireBottomBar.RefreshMoveFleetsButton();
            }
        }
        else if (msg.IsType<MessageOnPlanetSpiesChanged>())
        {
            swfEmpireBottomBar.RefreshNotifications();
        }
        else if (msg.IsType<MessageCameraFocuser>())
        {
            swfEmpireBottomBar.RefreshNextTurnButton();
            swfAutoTurn.RefreshAutoTurn();
        }
    }
    /// <summary>
    /// Returning false leaves Escape unhandled by this state.
    /// </summary>
    public override bool OnEscape() { return false; }
}
