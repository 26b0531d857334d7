/*
 * High-priority credits notification raised for a civilization, with a fixed localized title,
 * sound and icon.
 */
using Backend.Civilizations;
namespace Backend
{
	namespace Notifications
	{
		[GameDataAttribute]
		public class NotificationEmpireDeficit : Notification
		{
			public NotificationEmpireDeficit()
			{
			}
			public NotificationEmpireDeficit (Civilization civ) 
				:base (civ)
			{
				priority     = Priority.High;
				topic        = Topic.Credits;
				title        = Localization.Get().GetText("NOTIFICATION_EMPIRE_DEFICIT_TITLE");
				soundKey     = "NOTIFICATION_EMPIRE_DEFICIT";
				this.priorityNumber = 9;
				icon = "empire_deficit";
			}
			/// <summary>
			/// The description is a fixed localized string with no figures filled in.
			/// </summary>
			public override string GetDescription()
			{
				return Localization.Get().GetText("NOTIFICATION_EMPIRE_DEFICIT_DESCRIPTION");
			}
		}
	}
}
