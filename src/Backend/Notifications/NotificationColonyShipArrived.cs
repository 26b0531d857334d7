/*
 * Notification raised when a colony ship reaches a planet. It keeps only the ship and planet IDs
 * and looks both up in the universe when queried. It stays valid while the ship exists and its
 * fleet is not in transit, and its text names the planet.
 */
using Backend;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationColonyShipArrived : Notification
	{
		public int shipID;
		public int planetID;

		public NotificationColonyShipArrived () {}

		public NotificationColonyShipArrived(Ship ship, Planet planet) : base(ship)
		{
			this.topic = Topic.Movement;
			this.title = Localization.Get().GetText("NOTIFICATION_COLONY_SHIP_ARRIVED_TITLE");

			this.shipID = ship.ID;
			this.planetID = planet.ID;

			this.priority = Notification.Priority.Moderate;

			this.icon = "ship_arrived";
			this.msg = null;
			this.soundKey = "NOTIFICATION_COLONY_SHIP_ARRIVED";

			this.priorityNumber = 1;
		}

		public override bool IsStillValid()
		{
			Ship ship = universe.GetObject(shipID) as Ship;

			return ship != null && !ship.GetFleet().InTransit();
		}

		public override string GetDescription()
		{
			Planet p = universe.GetObject(planetID) as Planet;

			// If the planet cannot be found, the error is logged and the description is null.
			if (p == null)
			{
				UnityEngine.Debug.LogError("The object on which this notification depends no longer " +
					"exists, showing empty text! What the heck? this is about a planet, " +
					"they don't get destroyed ever!");
				return null;
			}

			return Localization.Format("NOTIFICATION_COLONY_SHIP_ARRIVED_DESCRIPTION", p.Name);
		}
	}
}
