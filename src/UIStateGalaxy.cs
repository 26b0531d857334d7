/*
 * Drives the galaxy map screen's overlays from game messages, camera movement and keyboard
 * lighting. OnPushed creates the SWF overlays (planet hover info, fleet control and compare,
 * indicators, events, ship icons, turn banner) and subscribes to the client and the game's message
 * sinks, and OnUnload reverses those subscriptions. OnMessage sends each message type to one
 * overlay or popup: fleet panels, guided tutorial steps, spy mission debriefings, leader popups
 * and conquered-tech notices. The spy debriefing popup holds the synchronizer's mission-foiled
 * barrier until one of its buttons, an unresolvable mission type or a completed player stage
 * releases it. OnUpdate compares the camera position and screen size with saved values and
 * repositions overlays only when they change. ApplyKeyboardScheme colours keyboard LEDs from the
 * bottom bar, notifications, the selected fleet and the fleet actions.
 */
using System;
using Rewired;
using LedCSharp;
using UnityEngine;
using Backend;

using System.Collections.Generic;
using System.Linq;
using Backend.Notifications;
using Backend.Settlements;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Core;
using Backend.Espionage;
using static Backend.Core.Universe;
using Backend.Leaders;

public class UIStateGalaxy : UIState
{
	private const int			UNKNOWN_PLANET_COLOR		= 0xCCCCCC;
	private const int			FLA_WIDTH					= 1920;
	private const int			FLA_HEIGHT					= 1080;

	/// <summary>
	/// Source of the camera controller (zoom and the alpha curves) and of the star icons whose name
	/// labels UpdateStarPositions fades.
	/// </summary>
	private StageGalaxyView		galaxyView;
	
	//Vector3 to save camera position, so if camera position has not been changed we can freeze some SWF updates
	private Vector3				lastCameraPos				= Vector3.zero;
	
	private SWFFleetControl 	swfFleetControl;
	private SWFFleetCompare 	swfFleetCompare;
	private SWFOverPlanetInfo	swfOverPlanetInfo;
	private SWFGalaxyIndicators	swfIndicators;
	private SWFGalaxyEvents		swfGalaxyEvents;
	private SWFShipsIcons		swfShipsIcons;
	
	/// <summary>
	/// Set by ShowScrapPopup. The popup is added to the pushed ScrapPopup state, not to this state.
	/// </summary>
	public SWFFleetScrapPopup	swfPopUp;
	
	private SWFNowPlayingTurn	swfNowPlayingTurn;
	
	/// <summary>
	/// Non-null only while a spy debriefing popup opened by TriggerMissionDebriefing is showing.
	/// The server status handler uses it to decide whether a completed player stage must close the
	/// popup.
	/// </summary>
	private SWFSpyMissionEndedPopup	swfMissionDebriefing;
	
	private SWFAdvisorPopup		swfAdvisorPopup;
	/// <summary>
	/// State pushed by ShowScrapPopup. ClosePopup pops it.
	/// </summary>
	private UIState				uiStateScrapPopup;
	
	/// <summary>
	/// While true, OnEscape still consumes Escape in the game state but neither closes the advisor
	/// nor opens options.
	/// </summary>
	private bool				ignoreEscape				= false;
	
	/// <summary>
	/// Gates the per-frame UpdateIndicators call in OnUpdate.
	/// </summary>
	private bool 				showIndicators				= true;

	//for resizing, save the current screen resolution
	private int prevWidth = -1;
	/// <summary>
	/// Both start at -1, which matches no real resolution, so the first OnUpdate always counts as a
	/// change and runs a full refresh.
	/// </summary>
	private int prevHeight = -1;

	/// <summary>
	/// True after any guided tutorial message, and reset to false only by step S00. OnEscape reads
	/// it to leave the advisor open during the guided tutorial.
	/// </summary>
	private bool isGuidedTutorial = false;

	/// <summary>
	/// Last alpha written to the star name labels, so UpdateStarPositions writes colours only when
	/// the zoom-derived value changes.
	/// </summary>
	private float lastStarNameAlpha    = 0.0f;

	/// <summary>
	/// Leaders that were asked to be hired and whose Hired event should open the leader screen.
	/// Entries are removed once handled.
	/// </summary>
	List<Backend.Leaders.Leader> waitingHiredLeaders = new List<Backend.Leaders.Leader> ();

	/// <summary>
	/// The base state gets an empty name. The galaxy view is kept for camera and star lookups.
	/// </summary>
	public UIStateGalaxy(StageGalaxyView galaxyView) : base(string.Empty)
	{
		this.galaxyView = galaxyView;	
	}

	/// <summary>
	/// Overlays are created before any message can arrive, because the handlers use these fields
	/// without null checks. Observers go to three channels: the client, the game's MsgSink, and
	/// LateMsgSink for visual node, audience and server status messages.
	/// </summary>
	public override void OnPushed(UIState from)
	{
		swfOverPlanetInfo		= AddSWF<SWFOverPlanetInfo>(string.Empty);

		swfFleetControl 		= AddSWF<SWFFleetControl>(string.Empty);
		swfFleetCompare 		= AddSWF<SWFFleetCompare>(string.Empty);
		swfIndicators			= AddSWF<SWFGalaxyIndicators>(string.Empty);
		swfGalaxyEvents			= AddSWF<SWFGalaxyEvents>(string.Empty);
		swfShipsIcons			= AddSWF<SWFShipsIcons>(string.Empty);

		swfNowPlayingTurn		= AddSWF<SWFNowPlayingTurn>(string.Empty);
		
		//messages sent from BE to UI in order to show the create fleet popup
		Client.Get().RegisterMessageObserver<MessageShowFleetCompare>(this);
		Client.Get().RegisterMessageObserver<MessageHideFleetControls>(this);
		Client.Get().RegisterMessageObserver<MessageHideFleetSplitting>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageShowFleetSplitting>(this);
		VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageVisualNodeChanged>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnIndependentQuestResolution>(this);
		VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageAudienceFrontend>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageMissionDebriefing>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageEnemyMissionFoiled>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageEnemyMissionVictim>(this);
		VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageServerStatusChanged>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<Backend.Leaders.MessageOnLeaderEvent>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnConquerTech>(this);

		// Initialize runs after AddSWF, once the overlay objects exist.
		swfOverPlanetInfo.Initialize();
		swfShipsIcons.Initialize();
	}


