/*
 * Tells the player that the interstellar stock exchange opened, as a moderate-priority diplomacy
 * notification removed on click. It stays valid only until the local player's civilization has
 * visited the investment screen.
 */
using Backend.Core;
using UnityEngine;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationISEOpen : Notification
	{
		public NotificationISEOpen()
		{
		}

		public NotificationISEOpen(Universe universe)
		{
			base.universe = universe;
			topic = Notification.Topic.Diplomacy;
			title = Localization.Get().GetText("NOTIFICATION_INTERSTELLAR_STOCK_EXCHANGE_OPENED_TITLE");
			priority = Notification.Priority.Moderate;
			removeOnClick = true;
			icon = "interstellar_stock_exchange";
			msg = null;
			soundKey = "PIRATE_COLONY_ON_SIGHT";
			priorityNumber = 6;
		}

		public override bool IsStillValid()
		{
			// Reads the local player's civilization on every check, not a civilization stored in
			// the notification.
			return !Client.GetLocalPlayerCivilization().hasVisitedInvestmentScreen;
		}

		public override string GetDescription()
		{
			return Localization.Get().GetText("NOTIFICATION_INTERSTELLAR_STOCK_EXCHANGE_OPENED_DESCRIPTION");
		}
	}
}
