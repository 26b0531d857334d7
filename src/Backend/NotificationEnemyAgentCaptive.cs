/*
 * Espionage notification about a captured agent, created hidden and not removed on click, plus a
 * small message type that carries a civilization ID. The notice stores only the agent ID and looks
 * the agent up again when it is checked or described.
 */
using Backend.Core;
using Backend.Diplomacy;
using Backend.Espionage;
namespace Backend
{
	namespace Notifications
	{
		[GameDataAttribute(order=6)]
		public class NotificationEnemyAgentCaptive : Notification
		{
			public int agencyID;
			public int missionID;
			public int agentID;
			public NotificationEnemyAgentCaptive()
			{
			}
			public NotificationEnemyAgentCaptive (Universe u, SpyAgent newAgent) 
				: base (newAgent)
			{
				this.show = false;
				this.removeOnClick = false;
				this.universe = u;
				this.icon = "mission_fail";
				this.priority = Priority.High;
				this.priorityNumber = 2;
				this.topic = Topic.Espionage;
				this.title = Localization.Get().GetText("NOTIFICATION_SPY_IDLE_TITLE");
				this.agentID = newAgent.ID;
				this.soundKey = "NOTIFICATION_SPY_NEUTRAL";
			}

			override public bool IsStillValid()
			{
				SpyAgent agent = universe.GetObject(agentID) as SpyAgent;
				// Stays valid only while more than one major civ is alive and the agent exists, is
				// not deleted and is still captive.
				return universe.LiveMajorCivs.Count > 1
					&& agent != null
					&& !agent.IsDeleted()
					&& agent.IsCaptive;
			}
			override public string GetDescription()
			{
				SpyAgent agent = universe.GetObject(agentID) as SpyAgent;
				if(agent == null) 
				{
					// A missing agent gives empty text instead of a dereference.
					UnityEngine.Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
					return string.Empty;
				}
				return Localization.Format("NOTIFICATION_SPY_CAPTIVE", new object[] 
				{ 
					agent.Alegiance.Name 
				});
			}
		}
	}
}

public class MessageOnPrisonerHandled : Message
{
	public int civID = -1;

	public MessageOnPrisonerHandled (int civID)
		: base ("MessageOnPrisonerHandled", null)
	{
		this.civID = civID;
	}
}
