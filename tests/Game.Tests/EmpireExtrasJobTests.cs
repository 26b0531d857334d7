using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using Xunit;

// On a match of its own: meeting an AI takes some 45 turns; played on with the other tests, the match stalled at
// turn 56 on an AI lock on the player (awaiting an answer the tests do not give).
public class EmpireExtrasSpyJobTests : IClassFixture<PlayerMatch>
{
	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	// No AI of this match trains agents (none in 250 turns), so the caught agent is made here: an AI
	// agent is trained on both universes at once and sent on a mission against the player as the AI
	// would, and on arrival the player's security roll is set to foil it the next turn.
	static SpyAgent CaughtAgent()
	{
		MajorCivilization ai = PlayerMatch.Meet().target;
		Action<Universe> train = u => { MajorCivilization c = (MajorCivilization)u.GetCivilizationByID(ai.ID); c.GenerateAgent(c.CapitalColony); };
		Client.LockServer();
		try { train(Server.GetUniverse()); }
		finally { Client.UnlockServer(); }
		train(PlayerMatch.Universe);
		SpyAgent agent = ai.GetSpyAgents().Last();
		PlayerMatch.Send(new ActionAssignMission(agent, new AvailableAssignment(Civ.ID, MissionType.Get("basic_intelligence"))), () => agent.GetAgentState() == SpyState.InTransit);
		Assert.True(PlayerMatch.RunUntil(() => { PlayerMatch.EndTurn(); return agent.GetAgentState() != SpyState.InTransit; }, 30), "the agent did not arrive");
		Assert.Equal(Civ.ID, agent.GetLocationID());
		Action<Universe> foil = u => { Mission m = ((SpyAgent)u.GetObject(agent.ID)).CurrentAssignment; m.turnOfFail = m.GetETA() - 1; };
		Client.LockServer();
		try { foil(Server.GetUniverse()); }
		finally { Client.UnlockServer(); }
		foil(PlayerMatch.Universe);
		PlayerMatch.EndTurn();
		Assert.Contains(agent, Civ.GetCapturedAgents());
		return agent;
	}

	[Fact]
	public void CaughtAgentsAreKilledOrReleased()
	{
		SpyAgent doomed = CaughtAgent();
		// SWFCapturedSpiesPopup.OnKillPrisoner → UIStateEspionage.OnKillPrisoner
		PlayerMatch.Send(new ActionKillSpies(doomed.CurrentAssignment.ID), () => doomed.IsDeleted());
		Assert.DoesNotContain(doomed, Civ.GetCapturedAgents());
		Assert.Null(Server.GetUniverse().GetObject(doomed.ID));

		SpyAgent freed = CaughtAgent();
		MajorCivilization home = freed.Alegiance;
		// SWFCapturedSpiesPopup.OnReleasePrisoner → UIStateEspionage.OnReleasePrisoner
		PlayerMatch.Send(new ActionReleaseSpies(freed.CurrentAssignment.ID), () => !Civ.GetCapturedAgents().Contains(freed));
		Assert.False(freed.IsDeleted());
		Assert.Contains(freed, home.GetSpyAgents());
		Assert.Empty(((MajorCivilization)Server.GetUniverse().GetCivilizationByID(Civ.ID)).GetCapturedAgents());
	}
}
