/*
 * Builds an espionage notification for a lost spy, storing the agent's name and location name at
 * the moment it is created.
 */
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Core;
using Backend.Espionage;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationSpyLost : Notification
    {
        private string spyName;
        private string spyLocation;
        public NotificationSpyLost()
        { }

        public NotificationSpyLost(Universe u, SpyAgent lostAgent) : base( lostAgent )
        {
            show = true;
            // The notification is shown at once and removed when it is clicked.
            removeOnClick = true;
            universe = u;
            icon = "mission_success";
            priority = Priority.Moderate;
            priorityNumber = 8;
            topic = Topic.Espionage;
            title = Localization.Get().GetText("NOTIFICATION_SPY_LOST_TITLE");
            spyName = lostAgent.Name;
            spyLocation = lostAgent.GetLocationName();
            soundKey = "NOTIFICATION_SPY_NEGATIVE";
        }

        public override string GetDescription()
        {
            // Only the spy name goes through GetText; the location name is inserted as stored.
            return Localization.Format("NOTIFICATION_SPY_LOST", Localization.Get().GetText(spyName), spyLocation);
        }
    }
}
