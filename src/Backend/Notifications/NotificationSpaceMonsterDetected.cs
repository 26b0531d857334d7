/*
 * Notification that a space monster fleet was detected. It has no go-to message and keeps the
 * fleet ID in its own field. It stays valid while that fleet exists and is not deleted, and it
 * always shows the same localized text.
 */
using Backend;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Core;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationSpaceMonsterDetected : Notification
	{
		public int fleetID;

		public NotificationSpaceMonsterDetected () {}

		public NotificationSpaceMonsterDetected(Universe u, Fleet fleet) : base(fleet)
		{
			this.universe = u;

			this.topic = Topic.Movement;
			this.title = Localization.Get ().GetText ("NOTIFICATION_SPACE_MONSTER_DETECTED_TITLE");

			// The icon key appends the owner race's colour after an ampersand.
			this.icon = StringEnrichment.Format("space_monster_detected&{0}", fleet.owner.race.color.ToString());
			this.soundKey = "NOTIFICATION_SPACE_MONSTER_DETECTED";

			this.priority = Notification.Priority.Low;
			this.removeOnClick = true;

			this.msg = null;

			this.priorityNumber = 2; //priority in showing the notification
			this.fleetID = fleet.ID;
		}

		public override bool IsStillValid()
		{
			Fleet fleet = universe.GetObject(fleetID) as Fleet;
			return fleet != null && !fleet.IsDeleted();
		}

		public override string GetDescription()
		{
			return Localization.Get().GetText ("NOTIFICATION_SPACE_MONSTER_DETECTED_DESCRIPTION");
		}
	}
}
