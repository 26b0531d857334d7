/*
 * Runs the diplomacy audience screen. Launch loads a race audience prefab, or the Antaran one,
 * switches to its camera, pushes the audience UI and wires the SWF and character-controller
 * callbacks. Incoming messages pass through AddMessage into pendingMessages. Update then hands the
 * current target's messages to the nested SubStateMachine, whose Idle, Playing and WaitingResponse
 * states pick, play and wait on them, and turn button presses into deal, war and pact actions.
 * PlayAudienceEvent maps each played message onto the SWF panel state and the character animation.
 * OnStageDisabled tears it all down, and the view and the machine are shared through static
 * instances.
 */
using System;
using UnityEngine;
using Backend;
using Backend.Diplomacy;
using static Backend.Diplomacy.AudienceEvent;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Backend.Core;
using System.Diagnostics;
using Backend.Civilizations;

public class StageAudienceView : Stage
{
    /// <summary>
    /// Dispatched when the multiplayer wait on a human answer starts (PlayAudienceEvent) and when
    /// it ends (Update timeout or OnStageDisabled).
    /// </summary>
    public class MessageOnMultiplayerTimerAudience : Message
    {
        public enum State
        {
            Started,
            Ended
        }

        public State state;

        public MessageOnMultiplayerTimerAudience(State state)
            : base(string.Empty, null)
        {
            this.state = state;
            // The identifier is whatever ToString() returns for this object, set after the state
            // is stored.
            this.identifier = this.ToString();
        }
    };

    private const string audienceStageMusic = "audience_stage_music_";

    private const string goodByeLabel = "FE_GOOD_BYE";

    private const string nextLabel = "FE_AUDIENCE_NEXT_BUTTON";

    /// <summary>
    /// About 0.1667 seconds between message-pump passes in Update, once a first message has been
    /// played.
    /// </summary>
    private const float updateRate = 1f / 6f;

    private GameObject currentAudienceInstance;

    private Camera audienceCamera;

    private Relationship relationShip;

    private SWFAudience swfAudience;

    private Deal currentDeal;

    private bool isDealBlocked;

    private AudienceCharacterController audienceCharacterController;

    private Camera cameraHelper;

    private AudioListener audioListenerHelper;

    private RenderSettingsApply renderSettingsHelper;

    /// <summary>
    /// Latches the pre-render setup so it runs once per launch. OnStageDisabled clears it for the
    /// next audience.
    /// </summary>
    private bool onPreRender;

    /// <summary>
    /// Set when the SWF reports that its trade-table hide has finished while in NEGOCIATIONS, so a
    /// later RestoreTradeTable can restore at once.
    /// </summary>
    private bool tradeTableHideEnded;

    /// <summary>
    /// Set when a restore is requested before the hide has finished. OnSWFHideTradeTableEnd
    /// consumes it and restores then.
    /// </summary>
    private bool restoreTradeTableOnHideEnd;

    /// <summary>
    /// Set when a human player answers a deal. The next trade-table hide-end then closes the UI
    /// instead of continuing the flow.
    /// </summary>
    private bool closeStageRequested;

    /// <summary>
    /// Static handle used by GetRelationshipTargetRaceName and by the nested states, which reach
    /// the view through it. Awake assigns it, so the last awakened view wins.
    /// </summary>
    private static StageAudienceView instance;

    /// <summary>
    /// Remembered from the last played message in ApplyVisualUIChanges, and sent back in
    /// ActionResponseDeal when answering an AI proposal.
    /// </summary>
    private Relationship.DealProposalType dealProposalType;

    public static string Identifier = "AudienceScreen";

    public static string GetRelationshipTargetRaceName()
    {
        // Needs a launched instance with a relationship; there is no null check here.
        return instance.GetRelationship().target.race.filename.ToTitleCase();
    }

    public override void End()
    {
        CloseStage();
    }

    #region SETUP

    private void Awake()
    {
        instance = this;
        // Sub-states reset their flags and the machine enters IdleState before any Launch calls
        // OnLaunch on it.
        substateMachine.OnAwake();

        substateMachine.SetPlayMessageCallback(PlayAudienceEvent);
        substateMachine.SetCloseStageCallback(CloseStage);

        aiWaitResponseStopWatch = new Stopwatch();
        // Replaces the field's default of 15 seconds with the Relationship constant, so the
        // timeout in Update uses that value.
        maxTimeAIWaitHumanResponse = Relationship.AI_MAX_TIME_WAIT_HUMAN_RESPONSE_IN_MULTIPLAYER;
    }

    #endregion SETUP

    #region GET/SET

    public static StageAudienceView Instance
    {
        get
        {
            return instance;
        }
    }

    public SWFAudience GetSWFAudience()
    {
        return swfAudience;
    }

    #endregion GET/SET

    #region UPDATE

    /// <summary>
    /// Runs from the camera helper's pre-render hook on the first rendered frame after Launch. It
    /// sets the character's opening tone from the highest-priority pending message of the target,
    /// sizes the camera FOV for introduction audiences, and sets the disposition bar and info panel
    /// from who the target is and whether it is alive.
    /// </summary>
    private void OnCameraPreRender()
    {
        if (!onPreRender)
        {
            onPreRender = true;

            // Only messages sent by the current target count. With none, message stays null and no
            // launch tone is applied.
            var target = MessagesHelper.GetMessagesByID(pendingMessages, GetRelationship().target.ID);
            var message = MessagesHelper.SortMessagesByPriority(target).FirstOrDefault();
            if (message == null)
            {
                message = target.FirstOrDefault();
            }

            if (audienceCharacterController != null)
            {
                audienceCharacterController.OnCameraPreRender();

                if (message != null)
                {
                    audienceCharacterController.SetVisualDiplomaticToneOnLaunch(message);
                }
            }

            swfAudience.OnPreRenderer(InteractsWithHumanPlayer());

            bool announcementAudience = false;
            if(message != null)
            {
                // AUDIENCE_INTRODUCTION is the only key that makes the FOV helper receive true.
                announcementAudience = message.GetAudienceEventData().GetEventKey() == EventKey.AUDIENCE_INTRODUCTION;
            }
            if (audienceCamera.gameObject.GetComponent<FOVToCamera>() != null)
            {
                audienceCamera.gameObject.GetComponent<FOVToCamera>().OnPreRenderer(announcementAudience);
            }

            // Against a human target the disposition bar is hidden; against an AI it is shown. A
            // dead target overrides both below.
            if (InteractsWithHumanPlayer() == true)
            {
                swfAudience.HideDispositionBar();
            }
            else
            {
                swfAudience.ShowDispositionBar();
            }

            if (GetRelationship().target.IsAlive == false)
            {
                swfAudience.SetShowInfoEnable(false);
                swfAudience.ShowInfo(false);
                swfAudience.HideDispositionBar();
            }
            else
            {
                var settings = UserSettings.GetSettings(UserSettings.Type.Interface);
                swfAudience.SetShowInfoEnable(true);
                // The info panel follows the "ShowInfoInAudience" interface setting, which
                // defaults to true when unset.
                swfAudience.ShowInfo(settings.GetBool("ShowInfoInAudience", true));
            }
        }
    }

    /// <summary>
    /// Antaran counterpart of OnCameraPreRender, also latched by onPreRender. It resets the
    /// character and plays the Antaran event stored by Launch once, nulling it so a later render
    /// does not replay it, then feeds both civilizations to the SWF.
    /// </summary>
    private void OnAntaranCameraPreRender()
    {
        if (!onPreRender)
        {
            onPreRender = true;
            swfAudience.SetShowInfoEnable(false);
            if (audienceCharacterController != null)
            {
                audienceCharacterController.Reset();
                if (lastMessageAntaranEventFrontend != null)
                {
                    audienceCharacterController.PlayAudienceEventType(lastMessageAntaranEventFrontend.GetAudienceEventData(), true);
                    lastMessageAntaranEventFrontend = null;
                }
            }
            // The as-cast yields null when the local civilization is not a MajorCivilization; that
            // null is passed on as is.
            Backend.Civilizations.MajorCivilization localPlayerCiv = Client.GetUniverse().GetLocalPlayerCivilization() as Backend.Civilizations.MajorCivilization;
            AntaranCivilization antaranCiv = Client.GetUniverse().GetAntaranCivilization();
            swfAudience.OnAntaranAudiencePreRenderer(localPlayerCiv, antaranCiv);
        }
    }

    private void OnCameraPostRender()
    {
        if (audienceCharacterController != null)
        {
            audienceCharacterController.OnCameraPostRender();
        }
    }

    /// <summary>
    /// Inbox of messages accepted by AddMessage and not yet handed to the sub-state machine. It may
    /// hold messages from other senders, which stay here until their own audience is launched.
    /// </summary>
    private List<MessageAudienceFrontend> pendingMessages = new List<MessageAudienceFrontend>();

    /// <summary>
    /// Set by PlayAudienceEvent after the UI changes are applied. While it is null, Update pumps
    /// messages every frame instead of every updateRate.
    /// </summary>
    private MessageAudienceFrontend lastPlayedMessage;
    
    private float updateTimer = 0f;

    private StageAudienceView.SubStateMachine substateMachine = new SubStateMachine();

    /// <summary>
    /// Event data whose finish should close the stage. IdleState.OnFinishAudienceEvent compares the
    /// finished event against it with ==.
    /// </summary>
    private AudienceEventData eventToClose = null;

    public bool HasMessagesToShow(int senderID)
    {
        // Shortcut for an empty inbox; otherwise true when any pending message comes from
        // senderID.
        if (pendingMessages.Count == 0)
        {
            return false;
        }
        return pendingMessages.Any(m => m.GetSenderID() == senderID);
    }

    public bool HasPendingMessages()
    {
        return this.pendingMessages.Count != 0;
    }
    
    public List<MessageAudienceFrontend> GetPendingMessages()
    {
        return this.pendingMessages;
    }

    /// <summary>
    /// False when the message is no longer pending. Also false when a non-defeat message comes from
    /// a dead civilization and may be dropped because it is not a deal proposal. Defeat messages
    /// from dead senders still count as must-show.
    /// </summary>
    public bool MustShowMessage(MessageAudienceFrontend messageAudienceFrontend)
    {
        if (!pendingMessages.Contains(messageAudienceFrontend))
        {
            return false;
        }
        if (messageAudienceFrontend.GetAudienceEventData().GetEventKey() != EventKey.AUDIENCE_DEFEAT)
        {
            var senderCiv = Client.GetUniverse().GetCivilizationByID(messageAudienceFrontend.GetSenderID());
            if (!senderCiv.IsAlive && MessagesHelper.CanRemoveMessage(messageAudienceFrontend))
            {
                return false;
            }
        }
        return true;
    }

    public void RemovePendingMessage(MessageAudienceFrontend messageAudienceFrontend)
    {
        // Scans from the end and removes only the last matching reference, so a duplicate entry
        // earlier in the list remains.
        for (int i = pendingMessages.Count() - 1; i >= 0; i--)
        {
            if (pendingMessages[i] == messageAudienceFrontend)
            {
                pendingMessages.RemoveAt(i);
                break;
            }
        }
    }

    public Stopwatch GetAIWaitResponseStopWatch()
    {
        return this.aiWaitResponseStopWatch;
    }

    private MessageAntaranEventFrontend lastMessageAntaranEventFrontend;

    private float maxTimeAIWaitHumanResponse = 15;

    private Stopwatch aiWaitResponseStopWatch;
    
