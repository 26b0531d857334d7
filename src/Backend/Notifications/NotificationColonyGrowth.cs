/*
 * Reports a change in a colony's population, configured at creation from the sign of the growth
 * value. Positive growth gets the growth icon, sound and moderate priority. Zero or negative
 * growth gets the decline icon, sound and high priority. The description looks the colony up by ID
 * and repeats the same sign test to pick the text.
 */
using UnityEngine;
using Backend.Civilizations;
using Backend.Settlements;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationColonyGrowth : Notification
    {
        public int colonyID;
        public int populationGrowth;

        public NotificationColonyGrowth()
        {
        }

        public NotificationColonyGrowth(Core.Universe u, Colony focusedColony, int growth) : base(focusedColony)
        {
            universe = u;
            populationGrowth = growth;
            // Zero counts as a decrease here, so a growth value of 0 produces the decline notice.
            if (populationGrowth > 0)
            {
                icon = "population_grow";
                priority = Priority.Moderate;
                priorityNumber = 7;
                soundKey = "NOTIFICATION_POPULATION_GROWTH";
            }
            else
            {
                icon = "colony_died";
                priority = Priority.High;
                priorityNumber = 8;
                soundKey = "NOTIFICATION_POPULATION_DECREASE";
            }

            topic = Topic.Colony;
            title = Localization.Get().GetText("NOTIFICATION_COLONY_GROWTH_TITLE");
            colonyID = focusedColony.ID;
        }

        public override string GetDescription()
        {
            Colony colony = universe.GetObject(colonyID) as Colony;
            if (colony == null)
            {
                Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
                return string.Empty;
            }

            // This must use the same test as the constructor, or the text could disagree with the
            // icon.
            if (populationGrowth > 0)
            {
                return Localization.Format("NOTIFICATION_COLONY_GROWTH_DESCRIPTION_POSITIVE", colony.ColonizedPlanet.Name);
            }
            return Localization.Format("NOTIFICATION_COLONY_GROWTH_DESCRIPTION_NEGATIVE", colony.ColonizedPlanet.Name);
        }
    }
}
