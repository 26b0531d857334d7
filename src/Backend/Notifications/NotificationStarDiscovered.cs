/*
 * Builds a star-topic notification for a newly discovered star. It carries a go-to-object message
 * aimed at the star's ID as a navigation node. It never expires, and its description formats the
 * localized text with the star's name as read when the description is requested.
 */
using Backend.Core;
using Backend.Galaxy;


namespace Backend.Notifications {

    [GameData]
    public class NotificationStarDiscovered : Notification {
        public Star star;

        public NotificationStarDiscovered() {

        }

        public NotificationStarDiscovered(Universe u, Star star) : base(star) {
            // Set explicitly after the base constructor, which receives only the star.
            this.universe = u;
            this.topic = Notification.Topic.Star;
            title = Localization.Get().GetText("NOTIFICATION_STAR_DISCOVERED_TITLE");
            this.star = star;
            this.priority = Notification.Priority.Moderate;
            this.removeOnClick = true;
            this.icon = "star_discovered";
            this.msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, star.ID);
            this.soundKey = "NOTIFICATION_STAR_DISCOVERED";
            priorityNumber = 2;
        }

        public override bool IsStillValid() {
            return true;
        }

        public override string GetDescription() {
            return Localization.Format("NOTIFICATION_STAR_DISCOVERED_DESCRIPTION", new object[] { this.star.Name });
        }

        public override string ToString() {
            return base.ToString() + " " + this.star;
        }
    }
}