    /// <summary>
    /// Order matters here. Leftover children are destroyed before the new prefab is added; the
    /// camera must exist before the pre/post-render callbacks are attached; the UI must be pushed
    /// before the character controller's callbacks can reach swfAudience; and the machine's
    /// OnLaunch comes last so IdleState can start playing.
    /// </summary>
    public void Launch(Relationship relationShip, bool fromDiplomacyStage = false)
    {
        this.fromDiplomacyStage = fromDiplomacyStage;
        DestroyChildrens();
        if (currentAudienceInstance != null)
        {
            Destroy(currentAudienceInstance);
            currentAudienceInstance = null;
            UnityEngine.Debug.LogWarning("[StageAudienceView] Launch(): currentAudienceInstance is not null! how did this happen?");
        }
        // Clears any close request left from a previous audience before the hide-end callback can
        // see it.
        closeStageRequested = false;

        // With no relationship the stage stays unlaunched and none of the camera, UI or machine
        // setup runs.
        if (relationShip == null)
        {
            UnityEngine.Debug.LogError("[StageAudienceView] Launch(): relationship is null!");
            return;
        }
        this.relationShip = relationShip;

        //load audience prefab
        var shield = Client.Get().ShieldResource(this.relationShip.target.race.filename, true);
        currentAudienceInstance = null;
        // The prefab path is built from the race shield name: shield "abc" loads
        // "ContentPrefabs/Audiences/race_abc_audience".
        var prefab = AssetManager.Get().Resource<GameObject>("ContentPrefabs/Audiences/race_" + shield + "_audience", true);

        //instance it!
        currentAudienceInstance = Instantiate(prefab);
        currentAudienceInstance.SetActive(true);

        currentAudienceInstance.transform.parent = this.transform;

        // setup camera & light when prefab is missed show at least a black screen!
        if (currentAudienceInstance != null)
        {
            currentAudienceInstance.GetComponent<RenderSettingsApply>().Apply();
            // The scene camera comes from the prefab's SceneInfo. GameStage switches to it only
            // when it is set.
            this.audienceCamera = currentAudienceInstance.gameObject.GetComponent<SceneInfo>().SceneCamera;
            if (this.audienceCamera != null)
            {
                GameStage.Ref.ChangeCamera(this.audienceCamera);
            }
        }
        else
        {    
            this.InitNon3DScenes();
        }

        // setup callbacks for character controller
        this.audienceCamera.gameObject.AddComponent<CameraPreRendererHelper>().SetPreRenderCallback(OnCameraPreRender);
        this.audienceCamera.gameObject.GetComponent<CameraPreRendererHelper>().SetPostRenderCallback(OnCameraPostRender);

        InitUI();
        // get the reference to the audience character controller
        if (currentAudienceInstance != null && currentAudienceInstance.GetComponentInChildren<AudienceCharacterController>())
        {
            this.audienceCharacterController = currentAudienceInstance.GetComponentInChildren<AudienceCharacterController>();
            this.audienceCharacterController.onPlayCallback = OnPlayAudienceEvent;
            this.audienceCharacterController.onFinishCallback = OnFinishAudienceEvent;
            this.audienceCharacterController.onSpeakActionEndCallback = OnSpeakActionEndEvent;
            audienceCharacterController.onSpeakPlayCallback = OnSpeak;
            this.audienceCharacterController.debugTestScene = false;
        }

        // set animation controller default state from input relationshipDiplomaticTone
        if (this.audienceCharacterController != null)
        {
            // The animator starts in the tone the target holds toward the player (the inverse
            // relationship), matching what ApplyOtherChanges later sets per message.
            this.audienceCharacterController.SetCurrentDiplomaticTone(relationShip.GetInverseRelationship().GetDiplomaticTone());
        }

        // sub state machine
        substateMachine.OnLaunch(relationShip);

        // stageLaunched gates ShowMessage: deal feedback and responses arriving while it is false
        // are dropped.
        stageLaunched = true;
    }

    /// <summary>
    /// Only clears leftover children and the diplomacy-return flag. It loads no scene and launches
    /// nothing.
    /// </summary>
    public void DebugLaunch(string raceName)
    {
        fromDiplomacyStage = false;
        DestroyChildrens();
    }

    /// <summary>
    /// Launches the Antaran audience from a single event message. There is no relationship and no
    /// OnLaunch on the sub-state machine; the event plays directly through the character controller
    /// and the post-render callback.
    /// </summary>
    public void Launch(MessageAntaranEventFrontend messageAntaranEventFrontend)
    {
        fromDiplomacyStage = false;
        DestroyChildrens();
        currentAudienceInstance = null;

        GameObject antaranAudienceGo = null;

        //load audience prefab
        var prefab = AssetManager.Get().Resource<GameObject>("ContentPrefabs/Audiences/race_antaran_audience", true);

        antaranAudienceGo = Instantiate(prefab);
        antaranAudienceGo.SetActive(true);

        antaranAudienceGo.transform.parent = this.transform;

        // setup camera & light when prefab is missed show at least a black screen!
        if (antaranAudienceGo != null)
        {
            antaranAudienceGo.GetComponent<RenderSettingsApply>().Apply();
            this.audienceCamera = antaranAudienceGo.gameObject.GetComponent<SceneInfo>().SceneCamera;
            if (this.audienceCamera != null)
            {
                GameStage.Ref.ChangeCamera(this.audienceCamera);
            }
            antaranAudienceGo.transform.parent = this.gameObject.transform;
            antaranAudienceGo.SetActive(true);
            this.currentAudienceInstance = antaranAudienceGo;
        }
        else
        {
            InitNon3DScenes();
        }

        // setup callbacks for character controller
        if (this.audienceCamera.gameObject.GetComponent<CameraPreRendererHelper>() == null)
        {
            this.audienceCamera.gameObject.AddComponent<CameraPreRendererHelper>();
        }
        // Here OnAntaranCameraPreRender is registered as the post-render callback, so it runs
        // after the first frame this camera renders.
        this.audienceCamera.gameObject.GetComponent<CameraPreRendererHelper>().SetPostRenderCallback(OnAntaranCameraPreRender);

        // Passing true wires the goodbye button straight to CloseUI and leaves every other SWF
        // callback unassigned.
        InitUI(true);
        // get the reference to the audience character controller
        if (currentAudienceInstance != null && currentAudienceInstance.GetComponentInChildren<AudienceCharacterController>() != null)
        {
            this.audienceCharacterController = currentAudienceInstance.GetComponentInChildren<AudienceCharacterController>();
            this.audienceCharacterController.onPlayCallback = OnPlayAudienceEvent;
            this.audienceCharacterController.onFinishCallback = OnFinishAudienceEvent;
            this.audienceCharacterController.onSpeakActionEndCallback = OnSpeakActionEndEvent;
            audienceCharacterController.onSpeakPlayCallback = OnSpeak;
            this.audienceCharacterController.debugTestScene = false;
        }

        stageLaunched = true;
        // The panel goes to EXIT because no negotiation is possible in this audience.
        swfAudience.ChangeState(SWFAudience.SWFAudienceState.EXIT);
        swfAudience.HideDispositionBar();

        lastMessageAntaranEventFrontend = messageAntaranEventFrontend;

        if (audienceCharacterController != null)
        {
            audienceCharacterController.GetBlackFade().Reset();
        }

        string animationName = messageAntaranEventFrontend.GetAudienceEventData().GetAnimationStateName();
        Animator animator = audienceCharacterController != null ? audienceCharacterController.GetAnimatorController() : null;
        if (animator != null)
        {
            // The event's animation state is started directly only if layer 0 of the animator
            // contains a state with that name hash; otherwise the animator keeps its current
            // state.
            int stateNameHash = Animator.StringToHash(animationName);
            if (animator.HasState(0, stateNameHash))
            {
                animator.Play(stateNameHash);
            }
        }
        swfAudience.ShowInfo(false);
        // Forces an immediate render of the audience camera, so the post-render callback
        // registered above runs without waiting for the next frame.
        audienceCamera.Render();
    }

    #endregion UPDATE

    #region ADD_UI_DATA

    private void InitUI(bool debugLaunch = false)
    {
        // The in-game options state is popped first when it is on top, so the clear-screen and
        // audience states are pushed onto the stack beneath it.
        if (UIManager.Get().GetCurrentState() == UIManager.Get().GetState<UIStateInGameOptions>())
        {
            UIManager.Get().PopState<UIStateInGameOptions>(true);
        }
        // restore state after popStates...
        UIManager.Get().PushState<UIStateClearScreen>();
        // Pushed in this order; OnStageDisabled pops UIStateAudience first and UIStateClearScreen
        // last, mirroring it.
        UIManager.Get().PushState<UIStateAudience>();
        this.swfAudience = UIManager.Get().GetState<UIStateAudience>().GetSWF(typeof(SWFAudience)) as SWFAudience;

        //setup callbacks for swf
        if (!debugLaunch)
        {
            this.swfAudience.onGoodByeButtonCallback = OnSWFGoodByeButton;
            this.swfAudience.onBackButtonCallback = OnSWFBackButton;
            this.swfAudience.onResponseDealCallback = OnSWFResponseDealButton;
            this.swfAudience.onRequestFeedbackCallback = OnSWFRequestFeedbackButton;
            this.swfAudience.onProposeDealCallback = OnSWFProposeDealButton;
            this.swfAudience.onNegociateButtonCallback = OnSWFNegociateButton;
            this.swfAudience.onDeclareWarCallback = OnSWFDeclareWarButton;
            this.swfAudience.onTradeTableHideEnd = OnSWFHideTradeTableEnd;
            this.swfAudience.onTradeTableRestoreEnd = OnSWFTradeTableRestoreEnd;
            this.swfAudience.onBreakTreatButtonCallback = OnSWFBreakPactButton;
            this.swfAudience.onShowDropdownCallback = OnSWFShowDropDown;
            this.swfAudience.onHideDropdownCallback = OnSWFHideDropDown;
        }
        else
        {
            this.swfAudience.onGoodByeButtonCallback = this.CloseUI;
        }

        this.swfAudience.Init();

        // Marks the SWF as online only for human targets. The flag is not set back to false here.
        if (InteractsWithHumanPlayer())
        {
            this.swfAudience.SetIsOnline(true);
        }
    }

    /// <summary>
    /// Destroys every direct child of this stage object except the stage itself, logging a warning
    /// for each one. Launch calls it to clear leftovers from a previous audience, and
    /// OnStageDisabled calls it again after removing the current instance. Iteration runs from the
    /// end, and any exception is logged rather than thrown.
    /// </summary>
    private void DestroyChildrens()
    {
        try
        {
            // GetComponentsInChildren includes inactive objects (true) and this object itself; the
            // parent filter keeps only direct children.
            var childs = gameObject.GetComponentsInChildren<Transform>(true).Where(m => m.parent == this.transform).ToArray();
            for (int i = childs.Length - 1; i >= 0; i--)
            {
                // skip "this" Transform...
                if (childs[i] == this.transform)
                {
                    continue;
                }
                string msg = "[StageAudienceView] Destroy Child: [{0}] this should not happen! CHECK WHY GAMEOBJECT ARE NOT DELETED CORRECTLY ON OnStageDisabled()!";
                msg = StringEnrichment.Format(msg, childs[i].gameObject.name);
                UnityEngine.Debug.LogWarning(msg);
                Destroy(childs[i].gameObject);
            }
        }
        catch (Exception e)
        {
            Client.LogError(e.Message);
        }
    }

    #endregion CALLBACK

    #region HELPERS

    /// <summary>
    /// A null relationship, as before Launch, after OnStageDisabled or during an Antaran audience,
    /// counts as not human.
    /// </summary>
    public bool InteractsWithHumanPlayer()
    {
        if (Client.Get() != null && this.relationShip != null)
        {
            return !this.relationShip.target.IsAIControlled();
        }

        return false;
    }

    private bool ShowAudienceEventOnOnline(EventKey eventKey)
    {
        // Looks up serialized AudienceEvent data by the lower-cased enum name, for example
        // AUDIENCE_END_SESSION becomes "audience_end_session", and returns its showInMultiplayer
        // flag.
        return SerializedData<Backend.Diplomacy.AudienceEvent>.Get(eventKey.ToString().ToLower()).showInMultiplayer;
    }

