/*
 * Three notification types that store object IDs and look the objects up again through the
 * universe whenever validity or text is needed. The idle-colony notice tracks one colony and its
 * owner. The two independent-civilization notices track the planet of that civilization's main
 * colony. IsStillValid decides whether a notice remains, and GetDescription formats localized text
 * from the current object.
 */
using Backend.Core;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Galaxy;
namespace Backend
{
	namespace Notifications
	{
		[GameDataAttribute]
		public class NotificationColonyIsIdle : Notification
		{  
			public int colonyID;
			/// <summary>
			/// Owner at creation time; IsStillValid drops the notice once the colony changes hands.
			/// </summary>
			public int ownerID;
			public NotificationColonyIsIdle()
			{
			}
			public NotificationColonyIsIdle (Colony focusedColony)
				: base (focusedColony)
			{
				// Created hidden, unique and kept on click, with MustResolve priority; msg stays
				// null because the text comes from GetDescription.
				show = false;
				unique = true;
				removeOnClick = false;
				priority = Priority.MustResolve;
				topic    = Topic.Colony;
				title    = Localization.Get().GetText("NOTIFICATION_COLONY_IDLE_TITLE");
				colonyID = focusedColony.ID;
				ownerID = focusedColony.Owner.ID;
				msg = null;
				soundKey = "NOTIFICATION_COLONY_IS_IDLE";
				this.priorityNumber = 4;
			}

			override public bool IsStillValid()
			{
				// Valid only while the colony still exists, has an empty build queue, keeps the
				// same owner and is not in revolt; failing any check retires the notice.
				Colony colony = universe.GetObject(colonyID) as Colony;
				return colony != null 
					&& colony.GetQueueLength() == 0 
					&& colony.Owner.ID == ownerID 
					&& !colony.IsInRevolt;
			}

			override public string GetDescription()
			{
				Colony colony = universe.GetObject(colonyID) as Colony;
				return Localization.Format("NOTIFICATION_COLONY_IDLE_DESCRIPTION", new object[] { colony.ColonizedPlanet.Name });
			}

		}

		[GameDataAttribute(order=2)]
		public class NotificationIndependentAllyChanged : Notification
		{
			public int planetID;

			public NotificationIndependentAllyChanged()
			{
			}
			public NotificationIndependentAllyChanged (IndependentCivilization indepCiv) : base (indepCiv.GetMainColony().ColonizedPlanet)
			{
				universe = indepCiv.universe;
				topic    = Topic.Diplomacy;
				title    = Localization.Get().GetText("NOTIFICATION_INDEPENDENT_PLANET_ALLY_CHANGED_TITLE");
				planetID = indepCiv.GetMainColony().ColonizedPlanet.ID;
				priority = Priority.Moderate;
				removeOnClick = true;
				icon = "independent_contact";
				msg = null;
				soundKey = "NOTIFICATION_INDEPENDENT_PLANET_ALLY_CHANGED";
				this.priorityNumber = 6;
			}

			override public bool IsStillValid()
			{
				// Reads the client's universe, not the stored universe field; the notice stays
				// valid while the planet has a colony owned by any independent civilization.
				Planet planet = Client.GetUniverse().GetObject(planetID) as Planet;
				return planet.HasColony() && planet.Settlement.Owner is IndependentCivilization;
			}
			override public string GetDescription()
			{
				Planet planet = Client.GetUniverse().GetObject(planetID) as Planet;
				return Localization.Format("NOTIFICATION_INDEPENDENT_ALLY_CHANGE_DESCRIPTION", new object[] { planet.Settlement.Owner.Name });
			}
		}

		[GameDataAttribute]
		public class NotificationIndependentStatusChange : Notification
		{

			public int planetID;
			public bool isProtector;
			public NotificationIndependentStatusChange()
			{
			}
			public NotificationIndependentStatusChange (IndependentCivilization indepCiv, bool isProtector) : base (indepCiv.GetMainColony().ColonizedPlanet)
			{
				universe = indepCiv.universe;
				topic    = Topic.Diplomacy;
				title    = Localization.Get().GetText("NOTIFICATION_INDEPENDENT_PLANET_FOUND_TITLE");
				planetID = indepCiv.GetMainColony().ColonizedPlanet.ID;
				this.isProtector = isProtector;
				priority = Priority.Moderate;
				removeOnClick = true;
				icon = "independent_contact";
				msg = null;
				soundKey = "NOTIFICATION_INDEPENDENT_PLANET_STATUS_CHANGE";
				this.priorityNumber = 6;
			}

			override public bool IsStillValid()
			{
				Planet planet = Client.GetUniverse().GetObject(planetID) as Planet;
				return planet.HasColony() && planet.Settlement.Owner is IndependentCivilization;
			}
			override public string GetDescription()
			{
				Planet planet = Client.GetUniverse().GetObject(planetID) as Planet;
				// The arguments are the localized empire name of the planet's current owner, the
				// planet name and the localized protector label.
				return Localization.Format("NOTIFICATION_INDEPENDENT_STATUS_CHANGE_DESCRIPTION",
					new object[] { Localization.Get().GetText(planet.Settlement.Owner.race.empireName), planet.Name, Localization.Get().GetText("FE_PROTECTOR") });
			}
		}
	}
}