	/// <summary>
	/// Queues a leader so that a later Hired event for that same leader pushes UIStateLeaders with
	/// its ID (see the MessageOnLeaderEvent branch).
	/// </summary>
	internal void WaitForHiredleader(Backend.Leaders.Leader leader)
	{
		waitingHiredLeaders.Add (leader);
	}

	public override void OnPopped(UIState to)
	{}

	/// <summary>
	/// The camera may have moved while another state covered this one, so the saved position is
	/// reset to force a full overlay refresh on the next update.
	/// </summary>
	public override void OnPresented(UIState from)
	{
		base.OnPresented(from);
		DisableMouseWheelCallback(false);
		SetCameraPosDirty();
	}

	/// <summary>
	/// Clears the hover info and hides the fleet compare panel so they do not stay on screen under
	/// the state that now covers this one.
	/// </summary>
	public override void OnDemoted(UIState by)
	{
		if (swfOverPlanetInfo != null)
		{
			swfOverPlanetInfo.ShowHoveringInfo(null);
		}
		if (swfFleetCompare != null)
		{
			swfFleetCompare.Hide();
		}

		base.OnDemoted(by);
	}

	/// <summary>
	/// Each of the 14 subscriptions made in OnPushed is removed here from the same channel, so no
	/// message reaches this state after unload.
	/// </summary>
	public override void OnUnload()
	{
		Client.Get().UnregisterMessageObserver<MessageShowFleetCompare>(this);
		Client.Get().UnregisterMessageObserver<MessageHideFleetControls>(this);
		Client.Get().UnregisterMessageObserver<MessageHideFleetSplitting>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<Backend.Leaders.MessageOnLeaderEvent>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageShowFleetSplitting>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnIndependentQuestResolution>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageMissionDebriefing>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageEnemyMissionFoiled>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageEnemyMissionVictim>(this);
		VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageVisualNodeChanged>(this);
		VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageServerStatusChanged>(this);
		VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageAudienceFrontend>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnConquerTech>(this);

		// Guarded so unloading does nothing for overlays that were never created.
		if (swfIndicators != null)
		{
			swfIndicators.RemoveAllIndicators();
		}

		if (swfShipsIcons != null)
		{
			swfShipsIcons.Cleanup();
		}
		
		base.OnUnload();
	}

    /// <summary>
    /// Maps the current camera zoom to a star-name opacity through the controller's animation
    /// curve.
    /// </summary>
    float StarNamesAlphaValue()
    {
        return galaxyView.galaxyCameraController.starNamesAlphaCurve.Evaluate(galaxyView.galaxyCameraController.zoom);
    }

    /// <summary>
    /// Same approach as StarNamesAlphaValue, using the planet info curve.
    /// </summary>
    public float PlanetInfoAlphaValue()
    {
        return galaxyView.galaxyCameraController.planetInfoAlphaCurve.Evaluate(galaxyView.galaxyCameraController.zoom);
    }

