/*
 * Low-priority colony notification that a structure was sabotaged. It holds the colonized planet
 * and the structure's key. Clicking navigates to the planet, and the description resolves the key
 * to a structure type name.
 */
using Backend.Settlements;
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationStructureSabotaged : Notification
	{
		public Planet planet;
		public string structureKey;

		public NotificationStructureSabotaged () {}

		public NotificationStructureSabotaged (Colony focusedColony, string productionName) : base(focusedColony)
		{
			topic = Notification.Topic.Colony;
			title = Localization.Get().GetText("NOTIFICATION_STRUCTURE_SABOTAGED_TITLE");
			removeOnClick = true;
			planet = focusedColony.ColonizedPlanet;
			// productionName is stored as a key into serialized ColonyStructureType data, not as
			// display text.
			structureKey = productionName;
			priority = Notification.Priority.Low;
			icon = "structure_sabotaged";
			msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, planet.ID);
			priorityNumber = 4;
		}
		
		public override string GetDescription ()
		{
            return Localization.Format("NOTIFICATION_STRUCTURE_SABOTAGED", SerializedData<ColonyStructureType>.Get(structureKey).GetName(), planet.Name);
		}
	}
}
