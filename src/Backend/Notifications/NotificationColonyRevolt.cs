/*
 * Tells the player that a colony revolt has started or ended. The state is read from IsInRevolt at
 * creation. The two cases differ in title, priority, icon and sort number, and both are removed on
 * click and go to the planet. The notice stays valid only while the colony's current revolt state
 * equals the recorded one. The description checks the live state again and returns empty text with
 * a warning when the two disagree or the colony is gone.
 */
using UnityEngine;
using Backend.Civilizations;
using Backend.Settlements;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationColonyRevolt : Notification
    {
        public int colonyID;
        public bool revoltStarted;


        public NotificationColonyRevolt()
        {
        }

        public NotificationColonyRevolt(Colony revoltColony) : base(revoltColony)
        {
            universe = revoltColony.universe;
            colonyID = revoltColony.ID;
            topic = Topic.Colony;
            // The recorded state decides both the presentation here and all later validity checks.
            revoltStarted = revoltColony.IsInRevolt;
            if (revoltStarted)
            {
                title = Localization.Get().GetText("NOTIFICATION_COLONY_REVOLT_STARTED_TITLE");
                priority = Priority.High;
                removeOnClick = true;
                icon = "colony_revolt_started";
                priorityNumber = 10;
            }
            else
            {
                title = Localization.Get().GetText("NOTIFICATION_COLONY_REVOLT_ENDED_TITLE");
                priority = Priority.Moderate;
                removeOnClick = true;
                icon = "colony_revolt_ended";
                priorityNumber = 2;
            }

            // The planet ID is used as the navigation node ID here, as in the other colony notices.
            msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, revoltColony.ColonizedPlanet.ID);
        }

        public override bool IsStillValid()
        {

            Colony revoltColony = universe.GetObject(colonyID) as Colony;
            // The colony must exist and IsInRevolt must still equal the recorded value. For
            // example, a "started" notice dies once the revolt ends.
            return revoltColony != null && ((revoltStarted && revoltColony.IsInRevolt) || (!revoltStarted && !revoltColony.IsInRevolt));
        }

        public override string GetDescription()
        {
            Colony revoltColony = universe.GetObject(colonyID) as Colony;
            // Both branches recheck the live revolt state. A notice read after the state flipped
            // falls through to empty text.
            if (revoltStarted)
            {
                if (revoltColony != null && revoltColony.IsInRevolt)
                {
                    return Localization.Format("NOTIFICATION_COLONY_REVOLT_STARTED_DESCRIPTION", revoltColony.ColonizedPlanet.Name);
                }
            }
            else if (revoltColony != null && !revoltColony.IsInRevolt)
            {
                return Localization.Format("NOTIFICATION_COLONY_REVOLT_ENDED_DESCRIPTION", revoltColony.ColonizedPlanet.Name);
            }
            Debug.LogWarning("NotificationColonyBlockaded returning empty description!");
            return string.Empty;
        }
    }
}
