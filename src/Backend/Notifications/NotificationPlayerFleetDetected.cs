/*
 * Low-priority movement notification for a fleet the local player has detected. The fleet's ID is
 * kept only in the go-to message, so validity and description both find the fleet again through
 * msg.id. The text names the owner only if the local civilization has a relationship with it, and
 * adds the star name only if that star is known.
 */
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationPlayerFleetDetected : Notification
	{
		public NotificationPlayerFleetDetected () {}

		public NotificationPlayerFleetDetected (Core.Universe u, Fleet fleet) : base(fleet)
		{
			universe = u;
			topic = Notification.Topic.Movement;
			title = Localization.Get().GetText("NOTIFICATION_PLAYER_FLEET_DETECTED_TITLE");
			// The icon key joins a base name and the owner's race color with '&'.
			icon = string.Format("fleet_detected&{0}", fleet.owner.race.color.ToString());
			soundKey = "NOTIFICATION_PLAYER_FLEET_DETECTED";
			priority = Notification.Priority.Low;
			removeOnClick = true;
			msg = new MessageGoToObject(MessageGoToObject.ObjectType.Fleet, fleet.ID);
			priorityNumber = 2;
		}
		public override bool IsStillValid ()
		{
			// msg.id holds the fleet ID set by the constructor; a fleet that is missing or deleted
			// invalidates the notification.
			Fleet detectedFleet = universe.GetObject(msg.id) as Fleet;

            //Fleet detection notification becomes invalid when the fleet can no longer be found or has been destroyed
            return (detectedFleet != null) && !detectedFleet.IsDeleted();
		}

        public override string GetDescription()
        {
			string description = string.Empty;
			string otherCivName = string.Empty;
			Fleet otherFleet = universe.GetObject(msg.id) as Fleet;
            Civilizations.Civilization localCiv = universe.GetLocalPlayerCivilization();

            if(localCiv != null && otherFleet != null)
            {
                if (localCiv.HasRelationshipWith(otherFleet.owner))
                {
                    otherCivName = otherFleet.owner.Name;
                }
                else
                {
                    // Owners without a relationship stay anonymous behind a localized placeholder,
                    // and if either lookup failed the name stays empty.
                    otherCivName = Localization.Get().GetText("NOTIFICATION_PLAYER_FLEET_DETECTED_DESCRIPTION_UNKNOWN");
                }
            }
				
			//If we know the star system where this happened, add it to the description
			if(otherFleet != null && otherFleet.StarSystemNode!=null && localCiv != null && localCiv.IsStarKnown(otherFleet.StarSystemNode as Star))
			{
				description = Localization.Format("NOTIFICATION_PLAYER_FLEET_DETECTED_DESCRIPTION_NEAR",
                    otherCivName, (otherFleet.StarSystemNode as Star).Name);
			}
			else
			{
				// Both branches pass otherCivName, which is still empty if the fleet or the local
				// civilization was not found.
				description = Localization.Format("NOTIFICATION_PLAYER_FLEET_DETECTED_DESCRIPTION",
                    otherCivName);
			}
			
			return description;
		}
	}
}