    public bool ShowAudienceMessageOnOnline(MessageAudienceFrontend message)
    {
        return ShowAudienceEventOnOnline(message.GetAudienceEventData().GetEventKey());
    }

    /// <summary>
    /// Created because some flow can arrive to a empty 3d scene... UI/SWF Camera doesn't exist and we have a missing camera ref..
    /// this a temporal solutions
    /// </summary>
    private void InitNon3DScenes()
    {
        // The helper camera, listener and render settings are added to the stage object once and
        // afterwards only re-enabled. OnStageDisabled disables them again.
        if (cameraHelper == null)
        {
            this.cameraHelper = base.gameObject.AddComponent<Camera>();
        }
        this.cameraHelper.enabled = true;
        this.cameraHelper.backgroundColor = Color.black;
        this.audienceCamera = this.cameraHelper;

        if (this.audioListenerHelper == null)
        {
            this.audioListenerHelper = base.gameObject.AddComponent<AudioListener>();
        }
        this.audioListenerHelper.enabled = true;

        if (this.renderSettingsHelper == null)
        {
            this.renderSettingsHelper = base.gameObject.AddComponent<RenderSettingsApply>();
        }
        this.renderSettingsHelper.enabled = true;
        this.renderSettingsHelper.Apply();
    }

    #endregion HELPERS

    #region MESSAGE_LOGIC

    /// <summary>
    /// Filter run by AddMessage. It drops war-declaration replies that the joining civilization
    /// sends when the declaration says not to show the event and the reply concerns an alliance or
    /// a war declared on someone. It also drops deal feedback or responses that arrive when no
    /// stage is launched, which the log text ties to an earlier forced close.
    /// </summary>
    private bool ShowMessage(MessageAudienceFrontend message)
    {
        bool show = true;
        if(message.GetWarDeclarationInformation() != null)
        {
            var dec = message.GetWarDeclarationInformation();
            if(message.GetSenderID() == dec.GetJoinerID() && !dec.ShowAudienceEvent())
            {
                if (dec.ReponseToAlliance() || dec.ReponseToDeclareWarOn())
                {
                    show = false;
                }
            }
        }
        if (message.isDealFeedBack() || message.IsDealResponse())
        {
            if (!stageLaunched)
            {
                var logmsg = "[StageAudienceView] OnMessage() -> ShowMessage(): ingnored message: [{0}] because is a dealFeedback/response form another session. There is forcedClose this stage when AI Emperor wait for response?";
                logmsg = StringEnrichment.Format(logmsg, message.GetAudienceEventData().GetEventKey().ToString());
                Client.LogWarning(logmsg);
                show = false;
            }
        }
        
        return show;
    }

    /// <summary>
    /// Rejected messages are neither queued nor sent to telemetry. Telemetry errors are logged so
    /// they never stop the message from being queued.
    /// </summary>
    public void AddMessage(MessageAudienceFrontend message)
    {
        if (!ShowMessage(message))
        {
            return;
        }
        pendingMessages.Add(message);

        try 
        {
            Telemetry.Instance.AddEvent(GetTelemetryClientEventAudience(message));
        }
        catch (Exception e) 
        {
            Client.LogError("[StageAudienceView] Error on GetTelemetryClientEventAudience()! check follow exception: ");
            Client.LogException(e);
        }
    }

    public bool IsDealBlocked()
    {
        return this.isDealBlocked;
    }

    /// <summary>
    /// Chooses the SWF panel state from the message being played, starting from EXIT. A message
    /// with a deal stores it as currentDeal. A proposal shows the declaration or proposition view
    /// and blocks the deal. Feedback returns to NEGOCIATIONS. A response or reaction goes to
    /// NEGOCIATIONS, MAIN or EXIT depending on acceptance and on pending forced-close messages.
    /// Without a deal, only HELLO (MAIN) and HEAR_OFFER (NEGOCIATIONS) change the default.
    /// </summary>
    private void ApplyVisualUIChanges(MessageAudienceFrontend message)
    {
        // update deal
        var newState = SWFAudience.SWFAudienceState.EXIT;
        dealProposalType = message.dealProposalType;
        // Reset for every message; only a deal proposal sets it back to true below.
        this.isDealBlocked = false;
        if (message.GetDeal() != null)
        {
            var endDeal = message.GetDeal();
            SetCurrentDeal(endDeal);

            // deal can be proposed by User/Ai
            if (message.IsDealProposal())
            {
                if (MessagesHelper.IsDeclarationDeal(endDeal))
                {
                    swfAudience.ShowDeclarationState();
                    newState = SWFAudience.SWFAudienceState.EMPTY;
                }
                else
                {
                    swfAudience.ShowPropositionState(endDeal);
                    // The proposition view sets the SWF state itself, so newState takes that state
                    // and the ChangeState at the end is skipped.
                    newState = swfAudience.GetCurrentState();
                }

                this.isDealBlocked = true;
                swfAudience.UpdateDeal(currentDeal);
            }
            else if (message.isDealFeedBack())
            {
                //We show the deal accepted or declined ( showing that accepted items wil be removed and declined items will be put red).
                swfAudience.UpdateDeal(currentDeal);
                //We go back in Negotiation state.
                newState = SWFAudience.SWFAudienceState.NEGOCIATIONS;
                RestoreTradeTable();
            }
            else if (message.IsDealResponse() || message.IsReaction())
            {
                // GetLastMessage here still returns the previously played message, because
                // PlayAudienceEvent stores the current one only after this method returns.
                if (MessagesHelper.IsDealRejected(message))
                {
                    if (message.GetAudienceEventData().GetEventKey() != EventKey.AUDIENCE_END_SESSION)
                    {
                        newState = SWFAudience.SWFAudienceState.EXIT;
                        if (this.GetLastMessage() != null)
                        {
                            // check if has forceClose targetMessage... if has it, we don't show the Negotiate panel!
                            bool showNegotiatePanel = !substateMachine.GetTargetMessages().Any(m => m.GetForcedCloseAudienceView());
                            if (showNegotiatePanel)
                            {
                                newState = SWFAudience.SWFAudienceState.NEGOCIATIONS;
                                RestoreTradeTable();
                            }
                        }
                    }
                }
                else if (MessagesHelper.IsDealAccepted(message) ||
                        MessagesHelper.IsDemandRejected(message, GetRelationship().target.ID) ||
                        MessagesHelper.IsDemandAccepted(message, GetRelationship().target.ID))
                {
                    // restore status to dealItems
                    swfAudience.ChangeState(SWFAudience.SWFAudienceState.EMPTY);
                    newState = SWFAudience.SWFAudienceState.EXIT;

                    // check if there has forcedMessageEvent on both MessageLists
                    bool forcedClosePending = !this.pendingMessages.Any(m => m.GetForcedCloseAudienceView());
                    bool forcedCloseSubstate = !substateMachine.GetMessages().Any(m => m.GetForcedCloseAudienceView());

                    // Example: an accepted non-declaration deal with no forced-close messages and
                    // a previous message ends on MAIN. If the deal is a keep-promise offensive or
                    // defensive pact, it ends on EXIT instead.
                    if (forcedClosePending && forcedCloseSubstate)
                    {
                        // show main panel if need
                        if (GetLastMessage() != null)
                        {
                            newState = SWFAudience.SWFAudienceState.MAIN;
                        }

                        // show Exit panel if need
                        if (message.GetDeal().IsKeepPromiseOffensivePact() || message.GetDeal().IsKeepPromiseDefensivePact())
                        {
                            newState = SWFAudience.SWFAudienceState.EXIT;
                        }
                    }
                }

                // update deal after accept/reject feedBacK
                swfAudience.UpdateDeal(currentDeal);
            }
            else if (message.GetAudienceEventData().GetEventKey() == EventKey.AUDIENCE_HELLO)
            {
                // main panel after introduce cutScene
                newState = SWFAudience.SWFAudienceState.NEGOCIATIONS;
                swfAudience.UpdateDeal(currentDeal);
            }
        }
        else if (message.GetAudienceEventData().GetEventKey() == EventKey.AUDIENCE_HELLO)
        {
            // main panel after introduce cutScene
            newState = SWFAudience.SWFAudienceState.MAIN;
        }
        else if (message.GetAudienceEventData().GetEventKey() == EventKey.AUDIENCE_HEAR_OFFER)
        {
            newState = SWFAudience.SWFAudienceState.NEGOCIATIONS;
        }

        // ChangeState is called only on a real change, so a state already set above, such as the
        // proposition view, is not reapplied.
        if (swfAudience.GetCurrentState() != newState)
        {
            swfAudience.ChangeState(newState);
        }
        RefreshGoodByeButtonLabel();
        swfAudience.RefreshAudienceData();
    }

    /// <summary>
    /// Refreshes the character's tone from the target's current view of the player, then schedules
    /// a stage close for messages flagged to force-close the view.
    /// </summary>
    private void ApplyOtherChanges(MessageAudienceFrontend message)
    {
        Relationship.DiplomaticTone tone = GetRelationship().GetInverseRelationship().GetDiplomaticTone();
        if (audienceCharacterController != null)
        {
            audienceCharacterController.SetCurrentDiplomaticTone(tone);
        }

        if (message.GetForcedCloseAudienceView())
        {
            // request close stage if need...
            RequestCloseStageWhenEventFinish(message.GetAudienceEventData());
        }
    }

    #endregion MESSAGE_LOGIC

    #region UPDATE

    /// <summary>
    /// Each pass moves the target's inbox messages into the sub-state machine and ticks it, every
    /// frame until a first message has played and then every updateRate. Independently of the pump,
    /// it checks the multiplayer wait stopwatch and force-closes the audience once the AI has
    /// waited maxTimeAIWaitHumanResponse seconds.
    /// </summary>
    public override void Update()
    {
        bool update = false;    // start with no update to avoid frame delay on mayor first messages (init presence... battle not prize)

        if (lastPlayedMessage == null)
        {
            update = true;
        }

        this.updateTimer += Time.deltaTime;
        // The timer is reset to zero rather than reduced by updateRate. At 60 frames per second
        // (deltaTime about 0.0167) a pass runs roughly every ten frames.
        if (this.updateTimer >= updateRate)
        {
            this.updateTimer = 0;
            update = true;
        }

        if (update)
        {
            update = false;

            if (this.pendingMessages.Count() > 0 && GetRelationship() != null)
            {
                // Messages from other senders stay in the inbox for their own audience.
                List<MessageAudienceFrontend> pendingMessageTarget = this.GetMessagesByID(pendingMessages, GetRelationship().target.ID);
                this.substateMachine.AddPendingMessages(pendingMessageTarget);
                // Except returns distinct elements, so duplicate references among the remaining
                // messages collapse into one.
                this.pendingMessages = pendingMessages.Except(pendingMessageTarget).ToList();
            }

            this.substateMachine.Update();
        }

        // check for disconnection			
        if (this.aiWaitResponseStopWatch.IsRunning
            && this.aiWaitResponseStopWatch.ElapsedMilliseconds / 1000f >= this.maxTimeAIWaitHumanResponse)
        {
            this.aiWaitResponseStopWatch.Stop();
            Client.Get().DispatchMessage(new MessageOnMultiplayerTimerAudience(MessageOnMultiplayerTimerAudience.State.Ended));
            this.OnForcedClose();
        }
    }

    /// <summary>
    /// Shows "next" while the machine still holds messages from the target and "good bye"
    /// otherwise, matching the input chosen in OnSWFGoodByeButton.
    /// </summary>
    private void RefreshGoodByeButtonLabel()
    {
        var targetMessages = substateMachine.GetTargetMessages();
        var label = Localization.Get().GetText(goodByeLabel);
        if (targetMessages.Count() > 0)
        {
            label = Localization.Get().GetText(nextLabel);
        }
        swfAudience.SetGoodbyeButtonLabel(label);
    }