	/// <summary>
	/// Only the first matching type branch runs. A registered type with no branch here is ignored.
	/// </summary>
	public override void OnMessage(Message message)
	{
		if (message.IsType<MessageShowFleetSplitting>())
		{
			// The bottom blur is removed before the split panel opens, and again when it closes.
			GameStage.Fade.HideBottomBlur();
			
			MessageShowFleetSplitting msgShowSplitFleet		= message as MessageShowFleetSplitting;
			swfFleetControl.Show(msgShowSplitFleet.fleets, msgShowSplitFleet.selectedFleet, msgShowSplitFleet.selectedShips, msgShowSplitFleet.isAnimating);
		}
		else if (message.IsType<MessageHideFleetSplitting>())
		{
			GameStage.Fade.HideBottomBlur();
			swfFleetControl.Hide();
		}
		else if (message.IsType<MessageShowFleetCompare>())
		{
			MessageShowFleetCompare	msgCompare			= message as MessageShowFleetCompare;
			// A compare message either hides the panel or shows it for the two sides'
			// civilizations and ships at the given settlement and world position.
			if(msgCompare.MustHide)
				swfFleetCompare.Hide();
			else
				swfFleetCompare.Show(msgCompare.srcCiv, msgCompare.srcShips, msgCompare.dstCiv, msgCompare.dstShips, msgCompare.settlement, msgCompare.worldPos);
		}
		//TUTORIAL
		else if (message.IsType<MessageGuidedTutorial>())
		{
			MessageGuidedTutorial msgTutorial	= message as MessageGuidedTutorial;
			
			// Fleet-control input follows the message's lock flag, while indicator input is
			// disabled for every step except S00_NoTutorial.
			swfFleetControl.inputDisabled = msgTutorial.lockFleetControlInteraction;
			swfIndicators.inputDisabled = msgTutorial.CurrentStep != MessageGuidedTutorial.Step.S00_NoTutorial;
			isGuidedTutorial = true;

			// Steps not listed here leave visibility and tutorial mode unchanged.
			switch(msgTutorial.CurrentStep)
			{
				// Ending the tutorial leaves tutorial mode, hides the panel content while keeping
				// the control visible, and restores the bars and auto-turn widget.
				case MessageGuidedTutorial.Step.S00_NoTutorial:
					swfFleetControl.DisableGuidedTutorial();
					swfFleetControl.Hide();
					swfFleetControl.Visible = true;
					GetSWF<SWFEmpireBottomBar>().Visible = true;
					GetSWF<SWFAutoTurn>().Visible = true;
					GetSWF<SWFEmpireTopBar>().SetVisibleByGameplay(true);
					isGuidedTutorial = false;
					break;
				case MessageGuidedTutorial.Step.S01_CloseAdvisor:
					GetSWF<SWFEmpireBottomBar>().Visible = false;
					GetSWF<SWFAutoTurn>().Visible = false;
					// The top bar is hidden through its tutorial switch here and shown again at
					// S35. S00 uses its gameplay switch instead.
					GetSWF<SWFEmpireTopBar>().SetVisibleByTutorial(false);
					break;
				case MessageGuidedTutorial.Step.S03_FocusCameraOnStar:
					swfFleetControl.Visible = false;
					swfFleetControl.DisableGuidedTutorial();
					break;
				case MessageGuidedTutorial.Step.S06_ColonizeFleetAction:
					swfFleetControl.Visible = true;
					swfFleetControl.StartGuidedTutorial(msgTutorial);
					break;
				case MessageGuidedTutorial.Step.S07_ColonizationCinematic:
					swfFleetControl.DisableGuidedTutorial();
					break;
				case MessageGuidedTutorial.Step.S18_GoToResearchScreen:
					GetSWF<SWFEmpireBottomBar>().Visible = true;
					GetSWF<SWFAutoTurn>().Visible = true;
					swfFleetControl.DisableGuidedTutorial();
					break;
				case MessageGuidedTutorial.Step.S24_SelectShip2:
					swfFleetControl.StartGuidedTutorial(msgTutorial);
					break;
				case MessageGuidedTutorial.Step.S25_FocusCameraOnStar2:
					swfFleetControl.DisableGuidedTutorial();
					break;
				case MessageGuidedTutorial.Step.S35_MovePendingFleets:
					GetSWF<SWFEmpireTopBar>().SetVisibleByTutorial(true);
					break;
				case MessageGuidedTutorial.Step.S60_H_GuardFleetAction:
					swfFleetControl.StartGuidedTutorial(msgTutorial);
					break;
				case MessageGuidedTutorial.Step.S61_A_GotoChooseProduction:
					swfFleetControl.DisableGuidedTutorial();
					break;
				case MessageGuidedTutorial.Step.S62_B_AutoExploreFleetAction:
					swfFleetControl.StartGuidedTutorial(msgTutorial);
					break;
				case MessageGuidedTutorial.Step.S62_C_FinishCurrentTurn:
					swfFleetControl.DisableGuidedTutorial();
					break;
				case MessageGuidedTutorial.Step.S63_B_AutoExploreFleetAction:
					swfFleetControl.StartGuidedTutorial(msgTutorial);
					break;
				case MessageGuidedTutorial.Step.S63_C_FinishCurrentTurn:
					swfFleetControl.DisableGuidedTutorial();
					break;
			}
		}
		else if (message.IsType<MessageVisualNodeChanged>())
		{
			MessageVisualNodeChanged msgNodeChanged	= message as MessageVisualNodeChanged;
			
			VisualNodeData				nodeChanged	= msgNodeChanged.nodeChanged;
			
			// Only planets reaching the explored state are reported to the hover overlay. Other
			// node kinds and change types are ignored.
			if (nodeChanged is VisualPlanetData && msgNodeChanged.changeType == MessageVisualNodeChanged.Type.NodeExplored)
			{
				swfOverPlanetInfo.OnPlanetVisited(nodeChanged.ID);
			}
		}
		else if (message.IsType<MessageServerStatusChanged>())
		{
			MessageServerStatusChanged msgServerStatusChanged = message.Cast<MessageServerStatusChanged>();

			// A new turn forces a full overlay refresh and plays the turn banner animation.
			if (msgServerStatusChanged.newServerStage == ServerStatus.TurnComplete)
			{
				SetCameraPosDirty();
				
				if (swfNowPlayingTurn != null)
				{
					swfNowPlayingTurn.RunNewTurnAnimation();
				}
			}
			else if (msgServerStatusChanged.newServerStage == ServerStatus.PlayerStageCompleted && swfMissionDebriefing != null)
			{
				// If the player stage completes while a debriefing is still open, the popup is
				// closed as if Done had been pressed, which also releases the barrier.
				OnDebriefingDone(null);
			}
		}
		else if (message.IsType<MessageMissionDebriefing>())
		{
			bool valid = true;
			
			if (valid)
			{
				TriggerMissionDebriefing(message as MessageMissionDebriefing);
			}
		}
		else if (message.IsType<MessageEnemyMissionFoiled>())
		{
			bool valid = true;
			
			if (valid)
			{
				TriggerMissionDebriefing(message as MessageEnemyMissionFoiled);
			}
		}
		else if (message.IsType<MessageEnemyMissionVictim>())
		{
			bool valid = true;
			
			if (valid)
			{
				TriggerMissionDebriefing(message as MessageEnemyMissionVictim);
			}
		}
		else if (message.IsType<MessageOnLeaderContacted>())
		{
			bool valid = true;
			if (valid)
			{
				ShowContactedLeader (message as MessageOnLeaderContacted);
			}
		}
		else if (message.IsType<MessageOnLeaderLevelUp>())
		{
			bool valid = true;
			if (valid)
			{
				ShowLevelUpLeader (message as MessageOnLeaderLevelUp);
			}
		}
		else if (message.IsType<MessageOnLeaderEvent>())
		{
			MessageOnLeaderEvent msgLeaderEvent = message as MessageOnLeaderEvent;
			// Only Hired events for a leader queued by WaitForHiredleader open the leader screen.
			// The entry is removed first, so a repeat event does nothing.
			if (msgLeaderEvent.type == MessageOnLeaderEvent.Type.Hired && waitingHiredLeaders.Contains ( msgLeaderEvent.Leader))
			{
				waitingHiredLeaders.Remove( msgLeaderEvent.Leader );
				UIManager.Get ().PushState<UIStateLeaders>(msgLeaderEvent.Leader.ID);
			}
		}
		else if (message.IsType<MessageOnConquerTech>())
		{
			ShowConquerTech(message as MessageOnConquerTech);
		}
	}

