/*
 * Announces a civilization's heavy investment as a high-priority colony notification. Only the
 * civilization ID is stored, and the civilization is looked up again when the description is
 * built.
 */
using Backend.Civilizations;
using Backend.Core;
using UnityEngine;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationHeavyInvestmentDone : Notification
	{
		public NotificationHeavyInvestmentDone()
		{
		}

		public NotificationHeavyInvestmentDone(Universe universe, int civID)
			: base(universe.GetObject(civID))
		{
			base.universe = universe;
			priority = Notification.Priority.High;
			topic = Notification.Topic.Colony;
			title = Localization.Get().GetText("NOTIFICATION_HEAVY_INVESTMENT_TITLE");
			icon = "interstellar_stock_exchange";
			soundKey = "NOTIFICATION_CIVILIZATION_DEFEATED";
			civilizationID = civID;
		}

		public override string GetDescription()
		{
			// A missing ID or a non-Civilization object makes the as-cast null, and reading Name
			// then throws NullReferenceException.
			Civilization civilization = base.universe.GetObject(civilizationID) as Civilization;
			return Localization.Format("NOTIFICATION_HEAVY_INVESTMENT_DESCRIPTION", new object[]
			{
				civilization.Name
			});
		}

		public int civilizationID;
	}
}
