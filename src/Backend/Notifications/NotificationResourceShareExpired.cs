/*
 * High-priority diplomacy notification that a resource-sharing deal with an independent
 * civilization has expired. It keeps the independent civilization and the resource type, and the
 * description formats the civilization's name with the localized resource name.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Galaxy;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationResourceShareExpired : Notification
	{
		public IndependentCivilization independentCiv;
        public PlanetaryResourceType resource; 

		public NotificationResourceShareExpired () {}

		public NotificationResourceShareExpired (Civilization civ, IndependentCivilization other, PlanetaryResourceType resource) : base (civ)
		{
			priority = Notification.Priority.High;
			topic =Notification.Topic.Diplomacy;
			title = Localization.Get().GetText("NOTIFICATION_RESOURCE_SHARE_EXPIRED_TITLE");
			// Reuses the civilization-defeated sound key.
			soundKey = "CIVILIZATION_DEFEATED";
			priorityNumber = 2;
            icon = "deal_expired";
			independentCiv = other;
			this.resource = resource;
		}

		#region implemented abstract members of Notification

		/// <summary>
		/// There is no IsStillValid override here, so validity comes from the Notification base.
		/// </summary>
		public override string GetDescription ()
		{
			return Localization.Format("NOTIFICATION_RESOURCE_SHARE_EXPIRED_DESCRIPTION", independentCiv.Name, Localization.Get().GetText(resource.name));
		}
		#endregion
	}
}