    /// <summary>
    /// Callback through which the sub-state machine plays a message. The UI panel state is applied
    /// first, then the tone and any forced close, then the animation or plain text. With a human
    /// target, events whose data says not to show in multiplayer are skipped. The message is then
    /// recorded as last played, and the multiplayer wait timer starts when an AI waits on a locked
    /// message.
    /// </summary>
    private void PlayAudienceEvent(MessageAudienceFrontend message, bool cancel = false)
    {
        if (cancel)
        {
            this.swfAudience.HideMessage();
        }

        ApplyVisualUIChanges(message);

        var showAudienceEvent = true;
        //On Online Mode only play the message if it's attribute 'show in multiplayer' is true.
        if (InteractsWithHumanPlayer() && ShowAudienceEventOnOnline(message.GetAudienceEventData().GetEventKey()) == false)
        {
            showAudienceEvent = false;
        }

        ApplyOtherChanges(message);

        if (showAudienceEvent)
        {
            if (audienceCharacterController != null)
            {
                // Without a character controller, the text is written to the SWF directly, so
                // audiences with no animated character still show dialogue.
                audienceCharacterController.PlayAudienceEventType(message.GetAudienceEventData(), cancel);
            }
            else
            {
                swfAudience.ShowTextFromAudienceEventData(message.GetAudienceEventData());
            }
        }

        lastPlayedMessage = message;

        // Start server timer
        if (!InteractsWithHumanPlayer()
            && NetworkLayer.Get().IsMultiplayer()
            && Client.GetUniverse().MultiplayerTurnTime > 0
            && GetLastMessage().IsAILocked())
        {
            aiWaitResponseStopWatch.Reset();
            aiWaitResponseStopWatch.Start();
            Client.Get().DispatchMessage(new MessageOnMultiplayerTimerAudience(MessageOnMultiplayerTimerAudience.State.Started));
        }
    }

    /// <summary>
    /// The character controller calls this when speech starts. Cancel events show no dialogue text.
    /// </summary>
    public void OnSpeak(EventKey eventKey, float elapsedTime)
    {
        if (eventKey != EventKey.AUDIENCE_CANCEL && eventKey != EventKey.AUDIENCE_SPECIAL_CANCEL)
        {
            swfAudience.ShowTextFromAudienceEventData(audienceCharacterController.GetCurrentAudienceEventData());
        }
    }

    private void OnPlayAudienceEvent(AudienceEventData data)
    {
        substateMachine.OnPlayAudienceEvent(data);
    }

    private void OnFinishAudienceEvent(AudienceEventData data)
    {
        substateMachine.OnFinishAudienceEvent(data);
    }

    private void OnSpeakActionEndEvent(AudienceEventData data)
    {
        substateMachine.OnSpeakActionEndEvent(data);
    }

    #endregion UPDATE

    #region CALLBACKS

    /// <summary>
    /// Restores the trade table at once if its hide animation already finished. Otherwise it defers
    /// the restore to OnSWFHideTradeTableEnd through restoreTradeTableOnHideEnd.
    /// </summary>
    private void RestoreTradeTable()
    {
        if (this.tradeTableHideEnded)
        {
            this.tradeTableHideEnded = false;
            this.swfAudience.RestoreTradeTable();
        }
        else
        {
            this.restoreTradeTableOnHideEnd = true;
        }
    }

    private void HideTradeTable()
    {
        this.swfAudience.EnableTootlips(false);
        this.swfAudience.HideTradeTable();
    }

    /// <summary>
    /// End of the SWF trade-table hide. A human-target audience waiting to close, as set by
    /// OnResponseDealButton, closes the UI here. Otherwise, in NEGOCIATIONS, it either performs a
    /// deferred restore or records that the hide finished, and then notifies the current sub-state.
    /// </summary>
    private void OnSWFHideTradeTableEnd()
    {
        if(InteractsWithHumanPlayer() && closeStageRequested)
        {
            this.closeStageRequested = false;
            CloseUI();
        }
        else
        {
            if (swfAudience.GetCurrentState() == SWFAudience.SWFAudienceState.NEGOCIATIONS)
            {
                if (restoreTradeTableOnHideEnd == true)
                {
                    this.restoreTradeTableOnHideEnd = false;
                    this.swfAudience.RestoreTradeTable();
                }
                else
                {
                    this.tradeTableHideEnded = true;
                }
            }
            substateMachine.OnHideTradeTableEnd();
        }
    }

    private void OnSWFTradeTableRestoreEnd()
    {
        // Tooltips turned off by HideTradeTable come back only once the restore animation has
        // finished.
        this.swfAudience.EnableTootlips(true);
        this.substateMachine.OnTradeTableRestoreEnd();
    }

    private void OnSWFBackButton()
    {
        SetCurrentDeal(null);
        swfAudience.ShowMainState();
        this.substateMachine.OnUserInput(SubStateMachine.UserInput.BACK_BUTTON);
    }

    private void OnSWFGoodByeButton()
    {
        // Input is ignored while WaitingResponseState is current.
        if (substateMachine.IsWaitingResponse())
        {
            return;
        }

        var targetMessages = substateMachine.GetTargetMessages();
        var inputAction = SubStateMachine.UserInput.GOODBYE_BUTTON;
        if (targetMessages.Count() > 0)
        {
            inputAction = SubStateMachine.UserInput.NEXT_BUTTON;
        }

        this.substateMachine.OnUserInput(inputAction);
    }

    private void OnSWFResponseDealButton(Deal deal, bool response)
    {
        this.substateMachine.OnUserInput(SubStateMachine.UserInput.RESPONSE_DEAL_BUTTON, deal, response);
    }

    private void OnSWFRequestFeedbackButton(Deal deal)
    {
        this.substateMachine.OnUserInput(SubStateMachine.UserInput.REQUEST_FEEDBACK_BUTTON, deal);
    }

    private void OnSWFProposeDealButton(Deal deal)
    {
        this.substateMachine.OnUserInput(SubStateMachine.UserInput.PROPOSE_DEAL_BUTTON, deal);
    }

    private void OnSWFNegociateButton()
    {
        this.substateMachine.OnUserInput(SubStateMachine.UserInput.NEGOCIATE_BUTTON);
    }

    private void OnSWFDeclareWarButton()
    {
        this.substateMachine.OnUserInput(SubStateMachine.UserInput.DECLARE_WAR_BUTTON);
    }

    private void OnSWFBreakPactButton(DealItem dealItemToBroke)
    {
        this.substateMachine.OnUserInput(SubStateMachine.UserInput.BREAK_PACT_BUTTON, dealItemToBroke);
    }
    
    private void OnSWFShowDropDown()
    {
    }

    private void OnSWFHideDropDown()
    {
    }

    /// <summary>
    /// Stores the deal shown on the trade table. When every item of the deal was rejected, it works
    /// on Clone()'s result, resets each offer and demand item's status and stores that instead, so
    /// currentDeal is then not the reference passed in.
    /// </summary>
    private void SetCurrentDeal(Deal deal)
    {
        currentDeal = deal;

        if (deal != null && deal.AllDealItemsAreRejected())
        {
            var cloneDeal = deal.Clone();
            var offerList = cloneDeal.GetOffer().ToList();
            var demandList = cloneDeal.GetDemand().ToList();

            foreach (DealItem dealItem in offerList)
            {
                dealItem.RestartStatus();
            }

            foreach (DealItem dealItem in demandList)
            {
                dealItem.RestartStatus();
            }

            currentDeal = cloneDeal;
        }
    }
    #endregion CALLBACK

    #region GET
    public Deal GetCurrentStageDeal()
    {
        return currentDeal;
    }
    public MessageAudienceFrontend GetLastMessage()
    {
        return this.lastPlayedMessage;
    }

    public Relationship GetRelationship()
    {
        return this.relationShip;
    }

    #endregion GET

    #region SWF_POPUPS

    /// <summary>
    /// Shows a two-button popup. The continue and cancel actions are carried as button parameters
    /// and invoked by OnSWFPopupContinueButton or OnSWFPopupCancelButton.
    /// </summary>
    private void ShowSWFPopup(string popupTitle, string popupMessage, string okButtonLabel, string backButtonLabel, System.Action onContinue, System.Action onCancel = null)
    {
        UIManager.Get().ShowPopup(popupTitle, popupMessage,
        new ButtonData[] { new ButtonData(okButtonLabel, "CONTINUE", OnSWFPopupContinueButton, onContinue), new ButtonData(backButtonLabel, "CANCEL", OnSWFPopupCancelButton, onCancel) });
    }

    private void CloseSWFPopup()
    {
        UIManager.Get().ClosePopup();
    }

    private void OnSWFPopupContinueButton(object param)
    {
        UnityEngine.Debug.Log("OnContinueButton()");
        // The action runs only when the parameter's runtime type is exactly System.Action.
        if (param.GetType() == typeof(System.Action))
        {
            var onContinue = param as System.Action;
            if (onContinue != null)
            {
                onContinue();
            }
        }
    }

    private void OnSWFPopupCancelButton(object param)
    {
        UnityEngine.Debug.Log("OnCancelButton()");
        // onCancel is optional in ShowSWFPopup, so a null parameter simply does nothing.
        if (param != null && param.GetType() == typeof(System.Action))
        {
            var onCancel = param as System.Action;
            if (onCancel != null)
            {
                onCancel();
            }
        }
    }

    #endregion SWF_POPUPS

    #region INPUT

    public void CloseUI()
    {
        // The escape callback is unregistered before the SWF closes, so escape presses no longer
        // reach OnEscape.
        UIManager.Get().GetCurrentState().RegisterEscapeCallback(null);
        this.swfAudience.Close();
    }

    public void OnEscape()
    {
        this.swfAudience.BlurAudience("false");
        this.substateMachine.OnUserInput(SubStateMachine.UserInput.ESCAPE_BUTTON);
    }

    private bool fromDiplomacyStage, forceClosed;

    /// <summary>
    /// Ends the audience without the normal dialogue flow. forceClosed stops OnStageDisabled from
    /// returning to the diplomacy screen. An open deal is declined when the session cannot close
    /// cleanly. The current sub-state is told, then the stage is closed. Inbox messages that are
    /// not deal proposals are discarded, so proposals survive for a later audience.
    /// </summary>
    public bool OnForcedClose()
    {
        this.forceClosed = true;
        if (currentDeal != null && !this.substateMachine.CanCloseCurrentAudienceSession())
        {
            this.CancelCurrentDeal();
        }

        SubStateMachine.Instance.OnForcedClose();
        SubStateMachine.Instance.CloseStageRequest();

        for (int i = pendingMessages.Count - 1; i >= 0; i--)
        {
            if (MessagesHelper.CanRemoveMessage(pendingMessages[i]))
            {
                pendingMessages.RemoveAt(i);
            }
        }
        return true;
    }

    private void CancelCurrentDeal()
    {
        if (currentDeal != null)
        {
            // Declining goes through the same RESPONSE_DEAL_BUTTON path a player would use. It is
            // ignored if the machine has a state change pending.
            this.substateMachine.OnUserInput(SubStateMachine.UserInput.RESPONSE_DEAL_BUTTON, currentDeal, false);
        }
    }

    private void RequestCloseStageWhenEventFinish(AudienceEventData data)
    {
        // Going through EMPTY before EXIT makes the exit state change always happen, even if the
        // panel was already on EXIT.
        instance.GetSWFAudience().ChangeState(SWFAudience.SWFAudienceState.EMPTY);
        instance.GetSWFAudience().ChangeState(SWFAudience.SWFAudienceState.EXIT);
        this.eventToClose = data;
    }

    #endregion INPUT

    #region HELPERS

    private List<MessageAudienceFrontend> GetMessagesByID(List<MessageAudienceFrontend> messages, int ID)
    {
        return messages.Where(m => m.GetSenderID() == ID).ToList();
    }

    private bool stageLaunched;

