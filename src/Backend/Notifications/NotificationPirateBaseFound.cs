/*
 * Notification that a pirate base was found on a planet. Its attached go-to message targets the
 * planet's home star as a navigation node, and it is removed on click. IsStillValid always returns
 * true, so the notification never invalidates itself.
 */
using Backend;
using Backend.Galaxy;
using Backend.Core;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationPirateBaseFound : Notification
	{
		public int planetID;

		public NotificationPirateBaseFound () {}

		public NotificationPirateBaseFound(Universe u, Planet planet) : base(planet)
		{
			this.universe = u;
			this.topic = Topic.SpacePirate;
			this.title = Localization.Get ().GetText ("NOTIFICATION_PIRATE_BASE_FOUND_TITLE");
			this.planetID = planet.ID;

			this.priority = Notification.Priority.Low;
			this.removeOnClick = true;

			this.icon = "pirates_found";
			this.msg = new MessageGoToObject (MessageGoToObject.ObjectType.NavigationNode, planet.homeStar.ID);
			this.soundKey = "NOTIFICATION_PIRATE_BASE_FOUND";

			this.priorityNumber = 6; //priority in showing the notification
		}

		public override bool IsStillValid()
		{
			return true;
		}

		public override string GetDescription()
		{
			return Localization.Get().GetText("NOTIFICATION_PIRATE_BASE_FOUND_DESCRIPTION");
		}
	}
}
