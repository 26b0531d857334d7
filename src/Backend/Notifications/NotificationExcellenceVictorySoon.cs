/*
 * Tells a civilization that another civilization is close to an excellence victory, as a
 * high-priority notification in the credits topic with its own sound key. Only the winner's ID is
 * stored. GetDescription looks the winner up in the universe when the text is built and formats
 * its name together with the turn count constant from MajorCivilization.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Notifications;

#pragma warning disable CS0108, CS0109

namespace Backend.Notifications
{
    [GameData]
    public class NotificationExcellenceVictorySoon : Notification
    {
        public int winnerID = -1;
        
        public NotificationExcellenceVictorySoon()
        {
        }

        public NotificationExcellenceVictorySoon(Civilization civ, Civilization winner)  : base(civ)
        {

            priority = Priority.High;
            topic = Topic.Credits;
            title = Localization.Get().GetText("NOTIFICATION_EXCELLENCE_VICTORY_TITLE");
            soundKey = "NOTIFICATION_EXCELLENCE_VICTORY_SOON";

            winnerID = winner.ID;
            priorityNumber = 9;
        }
        public override string GetDescription()
        {
            Civilization civ = universe.GetObject(winnerID) as Civilization;

            return Localization.Format("NOTIFICATION_EXCELLENCE_VICTORY_DESCRIPTION", civ.Name, MajorCivilization.EXCELLENCE_VICTORY_NOTIFICATION_TURNS_BEFORE_END);
        }
    }
}
