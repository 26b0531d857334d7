/*
 * Tells the player a colony has reached its maximum population. Only the colony ID is stored, and
 * the colony is looked up whenever validity or text is needed. The notification retires as soon as
 * the colony disappears or its population no longer equals the maximum.
 */
using UnityEngine;
using Backend.Civilizations;
using Backend.Settlements;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationColonyMaxed : Notification
    {
        public int colonyID;

        public NotificationColonyMaxed()
        {
        }

        public NotificationColonyMaxed(Core.Universe u, Colony focusedColony) : base(focusedColony)
        {
            universe = u;
            icon = "population_grow";
            priority = Priority.Moderate;
            priorityNumber = 7;
            soundKey = "NOTIFICATION_POPULATION_MAXED";

            topic = Topic.Colony;
            title = Localization.Get().GetText("NOTIFICATION_COLONY_MAXED_TITLE");
            colonyID = focusedColony.ID;
        }

        public override bool IsStillValid()
        {
            Colony colony = universe.GetObject(colonyID) as Colony;
            if(colony == null)
            {
                return false;
            }
            
            // Requires exact equality, so a drop of even one below MaxPopulation invalidates the
            // notice.
            return colony.Population == colony.MaxPopulation;
        }

        public override string GetDescription()
        {
            Colony colony = universe.GetObject(colonyID) as Colony;
            if (colony == null)
            {
                // The message is logged as an error, and the player sees empty text rather than an
                // exception.
                Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
                return string.Empty;
            }

            return Localization.Format("NOTIFICATION_COLONY_MAXED_DESCRIPTION", colony.ColonizedPlanet.Name);           
        }
    }
}
