/*
 * Queued debriefing for a finished spy mission, shown only on the player's turn. The constructor
 * copies display data from the spy and the mission and puts the spy ID first in targets, which
 * GetSpyID reads back. SetAgentsFate records the agent's fate afterwards, and GetLocalizedInfo
 * localizes the extra info on demand.
 */
using System.Collections.Generic;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Espionage;

public class MessageMissionDebriefing : MessageQueueable
{
	public enum AgentFate
	{
		Captured,
		Released,
		Executed
	}
	public enum MissionOutcome
	{
		Foiled,
		Success,
		Aborted,
		Failed,
		Undefined
	}

	public string spyName = string.Empty;
	public string spyPortrait = string.Empty;
	public string victim = string.Empty;
	public string location = string.Empty;
	public string missionType = string.Empty;
	public MissionOutcome outcome = MissionOutcome.Undefined;
	public List <object> additionalInfo;
	public AgentFate agentFate;

	public MessageMissionDebriefing(SpyAgent spy,
	                                Mission mission,
	                                MissionOutcome missionOutcome, 
	                                params object[] additionalInfo) : base(true)
	{
		this.showOnlyWhenPlayerTurn = true;
		if (this.targets != null) this.targets.Add(spy.ID);

		spyName = spy.Name;
		spyPortrait = "assets/advisor/" + spy.Alegiance.race.filename
					+ "/spy_portrait/"
					+ spy.Alegiance.race.filename + spy.PortraitKey;
		victim = mission.TargetEmpire.Name;
		location = spy.GetLocationName();
		if (mission.MissionType != null)
		{
			missionType = mission.MissionType.key;
		}
		outcome = missionOutcome;
		// A null params array becomes an empty list, so GetLocalizedInfo can always loop over it.
		if (additionalInfo != null)
		{
			this.additionalInfo = new List<object>(additionalInfo);
		}
		else
		{
			this.additionalInfo = new List <object>();
		}
	}

	public void SetAgentsFate(bool wasAgentExecuted)
	{
		if (wasAgentExecuted) agentFate = AgentFate.Executed;
		else agentFate = AgentFate.Released;
		// Each call lowers postTurnShowPriority by one, so calling it twice lowers it twice.
		// Captured is never set here.
		this.postTurnShowPriority--;
	}

	/// <summary>
	/// Gets the spy ID, as the first target.
	/// </summary>
	/// <returns>The spy ID.</returns>
	public int GetSpyID() 
	{
		if (targets.Count > 0)
		{
			return targets[0];
		}
		return -1;
	}

	public object[] GetLocalizedInfo()
	{
		object[] toRet = new object[additionalInfo.Count];
		for (int i = 0; i < additionalInfo.Count; ++i)
		{
			// Strings are treated as localization keys and other values pass through unchanged, so
			// ["KEY", 3] becomes [text of KEY, 3].
			if (additionalInfo[i] is string) 
				toRet[i] = Localization.Get().GetText((string)additionalInfo[i]);
			else toRet[i] = additionalInfo[i];
		}
		return toRet;
	}
}
