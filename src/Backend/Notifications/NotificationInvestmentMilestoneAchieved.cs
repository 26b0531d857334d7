/*
 * Reports that a civilization reached an investment milestone, as a high-priority colony
 * notification. It stores the civilization ID and the share, and at display time looks the
 * civilization up and formats its name and the share into the localized description.
 */
using Backend.Civilizations;
using Backend.Core;
using UnityEngine;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationInvestmentMilestoneAchieved : Notification
	{
		public NotificationInvestmentMilestoneAchieved()
		{
		}

		public NotificationInvestmentMilestoneAchieved(Universe universe, int civID, float share)
			: base(universe.GetObject(civID))
		{
			base.universe = universe;
			priority = Notification.Priority.High;
			topic = Notification.Topic.Colony;
			title = Localization.Get().GetText("NOTIFICATION_INVESTMENT_MILESTONE_ACHIEVED_TITLE");
			icon = "interstellar_stock_exchange";
			soundKey = "NOTIFICATION_CIVILIZATION_DEFEATED";
			civilizationID = civID;
			this.share = share;
		}

		public override string GetDescription()
		{
			Civilization civilization = base.universe.GetObject(civilizationID) as Civilization;
			return Localization.Format("NOTIFICATION_INVESTMENT_MILESTONE_ACHIEVED_DESCRIPTION", new object[]
			{
				civilization.Name,
				share
			});
		}

		public int civilizationID;

		/// <summary>
		/// Passed as the second argument to Localization.Format, after the civilization name.
		/// </summary>
		public float share;
	}
}
