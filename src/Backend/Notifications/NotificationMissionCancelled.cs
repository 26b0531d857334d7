/*
 * Espionage notification for a cancelled mission. The constructor stores only the mission ID and
 * the first assigned agent's ID, and both validity and description look the mission up again in
 * the universe by ID. The description names the planet colonized by the mission's target.
 */
using System.Linq;

using Backend.Galaxy;
using Backend.Espionage;
using Backend.Core;
using UnityEngine;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationMissionCancelled : Notification, IEspionageNotification
	{
        public int agentID;
        public int missionID;

        public NotificationMissionCancelled() {}

        public NotificationMissionCancelled(Mission foiledMission) : base(foiledMission)
        {
            universe = foiledMission.universe;
            icon = ("mission_fail");
            priority = (Notification.Priority.Moderate);
            priorityNumber = 7;
            topic = (Notification.Topic.Espionage);
            title = (Localization.Get().GetText("NOTIFICATION_MISSION_CANCELED_TITLE"));
            missionID = foiledMission.ID;
            // Expects at least one assigned agent, because First() throws on an empty sequence.
            agentID = foiledMission.assignedAgents.First().ID;
            soundKey = "NOTIFICATION_SPY_NEUTRAL";
        }

        //Properties
        public int AgentID {get {return agentID;}}

        //Methods
        public override bool IsStillValid()
        {
            // Valid only while the universe still resolves the stored ID to a Mission.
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
                // A missing mission is logged and blanked rather than thrown, so a stale
                // notification renders as empty text.
                Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
                return string.Empty;
            }
            return Localization.Format("NOTIFICATION_MISSION_CANCELED", 
                thisMission.target.ColonizedPlanet.Name);
        }
	}
}