	/// <summary>
	/// The title depends on the local civilization's role: the attacker gets the espionage title,
	/// the victim gets the salvage title, and any other civilization gets no popup. The body
	/// becomes "&lt;font size='36'&gt;&lt;b&gt;&lt;font
	/// size='24'&gt;RESULT&lt;/font&gt;&lt;/b&gt;&lt;br&gt;&lt;br&gt;TITLE: TECH&lt;/font&gt;", and
	/// the settlement name is the popup header.
	/// </summary>
	private void ShowConquerTech(MessageOnConquerTech messageOnConquerTech)
	{
		string title;

		if(Client.GetLocalCivilizationID() == messageOnConquerTech.attacker.ID)
		{
			title = Localization.Get().GetText("FE_DISCOVERY_TITLE_ESPIONAGE");
		}
		else if(Client.GetLocalCivilizationID() == messageOnConquerTech.victum.ID)
		{
			title = Localization.Get().GetText("FE_DISCOVERY_TITLE_SALVAGE");
		}
		else
		{
			return;
		}

		string techName = messageOnConquerTech.tech.GetName();
		string settlementName = messageOnConquerTech.settlement.Placement.Name;

		string body = Localization.Format("FE_COMBAT_RESULT_INVADE_PLAYER_ATTACKING_WON", messageOnConquerTech.attacker.Name, messageOnConquerTech.victum.Name);
		body = "<b><font size='24'>" + body + "</font></b><br><br>" + title;
		body = "<font size='36'>" + body + ": " + techName +"</font>";
		ButtonData  okButton    = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");
		UIManager.Get().ShowPopup(settlementName, body, okButton);
	}

	/// <summary>
	/// The whole message is passed to the leader popup state as its parameter.
	/// </summary>
	private void ShowContactedLeader(MessageOnLeaderContacted messageOnLeaderContacted)
	{
		Leader leader = messageOnLeaderContacted.Leader;

		UIManager.Get().PushState<UIStateLeaderPopup>(messageOnLeaderContacted);
	}

	private void ShowLevelUpLeader(MessageOnLeaderLevelUp messageOnLeaderLevelup)
	{
		UIManager.Get().PushState<UIStateLeaderPopup>(messageOnLeaderLevelup);
	}

	/// <summary>
	/// Builds the debriefing for the local player's own mission. A title key and a message are
	/// chosen by outcome, then the popup's fields are packed into FlashString in the order shown
	/// below.
	/// </summary>
	public void TriggerMissionDebriefing(MessageMissionDebriefing msg)
	{
		MissionType mission = SerializedData<MissionType>.Get(msg.missionType);

		// A mission type that cannot be resolved opens no popup. The mission-foiled barrier must still
		// be released here, because no Done button will exist to release it and the server would
		// otherwise wait forever.
		if (mission == null)
		{
			// this will release the sychronizer and prevent server lockup
			VelnotoGame.Get().synchronizator.NotifyAnimationEnded(VisualActionsSequencer.PROCESSED_ID_MISSION_FOILED);
			return;
		}

		// Created only after the mission type resolves, so an unresolved type opens no popup.
		swfMissionDebriefing	= AddSWF<SWFSpyMissionEndedPopup>(string.Empty);
		
		// title holds a key string and goes to Fill as it is.
		string			title	= string.Empty;
		string			message	= string.Empty;
		
		// An outcome with no case here leaves both title and message empty.
		switch (msg.outcome)
		{
			case MessageMissionDebriefing.MissionOutcome.Success:
			{
				title	= "FE_MISSION_DEBRIEF_SUCCESS_TITLE";
				
				// For tech theft, the first extra value is taken as a text key, localized and
				// inserted into the success description. With no extra values, an empty key is
				// looked up instead.
				if (mission.Effects.Contains(MissionEffect.StealTech))
				{
					string additionalTechInfo = string.Empty;
					if (msg.additionalInfo.Count() > 0)
					{
						additionalTechInfo = (string)msg.additionalInfo[0];
					}
					
					message		= StringEnrichment.Get().Parse(StringEnrichment.Format(Localization.Get().GetText(mission.SuccessDescriptionKey), Localization.Get().GetText(additionalTechInfo)));
				}
				else if (mission.Effects.Contains(MissionEffect.SabotageBuilding))
				{
					string additionalSabotageInfo		= string.Empty;
					string message_structureName		= string.Empty;
					if (msg.additionalInfo.Count() > 0)
					{
						additionalSabotageInfo			= (string)msg.additionalInfo[0];
					}
					
					// The Has check keeps an unknown structure ID from reaching Get. In that case
					// the structure name stays empty.
					if (SerializedData<ColonyStructureType>.Has(additionalSabotageInfo))
					{
						message_structureName		= SerializedData<ColonyStructureType>.Get(additionalSabotageInfo).GetName();
					}
					
					message		= StringEnrichment.Get().Parse(StringEnrichment.Format(Localization.Get().GetText(mission.SuccessDescriptionKey), Localization.Get().GetText(message_structureName)));
				}
				else
				{
					// Other effects fill the success text from the message's own localized info.
					message	= StringEnrichment.Get().Parse(StringEnrichment.Format(Localization.Get().GetText(mission.SuccessDescriptionKey), msg.GetLocalizedInfo()));
				}
					
				break;
			}
			case MessageMissionDebriefing.MissionOutcome.Aborted:
			{
				title	= "FE_MISSION_DEBRIEF_CANCELLED_TITLE";
				
				// Unlike the success case, the abort key and the extra values go to Format without
				// a Localization lookup.
				message	= StringEnrichment.Get().Parse(StringEnrichment.Format(mission.AbortDescriptionKey, msg.additionalInfo.ToArray()));
					
				break;
			}
			case MessageMissionDebriefing.MissionOutcome.Failed:
			{
				title	= "FE_MISSION_DEBRIEF_FAILED_TITLE";

				// Every extra value is converted to a string and localized before formatting. The
				// list is pre-sized to the source count.
				List<object>	copyInfo	= new List<object>(msg.additionalInfo.Count);

				for (int i = 0; i < msg.additionalInfo.Count; ++i)
				{
					copyInfo.Add(Localization.Get().GetText(msg.additionalInfo[i].ToString()));
				}

				string			backendKey	= string.Empty;

				// The agent's fate selects the failure text. A fate not listed leaves the key
				// empty.
				switch (msg.agentFate)
				{
					case MessageMissionDebriefing.AgentFate.Captured:
					{
						backendKey		= "ALLY_SPY_DISCOVERED_CAPTURED";
						break;
					}
					case MessageMissionDebriefing.AgentFate.Released:
					{
						backendKey		= "ALLY_SPY_DISCOVERED_DEPORTED";
						break;
					}
					case MessageMissionDebriefing.AgentFate.Executed:
					{
						backendKey		= "ALLY_SPY_DISCOVERED_KILLED";
						break;
					}
				}

				message		= StringEnrichment.Get().Parse(StringEnrichment.Format(Localization.Get().GetText(backendKey), copyInfo.ToArray()));

				break;
			}
			// we do this workaround, because the mission didn't fail for us, just that an enemy discovered us
			case MessageMissionDebriefing.MissionOutcome.Foiled:
			{
				// Foiled uses a fixed key with the extra values passed unchanged.
				title	= "FE_MISSION_DEBRIEF_FOILED_TITLE";

				message	= StringEnrichment.Get().Parse(StringEnrichment.Format("ENEMY_SPY_DISCOVERED_POPUP_LINE_1", msg.additionalInfo.ToArray()));

				break;
			}
		}
		
		// FlashString is shared and cleared first. Fill receives the seven fields in this order:
		// spy name, mission icon, mission name, location, outcome as an int, message, portrait.
		FlashString.Clear();
		FlashString.Append(msg.spyName);
		FlashString.Append(mission.Icon);
		FlashString.Append(mission.Name);
		FlashString.Append(msg.location);
		FlashString.Append((int)msg.outcome);
		FlashString.Append(message);
		FlashString.Append(msg.spyPortrait);

		// The Done button alone closes this popup and releases the barrier through
		// OnDebriefingDone.
		ButtonData[]		buttons	= new ButtonData[]
		{
			new ButtonData(Localization.Get().GetText("POPUP_DONE_BUTTON"), "done", OnDebriefingDone)
		};
		swfMissionDebriefing.Fill(title, FlashString.ToString(), buttons);
	}