    /// <summary>
    /// stageLaunched is cleared first, so deal responses arriving during teardown are dropped by
    /// ShowMessage. Popping the stage leads to OnStageDisabled.
    /// </summary>
    private void CloseStage()
    {
        this.stageLaunched = false;
        if (this.audienceCharacterController != null)
        {
            this.audienceCharacterController.Stop();
        }
        GameStage.Ref.PopStage();
    }

    /// <summary>
    /// Teardown in dependency order. It ends the multiplayer timer, captures the diplomacy return
    /// flag and the target ID before they are cleared, destroys the scene instance and leftovers,
    /// resets the SWF, the sub-state machine and all per-audience fields, and pops the two UI
    /// states pushed by InitUI. It then returns to the diplomacy stage for the same target when the
    /// audience came from there and was not force-closed.
    /// </summary>
    public override void OnStageDisabled()
    {
        base.OnStageDisabled();

        if (!InteractsWithHumanPlayer()
            && NetworkLayer.Get().IsMultiplayer()
            && Client.GetUniverse().MultiplayerTurnTime > 0)
        {
            aiWaitResponseStopWatch.Stop();
            Client.Get().DispatchMessage(new MessageOnMultiplayerTimerAudience(MessageOnMultiplayerTimerAudience.State.Ended));
        }

        // fromDiplomacyStage... restore this state
        bool showDiplomacy = this.fromDiplomacyStage && !this.forceClosed;
        this.fromDiplomacyStage = false;
        this.forceClosed = false;
        // Stays -1 when there is no relationship, as after an Antaran audience.
        int ID = -1;
        if (GetRelationship() != null)
        {
            ID = this.GetRelationship().target.ID;
        }

        // Detached before Destroy so that DestroyChildrens below no longer finds it among the
        // stage's children.
        currentAudienceInstance.transform.SetParent(null);
        Destroy(currentAudienceInstance);
        this.currentAudienceInstance = null;

        DestroyChildrens();

        // Clear states		
        this.HideTradeTable();
        this.swfAudience.OnStageClose();
        // The machine returns to Idle and drops the target's messages while currentRelationShip
        // still identifies the target.
        this.substateMachine.OnCloseStage();
        this.currentDeal = null;
        this.onPreRender = false;
        if (audienceCharacterController != null)
        {
            this.audienceCharacterController.OnStageDisabled();
        }
        this.audienceCharacterController = null;
        if (this.currentAudienceInstance != null)
        {
            this.currentAudienceInstance.SetActive(false);
        }
        UIManager.Get().PopState<UIStateAudience>(true);

        Client.Get().OnMessage(new MessageOnScreenClosed(StageAudienceView.Identifier));

        // ---
        this.audienceCamera = null;
        if (this.audioListenerHelper != null)
        {
            this.audioListenerHelper.enabled = false;
        }
        if (this.renderSettingsHelper != null)
        {
            this.renderSettingsHelper.enabled = false;
        }
        if (this.cameraHelper != null)
        {
            this.cameraHelper.enabled = false;
        }
        GameStage.Ref.RestoreCamera();
        this.relationShip = null;
        this.restoreTradeTableOnHideEnd = false;
        this.tradeTableHideEnded = false;
        this.lastPlayedMessage = null;
        this.lastMessageAntaranEventFrontend = null;
        this.eventToClose = null;
        this.closeStageRequested = false;
        this.swfAudience.HideDispositionBar();

        //restore clear state
        UIManager.Get().PopState<UIStateClearScreen>(true);

        // Restore diplomacy screen
        if (showDiplomacy)
        {
            AudioManager.Ref.Play("MUSIC_AMBIENT");
            GameStage.Ref.SetCurrent<StageDiplomacyView>();
            GameStage.Ref.GetStage<StageDiplomacyView>().Launch(ID);
        }
    }

    /// <summary>
    /// Builds an "Audience" telemetry event describing who is speaking to the local player and with
    /// what dialogue. It returns null when telemetry is off, event creation fails, the message is
    /// null or the message is not addressed to the local civilization.
    /// </summary>
    public Telemetry.TelemetryEvent GetTelemetryClientEventAudience(MessageAudienceFrontend message)
    {
        if (!Telemetry.UseTelemetry())
            return null;

        var e = Telemetry.CreateTelemetryEvent("Audience");
        if (e == null || message == null || message.GetTargetID() != Backend.Core.Client.GetLocalCivilizationID())
            return null;

        Civilization civLocal = Client.GetLocalPlayerCivilization();

        e.Add("game_id", Client.Get().GetGameID());

        string raceKey = civLocal.race.key;
        // Custom races report their stereotype instead of their own key.
        if (civLocal.race.isCustom)
            raceKey = civLocal.race.stereotype;
        e.Add("player_race_key", raceKey);
        e.Add("is_custom_race", civLocal.race.isCustom);
        e.Add("is_artificial_intelligence", civLocal.IsAIControlled());
        e.Add("turn_number", civLocal.universe.turn);



        Civilization civTarget = civLocal.universe.GetObject(message.GetTargetID()) as Civilization;
        Civilization civOrigin = civLocal.universe.GetObject(message.GetSenderID()) as Civilization;

        e.Add("sender_race_key", civOrigin.race.key);
        e.Add("target_race_key", civTarget.race.key);
        // Disposition is read from the target's relationship toward the sender; tone and status
        // come from the sender's relationship toward the target.
        e.Add("sender_disposition", civTarget.GetRelationshipWith(civOrigin).GetCurrentDisposition().ToString());
        e.Add("sender_emperor_name", civOrigin.EmperorName);
        e.Add("diplomatic_tone", civOrigin.GetRelationshipWith(civTarget).GetDiplomaticTone().ToString());
        e.Add("diplomatic_status", civOrigin.GetRelationshipWith(civTarget).GetDiplomaticStatus().ToString());
        e.Add("audience_event_key", message.GetAudienceEventData().GetEventKey().ToString());
        e.Add("audience_type_key", message.GetAudienceEventData().GetTypeKey().ToString());
        e.Add("audience_context_key", message.GetAudienceEventData().GetContextKey().ToString());
        e.Add("animation_state", message.GetAudienceEventData().GetAnimationStateName());
        e.Add("dialog_key", message.GetAudienceEventData().GetTextContext().GetDialogKey());
        e.Add("description_key", message.GetAudienceEventData().GetTextContext().GetDescriptionKey());

        string audioClip = string.Empty;
        var eventLookupString = message.GetAudienceEventData().GetEventKey().ToString().ToLower();
        var typeLookupString = message.GetAudienceEventData().GetTypeKey().ToString();
        // The audio clip stays empty when the serialized event has no entry for the message's type
        // key.
        if(SerializedData<AudienceEvent>.Get(eventLookupString).GetByType(typeLookupString) != null)
        {
            audioClip = SerializedData<AudienceEvent>.Get(eventLookupString).GetByType(typeLookupString).soundFile;
        }
        e.Add("audio_clip", audioClip);

        return e;
    }


    #endregion HELPERS

    #region EventMessagesHelpers

    public static class MessagesHelper
    {
        /// <summary>
        /// Order of this array is the play priority used by SortMessagesByPriority, defeat first
        /// and reminders last.
        /// </summary>
        private static EventKey[] priorityEvents = new EventKey[]
        {
            EventKey.AUDIENCE_DEFEAT,
			EventKey.AUDIENCE_REACT_TO_ATTACK,
		    EventKey.AUDIENCE_REACT_TO_ATTACK_EXTERNAL,
            EventKey.AUDIENCE_PRAISE,
            EventKey.AUDIENCE_REACT_TO_BETRAYAL,
            EventKey.AUDIENCE_REACT_TO_PROPOSAL_ACCEPT,
			EventKey.AUDIENCE_REACT_TO_PROPOSAL_DECLINE,
            EventKey.AUDIENCE_REMINDER,
        };

        /// <summary>
        /// Messages of these kinds are played ahead of everything else by PlayingState. They may
        /// also flush the target's queue, unless a deal proposal is in it.
        /// </summary>
        private static EventKey[] removableAllMessages = new EventKey[]
        {
            EventKey.AUDIENCE_DEFEAT,
            EventKey.AUDIENCE_WAR_DECLARATION,
            EventKey.AUDIENCE_REACT_TO_BETRAYAL,
		    EventKey.AUDIENCE_REACT_TO_ATTACK,
		    EventKey.AUDIENCE_REACT_TO_ATTACK_EXTERNAL,
        };
        private static EventKey[] eventsToShowExitState = new EventKey[]
        {
            EventKey.AUDIENCE_INTRODUCTION,
            EventKey.AUDIENCE_DEFEAT,
            EventKey.AUDIENCE_REACT_TO_BETRAYAL,
            EventKey.AUDIENCE_END_SESSION
        };

        public static IEnumerable<MessageAudienceFrontend> GetMessagesCanRemoveAllPendingMessages(IEnumerable<MessageAudienceFrontend> messages)
        {
            return messages.Where(m => removableAllMessages.Contains(m.GetAudienceEventData().GetEventKey()));
        }

        /// <summary>
        /// Output starts with messages whose key is in priorityEvents, grouped in that array's
        /// order and in input order within a key, followed by the rest. Example: [REMINDER, HELLO,
        /// DEFEAT] becomes [DEFEAT, REMINDER, HELLO]. Except returns distinct elements, so repeated
        /// non-priority references appear once.
        /// </summary>
        public static IEnumerable<MessageAudienceFrontend> SortMessagesByPriority(IEnumerable<MessageAudienceFrontend> messages)
        {
            var priorityMessages = messages.Where(m => priorityEvents.Contains(m.GetAudienceEventData().GetEventKey())).ToList();
            var nonPriorityMessages = messages.Except(priorityMessages).ToList();

            var result = new List<MessageAudienceFrontend>();
            for (int i = 0; i < priorityEvents.Length; i++)
            {
                for (int j = 0; j < priorityMessages.Count; j++)
                {
                    if (priorityEvents[i] == priorityMessages[j].GetAudienceEventData().GetEventKey())
                    {
                        result.Add(priorityMessages[j]);
                    }
                }
            }

            result.AddRange(nonPriorityMessages);
            return result;
        }

        /// <summary>
        /// True when no message is a deal proposal; an empty sequence also gives true.
        /// </summary>
        public static bool CanRemovePendingMessages(IEnumerable<MessageAudienceFrontend> messages)
        {
            bool ret = false;
            var found = messages.FirstOrDefault(m => !CanRemoveMessage(m));
            if (found == null)
            {
                ret = true;
            }
            return ret;
        }

        public static bool CanRemoveMessage(MessageAudienceFrontend message)
        {
            return !message.IsDealProposal();
        }

        public static bool HasMoreMessagesFromID(IEnumerable<MessageAudienceFrontend> messages, int id)
        {
            return messages.FirstOrDefault(p => p.GetSenderID() == id) != null;
        }

        public static IEnumerable<MessageAudienceFrontend> GetMessagesByID(IEnumerable<MessageAudienceFrontend> messages, int id)
        {
            return messages.Where(p => p.GetSenderID() == id);
        }

        /// <summary>
        /// True for event keys without serialized data, logged as invalid. Also true for a simple
        /// warning that has no deal, and for the keys in eventsToShowExitState.
        /// </summary>
        public static bool MustShowExitStateUI(MessageAudienceFrontend message)
        {
            if (SerializedData<AudienceEvent>.Get(message.GetAudienceEventData().GetEventKey().ToString().ToLower()) == null)
            {
                UnityEngine.Debug.LogError("Message has an invalid EventKey - forcing Exit State UI");
                return true;
            }

            if (message.GetDeal() == null && message.GetNegociateActionType() == MessageAudienceFrontend.AudienceNegociateActionType.SIMPLE)
            {
                if (message.GetAudienceEventData().GetEventKey() == EventKey.AUDIENCE_WARNING)
                {
                    return true;
                }
            }

            return eventsToShowExitState.Contains(message.GetAudienceEventData().GetEventKey());
        }

