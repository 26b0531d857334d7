/*
 * A notification that an anomaly was detected. It stores the anomaly's ID and the ID of the
 * explored star nearest to it. Clicking it moves to the anomaly, and it stays valid until removed.
 * The description names the stored star each time it is requested.
 */
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationAnomalyDetected : Notification
	{
		/// <summary>
		/// IDs are stored rather than references, and GetDescription resolves them through
		/// universe.
		/// </summary>
		public int anomalyID;
		public int closestStarID;

		public NotificationAnomalyDetected()
		{
		}
        
		public NotificationAnomalyDetected (Universe u, Civilization civ, Anomaly anomaly) : base(anomaly)
		{
			this.universe = u;
			this.topic = Backend.Notifications.Notification.Topic.Star;
			this.title = Localization.Get().GetText("NOTIFICATION_ANOMALY_DETECTED_TITLE");
			this.anomalyID = anomaly.ID;
			// Picks the explored star with the smallest straight-line distance to the anomaly.
			// With no explored stars, FirstOrDefault gives null and the ID becomes -1.
			Star s = civ.ExploredStars.OrderBy (m => (m.position - anomaly.position).Length ()).FirstOrDefault ();
			if (s != null) {
				this.closestStarID = s.ID;
			} else {
				this.closestStarID = -1;
			}

			this.priority = Backend.Notifications.Notification.Priority.Moderate;
			this.removeOnClick = true;
			this.icon = "star_discovered";

			msg = new MessageGoToObject (MessageGoToObject.ObjectType.NavigationNode, anomaly.ID);
			
			this.soundKey = "NOTIFICATION_ANOMALY_DETECTED";
			this.priorityNumber = 2;
		}
        
		/// <summary>
		/// Never expires by itself; removeOnClick clears it instead.
		/// </summary>
		public override bool IsStillValid()
		{
			return true;
		}
        
		public override string GetDescription()
		{
			// With closestStarID -1 the lookup yields no Star, so an empty name is used.
			var star = universe.GetObject(this.closestStarID) as Star;
			return Localization.Format("NOTIFICATION_ANOMALY_DETECTED_DESCRIPTION", star != null ? star.Name : string.Empty);
		}
	}
}