	/// <summary>
	/// Triggers a mission debriefing where the source is an enemy spy mission that failed.
	/// </summary>
	public void TriggerMissionDebriefing(MessageEnemyMissionFoiled msg)
	{
		// Shown when the local player has caught an enemy spy. The popup is created before the
		// mission lookup. Unlike the overload above, the message is formatted without a
		// StringEnrichment parse.
		swfMissionDebriefing			= AddSWF<SWFSpyMissionEndedPopup>(string.Empty);

		MissionType				mission	= SerializedData<MissionType>.Get(msg.missionType);

		string					title	= string.Empty;
		string					message	= string.Empty;

		// we do this workaround, because the mission didn't fail for us, just that an enemy discovered us
		title	= "FE_MISSION_DEBRIEF_FOILED_TITLE";

		message	= StringEnrichment.Format("ENEMY_SPY_DISCOVERED_POPUP_LINE_1", msg.additionalInfo.ToArray());
		
		FlashString.Clear();
		// The first field holds the message's owner where the other overload puts the spy name.
		// The remaining fields keep the same order.
		FlashString.Append(msg.owner);
		FlashString.Append(mission.Icon);
		FlashString.Append(mission.Name);
		FlashString.Append(msg.location);
		FlashString.Append((int)msg.outcome);
		FlashString.Append(message);
		FlashString.Append(msg.spyPortrait);

		// Each of the three buttons passes the message to its handler, which reads the mission ID
		// from it.
		ButtonData[]		buttons	= new ButtonData[]
		{
			new ButtonData(Localization.Get().GetText("ENEMY_SPY_DISCOVERED_RETAIN"), "retain", OnAgentRetained, msg),
			new ButtonData(Localization.Get().GetText("ENEMY_SPY_DISCOVERED_DEPORT"), "release", OnAgentReleased, msg),
			new ButtonData(Localization.Get().GetText("ENEMY_SPY_DISCOVERED_KILL"),   "kill",    OnAgentEliminated, msg)
		};
		swfMissionDebriefing.Fill(title, FlashString.ToString(), buttons);
	}
	
