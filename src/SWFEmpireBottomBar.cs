/*
 * Drives the bottom HUD movie that shows the next-turn button, the move-fleets button and the turn
 * notification list. RefreshNotifications sorts the galaxy stage's turn notifications by priority,
 * picks the first actionable one as buttonNotification, sends the visible ones to the movie and
 * then calls RefreshNextTurnButton. RefreshNextTurnButton maps game state and that notification to
 * a button type string kept in state. Clicks and hotkeys in OnUpdate pass that state to
 * OnBtnNextTurnClick, which opens the notification, cycles fleets or changes turn. The tutorial
 * flag and the turn flag combine into the inherited inputDisabled, which gates input handling.
 */
using UnityEngine;
using System;
using Backend;
using Backend.Core;
using Backend.Notifications;
using Backend.Tutorials;
using Backend.Civilizations;
using Backend.Settlements;
using System.Linq;
using Scaleform;

public class SWFEmpireBottomBar : SWFMovie
{
	/// <summary>
	/// These strings are the values sent to the movie's SetButtonType and kept in state, and
	/// OnUpdate passes state back into OnBtnNextTurnClick, so the switch cases there and the checks
	/// in CheckAsValidButtonState depend on these exact values.
	/// </summary>
	public const string TYPE_RESEARCH = "research";
	public const string TYPE_TURN = "turn";
	public const string TYPE_BUILD = "build";
	public const string TYPE_PLEASE_WAIT = "please_wait";
	public const string TYPE_WAITING_PLAYERS = "waiting";
	public const string TYPE_PROCESSING = "processing";
	public const string TYPE_MOVING_FLEET = "fleets_moving";
	public const string TYPE_IDLE_UNIT = "idle_unit";
	public const string TYPE_NEXT_UNIT = "next_unit";
	public const string TYPE_UPGRADE = "upgrade";
	public const string TYPE_ESPIONAGE = "espionage";
	public const string TYPE_NEW_AGENT = "new_agent";
	public const string TYPE_PRODUCTION = "build_complete";
	public const string TYPE_INDEPENDENT = "independent";
	public const float MINIMUM_NEXT_TURN_DELAY = 1.0f;
	Backend.Core.Client client;

	/// <summary>
	/// Set by RefreshNotifications to the first actionable notification in priority order, or null
	/// when there is none; RefreshNextTurnButton picks the button type from its runtime type, and
	/// the next-turn click opens it through NotificationClick.
	/// </summary>
	public Backend.Notifications.Notification buttonNotification;

	/// <summary>
	/// Last button type sent to the movie; SetNextTurnButtonType compares against it to skip repeat
	/// calls, and since it starts null the first call always sends.
	/// </summary>
	private string state;
	/// <summary>
	/// While true, AcceptMouseEvents reports NONE, which also blocks the hotkeys in OnUpdate
	/// because they test AcceptMouseEvents.
	/// </summary>
	private bool runningGuidedTutorial = false;
	/// <summary>
	/// False only while a guided tutorial focuses on moving pending fleets, so passing the turn is
	/// held back until DisableGuidedTutorial runs.
	/// </summary>
	private bool nextTurnAvailableByTutorial = true;
	private bool inputDisabledByTutorial = false;
	private bool inputDisabledByTurn = false;

