/*
 * Notification that a threatening fleet was detected. It keeps direct references to the fleet and
 * to the scanner that saw it. Its icon key carries the fleet owner's race colour, and its
 * description is a fixed localized text.
 */
using Backend;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationThreateningFleetDetected : Notification
	{
		public Fleet detectedFleet;
		public ObjectBase scanner = null;

		public NotificationThreateningFleetDetected () {}

		public NotificationThreateningFleetDetected(Universe u, Fleet fleet, IPositionScanner iscanner) : base(fleet)
		{
			this.universe = u;

			this.topic = Topic.Movement;
			this.title = Localization.Get ().GetText ("NOTIFICATION_THREATENING_FLEET_DETECTED_TITLE");

			this.icon = StringEnrichment.Format("fleet_detected&{0}", fleet.owner.race.color.ToString());
			this.soundKey = "NOTIFICATION_THREATENING_FLEET_DETECTED";

			this.priority = Notification.Priority.Moderate;
			this.removeOnClick = true;

			this.detectedFleet = fleet;
			// The scanner is stored only if it is an ObjectBase; any other scanner leaves the
			// field null.
			this.scanner = iscanner as ObjectBase;

			this.priorityNumber = 6; //priority in showing the notification
		}

		public override bool IsStillValid()
		{
			// Validity looks the fleet up by msg.id and requires it to exist and not be deleted.
			Fleet fleet = universe.GetObject(this.msg.id) as Fleet;
			return fleet != null && !fleet.IsDeleted();
		}

		public override string GetDescription()
		{
			string descriptionKey = Localization.Get().
				GetText("NOTIFICATION_THREATENING_FLEET_DETECTED_DESCRIPTION");
			return descriptionKey;
		}
	}
}
