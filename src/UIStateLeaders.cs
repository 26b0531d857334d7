/*
 * Leaders screen that shows the leader movie and turns its callbacks into actions sent through the
 * client. An assign request opens a modal colony or ship picker in a state pushed on top, and the
 * picked target comes back through OnSelected. A dismiss request first asks for confirmation in a
 * popup. While pushed, the state listens for leader events and repopulates the leader list on each
 * one. OnPopped undoes the observer, the animation notice, the zoom lock and the icon hiding set
 * in OnPushed, so the two must stay paired.
 */
using UnityEngine;
using System.Collections.Generic;

public class UIStateLeaders : UIState , SWFLeaderColonySelectionPopup.IColonySelection
										  , SWFLeaderShipSelectionPopup.IShipSelection
										  , SWFLeaders.ILeadersEvents
{
	#region Members & Constants

	private SWFLeaders	swfLeaders			= null;
	/// <summary>
	/// -1 means no preselection; only values of 0 or more reach SelectLeader.
	/// </summary>
	private int			selectedLeaderByDefault = -1;

	#endregion




	#region Init & Startup

	public UIStateLeaders() : base(string.Empty)
	{
		selectedLeaderByDefault = -1;
	}
	public UIStateLeaders(int leaderID) : base(string.Empty)
	{
		this.selectedLeaderByDefault = leaderID;
	}
	#endregion




	#region SWF Agent Callbacks

	/// <summary>
	/// Leaders limited to colony posts get the colony picker; every other post type gets the ship
	/// picker.
	/// </summary>
	void SWFLeaders.ILeadersEvents.OnLeaderAssignRequest(Backend.Leaders.Leader leader)
	{
		if (leader.PostTypeAllowed == Backend.Leaders.Leader.PostType.Colony)
		{
			OpenColonySelection(leader);
		}
		else
		{
			OpenShipSelection(leader);
		}
	}

	void SWFLeaderColonySelectionPopup.IColonySelection.OnSelected(Backend.Settlements.Colony colony, Backend.Leaders.Leader leader)
	{
		if (leader != null && colony != null)
		{
			Backend.Core.Client.Send(new Backend.Leaders.ActionLeaderAssign(Backend.Core.Client.GetLocalPlayerCivilization(), leader, colony));
		}
	}

	void SWFLeaderColonySelectionPopup.IColonySelection.OnCanceled()
	{
	}

	/// <summary>
	/// All three must be non-null; fleet is only checked, and the action targets the ship's
	/// Reference.
	/// </summary>
	void SWFLeaderShipSelectionPopup.IShipSelection.OnSelected(VisualFleet fleet, ShipInfo ship, Backend.Leaders.Leader leader)
	{
		if (leader != null && fleet != null && ship != null)
		{
			Backend.Core.Client.Send(new Backend.Leaders.ActionLeaderAssign(Backend.Core.Client.GetLocalPlayerCivilization(), leader, ship.Reference));
		}
	}

	void SWFLeaderShipSelectionPopup.IShipSelection.OnCanceled()
	{
	}


	void SWFLeaders.ILeadersEvents.OnLeaderHireRequest(Backend.Leaders.Leader leader)
	{
		Backend.Core.Client.Send(new Backend.Leaders.ActionLeaderBase(Backend.Core.Client.GetLocalPlayerCivilization(), leader, Backend.Core.ActionType.LeaderHire));
	}

	void SWFLeaders.ILeadersEvents.OnLeaderRecallRequest(Backend.Leaders.Leader leader)
	{
		// Assigning a null assignment is how a recall is sent.
		Backend.Core.Client.Send(new Backend.Leaders.ActionLeaderAssign(Backend.Core.Client.GetLocalPlayerCivilization(), leader, null));
	}

	void SWFLeaders.ILeadersEvents.OnLeaderDismissRequest(Backend.Leaders.Leader leader)
	{
		ShowDismissWarning(leader);
	}
	#endregion




	#region Life Cycle

	public override void OnPushed(UIState from)
	{
		RemoveSWF<SWFEmpireBottomBar>(true);
		RemoveSWF<SWFAutoTurn>(true);

		swfLeaders = AddSWF<SWFLeaders>("", true);
		swfLeaders.callback = this;
		swfLeaders.PopulateInfo();
		if (this.selectedLeaderByDefault >= 0)
			swfLeaders.SelectLeader(this.selectedLeaderByDefault);

		Blur(true, swfLeaders, GetSWF<SWFEmpireTopBar>(), GetSWF<SWFMultiplayerBar>());

		// The id -25 must match the NotifyAnimationEnded call in OnPopped.
		VelnotoGame.Get().synchronizator.NotifyAnimationStarted(-25, new Backend.Core.MessageQueueable(true));

		// Registration is paired with the unregistration in OnPopped, so messages stop once the
		// state leaves the stack.
		Backend.Core.Client.Get().RegisterMessageObserver<Backend.Leaders.MessageOnLeaderEvent>(this);

		GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.setUserZoomInteraction(false);
		// hide icons to avoid overlapping with leader's popup:
		GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons2D.hideIcons = true;
	 
    }

    public override void OnPopped(UIState to)
	{
		Backend.Core.Client.Get().UnregisterMessageObserver<Backend.Leaders.MessageOnLeaderEvent>(this);

		VelnotoGame.Get().synchronizator.NotifyAnimationEnded(-25);
		base.OnPopped(to);

		GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.setUserZoomInteraction(true);
		GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons2D.hideIcons = false;
	}
	#endregion




	#region Public Methods

	public override void OnMessage(Message message)
	{
		// Any leader event rebuilds the whole leader list; every message, leader or not, is still
		// passed to the base.
		if (message.IsType<Backend.Leaders.MessageOnLeaderEvent>())
		{
			swfLeaders.PopulateLeaders();
		}
		base.OnMessage(message);
	}

	public override bool OnEscape()
	{
		PopState();
		return true;
	}



	public void OpenColonySelection(Backend.Leaders.Leader leader)
	{
		// The picker lives in its own modal state on top of this one, and popup.callback routes
		// the choice back here.
		UIState colonySelctionrState = UIManager.Get().PushState(new GenericUIState("LeaderColonySelection"));
		colonySelctionrState.Modal = true;
		SWFLeaderColonySelectionPopup popup = colonySelctionrState.AddSWF<SWFLeaderColonySelectionPopup>("", true);

		popup.callback = this;
		popup.FillTargetList(leader);
		popup.OpenPopup();

		colonySelctionrState.Blur(true);
	}

	public void OpenShipSelection(Backend.Leaders.Leader leader)
	{
		UIState colonySelctionrState = UIManager.Get().PushState(new GenericUIState("LeaderShipSelection"));
		colonySelctionrState.Modal = true;
		SWFLeaderShipSelectionPopup popup = colonySelctionrState.AddSWF<SWFLeaderShipSelectionPopup>("", true);

		popup.callback = this;
		popup.FillTargetList(leader);
		popup.OpenPopup();

		colonySelctionrState.Blur(true);
	}

	private void ShowDismissWarning(Backend.Leaders.Leader leader)
	{
		List<ButtonData> buttons = new List<ButtonData>();
		// The leader travels as the button parameter, so the confirm handler gets it back without
		// stored state.
		buttons.Add(new ButtonData(Localization.Get().GetText("FE_CONFIRM"), "Yes", OnDismissConfirmed, leader));
		buttons.Add(new ButtonData(Localization.Get().GetText("FE_CANCEL"), "No", OnDismissCanceled, leader, true));
		UIManager.Get().ShowPopup("FE_LEADER_DISMISS_WARN_TITLE", "FE_LEADER_DISMISS_WARN_DESC", buttons.ToArray());
	}

	private void OnDismissConfirmed(object param)
	{
		// The cast relies on ShowDismissWarning passing a Leader as the button parameter.
		Backend.Leaders.Leader leader =  (Backend.Leaders.Leader)param;
		Backend.Core.Client.Send(new Backend.Leaders.ActionLeaderBase(Backend.Core.Client.GetLocalPlayerCivilization(), leader, Backend.Core.ActionType.LeaderDismiss));
	}

	private void OnDismissCanceled(object param)
	{
	}
	#endregion
}
