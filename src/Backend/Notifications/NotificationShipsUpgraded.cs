/*
 * Research notification that ships need upgrading. It is created hidden with MustResolve priority
 * and is kept on click. It remains valid only while the local player civilization's needToUpgrade
 * flag is set, and it records the origin of the triggering technology.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Research;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationShipsUpgraded : Notification
	{
        private ResearchComponent.NewTechOrigin newTechOrigin;
		public NotificationShipsUpgraded () {}

        public NotificationShipsUpgraded(Civilization context, ResearchComponent.NewTechOrigin newTechOrigin = ResearchComponent.NewTechOrigin.NORMAL) : base(context)
		{
            removeOnClick = false;
			this.show = false;
			this.priority = Notification.Priority.MustResolve;
			this.topic = Notification.Topic.Research;
			this.title = Localization.Get().GetText("NOTIFICATION_SHIPS_UPGRADED_TITLE");
			this.soundKey = "NOTIFICATION_SHIP_UPGRADED";
			this.icon = "ship_upgraded";
			this.priorityNumber = 3;
            this.newTechOrigin = newTechOrigin;
		}

		public override bool IsStillValid ()
		{
            // The null check short-circuits before needToUpgrade is read.
            return universe.GetLocalPlayerCivilization() != null && universe.GetLocalPlayerCivilization().needToUpgrade;
		}

		public override string GetDescription ()
		{
			return Localization.Get().GetText("NOTIFICATION_SHIPS_UPGRADED_DESCRIPTION");
		}

        /// <summary>
        /// Returns the origin given at construction, NORMAL unless the caller passed another.
        /// </summary>
        public ResearchComponent.NewTechOrigin GetNewTechOrigin()
        {
            return this.newTechOrigin;
        }
	}
}