	public SWFEmpireBottomBar(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{
		Priority = 1;
		AlwaysOnTop = true;

		client = Backend.Core.Client.Get();
		if (client == null)
		{ Debug.LogError("client is null in StarMapBottomHUD:ctor"); }

        hitTestType = HitTestType.HTT_ShapeOnly;
	}

	/// <summary>
	/// Either flag alone disables input; the setter recomputes the combined value at once, so both
	/// must be cleared for input to return.
	/// </summary>
	public bool InputDisabledByTutorial
	{
		get{ return inputDisabledByTutorial; }
		set
		{
			inputDisabledByTutorial = value;
			RefreshInputStatus();
		}
	}

	public bool InputDisabledByTurn
	{
		get { return inputDisabledByTurn; }
		set
		{
			inputDisabledByTurn = value;
			RefreshInputStatus();
		}
	}

	public string State
	{ get {return state;} }

	public override SWFMouseButton AcceptMouseEvents()
	{
		if (runningGuidedTutorial)
			return SWFMouseButton.NONE;
		return base.AcceptMouseEvents();
	}

	private void RefreshInputStatus()
	{
		inputDisabled = inputDisabledByTutorial || inputDisabledByTurn;
	}

	/// <summary>
	/// Passing the turn needs input enabled and no guided tutorial step that forbids it.
	/// </summary>
	private bool IsNextTurnAvailable() { return !inputDisabled && nextTurnAvailableByTutorial; }

	/// <summary>
	/// Raises the added event.
	/// </summary>
	/// <param name="byState">By state.</param>
	public override void OnAdded(UIState byState)
	{
		RefreshNotifications();

		// Builds the same year and turn labels as RefreshTurnData, so the button shows current
		// data as soon as the movie is added.
		string year = Backend.Core.Client.GetUniverse().CurrentYear + " " + Localization.Get().GetText("FE_AD");

		string turn = Localization.Format("FE_CURRENT_TURN", Backend.Core.Client.GetUniverse().turn);

		CallSWFMethod("ActivateNextTurnButton", year, turn);
	}

	/// <summary>
	/// Sends the tutorial stage to the movie as one serialized string: a stage name, then a struct
	/// with the button name, the value 1 and the help title and description. "stage_2" is used when
	/// the tutorial focuses on pending fleet moves, and then passing the turn is also disabled.
	/// </summary>
	public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
	{
		runningGuidedTutorial = true;
		bool focus_solo_moveFleet = msgGuidedTutorial.focusOnMovePendingFleets;

		nextTurnAvailableByTutorial = !msgGuidedTutorial.focusOnMovePendingFleets;

		FlashString.Clear();
		FlashString.Append(focus_solo_moveFleet ? "stage_2" : "stage_1");

		// Botones: moveBtn
		FlashString.PushStruct();
		FlashString.Append("moveBtn");
		FlashString.Append(1);
		FlashString.Append(msgGuidedTutorial.keyHelpTitle);
		FlashString.Append(msgGuidedTutorial.keyHelpDescription);
		FlashString.PopStruct();

		CallSWFMethod("SetTutorialState", FlashString.ToString());
    }

	public void DisableGuidedTutorial()
	{
		nextTurnAvailableByTutorial = true;
		runningGuidedTutorial = false;
		CallSWFMethod("DisabledTutorial");
	}

	public void DisableTutorial()
	{
		if (UIManager.Get() != null)
			UIManager.Get().SetTutorialVisibility(false);
	}

	/// <summary>
	/// Any click ends the guided tutorial and hides tutorial popups before the button type is
	/// handled, including types that otherwise do nothing, such as please_wait, which has no case
	/// below.
	/// </summary>
	public void OnBtnNextTurnClick(string buttonType)
	{
		DisableGuidedTutorial ();
		DisableTutorial ();

		VelnotoGame game = VelnotoGame.Get();

		switch (buttonType)
		{
		case TYPE_WAITING_PLAYERS:
		case TYPE_MOVING_FLEET: 
		case TYPE_PROCESSING:
			// Do nothing
			break;

		case TYPE_BUILD: 
		case TYPE_PRODUCTION:
			AudioManager.Ref.Play("CHOOSE_PRODUCTION");
			// The null check matters because RefreshNotifications can leave buttonNotification
			// null even while state still names a notification type.
			if (buttonNotification != null) NotificationClick(buttonNotification);
			break;
		case TYPE_RESEARCH: 
			AudioManager.Ref.Play("CHOOSE_RESEARCH");
			if (buttonNotification != null) NotificationClick(buttonNotification);
			break;
		case TYPE_ESPIONAGE:
		case TYPE_NEW_AGENT:
		case TYPE_UPGRADE: 
		case TYPE_INDEPENDENT:
			if (buttonNotification != null) NotificationClick(buttonNotification);
			break;

		case TYPE_IDLE_UNIT:
		case TYPE_NEXT_UNIT:
			StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
			VelnotoGame hf = VelnotoGame.Get();
			AudioManager.Ref.Play("FLEET_ORDER", null);
			// Fleet cycling is skipped while the synchronizator still has queued messages, though
			// the order sound still plays.
			if (!hf.synchronizator.HasPendingMessages())
				sgv.CycleToNextFleet(false);
			break;

		case TYPE_TURN:
			// If there's a pop-up, don't allow to change turn
			if (UIManager.Get().GetState<UIStateBuildPopup>() != null)
				return;
			
			// Notifications are cleared and rebuilt first, which also resets the button, then the
			// tutorial close action is sent and the advisor closed, and the turn change is
			// requested last.
			GameStage.Ref.GetStage<StageGalaxyView>().CleanNotifications();
            RefreshNotifications();
			Client.Send(new ActionCloseAndClearTutorial(Client.GetLocalCivilizationID()));
			UIManager.Get().OnAdvisorClosed(null);
			game.DoChangeTurn();
            break;
		}
	}

    /// <summary>
    /// OnUpdate calls this only after confirming the local civilization exists, the player is not
    /// ready and fleet orders are pending; sending the action and then clearing fleet selection
    /// leaves no fleet selected while movement runs.
    /// </summary>
    public void OnMOveBtnClicked()
	{
		Civilization civ = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization(); 
		Client.Send(new ForceFleetMovement(civ.ID));
		VisualFleet.RequestUnselectAllVisualFleets();
	}

	public void SetMoveButtonVisibility(bool visibility)
	{
		CallSWFMethod("SetMoveButtonVisibility", visibility);
    }

    /// <summary>
    /// Clears the processing banner before refreshing, so the previous civilization's name does not
    /// stay shown into the new turn.
    /// </summary>
    public void OnTurnChanged()
    {
        CallSWFMethod("FillProsessingInfo", string.Empty);
        RefreshTurnData();
    }

	/// <summary>
	/// Unlike OnAdded, this refreshes with playSound true, so the highest-priority notification
	/// sound can play, and it tells the top bar to update and makes tutorials visible again.
	/// </summary>
	public void RefreshTurnData()
	{
		string year = Backend.Core.Client.GetUniverse().CurrentYear + " " + Localization.Get().GetText("FE_AD");

		string turn = Localization.Format("FE_CURRENT_TURN", Backend.Core.Client.GetUniverse().turn);
		CallSWFMethod("ActivateNextTurnButton", year, turn);

        RefreshNotifications(true);
        UIManager.Get().DispatchMessage<SWFEmpireTopBar>(new Message("UpdateEmpireData"));

		UIManager.Get().SetTutorialVisibility(true);

	}

	/// <summary>
	/// A null civilization clears the banner. A civilization is named when it is the local one, a
	/// minor one or one the local civilization has a relationship with; otherwise generic
	/// unknown-civilization text is shown. The post effect's isOnTurn flag is true whenever another
	/// civilization is playing.
	/// </summary>
	public void SetPlayingIABanner(Backend.Civilizations.Civilization playingAICiv)
	{
        if (playingAICiv == null)
        {
            CallSWFMethod("FillProsessingInfo", string.Empty);
        }
        else
		{
            Civilization civ = Backend.Core.Client.GetUniverse ().GetLocalPlayerCivilization ();

            string processingCombined = string.Empty;
            if (playingAICiv.ID == civ.ID ||
				(!playingAICiv.IsMajorCivilization() || civ.HasRelationshipWith(playingAICiv)))
            {
                processingCombined = Localization.Format("FE_PROCESSING_MAJOR_CIV_TURN", Localization.Get().GetText(playingAICiv.race.empireName));
                CallSWFMethod("FillProsessingInfo", processingCombined);
            }
            else
                CallSWFMethod("FillProsessingInfo", Localization.Format("FE_PROCESSING_UNKNOWN_CIV_TURN"));

			if (UnityEngine.Camera.main != null) {
				CustomCameraPostFX end = UnityEngine.Camera.main.GetComponentInChildren<CustomCameraPostFX>();
				if (end != null) {
					end.isOnTurn = playingAICiv.ID != civ.ID;
				}
			}
        }
    }

	/// <summary>
	/// True only when the galaxy view is the current stage, shows the galaxy screen and its camera
	/// is running an automated transition.
	/// </summary>
	private bool IsGalaxyCameraTransitioning(StageGalaxyView sgv)
	{
		return GameStage.Ref.CurrentStage == sgv && sgv.IsGalaxyScreen() && sgv.galaxyCameraController.IsPlayingAutomatedTransition();
	}

	/// <summary>
	/// True for the button types that lead to an action; status types such as waiting, processing,
	/// please_wait and fleets_moving return false, so the pass-turn hotkey does not fire for them.
	/// </summary>
	public bool CheckAsValidButtonState(string buttonType)
	{
		if (buttonType == TYPE_BUILD || buttonType == TYPE_PRODUCTION)
			return true;
		if (buttonType == TYPE_RESEARCH)
			return true;
		if (buttonType == TYPE_ESPIONAGE || buttonType == TYPE_NEW_AGENT)
			return true;
		if (buttonType == TYPE_UPGRADE || buttonType == TYPE_INDEPENDENT)
			return true;
		if (buttonType == TYPE_IDLE_UNIT || buttonType == TYPE_NEXT_UNIT)
			return true;
		if (buttonType == TYPE_TURN)
			return true;
		return false;
	}

	public override void OnUpdate ()
	{
		base.OnUpdate ();
		// The pass-turn hotkey or a middle click acts only when the game allows passing the turn,
		// the button type is actionable, mouse events are accepted and no tutorial step blocks it.
		if (VelnotoGame.Get().CanPassTurn(false))  
		if (CheckAsValidButtonState(State) && AcceptMouseEvents() != SWFMouseButton.NONE && AcceptMouseEvents() != SWFMouseButton.NONE && IsNextTurnAvailable())
		{
			if (GameInput.Get().GetActionDown(GameInput.StrategyActions.PASS_TURN) || GameInput.Get().OnMiddleClick())
				OnBtnNextTurnClick(State);
		}

		// Everything below also needs input enabled; the ADVANCE action is not filtered by
		// CheckAsValidButtonState, so status types reach OnBtnNextTurnClick and end up as no-ops
		// there.
		if (AcceptMouseEvents() == SWFMouseButton.NONE || AcceptMouseEvents() == SWFMouseButton.NONE || inputDisabled)
			return;

		if (GameInput.Get ().GetNavigationActionDown ("ADVANCE"))
			OnBtnNextTurnClick (State);

		// CONFIRM or the travel action forces pending fleet movement, unless the last focus went
		// to the tutorial movie.
		if (GameInput.Get ().GetNavigationActionDown ("CONFIRM") ||
			GameInput.Get().GetActionDown(GameInput.StrategyActions.FLEET_ACTION_TRAVEL))
		{
			// The tutorial takes priority
			if ((UIManager.Get().lastFocusSent as SWFTutorial) != null)
				return;
			
			Civilization civ = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization(); 
			if (civ != null)
			if (!VelnotoGame.Get().IsPlayerReady && civ.HasPendingFleetOrders())
				OnMOveBtnClicked();
		}
	}

	/// <summary>
	/// Refreshs the move fleets button and determines if the button is visible or not
	/// </summary>
	public void RefreshMoveFleetsButton()
	{
		// Shows the move button under the same condition OnUpdate uses for forcing movement:
		// player not ready and fleet orders pending; with no local civilization the visibility is
		// left unchanged.
		Civilization civ = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization(); 
		if (civ != null)
			SetMoveButtonVisibility(!VelnotoGame.Get().IsPlayerReady && civ.HasPendingFleetOrders());
	}

	/// <summary>
	/// Refreshs the next turn button and sets its type
	/// </summary>
	public void RefreshNextTurnButton()
	{
		// Picks the first matching state in a fixed order. For example, on turn 0 with idle fleets
		// the button shows idle_unit even if a research notification exists, while on later turns
		// the notification wins and idle fleets only count when there is no button notification.
		VelnotoGame game = VelnotoGame.Get();
		StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();


		bool isAutomaticTurns = false;
		// Automatic play always shows the plain turn button, skipping the camera, notification and
		// idle-fleet checks.
		isAutomaticTurns |= Client.GetLocalPlayer() != null && Client.GetLocalPlayer().automaticPlay;

        if (VelnotoGame.Get().IsPlayerReady)
        {
            if (Client.Get().IsWaitingForPlayers())
            {
                SetNextTurnButtonType(TYPE_WAITING_PLAYERS);
				if (UnityEngine.Camera.main != null) {
					CustomCameraPostFX end = UnityEngine.Camera.main.GetComponentInChildren<CustomCameraPostFX>();
					if (end != null) {
						end.isOnTurn = true;
					}
				}
			}
            else
                SetNextTurnButtonType(TYPE_PROCESSING);
        }
		else if (isAutomaticTurns)
		{
			SetNextTurnButtonType(TYPE_TURN);
		}
		else if (IsGalaxyCameraTransitioning(sgv))
		{
			SetNextTurnButtonType(TYPE_PLEASE_WAIT);
		}
		else if (Client.GetUniverse().turn == 0 && Backend.Fleets.FleetHelper.GetIdleFleets(Client.GetLocalPlayerCivilization()).Count > 0)
		{
			SetNextTurnButtonType(TYPE_IDLE_UNIT);
		}
		else if (buttonNotification != null)
		{
			// Each notification type RefreshNotifications can choose has a branch here; a spy
			// notification shows new_agent when it is about a new agent, and espionage otherwise.
			if (buttonNotification is NotificationColonyIsIdle)
			{
				SetNextTurnButtonType(TYPE_BUILD);
			}
			else if (buttonNotification is NotificationProductionFinished)
			{
				SetNextTurnButtonType(TYPE_PRODUCTION);
			}
			else if (buttonNotification is NotificationResearchRequired)
				SetNextTurnButtonType(TYPE_RESEARCH);
			else if (buttonNotification is NotificationSpyIdle)
				SetNextTurnButtonType((buttonNotification as NotificationSpyIdle).IsNewAgent ? TYPE_NEW_AGENT : TYPE_ESPIONAGE);
			else if (buttonNotification is NotificationItemScrapped)
				SetNextTurnButtonType(TYPE_UPGRADE);
		}
		else if (Client.GetUniverse().turn > 0 && Backend.Fleets.FleetHelper.GetIdleFleets(Client.GetLocalPlayerCivilization()).Count > 0)
		{
			SetNextTurnButtonType(TYPE_IDLE_UNIT);
		}
		else if (!game.CanPassTurn())
		{
			SetNextTurnButtonType(TYPE_PLEASE_WAIT);
		}
		else
		{
			Civilization civ = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
			// The next-turn advice tutorial is requested each time this branch runs while
			// ShouldShowAgain still returns true.
			if (civ.tutorials.ShouldShowAgain("advice_next_turn"))
				Client.Send(new ActionShowTutorial(civ.ID, true, "advice_next_turn", -1));
			
			SetNextTurnButtonType(TYPE_TURN);
			if (UnityEngine.Camera.main != null) {
				CustomCameraPostFX end = UnityEngine.Camera.main.GetComponentInChildren<CustomCameraPostFX>();
				if (end != null) {
					end.isOnTurn = false;
				}
			}
		}
	}

    /// <summary>
    /// Rebuilds buttonNotification and the list sent to the movie from scratch, then updates the
    /// next-turn button, so any change to the notification set should be followed by a call here.
    /// </summary>
    public void RefreshNotifications(bool playSound = false)
	{
		Civilization civ = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();
		if (civ == null)
			return;
		StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
		if (sgv == null)
			return;
		
		// Determine whether notifications are valid
		sgv.RefreshNotificationValidity();
		
		FlashString.Clear();
		int first_priority = -1;
		string first_sound = "";
		buttonNotification = null;
		int count = 0;
		foreach (Backend.Notifications.Notification notif in sgv.TurnNotifications.OrderBy(t => t.priorityNumber))
		{
			if (buttonNotification == null)
			{
				// This check stands apart from the else-if chain below; an idle-colony
				// notification is taken and then matches none of the later branches.
				if (notif is NotificationColonyIsIdle)
				{
					buttonNotification = notif;
				}
				if (notif is NotificationProductionFinished && !(notif as NotificationProductionFinished).show)
				{
					// If the colony is not idle, the next turn button does not allow to take into account the casted message
					NotificationProductionFinished nt = notif as NotificationProductionFinished;
					Colony colony = nt.context.obj as Colony;
					// A hidden production-finished notification becomes the button target only if
					// its colony has nothing in production and the finished item is a colony
					// structure type.
					if (colony.CurrentProductionItem == null && SerializedData<Backend.Settlements.ColonyStructureType>.Has(nt.productionID))
						buttonNotification = notif;
				}
				else if (notif is NotificationResearchRequired)
				{
					buttonNotification = notif;
				}
				else if (notif is NotificationSpyIdle)
				{
					buttonNotification = notif;
				}
				else if (notif is NotificationItemScrapped)
				{
					buttonNotification = notif;
				}
				else if (notif is NotificationShipsUpgraded)
				{
					// Avoid this notification at next turn bottom
					continue;
				}
			}

			// Play first sound found by priority 
			if (!string.IsNullOrEmpty(notif.soundKey) && playSound)
			{
				// The strict comparison keeps the first sound at the highest priority number. For
				// example, with priorities 1, 3 and 3 carrying sounds, the first notification at 3
				// is the one played.
				int notif_priority = notif.priorityNumber;
				if (notif_priority > first_priority)
				{
					first_priority = notif_priority;
					first_sound = notif.soundKey;
				}
			}
			
			// A notification whose description throws is logged and listed with empty text, so one
			// failure does not stop the rest of the list.
			if (notif.show && !Client.GetLocalPlayer().automaticPlay)
			{
				FlashString.PushStruct();
				FlashString.Append(notif.id);
				FlashString.Append(notif.icon);
				try
				{
					FlashString.Append(notif.GetDescription());
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
					FlashString.Append("");
				}
				FlashString.PopStruct();
				++count;
			}
		}
		
		// Play sound
		if (!string.IsNullOrEmpty(first_sound) && playSound && !Client.GetLocalPlayer().automaticPlay)
			AudioManager.Ref.Play(first_sound);
		
		// Feed notification list to flash
		if (count == 0 || sgv.notificationCount != count)
		{
			CallSWFMethod("ShowNotifications", FlashString.ToString());
			sgv.notificationCount = count;
		}
		
		// Activate next turn button
		RefreshNextTurnButton();
	}

	#region bottom_bar events
	public void OnBtnNotificationClicked(int notificationID, uint buttonIndex)
	{
		// Button index 0 activates the notification; any other index dismisses it.
		bool notification = buttonIndex == 0;
		
		// Do not activate notification notifications while in combat
		if (UIManager.Get().GetCurrentState() as UIStateCombat != null)
			return;

		// Identify the notification
		StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
		Backend.Notifications.Notification notif = sgv.FindNotificationByID(notificationID);
		if (notif == null)
		{
			// An unknown ID means the movie is showing stale data, so the list is rebuilt.
			RefreshNotifications();
			return;
		}
		
		// Do we want to remove or to activate the notification?
		if (!notification)
		{
			// Dismissing still sends the clicked message, and the notification is removed whether
			// or not removeOnClick is set.
			Client.Get().DispatchMessage(new MessageOnNotificationClicked(notif.id, notif.GetType(), notif.context.id));
			
			// remove the notification
			sgv.RemoveNotification(notif);
			RefreshNotifications ();
		}
		else
		{
			// Prevent activating the notification if it's not valid
			if (!notif.IsStillValid()) 
				return;
			
			// event click code
			NotificationClick(notif);
			
			// remove notification
			if (notif.removeOnClick)
			{
				sgv.RemoveNotification(notif);
			}
			RefreshNotifications();
			
			// OnActivated runs after the list refresh, so the notification may already be out of
			// the list by then.
			notif.OnActivated();
		}
	}
	
	#endregion
	
	/// <summary>
	/// The stage handles the click only for a still-valid notification, but the transition message
	/// and the clicked message are sent either way, and removeOnClick removal is followed by a list
	/// refresh.
	/// </summary>
	private void NotificationClick(Backend.Notifications.Notification notif)
	{
		StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
		if (notif.IsStillValid())
		{
			sgv.ProcessNotificationClick(notif);
		}
		if (notif.TransitionMessage != null)
		{
			Client.Get().DispatchMessage(notif.TransitionMessage);
		}
		Client.Get().DispatchMessage(new MessageOnNotificationClicked(notif.id, notif.GetType(), notif.context.id));
		
		if (notif.removeOnClick)
		{
			sgv.RemoveNotification(notif);

			RefreshNotifications ();
        }
	}
	
	/// <summary>
	/// Does nothing when the type is unchanged; otherwise it sends the type to the movie and
	/// reapplies the galaxy keyboard scheme when the galaxy UI state exists.
	/// </summary>
	private void SetNextTurnButtonType(string buttonType)
	{
		if (buttonType != state)
		{
			state = buttonType;
			if (buttonType == TYPE_UPGRADE)
			{
				CallSWFMethod("SetButtonType", TYPE_UPGRADE);
			}
			else
			{
				CallSWFMethod("SetButtonType", state);
			}

			if (UIManager.Get().GetState<UIStateGalaxy>() != null)
				UIManager.Get().GetState<UIStateGalaxy>().ApplyKeyboardSchemeEx();
		}
	}
	
	public void HideOptionsMenu() { CallSWFMethod("HideOptionsMenu"); }

    public override void OnMessage(Message message)
    {
        // A refresh request rebuilds the whole list and button; a fleet change only recomputes the
        // button type.
        if (message.identifier == "RefreshNotifications")
            RefreshNotifications();
        else if (message is MessageOnFleetChanged)
            RefreshNextTurnButton();
    }
}
