/*
 * Drives the espionage screen. It loads the local civilization's spy agents, captured agents and
 * espionage-eligible empires, and keeps the player's current choice of agent, target empire,
 * colony, mission and prisoner. The espionage panels read that selection and call back into the
 * public methods. Orders go to the server through Client.Send, usually after a confirmation popup
 * whose callback reads selectedAgent only when the button is clicked. Server updates arrive as
 * refresh, prisoner-handled and audience-response messages, observed from OnPushed until OnPopped.
 * The tutorial observer stays registered until OnUnload. Target pickers and the prisoner list open
 * as modal GenericUIStates pushed above this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Espionage;

public class UIStateEspionage : UIState
{
    /// <summary>
    /// Null until OnPushed adds the main panel, so the constructor path through UpdateStateData and
    /// OnAgentSelected checks it before redrawing.
    /// </summary>
    private SWFEspionage swfEspionage = null;
    /// <summary>
    /// The popup panels below are created by ChooseMissionTarget and OpenCapturedAgents and stay
    /// referenced after their popup closes, so OnMessage also checks their Owner before using them.
    /// </summary>
    private SWFLocationSelectionPopup swfColonySelector = null;
    private SWFEmpireSelectionPopup swfEmpireSelector = null;
    private SWFCapturedSpiesPopup swfPrisonerSelector = null;
    private MajorCivilization localCiv = null;
    private SpyAgent selectedAgent = null;
    private MajorCivilization selectedEmpire = null;
    private KnownColonyData selectedColony = null;
    private MissionType selectedMission = null;
    private List<SpyAgent> agentPool = new List<SpyAgent>();
    private bool mustChooseAgent = false;
    /// <summary>
    /// Rebuilt on every UpdateStateData; the audience-response handler searches it first when
    /// resolving the answering empire.
    /// </summary>
    private List<MajorCivilization> availableTargetEmpres = new List<MajorCivilization>();
    private List<KnownColonyData> availableTargetColonies = new List<KnownColonyData>();
    /// <summary>
    /// Rebuilt by UpdateStateData and again on MessageOnPrisonerHandled; HasPrisoners and the
    /// popup-closing checks read its count.
    /// </summary>
    private List<SpyAgent> prisoners = new List<SpyAgent>();
    /// <summary>
    /// The agent placed in the prisoner-exchange deal; set when a captive agent is selected or by
    /// OnTradePrisoner, and read by both audience paths.
    /// </summary>
    private SpyAgent selectedPrisoner = null;

    public UIStateEspionage()
        : base(string.Empty)
    {
    }

    /// <summary>
    /// Opens the screen with an agent already chosen.
    /// </summary>
    public UIStateEspionage(int agentID)
        : base(string.Empty)
    {
        // In a freshly built instance localCiv is still null, so this always loads the pool here,
        // before OnAgentSelected searches it for the id.
        if (localCiv == null)
            UpdateStateData();

        // An id of -1 opens the screen with nothing selected.
        if (agentID == -1)
            selectedAgent = null;
        else
            OnAgentSelected(agentID);
    }

    public MajorCivilization LocalCiv { get { return localCiv; } }
    /// <summary>
    /// Returns a fresh array, so callers cannot change the pool through it.
    /// </summary>
    public SpyAgent[] AgentPool { get { return agentPool.ToArray(); } }
    public bool HasSelectedAgent { get { return selectedAgent != null; } }
    public SpyAgent SelectedAgent { get { return selectedAgent; } }
    public bool HasSelectedEmpire { get { return selectedEmpire != null; } }
    public MajorCivilization SelectedEmpire { get { return selectedEmpire; } }
    public bool HasSelectedColony { get { return selectedColony != null; } }
    public KnownColonyData SelectedColony { get { return selectedColony; } }
    public bool HasSelectedMission { get { return  selectedMission != null; } }
    public MissionType SelectedMission { get { return selectedMission; } }
    public bool HasPrisoners { get { return prisoners.Count > 0; } }

    /// <summary>
    /// Registers for server and tutorial messages, swaps the bottom bar and auto-turn panels for
    /// the espionage panel, reloads the data and disables camera zoom.
    /// </summary>
    public override void OnPushed(UIState from)
    {
        Client.Get().RegisterMessageObserver<MessageRefreshEspionage>(this);
        Client.Get().RegisterMessageObserver<MessageOnPrisonerHandled>(this);
        Client.Get().RegisterMessageObserver<MessageAudienceResponse>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);

        RemoveSWF<SWFEmpireBottomBar>(true);
        RemoveSWF<SWFAutoTurn>(true);
        swfEspionage = AddSWF<SWFEspionage>(String.Empty, true);
        // Runs again even if the constructor already loaded data, because only now is there a
        // panel for it to fill.
        UpdateStateData();
        // An agent chosen in the constructor could not be drawn then, since the panel did not
        // exist yet; its mission list and highlight are drawn here.
        if (selectedAgent != null)
        {
            swfEspionage.FillMissionList();
            swfEspionage.SetSelectedSpy(selectedAgent.ID);
        }

        var galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
        // OnPopped turns zoom interaction back on.
        galaxyView.galaxyCameraController.setUserZoomInteraction(false);           
    }

    public override void OnPresented(UIState from)
    {
        base.OnPresented(from);

        // OnPopped turns the blur off again.
        Blur(true, GetSWF<SWFEmpireTopBar>(), GetSWF<SWFMultiplayerBar>());
    }

    public override void OnUpdate(bool isCurrentState)
    {
        base.OnUpdate(isCurrentState);

        if (!isCurrentState)
            return;
    }

    /// <summary>
    /// Undoes OnPushed except the tutorial observer, which OnUnload removes.
    /// </summary>
    public override void OnPopped(UIState to)
    {
        Blur(false);
        Client.Get().UnregisterMessageObserver<MessageRefreshEspionage>(this);
        Client.Get().UnregisterMessageObserver<MessageOnPrisonerHandled>(this);
        Client.Get().UnregisterMessageObserver<MessageAudienceResponse>(this);

        // Cleared data is reloaded by UpdateStateData in the next OnPushed.
        localCiv = null;
        agentPool.Clear();
        GameStage.Ref.GetStage<StageGalaxyView>().DeselectSpy();

        base.OnPopped(to);

        var galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
        galaxyView.galaxyCameraController.setUserZoomInteraction(true);

    }

    public override void OnUnload()
    {
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
        base.OnUnload();
    }

    /// <summary>
    /// Reloads the pool, prisoners and eligible empires from the local player's civilization, then
    /// redraws the panel with the selected agent's id, or -1 when none is selected.
    /// </summary>
    public void UpdateStateData()
    {
        // The local civilization is cast to MajorCivilization and used at once on the next lines.
        localCiv = Client.GetLocalPlayerCivilization() as MajorCivilization;
        agentPool.Clear();
        agentPool.AddRange(localCiv.GetSpyAgents());

        prisoners.Clear();
        prisoners.AddRange(localCiv.GetCapturedAgents());

        availableTargetEmpres.Clear();
        availableTargetEmpres.AddRange(localCiv.GetEspionageEligibleEmpires());

        if (swfEspionage != null)
            swfEspionage.FillEspionageScreen(agentPool, HasSelectedAgent ? selectedAgent.id : -1);
    }

    /// <summary>
    /// Ignores -1 and a repeat of the current agent, so clicking the same spy twice
    /// does not reset its mission selection.
    /// </summary>
    public void OnAgentSelected(int agentID)
    {
        if (agentID == -1
         || (selectedAgent != null && selectedAgent.ID == agentID))
            return;

        // Clearing the old agent first also resets the mission, so a mission never carries over to
        // the new agent.
        if (selectedAgent != null)
            OnAgentDeselected();

        // Id 0 goes to OnTraineeSelected, which clears the whole selection. Any other id must be
        // in agentPool, and the agent object is then taken from the universe.
        if (agentID == 0)
            OnTraineeSelected();
        else if (agentPool.Find(agent => agent.ID == agentID) != null)
            selectedAgent = Client.GetUniverse().GetObject(agentID) as SpyAgent;
        else
        {
            // An unknown id logs and returns without redrawing, even though the previous agent may
            // already have been deselected above.
            UnityEngine.Debug.LogError("There si no agent of ID " + agentID + " in " + localCiv.Name + "'s agent pool");
            return;
        }

        // Copies the agent's current orders into the selection so the panel shows what it is
        // already doing.
        if (selectedAgent != null && !mustChooseAgent)
        {
            selectedEmpire = selectedAgent.GetTargetEmpire();

            // A colony target overrides the empire. The empire becomes the colony's owner, or null
            // if that owner is not a MajorCivilization.
            selectedColony = selectedAgent.GetTargetColony();
            if (selectedColony != null)
                selectedEmpire = selectedColony.Owner as MajorCivilization;

            selectedMission = selectedAgent.GetCurrentMission();

            // A captive agent becomes the prisoner, so NegotiateCaptive's audience builds the
            // exchange around it.
            if (selectedAgent.IsCaptive)
                selectedPrisoner = selectedAgent;
            else
                selectedPrisoner = null;
        }
        // Also runs for the trainee case, with id 0 passed to the panel.
        if (swfEspionage != null)
        {
            swfEspionage.FillMissionList();
            swfEspionage.SetSelectedSpy(agentID);
        }
    }

    /// <summary>
    /// Clears all five selection fields. Also used after a dismissal.
    /// </summary>
    private void OnTraineeSelected()
    {
        selectedEmpire = null;
        selectedColony = null;
        selectedMission = null;
        selectedAgent = null;
        selectedPrisoner = null;
    }

    /// <summary>
    /// Only the agent and mission are cleared; empire, colony and prisoner remain until the next
    /// selection overwrites them.
    /// </summary>
    public void OnAgentDeselected()
    {
        selectedAgent = null;
        selectedMission = null;
        if (swfEspionage != null)
        {
            swfEspionage.FillMissionList();
            swfEspionage.SetSelectedSpy(-1);
        }
    }

    public override bool OnEscape()
    {
        PopState();
        return true;
    }

    public override void OnMessage(Message message)
    {
        if (message is MessageRefreshEspionage)
        {
            // Re-reads the target from the agent before UpdateStateData redraws, so the panel
            // reflects the target the server now reports.
            if (selectedAgent != null)
            {
                selectedEmpire = selectedAgent.GetTargetEmpire();

                selectedColony = selectedAgent.GetTargetColony();
                if (selectedColony != null)
                    selectedEmpire = selectedColony.Owner as MajorCivilization;
            }
            UpdateStateData();
        }
        else if (message is MessageGuidedTutorial)
        {
            var tutMessage = message.Cast<MessageGuidedTutorial>();
            // Guidance starts only when the panel knows the widget key; otherwise any running
            // guidance is turned off.
            if( swfEspionage.IsValidWidgetKeyToFocus(tutMessage.widgetToFocusKey) )
                swfEspionage.StartGuidedTutorial(tutMessage);
            else
                swfEspionage.DisableGuidedTutorial();
        }
        else if (message is MessageOnPrisonerHandled)
        {
            // Only the prisoner list is rebuilt here, not the agent pool.
            prisoners = localCiv.GetCapturedAgents().ToList();

            if (swfPrisonerSelector != null && swfPrisonerSelector.Owner != null)
            {
                // With no prisoners left, the popup is told they are all handled; otherwise its
                // roster is refilled.
                if (prisoners.Count == 0)
                    swfPrisonerSelector.OnPrisonersHandled();
                else
                    swfPrisonerSelector.FillPrisonerRooster(prisoners.ToArray());
            }
            swfEspionage.FillGeneralInfo(agentPool);
            swfEspionage.FillSelectionInfo(-1);
        }
        else if (message is MessageAudienceResponse)
        {
            // Answers the request sent peer to peer by RequestAudience for an AI-controlled
            // target.
            var response = message as MessageAudienceResponse;
            // The sender is looked up first among espionage-eligible empires, then in the universe
            // for any other civilization.
            var empire = availableTargetEmpres.Find(candidate => candidate.ID == response.audienceMessage.GetSenderID())
                      ?? Client.GetUniverse().GetObject(response.audienceMessage.GetSenderID()) as MajorCivilization;

            UnityEngine.Debug.Log(empire.Name + " has answered " + (response.response ? "positively" : "negatively to your audience request"));

            // Releases the input lock RequestAudience took before sending the request.
            GameInput.Get().ReleaseDisableInput(this);
            if (response.response)
            {
                if (swfPrisonerSelector != null && swfPrisonerSelector.Owner != null && prisoners.Count == 0)
                    swfPrisonerSelector.OnPrisonersHandled();

                // open stage
                var initialDeal = new Deal(localCiv, empire);
                // The prisoner goes on the demand side when it is one of our own spies held by
                // them, and on the offer side when it is theirs held by us.
                initialDeal.AddItem(new PrisonerExchange(selectedPrisoner), selectedPrisoner.Alegiance == localCiv ? Deal.ItemSide.Demand : Deal.ItemSide.Offer);
                // The deal is attached to the incoming audience message, which is then handed to
                // the audience view.
                response.audienceMessage.SetDeal(initialDeal);

                GameStage.Ref.SetCurrent<StageAudienceView>();
                GameStage.Ref.GetStage<StageAudienceView>().AddMessage(response.audienceMessage);
                GameStage.Ref.GetStage<StageAudienceView>().Launch(localCiv.GetRelationshipWith(empire), false);
            }
            else
            {
                // The rejection popup appears only when the relationship's owner ID equals the
                // local civilization ID.
                var relationship = localCiv.GetRelationshipWith(empire);
                if (Client.GetLocalCivilizationID() == localCiv.GetRelationshipWith(empire).owner.ID)
                {
                    string title = Localization.Get().GetText("POPUP_AUDIENCE_REJECTED_TITLE");
                    title = StringEnrichment.Format(title, Localization.Get().GetText(relationship.target.EmperorName));
                    string content = Localization.Get().GetText("POPUP_AUDIENCE_REJECTED_DESCRIPTION");
                    content = StringEnrichment.Format(content, Localization.Get().GetText(relationship.target.EmperorName));
                    UIManager.Get().ShowPopup(title, content, new ButtonData("POPUP_DONE_BUTTON", "OnPopupDone"));
                }
            }
        }
        // The base handler runs after every message, whichever branch was taken.
        base.OnMessage(message);
    }

    internal void OrderRecall()
    {
        ConfirmSpyRecall();
    }

    /// <summary>
    /// Shows the retreat ETA; the recall is sent only if OK is pressed.
    /// </summary>
    public void ConfirmSpyRecall()
    {
        UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Format("CONFIRMATION_RECALL", selectedAgent.GetRetreatETA()), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", OnRecallSpyApproved), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
    }

    /// <summary>
    /// Reads selectedAgent when the button is clicked, not when the popup opened.
    /// </summary>
    void OnRecallSpyApproved(object parameter)
    {
        Client.Send(new ActionRecallSpy(selectedAgent.ID));
    }

    /// <summary>
    /// Puts the agent on hold. In its own race's territory the agent sleeps; elsewhere it is given
    /// a hide mission.
    /// </summary>
    internal void OrderHold()
    {
        if (selectedAgent.GetLocalAuthority() == selectedAgent.Alegiance.race)
        {
            // Confirmation is asked only when sleeping may lose progress; otherwise the sleep is
            // sent at once.
            if (selectedAgent.MayLooseProgress())
                ConfirmSpySleep();
            else
                OnSleepSpyApproved(null);
        }
        else
        {
            string missionTypeKey = string.Empty;
            // Agents located at an empire use "hide_empire"; all others use "hide".
            if (selectedAgent.GetLocation() is MajorCivilization)
                missionTypeKey = "hide_empire";
            else
                missionTypeKey = "hide";

            // Replacing a non-hide mission with progress above 0 needs confirmation, and the popup
            // opens only if the hide mission is valid for the assignment; if not, nothing is sent.
            // Any other case assigns the hide mission directly.
            if (selectedAgent.CurrentAssignment != null && selectedAgent.CurrentAssignment.MissionType != null && selectedAgent.CurrentAssignment.MissionType.key != "hide" && selectedAgent.CurrentAssignment.GetProgress() > 0)
            {
                var newMissionType = MissionType.Get(missionTypeKey.ToString());
                if (selectedAgent.CurrentAssignment.IsAssignmentValid(newMissionType))
                {
                    ShowConfirmMissionPopup(missionTypeKey);
                }
            }
            else
                OnChangeMissionApproved(missionTypeKey);
        }
    }

    private void ShowConfirmMissionPopup(string newMissionTypeKey)
    {
        UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Get().GetText("CONFIRMATION_ASSIGN_NEW_MISSION"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", OnChangeMissionApproved, newMissionTypeKey), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
    }

    /// <summary>
    /// The key arrives as an object through the popup parameter. The mission is assigned at the
    /// agent's current location id.
    /// </summary>
    private void OnChangeMissionApproved(object newMissionTypeKey)
    {
        var newMissionType = MissionType.Get(newMissionTypeKey.ToString());
        Client.Send(new ActionAssignMission(selectedAgent, new AvailableAssignment(selectedAgent.GetLocationID(), newMissionType)));
    }

    public void ConfirmSpySleep()
    {
        UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Format("CONFIRMATION_SLEEP", selectedAgent.GetRetreatETA()), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", OnSleepSpyApproved), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
    }

    void OnSleepSpyApproved(object parameter)
    {
        Client.Send(new ActionSleepAgent(selectedAgent.ID));
    }

    /// <summary>
    /// Called with a target id for the selected mission. If the target's owner has a no-spies
    /// agreement with us, a warning must be accepted first.
    /// </summary>
    public void OnTargetChosen(int targetID)
    {
        if (selectedAgent == null)
        {
            UnityEngine.Debug.LogError("A movement order was given without a selected agent!");
            return;
        }

        if (!HasNoSpyAgreement(targetID))
            OnTargetValidated(targetID);
        else
            ShowTargetWarning(targetID);
    }

    private void ShowTargetWarning(int targetID)
    {
        // The owner's name is left empty when no authority is found.
        var owner = localCiv.GetAuthorityAt(targetID);
        var ownerName = owner != null ? owner.Name : string.Empty;

        UIManager.Get().ShowPopup("FE_POPUP_TITLE_WARNING_BREAK_NOT_SPY"
                                , Localization.Format("FE_POPUP_MESSAGE_WARNING_BREAK_NOT_SPY", ownerName)
                                , new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", OnTargetValidated, targetID)
                                , new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
    }

    /// <summary>
    /// An owner that cannot be resolved is logged and counts as no agreement, so the order proceeds
    /// without a warning.
    /// </summary>
    private bool HasNoSpyAgreement(int targetID)
    {
        var owner = localCiv.GetAuthorityAt(targetID);
        if (owner == null)
        {
            UnityEngine.Debug.LogError("The owner civilization of the target colony could not be resolved!");
            return false;
        }

        return localCiv.diplomacy.HasNoSpiesAgreement(owner);
    }

    /// <summary>
    /// Receives a boxed int, either from OnTargetChosen or as the popup parameter, and sends it
    /// with the currently selected mission.
    /// </summary>
    private void OnTargetValidated(object targetID)
    {
        Client.Send(new ActionAssignMission(selectedAgent, new AvailableAssignment((int) targetID, selectedMission)));
    }

    /// <summary>
    /// Opens an audience with the empire targeted by the captive agent's assignment.
    /// </summary>
    public void NegotiateCaptive()
    {
        var targetEmpire = selectedAgent.CurrentAssignment.TargetEmpire;
        RequestAudience(localCiv.GetRelationshipWith(targetEmpire));
    }

    /// <summary>
    /// Missions without infiltration reset the target to the agent's own current target.
    /// Infiltration missions aimed at an empire drop the colony, so the chosen empire stands alone.
    /// </summary>
    public void OnMissionSelected(string missionKey)
    {
        selectedMission = MissionType.Get(missionKey);
        if (selectedMission.ProvidesInfiltration == false)
        {
            selectedEmpire = selectedAgent.GetTargetEmpire();
            selectedColony = selectedAgent.GetTargetColony();
            if (selectedColony != null)
                selectedEmpire = selectedColony.Owner as MajorCivilization;
        }
        else
        {
            if (selectedMission.LocationType == MissionLocationType.Empire)
                selectedColony = null;
        }
        swfEspionage.FillSelectionInfo(-1);
    }

    /// <summary>
    /// Only Colony and Empire location types open a picker. Colonies are limited to those eligible
    /// within selectedEmpire; empires come from the agent's allegiance.
    /// </summary>
    public void ChooseMissionTarget()
    {
        if (selectedMission.LocationType == MissionLocationType.Colony)
        {
            var state = UIManager.Get().PushState(new GenericUIState("ColonySelector"));
            state.Modal = true;
            swfColonySelector = state.AddSWF<SWFLocationSelectionPopup>(String.Empty, true);
            swfColonySelector.FillTargetList(selectedAgent.Alegiance.GetEspionageEligibleColonies(selectedEmpire).ToArray());
            swfColonySelector.OpenPopup();
            state.Blur(true);
        }
        else if (selectedMission.LocationType == MissionLocationType.Empire)
        {
            var state = UIManager.Get().PushState(new GenericUIState("EmpireSelector"));
            state.Modal = true;
            swfEmpireSelector = state.AddSWF<SWFEmpireSelectionPopup>(String.Empty, true);
            swfEmpireSelector.FillTargetList(selectedAgent.Alegiance.GetEspionageEligibleEmpires().ToArray());
            swfEmpireSelector.OpenPopup();
            state.Blur(true);
        }
    }

    public void OnCancelTraining()
    {
        Client.Send(new ActionCancelSpyTraining(localCiv.ID));
    }

    public void OnTrainSpy()
    {
        Client.Send(new ActionTrainSpy(localCiv.ID));
    }

    /// <summary>
    /// Does nothing without an agent and a mission. An invalid or missing target opens the matching
    /// picker instead of sending.
    /// </summary>
    public void OrderStartMission()
    {
        if (selectedAgent == null
         || selectedMission == null)
            return;

        // && binds tighter than ||, so each location type is checked only against its own target.
        if (selectedMission.LocationType == MissionLocationType.Empire && !selectedMission.ValidTarget(selectedAgent.Alegiance, selectedEmpire)
         || selectedMission.LocationType == MissionLocationType.Colony && (selectedColony == null || !selectedMission.ValidTarget(selectedAgent.Alegiance, selectedColony.Owner as MajorCivilization)))
        {
            ChooseMissionTarget();
            return;
        }

        // Colony missions send the colonized planet's ID, empire missions the empire's ID; other
        // types keep -1.
        int targetID = -1;
        if (selectedMission.LocationType == MissionLocationType.Colony)
            targetID = selectedColony.ColonizedPlanet.ID;
        else if (selectedMission.LocationType == MissionLocationType.Empire)
            targetID = selectedEmpire.ID;

        Client.Send(new ActionAssignMission(selectedAgent, new AvailableAssignment(targetID, selectedMission)));
    }

    public void OnColonySelected(int chosenColony)
    {
        // Looks the id up among colonies eligible within selectedEmpire, so an id outside that
        // list sets the colony to null.
        selectedColony = selectedAgent.Alegiance.GetEspionageEligibleColonies(selectedEmpire).ToList().Find(colony => colony.ID == chosenColony);

        swfEspionage.FillMissionList();
        swfEspionage.FillSelectionInfo(-1);
    }

    public void OnEmpireSelected(int focusedEmpireID)
    {
        selectedEmpire = Client.GetUniverse().GetObject(focusedEmpireID) as MajorCivilization;
        swfEspionage.FillMissionList();
        swfEspionage.FillSelectionInfo(-1);
    }

    /// <summary>
    /// The roster is filled straight from the civilization, not from the cached prisoners list.
    /// </summary>
    public void OpenCapturedAgents()
    {
        var state = UIManager.Get().PushState(new GenericUIState("PrisonerSelector"));
        state.Modal = true;

        swfPrisonerSelector = state.AddSWF<SWFCapturedSpiesPopup>(String.Empty, true);
        swfPrisonerSelector.FillPrisonerRooster(localCiv.GetCapturedAgents());
        swfPrisonerSelector.OpenPopup();
        state.Blur(true);
    }

    /// <summary>
    /// Sets the prisoner before requesting the audience, because both audience paths put
    /// selectedPrisoner into the deal.
    /// </summary>
    public void OnTradePrisoner(int focusedAgentID)
    {
        selectedPrisoner = localCiv.GetCapturedAgents().ToList().Find(agent => agent.ID == focusedAgentID);

        RequestAudience(localCiv.GetRelationshipWith(selectedPrisoner.Alegiance));
    }

    public void OnReleasePrisoner(int focusedAgentID)
    {
        var prisoner = localCiv.GetCapturedAgents().ToList().Find(agent => agent.ID == focusedAgentID);
        // Release and kill orders send the prisoner's assignment ID, not the agent's ID.
        Client.Send(new ActionReleaseSpies(prisoner.CurrentAssignment.ID));
    }

    public void OnKillPrisoner(int focusedAgentID)
    {
        var prisoner = localCiv.GetCapturedAgents().ToList().Find(agent => agent.ID == focusedAgentID);
        Client.Send(new ActionKillSpies(prisoner.CurrentAssignment.ID));
    }

    /// <summary>
    /// Decides whether an order can be given. It needs a selected agent that accepts orders, a
    /// mission and a valid target of the mission's location type. It also refuses an infiltration
    /// mission aimed at the empire or node the agent already infiltrates.
    /// </summary>
    public bool CanGiveOrder()
    {
        if (selectedAgent == null)
            return false;

        if (!selectedAgent.CanReceiveOrders())
            return false;

        if (selectedMission == null)
            return false;

        if (selectedMission.LocationType == MissionLocationType.Empire)
        {
            if (selectedEmpire == null)
                return false;

            if (!selectedMission.ValidTarget(localCiv, selectedEmpire))
                return false;

            if (selectedMission.ProvidesInfiltration
             && selectedAgent.IsInfiltrated
             && selectedEmpire.ID == selectedAgent.GetInfiltratedEmpireID())
                return false;
        }
        else if (selectedMission.LocationType == MissionLocationType.Colony)
        {
            if (selectedColony == null)
                return false;

            if (!selectedMission.ValidTarget(localCiv, selectedColony.Owner as MajorCivilization))
                return false;

            if (selectedMission.ProvidesInfiltration
             && selectedAgent.IsInfiltrated
             && selectedColony.knownNode.NodeBase == selectedAgent.GetLocation())
                return false;
        }
        return true;
    }

    /// <summary>
    /// Target changes exist only for infiltration missions and need at least one eligible target.
    /// </summary>
    public bool CanChangeTarget()
    {
        if (selectedAgent == null)
            return false;

        if (!selectedAgent.CanReceiveOrders())
            return false;

        if (selectedMission == null)
            return false;

        if (!selectedMission.ProvidesInfiltration)
            return false;

        if (selectedMission.LocationType == MissionLocationType.Empire)
        {
            int potentialTargets = localCiv.GetEspionageEligibleEmpires().ToArray().Length;
            if (potentialTargets == 0)
                return false;

            // With exactly one eligible empire, the result is true only when selectedEmpire is the
            // local civilization itself. For example, one rival already selected gives false.
            if (potentialTargets == 1
             && selectedEmpire != localCiv)
                return false;
        }
        else if (selectedMission.LocationType == MissionLocationType.Colony)
        {
            int potentialTargets = selectedAgent.Alegiance.GetEspionageEligibleColonies(selectedEmpire).ToArray().Length;
            if (potentialTargets == 0)
                return false;

            // With exactly one eligible colony, the result is false once the agent has an
            // infiltrated colony (id not -1) or a colony is already selected.
            if (potentialTargets == 1
             && (selectedAgent.GetInfiltratedColonyID() != -1 || selectedColony != null))
                return false;
        }
        return true;
    }

    public void DismissAgent()
    {
        ShowConfirmDismissalPopup(selectedAgent.ID);
    }

    private void ShowConfirmDismissalPopup(int agentID)
    {
        UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Get().GetText("CONFIRMATION_DISMISS_AGENT"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", OnDismissAgentApproved, agentID), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
    }

    /// <summary>
    /// Sends the agent selected when OK is clicked, then clears the whole selection through
    /// OnTraineeSelected.
    /// </summary>
    private void OnDismissAgentApproved(object agentID)
    {
        Client.Send(new ActionDismissSpy(localCiv.ID, selectedAgent.ID));
        OnTraineeSelected();
    }

    /// <summary>
    /// For an AI-controlled target, input is locked and the request goes peer to peer with the
    /// inverse relationship; the answer arrives as MessageAudienceResponse. For any other target,
    /// the audience view opens at once with a mock-up prisoner deal.
    /// </summary>
    private void RequestAudience(Relationship chosenRelationship)
    {
        if (chosenRelationship.target.IsAIControlled())
        {
            GameInput.Get().RequestDisableInput(this);
            chosenRelationship.owner.SendP2P(chosenRelationship.target, new ActionRequestAudience(chosenRelationship.GetInverseRelationship()));
        }
        else
        {
            if (swfPrisonerSelector != null && swfPrisonerSelector.Owner != null && prisoners.Count == 0)
                swfPrisonerSelector.OnPrisonersHandled();

            var initialDeal = new Deal(localCiv, chosenRelationship.target);
            // The prisoner goes on the demand side if it is one of our own agents and on the offer
            // side if it is theirs, as in the audience-response path.
            initialDeal.AddItem(new PrisonerExchange(selectedPrisoner), selectedPrisoner.Alegiance == localCiv ? Deal.ItemSide.Demand : Deal.ItemSide.Offer);

            GameStage.Ref.SetCurrent<StageAudienceView>();
            GameStage.Ref.GetStage<StageAudienceView>().AddMessage(new MessageAudienceFrontend(chosenRelationship.target, chosenRelationship.owner, initialDeal, MessageAudienceFrontend.AudienceNegociateActionType.MOCKUP_DEAL));
            GameStage.Ref.GetStage<StageAudienceView>().Launch(chosenRelationship, false);
        }
    }
}