	/// <summary>
	/// Triggers a mission debriefing where the source is an enemy spy mission that succeeded.
	/// </summary>
	public void TriggerMissionDebriefing(MessageEnemyMissionVictim msg)
	{
		// replace the debriefing with the advisor popup
		UIState popupState	= UIManager.Get().PushState(new GenericUIState("AdvisorPopup"));
		// The victim notice goes to a newly pushed, blurred AdvisorPopup state instead of the spy
		// debriefing popup. This path does not touch the mission-foiled barrier.
		swfAdvisorPopup		= popupState.AddSWF<SWFAdvisorPopup>(string.Empty);
		popupState.Blur(true);
		
		string			title				= string.Empty;
		string			message				= string.Empty;

		// The advisor portrait path is built from the location's race name.
		string			rausch				= "assets/advisor/" + msg.locationRaceName + "/advisor_portrait/PORTRAIT.png";

		title		= StringEnrichment.Format(Localization.Get().GetText("ESPIONAGE_VICTIM_WARNING_TITLE"), msg.locationName);
		// The text key is derived from the mission key in upper case, so a key "abc" reads
		// ESPIONAGE_VICTIM_WARNING_ABC.
		message		= StringEnrichment.Format(Localization.Get().GetText("ESPIONAGE_VICTIM_WARNING_" + msg.missionType.key.ToUpper()), msg.additionalInfo.ToArray());

		// Stays -1 unless the mission targets a colony, in which case the location ID is the
		// colony ID.
		int			colonyID			= -1;

		if (msg.missionType.LocationType == MissionLocationType.Colony)
		{
			colonyID	= msg.locationID;
		}

		swfAdvisorPopup.Fill(title, message, rausch, msg.missionType.Name, msg.missionType.Icon, colonyID);
	}

	/// <summary>
	/// The parameter is there only to match the button callback shape.
	/// </summary>
	public void OnDebriefingDone(object param)
	{
		RemoveSWF<SWFSpyMissionEndedPopup>();
		// Cleared so the server status handler will not close the popup a second time.
		swfMissionDebriefing		= null;
		
		// Every spy debriefing popup holds the mission-foiled barrier until it is closed. This call
		// releases it. It is also reached without a button press, when the player stage completes
		// while the popup is still open.
		VelnotoGame.Get().synchronizator.NotifyAnimationEnded(VisualActionsSequencer.PROCESSED_ID_MISSION_FOILED);
	}
	
	/// <summary>
	/// Retaining the agent sends no action. It only releases the barrier and closes the popup.
	/// </summary>
	private void OnAgentRetained(object msg)
	{
		MessageEnemyMissionFoiled	foiledMsg			= msg as MessageEnemyMissionFoiled;

		VelnotoGame.Get().synchronizator.NotifyAnimationEnded(VisualActionsSequencer.PROCESSED_ID_MISSION_FOILED);
		
		RemoveSWF<SWFSpyMissionEndedPopup>();
		swfMissionDebriefing		= null;
	}
	
	private void OnAgentReleased(object msg)
	{
		MessageEnemyMissionFoiled	foiledMsg			= msg as MessageEnemyMissionFoiled;

		// Releasing and killing (below) each send one action for the mission ID before the barrier
		// is released and the popup removed.
		Client.Send(new ActionReleaseSpies(foiledMsg.missionID));

		VelnotoGame.Get().synchronizator.NotifyAnimationEnded(VisualActionsSequencer.PROCESSED_ID_MISSION_FOILED);
		
		RemoveSWF<SWFSpyMissionEndedPopup>();
		swfMissionDebriefing		= null;
	}
	
	private void OnAgentEliminated(object msg)
	{
		MessageEnemyMissionFoiled	foiledMsg			= msg as MessageEnemyMissionFoiled;

		Client.Send(new ActionKillSpies(foiledMsg.missionID));

		VelnotoGame.Get().synchronizator.NotifyAnimationEnded(VisualActionsSequencer.PROCESSED_ID_MISSION_FOILED);
		
		RemoveSWF<SWFSpyMissionEndedPopup>();
		swfMissionDebriefing		= null;
	}

	/// <summary>
	/// The zero vector differs from any camera position other than the exact origin, so the next
	/// OnUpdate treats the camera as moved and refreshes everything.
	/// </summary>
	public void SetCameraPosDirty()
	{
		lastCameraPos = Vector3.zero;
	}
	
