/*
 * Espionage notification reporting a finished revolt mission. It stores only the mission ID and
 * the first agent's ID. Validity requires the mission to still resolve in the universe. The
 * description names the target colony's planet, or logs an error and returns empty text once the
 * mission is gone.
 */
using System.Linq;

using Backend.Galaxy;
using Backend.Core;
using Backend.Espionage;
using UnityEngine;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationRevoltReport : Notification,  IEspionageNotification
	{
        public int missionID;
        public int agentID;

        public NotificationRevoltReport() {}

        public NotificationRevoltReport(Mission finishedMission) : base(finishedMission)
        {
            universe = finishedMission.universe;
			icon = ("revolt_report");
			priority = (Notification.Priority.High);
            priorityNumber = 7;
			topic = (Notification.Topic.Espionage);
			title = (Localization.Get().GetText("NOTIFICATION_REVOLT_REPORT_TITLE"));
            missionID = finishedMission.ID;
            // Expects at least one assigned agent, because First() throws on an empty sequence.
            agentID = finishedMission.assignedAgents.First().ID;
            soundKey = "NOTIFICATION_SPY_POSITIVE";
        }

        //Properties
        public int AgentID {get {return agentID;}}

        //Methods
        public override bool IsStillValid()
		{
            // Only the mission's existence is checked; the agent plays no part in validity.
            Mission thisMission = universe.GetObject(missionID) as Mission;

			if(thisMission == null)
			{
				return false;
			}
			return true;
		}

		public override string GetDescription ()
		{
            Mission thisMission = universe.GetObject (missionID) as Mission;

            if (thisMission == null)
            {
                Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
                return string.Empty;
            }
            // The planet name is read through the live mission, so it reflects the target's
            // current state.
            return Localization.Format("NOTIFICATION_REVOLT_REPORT", thisMission.target.ColonizedPlanet.Name);
		}
	}
}
