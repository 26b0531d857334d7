/*
 * Tells the player that a fleet was teleported. The fleet's ID is kept only in the go-to message.
 * Validity is checked by looking that fleet up again, and the description is a fixed localized
 * text.
 */
using System;
using UnityEngine;
using Backend.Galaxy;
using Backend.Fleets;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationFleetTeleported : Notification
    {
        public NotificationFleetTeleported()
        {
        }

        public NotificationFleetTeleported(Core.Universe u, Fleet fleet) : base(fleet)
        {
            universe = u;
            topic = Topic.Movement;
            title = Localization.Get().GetText("NOTIFICATION_FLEET_TELEPORTED_TITLE");
            icon = "pirate_fleet_detected";
            soundKey = "NOTIFICATION_FLEET_TELEPORTED";
            priority = Priority.Moderate;
            removeOnClick = true;
            msg = new MessageGoToObject(MessageGoToObject.ObjectType.Fleet, fleet.ID);
            priorityNumber = 6;
        }

        public override bool IsStillValid()
        {
            // msg.id holds the fleet ID set in the constructor. A notice built through the
            // parameterless constructor depends on msg being filled in by loading.
            Fleet f = universe.GetObject(msg.id) as Fleet;
            return f != null && !f.IsDeleted();
        }

        public override string GetDescription()
        {
            // The description names no fleet or location; it is the same text for every teleport.
            String text = Localization.Get().GetText("NOTIFICATION_FLEET_TELEPORTED_DESCRIPTION");
            return text;
        }
    }
}
