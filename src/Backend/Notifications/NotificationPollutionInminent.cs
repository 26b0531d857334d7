/*
 * Warns that a colony's planet is about to degrade from pollution. Only the colony ID is stored.
 * The notice stays valid while the colony exists, is not deleted, and its planet is still running
 * the imminent-degradation event. The description names the planet.
 */
using UnityEngine;
using Backend.Settlements;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationPollutionInminent : Notification
    {
        public int colonyID;

        public NotificationPollutionInminent()
        {
        }

        public NotificationPollutionInminent(Colony pollutingColony) : base(pollutingColony)
        {
            universe = pollutingColony.universe;
            icon = "polluting_planet";
            priority = Priority.High;
            // Ranked just below the degradation notice itself, which uses 9.
            priorityNumber = 7;
            topic = Topic.Colony;
            title = Localization.Get().GetText("NOTIFICATION_POLLUTION_INMINENT_TITLE");
            colonyID = pollutingColony.ID;
            msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, pollutingColony.ColonizedPlanet.ID);
        }

        public override bool IsStillValid()
        {
            Colony pollutingColony = universe.GetObject(colonyID) as Colony;
            // The event check comes last. It dereferences ColonizedPlanet only after the colony is
            // known to exist and not be deleted.
            return pollutingColony != null &&
                   !pollutingColony.IsDeleted() &&
                   pollutingColony.ColonizedPlanet.IsRunningInminentDegradationEvent();
        }

        public override string GetDescription()
        {
            Colony pollutingColony = universe.GetObject(colonyID) as Colony;
            if (pollutingColony == null)
            {
                Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
                return string.Empty;
            }

            return Localization.Format("NOTIFICATION_POLLUTION_INMINENT", pollutingColony.ColonizedPlanet.Name);
        }
    }
}
