/*
 * Espionage notification that a spy agent has arrived; it is shown and is removed on click. Only
 * the agent ID is stored. Validity and description look the agent up again, and the notification
 * lapses once the agent is missing or deleted.
 */
using Backend.Galaxy;
using Backend.Espionage;
using UnityEngine;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationSpyArrived : Notification, IEspionageNotification
	{
        public int agentID;

		public NotificationSpyArrived () {}

		public NotificationSpyArrived (Core.Universe u, SpyAgent newAgent) : base(newAgent)
		{
			show = true;
			removeOnClick = true;
			universe = u;
			icon = ("mission_success");
			priority = (Notification.Priority.Moderate);
			priorityNumber = 8;
			topic = (Notification.Topic.Espionage);
			title = (Localization.Get().GetText("NOTIFICATION_SPY_ARRIVED_TITLE"));
            agentID = newAgent.ID;
            soundKey = "NOTIFICATION_SPY_NEUTRAL";
        }

        //Properties
        public int AgentID {get {return agentID;}}

		//Methods
		public override bool IsStillValid()
		{
            SpyAgent arrivedAgent = universe.GetObject(agentID) as SpyAgent;

            // A deleted agent also counts as invalid, not only a missing one.
            return (arrivedAgent != null) && !arrivedAgent.IsDeleted();
		}

		public override string GetDescription ()
		{
            SpyAgent msgAgent = universe.GetObject (agentID) as SpyAgent;

            if (msgAgent == null)
            {
                Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
                return string.Empty;
            }

            // The agent name goes through localization as a key, while the location name is used
            // as returned.
            return Localization.Format("NOTIFICATION_SPY_ARRIVED", Localization.Get().GetText(msgAgent.Name), msgAgent.GetLocationName());
		}
	}
}
