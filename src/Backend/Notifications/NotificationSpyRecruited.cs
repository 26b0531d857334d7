/*
 * Notification that a spy agent was recruited. It records the agent ID and the ID of the agent's
 * location at recruitment. It stays valid only while both objects exist, neither is deleted, and
 * the agent is still at that same location object, so moving the agent invalidates it.
 */
using Backend.Galaxy;
using Backend.Core;
using Backend.Civilizations;
using Backend.Espionage;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationSpyRecruited : Notification, IEspionageNotification
	{
		public int agentID;
		public int locationID;

		public NotificationSpyRecruited () {}

		public NotificationSpyRecruited(Universe u, SpyAgent newAgent) : base(newAgent)
		{
			this.universe = u;
			this.icon = "mission_success";
			this.priority = Notification.Priority.Moderate;
			this.priorityNumber = 7; //priority in showing the notification

			this.topic = Topic.Espionage;
			this.title = Localization.Get().GetText("NOTIFICATION_SPY_RECRUITED_TITLE");

			this.agentID = newAgent.ID;
			this.locationID = newAgent.GetLocationID();
			this.soundKey = "NOTIFICATION_SPY_NEUTRAL";
		}

		public int AgentID
		{
			get { return agentID; }
		}

		public override bool IsStillValid()
		{
			SpyAgent agent = universe.GetObject(agentID) as SpyAgent;
			ObjectBase location = universe.GetObject(locationID);
			return agent != null &&
				   !agent.IsDeleted() &&
				   location != null &&
				   !location.IsDeleted() &&
				   agent.GetLocation() == location;
		}

		public override string GetDescription()
		{
			SpyAgent agent = universe.GetObject(agentID) as SpyAgent;
			ObjectBase location = universe.GetObject(locationID);
			// If either object is missing, the error is logged and an empty string is returned.
			if (agent == null || location == null)
			{
				UnityEngine.Debug.LogError("The object on which this notification depends no longer " +
					"exists, showing empty text!");
				return string.Empty;
			}

			// The location name comes from a major civilization or a celestial body, checked in
			// that order. Any other kind of location yields an empty name in the same message.
			if (location is MajorCivilization)
			{
				return Localization.Format("NOTIFICATION_AGENT_RECRUITED",
					Localization.Get().GetText(agent.Name),
					(location as MajorCivilization).Name);
			}

			if (location is CelestialBody)
			{
				return Localization.Format("NOTIFICATION_AGENT_RECRUITED",
					Localization.Get().GetText(agent.Name),
					(location as CelestialBody).Name);
			}

			return Localization.Format("NOTIFICATION_AGENT_RECRUITED",
				Localization.Get().GetText(agent.Name),
				string.Empty);
		}
	}
}