        /// <summary>
        /// A deal counts as a declaration when either side holds a settlement warning, espionage
        /// warning or keep-promise pact item.
        /// </summary>
        public static bool IsDeclarationDeal(Backend.Diplomacy.Deal deal)
        {
            return deal.HasItemType(typeof(SettlementWarning), Deal.ItemSide.Demand) ||
                deal.HasItemType(typeof(SettlementWarning), Deal.ItemSide.Offer) ||
                deal.HasItemType(typeof(EspionageWarning), Deal.ItemSide.Demand) ||
                deal.HasItemType(typeof(EspionageWarning), Deal.ItemSide.Offer) ||
                deal.HasItemType(typeof(KeepPromiseOffensivePact), Deal.ItemSide.Demand) ||
                deal.HasItemType(typeof(KeepPromiseOffensivePact), Deal.ItemSide.Offer) ||
                deal.HasItemType(typeof(KeepPromiseDefensivePact), Deal.ItemSide.Demand) ||
                deal.HasItemType(typeof(KeepPromiseDefensivePact), Deal.ItemSide.Offer);
        }

        /// <summary>
        /// Accepted and rejected cover ordinary deals; the demand checks below cover declaration
        /// deals only.
        /// </summary>
        public static bool IsDealAccepted(MessageAudienceFrontend message)
        {
            return message.IsDealResponse() && message.GetDealResponse() && !IsDeclarationDeal(message.GetDeal());
        }

        public static bool IsDealRejected(MessageAudienceFrontend message)
        {
            return message.IsDealResponse() && !message.GetDealResponse() && !IsDeclarationDeal(message.GetDeal());
        }

        /// <summary>
        /// Also requires the deal's receiver to be the given civilization. Callers pass the
        /// audience target's ID.
        /// </summary>
        public static bool IsDemandAccepted(MessageAudienceFrontend message, int acceptedBy)
        {
            return message.GetDeal() != null && message.GetDeal().receiver.ID == acceptedBy && message.IsDealResponse() && message.GetDealResponse() && IsDeclarationDeal(message.GetDeal());
        }

        public static bool IsDemandRejected(MessageAudienceFrontend message, int rejectedBy)
        {
            return message.GetDeal() != null && message.GetDeal().receiver.ID == rejectedBy && message.IsDealResponse() && !message.GetDealResponse() && IsDeclarationDeal(message.GetDeal());
        }
    }

    #endregion EventMessagesHelpers

    #region SUBSTATE_MACHINE

    /// <summary>
    /// Drives message playback and input for one audience. It holds the messages handed over by
    /// Update and routes SWF input and character events to the current sub-state. State changes
    /// requested while a state is active are applied on the next Update, so a state never swaps
    /// itself out mid-call.
    /// </summary>
    private class SubStateMachine
    {
        public enum UserInput
        {
            ESCAPE_BUTTON,
            RESPONSE_DEAL_BUTTON,
            PROPOSE_DEAL_BUTTON,
            REQUEST_FEEDBACK_BUTTON,
            GOODBYE_BUTTON,
            NEXT_BUTTON,
            NEGOCIATE_BUTTON,
            DECLARE_WAR_BUTTON,
            BREAK_PACT_BUTTON,
            BACK_BUTTON
        }

        /// <summary>
        /// Messages handed over by Update. They are removed as they are played, and the target's
        /// remaining ones are dropped by OnCloseStage.
        /// </summary>
        private List<MessageAudienceFrontend> messages = new List<MessageAudienceFrontend>();

        private Dictionary<Type, State> subStates = new Dictionary<Type, State>();

        private System.Action<MessageAudienceFrontend, bool> playMessage;

        private System.Action closeStage;

        private State currentSubState;

        /// <summary>
        /// Deferred target of ChangeState. While it is set, OnUserInput ignores input.
        /// </summary>
        private State nextState;

        private Relationship currentRelationShip;

        public SubStateMachine()
        {
            subStates.Add(typeof(IdleState), new IdleState());
            subStates.Add(typeof(PlayingState), new PlayingState());
            subStates.Add(typeof(WaitingResponseState), new WaitingResponseState());

            // The sub-states reach the machine through this static handle, so the most recently
            // constructed machine is the one they use.
            instance = this;
        }

        private static SubStateMachine instance = null;

        public static SubStateMachine Instance
        {
            get
            {
                return instance;
            }
        }

        public void OnAwake()
        {
            subStates.Values.ToList().ForEach(m => m.OnSubStateMachineAwake());
            ChangeState(typeof(IdleState));
        }

        public IEnumerable<MessageAudienceFrontend> GetMessages()
        {
            return messages;
        }

        public IEnumerable<MessageAudienceFrontend> GetTargetMessages()
        {
            return messages.Where(p => p.GetSenderID() == GetTargetID());
        }

        public State GetCurrentSubState()
        {
            return currentSubState;
        }

        public void OnLaunch(Relationship relationShip)
        {
            currentRelationShip = relationShip;
            // IdleState starts playing; Playing and WaitingResponse log the unexpected relaunch,
            // and WaitingResponse also unlocks.
            currentSubState.OnLaunchAction();
        }

        public void SetPlayMessageCallback(Action<MessageAudienceFrontend, bool> callback)
        {
            this.playMessage = callback;
        }

        public void Update()
        {
            // The pending transition is applied before ticking, so the new state's Update runs in
            // the same pass as its OnStateEnter.
            if (nextState != null)
            {
                SwitchToNextState(nextState);
                nextState = null;
            }

            currentSubState.Update();
        }

        public void SetCloseStageCallback(Action callback)
        {
            this.closeStage = callback;
        }

        public void AddPendingMessages(IEnumerable<MessageAudienceFrontend> pendingMessages)
        {
            messages.AddRange(pendingMessages);
        }

        public void ChangeState(Type stateType)
        {
            // Rejects the abstract base and any type not derived from State, logging an error and
            // leaving the state unchanged.
            if (stateType == typeof(State) || !stateType.IsSubclassOf(typeof(State)))
            {
                UnityEngine.Debug.LogError("[StageAudienceView] {SubStateMachine} ChangeState Error: stateType: " + stateType + " is not deribate of State class");
                return;
            }
            if (currentSubState != null)
            {
                // With an active state, the switch is only recorded and happens on the next
                // Update. With none, as during OnAwake, it happens at once.
                this.nextState = subStates[stateType];
            }
            else
            {
                SwitchToNextState(subStates[stateType]);
            }
        }

        private void SwitchToNextState(State nextState)
        {
            if (currentSubState != null)
            {
                currentSubState.OnStateExit();
            }
            currentSubState = nextState;
            // This assigns the parameter, not the field; Update clears the field after this call.
            nextState = null;
            currentSubState.OnStateEnter();
        }

        public void RemoveAllTargetMessages()
        {
            // Uses GetTargetID, so it requires currentRelationShip to be set by OnLaunch.
            messages.RemoveAll(m => m.GetSenderID() == GetTargetID());
        }

        public void RemoveMessages(IEnumerable<MessageAudienceFrontend> messagesToRemove)
        {
            HashSet<MessageAudienceFrontend> setToRemove = new HashSet<MessageAudienceFrontend>(messagesToRemove);
            messages.RemoveAll(x => setToRemove.Contains(x));
        }

        public void RemoveMessage(MessageAudienceFrontend message)
        {
            // Removes every occurrence of the reference. A null message removes nothing.
            for (int i = messages.Count() - 1; i >= 0; i--)
            {
                if (messages[i] == message)
                {
                    messages.RemoveAt(i);
                }
            }
        }

        public void PlayMessage(MessageAudienceFrontend message, bool cancel)
        {
            if (this.playMessage != null)
            {
                this.playMessage(message, cancel);
            }
        }

        public void OnPlayAudienceEvent(AudienceEventData data)
        {
            currentSubState.OnPlayAudienceEvent(data);
        }

        public void OnFinishAudienceEvent(AudienceEventData data)
        {
            currentSubState.OnFinishAudienceEvent(data);
        }

        public void OnSpeakActionEndEvent(AudienceEventData data)
        {
            currentSubState.OnSpeakActionEndEvent(data);
        }

        public void OnHideTradeTableEnd()
        {
            currentSubState.OnHideTradeTableEnd();
        }

        public void OnTradeTableRestoreEnd()
        {
            currentSubState.OnTradeTableRestoreEnd();
        }

        public int GetTargetID()
        {
            return currentRelationShip.target.ID;
        }

        public void CloseStageRequest()
        {
            if (this.closeStage != null)
            {
                this.closeStage();
            }
        }

        public void OnForcedClose()
        {
            currentSubState.OnForcedClose();
        }

        public bool IsWaitingResponse()
        {
            return currentSubState.GetType() == typeof(WaitingResponseState);
        }

        /// <summary>
        /// The deal argument is not used; the call only schedules WaitingResponseState.
        /// </summary>
        public void LockAndWaitResponse(Deal deal = null)
        {
            StageAudienceView.SubStateMachine.Instance.ChangeState(typeof(WaitingResponseState));
        }

        public void FreeLockState()
        {
            StageAudienceView.SubStateMachine.Instance.ChangeState(typeof(PlayingState));
        }

        /// <summary>
        /// ChangeState here only schedules Idle when a state is active; Idle is entered on the next
        /// Update.
        /// </summary>
        public void OnCloseStage()
        {
            ChangeState(typeof(IdleState));
            RemoveAllTargetMessages();
            subStates.Values.ToList().ForEach(m => m.OnSubStateMachineEnd());
        }

        #region INPUT

        public void OnUserInput(UserInput inputType)
        {
            OnUserInput(inputType, null, false, null);
        }

        public void OnUserInput(UserInput inputType, Deal deal)
        {
            OnUserInput(inputType, deal, false, null);
        }

        public void OnUserInput(UserInput inputType, Deal deal, bool response)
        {
            OnUserInput(inputType, deal, response, null);
        }

        public void OnUserInput(UserInput inputType, DealItem dealItemToBroke)
        {
            OnUserInput(inputType, null, false, dealItemToBroke);
        }

        private void OnUserInput(UserInput inputType, Deal deal = null, bool response = false,
            DealItem dealItemToBroke = null)
        {
            // Input arriving between a ChangeState and the next Update would reach the outgoing
            // state, so it is dropped with a warning.
            if (nextState != null)
            {
                UnityEngine.Debug.LogWarning("[StageAudienceView] {SubStateMachine} OnUserInput(): machine is on transition state... ignoring OnUserInput: " + inputType);
                return;
            }

            switch (inputType)
            {
                case UserInput.ESCAPE_BUTTON:
                    {
                        currentSubState.OnEscapeInput();
                    }
                    break;
                case UserInput.GOODBYE_BUTTON:
                    {
                        currentSubState.OnGoodByeButton();
                    }
                    break;
                case UserInput.NEXT_BUTTON:
                    {
                        currentSubState.OnNextButton();
                    }
                    break;
                case UserInput.PROPOSE_DEAL_BUTTON:
                    {
                        currentSubState.OnProposeDealButton(deal);
                    }
                    break;
                case UserInput.RESPONSE_DEAL_BUTTON:
                    {
                        currentSubState.OnResponseDealButton(deal, response);
                    }
                    break;
                case UserInput.REQUEST_FEEDBACK_BUTTON:
                    {
                        currentSubState.OnRequestFeedbackButton(deal);
                    }
                    break;
                case UserInput.NEGOCIATE_BUTTON:
                    {
                        currentSubState.OnNegociateButton();
                    }
                    break;
                case UserInput.DECLARE_WAR_BUTTON:
                    {
                        currentSubState.OnDeclareWarButton();
                    }
                    break;
                case UserInput.BREAK_PACT_BUTTON:
                    {
                        currentSubState.OnBreakPactButton(dealItemToBroke);
                    }
                    break;
                case UserInput.BACK_BUTTON:
                    {
                        currentSubState.OnBackButton();
                    }
                    break;
            }
        }

