/*
 * Builds an espionage notification for a mission that failed. At creation it captures the location
 * name, the mission name and the first assigned agent's ID, so the description can later be
 * rendered from those stored values alone.
 */
using System.Linq;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Core;
using Backend.Espionage;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationMissionFoiled : Notification, IEspionageNotification
    {
        public string locationKeyName;
        public string missionType;
        public int agentID;

        public NotificationMissionFoiled()
        { }

        public NotificationMissionFoiled(Mission foiledMission ) : base( foiledMission )
        {
            universe = foiledMission.universe;
            icon = "mission_fail";
            priority = Priority.Moderate;
            priorityNumber = 7;
            topic = Topic.Espionage;
            title = Localization.Get().GetText("NOTIFICATION_MISSION_FOILED_TITLE");

            // Colony missions use the target planet's name and Empire missions the target empire's
            // name; any other location type leaves locationKeyName null.
            if (foiledMission.MissionType.LocationType == MissionLocationType.Colony)
            {
                locationKeyName = foiledMission.target.ColonizedPlanet.Name;
            }
            else if (foiledMission.MissionType.LocationType == MissionLocationType.Empire)
            {
                locationKeyName = foiledMission.TargetEmpire.race.empireName;
            }
            missionType = foiledMission.MissionType.Name;
            // With no assigned agent the error is logged and agentID stays 0.
            SpyAgent spy = foiledMission.assignedAgents.FirstOrDefault();
            if(spy == null)
            {
                Client.LogError("NotificationMissionFoiled agent is null!");
            }
            else
            {
                agentID = foiledMission.assignedAgents.First().ID;
            }
            soundKey = "NOTIFICATION_SPY_NEGATIVE";
        }

        public int AgentID { get { return agentID; } }

        public override string GetDescription()
        {
            string format         = "NOTIFICATION_MISSION_FOILED";
            // Both stored values pass through GetText before being formatted into the
            // NOTIFICATION_MISSION_FOILED text, mission type first.
            string locationKeyName = Localization.Get().GetText(this.locationKeyName);
            string missionType    = Localization.Get().GetText(this.missionType);
            return Localization.Format(format, missionType, locationKeyName);
        }
    }
}
