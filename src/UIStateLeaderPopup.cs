/*
 * Hosts the leader event popup as a UI state, choosing its variant from the leader message and
 * turning the player's choice into a sent action. Construction tells the synchronizator that an
 * animation started for the leader, and popping tells it the animation ended, so each state is
 * bracketed by that pair. Every action handler sends its action and then pops this state.
 */
using UnityEngine;

using Backend;
using Backend.Core;
using Backend.Leaders;
using GameCore;
using Backend.Civilizations;

public class UIStateLeaderPopup : UIState, SWFLeaderPopup.ILeaderPopup
{
	private SWFLeaderPopup swfPopup;
	private Leader contextLeader;
	private MessageOnLeaderEvent msgEvent;

	public UIStateLeaderPopup(MessageOnLeaderEvent messageOnLeaderContacted) : base(string.Empty)
	{
		msgEvent = messageOnLeaderContacted;
		contextLeader = messageOnLeaderContacted.Leader;

		// ~ Notify synchronizator that popup is active
		VelnotoGame.Get().synchronizator.NotifyAnimationStarted(contextLeader.ID, messageOnLeaderContacted);
	}

	public override void OnPushed(UIState from)
	{
		swfPopup = AddSWF<SWFLeaderPopup>();
		swfPopup.callback = this;

		// A contacted message gives NEW_LEADER, a level-up gives LEVEL_LEADER, and any other
		// leader message gives DEAD_LEADER.
		var type = SWFLeaderPopup.LeaderPopupType.NEW_LEADER;

		if (msgEvent is MessageOnLeaderContacted)
			type = SWFLeaderPopup.LeaderPopupType.NEW_LEADER;
		else if (msgEvent is MessageOnLeaderLevelUp)
			type = SWFLeaderPopup.LeaderPopupType.LEVEL_LEADER;
		else
			type = SWFLeaderPopup.LeaderPopupType.DEAD_LEADER;

		swfPopup.Fill(type, contextLeader);
		// Everything except the popup and the tooltip is blurred.
		Blur(true, new SWFMovie[] { swfPopup, this.GetSWF<SWFTooltip>() });
	}

	public override void OnPopped(UIState to)
	{
		// ~ Notify synchronizator that popup is closed
		VelnotoGame.Get().synchronizator.NotifyAnimationEnded(contextLeader.ID);

		base.OnPopped(to);
	}

	public override void OnMessage(Message message)
	{
		base.OnMessage(message);
	}

	/// <summary>
	/// Escape only sends a hold for a NEW_LEADER popup; it returns true in every case.
	/// </summary>
	public override bool OnEscape()
	{
		if (swfPopup != null && swfPopup.popupType == SWFLeaderPopup.LeaderPopupType.NEW_LEADER)
			OnHoldRequested(contextLeader);
		return true;
	}

	public void OnBonusLevelUpRequested(Leader leader, int bonusIndex)
	{
		Client.Send(new ActionLeaderBonusLevelUp(leader, bonusIndex));
		PopState();
	}

	public void OnHireRequested(Leader leader)
	{
		// The hire action is built from contextLeader, while the galaxy state, if present, is told
		// after the pop to wait for the passed leader.
		Client.Send(new ActionLeaderBase(Client.GetLocalPlayerCivilization(), contextLeader, Backend.Core.ActionType.LeaderHire));
		PopState();
		UIStateGalaxy state = UIManager.Get().GetState<UIStateGalaxy>();
		if (state != null)
			state.WaitForHiredleader(leader);
	}

	public void OnDismissRequested(Leader leader)
	{
		Client.Send(new ActionLeaderBase(Client.GetLocalPlayerCivilization(), leader, Backend.Core.ActionType.LeaderDismiss));
		PopState();
	}

	public void OnHoldRequested(Leader leader)
	{
		Client.Send(new ActionLeaderBase(Client.GetLocalPlayerCivilization(), leader, Backend.Core.ActionType.LeaderHold));
		PopState();
	}
}
