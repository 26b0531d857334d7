/*
 * Builds a research-topic notification announcing newly available ships. The context constructor
 * sets a localized title, sound key and icon, and marks the notification for removal on click. It
 * stays valid while the universe has a local player civilization, and its description is a fixed
 * localized text.
 */
using Backend.Fleets;
using Backend.Civilizations;
using Backend.Core;


namespace Backend.Notifications {
    [GameData]
    public class NotificationNewShipsAvailable : Notification {
        public NotificationNewShipsAvailable() {

        }

        public NotificationNewShipsAvailable(Civilization context) : base(context) {
            this.removeOnClick = true;
            this.priority = Notification.Priority.Moderate;
            this.topic = Notification.Topic.Research;
            title = Localization.Get().GetText("NOTIFICATION_SHIPS_AVAILABLE_TITLE");
            this.soundKey = "NOTIFICATION_NEW_SHIP_AVIABLE";
            this.icon = "ship_new";
            priorityNumber = 3;
        }

        public override bool IsStillValid() {
            return this.universe.GetLocalPlayerCivilization() != null;
        }

        public override string GetDescription() {
            return Localization.Get().GetText("NOTIFICATION_SHIPS_AVAILABLE_DESCRIPTION");
        }
    }
}