        // Check if user can close audience stage or close sub-session (close subSubstate(dialog))
        public bool CanCloseCurrentAudienceSession()
        {
            bool canClose = false;
            // get targetMessages
            List<MessageAudienceFrontend> messages = GetTargetMessages().Where(m => m.GetDeal() != null).ToList();
            if (StageAudienceView.Instance.GetLastMessage() != null)
            {
                messages.Add(StageAudienceView.Instance.GetLastMessage());
            }

            bool isMessageLocked = messages.Any(m => m.IsAILocked());

            if (!isMessageLocked && GetTargetMessages().Count() <= 0)
            {
                canClose = true;
            }

            return canClose;
        }

        #endregion INPUT
    }

    #endregion SUBSTATE_MACHINE

    #region SUBSTATES

    /// <summary>
    /// Base of the sub-states. Every event and input hook defaults to doing nothing, so a state
    /// reacts only to what it overrides.
    /// </summary>
    private abstract class State
    {
        protected State()
        {
        }

        #region SUBSTATE_MACHINE

        public abstract void OnSubStateMachineAwake();

        public abstract void OnSubStateMachineEnd();

        #endregion

        #region EVENTS

        public void PlayMessage(MessageAudienceFrontend message, bool cancel)
        {
            StageAudienceView.SubStateMachine.Instance.PlayMessage(message, cancel);
        }

        public virtual void OnPlayAudienceEvent(AudienceEventData data)
        {
        }

        public virtual void OnFinishAudienceEvent(AudienceEventData data)
        {
        }

        public virtual void OnSpeakActionEndEvent(AudienceEventData data)
        {
        }

        public virtual void OnHideTradeTableEnd()
        {
        }

        public virtual void OnTradeTableRestoreEnd()
        {
        }

        #endregion EVENTS

        #region INPUT

        public virtual void OnGoodByeButton()
        {
        }

        public virtual void OnNextButton()
        {
        }

        public virtual void OnNegociateButton()
        {
        }

        public virtual void OnDeclareWarButton()
        {
        }

        public virtual void OnBreakPactButton(DealItem dealItem)
        {
        }

        public virtual void OnRequestFeedbackButton(Deal deal)
        {
        }

        public virtual void OnProposeDealButton(Deal deal)
        {
        }

        public virtual void OnResponseDealButton(Deal deal, bool response)
        {
        }

        public virtual void OnLaunchAction()
        {
        }

        public virtual void OnEscapeInput()
        {
        }

        public virtual void OnBackButton()
        {
        }

        #endregion INPUT

        public virtual void OnForcedClose()
        {

        }

        public virtual void OnStateEnter()
        {
        }

        public virtual void OnStateExit()
        {
        }

        /// <summary>
        /// called by stage monobehabiour type Update()
        /// </summary>
        public virtual void Update()
        {
        }
    }

    /// <summary>
    /// Resting state between played messages and the one that handles the player's buttons. It
    /// turns deals, feedback requests, war declarations and pact breaks into game actions, and
    /// moves to PlayingState when a play is requested and the target has queued messages.
    /// </summary>
    private class IdleState : State
    {
        private bool requestChangeToPlayState;

        /// <summary>
        /// Counts goodbye presses with nothing queued against an AI target. A second press closes
        /// the stage.
        /// </summary>
        private int goodbyeButtonPressed;

        public IdleState()
        {
        }

        #region SUBSTATE_MACHINE

        public override void OnSubStateMachineAwake()
        {
            requestChangeToPlayState = false;
            this.goodbyeButtonPressed = 0;
        }

        public override void OnSubStateMachineEnd()
        {
            requestChangeToPlayState = false;
            this.goodbyeButtonPressed = 0;
        }

        #endregion SUBSTATE_MACHINE

        #region EVENTS

        public override void OnLaunchAction()
        {
            requestChangeToPlayState = true;
        }

        public override void Update()
        {
            // A request stays pending until a message from the target arrives, so a button press
            // and the message it triggers can happen in either order.
            if (requestChangeToPlayState && StageAudienceView.SubStateMachine.Instance.GetTargetMessages().Count() > 0)
            {
                requestChangeToPlayState = false;
                StageAudienceView.SubStateMachine.Instance.ChangeState(typeof(PlayingState));
            }
        }

        #endregion EVENTS

        #region INPUT

        public override void OnNegociateButton()
        {
            requestChangeToPlayState = true;
            // Against an AI, the player is answered locally with a HEAR_OFFER message, which
            // ApplyVisualUIChanges maps to the NEGOCIATIONS panel.
            if (!StageAudienceView.instance.InteractsWithHumanPlayer())
            {
                var relation = StageAudienceView.instance.GetRelationship();
                MessageAudienceFrontend message = new MessageAudienceFrontend(
                     relation.target, relation.owner, EventKey.AUDIENCE_HEAR_OFFER);
                StageAudienceView.instance.AddMessage(message);
            }
        }

        public override void OnNextButton()
        {
            if (StageAudienceView.SubStateMachine.Instance.GetTargetMessages().Count() > 0)
            {
                requestChangeToPlayState = true;
            }
        }

        /// <summary>
        /// Acts only when nothing from the target is queued. Against an AI whose end-session event
        /// is not shown online, the first press in MAIN queues a forced-close END_SESSION message
        /// to play; a press in EXIT, or a second press, closes the stage. Any other case closes at
        /// once. Example: MAIN, press once gives counter 1 and the goodbye plays; press again gives
        /// counter 2, which resets and closes.
        /// </summary>
        public override void OnGoodByeButton()
        {
            var targetMessages = StageAudienceView.SubStateMachine.Instance.GetTargetMessages();
            if (targetMessages.Count() <= 0)
            {
                if (!StageAudienceView.instance.InteractsWithHumanPlayer()
                     && !StageAudienceView.instance.ShowAudienceEventOnOnline(EventKey.AUDIENCE_END_SESSION))
                {
                    this.goodbyeButtonPressed++;
                    if (this.goodbyeButtonPressed > 1)
                    {
                        this.goodbyeButtonPressed = 0;
                        StageAudienceView.SubStateMachine.Instance.CloseStageRequest();
                    }
                    else if (StageAudienceView.Instance.swfAudience.GetCurrentState() == SWFAudience.SWFAudienceState.EXIT)
                    {
                        StageAudienceView.SubStateMachine.Instance.CloseStageRequest();
                    }
                    else if (StageAudienceView.Instance.swfAudience.GetCurrentState() == SWFAudience.SWFAudienceState.MAIN)
                    {
                        requestChangeToPlayState = true;

                        var relation = StageAudienceView.instance.GetRelationship();
                        MessageAudienceFrontend message = new MessageAudienceFrontend(
                             relation.target, relation.owner, EventKey.AUDIENCE_END_SESSION);
                        message.SetForcedCloseAudienceView(true);

                        StageAudienceView.instance.AddMessage(message);
                    }
                }
                else
                {
                    StageAudienceView.SubStateMachine.Instance.CloseStageRequest();
                }
            }
        }

        private void SendWarDeclaration()
        {
            // Does nothing when already at war, so the machine is not left waiting for a response
            // that will not come.
            if (StageAudienceView.Instance.GetRelationship().IsAtWar)
            {
                return;
            }

            // The machine locks before the declaration is sent, so a reply cannot reach a state
            // that is not waiting for it.
            StageAudienceView.SubStateMachine.Instance.LockAndWaitResponse();
            StageAudienceView.Instance.GetRelationship().SendWarDeclaration(new WarDeclarationInformation (
                Relationship.WarDeclarationType.DEFAULT, false, -1, -1, false, false, true));
            StageAudienceView.Instance.SetCurrentDeal(null);
        }

        public override void OnDeclareWarButton()
        {
            string title = "FE_DIPLOMACY_DECLARE_WAR_CONFIRM_POPUP_TITLE";
            string message = "FE_DIPLOMACY_DECLARE_WAR_CONFIRM_POPUP_MESSAGE";
            string okButton = "FE_OK";
            string backButton = "FE_BACK";

            StageAudienceView.instance.ShowSWFPopup(title, message, okButton, backButton, SendWarDeclaration);
        }

        /// <summary>
        /// Against an AI, the machine locks and a generic proposal is sent peer to peer. Against a
        /// human, the deal is validated, a forced-close AUDIENCE_CONSIDER message is queued
        /// locally, the offer goes peer to peer and the panel moves to EXIT. Both paths hide the
        /// trade table and clear the current deal.
        /// </summary>
        public override void OnProposeDealButton(Deal deal)
        {
            GameAction gameActionToDispatch = null;
            if (!StageAudienceView.Instance.InteractsWithHumanPlayer())
            {
                StageAudienceView.SubStateMachine.Instance.LockAndWaitResponse();
                gameActionToDispatch = new ActionProposeDeal(StageAudienceView.Instance.GetRelationship().GetInverseRelationship(),
                    Relationship.DealProposalType.GENERIC, deal.GetOffer(), deal.GetDemand());

                StageAudienceView.Instance.GetRelationship().owner.SendP2P(StageAudienceView.Instance.GetRelationship().target, gameActionToDispatch);
            }
            else
            {
                deal.Validate();

                var m = new MessageAudienceFrontend(StageAudienceView.Instance.GetRelationship().target, StageAudienceView.Instance.GetRelationship().owner, EventKey.AUDIENCE_CONSIDER);
                m.SetForcedCloseAudienceView(true);
                StageAudienceView.instance.AddMessage(m);

                gameActionToDispatch = new ActionPlayerDeal(StageAudienceView.Instance.GetRelationship().GetInverseRelationship(),
                    MessageAudienceFrontend.AudienceNegociateActionType.OFFER, deal.GetOffer(), deal.GetDemand());

                StageAudienceView.Instance.GetRelationship().owner.SendP2P(StageAudienceView.Instance.GetRelationship().target, gameActionToDispatch);
                StageAudienceView.instance.swfAudience.ChangeState(SWFAudience.SWFAudienceState.EXIT);
            }
            StageAudienceView.Instance.HideTradeTable();
            StageAudienceView.Instance.SetCurrentDeal(null);
        }

        /// <summary>
        /// Against a human, the answer is sent as a player deal, and the audience closes when the
        /// trade table finishes hiding. Against an AI, the machine locks and the response is sent
        /// with the proposal type stored from the message being answered.
        /// </summary>
        public override void OnResponseDealButton(Deal deal, bool response)
        {
            deal.Validate();

            if (StageAudienceView.Instance.InteractsWithHumanPlayer())
            {
                StageAudienceView.Instance.closeStageRequested = true;
                StageAudienceView.Instance.swfAudience.ChangeState(SWFAudience.SWFAudienceState.EXIT);

                var responseDealNegociationType = response ?
                    MessageAudienceFrontend.AudienceNegociateActionType.ACCEPT :
                    MessageAudienceFrontend.AudienceNegociateActionType.DECLINE;

                Client.Send(new ActionPlayerDeal(StageAudienceView.Instance.GetRelationship().GetInverseRelationship(),
                           responseDealNegociationType, deal.GetOffer(), deal.GetDemand()));
            }
            else
            {
                StageAudienceView.SubStateMachine.Instance.LockAndWaitResponse();
                var actionResponseDeal = new ActionResponseDeal(StageAudienceView.Instance.GetRelationship().GetInverseRelationship(),
                    StageAudienceView.Instance.dealProposalType, Relationship.DealResponseType.GENERIC, deal.GetOffer(), deal.GetDemand(), response);

                Client.Send(actionResponseDeal);

            }

            StageAudienceView.Instance.HideTradeTable();
            StageAudienceView.Instance.SetCurrentDeal(null);
        }

