/*
 * Notification that an independent planet was discovered. It stores only the planet ID and
 * resolves it through the client's universe rather than the stored one. It stays valid while the
 * planet still has a colony owned by an independent civilization, and it is removed when clicked.
 */
using Backend.Galaxy;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationIndependentPlanetDiscovered : Notification
	{
		public int planetID;

		public NotificationIndependentPlanetDiscovered () {}

		public NotificationIndependentPlanetDiscovered(Universe u, Planet planet) : base(planet)
		{
			this.universe = u;

			this.topic = Topic.Diplomacy;
			this.title = string.Empty;

			this.planetID = planet.ID;

			this.priority = Notification.Priority.Moderate;
			this.removeOnClick = true;

			this.icon = "independent_contact";
			this.msg = null;
			this.soundKey = "NOTIFICATION_INDEPENDENT_PLANET_DISCOVERED";

			this.priorityNumber = 6; //priority in showing the notification
		}

		public override bool IsStillValid()
		{
			Planet planet = Client.GetUniverse().GetObject(planetID) as Planet;

			return planet.HasColony() && planet.Settlement.Owner is IndependentCivilization;
		}

		public override string GetDescription()
		{
			Planet planet = Client.GetUniverse().GetObject(planetID) as Planet;
			// The planet name is read through the planet's colony.
			return Localization.Format("NOTIFICATION_INDEPENDENT_PLANET_FOUND_DESCRIPTION", planet.Colony.ColonizedPlanet.Name);
		}
	}
}
