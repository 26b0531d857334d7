/*
 * Diplomacy notification anchored at an independent civilization's capital colony placement,
 * raised when that independent planet is blocked. It has no click message and is removed on click.
 */
using Backend.Civilizations;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationIndependentPlanetBlocked : Notification
	{
		public IndependentCivilization civilization;

		public NotificationIndependentPlanetBlocked () {}

		public NotificationIndependentPlanetBlocked (IndependentCivilization civ) : base(civ.CapitalColony.Placement)
		{
			show = true;
			universe = civ.universe;
			topic = (Notification.Topic.Diplomacy);
			priority = (Notification.Priority.Moderate);
			removeOnClick = true;
			civilization = civ;
			icon = "independent_request";
			msg = null;
			soundKey = ("NOTIFICATION_INDEPENDENT_PLANET_BLOCKED");
			priorityNumber = 6;
		}
		public override bool IsStillValid ()
		{
            // Validity never lapses on its own, because no game state is checked.
            return true;
		}

		public override string GetDescription ()
		{
			// The description is a fixed localized title with no arguments.
			return Localization.Get().GetText("NOTIFICATION_INDEPENDENT_PLANET_BLOCKED_TITLE");
		}
	}
}
