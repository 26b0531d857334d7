/*
 * Espionage notification reporting a finished sabotage mission, keyed by the mission ID and the
 * first assigned agent's ID. Validity and description both resolve the mission through the
 * universe on each call. The description names the planet colonized by the mission's target.
 */
using System;
using System.Linq;

using Backend.Galaxy;
using Backend.Core;
using Backend.Espionage;
using UnityEngine;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationSabotageReport : Notification,  IEspionageNotification
	{
        public int missionID;
        public int agentID;

        public NotificationSabotageReport() {}

        public NotificationSabotageReport(Mission finishedMission) : base(finishedMission)
        {
            universe = finishedMission.universe;
			icon = ("sabotaje_report");
			priority = (Notification.Priority.High);
            priorityNumber = 7;
			topic = (Notification.Topic.Espionage);
			title = (Localization.Get().GetText("NOTIFICATION_SABOTAGE_REPORT_TITLE"));
            missionID = finishedMission.ID;
            // An empty agent list is logged and recorded as agentID 0, so First() is never called
            // on an empty sequence.
            if(finishedMission.assignedAgents.Count() > 0)
            {
			    agentID = finishedMission.assignedAgents.First().ID;
            }
            else
            {
                Debug.LogError("NotificationSabotageReport: finishedMission.assignedAgents is empty!!!");
                agentID = 0;
            }
            soundKey = "NOTIFICATION_SPY_POSITIVE";
        }

        //Properties
        public int AgentID {get {return agentID;}}

        //Methods
        public override bool IsStillValid()
		{
            // Validity tracks only whether the mission exists; agentID plays no part.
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
                // A missing mission yields empty text after logging, the same as the other
                // espionage reports.
                Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
                return string.Empty;
            }
            // Inserts the target planet's name into the localized sabotage text.
            return Localization.Format("NOTIFICATION_SABOTAGE_REPORT", thisMission.target.ColonizedPlanet.Name);
		}
	}
}
