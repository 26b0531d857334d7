/*
 * Notification that a pirate fleet was detected. The fleet ID is kept only inside the attached
 * go-to message, and both validity and description read it back from msg.id. The notification
 * stays valid while that fleet exists and is not deleted.
 */
using Backend;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationPirateFleetDetected : Notification
	{
		public NotificationPirateFleetDetected () {}

		public NotificationPirateFleetDetected(Universe u, Fleet fleet) : base(fleet)
		{
			this.universe = u;

			this.topic = Topic.Movement;
			this.title = Localization.Get ().GetText ("NOTIFICATION_PIRATE_FLEET_DETECTED_TITLE");

			this.icon = "pirate_fleet_detected";
			this.soundKey = "NOTIFICATION_PIRATE_FLEET_DETECTED";

			this.priority = Notification.Priority.Moderate;
			this.removeOnClick = true;

			this.msg = new MessageGoToObject (MessageGoToObject.ObjectType.Fleet, fleet.ID);

			this.priorityNumber = 6; //priority in showing the notification
		}

		public override bool IsStillValid()
		{
			Fleet fleet = universe.GetObject(this.msg.id) as Fleet;
			return fleet != null && !fleet.IsDeleted();
		}

		public override string GetDescription()
		{
			string descriptionKey;
			Fleet fleet = universe.GetObject(this.msg.id) as Fleet;
			Civilization local = universe.GetLocalPlayerCivilization();

			// The text names the star only when the fleet sits at a star system node the local
			// player knows; otherwise a generic localized text is used. The variable holds the
			// final text, not a key.
			if (fleet != null &&
				fleet.StarSystemNode != null &&
				local.IsStarKnown(fleet.StarSystemNode as Star))
			{
				descriptionKey = Localization.Format("NOTIFICATION_PIRATE_FLEET_DETECTED_DESCRIPTION_NEAR", (fleet.StarSystemNode as Star).Name);
			}
			else
			{
				descriptionKey = Localization.Get().GetText("NOTIFICATION_PIRATE_FLEET_DETECTED_DESCRIPTION");
			}

			return descriptionKey;
		}
	}
}
