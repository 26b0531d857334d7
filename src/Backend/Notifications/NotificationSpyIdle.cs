/*
 * Notification that a spy agent is waiting for orders. It is created hidden and is not removed on
 * click. It stays valid only while more than one major civilization is alive and the agent exists,
 * is not deleted, awaits orders and is not sleeping.
 */
using System;
using Backend.Galaxy;
using Backend.Core;
using Backend.Espionage;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationSpyIdle : Notification, IEspionageNotification
	{
		public int agentID;
		public bool isNewAgent;
		
		public NotificationSpyIdle () {}

		public NotificationSpyIdle(Universe u, SpyAgent newAgent) : base(newAgent)
		{
			this.show = false;
			this.removeOnClick = false;

			this.universe = u;
			this.icon = "mission_success";
			this.priority = Notification.Priority.MustResolve;
			this.priorityNumber = 5; //priority in showing the notification

			this.topic = Topic.Espionage;
			this.title = Localization.Get().GetText("NOTIFICATION_SPY_IDLE_TITLE");

			this.agentID = newAgent.ID;
			// Whether the agent is new is captured at creation and is not refreshed later.
			this.isNewAgent = newAgent.IsNewAgent;
			this.soundKey = "NOTIFICATION_SPY_NEUTRAL";
		}

		public int AgentID
		{
			get { return agentID; }
		}

		public bool IsNewAgent
		{
			get { return isNewAgent; }
		}

		public override bool IsStillValid()
		{
			SpyAgent agent = universe.GetObject(agentID) as SpyAgent;
			return (universe.LiveMajorCivs.Count) > 1 &&
				   agent != null &&
				   !agent.IsDeleted() &&
				   agent.AwaitsOrders &&
				   !agent.IsSleeping;
		}

		public override string GetDescription()
		{
			SpyAgent agent = universe.GetObject(agentID) as SpyAgent;
			// A missing agent is logged and gives an empty text; otherwise the text names the
			// agent's current colony target.
			if (agent == null)
			{
				UnityEngine.Debug.LogError("The object on which this notification depends no longer " +
					"exists, showing empty text!");
				return string.Empty;
			}
			return Localization.Format("NOTIFICATION_SPY_IDLE",
				Localization.Get().GetText(agent.Name),
				agent.CurrentColonyTarget.Name);
		}
	}
}
