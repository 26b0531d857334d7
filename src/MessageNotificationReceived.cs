/*
 * Delivers a notification to one civilization and optionally names a target object. Only the
 * client whose local civilization matches sees it, and it copies the notification's
 * player-turn-only flag.
 */
using UnityEngine;

using Backend.Core;
using Backend.Notifications;
using Backend.Galaxy;

public class MessageNotificationReceived : MessageQueueable
{
	public Notification notification;
	public int targetID = -1;
	public int civilizationID = -1;

	public MessageNotificationReceived (Notification notification, int civilizationID, int targetID = -1) : base(false)
	{
		this.notification = notification;
		this.civilizationID = civilizationID;
		this.targetID = targetID;
		// A target of -1 means none, so nothing is added to targets.
		if (targetID != -1) {
			targets.Add (this.targetID);
		}
        showOnlyWhenPlayerTurn = notification.ShowOnlyWhenPlayerTurn();
    }

	/// <summary>
	/// Relevance depends only on the civilization match and does not consult the base check.
	/// </summary>
	public override bool IsClientRelevant ()
	{
		return Client.GetLocalCivilizationID () == civilizationID;
	}

	public override string ToString ()
	{
		return base.ToString() + " " + notification.ToString();
	}
}
