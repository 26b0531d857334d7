/*
 * Notification reporting a successful spy mission. The constructor copies names and keys out of
 * the finished mission at creation time, so GetDescription never touches the mission.
 * GetDescription then localizes those values, choosing the message by the mission's location type.
 */
using Backend;
using Backend.Galaxy;
using Backend.Core;
using Backend.Espionage;

namespace Backend.Notifications
{
	[GameData]
	public class NotificationEspionageReport : Notification
	{
		public int targetID;
		public string missionNameKey;
		public string victimRaceKey;
		public string colonyName;
		public string missionTypeKey;
		public string techAppKey;
		public int branch;
		public string techKey;
		public MissionLocationType missionLocationType;
		public string empireNameKey;

		public NotificationEspionageReport () {}

		/// <summary>
		/// The tech key, tech application key and branch default to empty strings and -1 when they
		/// are not passed.
		/// </summary>
		public NotificationEspionageReport(Mission finishedMission, string techKey = "", string techAppKey = "", int branch = -1) : base(finishedMission)
		{
			universe = finishedMission.universe;
			this.icon = "mission_success";
			this.priority = Notification.Priority.High;
			this.priorityNumber = 7; //priority in showing the notification
			this.topic = Topic.Espionage;
			this.title = Localization.Get().GetText("NOTIFICATION_ESPIONAGE_REPORT_TITLE");
			// Requires at least one assigned agent. The first agent's location name is the default
			// colony name, and it is replaced below for colony missions.
			this.colonyName = finishedMission.assignedAgents[0].GetLocationName();
			this.victimRaceKey = finishedMission.GetLocalAuthority().name;
			this.missionTypeKey = finishedMission.MissionType.key;
			this.missionNameKey = finishedMission.MissionType.Name;
			this.missionLocationType = finishedMission.MissionType.LocationType;
			if (missionLocationType == MissionLocationType.Colony)
			{
				this.colonyName = finishedMission.target.ColonizedPlanet.Name;
			}
			else if (missionLocationType == MissionLocationType.Empire)
			{
				this.empireNameKey = finishedMission.TargetEmpire.race.empireName;
			}

			this.techKey = techKey;
			this.techAppKey = techAppKey;
			this.branch = branch;
			this.soundKey = "NOTIFICATION_SPY_POSITIVE";
		}

		public override string GetDescription()
		{
			string answer = string.Empty;
			// Colony missions build the text from the mission name, victim race and colony. Empire
			// missions return the empire and mission names. Any other location type gives an empty
			// string.
			if (missionLocationType == MissionLocationType.Colony)
			{
				answer = Localization.Format("FE_SPY_MISSION_GENERIC_SUCCESS", Localization.Get().GetText(missionNameKey), Localization.Get().GetText(victimRaceKey), Localization.Get().GetText(colonyName));
			}
			else if (missionLocationType == MissionLocationType.Empire)
			{
				return Localization.Format("NOTIFICATION_EMPIRE_MISSION_SUCCESS", Localization.Get().GetText(empireNameKey), Localization.Get().GetText(missionNameKey));
			}
			return answer;
		}
	}
}
