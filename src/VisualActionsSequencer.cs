/*
 * Shows server feedback to the player one step at a time. Incoming messages arrive through
 * OnMessage: some are handled or forwarded at once, and queueable ones are pushed onto a
 * ClientFeedbackQueue or held in delayedMessageQueue. LateUpdate drains that queue in parallel
 * chunks while the galaxy view is current and no planet state is pushed.
 * ProcessSingleQueueableMessage starts each visual and records it in listProcessingMessages under
 * a PROCESSED_ID constant or a fleet ID. Later close, animation-end or camera-transition messages
 * release each entry through NotifyAnimationEnded, which dispatches it to the late sink. Start
 * must run before any message arrives, and GameInitialized must run before fleet messages are
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Fleets;
using Backend.Core;
using Backend.Galaxy;
using GameCore.Utils;
using Backend;
using UnityEngine;
using Backend.Civilizations;
using Backend.Notifications;

/// <summary>
/// Active counterpart of the ClientFeedbackQueue.
/// This object takes messages from that queue, and visually shows them to the player.
/// Each step has its requirements that have to be fulfilled before the task is completed.
/// As it is possible to stall the queue by having a blocking step being executed, it's generally
/// advised to use non-blocking steps wherever possible.
/// </summary>
public class VisualActionsSequencer : MonoBehaviour, IMessageReceiver
{
    //QUEUE PROCESSED IDS
    public const int PROCESSED_ID_COMBAT                   = -1;
    /// <summary>
    /// Like COMBAT above, each id in this list is a distinct negative constant that keys
    /// listProcessingMessages. MessageOnFleetChanged entries share the same dictionary, keyed by
    /// their FocusedFleetID instead of by one of these constants.
    /// </summary>
    public const int PROCESSED_ID_GNN                      = -2;
    public const int PROCESSED_ID_GREETINGS                = -3;
    public const int PROCESSED_ID_ADVISOR                  = -4;
    public const int PROCESSED_ID_AUDIENCE                 = -5;
    public const int PROCESSED_ID_VICTORY                  = -6;
    public const int PROCESSED_ID_GAME_ENDED               = -7;
    public const int PROCESSED_ID_MESSAGE_POPUP            = -8;
    public const int PROCESSED_ID_CIVILIZATION_DEAD        = -9;
    public const int PROCESSED_ID_TACTICAL                 = -10;
    public const int PROCESSED_ID_COLONIZATION             = -11;
    public const int PROCESSED_ID_GUARDIAN                 = -12;
    public const int PROCESSED_ID_CAMERA_FOCUS             = -13;
    public const int PROCESSED_ID_SHIP_BLUEPRINT           = -14;
    public const int PROCESSED_ID_GALACTIC_COUNCIL         = -15;
    public const int PROCESSED_ID_PLANET_VIEW              = -16;
    public const int PROCESSED_ID_INDEPENDENT_PLANET       = -17;
    public const int PROCESSED_ID_MOVEMENT_FINISHED        = -18;
    public const int PROCESSED_ID_MISSION_FOILED           = -19;
    public const int PROCESSED_ID_CONTACT_BLING            = -20;
    public const int PROCESSED_ID_PLANET_DESTROYED         = -21;
    public const int PROCESSED_ID_CINEMATIC_VICTORY        = -22;
    public const int PROCESSED_ID_MISSION_VICTIM           = -23;
    public const int PROCESSED_ID_LEADER_POPUP             = -24;
    public const int PROCESSED_ID_LEADERS                  = -25;
    public const int PROCESSED_ID_ANTARAN_SPAWN_PORTAL     = -26;
    public const int PROCESSED_ID_ANTARAN_INTERDIMENSIONAL_PORTAL = -27;

    /// <summary>
    /// Taken from the galaxy stage in GameInitialized; fleet selection and fleet-changed steps
    /// dereference it, so they need that call to have happened first.
    /// </summary>
    private VisualFleetsManager fleetsManager;
    /// <summary>
    /// Created in Start; every path that reads Count, pushes or inserts relies on it existing, so
    /// messages must not arrive before Start.
    /// </summary>
    private ClientFeedbackQueue visualFeedbackQueue;

    // AI Advanced Visual Queue
    private bool runningVisualTurnProcessing = false;
    /// <summary>
    /// Camera target position and zoom captured by SaveCameraPosition before the first on-turn
    /// focus jump, restored when the turn completes.
    /// </summary>
    private Vector3 lastSafeUserCameraPos = Vector3.zero;
    private float lastSafeUserCameraZoom = 0.0f;
    /// <summary>
    /// Set by SaveCameraPosition so only the first focus of a turn captures the camera, and cleared
    /// when the restoring focuser is pushed on TurnComplete.
    /// </summary>
    private bool restoreCameraToSourcePos = false;

    // Messages that are not shown in the current turn but postponed until next turn
    public List<MessageQueueable> delayedMessageQueue = new List<MessageQueueable>();

    /// <summary>
    /// Toggled from the inspector; Update pushes or pops the tracking screen whenever this differs
    /// from showingDebugTrackingScreen.
    /// </summary>
    public bool debugShowTrackingScreen = false;
	public bool debugClearAtEachTurn = true;
    public bool debugShowLog = true;
    public bool debugStopAtEachChunk = false;

	/// <summary>
	/// Hooks that are each checked against null before being invoked, so any of them may be left
	/// unassigned.
	/// </summary>
	public delegate void OnEvent();
	public OnEvent EventOnDebugMessageListChanged;
	public OnEvent EventOnMessageListened;
	public OnEvent EventOnMessageRunStarted;
	public OnEvent EventOnMessageRunEnded;
	public OnEvent EventOnMessageQueueEmpty;

    // Stores which messages are currently running.
    // '.Key' identifies a Message to be running, .Value is a MessageQueueable with the context for the showed effect.
    // '.Value' is usefull to populate an array of text references
    private Dictionary<int, MessageQueueable> listProcessingMessages = new Dictionary<int, MessageQueueable>();

    /// <summary>
    /// Mirrors whether Update has pushed the debug tracking state, so the push and pop each happen
    /// once per toggle.
    /// </summary>
    private bool showingDebugTrackingScreen = false;
    
    /// ******************* BOOTSTRAP SEQUENCE ********************

    public void Awake()
    {
    }

    /// <summary>
    /// Creates the queue before registering, because OnMessage may push into it as soon as the
    /// client delivers a message.
    /// </summary>
    public void Start()
    {
        visualFeedbackQueue = new ClientFeedbackQueue();

        // Queueable messages, screen-close notices and fleet animation ends are the three
        // registered types; every other branch in OnMessage only fires for subclasses of these.
        Client.Get().RegisterMessageObserver<MessageQueueable>(this);
        Client.Get().RegisterMessageObserver<MessageOnScreenClosed>(this);
        Client.Get().RegisterMessageObserver<MessageFleetAnimEnded>(this);
    }

    /// <summary>
    /// Caches the galaxy view's fleet manager; if the galaxy stage is not available yet the field
    /// stays null.
    /// </summary>
    public void GameInitialized()
    {
        if (GameStage.Ref.GetStage<StageGalaxyView>() != null)
        {
            fleetsManager = GameStage.Ref.GetStage<StageGalaxyView>().fleetsManager;
        }
    }

    /// ******************* LATE UPDATE SEQUENCE ***********************

    public void LateUpdate()
    {
        // Processing pauses outside the galaxy view or while a planet state is on the UI stack;
        // queued messages simply wait for a later frame.
        bool isInPlayMode = GameStage.Ref.CurrentStage is StageGalaxyView;
        bool isPlanetStatePushed = UIManager.Get().GetState<UIStatePlanet>() != null;

        // chunkIsProcessed is never set to true, so the do/while condition is false after the
        // first pass and at most one chunk is taken per LateUpdate.
        bool chunkIsProcessed = false;
        bool thereAreMessagesToProcessInCurrentChunk = false;
        bool proccessedAtLeastOneMessage = false;
        do
        {
            // there are pending messages?
            thereAreMessagesToProcessInCurrentChunk = visualFeedbackQueue.Count > 0 && isInPlayMode && !isPlanetStatePushed;

            // When ProcessQueueableMessages returns false (a blocking message is running or the
            // chunk is empty) nothing is started this frame.
            if (thereAreMessagesToProcessInCurrentChunk)
            {
                // process the current chunk
                proccessedAtLeastOneMessage = ProcessQueueableMessages();
            }
        }
        while (chunkIsProcessed && (thereAreMessagesToProcessInCurrentChunk && proccessedAtLeastOneMessage));

        // Fires every frame while both the queue and the running set are empty, not just once when
        // they become empty.
        if (!HasPendingMessages() && EventOnMessageQueueEmpty != null)
        {
            // notify that the message sequence is empty now
            EventOnMessageQueueEmpty();
        }
    }

    /// <summary>
    /// Releases a movement-finished entry only when it is the single message still running, e.g.
    /// with one entry keyed PROCESSED_ID_MOVEMENT_FINISHED it calls NotifyAnimationEnded(-18); with
    /// two running entries nothing happens.
    /// </summary>
    private void CheckMovementEnd()
    {
        if (listProcessingMessages.Values.Count == 1)
        {
            int messageKey = listProcessingMessages.First().Key;

            // The as-cast yields null for any other message type, so a lone running combat or
            // camera entry is left untouched.
            var movementFinishedMessage = listProcessingMessages[messageKey] as MessageServerMovementFinished;
            if (movementFinishedMessage != null)
            {
                NotifyAnimationEnded(messageKey);
            }
        }
    }

    /// <summary>
    /// True while anything is queued or still tracked as running; delayedMessageQueue is not
    /// counted.
    /// </summary>
    public bool HasPendingMessages()
    {
        return visualFeedbackQueue.Count > 0 || IsProcessingMessages();
    }

    public bool IsProcessingMessages()
    {
        // Guards against the null that OnDestroy assigns, reporting no running messages after
        // teardown.
        return listProcessingMessages != null ? listProcessingMessages.Count > 0 : false;
    }

    /// <summary>
    /// Linear scan of running entries; returns true as soon as one is marked blocking.
    /// </summary>
    public bool IsProcessingBlockingMessages()
    {
        foreach (KeyValuePair<int, MessageQueueable> item in listProcessingMessages)
        {
            if (item.Value.blocking)
            {
                return true;
            }
        }

        return false;
    }

	/// <summary>
	/// Workaround for existing bug. 
	/// Passing a turn while the camera is animating locks the sequencer.
	/// When server status at idle, clear all movement messages.
	/// </summary>
	public void ForceClearAllPendingMessages()
	{
		// Only the waiting queue is emptied; entries already in listProcessingMessages and in
		// delayedMessageQueue are kept.
		visualFeedbackQueue.Clear ();
	}

    /// ******************* ON MESSAGE SEQUENCE ***********************
    
    public void OnMessage(Message message)
    {
        // useful for unit tests, this event notify the test system that a message was received here
        if( EventOnMessageListened != null )
        {
            // Invoked for every incoming message before any filtering or early return.
            EventOnMessageListened();
        }

        if (message.IsType<MessageQueueable>())
        {
            // Runs before the type branches below, so any focuser or galaxy event it inserts is
            // already in the queue when this same message is pushed further down.
            this.AIAdvancedCameraFocusCheck(message as MessageQueueable);
        }

        /// ********* COMBAT
        if (message.IsType<MessageOnCombat>())
        {
            // Combat messages that reach one of the returns in this block never get to the
            // queueable branch further down, so they are not queued.
            MessageOnCombat msg = (MessageOnCombat)message;
            bool ignoreCombatMessage = false;

            if (msg.IsClientRelevant())
            {
                if (ignoreCombatMessage)
                {
                    return;
                }

                // A post-combat colony attack started by the local civilization is dropped here
                // and never queued.
                if (!msg.isPreCombat
                    && msg.combatType == MessageCombatType.AttackColony
                    && msg.attacker.civilizationID == Client.GetLocalCivilizationID())
                {
                    return;
                }

                // Branch for a combat screen that is already showing: the new combat is routed
                // straight into it when possible instead of waiting in the queue.
                if (UIManager.Get().GetCurrentState().ContainsSWF<SWFCombat>())
                {
                    SWFCombat swfCombat = UIManager.Get().GetCurrentState().GetSWF<SWFCombat>();
                    bool attackerIsPlayer = msg.attacker.civilizationID == Client.GetUniverse().GetLocalPlayerCivilization().ID;
                    bool isFleetAttack = msg.combatType == MessageCombatType.AttackFleet;
                    bool shownIsPreCombat = swfCombat.combatResult.isPreCombat;
                    bool shownAttackerIsPlayer = swfCombat.combatResult.attacker.civilizationID == Client.GetLocalCivilizationID();
                    // An invalidated combat is forwarded only if the shown screen has the player
                    // as attacker and the message's attacker is also the local civilization; in
                    // every case it stops here.
                    if (msg.combatType == MessageCombatType.InvalidatedCombat)
                    {
                        if (swfCombat.IsPlayerAttacker &&
                            msg.attacker.civilizationID == Client.GetLocalCivilizationID())
                        {
                            UIManager.Get().DispatchMessage<UIStateCombat>(msg);
                        }
                        return;
                    }

                    // the player's pre-combat screen is closed when the combat of another attacker arrives
                    if (!attackerIsPlayer && !msg.isPreCombat && shownIsPreCombat && shownAttackerIsPlayer)
                    {
                        swfCombat.OnBackClick();
                    }

                    // In single player the combat state decides through CanProcessCombat; in
                    // multiplayer only the player's own post-precombat fleet attacks are
                    // dispatched directly. Anything not dispatched falls through and is queued.
                    if (Client.Get().IsSinglePlayer())
                    {
                        if (UIManager.Get().GetState<UIStateCombat>().CanProcessCombat(msg))
                        {
                            UIManager.Get().DispatchMessage<UIStateCombat>(msg);
                            return;
                        }
                    }
                    else if (attackerIsPlayer && !msg.isPreCombat && isFleetAttack)
                    {
                        UIManager.Get().DispatchMessage<UIStateCombat>(msg);
                        return;
                    }
                }
                else
                {
                    // With no combat screen showing, invalidated combats are discarded without
                    // being queued.
                    if (msg.combatType == MessageCombatType.InvalidatedCombat)
                    {
                        return;
                    }

                    // Leave the planet view of the attacked planet
                    while (true)
                    {
                        UIStatePlanet planetState = UIManager.Get().GetCurrentState() as UIStatePlanet;
                        if (planetState != null && msg.targetNavNode == planetState.currentPlanet.ID)
                        {
                            planetState.OnEscape();
                        }
                        else
                        {
                            break;
                        }
                    }

                    // DRAW ATTACK LINES FX
                    bool attackerIsPlayer = msg.attacker.civilizationID == Client.GetUniverse().GetLocalPlayerCivilization().ID;
                    // Attacks by other civilizations get a camera focuser on the target node
                    // inserted ahead of the combat, so the camera moves there before the combat is
                    // shown.
                    if (!attackerIsPlayer)
                    {
                        NavigationNode targetObject = Client.GetUniverse().GetObject(msg.targetNavNode) as NavigationNode;

                        visualFeedbackQueue.InsertBeforeOwnTargets(new MessageCameraFocuser(targetObject, msg.targets));
                    }
                }
            }
        }

        else if (message.IsType<MessagePlayerVictorius>() && GameStage.Ref.CurrentStage is StageGalacticCouncilView)
        {
            // While the galactic council view is current, victory messages go to that stage and
            // skip the queue.
            GameStage.Ref.CurrentStage.OnMessage(message);
            return;
        }
        else if (message.IsType<MessageOnTacticalCombat>())
        {
            var msg = message as MessageOnTacticalCombat;

            // In the tactical debug view a real battle launches the tactical stage and returns, so
            // it is not queued; simulated battles are ignored in both branches.
            if (GameStage.Ref.CurrentStage is StageTacticalDebugView && !msg.isSimulatedBattle)
			{
                // Dictionary.Add throws if PROCESSED_ID_TACTICAL is already running, so a second
                // tactical combat must wait until the first view closes.
                listProcessingMessages.Add(PROCESSED_ID_TACTICAL, msg);

				GameStage.Ref.SetCurrent<StageTacticalView>();

				var tcView = GameStage.Ref.GetStage<StageTacticalView>();
				Debug.Assert(tcView != null, "tacticalView scriptable failed to initialized");
                tcView.Launch();
                return;
            }
            else if ( msg.IsClientRelevant() && !msg.isSimulatedBattle )
            {
                // Outside the debug view the tactical stage is launched immediately and the
                // message then continues to the queueable check below.
                listProcessingMessages.Add(PROCESSED_ID_TACTICAL, msg);

				GameStage.Ref.SetCurrent<StageTacticalView>();

				var tcView = GameStage.Ref.GetStage<StageTacticalView>();
				Debug.Assert(tcView != null, "tacticalView scriptable failed to initialized");
                tcView.Launch();
            }
        }
        else if (message.IsType<MessageAudienceFrontend>())
        {
            var msgFrontEnd = message as MessageAudienceFrontend;
            // Audience messages are only collected by the audience stage here; the stage is
            // launched later when the queued copy is processed.
            if( msgFrontEnd.IsClientRelevant() && !Client.GetLocalPlayer().automaticPlay )
            {
                // Get the latest message without processing yet
                GameStage.Ref.GetStage<StageAudienceView>().AddMessage(msgFrontEnd);
            }
        }
        else if (message.IsType<MessageGNNEvent>())
        {
            // With the gameplay setting disable_gnn on, GNN messages are dropped before reaching
            // the queue.
            if (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("disable_gnn", false))
                return;

            MessageGNNEvent msgGNNEvent = message as MessageGNNEvent;
            if (msgGNNEvent.IsClientRelevant() && !Client.GetLocalPlayer().automaticPlay)
            {
                // The GNN stage accumulates events; the queued GNN message later launches the
                // stage only if this count is above zero.
                GameStage.Ref.GetStage<StageGNNView>().AddMessage(msgGNNEvent);
            }
        }

        /// ********* QUEUEABLE MESSAGES
        if (message.IsType<MessageQueueable>())
        {
            var queueableMessage = message as MessageQueueable;

            if (queueableMessage.IsClientRelevant())
            {
                // Mission Debriefing Message
                if (queueableMessage is MessageMissionDebriefing)
                {
                    MessageMissionDebriefing missionDebriefingMsg = message as MessageMissionDebriefing;
                    // Looks only at debriefings still waiting in delayedMessageQueue; ones already
                    // pushed to the visual queue are not checked.
                    List<MessageMissionDebriefing> delayedDebriefings = delayedMessageQueue.Where(debriefing => debriefing is MessageMissionDebriefing).Select(debriefing => debriefing as MessageMissionDebriefing).ToList();
                    MessageMissionDebriefing delayedDebriefing = delayedDebriefings.Find(debriefing => debriefing.GetSpyID() == missionDebriefingMsg.GetSpyID());

                    // For the same spy, a delayed Success debrief is removed and the new one
                    // continues to be queued; any other delayed outcome keeps the old one and the
                    // new one is discarded.
                    if (delayedDebriefing != null && delayedDebriefing.GetSpyID() == missionDebriefingMsg.GetSpyID())
                    {
                        if (delayedDebriefing.outcome == MessageMissionDebriefing.MissionOutcome.Success)
                        {
                            // Overwrite the queued message it a agent victory debrief is detected
                            delayedMessageQueue.Remove(delayedDebriefing);
                        }
                        else
                        {
                            // Discard the victory debrief if mission is defeat
                            return;
                        }
                    }
                }

				// Postpone messages that should only be shown on the player's turn
				if (runningVisualTurnProcessing && queueableMessage.showOnlyWhenPlayerTurn)
				{
					delayedMessageQueue.Add(queueableMessage);
                }
				else
				{
					visualFeedbackQueue.Push(queueableMessage);
				}
            }
        }

        /// ********* ANIMATION/MESSAGE ENDED

        else if (message.IsType<MessageOnScreenClosed>())
        {
            // Maps each closed screen's identifier to the PROCESSED_ID it was started under,
            // releasing that entry so the queue can continue.
            var msg = message as MessageOnScreenClosed;
            if (msg.identifier == StageGNNView.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_GNN);
            }
            else if (msg.identifier == UIStateCombat.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_COMBAT);
            }
            else if (msg.identifier == StageDiplomacyView.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_GREETINGS);
            }
            else if (msg.identifier == StageAudienceView.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_AUDIENCE);
            }
            else if (msg.identifier == UIStatePopup.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_MESSAGE_POPUP);
            }
            else if (msg.identifier == StageTacticalView.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_TACTICAL);
            }
            else if (msg.identifier == StageColonizationView.Identifier)
            {
                 NotifyAnimationEnded(PROCESSED_ID_COLONIZATION);
            }
            else if (msg.identifier == StageGuardianView.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_GUARDIAN);
            }
            else if (msg.identifier == UIStateShipUpgradePopup.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_SHIP_BLUEPRINT);
            }
            else if (msg.identifier == StageGalacticCouncilView.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_GALACTIC_COUNCIL);
            }
            else if (msg.identifier == UIStatePlanet.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_PLANET_VIEW);
            }
            else if (msg.identifier == UIStateIndependentPlanet.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_INDEPENDENT_PLANET);
                // Clears the galaxy view's pending independent planet once its screen closes.
                GameStage.Ref.GetStage<StageGalaxyView>().queuedIndependentPlanet = null;
            }
            else if (msg.identifier == UIStateEndGamePopup.Identifier)
            {
                // Pops back to EmptyStateForever, the state pushed when the local civilization was
                // destroyed, before releasing the game-ended entry.
                UIManager.Get().PopState("EmptyStateForever", true);
                NotifyAnimationEnded(PROCESSED_ID_GAME_ENDED);
            }
            else if(msg.identifier == StageStellarConverterView.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_PLANET_DESTROYED);
            }
            else if (msg.identifier == StageCinematicVictoryView.Identifier)
            {
                NotifyAnimationEnded(PROCESSED_ID_CINEMATIC_VICTORY);
            }

            // Runs for every screen-close message, whether or not an identifier matched.
            UIManager.Get().DispatchMessage<SWFEmpireBottomBar>(new Message("RefreshNotifications"));
        }

        else if (message.IsType<MessageFleetAnimEnded>())
        {
            var msg = message as MessageFleetAnimEnded;
            // Fleet-changed entries are keyed by FocusedFleetID, so the animation end must carry
            // the same ID to release the matching entry.
            int fleetId = msg.fleetChangedMsg.FocusedFleetID;

            if(!listProcessingMessages.ContainsKey(fleetId))
            {
                // Releasing twice or releasing an unknown fleet only logs a warning; nothing else
                // changes.
                Debug.LogWarning("fleetLocked not belong to already locked messages. maybe was already unlocked?");
            }
            else
            {
                NotifyAnimationEnded(fleetId);
            }
        } 
        else if (message.IsType<MessageCameraTransitionEnded>())
        {
            // Releases the focuser started in ProcessSingleQueueableMessage, which passed this
            // sequencer to StartTransitionTo.
            NotifyAnimationEnded( PROCESSED_ID_CAMERA_FOCUS );
        }
    }

    /// <summary>
    /// Dictionary.Add throws if the id is already running, so each id tracks at most one message at
    /// a time.
    /// </summary>
    public void NotifyAnimationStarted(int id, MessageQueueable msg)
    {
        listProcessingMessages.Add(id, msg);
    }

    /// <summary>
    /// Only a tracked id is removed and dispatched to the late sink, so calling it twice dispatches
    /// once; the empty-queue event is checked either way.
    /// </summary>
    public void NotifyAnimationEnded(int id)
    {
        if (listProcessingMessages.ContainsKey(id))
        {
            // The stored message is read before removal because it is the one handed to
            // LateMsgSink.
            MessageQueueable lateMessageToProcess = listProcessingMessages[id];
            listProcessingMessages.Remove(id);

            VelnotoGame.Get().LateMsgSink.Dispatch(lateMessageToProcess);

            // is already run
            if(EventOnMessageRunEnded != null)
            {
                EventOnMessageRunEnded();
            }
        }
        
        if(!HasPendingMessages() && EventOnMessageQueueEmpty != null )
        {
            EventOnMessageQueueEmpty();
        }
    }

    /// ****************** AI TURN ADVANCED ANIMATION *****************************

    private void SaveCameraPosition()
    {
        // Only the first focus of a turn records the position, so later focuses cannot overwrite
        // the player's original view.
        if (restoreCameraToSourcePos)
        {
            // Already saved, no reset needed
            return;
        }
        restoreCameraToSourcePos = true;

        var galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
        // Stores the camera controller's target position and zoom in galaxy world units; the
        // restore path divides by scaleGalaxy before reusing it.
        lastSafeUserCameraPos = galaxyStage.galaxyCameraController.GetCamTargetPos();
        lastSafeUserCameraZoom = galaxyStage.galaxyCameraController.GetCamTargetZoom();
    }

    private void AIAdvancedCameraFocusCheck(MessageQueueable message)
    {
        // Active only between OnTurnChangeRequested and the processing of TurnComplete, so
        // messages arriving during the player's own turn move no camera.
        if (!runningVisualTurnProcessing)
            return;

        var mainPlayerCiv = Client.GetUniverse().GetLocalPlayerCivilization();

        // The DisableOnTurnCameraFocus setting also blocks saving and restoring, because this
        // check runs before every branch below.
        if (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("DisableOnTurnCameraFocus", false))
            return;

        /// ********* COMBAT
        if (message.IsType<MessageOnCombat>())
        {
            MessageOnCombat msg = (MessageOnCombat)message;

            NavigationNode targetObject = Client.GetUniverse().GetObject(msg.targetNavNode) as NavigationNode;
            // Reads the local civilization's bit in the combat's visibility set by its index.
            bool isCombatVisible = msg.visibility.Get(mainPlayerCiv.index);
            bool isArmedCiv = (msg.AttackerCivilization is MajorCivilization);
            bool InvadingCiv = (msg.DefenderCivilization is MajorCivilization
                                || msg.DefenderCivilization is IndependentCivilization
                                || msg.DefenderCivilization is OrionCivilization
                                || msg.DefenderCivilization is MonsterCivilization
                               );

            // Visible combats by a major civilization against a major, independent, Orion or
            // monster defender get a camera focus on the target node.
            if (isCombatVisible && isArmedCiv && InvadingCiv)
            {
                SaveCameraPosition();
                visualFeedbackQueue.InsertBeforeOwnTargets(new MessageCameraFocuser(targetObject, message.targets));
            }

            // VISUAL QUEUE: only show the combat in the visual queue if party knows the combat and defender is not the player
            if (isCombatVisible && isArmedCiv && InvadingCiv && (msg.AttackerCivilization != Client.GetLocalPlayerCivilization()
                                                                && msg.DefenderCivilization != mainPlayerCiv))
            {
                visualFeedbackQueue.InsertBeforeOwnTargets(new MessageOnGalaxyEvent(msg));
            }
        }

        /// ********* COLONIZATION
        else if (message.IsType<MessageOnPlanetColonized>())
        {
            var msgColinization = message as MessageOnPlanetColonized;
            // The camera is moved to every visible colonization, including the player's own, but
            // the galaxy event effect is skipped for the player's colonies.
            if (msgColinization.IsVisibleBy(mainPlayerCiv))
            {
                // Don't show the colonization for the player
                if (msgColinization.owner != Client.GetLocalPlayerCivilization())
                {
                    visualFeedbackQueue.InsertBeforeOwnTargets(new MessageOnGalaxyEvent(MessageOnGalaxyEvent.EventType.Colonization, msgColinization.PlanetChanged.ID, msgColinization.owner.race.color));
                }

                SaveCameraPosition();
                visualFeedbackQueue.InsertBeforeOwnTargets(new MessageCameraFocuser(msgColinization.PlanetChanged, message.targets));
            }
        }
        else if (message.IsType<MessageOnSupernovaStar>())
        {
            var msgSupernova = message as MessageOnSupernovaStar;
            // Focuses on the star only while the supernova is not yet ended.
            if (!msgSupernova.IsEnded())
            {
                SaveCameraPosition();
                visualFeedbackQueue.InsertBeforeOwnTargets(new MessageCameraFocuser(msgSupernova.RelatedStar, message.targets));
            }
        }

        /// ********* CAMERA RESET
        else if (message.IsType<MessageServerStatusChanged>() && restoreCameraToSourcePos)
        {
            // Only reached once a position was saved this turn, because the branch requires
            // restoreCameraToSourcePos.
            MessageServerStatusChanged msg = message.Cast<MessageServerStatusChanged>();

            // On TurnComplete the flag is cleared and a focuser back to the saved view is pushed.
            // That happens here, while the status message is still arriving, so it is pushed
            // before the status message and thus before the delayed messages it later releases.
            if (msg.newServerStage == Universe.ServerStatus.TurnComplete)
            {
                restoreCameraToSourcePos = false;
                var galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
                // Divides by scaleGalaxy to undo the multiplication done when a focuser is
                // processed; with scale 10, a saved position (50, 0, 20) becomes (5, 0, 2) here
                // and is scaled back to world units on processing.
                var vec = Utils.Vector3ToInvVec3(lastSafeUserCameraPos / galaxyStage.setup.scaleGalaxy);
                visualFeedbackQueue.Push( new MessageCameraFocuser(vec, lastSafeUserCameraZoom, null));
            }
        }
    }

    private void PushDelayedMessagesToSequencer()
    {
        // Ends visual turn processing, so new showOnlyWhenPlayerTurn messages go straight to the
        // queue again.
        runningVisualTurnProcessing = false;

        // Fix the queue order by using our Priority Proxy
        delayedMessageQueue.Sort(delegate (MessageQueueable a, MessageQueueable b)
        {
            var aProxy = a;
            var bProxy = b;
            return aProxy.postTurnShowPriority.CompareTo(bProxy.postTurnShowPriority);
        });

        foreach (MessageQueueable msgQueueable in delayedMessageQueue)
        {
            visualFeedbackQueue.Push(msgQueueable);
        }

        // Cleared after pushing so the same messages are not pushed again on the next
        // TurnComplete.
        delayedMessageQueue.Clear();
    }

    /// <summary>
    /// Returns true if at least one message was started this call; LateUpdate uses it as the loop's
    /// progress flag.
    /// </summary>
    public bool ProcessQueueableMessages()
    {
        // is there a blocking message being processed currently?
        var actualRunningMessages = new List<MessageQueueable>(listProcessingMessages.Values.ToList());
        // A single running blocking message halts the whole queue until its id is released through
        // NotifyAnimationEnded.
        foreach (MessageQueueable msg in actualRunningMessages)
        {
            if (msg.blocking)
            {
                return false;
            }
        }

        // The running messages are passed so the queue can pick what may start alongside them.
        List<MessageQueueable> chunk = visualFeedbackQueue.GetNextParallelChunk(actualRunningMessages);

        if (debugShowLog)
            Debug.Log("---------------{ ProcessQueueableMessages: Next Chuncked Messages ("+chunk.Count+") }");
        
        // An empty chunk means nothing could start now, reported as no progress.
        if (chunk.Count == 0)
        {
            return false;
        }

        foreach (MessageQueueable msg in chunk)
        {
            ProcessSingleQueueableMessage(msg);
        }

        return true;
    }

    /// <summary>
    /// Starts the visual for one message. Messages that show a screen or animation are recorded in
    /// listProcessingMessages; the tail dispatches every message to MsgSink and sends untracked
    /// ones to LateMsgSink at once. Returns taken inside the branches skip both dispatches.
    /// </summary>
    protected void ProcessSingleQueueableMessage(MessageQueueable msg)
    {
        /// ********* COMBAT
        if (msg.IsType<MessageOnCombat>())
        {
            MessageOnCombat combatMessage = (MessageOnCombat)msg;

            bool attackerIsPlayer = combatMessage.attacker.civilizationID == Client.GetUniverse().GetLocalPlayerCivilization().ID;
            bool defenderIsPlayer = combatMessage.defender.civilizationID == Client.GetUniverse().GetLocalPlayerCivilization().ID;

            if( debugShowLog )
                Debug.Log("QueueableMessage: Combat! between " + combatMessage.attacker.civilizationID + "(attacker) and " + combatMessage.defender.civilizationID + "(defender)");

            var localCiv = Client.GetUniverse().GetLocalPlayerCivilization();
            
            // only play for the player's combats.
            if (!Client.GetLocalPlayer().automaticPlay)
            {
                // Only combats involving the local civilization, or any combat when the local
                // civilization's ID is -1, are shown, and never in automatic play.
                if (attackerIsPlayer || defenderIsPlayer || localCiv.ID == -1)
                {
                    // Direct cast: this relies on LateUpdate only processing while the galaxy view
                    // is current.
                    var galaxyStage = (StageGalaxyView)GameStage.Ref.CurrentStage;

                    // Pop the planet state from UIStack
                    if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStatePlanet))
                    {
                        UIManager.Get().PopState<UIStatePlanet>(true);
                    }
                    CelestialBody targetObject = Client.GetUniverse().GetObject(combatMessage.targetNavNode) as CelestialBody;
                    CelestialBodyInfo planetInfo = galaxyStage.GetCelestialBodyInfo(targetObject.id);
                    // Antaran portal stars use a separate camera lock; every other target uses the
                    // regular combat lock.
                    if (targetObject is Star && (targetObject as Star).IsAntaranPortal() )
                    {
                        galaxyStage.galaxyCameraController.SetCombatLockAntaranPortal(planetInfo, combatMessage.combatType);
                    }
                    else
                    {
        
                        galaxyStage.galaxyCameraController.SetCombatLock(planetInfo, combatMessage.combatType);
                    }
                    // Clears WaitingPrecombat on the local civilization's fleets orbiting the
                    // target once the combat is shown.
                    var attackers = galaxyStage.fleetsManager.GetOrbitingFleets(targetObject.ID, localCiv);
                    foreach (var visualFleet in attackers)
                    {
                        visualFleet.WaitingPrecombat = false;
                    }

                    // The combat state is pushed only if not already on the stack, then the combat
                    // is dispatched to it.
                    if (UIManager.Get().GetState<UIStateCombat>() == null)
                    {
                        UIManager.Get().PushState<UIStateCombat>();
                    }
                    UIManager.Get().DispatchMessage<UIStateCombat>(combatMessage);
                }
            }

           
            // Combat is tracked only when the combat screen was shown; only the
            // combat screen's close message releases it.
            if (!Client.GetLocalPlayer().automaticPlay && (attackerIsPlayer || defenderIsPlayer || localCiv.ID == -1))
            {
                listProcessingMessages.Add(PROCESSED_ID_COMBAT, msg);
            }
        }
        /// ********* REFRESH BORDERS
        if (msg.IsType<MessageRefreshBorders>())
        {
            var galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
            galaxyStage.empireZoneManager.RefreshAll();
        }
        /// ********* REFRESH STARS
        else if (msg.IsType<MessageRefreshStars>())
        {
            var galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
            galaxyStage.galaxyCameraController.ResetCameraLookingAtCache();
        }
        /// ********* REFRESH PLANETS
        else if (msg.IsType<Galaxy.MessageRefreshAllColonies>())
        {
            var refreshMsg = msg as Galaxy.MessageRefreshAllColonies;
            var galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
            galaxyStage.galaxyManager.RefreshEmpireColonies(refreshMsg.dataCopy);
        }
        /// ********* REFRESH PLANET
        else if(msg.IsType<MessageRefreshPlanet>())
        {
            MessageRefreshPlanet refreshPlanetMessage = msg as MessageRefreshPlanet;

            // Only planet entries in the local civilization's known nodes lead to a refresh; other
            // node kinds are ignored.
            KnownNodeData objectData = Client.GetLocalPlayerCivilization().GetKnownNode( refreshPlanetMessage.planetID );

            if(objectData is KnownPlanetData)
            {
                RefreshStarSystemPlanet(objectData as KnownPlanetData);
            }
        }
        /// ********* GNN
        else if (msg.IsType<MessageGNNEvent>())
        {
			// Disabled GNN, automatic play or an ended game return here, skipping tracking and
			// both sink dispatches.
			if (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("disable_gnn", false) ||
                Client.GetLocalPlayer().automaticPlay || 
                Client.Get().GetState() == ClientState.GameEnded)
                return;

			// Launches only when the GNN stage has collected events from OnMessage; otherwise the
			// message is dropped with the same early return.
			if (GameStage.Ref.GetStage<StageGNNView>().GetEnqueueMessagesCount() > 0)
            {
                listProcessingMessages.Add(PROCESSED_ID_GNN, msg);

                GameStage.Ref.SetCurrent<StageGNNView>();
				GameStage.Ref.GetStage<StageGNNView>().Launch();
            }
			else
			{
				return;
			}
        }

        /// ********* GUARDIAN DEFEATED
        else if (msg.IsType<MessageGuardianDefeated>())
        {
			// In automatic play the guardian view is skipped entirely, including sink dispatch.
			if (Client.GetLocalPlayer().automaticPlay)
				return;

            listProcessingMessages.Add(PROCESSED_ID_GUARDIAN, msg);

            GameStage.Ref.SetCurrent<StageGuardianView>();
            StageGuardianView guardianView = GameStage.Ref.GetStage<StageGuardianView>();
            guardianView.Launch(msg as MessageGuardianDefeated);

            if (debugShowLog)
                Debug.Log("QueueableMessage: StageGuardianView");

        }

        /// ********* NEW GREETING, AUDIENCE
        else if (msg.IsType<MessageAudienceFrontend>())
        {
            var msgGreeting = msg as MessageAudienceFrontend;

            if( debugShowLog )
                Debug.Log("QueueableMessage: MessageAudienceFrontend (Sender ID: " + msgGreeting.GetSenderID() + " Target ID: " + msgGreeting.GetTargetID() + ") LocalPlayer ID: " + Client.GetUniverse().GetLocalPlayerCivilization().ID);

            // don't process if the message is not related to your civilization.
            if ( msgGreeting.GetTargetID() != Client.GetUniverse().GetLocalPlayerCivilization().ID )
                return;
            
            // Introduction audiences are passed to the diplomacy stage even in automatic play,
            // since that check comes after this one.
            if( msgGreeting.GetAudienceEventData().GetEventKey() == Backend.Diplomacy.AudienceEvent.EventKey.AUDIENCE_INTRODUCTION )
            {
                GameStage.Ref.GetStage<StageDiplomacyView>().OnMessage(msg);
            }

            if ( Client.GetLocalPlayer().automaticPlay )
                return;

            if( GameStage.Ref.CurrentStage != GameStage.Ref.GetStage<StageAudienceView>() )
            {
                // Picks the civilization other than the local one, e.g. sender 7 and target 2 for
                // local 2 gives 7; the relationship with that civilization is what the audience
                // view opens.
                int senderID = msgGreeting.GetSenderID() != Client.GetUniverse().GetLocalPlayerCivilization().ID ? msgGreeting.GetSenderID() : msgGreeting.GetTargetID();
                if( debugShowLog )
                    Debug.Log("Trying to contact " + ((Civilization)Client.GetUniverse().GetObject(senderID)).Name);
                // The audience is only launched and tracked when the stage is not already current
                // and the stage agrees via MustShowMessage; otherwise the message is untracked and
                // goes straight to the late sink.
                if(GameStage.Ref.GetStage<StageAudienceView>().MustShowMessage(msgGreeting) )
                {
                    listProcessingMessages.Add(PROCESSED_ID_AUDIENCE, msg);

                    GameStage.Ref.SetCurrent<StageAudienceView>();
                    GameStage.Ref.GetStage<StageAudienceView>().Launch(Client.GetLocalPlayerCivilization().diplomacy.relationships[senderID], false);

                }
			}
        }


        else if (msg.IsType<MessageDelayedShowTutorial>())
        {
            MessageDelayedShowTutorial tutorialToShow = msg as MessageDelayedShowTutorial;

            // Re-dispatches the stored tutorial as MessageShowTutorial through the universe,
            // except in automatic play.
            if ( Client.GetLocalPlayer().automaticPlay )
                return;

            Client.GetUniverse().DispatchMessage(new MessageShowTutorial(tutorialToShow.civID, tutorialToShow.tutorial, tutorialToShow.parameters));
        }

		else if(msg.IsType<MessageCinematicVictory>())
		{
            MessageCinematicVictory msgCinematicVictory = msg as MessageCinematicVictory;

            // The cinematic is tracked only if the victory type needs it, so other victories pass
            // straight to the late sink.
            if(StageCinematicVictoryView.MustShowCinematicVictory(msgCinematicVictory.GetVictoryType() ) )
            {
                NotifyAnimationStarted(PROCESSED_ID_CINEMATIC_VICTORY, msg);

                GameStage.Ref.SetCurrent<StageCinematicVictoryView>();
                GameStage.Ref.GetStage<StageCinematicVictoryView>().Launch(msgCinematicVictory);
            }
		}
        
        /// ********* CIV DESTROYED
        else if (msg.IsType<MessageCivilizationDestroyed>())
        {
            var msgDestroyed = msg as MessageCivilizationDestroyed;
            Civilization mainPlayerCiv = Client.GetUniverse().GetLocalPlayerCivilization();
            // The local civilization's own defeat ends the game: the UI is reduced to
            // EmptyStateForever above the starmap and the end-game popup is pushed on top.
            if (mainPlayerCiv.ID == msgDestroyed.defeatedCivilizationID)
            {
                UIManager.Get().PushState(new UIState("EmptyStateForever"));
                UIManager.Get().GetCurrentState().ClearUntil<UIStateStarmap>();

                // Text keys come from the uppercased race filename of the civilization looked up
                // by defeatedCivilizationID, e.g. filename abc gives ABC_DEFEAT_TITLE and
                // ABC_DEFEAT_DESCRIPTION.
                var attacker = Client.GetUniverse().GetObject(msgDestroyed.defeatedCivilizationID) as MajorCivilization;
                UIManager.Get().PushState(new UIStateEndGamePopup(Localization.Get().GetText(attacker.race.filename.ToUpper() + "_DEFEAT_TITLE"),
                                                                  Localization.Get().GetText(attacker.race.filename.ToUpper() + "_DEFEAT_DESCRIPTION"),
                                                                  "assets/popup_headers/defeat.png",
                                                                  "DEFEAT_MILITARY_AUDIO",
                                                                  attacker));

                VelnotoGame.Get().OnGameEnded(false);

                // Tracked until the end-game popup closes, which pops back to EmptyStateForever
                // and releases this id.
                listProcessingMessages.Add(PROCESSED_ID_GAME_ENDED, msg);
            }
            else
            {
                var civDestroyed = Client.GetUniverse().GetObject(msgDestroyed.defeatedCivilizationID) as Civilization;
                // Other civilizations' defeat only produces a notification, and only for major
                // civilizations that are still found in the universe.
                if (civDestroyed != null && civDestroyed.IsMajorCivilization())
                {
                    mainPlayerCiv.AppendNotification(new NotificationCivilizationDefeated(Client.GetUniverse(),
                                                                                          msgDestroyed.defeatedCivilizationID,
                                                                                          msgDestroyed.killerCivilizationID,
                                                                                          msgDestroyed.GetCivilizationDestroyedReason()
                                                                                         ),
                                                     -1);
                    UIManager.Get().DispatchMessage<SWFEmpireBottomBar>(new Message("RefreshNotifications"));
                }
            }
        }

        /// ********* POPUP
        else if (msg.IsType<MessagePopup>())
        {
			if (Client.GetLocalPlayer().automaticPlay)
				return;

            MessagePopup msgPopup = msg as MessagePopup;

            // Tracked until a UIStatePopup close message releases PROCESSED_ID_MESSAGE_POPUP.
            UIManager.Get().ShowPopup(msgPopup);
            listProcessingMessages.Add(PROCESSED_ID_MESSAGE_POPUP, msg);
        }

        /// ********* GALACTIC COUNCIL
        else if (msg.IsType<MessageGalacticCouncil>())
        {
            if (Client.GetLocalPlayer().automaticPlay)
                return;

            // Tracked before any popup, so the queue waits through the optional creation popup and
            // the council view; the council stage's close message releases it.
            listProcessingMessages.Add(PROCESSED_ID_GALACTIC_COUNCIL, msg);
            // With showCouncilCreation the council view is opened by the popup's Done button
            // through OnCouncilVote; otherwise it opens at once.
            if (((MessageGalacticCouncil)msg).showCouncilCreation)
            {
                UIManager.Get().ShowPopup(Localization.Get().GetText("GALACTIC_COUNCIL_CREATION_TITLE"),
                                          Localization.Get().GetText("GALACTIC_COUNCIL_CREATION_DESCRIPTION"),
                                          "assets/popup_headers/galactic_council_created.png",
                                          "GALACTIC_MILESTONES_COUNCIL_CREATED",
                                          new ButtonData("POPUP_DONE_BUTTON", "Done", OnCouncilVote, null, true)
                           );
            }
            else
            {
                OnCouncilVote(msg);
            }
        }

        /// ********* SELECT FLEET ( FROM NOTIFICATION EVENT )
        else if (msg.IsType<MessageSelectFleet>())
        {
            Fleet fleetToSelect = (msg as MessageSelectFleet).fleetToSelect;
            if (fleetToSelect != null)
            {
                // Needs fleetsManager from GameInitialized; a fleet without a visual counterpart
                // only logs an error.
                VisualFleet visualFleet = fleetsManager.GetVisualFleet(fleetToSelect);
                if (visualFleet == null)
                {
                    Debug.LogError("Trying to select a fleet and seems that is not tracked. Something wrong here.");
                }
                else
                {
                    visualFleet.RequestSelection();
                }
            }

        }

        /// ********* FLEET CHANGED
        else if (msg.IsType<MessageOnFleetChanged>())
        {
            MessageOnFleetChanged msgFleetChanged = msg as MessageOnFleetChanged;
            int fleetID = msgFleetChanged.FocusedFleetID;
            
            // Keyed by the focused fleet's ID; MessageFleetAnimEnded carrying the same ID releases
            // it, and a second change for a fleet still animating would make Add throw.
            listProcessingMessages.Add(fleetID, msg);
            
            // Detection changes may also remove a galaxy indicator before the fleet manager
            // handles the message.
            if (msgFleetChanged.IsType<MessageOnFleetDetection>())
            {
                var msgFleetDetection = msgFleetChanged as MessageOnFleetDetection;
                CheckGalaxyIndicatorRemoval(msgFleetDetection);
            }

            fleetsManager.DeriveFleetChangedMessage(msgFleetChanged);

        }

        /// ********* ANOMALY VISITED
        else if (msg.IsType<MessageOnAnomalyVisited>())
        {
            var msgAnomalyVisited = (MessageOnAnomalyVisited)msg;
            StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();

            galaxyStage.RemoveAnomaly(msgAnomalyVisited.anomalyID);
        }

        /// ******** ANOMALIES DETECTED
        else if (msg.IsType<MessageOnAnomalyDetected>())
        {
            //galactic anomaly
            StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
            galaxyStage.CreateAnomalies();
        }

        /// ******** MOVEMENT FINISHED
        else if (msg.IsType<MessageServerMovementFinished>())
        {
            // Stays running until something releases PROCESSED_ID_MOVEMENT_FINISHED, such as
            // CheckMovementEnd when it is the last running entry.
            listProcessingMessages.Add(PROCESSED_ID_MOVEMENT_FINISHED, msg);
        }

        /// ********* SERVER STATUS CHANGED
        else if (msg.IsType<MessageServerStatusChanged>())
        {
            MessageServerStatusChanged updateServerMessage = msg.Cast<MessageServerStatusChanged>();
            // On TurnComplete the galaxy nodes are refreshed, then the delayed messages are pushed
            // behind whatever is already queued.
            if(updateServerMessage.newServerStage == Universe.ServerStatus.TurnComplete)
            {
                // add all nodes that should be refresh
                StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();

                galaxyStage.galaxyManager.RefreshNodesOnTurn();
                PushDelayedMessagesToSequencer();
            }
        }
        
        // --------------------{ FIRST CONTACT BLING }---------------------------------------
        else if (msg.IsType<MessageFirstContactBling>())
        {
            MessageFirstContactBling contactMessage = msg as MessageFirstContactBling;
            StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();

            galaxyStage.TriggerContactBling(contactMessage, contactMessage.FocusedObject);
        }

        // --------------------{ MessageCameraFocus }---------------------------------------
        else if (msg.IsType<MessageCameraFocuser>())
        {
            // On-turn focusers are skipped when the setting disables them, mirroring the guard in
            // AIAdvancedCameraFocusCheck.
            if ( runningVisualTurnProcessing && UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("DisableOnTurnCameraFocus", false) )
                return;

            MessageCameraFocuser msgFocus = msg as MessageCameraFocuser;
            StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
            
            listProcessingMessages.Add(PROCESSED_ID_CAMERA_FOCUS, msgFocus);

            // Converts the focuser's position into galaxy world units by scaling with scaleGalaxy,
            // the inverse of the division on the restore path.
            Vector3 posFix = Utils.Vec3ToInvVector3(msgFocus.FocusedPosition) * galaxyStage.setup.scaleGalaxy;

            galaxyStage.galaxyCameraController.StartTransitionTo(posFix, msgFocus.FocusedZoom, msgFocus.FocusedObject, this);
        }

        // --------------------{ MessageEnterPlanetView }---------------------------------------
        else if (msg.IsType<MessageEnterPlanetView>())
        {
            MessageEnterPlanetView msgEnter = msg as MessageEnterPlanetView;
            Planet targetPlanet = msgEnter.planet;
            StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
            
            // Looks up the planet's visual entry by planet ID; the entry stays tracked until
            // UIStatePlanet closes.
            galaxyStage.galaxyCameraController.SetPlanetLock(galaxyStage.planets[targetPlanet.ID]);
            listProcessingMessages.Add(PROCESSED_ID_PLANET_VIEW, msg);
        }

        // --------------------{ MessageEnterFullPlanetView }---------------------------------------
        else if (msg.IsType<MessageEnterFullPlanetView>())
        {
            MessageEnterFullPlanetView msgEnter = msg as MessageEnterFullPlanetView;
            Planet targetPlanet = msgEnter.planet;
            StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();

            // Full planet view shares PROCESSED_ID_PLANET_VIEW with the planet lock above, so the
            // two cannot run at once.
            galaxyStage.galaxyCameraController.SetFullPlanetView(galaxyStage.planets[targetPlanet.ID], false, msgEnter.structureKey);
            listProcessingMessages.Add(PROCESSED_ID_PLANET_VIEW, msg);
        }

        // --------------------{ INDEPENDENT POPUP }---------------------------------------
        else if (msg.IsType<MessageShowIndependentPlanet>())
        {
            MessageShowIndependentPlanet msgShowIndependent = msg as MessageShowIndependentPlanet;
            ShowIndependentPopUp(msgShowIndependent);
        }
        else if (msg.IsType<MessageIndependentFirstContact>())
        {
            var msgIndependentFirstContact = msg as MessageIndependentFirstContact;

            string title = Localization.Format("NOTIFICATION_INDEPENDENT_PLANET_FOUND_DESCRIPTION", msgIndependentFirstContact.planet.Name);

            string description = msgIndependentFirstContact.LongDescription;
            // The voice link key is built from the race filename, e.g. filename abc gives
            // INDEPENDENT_DISCOVERED_abc.
            string key = "INDEPENDENT_DISCOVERED_{0}";
            key = StringEnrichment.Format(key, msgIndependentFirstContact.civ.race.filename);
            string link = LinkTable.Get().GetLink(key);
            // Only a Russian voice language adds the Russian/ prefix for the audio lookup; every
            // other language uses an empty prefix.
            string language = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" ? "Russian/" : string.Empty;
            AudioManager.Ref.Play("INDEPENDENT_PLANET_FOUND", null, false, language, link);
        
            // Done releases the entry; View also queues a camera focus and the independent planet
            // screen before releasing it.
            UIManager.Get().ShowPopup(title, description, "",
                new ButtonData("POPUP_DONE_BUTTON", "Done", OnIndependentContactDone, msg, true),
                new ButtonData("POPUP_VIEW_BUTTON", "View", OnIndependentContactView, msg, false)
            );
            listProcessingMessages.Add(PROCESSED_ID_INDEPENDENT_PLANET, msg);
        }
        // Mission Debriefing Message
        else if (msg.IsType<MessageMissionDebriefing>())
        {
            // The flag is always true, so every debriefing is tracked, sharing
            // PROCESSED_ID_MISSION_FOILED with foiled-mission messages.
            bool showDebriefing = true;

            if (showDebriefing) {
                listProcessingMessages.Add(PROCESSED_ID_MISSION_FOILED, msg);
            }
        }

        // Enemy detection Message
        else if (msg.IsType<MessageEnemyMissionFoiled>())
        {
            bool showMissionFoiled = true;

            if (showMissionFoiled)
            {
                // Held until NotifyAnimationEnded is called with PROCESSED_ID_MISSION_FOILED; none
                // of the close messages handled in OnMessage map to it.
                listProcessingMessages.Add(PROCESSED_ID_MISSION_FOILED, msg);
            }
        }

        // Enemy victim notification
        else if (msg.IsType<MessageEnemyMissionVictim>())
        {
            bool showMissionVictim = true;

            if (showMissionVictim)
            {
                // Held until NotifyAnimationEnded is called with PROCESSED_ID_MISSION_VICTIM.
                listProcessingMessages.Add(PROCESSED_ID_MISSION_VICTIM, msg);
            }
        }

        // ---------- GALAXY INDICATORS SPAWN ------------
        else if (msg.IsType<MessageNotificationReceived>())
        {
            var msgNotification = msg as MessageNotificationReceived;
            // The owner is resolved from the notification message's civilization ID and passed on
            // to the indicator check.
            var civOwner = Client.GetUniverse().GetObject(msgNotification.civilizationID) as Civilization;
            
            (GameStage.Ref.GetStage<StageGalaxyView>()).AddNotification(msgNotification.notification);

            CheckGalaxyIndicatorSpawn(msgNotification.notification, civOwner);

            // The bottom bar is refreshed only if the current UI state contains it.
            var bottomBar = UIManager.Get().GetCurrentState().GetSWF<SWFEmpireBottomBar>();
            if (bottomBar != null)
            {
                bottomBar.RefreshNotifications();
            }
        }

        // ---------- ZOOM INTO PLANET -------------------
        else if (msg.IsType<MessagePlanetView>())
        {
            MessagePlanetView msgPlanetView = msg as MessagePlanetView;

            StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
            // Locks the camera onto the planet without tracking, so this message goes straight to
            // the late sink.
            galaxyStage.galaxyCameraController.SetPlanetLock(msgPlanetView.planetInfo);
        }
        else if( msg.IsType<MessageOnStellarConverter>())
        {
            MessageOnStellarConverter msgOnConverter = msg as MessageOnStellarConverter;
            // Only client-relevant conversions launch the stellar converter view; its close
            // message releases PROCESSED_ID_PLANET_DESTROYED.
            if(msg.IsClientRelevant())
            {
                listProcessingMessages.Add(PROCESSED_ID_PLANET_DESTROYED, msgOnConverter);
                GameStage.Ref.SetCurrent<StageStellarConverterView>();
                GameStage.Ref.GetStage<StageStellarConverterView>().Launch(msgOnConverter);
            }
        }

        VelnotoGame hg = VelnotoGame.Get();
        // Every message that reaches this point goes to MsgSink at once, whether or not its visual
        // is still running.
        hg.MsgSink.Dispatch(msg);

        // Untracked messages reach LateMsgSink now; tracked ones reach it later through
        // NotifyAnimationEnded, so each gets there once.
        if( !listProcessingMessages.ContainsValue( msg ) )          // safe dispatcher.
        {
            hg.LateMsgSink.Dispatch( msg );
        }
    }

    /// <summary>
    /// Pushes the independent planet state for the message's civilization and tracks it until that
    /// state closes.
    /// </summary>
    private void ShowIndependentPopUp(object msg)
    {
        MessageShowIndependentPlanet msgShowIndependent = msg as MessageShowIndependentPlanet;
        UIManager.Get().PushState<UIStateIndependentPlanet>(msgShowIndependent.civ);
        listProcessingMessages.Add(PROCESSED_ID_INDEPENDENT_PLANET, msgShowIndependent);
    }

    /// <summary>
    /// The planet argument is not read; any planet refresh only resets the camera's looking-at
    /// cache.
    /// </summary>
    private void RefreshStarSystemPlanet(KnownPlanetData planet)
    {
        StageGalaxyView galaxyStage = GameStage.Ref.GetStage<StageGalaxyView>();
        galaxyStage.galaxyCameraController.ResetCameraLookingAtCache();
    }
    
    /// ***************** GALAXY INDICATOR SPAWN *******************

    private void CheckGalaxyIndicatorSpawn(Notification notif, Civilization civ)
    {
        ObjectBase objectRelated = notif.context.obj;

        // Only pirate fleet, player fleet and colony ship notifications spawn an indicator, each
        // dispatched with the notification's id; other types spawn nothing.
        if (notif is NotificationPirateFleetDetected)
        {
            Client.GetUniverse().DispatchMessage(new MessageGalaxyIndicator(true, GalaxyIndicator.PirateFleetSpotted, objectRelated, civ, notif.id));
        }
        else if (notif is NotificationPlayerFleetDetected)
        {
            Client.GetUniverse().DispatchMessage(new MessageGalaxyIndicator(true, GalaxyIndicator.AlienFleetSpotted, objectRelated, civ, notif.id));
        }
        else if (notif is NotificationColonyShipArrived)
        {
            Client.GetUniverse().DispatchMessage(new MessageGalaxyIndicator(true, GalaxyIndicator.ColonyShipArrived, objectRelated, civ, notif.id));
        }
    }

    /// Removes the galaxy event indicator if the local player's fleet no longer detects a hostile fleet.
    private void CheckGalaxyIndicatorRemoval(MessageOnFleetDetection msgFleetDetection)
    {
        Civilization localCiv = Client.GetLocalPlayerCivilization();
        Fleet fleetSeen = msgFleetDetection.FocusedFleet;

        // If the player is not detecting anymore this hostile fleet then remove the galaxy indicator.
        if (msgFleetDetection.detectStatus.Get(localCiv.index) == false
            && msgFleetDetection.civID == localCiv.ID)
        {
            // Major civilization fleets clear the alien fleet indicator; any other owner clears
            // the pirate indicator. Both pass -1 as the notification id.
            if (fleetSeen.owner.IsMajorCivilization())
            {
                Client.Get().DispatchMessage(new MessageGalaxyIndicator(false,
                                                                        GalaxyIndicator.AlienFleetSpotted,
                                                                        fleetSeen, localCiv, -1));
            }
            else
            {
                // Assume pirate faction.
                {
                    Client.Get().DispatchMessage(new MessageGalaxyIndicator(false,
                                                                            GalaxyIndicator.PirateFleetSpotted,
                                                                            fleetSeen, localCiv, -1));
                }
            }
        }
    }

    /// <summary>
    /// Used both as the creation popup's Done callback and as a direct call; the argument is not
    /// read.
    /// </summary>
    private void OnCouncilVote(object msg)
    {
        GameStage.Ref.SetCurrent<StageGalacticCouncilView>();
        GameStage.Ref.GetStage<StageGalacticCouncilView>().Launch(-1);

        if (debugShowLog)
            Debug.Log("QueueableMessage: StageGalacticCouncilView");
    }

    private void OnIndependentContactView(object msg)
    {
        MessageIndependentFirstContact msgIndependentFirstContact = msg as MessageIndependentFirstContact;

        // With no colonies the View button only releases the popup; otherwise a focuser on the
        // first colony is placed at index 0 and the independent screen at index 1, so both run
        // next in that order.
        if (msgIndependentFirstContact.civ.Colonies.Count > 0)
        {
            Planet colonyPlanet = msgIndependentFirstContact.civ.Colonies[0].ColonizedPlanet;

            visualFeedbackQueue.Insert(new MessageCameraFocuser(colonyPlanet, new List<int>()), 0);
            visualFeedbackQueue.Insert(new MessageShowIndependentPlanet(msgIndependentFirstContact.civ, true, false), 1);
        }
        // Released after the inserts so the queue moves on to them; the independent screen then
        // tracks the same id again while it is open.
        NotifyAnimationEnded(PROCESSED_ID_INDEPENDENT_PLANET);
    }

    private void OnIndependentContactDone(object msg)
    {
        NotifyAnimationEnded(PROCESSED_ID_INDEPENDENT_PLANET);
    }
                
    /// DEBUG METHODS

    private void Update()
    {
        // Pushing the debug state also clears it and disables mouse input; turning the flag off
        // pops that state and enables mouse input again.
        if( debugShowTrackingScreen && !showingDebugTrackingScreen )
        {
            showingDebugTrackingScreen = true;
            UIManager.Get().PushState(new UIState("DebugVisualActionsSequencer"));
            UIManager.Get().GetCurrentState().Clear();
            GameInput.Get().DisableMouseInput(true);
        }
        else if ( !debugShowTrackingScreen && showingDebugTrackingScreen )
        {
            showingDebugTrackingScreen = false;
            UIManager.Get().PopState("DebugVisualActionsSequencer", true);
            GameInput.Get().DisableMouseInput(false);
        }
    }

    private void OnDestroy()
    {
        fleetsManager = null;
        // Nulled on teardown; IsProcessingMessages checks for this null.
        listProcessingMessages = null;
    }

    public void OnTurnChangeRequested()
    {
        // Starts visual turn processing, which enables camera focusing and delays
        // showOnlyWhenPlayerTurn messages until TurnComplete is processed.
        runningVisualTurnProcessing = true;
    }
}
