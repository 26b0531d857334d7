/*
 * Drives the guided tutorial as a linear state machine over MessageGuidedTutorial.Step, using the
 * game singleton's init, close and quit events to start it, end it and report it. When a new game
 * starts with the tutorial enabled it enters the first step. Each step entered through
 * SetupTutorialStep registers this object as an observer for the message types that can complete
 * it, and dispatches a MessageGuidedTutorial saying which inputs to lock and which widget, node or
 * fleet to highlight. OnMessage reacts to those messages, mostly by moving tutorialStep to the
 * next enum value, and CloseTutorialStep removes the outgoing step's observers at the end of the
 * frame. Search helpers pick the planets, warp gates and fleets to highlight, and one telemetry
 * report carries the start and completion times.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Civilizations;
using Backend;
using Backend.Fleets;
using Backend.Core;
using Backend.Research;
using Backend.Settlements;
using Backend.Tutorials;

using GameCore.Utils;


/// <summary>
/// Guided Tutorial.
/// ATENTION: This script is alive the hole game... Nothing could be destroyed here, following the Observer pattern to setting on/off behaviours.
/// </summary>
public class GuidedTutorial : MonoBehaviour, IMessageReceiver
{
    public static int GalaxySeed = 27908;

    /// <summary>
    /// Current step of the state machine. AdvanceTutorialStep adds one to it, so the numeric order
    /// of the Step values is the order in which the steps are played. S00_NoTutorial is both the
    /// starting value and the value the tutorial returns to when it finishes or the game closes.
    /// </summary>
    MessageGuidedTutorial.Step tutorialStep = MessageGuidedTutorial.Step.S00_NoTutorial;

    /// <summary>
    /// Cached in Start and used for every dispatch and observer registration. hg.MsgSink and
    /// hg.LateMsgSink are separate sinks, and each close branch unregisters from the same sink that
    /// the matching setup registered on.
    /// </summary>
    VelnotoGame hg;

    // Internal analytic, don't matter for the client.
    long onTutorialStartTimeStamp;
    /// <summary>
    /// Set only in DoFinishGuidedTutorial. A report sent from the quit or close paths before the
    /// tutorial is finished carries this field's default of zero.
    /// </summary>
    long onTutorialCompleteTimeStamp;
    /// <summary>
    /// Keeps the telemetry report to at most one send. Start copies the universe's
    /// runningGuidedTutorial flag here, and RegistryTelemetryEvent clears it before the first send.
    /// </summary>
    bool registryTelemetryEvent = false;

    /// <summary>
    /// Number of fleet messages still expected before the current movement step may finish. Every
    /// step that waits on MessageOnFleetReaching or MessageOnFleetMoved sets it to 1. OnMessage
    /// decrements it for each such message, and only the decrement that lands exactly on zero
    /// advances the step.
    /// </summary>
    int waitingMessages = 0;

    // Use inside S60
    VisualFleet pirateFleet;

    /// <summary>
    /// Resolves the game singleton and subscribes to its lifecycle events. If the singleton does
    /// not exist yet, the component disables itself and returns before subscribing, so the tutorial
    /// never starts for this instance.
    /// </summary>
    void Start()
    {
        hg = VelnotoGame.Get();

        if (hg == null) 
        {
            Debug.LogWarning("Unable to initialize Guided Tutorial. VelnotoGame doesn't exist at this stage.");
            enabled = false;
            return;
        }

        hg.OnMainGameInitialized += OnGameInitialized;
        hg.OnMainGameClosed += OnGameClosed;

        hg.onRequestApplicationQuit += OnRequestApplicationQuit;

        // Read once at start-up. A later change to runningGuidedTutorial does not re-arm the
        // telemetry report.
        registryTelemetryEvent = Backend.Core.Client.GetUniverse().runningGuidedTutorial;
    }

    /// <summary>
    /// Removes the three handlers that Start added, so the game singleton stops calling into this
    /// component once it is destroyed.
    /// </summary>
    void OnDestroy()
    {
        hg.OnMainGameInitialized -= OnGameInitialized;
        hg.OnMainGameClosed -= OnGameClosed;

        hg.onRequestApplicationQuit -= OnRequestApplicationQuit;
    }

    /// <summary>
    /// Entry point of the tutorial. Only a game for which hg.isNewGame is true and whose universe
    /// has runningGuidedTutorial set enters S01_CloseAdvisor. Any other game leaves tutorialStep at
    /// S00_NoTutorial, and OnMessage then receives nothing, because no step has registered
    /// observers.
    /// </summary>
    void OnGameInitialized()
    {
        if(hg.isNewGame && Backend.Core.Client.GetUniverse().runningGuidedTutorial)
        {
            SetupTutorialStep(MessageGuidedTutorial.Step.S01_CloseAdvisor);
            // Taken after the first step is set up, as DateTime.Now.Ticks in 100-nanosecond units
            // of local time. RegistryTelemetryEvent reports it.
            onTutorialStartTimeStamp = DateTime.Now.Ticks;
        }
    }

    /// <summary>
    /// Sends the telemetry report when the player asks to quit while the tutorial is running. Calls
    /// flagged as coming from OnApplicationQuit are ignored, so that path sends nothing from here.
    /// </summary>
    void OnRequestApplicationQuit(bool calledByOnApplicationQuit = false)
    {
        if(Backend.Core.Client.Get().IsRunningGuidedTutorial && !calledByOnApplicationQuit)
            RegistryTelemetryEvent();
    }

    /// <summary>
    /// Closing the main game while the tutorial runs tears it down through SetupTutorialStep with
    /// exitGame set. The current step's close branch then also drops the observers it would
    /// otherwise keep for later steps, and S00_NoTutorial dispatches the parameterless
    /// MessageGuidedTutorial. The report that follows does nothing if it was already sent.
    /// </summary>
    void OnGameClosed()
    {
        if (Backend.Core.Client.Get().IsRunningGuidedTutorial)
        {
            SetupTutorialStep(MessageGuidedTutorial.Step.S00_NoTutorial, true);
            RegistryTelemetryEvent();
        }
    }

    /// <summary>
    /// Single receiver for every message type the steps register for. Most branches advance without
    /// checking tutorialStep, so which step moves forward depends on which observers are registered
    /// at that moment. The planet-view, UI-state, production-queue and delayed-advice branches
    /// compare the step explicitly.
    /// </summary>
    public void OnMessage(Message msg)
    {
        if (msg.IsType<MessageOnTutorialClosed>())
        {
            // Only these three advisor identifiers complete a step; S01 and S60_C register for
            // this type. DelayedAdvanceTutorial defers the advance to the end of the frame, so the
            // next step's setup runs after this OnMessage call has returned.
            if (msg.Cast<MessageOnTutorialClosed>().identifier == "advice_welcome_guided_tut")
                StartCoroutine(DelayedAdvanceTutorial());
            
            else if (msg.Cast<MessageOnTutorialClosed>().identifier == "advice_compare_strength")
                StartCoroutine(DelayedAdvanceTutorial());
            
            else if (msg.Cast<MessageOnTutorialClosed>().identifier == "advice_guided_tut_need_frigate")
                StartCoroutine(DelayedAdvanceTutorial());

        }
        
        else if (msg.IsType<MessageDelayedShowTutorial>())
        {
            var msgDelayed = msg.Cast<MessageDelayedShowTutorial>();
            // Waiting for pirates ends only on the compare-strength advice while S60_A is current.
            // The advice's first parameter is cast to int and used as the pirate fleet's ID. The
            // matching VisualFleet is kept in pirateFleet for the warp gate search in S60_F.
            if (tutorialStep == MessageGuidedTutorial.Step.S60_A_WaitForPirates && msgDelayed.tutorial.key == "advice_compare_strength")
            {
                int idDelayedFleet = (int)msgDelayed.parameters[0];
                pirateFleet = GameStage.Ref.GetStage<StageGalaxyView>().fleetsManager.GetVisualFleet(idDelayedFleet);
                AdvanceTutorialStep();
            }
        }

        else if (msg.IsType<MessageShowFleetSplitting>())
        { 
            // Fleet-selection steps S02, S23, S27, S53_A, S60_B, S60_E, S62_A and S63_A register
            // for this type. As with the advisor branch, the advance is deferred to the end of the
            // frame.
            StartCoroutine(DelayedAdvanceTutorial());
        }

        else if (msg.IsType<MessageSelectedShipsChanged>())
        {
            // Only S24_SelectShip2 registers for selected-ship changes, so any change to the
            // selection while it is current completes it.
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageOnFleetReaching>())
        {
            // Worked example: a movement step sets waitingMessages to 1, the fleet arrives, the
            // decrement gives 0, and the step advances. A further arrival before another step sets
            // the counter gives -1, which is not zero, so it advances nothing.
            waitingMessages--;
            if(waitingMessages == 0)
                AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageOnFleetMoved>())
        {
            // Same counting as for fleet reaching. Only S35_MovePendingFleets registers for this
            // type, and it sets the counter to 1 first.
            waitingMessages--;
            if (waitingMessages == 0)
                AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageCameraFocuser>())
        {
            // Any camera-focus message that is observed advances the step, with no check of its
            // target or zoom. The camera steps S03, S25, S27_B, S52_A and S60_D register for it.
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageOnFleetStatusChanged>())
        {
            // S60_H, S62_B and S63_B register for fleet status changes. The three flag tests are
            // independent, so a message whose ships carry two of Skipping, Guard and AutoExplore
            // advances two steps in one call.
            var msgFleetStatusChanged = msg as MessageOnFleetStatusChanged;

            if(FleetHelper.HasAnyStatusFlag(msgFleetStatusChanged.Ships, FleetStatus.Skipping))
                AdvanceTutorialStep();

            if (FleetHelper.HasAnyStatusFlag(msgFleetStatusChanged.Ships, FleetStatus.Guard))
                AdvanceTutorialStep();

            if (FleetHelper.HasAnyStatusFlag(msgFleetStatusChanged.Ships, FleetStatus.AutoExplore))
                AdvanceTutorialStep();
        }

        else if (msg.IsType<Galaxy.MessageOnColonyEconomyChanged>())
        {
            // Registered on the backend client by S16 only. Moving a citizen completes the step
            // only when the economy change is a WorkerMoved whose destination is WorkType.None;
            // any other economy change is ignored.
            var msgWorkerMoved = msg.Cast<Galaxy.MessageOnColonyEconomyChanged>();
            if (msgWorkerMoved.reason == Galaxy.MessageOnColonyEconomyChanged.Reason.WorkerMoved &&
                msgWorkerMoved.to == Colony.WorkType.None)
            {
                AdvanceTutorialStep();
            }
        }

        else if (msg.IsType<MessageResearchTechChanged>())
        {
            // Only S19_SelectField registers for research changes, so any tech change while it is
            // current completes it.
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageOnFleetAltered>())
        {
            // Only S06_ColonizeFleetAction registers for fleet alterations. The branch does not
            // look at which action altered the fleet.
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessagePlanetViewChanged>())
        { 
            // Each CheckToAdvanceTutorial pairs a step with the planet-view change that completes
            // it. The checks run in step order and each reads tutorialStep afresh, so an advance
            // made by one check is seen by the checks below it. Adjacent entries in the list use
            // different change types.
            var msgPlanetChanged = msg.Cast<MessagePlanetViewChanged>();
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S07_ColonizationCinematic, MessagePlanetViewChanged.ChangeType.PlanetViewOpened);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S08_GoToSelectProductionScreen, MessagePlanetViewChanged.ChangeType.ChooseProductionOpened);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S09_ChooseNextProduction, MessagePlanetViewChanged.ChangeType.ChoosedProduction);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S10_ProductionScreenDone, MessagePlanetViewChanged.ChangeType.ChooseProductionClosed);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S11_GoToNextColony, MessagePlanetViewChanged.ChangeType.PlanetViewClosed);
            // S12_ReachedNextColony has no branch in SetupTutorialStep. It waits for the next
            // colony's planet view to open, and that message is still delivered by the observer
            // registered at S07.
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S12_ReachedNextColony, MessagePlanetViewChanged.ChangeType.PlanetViewOpened);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S13_GoToSelectProductionScreen2, MessagePlanetViewChanged.ChangeType.ChooseProductionOpened);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S14_ChooseNextProduction2, MessagePlanetViewChanged.ChangeType.ChoosedProduction);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S15_ProductionScreenDone2, MessagePlanetViewChanged.ChangeType.ChooseProductionClosed);
            // S17 registers its own planet-view observer, because S15's close has removed the one
            // kept since S07.
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S17_ExitPlanetView, MessagePlanetViewChanged.ChangeType.PlanetViewClosed);
            // S52_B, S52_D and S61_A register their own planet-view observers. S61_A's observer
            // stays through S61_E, in the same way that S07's stays through S15.
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S52_B_EnterHomePlanetColony, MessagePlanetViewChanged.ChangeType.PlanetViewOpened);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S52_D_ExitPlanetView, MessagePlanetViewChanged.ChangeType.PlanetViewClosed);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S61_A_GotoChooseProduction, MessagePlanetViewChanged.ChangeType.PlanetViewOpened);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S61_B_GoToSelectProductionScreen, MessagePlanetViewChanged.ChangeType.ChooseProductionOpened);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S61_C_ChooseNextProduction, MessagePlanetViewChanged.ChangeType.ChoosedProduction);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S61_D_ProductionScreenDone, MessagePlanetViewChanged.ChangeType.ChooseProductionClosed);
            CheckToAdvanceTutorial(msgPlanetChanged, MessageGuidedTutorial.Step.S61_E_ExitPlanetView, MessagePlanetViewChanged.ChangeType.PlanetViewClosed);
        }

        else if (msg.IsType<MessageServerStatusChanged>())
        {
            var msgServerChanged = msg.Cast<MessageServerStatusChanged>();

            // Either server stage advances by one. S21 registers on the main sink; S30, S50_A,
            // S51_B, S55_A, S62_C and S63_C register on the late sink. Except for S63_C, the
            // finish-turn step's own close removes the observer only on exit, and the close of the
            // wait step paired with it removes it during normal play. One observer therefore
            // carries both a finish step and its wait step.
            if (msgServerChanged.newServerStage == Backend.Core.Universe.ServerStatus.PlayerStageCompleted)
            {
                AdvanceTutorialStep();
            }
            else if (msgServerChanged.newServerStage == Backend.Core.Universe.ServerStatus.TurnComplete)
            { 
                AdvanceTutorialStep();
            }
        }

        else if (msg.IsType<MessageUIStateChanged>())
        {
            // UI-state checks use Push for opening a screen and Pop for closing it; only S70_B
            // uses Covered. Like the planet-view checks, each compares against tutorialStep at the
            // moment it runs, so the order of the calls follows the order of the steps.
            var msgUIState = msg.Cast<MessageUIStateChanged>();
            
            var msgState = msgUIState.ChangeUIState;

            // The research state appears in two pairs, S18/S20 and S41_A/S41_E. The step
            // comparison inside each helper keeps them apart.
            CheckToAdvanceTutorialUIStatePush<UIStateResearch>(msgUIState, MessageGuidedTutorial.Step.S18_GoToResearchScreen);
            CheckToAdvanceTutorialUIStatePop<UIStateResearch>(msgUIState, MessageGuidedTutorial.Step.S20_ResearchSelectionDone);

            CheckToAdvanceTutorialUIStatePush<UIStateEmpireManagement>(msgUIState, MessageGuidedTutorial.Step.S40_A_SelectEmpireManagement);
            CheckToAdvanceTutorialUIStatePop<UIStateEmpireManagement>(msgUIState, MessageGuidedTutorial.Step.S40_B_CloseEmpireManagement);

            CheckToAdvanceTutorialUIStatePush<UIStateResearch>(msgUIState, MessageGuidedTutorial.Step.S41_A_SelectResearchManagement);
            CheckToAdvanceTutorialUIStatePop<UIStateResearch>(msgUIState, MessageGuidedTutorial.Step.S41_E_CloseResearchScreen);

            CheckToAdvanceTutorialUIStatePush<UIStateEspionage>(msgUIState, MessageGuidedTutorial.Step.S43_A_SelectEspionageScreen);
            CheckToAdvanceTutorialUIStatePop<UIStateEspionage>(msgUIState, MessageGuidedTutorial.Step.S43_B_CloseEspionageScreen);

            CheckToAdvanceTutorialUIStatePush<UIStateFleetManagement>(msgUIState, MessageGuidedTutorial.Step.S45_A_SelectFleetsManagement);
            CheckToAdvanceTutorialUIStatePop<UIStateFleetManagement>(msgUIState, MessageGuidedTutorial.Step.S45_B_CloseFleetsManagement);

            CheckToAdvanceTutorialUIStatePush<UIStatePathToVictory>(msgUIState, MessageGuidedTutorial.Step.S47_A_SelectPathToVictory);
            CheckToAdvanceTutorialUIStatePop<UIStatePathToVictory>(msgUIState, MessageGuidedTutorial.Step.S47_C_ClosePathToVictory);
            
            // S70_B completes when the combat UI state reports Covered, rather than Pushed or
            // Popped.
            CheckToAdvanceTutorialUIStateCovered<UIStateCombat>(msgUIState, MessageGuidedTutorial.Step.S70_B_GoToTacticalCombat);
            CheckToAdvanceTutorialUIStatePop<UIStateTactical>(msgUIState, MessageGuidedTutorial.Step.S72_B_ExitTactical);
        }

        else if (msg.IsType<Backend.MessageOnColonyProductionQueueChanged>())
        {
            // The production-queue observer is registered on the backend client, not on a game
            // sink. The explicit step check limits its effect to S52_C_BuyFrigate.
            if (tutorialStep == MessageGuidedTutorial.Step.S52_C_BuyFrigate)
                AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageTimelineScreenToggle>())
        {
            // Only S47_B_GotoTimelineScreen registers for this type, so any timeline toggle
            // completes that step.
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageTacticalBattlefieldInited>())
        {
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageOnCombat>())
        { 
            // Combat observers come from S70_A on the main sink and from S72_C on the late sink.
            // Either one advances on any MessageOnCombat, with no check of its content.
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageTacticalShipSelected>())
        {
            // Each tactical message type handled here is registered on the main sink by exactly
            // one step: ship selected by S71_A, speed changed by S71_B, resolution shown by S72_A,
            // intro finished by S70_C and camera transition ended by S70_D.
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageTacticalSpeedChanged>())
        {
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageTacticalResolutionShown>())
        {
            AdvanceTutorialStep();
        }

        else if (msg.IsType<MessageTacticalIntroFinished>())
        {
            AdvanceTutorialStep();
        }
        else if (msg.IsType<MessageTacticalCameraTransitionEnded>())
        {
            AdvanceTutorialStep();
        }
    }

    /// <summary>
    /// Advances only when the message's change type matches and the given step is current.
    /// OnMessage calls it once for every listed pair, so each planet-view message is tested against
    /// all of them.
    /// </summary>
    void CheckToAdvanceTutorial(
            MessagePlanetViewChanged msgPlanetChanged, 
            MessageGuidedTutorial.Step step,
            MessagePlanetViewChanged.ChangeType changeType)
    {      
        if (msgPlanetChanged.changeType == changeType &&
            tutorialStep == step)
        {
            AdvanceTutorialStep();
        }
    }

    /// <summary>
    /// Advances on a Pushed event for a UI state of type T while the given step is current. The
    /// is-T test also accepts subclasses of T. The Pop and Covered helpers below differ only in the
    /// event type they accept.
    /// </summary>
    void CheckToAdvanceTutorialUIStatePush<T>(MessageUIStateChanged msgUiStateChanged, MessageGuidedTutorial.Step step) where T : UIState
    {
        if (tutorialStep != step)
            return;

        if (!(msgUiStateChanged.ChangeUIState is T))
            return;

        if (msgUiStateChanged.ChangeType == MessageUIStateChanged.EventType.Pushed)
        {
            AdvanceTutorialStep();
        }
    }

    /// <summary>
    /// Pop variant, used by steps that wait for a screen to be closed, such as S20 leaving the
    /// research screen or S72_B leaving tactical.
    /// </summary>
    void CheckToAdvanceTutorialUIStatePop<T>(MessageUIStateChanged msgUiStateChanged, MessageGuidedTutorial.Step step) where T : UIState
    {
        if (tutorialStep != step)
            return;

        if (!(msgUiStateChanged.ChangeUIState is T))
            return;

        if (msgUiStateChanged.ChangeType == MessageUIStateChanged.EventType.Popped)
        {
            AdvanceTutorialStep();
        }
    }

    /// <summary>
    /// Covered variant, used only by S70_B with UIStateCombat.
    /// </summary>
    void CheckToAdvanceTutorialUIStateCovered<T>(MessageUIStateChanged msgUiStateChanged, MessageGuidedTutorial.Step step) where T : UIState
    {
        if (tutorialStep != step)
            return;

        if (!(msgUiStateChanged.ChangeUIState is T))
            return;

        if (msgUiStateChanged.ChangeType == MessageUIStateChanged.EventType.Covered)
        {
            AdvanceTutorialStep();
        }
    }

    /// <summary>
    /// Ends the tutorial. It runs inside SetupTutorialStep for S80, and the nested
    /// SetupTutorialStep for S00 closes S80 (which has no close branch) and dispatches the
    /// parameterless MessageGuidedTutorial. When the outer call returns, tutorialStep is therefore
    /// S00. The completion time is taken before the report, which is the only path that sets it.
    /// </summary>
    void DoFinishGuidedTutorial()
    {
        Backend.Core.Client.Send(new Backend.Core.GameAction(ActionType.ActionFinishGuidedTutorial, 0));
        SetupTutorialStep(MessageGuidedTutorial.Step.S00_NoTutorial);
        onTutorialCompleteTimeStamp = DateTime.Now.Ticks;
        RegistryTelemetryEvent();
    }

    /// <summary>
    /// Relies on the numeric values of the Step enum: adding one selects the value that follows. A
    /// value with no branch in SetupTutorialStep, such as S12_ReachedNextColony, registers nothing
    /// and dispatches nothing. It ends only when an observer kept from an earlier step fires.
    /// </summary>
    void AdvanceTutorialStep()
    {
        SetupTutorialStep(tutorialStep + 1);
    }

    /// <summary>
    /// Order matters here. CloseTutorialStep runs first, while tutorialStep still holds the
    /// outgoing step, because it picks its branch from the field; only then is the new step stored.
    /// exitGame is passed on, so the outgoing step also drops observers it would otherwise leave
    /// for later steps. Each branch registers the observers that complete its step, fills a
    /// MessageGuidedTutorial and dispatches it.
    /// </summary>
    void SetupTutorialStep(MessageGuidedTutorial.Step nextStep, bool exitGame = false)
    {
        CloseTutorialStep(tutorialStep, exitGame);

        tutorialStep = nextStep;

        if (tutorialStep == MessageGuidedTutorial.Step.S01_CloseAdvisor)
        {
            // S01 waits for one of the advisor identifiers accepted in OnMessage. The camera is
            // put on the home star, every star-system input and the bottom bar are locked, and the
            // advisor button is highlighted.
            hg.LateMsgSink.RegisterObserver<MessageOnTutorialClosed>(this);

            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
            // The camera request goes through the client's dispatcher, not through hg. The second
            // argument receives the result of EstimateMidZoom in S25, so it is a zoom level; later
            // home-star focuses use 0.12, 0.02 and 0.
            Backend.Core.Client.Get().DispatchMessage(new MessageCameraFocuser(homeCiv.homeStar.position, 0.06f, null));

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.lockAllEmpireBottomBar = true;

            msg.widgetToFocusKey = "advisorBtn";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_ADVISOR_OK";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_ADVISOR_OK";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S02_SelectFleet)
        {
            // After all star-system input is unlocked, PlayerShip is appended as an input lock
            // type and unselecting the fleet is turned off. The fleet to highlight is the first
            // one FindFleetToFocus returns.
            hg.LateMsgSink.RegisterObserver<MessageShowFleetSplitting>(this);
            
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.UnlockAllStarSystemInput();
            msg.AppendInputLockType(GalaxyViewUserInput.TargeteableType.PlayerShip);
            msg.SetupAllowUnselectFleet(false);

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_FLEET";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_FLEET";

            msg.focusedFleet = FindFleetToFocus();

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if(Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_fleet_movement"))
            {
                // Advice is requested from the backend through Client.Send, with the local
                // civilization ID, rather than dispatched through hg. Every other advice request
                // in this method uses the same form.
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_fleet_movement"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S03_FocusCameraOnStar)
        {
            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
            // Re-focuses the home star at zoom 0.12 and then registers for camera-focus messages.
            // The step ends on the next focus message the late sink delivers.
            Backend.Core.Client.Get().DispatchMessage(new MessageCameraFocuser(homeCiv.homeStar.position, 0.12f, null));
            hg.LateMsgSink.RegisterObserver<MessageCameraFocuser>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockFleetControlInteraction = true;
            msg.SetupAllowUnselectFleet(false);
            msg.lockAllEmpireBottomBar = true;
             
            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S04_MoveShip)
        {
            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
            // Registered on hg.MsgSink, unlike most steps, and S04's close removes it from the
            // same sink. S05 registers on the late sink, so S04's pending end-of-frame removal
            // does not touch S05's observer.
            hg.MsgSink.RegisterObserver<MessageOnFleetReaching>(this);

            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.AppendInputLockType(GalaxyViewUserInput.TargeteableType.NavNode);
            // The destination is the first non-home planet at the home star, or a warp gate when
            // the star has no other planet (see FindSecondPlanetToFocus). The right mouse button
            // is the expected click.
            msg.focusedNode = FindSecondPlanetToFocus(homeCiv.homePlanet.GetStar());
            msg.SetupAllowUnselectFleet(false);
            msg.lockAllEmpireBottomBar = true;

            // CAREFUL!!!!!!!!!!!!!!!!!!!!
            msg.lockFleetControlInteraction = true;
            msg.fleetControlStatus.lockActions = true;
            msg.lockPlanetNameInteraction = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_DESTINY";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_DESTINY";

            msg.mouseClickType = MessageGuidedTutorial.MouseClickType.Right;

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S05_MovingShip)
        { 
            UIManager.Get().OnAdvisorClosed(null);
             
            hg.LateMsgSink.RegisterObserver<MessageOnFleetReaching>(this);

            // S04's arrival left the counter at 0, so it is set back to 1 for the single arrival
            // this step waits for.
            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);
            msg.lockAllEmpireBottomBar = true;
            msg.lockPlanetNameInteraction = true;
            msg.lockFleetControlInteraction = true;

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S06_ColonizeFleetAction)
        {
            hg.LateMsgSink.RegisterObserver<MessageOnFleetAltered>(this);
             
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            // Fleet actions are unlocked with colonize added to lockFocusActions, and fleet
            // control is unlocked while star-system input stays locked. Any MessageOnFleetAltered
            // then completes the step.
            msg.fleetControlStatus.lockActions = false;
            msg.fleetControlStatus.lockFocusActions.Add("colonize");
            msg.LockAllStarSystemInput();
            msg.lockFleetControlInteraction = false;
            msg.lockAllEmpireBottomBar = true;
            msg.keyHelpTitle = "FE_BASIC_TUTORIAL_TITLE_STEP_3";
            msg.keyHelpDescription = "FE_BASIC_TUTORIAL_STEP_3";
            
            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S07_ColonizationCinematic)
        {
            // Unselects all fleets, then sends two worker actions for the capital colony: a
            // Remove, then a Move of a worker to Farmer. The planet-view observer registered below
            // stays through S15, because the close branches for S07 to S14 unregister only on
            // exit.
            VisualFleet.RequestUnselectAllVisualFleets();

            Civilization civ = Backend.Core.Client.GetLocalPlayerCivilization();
            Colony colony = civ.CapitalColony;
            Backend.Core.Client.Send(new ActionUpdateProductionWorkers(colony.ID, ActionUpdateProductionWorkers.Type.Remove, Colony.WorkType.Worker, 0, Colony.WorkType.None));
            Backend.Core.Client.Send(new ActionUpdateProductionWorkers(colony.ID, ActionUpdateProductionWorkers.Type.Move, Colony.WorkType.Worker, 0, Colony.WorkType.Farmer));

            VelnotoGame.Get().DispatchMessage(new MessageOnTutorialClosed(string.Empty));
            hg.LateMsgSink.RegisterObserver<MessagePlanetViewChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S08_GoToSelectProductionScreen)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            // The planet-view fields set here recur with the same values in S13 and S61_B.
            // scapeAllowed is false in every planet-view step from here to S15.
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.planet = "stage_1";
            msg.planetControlStatus.basis  = "stage_1";

            msg.widgetToFocusKey = "clickPlus";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_CHOOSE_PRODUCTION";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_CHOOSE_PRODUCTION";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_first_choose_production"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_first_choose_production"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S09_ChooseNextProduction)
        {
            // buildHighlight names the build item to highlight. S14 uses hull_frigate, while S10,
            // S15, S61_C and S61_D set it to the empty string.
            UIManager.Get().OnAdvisorClosed(null);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.buildPopup   = "stage_2";
            msg.planetControlStatus.buildHighlight = "structure_research_laboratory";

            msg.widgetToFocusKey = "selectBld";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_RESEARCH_LAB";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_RESEARCH_LAB";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S10_ProductionScreenDone)
        {
            // S10 and S15 use identical settings. ChooseProductionClosed, tested in OnMessage,
            // completes both.
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.buildPopup = "stage_3";
            msg.planetControlStatus.buildHighlight = string.Empty;

            msg.widgetToFocusKey = "clickPlus";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_BUILD_N_CLOSE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_BUILD_N_CLOSE";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S11_GoToNextColony)
        {
            // Planet input is locked and the left-planet button highlighted. OnMessage expects
            // PlanetViewClosed for S11 and PlanetViewOpened for S12, so switching to the other
            // colony is seen as a close followed by an open.
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.planetInputLocked = true;
            msg.planetControlStatus.basis = "stage_2";
            
            msg.widgetToFocusKey = "btn_leftPlanetButton";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GOTO_NEXT_COLONY";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GOTO_NEXT_COLONY";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S13_GoToSelectProductionScreen2)
        {
            UIManager.Get().OnAdvisorClosed(null);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.planet = "stage_1";
            msg.planetControlStatus.basis = "stage_1";

            msg.widgetToFocusKey = "clickPlus";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_CHOOSE_PRODUCTION";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_CHOOSE_PRODUCTION";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S14_ChooseNextProduction2)
        {
            UIManager.Get().OnAdvisorClosed(null);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.buildPopup = "stage_2";
            msg.planetControlStatus.buildHighlight = "hull_frigate";

            msg.widgetToFocusKey = "selectBld";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_FRIGATE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_FRIGATE";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S15_ProductionScreenDone2)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.buildPopup = "stage_3";
            msg.planetControlStatus.buildHighlight = string.Empty;

            msg.widgetToFocusKey = "clickPlus";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_BUILD_N_CLOSE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_BUILD_N_CLOSE";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S16_MoveCitizen)
        {
            // Registered on the backend client, not on a game sink, so S16's close uses
            // DelayedUnregisterClientMessageObserver to remove it.
            Backend.Core.Client.Get().RegisterMessageObserver<Galaxy.MessageOnColonyEconomyChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.planet = "stage_4";
            msg.planetControlStatus.basis = "stage_1";

            msg.widgetToFocusKey = "selectBld";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_MOVE_CITIZEN";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_MOVE_CITIZEN";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_population_management"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_population_management"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S17_ExitPlanetView)
        {
            UIManager.Get().OnAdvisorClosed(null);
            // A fresh planet-view observer for this step only; S17's close removes it.
            hg.LateMsgSink.RegisterObserver<MessagePlanetViewChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.planetInputLocked = true;
            msg.planetControlStatus.basis = "stage_3";
            
            msg.widgetToFocusKey = "btnBack";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_BACK_SYSTEM";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_BACK_SYSTEM";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S18_GoToResearchScreen)
        {
            // Star-system input stays locked and the next-turn button is focused while the step
            // waits for UIStateResearch to be pushed.
            hg.LateMsgSink.RegisterObserver<MessageUIStateChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.focusOnNextTurnButton = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_CHOOSE_RESEARCH";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_CHOOSE_RESEARCH";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S19_SelectField)
        {
            // focusResearchOnTechSelection is set true here and false in S20 and S41_E.
            hg.LateMsgSink.RegisterObserver<MessageResearchTechChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.focusResearchOnTechSelection = true;

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S20_ResearchSelectionDone)
        {
            // Registers for UI-state changes again, because S18's close scheduled removal of the
            // observer S18 used. Completion is UIStateResearch being popped.
            hg.LateMsgSink.RegisterObserver<MessageUIStateChanged>(this);

            MessageGuidedTutorial msg1 = new MessageGuidedTutorial(tutorialStep);
            msg1.focusResearchOnTechSelection = false;

            hg.DispatchMessage(msg1);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S21_GoToNextTurn)
        {
            // Registered on hg.MsgSink. S21's close removes it only on exit, and S22's close
            // removes it from the same sink, so one observer serves both the finish-turn step and
            // the wait step.
            hg.MsgSink.RegisterObserver<MessageServerStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockFleetControlInteraction = false;
            msg.LockAllStarSystemInput();
            msg.focusOnNextTurnButton = true;
            
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_PROGRESS_TURN";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_PROGRESS_TURN";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S22_WaitForNextTurn)
        {
            // Registers nothing and only locks input. It advances through the server-status
            // observer kept from S21.
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S23_SelectFleet2)
        {
            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();

            hg.LateMsgSink.RegisterObserver<MessageShowFleetSplitting>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);
            msg.focusOnNextTurnButton = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_IDLE_FLEET";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_IDLE_FLEET";

            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
            // The camera is sent to the home star at zoom 0, after the step message has been
            // dispatched.
            Backend.Core.Client.Get().DispatchMessage(new MessageCameraFocuser(homeCiv.homeStar.position, 0f, null));
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S24_SelectShip2)
        {
            // Ship selection is unlocked inside the fleet panel while its actions stay locked, and
            // lockFocusShipScout is set. Any change to the selected ships completes the step.
            hg.LateMsgSink.RegisterObserver<MessageSelectedShipsChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.lockAllEmpireBottomBar = true;
            msg.focusOnNextTurnButton = false;
            msg.lockFleetControlInteraction = false;
            msg.fleetControlStatus.lockActions = true;            
            msg.fleetControlStatus.lockShipSelection = false;
            msg.fleetControlStatus.lockFocusShipScout = true;

            msg.keyHelpTitle = "FE_BASIC_TUTORIAL_TITLE_STEP_14";
            msg.keyHelpDescription = "FE_BASIC_TUTORIAL_STEP_14";

            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S25_FocusCameraOnStar2)
        {
            // Frames two targets: the first non-home planet at the home star, and the first entry
            // of FindFarNodeToTravel. The midpoint of their scene positions is divided by
            // Universe.scale and converted with Vector3ToInvVec3. For positions (10,0,0) and
            // (30,0,20) the midpoint is (20,0,10) before that division. EstimateMidZoom computes
            // the zoom from the same two points.
            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
            StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
            VisualNodeData stage1 = FindSecondPlanetToFocus(homeCiv.homePlanet.GetStar());
            // FindFarNodeToTravel ranks candidates by the focused fleet's ETA and returns null
            // without one, so this step expects the fleet selected in S23/S24 to still be focused.
            VisualNodeData stage2 = FindFarNodeToTravel(0);
            
            Vector3 p1 = stage.Get<NavNodeVisual>(stage1.ID).transform.position;
            Vector3 p2 = stage.Get<NavNodeVisual>(stage2.ID).transform.position;
            float zoom = stage.galaxyCameraController.EstimateMidZoom(p1, p2);
            Vec3 pWrapped = Utils.Vector3ToInvVec3((p1 + p2) * 0.5f / Backend.Core.Universe.scale);
            Backend.Core.Client.Get().DispatchMessage(new MessageCameraFocuser(pWrapped, zoom, null));

            hg.LateMsgSink.RegisterObserver<MessageCameraFocuser>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockAllEmpireBottomBar = true;
            msg.lockFleetControlInteraction = true;
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);
           
            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S26_AssignShipMovement)
        {
            // Targets the same index-0 node that S25 framed. The warp gate lock type is appended
            // with a second argument of 1, and camera interaction is turned off.
            hg.LateMsgSink.RegisterObserver<MessageOnFleetReaching>(this);

            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.focusedNode = FindFarNodeToTravel(0);
            msg.lockAllEmpireBottomBar = true;

            msg.AllowCameraInteraction = false;

            msg.lockFleetControlInteraction = true;

            msg.UnlockAllStarSystemInput();

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_WARPGATE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_WARPGATE";

            msg.mouseClickType = MessageGuidedTutorial.MouseClickType.Right;
            msg.AppendInputLockType(GalaxyViewUserInput.TargeteableType.Warpgate, 1);
            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S27_SelectFleet3)
        {
            hg.LateMsgSink.RegisterObserver<MessageShowFleetSplitting>(this);

            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);         
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);
            msg.focusOnNextTurnButton = true;
             
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_IDLE_FLEET";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_IDLE_FLEET";

            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S27_B_FocusCameraOnStar)
        {
            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
            StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
            VisualNodeData stage1 = FindSecondPlanetToFocus(homeCiv.homePlanet.GetStar());
            // Same framing as S25, but toward index 1 of the ranked list: the second-fastest
            // destination for the focused fleet, or the last one if fewer than two exist.
            VisualNodeData stage2 = FindFarNodeToTravel(1);
            Vector3 p1 = stage.Get<NavNodeVisual>(stage1.ID).transform.position;
            Vector3 p2 = stage.Get<NavNodeVisual>(stage2.ID).transform.position;
            float zoom = stage.galaxyCameraController.EstimateMidZoom(p1, p2);
            Vec3 pWrapped = Utils.Vector3ToInvVec3((p1 + p2)*0.5f / Backend.Core.Universe.scale);
            Backend.Core.Client.Get().DispatchMessage(new MessageCameraFocuser(pWrapped, zoom, null));

            hg.LateMsgSink.RegisterObserver<MessageCameraFocuser>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockAllEmpireBottomBar = true;
            msg.lockFleetControlInteraction = true;
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S29_AssignShipMovement3)
        {
            // Targets the same index-1 node that S27_B framed. One arrival completes the step.
            hg.LateMsgSink.RegisterObserver<MessageOnFleetReaching>(this);

            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.focusedNode = FindFarNodeToTravel(1);
            msg.AllowCameraInteraction = false;
            msg.lockAllEmpireBottomBar = true;

            msg.lockFleetControlInteraction = true;
            msg.UnlockAllStarSystemInput();

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_WARPGATE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_WARPGATE";

            msg.mouseClickType = MessageGuidedTutorial.MouseClickType.Right;
            msg.AppendInputLockType(GalaxyViewUserInput.TargeteableType.Warpgate, 1);
            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S30_FinishCurrentTurn)
        {
            // Late-sink counterpart of S21. The observer stays through S31 and is removed when S31
            // closes.
            hg.LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockFleetControlInteraction = false;
            msg.LockAllStarSystemInput();
            msg.focusOnNextTurnButton = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_PROGRESS_TURN";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_PROGRESS_TURN";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S31_WaitForNextTurn)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S35_MovePendingFleets)
        {
            // The only step that waits on MessageOnFleetMoved. focusOnMovePendingFleets is set and
            // the next-turn focus is cleared.
            hg.LateMsgSink.RegisterObserver<MessageOnFleetMoved>(this);

            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockFleetControlInteraction = false;
            msg.LockAllStarSystemInput();
            msg.focusOnMovePendingFleets = true;
            msg.focusOnNextTurnButton = false;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_MOVE_PENDING_FLEETS";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_MOVE_PENDING_FLEETS";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S40_A_SelectEmpireManagement)
        {
            // One UI-state observer serves S40_A through S47_A: none of those later steps
            // registers again, and the close branches from S40_A to S45_B unregister only on exit.
            // During normal play it is removed by S47_A's close.
            hg.LateMsgSink.RegisterObserver<MessageUIStateChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.lockAllEmpireBottomBar = true;

            // Top button bar active !
            msg.topBarInputDisabled = false;
            // widgetToFocusKey picks the top-bar button to highlight. The matching close steps
            // disable the top bar again and highlight the screen's own exit widget.
            msg.widgetToFocusKey = "Empire";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_CHOOSE_EMPIRE_MANAG";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_CHOOSE_EMPIRE_MANAG";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S40_B_CloseEmpireManagement)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            msg.topBarInputDisabled = true;
            msg.widgetToFocusKey = "stage_select_done";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_BACK_SYSTEM";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_BACK_SYSTEM";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_empire_management"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_empire_management"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S41_A_SelectResearchManagement)
        {
            // Completion is UIStateResearch being pushed, the same state type S18 used. The step
            // comparison in the UI-state helpers tells the two apart.
            UIManager.Get().OnAdvisorClosed(null);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            
            msg.lockAllEmpireBottomBar = true;
            
            // Top button bar active !
            msg.topBarInputDisabled = false;
            msg.widgetToFocusKey = "Research";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_RESEARCH";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_RESEARCH";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S41_E_CloseResearchScreen)
        {
            // Completes when the research state pops, still through the observer registered at
            // S40_A.
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.focusResearchOnTechSelection = false;

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_research"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_research"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S43_A_SelectEspionageScreen)
        {
            UIManager.Get().OnAdvisorClosed(null);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            msg.lockAllEmpireBottomBar = true;

            // Top button bar active !
            msg.topBarInputDisabled = false;
            msg.widgetToFocusKey = "Espionage";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_CHOOSE_ESPIONAGE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_CHOOSE_ESPIONAGE";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S43_B_CloseEspionageScreen)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            msg.topBarInputDisabled = true;
            msg.widgetToFocusKey = "stage_close_espionage";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_BACK_SYSTEM";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_BACK_SYSTEM";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_espionage"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_espionage"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S45_A_SelectFleetsManagement)
        {
            UIManager.Get().OnAdvisorClosed(null);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            msg.lockAllEmpireBottomBar = true;

            // Top button bar active !
            msg.topBarInputDisabled = false;
            msg.widgetToFocusKey = "Fleets";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_FLEETS_MANAG";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_FLEETS_MANAG";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S45_B_CloseFleetsManagement)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            msg.topBarInputDisabled = true;
            msg.widgetToFocusKey = "stage_close_management";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_BACK_SYSTEM";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_CLOSE_WINDOW";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_fleets"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_fleets"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S47_A_SelectPathToVictory)
        {
            UIManager.Get().OnAdvisorClosed(null);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            msg.lockAllEmpireBottomBar = true;

            // Top button bar active !
            msg.topBarInputDisabled = false;
            msg.widgetToFocusKey = "PathToVictory";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_PATH_VICTORY";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_PATH_VICTORY";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S47_B_GotoTimelineScreen)
        {
            // The timeline toggle is the only completion here. The UI-state observer from S40_A
            // was scheduled for removal when S47_A closed.
            hg.LateMsgSink.RegisterObserver<MessageTimelineScreenToggle>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            msg.lockAllEmpireBottomBar = true;

            // Top button bar disabled !
            msg.topBarInputDisabled = true;
            msg.widgetToFocusKey = "stage_view_timeline";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SHOW_TIMELINE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SHOW_TIMELINE";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_path_victory"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_path_victory"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S47_C_ClosePathToVictory)
        {
            UIManager.Get().OnAdvisorClosed(null);
            // Registers a UI-state observer again, because S47_A's close removed the earlier one.
            // Completion is UIStatePathToVictory being popped.
            hg.LateMsgSink.RegisterObserver<MessageUIStateChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            // Top button bar disabled !
            msg.topBarInputDisabled = true;
            msg.widgetToFocusKey = "stage_exit";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_BACK_SYSTEM";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_BACK_SYSTEM";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_timeline"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_timeline"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S50_A_FinishCurrentTurn)
        {
            UIManager.Get().OnAdvisorClosed(null);

            // Late-sink turn pair like S30/S31; the observer is removed when S50_B closes.
            hg.LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockFleetControlInteraction = false;
            msg.LockAllStarSystemInput();
            msg.focusOnNextTurnButton = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_PROGRESS_TURN";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_PROGRESS_TURN";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S50_B_WaitForNextTurn)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S51_A_MovePendingFleets)
        {
            // Waits for a fleet to reach its target through MessageOnFleetReaching, unlike S35,
            // which waits on MessageOnFleetMoved. FreeAllFleetActions is called on this step and
            // on S51_B.
            hg.LateMsgSink.RegisterObserver<MessageOnFleetReaching>(this);

            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockFleetControlInteraction = false;
            msg.focusOnMovePendingFleets = true;
            msg.focusOnNextTurnButton = false;
            msg.FreeAllFleetActions();
            msg.LockAllStarSystemInput();

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_MOVE_PENDING_FLEETS";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_MOVE_PENDING_FLEETS";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S51_B_FinishCurrentTurn)
        {
            // Its observer stays into S51_C and is removed when S51_C closes.
            hg.LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockFleetControlInteraction = false;
            msg.focusOnNextTurnButton = true;
            msg.FreeAllFleetActions();
            msg.LockAllStarSystemInput();

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_PROGRESS_TURN";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_PROGRESS_TURN";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_new_star_reached"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_new_star_reached"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S51_C_WaitForNextTurn)
        {
            UIManager.Get().OnAdvisorClosed(null);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S52_A_FocusCameraOnHomePlanet)
        {
            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
            // Focuses the home star at zoom 0.02, the closest of the home-star focuses in this
            // method.
            Backend.Core.Client.Get().DispatchMessage(new MessageCameraFocuser(homeCiv.homeStar.position, 0.02f, null));
            hg.LateMsgSink.RegisterObserver<MessageCameraFocuser>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockAllEmpireBottomBar = true;

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S52_B_EnterHomePlanetColony)
        {
            // Highlights the home planet node. Opening the planet view completes the step, and
            // S52_B's close removes the observer, so S52_D registers its own.
            hg.LateMsgSink.RegisterObserver<MessagePlanetViewChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
			msg.focusedNode = FindHomePlanetToFocus();
			msg.lockFleetControlInteraction = true;
            msg.SetupAllowUnselectFleet(false);
            msg.AllowCameraInteraction = false;
            msg.lockAllEmpireBottomBar = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_ENTER_COLONY";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_ENTER_COLONY";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_check_colonies"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_check_colonies"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S52_C_BuyFrigate)
        {
            UIManager.Get().OnAdvisorClosed(null);

            // Client-side observer, like S16's. Together with the explicit step check in
            // OnMessage, any change to a colony production queue during this step completes it.
            Backend.Core.Client.Get().RegisterMessageObserver<Backend.MessageOnColonyProductionQueueChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.basisInputLocked = true;
            msg.planetControlStatus.planet = "stage_5";

            msg.widgetToFocusKey = "selectBld";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_BUY_FRIGATE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_BUY_FRIGATE";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_buy_frigate"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_buy_frigate"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S52_D_ExitPlanetView)
        {
            UIManager.Get().OnAdvisorClosed(null);
            hg.LateMsgSink.RegisterObserver<MessagePlanetViewChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.planetInputLocked = true;
            msg.planetControlStatus.basis = "stage_3";
            
            msg.widgetToFocusKey = "btnBack";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_BACK_SYSTEM";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_BACK_SYSTEM";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S53_A_SelectFleet)
        {
            hg.LateMsgSink.RegisterObserver<MessageShowFleetSplitting>(this);

            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);
            msg.focusOnNextTurnButton = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_IDLE_FLEET";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_IDLE_FLEET";

            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S53_B_AssignShipMovement)
        {
            hg.LateMsgSink.RegisterObserver<MessageOnFleetReaching>(this);

            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            // The destination is looked up around the star the selected fleet icon orbits, not the
            // home star. The home-planet skip in FindSecondPlanetToFocus only changes the result
            // when that star holds the home planet.
            FleetIconStarSystem2 FirstFleet = GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons3D.GetSelectedFleetIcon();
            msg.focusedNode = FindSecondPlanetToFocus(FirstFleet.Orbiting.GetStar());
            msg.AllowCameraInteraction = false;
            msg.lockAllEmpireBottomBar = true;
            msg.lockFleetControlInteraction = true;

            msg.UnlockAllStarSystemInput();

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_DESTINY";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_DESTINY";

            msg.mouseClickType = MessageGuidedTutorial.MouseClickType.Right;

            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S55_A_FinishCurrentTurn)
        {
            hg.LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockFleetControlInteraction = false;
            msg.LockAllStarSystemInput();
            msg.focusOnNextTurnButton = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_PROGRESS_TURN";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_PROGRESS_TURN";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S55_B_WaitForNextTurn)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_A_WaitForPirates)
        {
            // Waits for the delayed compare-strength advice that carries the pirate fleet's ID.
            // OnMessage stores that fleet in pirateFleet for S60_F, and the top bar stays enabled.
            hg.LateMsgSink.RegisterObserver<MessageDelayedShowTutorial>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.topBarInputDisabled = false;
            msg.LockAllStarSystemInput();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_B_SelectViewFleet)
        {
            hg.LateMsgSink.RegisterObserver<MessageShowFleetSplitting>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockAllEmpireBottomBar = true;
            msg.LockAllStarSystemInput();
            msg.widgetToFocusKey = "advisorBtn";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_ADVISOR_VIEW_FLEET";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_ADVISOR_VIEW_FLEET";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_C_AdvisorNeedFrigateOk)
        {
            UIManager.Get().OnAdvisorClosed(null);
            // Closing the need-frigate advice requested below completes this step through the
            // MessageOnTutorialClosed branch.
            hg.LateMsgSink.RegisterObserver<MessageOnTutorialClosed>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockAllEmpireBottomBar = true;
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);
            msg.allowCameraInteraction = false;

            msg.widgetToFocusKey = "advisorBtn";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_ADVISOR_OK";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_ADVISOR_OK";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_need_frigate"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_need_frigate"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_D_FocusCameraOnFrigate)
        {
            // Here the observer is registered before the camera request is dispatched, the reverse
            // of S03. The focus targets the backend Position of the first fleet with attacker
            // ships.
            hg.LateMsgSink.RegisterObserver<MessageCameraFocuser>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.allowCameraInteraction = false;
            msg.lockAllEmpireBottomBar = true;

            hg.DispatchMessage(msg);

            VisualFleet frigateFleet = FindFrigateFleetToFocus();
            Backend.Core.Client.Get().DispatchMessage(new MessageCameraFocuser(frigateFleet.Fleet.Position, 0.06f, null));
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_E_SelectFrigate)
        {
            hg.LateMsgSink.RegisterObserver<MessageShowFleetSplitting>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);

            // FindFrigateFleetToFocus searches again rather than reusing S60_D's result. With the
            // same fleets present, it returns the same first fleet with attacker ships.
            msg.focusedFleet = FindFrigateFleetToFocus();
            msg.AppendInputLockType(GalaxyViewUserInput.TargeteableType.PlayerShip);
            msg.allowCameraInteraction = false;
            msg.lockAllEmpireBottomBar = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_FLEET";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_FLEET";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_F_MoveFrigateToWargate)
        {
            // Main-sink observer like S04's, paired with a main-sink removal in S60_F's close. The
            // target is the warp gate that FindNearestWargateToProtectHome finds on pirateFleet's
            // route.
            hg.MsgSink.RegisterObserver<MessageOnFleetReaching>(this);

            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.focusedNode = FindNearestWargateToProtectHome(pirateFleet);
            msg.mouseClickType = MessageGuidedTutorial.MouseClickType.Right;
            msg.AllowCameraInteraction = true;

            msg.lockAllEmpireBottomBar = true;

            msg.AppendInputLockType(GalaxyViewUserInput.TargeteableType.Warpgate);

            msg.SetupAllowUnselectFleet(false);

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_WARPGATE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_WARPGATE";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_intercept_them"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_intercept_them"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_G_MovingFrigate)
        {
            UIManager.Get().OnAdvisorClosed(null);
            hg.LateMsgSink.RegisterObserver<MessageOnFleetReaching>(this);

            // S60_F's arrival left the counter at 0, so it is set back to 1 for the next arrival.
            waitingMessages = 1;

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.lockAllEmpireBottomBar = true;
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_H_GuardFleetAction)
        {
            // Fleet actions are unlocked with block added to lockFocusActions. Any of the three
            // status flags tested in OnMessage completes the step, not only Guard.
            hg.LateMsgSink.RegisterObserver<MessageOnFleetStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.AllowCameraInteraction = true;
            msg.fleetControlStatus.lockActions = false;
            msg.fleetControlStatus.lockFocusActions.Add("block");

            msg.LockAllStarSystemInput();
            msg.lockFleetControlInteraction = false;
            msg.lockAllEmpireBottomBar = true;
            msg.SetupAllowUnselectFleet(false);

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SET_GUARD";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SET_GUARD";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_set_guard"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_set_guard"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_A_GotoChooseProduction)
        {
            // Registers the planet-view observer that serves S61_A through S61_D. The close
            // branches of those steps unregister only on exit, and S61_E's close removes it.
            hg.LateMsgSink.RegisterObserver<MessagePlanetViewChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.focusOnNextTurnButton = true;

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_PLANET_PRODUCTION";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_PLANET_PRODUCTION";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_B_GoToSelectProductionScreen)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.planet = "stage_1";
            msg.planetControlStatus.basis = "stage_1";

            msg.widgetToFocusKey = "clickPlus";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_CHOOSE_PRODUCTION";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_CHOOSE_PRODUCTION";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_C_ChooseNextProduction)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            // The build popup uses stage_4 with no highlight, and the help keys ask for any item.
            msg.planetControlStatus.buildPopup = "stage_4";
            msg.planetControlStatus.buildHighlight = string.Empty;

            msg.widgetToFocusKey = "selectBld";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_ANY_ITEM";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_ANY_ITEM";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_D_ProductionScreenDone)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.scapeAllowed = false;
            msg.planetControlStatus.buildPopup = "stage_3";
            msg.planetControlStatus.buildHighlight = string.Empty;

            msg.widgetToFocusKey = "clickPlus";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_BUILD_N_CLOSE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_BUILD_N_CLOSE";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_E_ExitPlanetView)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.planetControlStatus.planetInputLocked = true;
            msg.planetControlStatus.basis = "stage_3";
            
            msg.widgetToFocusKey = "btnBack";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GO_BACK_SYSTEM";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GO_BACK_SYSTEM";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S62_A_SelectFleet)
        {
            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
            hg.LateMsgSink.RegisterObserver<MessageShowFleetSplitting>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);
            msg.focusOnNextTurnButton = true;
             
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_IDLE_FLEET";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_IDLE_FLEET";

            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S62_B_AutoExploreFleetAction)
        {
            // allowUnselectShip is set false here and in S63_B, alongside the fleet-level
            // SetupAllowUnselectFleet(false). Any of the status flags tested in OnMessage
            // completes the step.
            hg.LateMsgSink.RegisterObserver<MessageOnFleetStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.AllowCameraInteraction = true;
            msg.fleetControlStatus.lockActions = false;
            msg.fleetControlStatus.lockFocusActions.Add("explore");
            msg.allowUnselectShip = false;

            msg.LockAllStarSystemInput();
            msg.lockFleetControlInteraction = false;
            msg.lockAllEmpireBottomBar = true;
            msg.SetupAllowUnselectFleet(false);

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SET_AUTOEXPLORE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SET_AUTOEXPLORE";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S62_C_FinishCurrentTurn)
        {
            // Its observer stays into S62_D and is removed when S62_D closes.
            hg.LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.focusOnNextTurnButton = true;
            msg.LockAllStarSystemInput();

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_PROGRESS_TURN";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_PROGRESS_TURN";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S62_D_WaitForNextTurn)
        {
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S63_A_SelectFleet)
        {
            Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
            hg.LateMsgSink.RegisterObserver<MessageShowFleetSplitting>(this);
            
            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.LockAllStarSystemInput();
            msg.SetupAllowUnselectFleet(false);
            msg.focusOnNextTurnButton = true;

            
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SELECT_IDLE_FLEET";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SELECT_IDLE_FLEET";

            msg.SetupAllowUnselectFleet(false);

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S63_B_AutoExploreFleetAction)
        {
            hg.LateMsgSink.RegisterObserver<MessageOnFleetStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.AllowCameraInteraction = true;
            msg.fleetControlStatus.lockActions = false;
            msg.fleetControlStatus.lockFocusActions.Add("explore");
            msg.allowUnselectShip = false;

            msg.LockAllStarSystemInput();
            msg.lockFleetControlInteraction = false;
            msg.lockAllEmpireBottomBar = true;
            msg.SetupAllowUnselectFleet(false);

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_SET_AUTOEXPLORE";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_SET_AUTOEXPLORE";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S63_C_FinishCurrentTurn)
        {
            // Unlike the earlier finish-turn steps, S63_C's close unregisters without the exit
            // condition, so this observer does not carry into the following step.
            hg.LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.focusOnNextTurnButton = true;
            msg.LockAllStarSystemInput();

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_PROGRESS_TURN";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_PROGRESS_TURN";

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S70_A_WaitForCombat)
        {
            // Main-sink combat observer; any MessageOnCombat completes the step. Every step from
            // S70_A to S72_C calls FreeAllFleetActions.
            hg.MsgSink.RegisterObserver<MessageOnCombat>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();
            
            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S70_B_GoToTacticalCombat)
        {
            hg.LateMsgSink.RegisterObserver<MessageUIStateChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();

            // Highlights the tactical button and waits for UIStateCombat to report Covered.
            msg.widgetToFocusKey = "btnTactical";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_GOTO_TACTICAL";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_GOTO_TACTICAL";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_being_attacked"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_being_attacked"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S70_C_EnteredOnTactical)
        {
            UIManager.Get().OnAdvisorClosed(null);
            VelnotoGame.Get().DispatchMessage(new MessageOnTutorialClosed(string.Empty,false));

            // The tactical steps register on hg.MsgSink, and their close branches remove the
            // observers from that sink.
            hg.MsgSink.RegisterObserver<MessageTacticalIntroFinished>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S70_D_WaitForTacticalStarts)
        {
            hg.MsgSink.RegisterObserver<MessageTacticalCameraTransitionEnded>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();

            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S71_A_SelectFrigate)
        {
            hg.MsgSink.RegisterObserver<MessageTacticalShipSelected>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();
            
            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_tactical_start"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_tactical_start"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S71_B_PressPlay)
        {
            UIManager.Get().OnAdvisorClosed(null);
            // Pressing play is detected as any MessageTacticalSpeedChanged while the pause widget
            // is highlighted.
            hg.MsgSink.RegisterObserver<MessageTacticalSpeedChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();
            msg.widgetToFocusKey = "mcPause";
            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_TACTICAL_PRESS_PLAY";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_TACTICAL_PRESS_PLAY";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_press_play"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_press_play"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S72_A_WaitCombatFinished)
        {
            UIManager.Get().OnAdvisorClosed(null);
            VelnotoGame.Get().DispatchMessage(new MessageOnTutorialClosed(string.Empty,false));

            // Ends when the tactical resolution is shown, through a main-sink observer.
            hg.MsgSink.RegisterObserver<MessageTacticalResolutionShown>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();
            
            hg.DispatchMessage(msg);
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S72_B_ExitTactical)
        {
            // Leaving tactical is UIStateTactical being popped.
            hg.LateMsgSink.RegisterObserver<MessageUIStateChanged>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();
            
            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_tactical_victory"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_tactical_victory"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S72_C_TacticalResolutionDone)
        {
            UIManager.Get().OnAdvisorClosed(null);
            // Late-sink combat observer. The next MessageOnCombat moves past S72_C to the
            // following step.
            hg.LateMsgSink.RegisterObserver<MessageOnCombat>(this);

            MessageGuidedTutorial msg = new MessageGuidedTutorial(tutorialStep);
            msg.FreeAllFleetActions();
            msg.widgetToFocusKey = "btnBack";

            msg.keyHelpTitle = "FE_GUIDED_TUT_TITLE_CLOSE_TACTICAL_DEBRIEF";
            msg.keyHelpDescription = "FE_GUIDED_TUT_DESC_CLOSE_TACTICAL_DEBRIEF";

            hg.DispatchMessage(msg);

            // Show only in the first time we enter in this step !
            if (Backend.Core.Client.GetLocalPlayerCivilization().tutorials.ShouldShowAgain("advice_guided_tut_combat_result"))
            {
                Backend.Core.Client.Send(new ActionShowTutorial(Backend.Core.Client.GetLocalCivilizationID(), true, "advice_guided_tut_combat_result"));
            }
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S80_FinishTutorial)
        {
            // The finishing step sets no observers of its own. See DoFinishGuidedTutorial for how
            // it falls back to S00.
            DoFinishGuidedTutorial();
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S00_NoTutorial)
        {
            // The parameterless MessageGuidedTutorial is dispatched both on finish and when the
            // game closes mid-tutorial.
            hg.DispatchMessage(new MessageGuidedTutorial());
        }

    }

    /// <summary>
    /// Asks the pirate fleet for a path, passing the home planet, and walks the returned list from
    /// its last entry back to its first. It returns the visual data of the first Warpgate met,
    /// which is the gate latest in the list. Example: [PirateBase, GateA, GateB, Home] gives GateB.
    /// If the list holds no Warpgate, it returns null.
    /// </summary>
    VisualNodeData FindNearestWargateToProtectHome(VisualFleet protectFrom)
    {
        Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
        Star star = homeCiv.homePlanet.GetStar();
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();

        // The early return happens only when Reporter.LogWarning returns true; the other finders
        // use the same guard form.
        if (stage.fleetIcons3D.FocusedFleet == null) if (Reporter.LogWarning("GuidedTutorial: Must be selected at least one fleet in this step.")) { return null; }
		NavigationNode origin = homeCiv.homePlanet;
		Fleet movingFleet = protectFrom.Fleet;
		var path = movingFleet.FindPath(origin, true, true, false, true, 0.0f);
		for (int i = path.Count - 1; i >= 0; i--)
		{
            if(path[i] is Warpgate)
                return stage.galaxyManager.Get<VisualNodeData>(path[i].ID);
		}
        return null;
    }

    /// <summary>
    /// Picks a jump destination off the pirates' route. It plots the pirates' path from their
    /// planet to the home planet. Every home-star node linked to other stars that is not on that
    /// path contributes all of its interstellar endpoints, and the candidates are sorted by the
    /// focused fleet's ETA. preferedIndex picks from that order and is clamped to the last entry.
    /// With no candidates, the first linked node at the home star is used instead.
    /// </summary>
    VisualNodeData FindFarNodeToTravel(int preferedIndex)
    {
        Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
        if (homeCiv.homePlanet == null) if (Reporter.LogWarning("GuidedTutorial: There is no home planet?!")) { return null; }
        Star star = homeCiv.homePlanet.GetStar();
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        if (stage.fleetIcons3D.FocusedFleet == null) if (Reporter.LogWarning("GuidedTutorial: Must be selected at least one fleet in this step.")) { return null; }
        
        // The focused fleet's ETA ranks the candidates, so callers need a fleet focused on the
        // galaxy stage.
        Fleet fleet = stage.fleetIcons3D.FocusedFleet.Fleet;
        
		PirateCivilization pirateCiv = Backend.Core.Client.GetUniverse().GetCivilizationByRaceKey(PirateCivilization.RACE_KEY) as PirateCivilization;
        Planet piratePlanet  = pirateCiv.GetPiratePlanetByTarget(homeCiv);

		// Path the pirates would follow to the home planet.
		var path = Backend.Core.Client.GetUniverse().PlotPath(piratePlanet, homeCiv.homePlanet, pirateCiv, true, true, false);

        // Find all nodes away from pirates.
        var possibleNodes = new List<NavigationNode>();
        foreach (NavigationNode node in star.GetNodesConnectedToOtherStars())
        {
            // Path membership is tested on the home-star node itself. A node that passes adds
            // every endpoint it reaches, so one node can contribute several candidates.
            if (!path.Contains(node))
                possibleNodes.AddRange(node.GetAllInterstelarEndPoints());
        }

        // Order them by travel time.
        var orderedPossibleNodes = new List<NavigationNode>(possibleNodes.OrderBy(node => fleet.GetETAToNode(node)));

        NavigationNode wargate = null;
        if (orderedPossibleNodes.Count == 0)
            wargate = star.GetNodesConnectedToOtherStars().First();
        else if (orderedPossibleNodes.Count <= preferedIndex)
            wargate = orderedPossibleNodes[orderedPossibleNodes.Count - 1];
        else
            wargate = orderedPossibleNodes[preferedIndex];
            
        return stage.galaxyManager.Get<VisualNodeData>(wargate.ID);
    }

    /// <summary>
    /// Returns the first visual fleet the fleets manager lists for the local civilization. The list
    /// order decides which fleet S02 highlights.
    /// </summary>
    VisualFleet FindFleetToFocus()
    {
        Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        List<VisualFleet> list = stage.fleetsManager.GetCivilizationFleets(homeCiv);
        if (list.Count == 0)
        {
            if (Reporter.LogWarning("GuidedTutorial: There is no home planet?!")) { return null; }
        }
        
        return list[0];
    }

    /// <summary>
    /// Scans the local civilization's visual fleets in list order and returns the first one with
    /// attacker ships, or null when none has any. S60_D and S60_E each call it.
    /// </summary>
    VisualFleet FindFrigateFleetToFocus()    
    {
        Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        List<VisualFleet> list = stage.fleetsManager.GetCivilizationFleets(homeCiv);
        if (list.Count == 0)
        {
            if (Reporter.LogWarning("GuidedTutorial: There is no home planet?!")) { return null; }
        }
        foreach(VisualFleet fleet in list)
        {
            if(fleet.HasAttackerShips())
                return fleet;
        }

        return null;
    }

    /// <summary>
    /// Picks a node to highlight at the given star, ignoring the home planet, and returns its
    /// visual data from the galaxy manager, or null.
    /// </summary>
    VisualNodeData FindSecondPlanetToFocus(Star overStar)
    {
        Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
        if (homeCiv.homePlanet == null)
        {
            if (Reporter.LogWarning("GuidedTutorial: There is no home planet?!")) { return null; }
        }

        NavigationNode found = null;
        VisualNodeData sphere = null;

        // Walks the star's children. A Planet ends the walk at once; a Warpgate is remembered but
        // the walk goes on, so a later planet replaces it, and with only gates the last gate wins.
        // Example: [Home, GateA, GateB, PlanetX] gives PlanetX, and [Home, GateA, GateB] gives
        // GateB.
        foreach (NavigationNode node in overStar.Childs)
        {
            if (node.ID == homeCiv.homePlanet.ID)
                continue;
            
            if(node is Planet || node is Warpgate)
            {
                found = node;
                if (found != null && found is Planet)
                {
                    break;
                }
            }
        }

        // With no planet or gate besides the home planet, the result stays null.
        if (found != null)
        {
            StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
            sphere = stage.galaxyManager.Get<VisualNodeData>(found.ID);
        }

        return sphere;
    }

    /// <summary>
    /// Visual data for the home planet node, highlighted in S52_B.
    /// </summary>
    VisualNodeData FindHomePlanetToFocus()
    {
        Civilization homeCiv = Backend.Core.Client.GetLocalPlayerCivilization();
        if (homeCiv.homePlanet == null)
        {
            if (Reporter.LogWarning("GuidedTutorial: There is no home planet?!")) { return null; }
        }

        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        VisualNodeData sphere = stage.galaxyManager.Get<VisualNodeData>(homeCiv.homePlanet.ID);

        return sphere;
    }

    /// <summary>
    /// Clean data of previous tutorial step.
    /// </summary>
    /// <param name="nextStep"></param>
    void CloseTutorialStep(MessageGuidedTutorial.Step nextStep, bool exitTutorial = false)
    {
        // Picks its branch from the tutorialStep field, which still holds the outgoing step
        // because SetupTutorialStep calls this before assigning; the first parameter receives that
        // same value. Each branch schedules end-of-frame removal of the observer on the matching
        // sink. Branches joined with exitTutorial belong to steps whose observer serves later
        // steps: during normal play they remove nothing, and the last step of the run removes it.
        if (tutorialStep == MessageGuidedTutorial.Step.S01_CloseAdvisor)
        {
            // Removal is deferred by a coroutine to the end of the frame. When the close was
            // triggered from OnMessage, the observer therefore stays registered until that
            // dispatch has returned.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnTutorialClosed>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S02_SelectFleet)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageShowFleetSplitting>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S03_FocusCameraOnStar)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageCameraFocuser>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S04_MoveShip)
        {
            // S04 registered on the main sink, so it is removed from the main sink, while S05
            // below uses the late sink.
            StartCoroutine(DelayedUnregisterMessageObserver<MessageOnFleetReaching>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S05_MovingShip)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetReaching>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S06_ColonizeFleetAction)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetAltered>());
        }
        else if(tutorialStep == MessageGuidedTutorial.Step.S07_ColonizationCinematic && exitTutorial)
        { 
            // S07 to S14 share the planet-view observer. Only exit removes it here, and S15's
            // close removes it during normal play.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S08_GoToSelectProductionScreen && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S09_ChooseNextProduction && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S10_ProductionScreenDone && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S11_GoToNextColony && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S12_ReachedNextColony && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S13_GoToSelectProductionScreen2 && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S14_ChooseNextProduction2 && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S15_ProductionScreenDone2)
        {
            // End of the S07 run: removal happens whether or not the tutorial is exiting.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S16_MoveCitizen)
        {
            // S16 registered on the backend client, so the client variant of the delayed removal
            // is used.
            StartCoroutine(DelayedUnregisterClientMessageObserver<Galaxy.MessageOnColonyEconomyChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S17_ExitPlanetView)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S18_GoToResearchScreen)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S19_SelectField)
        { 
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageResearchTechChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S20_ResearchSelectionDone)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S21_GoToNextTurn && exitTutorial)
        {
            // Exit-only. During normal play, S22's close below removes this main-sink observer.
            StartCoroutine(DelayedUnregisterMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S22_WaitForNextTurn)
        {
            StartCoroutine(DelayedUnregisterMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S23_SelectFleet2)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageShowFleetSplitting>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S24_SelectShip2)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageSelectedShipsChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S25_FocusCameraOnStar2)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageCameraFocuser>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S26_AssignShipMovement)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetReaching>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S27_SelectFleet3)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageShowFleetSplitting>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S27_B_FocusCameraOnStar)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageCameraFocuser>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S29_AssignShipMovement3)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetReaching>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S30_FinishCurrentTurn && exitTutorial)
        {
            // Exit-only. During normal play, S31's close removes this late-sink observer; the same
            // pattern holds for S50_A, S51_B, S55_A and S62_C.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S31_WaitForNextTurn)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S35_MovePendingFleets)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetMoved>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S40_A_SelectEmpireManagement && exitTutorial)
        {
            // S40_A to S45_B share the UI-state observer registered at S40_A, so each of them
            // removes it only on exit.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S40_B_CloseEmpireManagement && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S41_A_SelectResearchManagement && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S41_E_CloseResearchScreen && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S43_A_SelectEspionageScreen && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S43_B_CloseEspionageScreen && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S45_A_SelectFleetsManagement && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S45_B_CloseFleetsManagement && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S47_A_SelectPathToVictory)
        {
            // Removes the UI-state observer registered at S40_A, which S47_A used without
            // registering its own.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S47_B_GotoTimelineScreen)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageTimelineScreenToggle>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S47_C_ClosePathToVictory)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S50_A_FinishCurrentTurn && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S50_B_WaitForNextTurn)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S51_A_MovePendingFleets)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetReaching>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S51_B_FinishCurrentTurn && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S51_C_WaitForNextTurn)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S52_A_FocusCameraOnHomePlanet)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageCameraFocuser>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S52_B_EnterHomePlanetColony)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S52_C_BuyFrigate)
        {
            // S52_C registered on the backend client, so the client variant is used.
            StartCoroutine(DelayedUnregisterClientMessageObserver<Backend.MessageOnColonyProductionQueueChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S52_D_ExitPlanetView)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S53_A_SelectFleet)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageShowFleetSplitting>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S53_B_AssignShipMovement)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetReaching>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S55_A_FinishCurrentTurn && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S55_B_WaitForNextTurn)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_A_WaitForPirates)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageDelayedShowTutorial>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_B_SelectViewFleet)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageShowFleetSplitting>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_C_AdvisorNeedFrigateOk)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnTutorialClosed>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_D_FocusCameraOnFrigate)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageCameraFocuser>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_E_SelectFrigate)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageShowFleetSplitting>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_F_MoveFrigateToWargate)
        {
            // S60_F registered on the main sink, while S60_G below registers on the late sink.
            StartCoroutine(DelayedUnregisterMessageObserver<MessageOnFleetReaching>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_G_MovingFrigate)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetReaching>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S60_H_GuardFleetAction)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_A_GotoChooseProduction && exitTutorial)
        {
            // S61_A to S61_D share the planet-view observer, and S61_E's close removes it during
            // normal play.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_B_GoToSelectProductionScreen && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_C_ChooseNextProduction && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_D_ProductionScreenDone && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S61_E_ExitPlanetView)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessagePlanetViewChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S62_A_SelectFleet)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageShowFleetSplitting>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S62_B_AutoExploreFleetAction)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S62_C_FinishCurrentTurn && exitTutorial)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S62_D_WaitForNextTurn)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S63_A_SelectFleet)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageShowFleetSplitting>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S63_B_AutoExploreFleetAction)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnFleetStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S63_C_FinishCurrentTurn)
        {
            // Removed without the exit condition, so S63_C's server-status observer ends with the
            // step.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageServerStatusChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S70_A_WaitForCombat)
        {
            // S70_A's combat observer is on the main sink; S72_C's is on the late sink and is
            // removed at the end of this chain.
            StartCoroutine(DelayedUnregisterMessageObserver<MessageOnCombat>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S70_B_GoToTacticalCombat)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S70_C_EnteredOnTactical)
        {
            // The tactical steps' observers live on the main sink and are removed from it.
            StartCoroutine(DelayedUnregisterMessageObserver<MessageTacticalIntroFinished>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S70_D_WaitForTacticalStarts)
        {
            StartCoroutine(DelayedUnregisterMessageObserver<MessageTacticalCameraTransitionEnded>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S71_A_SelectFrigate)
        {
            StartCoroutine(DelayedUnregisterMessageObserver<MessageTacticalShipSelected>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S71_B_PressPlay)
        {
            StartCoroutine(DelayedUnregisterMessageObserver<MessageTacticalSpeedChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S72_A_WaitCombatFinished)
        {
            StartCoroutine(DelayedUnregisterMessageObserver<MessageTacticalResolutionShown>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S72_B_ExitTactical)
        {
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageUIStateChanged>());
        }
        else if (tutorialStep == MessageGuidedTutorial.Step.S72_C_TacticalResolutionDone)
        {
            // Last close branch. S80 and S00 have none, so finishing adds no further removals.
            StartCoroutine(DelayedUnregisterLateMessageObserver<MessageOnCombat>());
        }
    }

    /// <summary>
    /// Unregisters T from hg.MsgSink after WaitForEndOfFrame. StartCoroutine runs the body only up
    /// to that first yield, so nothing is removed during the call that started it.
    /// </summary>
    private IEnumerator DelayedUnregisterMessageObserver<T>() where T : Message
    {
        yield return new WaitForEndOfFrame();
        hg.MsgSink.UnregisterObserver<T>(this);
    }

    /// <summary>
    /// Late-sink variant, used by most close branches.
    /// </summary>
    private IEnumerator DelayedUnregisterLateMessageObserver<T>() where T : Message
    {
        yield return new WaitForEndOfFrame();
        hg.LateMsgSink.UnregisterObserver<T>(this);
    }

    /// <summary>
    /// Client variant for observers registered through Client.RegisterMessageObserver, which S16
    /// and S52_C use.
    /// </summary>
    private IEnumerator DelayedUnregisterClientMessageObserver<T>() where T : Message
    {
        yield return new WaitForEndOfFrame();
        Backend.Core.Client.Get().UnregisterMessageObserver<T>(this);
    }

    /// <summary>
    /// Defers one advance to the end of the frame, for the advisor-closed and fleet-splitting
    /// branches. Each started coroutine advances once when it resumes.
    /// </summary>
    private IEnumerator DelayedAdvanceTutorial()
    {
        yield return new WaitForEndOfFrame();
        AdvanceTutorialStep();
    }

    /// <summary>
    /// Sends the tutorial telemetry when the flag copied at Start is still set and
    /// Telemetry.UseTelemetry() reports true. The flag is cleared before the send, so the quit,
    /// close and finish paths cannot send twice. Both timestamps are DateTime ticks, and the
    /// completion one stays zero unless DoFinishGuidedTutorial has run.
    /// </summary>
    void RegistryTelemetryEvent()
    {
        if (registryTelemetryEvent && Telemetry.UseTelemetry())
        {
            registryTelemetryEvent = false;
            Telemetry.Instance.RegistryClientPlayTutorialTelemetryEvent(Backend.Core.Client.GetUniverse(), onTutorialStartTimeStamp,onTutorialCompleteTimeStamp);
        }
    }
}
