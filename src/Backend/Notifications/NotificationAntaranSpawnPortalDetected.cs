/*
 * A high-priority notification that an Antaran spawn portal was spotted. It records the ID of the
 * detecting civilization's explored star nearest to the portal. Clicking it moves to the portal,
 * and the description names that star by resolving the ID when it is asked for.
 */
using System.Linq;
using Backend.Civilizations;
using Backend.Galaxy;

namespace Backend.Notifications
{
	[GameData(order = 70)]
	public class NotificationAntaranSpawnPortalDetected : Notification
	{
		/// <summary>
		/// Starts at -1, which stands for no nearest star, and keeps that value when the
		/// civilization has explored none.
		/// </summary>
		int closestStarID = -1;

		public NotificationAntaranSpawnPortalDetected()
		{
		}

		public NotificationAntaranSpawnPortalDetected(Civilization civilization, AntaranSpawnPortal antaranSpawnPortal)
			: base(antaranSpawnPortal)
		{
			this.universe = antaranSpawnPortal.universe;

			// Orders explored stars by distance to the portal and takes the first. For example,
			// stars at distances 7 and 4 give the one at 4.
			Star closestStar = civilization.ExploredStars
				.OrderBy((Star m) => (m.position - antaranSpawnPortal.position).Length()).FirstOrDefault();
			if (closestStar != null)
			{
				this.closestStarID = closestStar.ID;
			}
			else
			{
				this.closestStarID = -1;
			}

			this.topic = Notification.Topic.Star;
			this.priority = Notification.Priority.High;
			this.removeOnClick = true;
			this.icon = "audience_decline";
			this.soundKey = "NOTIFICATION_ANTARAN_SPAWN_PORTAL_DETECTED";
			this.msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, antaranSpawnPortal.ID);
		}

		/// <summary>
		/// Lets callers read the star ID, since the field itself is private.
		/// </summary>
		public int GetClosestStarID()
		{
			return this.closestStarID;
		}

		/// <summary>
		/// Always reports true, so the notification persists until clicked.
		/// </summary>
		public override bool IsStillValid()
		{
			return true;
		}

		public override string GetDescription()
		{
			// closestStar is null when closestStarID is -1, and an empty name is used then.
			Star closestStar = this.universe.GetObject(this.closestStarID) as Star;
			return Localization.Format("NOTIFICATION_ANTARAN_SPAWN_PORTAL_DETECTED_DESCRIPTION", closestStar != null ? closestStar.Name : string.Empty);
		}
	}
}