	/// <summary>
	/// If the base handler returns true, this returns false. Otherwise, in the game state, Escape
	/// is consumed (true) whether or not it does anything. Outside the game state it returns false.
	/// </summary>
	public override bool OnEscape()
	{
		if (!base.OnEscape())
		{
			if (VelnotoGame.Get().GetState() == GameState.Game)
			{
				if (!ignoreEscape)
				{
					UIManager	uiManager	= UIManager.Get();

					// An open advisor outside the guided tutorial is closed first. Only when none
					// is open does Escape open the options menu, and never when the last input
					// came from a joystick.
					if (uiManager.IsShowingTutorial() && !isGuidedTutorial)
					{
						uiManager.swfAdvisor.MarkAdvisorClosed(true);
						uiManager.swfAdvisor.OnAdvisorClosed();
					}
					else
					{
						if (uiManager.GetCurrentState().GetSWF<SWFEmpireTopBar>() != null && GameInput.Get().lastControllerType != ControllerType.Joystick)
							uiManager.GetCurrentState().GetSWF<SWFEmpireTopBar>().OnOptions(true);
					}
				}
				
				return true;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Returns the fleet control panel's current ship selection for splitting.
	/// </summary>
	public List<ShipInfo> GetSplitData()
	{
		return swfFleetControl.SelectedShips;
	}
	
	/// <summary>
	/// With no game camera nothing is refreshed, not even ship icons.
	/// </summary>
	public override void OnUpdate(bool isCurrentState)
	{
		base.OnUpdate(isCurrentState);

		if (GameStage.Ref.gameCamera == null)
		{
			return;
		}

		//check if camera position or screen resolution changed since last frame
		bool needsUpdate = (lastCameraPos != GameStage.Ref.gameCamera.transform.position) || (Screen.width != prevWidth || Screen.height != prevHeight);

		//if camera position or screen resolution changed 
		if (needsUpdate)
		{
			//update screen resolution
			prevWidth = Screen.width;
			prevHeight = Screen.height;
			// Saving the new values ends the change, so later frames with a still camera skip
			// these refreshes.
			lastCameraPos = GameStage.Ref.gameCamera.transform.position;

			//close building popup
			if (UIManager.Get().GetCurrentState().GetSWF<SWFPlanetBuildingInfo>() != null && UIManager.Get().GetCurrentState().GetSWF<SWFPlanetBuildingInfo>().Visible)
			{
				// The building popup was placed at screen coordinates computed from the old camera
				// (see ShowStructurePopUp), so any camera or resolution change closes it.
				UIManager.Get().DispatchMessage<SWFPlanetBuildingInfo>(new Message("HideStructures", null));
			}
		}
	
		if (showIndicators && needsUpdate)
		{
			swfIndicators.UpdateIndicators(isCurrentState); //this one calls a lot of assing on AS3 so it should be called once for every frame
		}

		//update events positions
		if (needsUpdate)
		{
			swfGalaxyEvents.UpdatePositions();
		}

		// Hover info is repositioned only while this is the current state.
		if (isCurrentState && swfOverPlanetInfo != null && needsUpdate)
		{
			swfOverPlanetInfo.RefreshOverPosition();
		}

		if (swfShipsIcons != null)
		{
			// Ship icons also refresh when the icon overlay has marked itself dirty, even if the
			// camera is still.
			if (swfShipsIcons.IsDirty() || needsUpdate)
			{
				UpdateShipsIconsPosition();
			}
		}
	}

	public void UpdateHoverInfo( NavigationNode navNode )
	{
		// When the camera cannot interact, null is passed, which clears the hover info.
		swfOverPlanetInfo.ShowHoveringInfo( !GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.canInteract() ? null : navNode );
	}
	
	public void UpdateHoverStructure(GalaxyTargeteable structure)
	{
		swfOverPlanetInfo.ShowHoveringStructureInfo( !GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.canInteract() ? null : structure );
	}

	/// <summary>
	/// Projects the world position to popup coordinates with GetPos and dispatches a structure
	/// click carrying the buildable's identifier and the develop ID.
	/// </summary>
	public void ShowStructurePopUp(VisualDevelopData develop, IBuildable buildable, Vector3 pos3D)
	{
		Vector2 pos2D				= GetPos(pos3D);

		string	nameID				= buildable.GetIdentifierAsString();

		UIManager.Get().DispatchMessage<SWFPlanetBuildingInfo>(new MessagePlanetStructureClick(nameID, pos2D.x, pos2D.y, true, develop.ID));
	}
	
	public void HideStructurePopUp()
	{
		UIManager.Get().DispatchMessage<SWFPlanetBuildingInfo>(new Message("HideStructures", null));
	}

	public void ShowScrapPopup(int fleetID, int bpID, int currentCount)
	{
		// The blur and the popup are applied to whatever state is current after the push.
		uiStateScrapPopup				= PushState(new GenericUIState("ScrapPopup"));
		UIManager.Get().GetCurrentState().Blur(true);
		swfPopUp = UIManager.Get().GetCurrentState().AddSWF<SWFFleetScrapPopup>(string.Empty);
		swfPopUp.Fill(fleetID, bpID, currentCount);
	}
	
	public void ClosePopup(bool reloadData)
	{
		// Pops the state saved by ShowScrapPopup. reloadData also deselects the fleet in the
		// galaxy view.
		UIManager.Get().PopState(uiStateScrapPopup);

		if (reloadData)
		{
			GameStage.Ref.GetStage<StageGalaxyView>().UnselectFleet();
		}
	}
	
	/// <summary>
	/// Colours are set key by key and sent together by the Flush at the end.
	/// </summary>
	protected override void ApplyKeyboardScheme()
	{
		base.ApplyKeyboardScheme();
		
		// ESC
		LogitechKeyboardManager.Get().GetKeys(LGKey.ESC, 0, 14).ForEach( delegate(LogitechKey k) { k.Set(LGColors.GENERIC_LightBlue); } );
		
		// SPACE
		SWFEmpireBottomBar		bottomBar	= GetSWF<SWFEmpireBottomBar>();

		if (bottomBar != null)
		{
			Color				spaceKeyColor;

			switch (bottomBar.State)
			{
				case "idle_unit":	{	spaceKeyColor	= LGColors.BLOCKING_BUTTON_Red;			break; }
				case "build":		{	spaceKeyColor	= LGColors.BLOCKING_BUTTON_Orange;		break; }
				case "research":	{	spaceKeyColor	= LGColors.BLOCKING_BUTTON_LightBlue;	break; }
				case "espionage":	{	spaceKeyColor	= LGColors.BLOCKING_BUTTON_Purple;		break; }
				
				// A bottom bar state not listed falls back to the same light blue as research.
				default:			{	spaceKeyColor	= LGColors.BLOCKING_BUTTON_LightBlue;	break; }
			}
			
			LogitechKeyboardManager.Get().SetKey(LGKey.SPACE, spaceKeyColor);
		}
		
		// 3 - GO TO NOTIFICATION
		StageGalaxyView		galaxyStage		= GameStage.Ref.GetStage<StageGalaxyView>();
		
		// Sorted by ascending priorityNumber. Hidden notifications and the one already shown on
		// the bottom bar button are skipped, and at most three keys are lit, at offsets 0, -1 and
		// -2.
		IEnumerable<Notification>		notifications	= from	n in galaxyStage.TurnNotifications
														  orderby n.priorityNumber
														  select n;
		
		int					notifNum		= 0;
		foreach (Notification n in notifications)
		{
			if (!n.show || n == bottomBar.buttonNotification)
			{
				continue;
			}
			
			if (notifNum == 3)
			{
				break;
			}
			
			// Green is the default, used for any priority other than Moderate (yellow), High
			// (orange) or MustResolve (red).
			Color			notifColor		= LGColors.NOTIFICATION_Green;
			
			if (n.priority == Notification.Priority.Moderate)
			{
				notifColor	= LGColors.NOTIFICATION_Yellow;
			}
			else if (n.priority == Notification.Priority.High)
			{
				notifColor	= LGColors.NOTIFICATION_Orange;
			}
			else if (n.priority == Notification.Priority.MustResolve)
			{
				notifColor	= LGColors.NOTIFICATION_Red;
			}

			LogitechKeyboardManager.Get().GetKey(LGKey.NUM_THREE, -notifNum, 0).Set(notifColor);

			++notifNum;
		}
		
		// Q   - SELECT FLEET
		FleetIconStarSystem2	selectedIcon	= galaxyStage.fleetIcons3D.GetSelectedFleetIcon();

		if (selectedIcon != null)
		{
			int				ownerCount			= 0;
			int				extraRowCount		= 0;

			// Ship owners' race colours fill a grid of at most 3 rows of 3. Ships 1 to 3 take row
			// 0, ship 4 starts row 1, ship 7 starts row 2, and at ship 10 the row count reaches 3
			// and the loop stops.
			foreach (Ship s in selectedIcon.FocusedFleet.Fleet.Ships)
			{
				if (ownerCount == 3)	// max 3 columns
				{
					++extraRowCount;

					if (extraRowCount == 3)	// max 3 rows
					{
						break;
					}

					ownerCount	= 0;
				}

				LogitechKeyboardManager.Get().GetKey(LGKey.Q, extraRowCount, ownerCount++).Set(Utils.IntToColor(s.owner.race.color));
			}
		}

		// V - FLEET ACTIONS
		if (swfFleetControl.Visible)
		{
			// Per action slot: -1 turns the key off, 3 is red enabled, 2 is red disabled, 0 is
			// white disabled, and any other value is white enabled.
			for (int i = 0; i < swfFleetControl.enabledActions.Length; ++i)
			{
				if (swfFleetControl.enabledActions[i] == -1)
				{
					LogitechKeyboardManager.Get().GetKey(LGKey.V, 0, i).Reset();
				}
				else
				{
					Color		actionColor			= LGColors.FLEET_ACTION_White_Enabled;

					if (swfFleetControl.enabledActions[i] == 3)
					{
						actionColor					= LGColors.FLEET_ACTION_Red_Enabled;
					}
					else if (swfFleetControl.enabledActions[i] == 2)
					{
						actionColor					= LGColors.FLEET_ACTION_Red_Disabled;
					}
					else if (swfFleetControl.enabledActions[i] == 0)
					{
						actionColor					= LGColors.FLEET_ACTION_White_Disabled;
					}
					
					LogitechKeyboardManager.Get().GetKey(LGKey.V, 0, i).Set(actionColor);
				}
			}
		}

		LogitechKeyboardManager.Get().Flush();
	}

	private Vector2 GetScreenPos(Vector3 transformPos)
	{
		// Viewport coordinates are scaled to a fixed 1920x1080 canvas with y flipped. For example,
		// viewport (0.25, 0.75) gives (480, 270).
		Vector3 result = GameStage.Ref.gameCamera.WorldToViewportPoint(transformPos);
		return new Vector2(result.x * 1920.0f, (1.0f - result.y) * 1080.0f);
	}
	
	private Vector2 GetPos(Vector3 transformPos)
	{
		Vector2 pos = new Vector2();

		// Offsets from the screen centre are scaled by the real screen size and then re-centred on
		// (960, 540). On a 2560x1440 screen, viewport (0.75, 0.25) gives (1600, 900). At 1920x1080
		// the result matches GetScreenPos.
		Vector3 result = GameStage.Ref.gameCamera.WorldToViewportPoint(transformPos);
		pos.x = ((result.x - 0.5f) * Screen.width)  + 960;	
		pos.y = ((0.5f - result.y) * Screen.height) + 540;

		return pos;
	}

	#region ShipIconFlag
	/// <summary>
	/// These calls only change the ship icon overlay. UpdateShipsIconsPosition sends the changes to
	/// the SWF, and OnUpdate calls it when the overlay is dirty or the camera has moved.
	/// </summary>
	public void AddFleetIconFlag(FleetIconStarSystem2 icon)
	{
		swfShipsIcons.AddFleetIconFlag(icon);
	}

	public void RemoveFleetIconFlag(FleetIconStarSystem2 icon)
	{
		if (swfShipsIcons != null)
		{
			swfShipsIcons.RemoveFleetIconFlag(icon);
		}
	}

	public void RefreshFleetIconFlag(FleetIconStarSystem2 icon)
	{
		if (swfShipsIcons != null)
		{
			swfShipsIcons.RefreshFleetIconFlag(icon);
		}
	}

	public void SetDirtyIconFlagsPositions()
	{
		if (swfShipsIcons != null)
		{
			swfShipsIcons.SetDirtyIconFlagsPositions();
		}
	}

	public void UpdateShipsIconsPosition()
	{
		if (swfShipsIcons != null)
		{
			swfShipsIcons.FlushFleetIconFlagsChangesToFlash();
		}
	}

	public void UpdateShipIconScale(int fleetID, float inc)
	{
		if (swfShipsIcons != null)
		{
			swfShipsIcons.UpdateShipIconScale(fleetID, inc);
		}
	}
	#endregion

	/// <summary>
	/// Only the opacity of each star's 3D name label is changed here, and only when the
	/// zoom-derived value differs from the last one written.
	/// </summary>
	public void UpdateStarPositions()
	{
        // change alpha value
        float currentStarNameAlpha = StarNamesAlphaValue();

        if(currentStarNameAlpha != lastStarNameAlpha)
        {
            lastStarNameAlpha = currentStarNameAlpha;

            foreach (StarIcon star in galaxyView.stars.Values)
            {
                // Color is a struct, so it is copied, its alpha changed, and the copy assigned
                // back to the label.
                Color color = star.name3D.color;
                color.a = currentStarNameAlpha;
                star.name3D.color = color;
            }
        }
	}
}