        public override void OnRequestFeedbackButton(Deal deal)
        {
            if (StageAudienceView.Instance.InteractsWithHumanPlayer())
            {
                UnityEngine.Debug.LogError("[StageAudienceView] this could be happend! can request feedback to Human player!");
                return;
            }

            StageAudienceView.SubStateMachine.Instance.LockAndWaitResponse();
            Relationship relationship = StageAudienceView.instance.GetRelationship();
            // The request carries both IDs: the player's (owner) as the first and the target's as
            // the second.
            var actionRequestFb = new ActionRequestFeedback(StageAudienceView.Instance.GetRelationship().GetInverseRelationship(), deal.GetOffer(), deal.GetDemand(),
                relationship.owner.ID, relationship.target.ID);
            StageAudienceView.instance.GetRelationship().owner.SendP2P(StageAudienceView.Instance.GetRelationship().target, actionRequestFb);
            StageAudienceView.instance.HideTradeTable();
            StageAudienceView.instance.SetCurrentDeal(null);
        }

        /// <summary>
        /// The popup message is formatted with the localized item name. The break only happens if
        /// the player confirms.
        /// </summary>
        public override void OnBreakPactButton(DealItem dealItemToBroke)
        {
            var title = Localization.Get().GetText("FE_CONFIRM_BROKEDEALITEM_TITLE");
            var message = Localization.Get().GetText("FE_CONFIRM_BROKEDEALITEM_MESSAGE");
            message = StringEnrichment.Format(message, Localization.Get().GetText(dealItemToBroke.GetDealItemName()));
            var okButton = "FE_OK";
            var backButton = "FE_BACK";
            System.Action callback = () =>
            {
                this.BreakDealItem(dealItemToBroke);
            };
            StageAudienceView.instance.ShowSWFPopup(title, message, okButton, backButton, callback);
        }

        /// <summary>
        /// Looks for an active item of the same type held by the player first. It falls back to the
        /// target's item only when that item is symmetric, and logs and returns for a non-symmetric
        /// one.
        /// </summary>
        private void BreakDealItem(DealItem dealItemToBroke)
        {
            var relationship = StageAudienceView.instance.GetRelationship();
            var brokenDealItem = relationship.GetActiveDealItems(dealItemToBroke.GetType(), relationship.owner.ID).FirstOrDefault();

            if (brokenDealItem == null)
            {
                brokenDealItem = relationship.GetActiveDealItems(dealItemToBroke.GetType(), relationship.target.ID).FirstOrDefault();
                if (brokenDealItem != null && !brokenDealItem.isSymmetric)
                {
                    var logMessage = "[StageAudienceView] Can not Broke a non Symmetric DealItem: [{0}] from target: [{1}]. Return!";
                    logMessage = StringEnrichment.Format(logMessage, brokenDealItem.ToString(), relationship.target.ToString());
                    Client.LogError(logMessage);
                    return;
                }
            }

            // Nothing is sent when neither side has an active item of this type.
            if (brokenDealItem == null)
                return;

            // The break is sent with the type of the chosen item and the parent ID of the active
            // item found.
            Client.Send(new ActionBreakPact(relationship, dealItemToBroke.GetType(), relationship.owner.ID, brokenDealItem.GetDealParentID()));

            StageAudienceView.instance.GetSWFAudience().ChangeState(SWFAudience.SWFAudienceState.EMPTY);

            // The machine waits for a reply only against an AI; against a human it stays idle.
            if (!StageAudienceView.Instance.InteractsWithHumanPlayer())
            {
                StageAudienceView.SubStateMachine.Instance.LockAndWaitResponse();
            }
            StageAudienceView.instance.GetSWFAudience().ChangeState(SWFAudience.SWFAudienceState.EXIT);
        }

        /// <summary>
        /// Escape depends on the SWF panel. From MAIN and unlisted states the stage closes if the
        /// session allows it; DECLARATIONS and BREAK_TREATIES go back; NEGOCIATIONS triggers the
        /// panel's decline.
        /// </summary>
        public override void OnEscapeInput()
        {
            var state = StageAudienceView.instance.GetSWFAudience().GetCurrentState();
            switch (state)
            {
                case SWFAudience.SWFAudienceState.MAIN:
                    {
                        if (StageAudienceView.SubStateMachine.Instance.CanCloseCurrentAudienceSession())
                        {
                            StageAudienceView.SubStateMachine.Instance.CloseStageRequest();
                        }
                    }
                    break;
                case SWFAudience.SWFAudienceState.DECLARATIONS:
                    {
                        StageAudienceView.instance.OnSWFBackButton();
                    }
                    break;
                case SWFAudience.SWFAudienceState.BREAK_TREATIES:
                    {
                        StageAudienceView.instance.OnSWFBackButton();
                    }
                    break;
                case SWFAudience.SWFAudienceState.NEGOCIATIONS:
                    {
                        StageAudienceView.instance.GetSWFAudience().OnDeclineClicked();
                    }
                    break;
                default:
                    {
                        if (StageAudienceView.SubStateMachine.Instance.CanCloseCurrentAudienceSession())
                        {
                            StageAudienceView.SubStateMachine.Instance.CloseStageRequest();
                        }
                    }
                    break;
            }
        }

        #endregion INPUT

        /// <summary>
        /// A finished event that was scheduled to close the stage closes it if the session allows.
        /// Otherwise playback resumes when a forced-close message from the target is still queued.
        /// </summary>
        public override void OnFinishAudienceEvent(AudienceEventData data)
        {
            //check if request close stage (by exit diplomacy state)
            if (StageAudienceView.instance.eventToClose == data)
            {
                StageAudienceView.instance.eventToClose = null;
                if (StageAudienceView.SubStateMachine.Instance.CanCloseCurrentAudienceSession())
                {
                    StageAudienceView.SubStateMachine.Instance.CloseStageRequest();
                }
            }
            else if (StageAudienceView.SubStateMachine.Instance.GetTargetMessages().Any(m => m.GetForcedCloseAudienceView()))
            {
                requestChangeToPlayState = true;
            }
        }
    }

    /// <summary>
    /// Transient state that plays exactly one queued message and returns to IdleState.
    /// </summary>
    private class PlayingState : State
    {
        public PlayingState()
        {
        }

        #region SUBSTATE_MACHINE

        public override void OnSubStateMachineAwake()
        {
        }

        public override void OnSubStateMachineEnd()
        {
        }

        #endregion SUBSTATE_MACHINE

        #region EVENTS

        public override void OnLaunchAction()
        {
            Client.LogWarning("[StageAudienceView] {PlayingState} OnLaunchAction(): " +
                "This is a unexpected behaviour in flow: AudienceStage are force-Closed when flow wait for a AI Emperor Response! unlock waitForResponseState and continue with flow");
        }

        public override void Update()
        {
            if (StageAudienceView.SubStateMachine.Instance.GetTargetMessages().Count() > 0)
            {
                PlayNextMessage();
            }
        }

        /// <summary>
        /// Chooses the next message by priority. When a flushing event such as defeat or war
        /// declaration is queued, it plays first, and if no deal proposal is queued the target's
        /// whole queue is dropped. Example: [deal proposal, WAR_DECLARATION] plays the declaration
        /// and keeps the proposal queued. The message is removed, played with cancel set, and Idle
        /// is scheduled.
        /// </summary>
        private void PlayNextMessage()
        {
            MessageAudienceFrontend message = null;
            var messages = StageAudienceView.SubStateMachine.Instance.GetTargetMessages();

            // sort the list to have error and events in first position
            messages = MessagesHelper.SortMessagesByPriority(messages);

            var canRemoveAll = MessagesHelper.GetMessagesCanRemoveAllPendingMessages(messages);
            if (canRemoveAll.Count() > 0)
            {
                //an high priority message was found, play before the first messages
                message = canRemoveAll.FirstOrDefault();
                //remove all the pending messages,the player will not see them
                if (MessagesHelper.CanRemovePendingMessages(messages))
                {
                    StageAudienceView.SubStateMachine.Instance.RemoveMessages(messages);
                }
            }
            else
            {
                //play the first message normally
                message = messages.FirstOrDefault();
            }
            //remove THIS message from target and play it
            StageAudienceView.SubStateMachine.Instance.RemoveMessage(message);
            // cancel true makes PlayAudienceEvent hide the current SWF message before showing the
            // new one.
            StageAudienceView.SubStateMachine.Instance.PlayMessage(message, true);
            StageAudienceView.SubStateMachine.Instance.ChangeState(typeof(IdleState));
        }

        public override void OnForcedClose()
        {
            base.OnForcedClose();

            Client.LogWarning("[StageAudienceView] {PlayingState} OnForcedClose(): This is a unexpected behaviour in flow: AudienceStage are force-Closed when are playing state!");

            // Calling Update right after ChangeState applies the switch to Idle immediately
            // instead of on the stage's next pump.
            StageAudienceView.SubStateMachine.Instance.ChangeState(typeof(IdleState));
            StageAudienceView.SubStateMachine.Instance.Update();
        }
        #endregion EVENTS

    }

    /// <summary>
    /// Holds the machine after an action sent to an AI until a reply from the target is queued,
    /// then hands over to PlayingState.
    /// </summary>
    private class WaitingResponseState : State
    {
        private bool locked = false;

        public WaitingResponseState()
        {
        }

        #region SUBSTATE_MACHINE

        public override void OnSubStateMachineAwake()
        {
            locked = false;
        }

        public override void OnSubStateMachineEnd()
        {
            locked = false;
        }
        #endregion SUBSTATE_MACHINE

        #region EVENTS

        public override void OnStateEnter()
        {
            locked = true;
        }

        public override void OnStateExit()
        {
            locked = false;
        }

        /// <summary>
        /// Overridden empty, so finished animations do not start playback while waiting.
        /// </summary>
        public override void OnFinishAudienceEvent(AudienceEventData data)
        {
        }

        public override void OnLaunchAction()
        {
            locked = false;
            // transit to playing State
            StageAudienceView.SubStateMachine.Instance.FreeLockState();
            Client.LogWarning("[StageAudienceView] {WaitingResponseState} OnLaunchAction(): " +
                "This is a unexpected behaviour in flow: AudienceStage are force-Closed when flow wait for a AI Emperor Response! unlock waitForResponseState and continue with flow");
        }

        public override void Update()
        {
            if (locked)
            {
                var messages = StageAudienceView.SubStateMachine.Instance.GetTargetMessages();
                if (messages.Count() > 0)
                {
                    // A reaction, deal response, deal feedback or simple-negotiation message
                    // counts as the awaited reply.
                    var reactionMessage = messages.FirstOrDefault(m => m.IsReaction() || m.IsDealResponse() || m.isDealFeedBack() || m.GetNegociateActionType() == MessageAudienceFrontend.AudienceNegociateActionType.SIMPLE);
                    if (reactionMessage != null)
                    {
                        locked = false;

                        StageAudienceView.SubStateMachine.Instance.FreeLockState();
                    }
                }
            }
        }

        public override void OnForcedClose()
        {
            Client.LogWarning("[StageAudienceView] {WaitingResponseState} OnForcedClose(): " +
                "This is a unexpected behaviour in flow: AudienceStage are force-Closed when flow wait for a AI Emperor Response! unlock waitForResponseState and continue with flow with IdleState");
            locked = false;

            // Same as PlayingState: Idle is applied at once through the immediate Update.
            StageAudienceView.SubStateMachine.Instance.ChangeState(typeof(IdleState));
            StageAudienceView.SubStateMachine.Instance.Update();
        }
        #endregion EVENTS

        /// <summary>
        /// Escape is swallowed while waiting, so the audience cannot be left before the reply
        /// arrives.
        /// </summary>
        public override void OnEscapeInput()
        {
            UnityEngine.Debug.LogWarning("[StageAudienceView] {WaitingResponseState} OnEscapeInput(): Wait to response!");
        }
    }

    #endregion SUBSTATES

}
