/*
 * Queued message describing an enemy spy mission that was foiled, built from the mission's first
 * assigned agent. Fields default to empty, -1 or Undefined, so a parameterless instance describes
 * no mission.
 */
using Backend;
using Backend.Core;
using Backend.Espionage;
using System.Collections.Generic;

public class MessageEnemyMissionFoiled : MessageQueueable
{
	public int missionID = -1;
	public string spyName = string.Empty;
	public string spyPortrait = string.Empty;
	public string victim = string.Empty;
	public string location = string.Empty;
	public string missionType = string.Empty;
	public MessageMissionDebriefing.MissionOutcome outcome = MessageMissionDebriefing.MissionOutcome.Undefined;
	public string owner = string.Empty;

	/// <summary>
	/// Stays false, because neither constructor sets it.
	/// </summary>
	public bool agentsExecuted = false;

	public List <object> additionalInfo = new List<object>();

	public MessageEnemyMissionFoiled () : base(true)
	{
	}

	public MessageEnemyMissionFoiled(Mission foiledMission) : base(true)
	{
		SpyAgent agent = foiledMission.assignedAgents[0];
		missionID = foiledMission.ID;
		spyName = agent.Name;
		// Example: race filename x and portrait key _1 give assets/advisor/x/spy_portrait/x_1.
		spyPortrait = "assets/advisor/" + agent.Alegiance.race.filename
			+ "/spy_portrait/"
			+ agent.Alegiance.race.filename + agent.PortraitKey;
		victim = foiledMission.TargetEmpire.Name;
		location = agent.GetLocationName();
		// A mission without a type leaves missionType empty.
		if (foiledMission.MissionType != null)
		{
			missionType = foiledMission.MissionType.key;
		}
		outcome = MessageMissionDebriefing.MissionOutcome.Foiled;
		owner = agent.Alegiance.race.Name;
	}
}
