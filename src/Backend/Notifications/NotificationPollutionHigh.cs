/*
 * High-priority colony warning that pollution will soon downgrade a colony's biome. Validity
 * recomputes the colony's pollution ETA on every check. The notification therefore disappears once
 * the countdown leaves the warning window or the cleanup project is being built. Clicking it
 * navigates to the colonized planet.
 */
using Backend.Settlements;
using Backend.Galaxy;
using Backend.Civilizations;
using UnityEngine;

namespace Backend.Notifications
{
	[GameDataAttribute(order=5)]
	public class NotificationPollutionHigh : Notification
	{
		public int colonyID;

		public NotificationPollutionHigh () {}

		public NotificationPollutionHigh (Colony pollutingColony) : base(pollutingColony)
		{
			universe = pollutingColony.universe;
			priority = Notification.Priority.High;
			priorityNumber = 7;
			topic = Notification.Topic.Colony;
			title = Localization.Get().GetText("NOTIFICATION_POLLUTION_HIGH_TITLE");
			colonyID = pollutingColony.ID;
			// The navigation target is the planet, while colonyID keeps the colony for later
			// lookups.
			msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, pollutingColony.ColonizedPlanet.ID);
		}
		
		public override bool IsStillValid ()
		{
			var colony = universe.GetObject(colonyID) as Colony;
			if (colony != null && !colony.IsDeleted())
			{
				// The ETA is computed with cleanup applied.
				var downgradeIn = colony.GetPollutionETAToDowngradeBiome(applyingCleanup:true);
				// Valid when the ETA is from 1 to POLLUTION_WARNING_ON_TURN. With the default of
				// 5, an ETA of 3 warns while 0 or 6 do not, and a running pollution cleanup
				// project suppresses the warning.
				return downgradeIn > 0 && downgradeIn <= NotificationReduction.POLLUTION_WARNING_ON_TURN  
                        && (colony.CurrentProductionItem == null || colony.CurrentProductionItem.Buildable.GetIdentifierAsString() != "colonyproject_pollution_cleanup");
			}
			return false;
		}

		public override string GetDescription ()
		{
			Colony thisColony = universe.GetObject (colonyID) as Colony;

			if (thisColony == null)
			{
				Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
				return string.Empty;
			}
            return Localization.Format("NOTIFICATION_POLLUTION_HIGH", 
                thisColony.ColonizedPlanet.Name);
		}
	}
}
