using System.Linq;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Research;
using Backend.Settlements;
using Xunit;

public class EmpireAndDiplomacyJobTests : IClassFixture<PlayerMatch>
{
	static Civilization ServerCiv { get { return Server.GetUniverse().GetCivilizationByID(PlayerMatch.Civ.ID); } }

	[Fact]
	public void UpgradeGivesTheDesignTheNewlyResearchedModules()
	{
		Research("technode_ship_design");
		MajorCivilization civ = PlayerMatch.Civ;
		ShipBlueprint frigate = civ.knownBlueprints.First(b => !b.IsObsolete() && b.sugestedUpgrade != null);
		PlayerMatch.Send(new ActionUpgradeBlueprint(civ, frigate), () => frigate.IsObsolete());
		ShipBlueprint upgraded = frigate.blueprintUpgradedBy;
		Assert.Contains(upgraded, civ.knownBlueprints);
		Assert.True(upgraded.shield != null && frigate.shield == null || upgraded.computer != null && frigate.computer == null);
	}

	[Fact]
	public void InvestingInAMinorCivilizationOneDoesNotProtectIsRefused()
	{
		MajorCivilization civ = PlayerMatch.Civ;
		IndependentCivilization minor = PlayerMatch.Universe.IndependentCivilizations.First(m => !m.IsProtector(civ));
		int level = minor.CurrentInvestLevel;
		float credits = civ.billionCredits;
		Client.Send(new ActionMinorCivInvestment(minor));
		Settle();
		Assert.Equal(level, minor.CurrentInvestLevel);
		Assert.Equal(credits, civ.billionCredits);
	}

	// A treaty's yield (a rule): both sides' output, but at most the weaker side's and LIMIT_FACTOR (3) times it, when
	// the other out-produces it by more than that.
	[Fact]
	public void TreatyYieldIsCappedByTheWeakerSide()
	{
		MajorCivilization civ = PlayerMatch.Civ;
		Civilization.TaxationLevels taxes = civ.taxation;
		// no taxes (the empire screen's setting): the player's income falls under a third of the richest AI's
		PlayerMatch.Send(new SetTaxationLevel(civ.ID, Civilization.TaxationLevels.Zero), () => civ.taxation == Civilization.TaxationLevels.Zero);
		MajorCivilization rich = PlayerMatch.Universe.MajorCivilizations.Where(c => c != civ).OrderBy(c => c.CalculateRawIncome()).Last();
		float income = civ.CalculateRawIncome();
		float richIncome = rich.CalculateRawIncome();
		float trade = new TradeTreaty().CalculateEncomonyOutput(civ, rich);
		PlayerMatch.Send(new SetTaxationLevel(civ.ID, taxes), () => civ.taxation == taxes);
		Assert.True(richIncome > TradeTreaty.LIMIT_FACTOR * income, "incomes " + income + " and " + richIncome);
		Assert.Equal(income + TradeTreaty.LIMIT_FACTOR * income, trade, 3);
		// against no output at all (the Orion civilization researches nothing), nothing
		Civilization orion = PlayerMatch.Universe.civilizations.OfType<OrionCivilization>().Single();
		Assert.Equal(0f, new ResearchTreaty().CalculateResearchOutput(civ, orion));
	}

	// Two technologies shared with minor civilizations unlock the tech-sharing achievement, not the credit demand's.
	[Fact]
	public void SharingTechsWithMinorCivilizationsUnlocksItsAchievement()
	{
		// a client an earlier class left shuts the network down in its finalizer: the player signs in again, as at the start
		System.GC.Collect();
		System.GC.WaitForPendingFinalizers();
		if (!NetworkLayer.Get().IsLoggedOn())
			NetworkLayer.Get().GetNetwork().Init();
		Assert.True(PlayerMatch.RunUntil(() => NetworkLayer.Get().IsLoggedOn() && NetworkLayer.Get().GetNetwork().CanSetAchievementsAndStats()));
		PlayerMatch.Civ.OnAchievementEvent(AchievementEventType.SHARE_TECH_TO_MINOR_CIV);
		PlayerMatch.Civ.OnAchievementEvent(AchievementEventType.SHARE_TECH_TO_MINOR_CIV);
		Assert.True(Client.Get().GetAchievement(AchievementType.ACH_MID_SHARE_TECHS));
		Assert.False(Client.Get().GetAchievement(AchievementType.ACH_MID_250_CREDITS));
	}

	// A fleet attacked by an empire its owner has not met yet: no relationship's disposition to change.
	[Fact]
	public void FleetAttackedByAnEmpireNotYetMetIsReported()
	{
		var majors = PlayerMatch.Universe.MajorCivilizations.ToList();
		MajorCivilization attacker = majors.First(a => majors.Any(d => d != a && !d.HasRelationshipWith(a)));
		MajorCivilization defender = majors.First(d => d != attacker && !d.HasRelationshipWith(attacker));
		FleetCombatHelper.ReportAttack(attacker.fleets[0], defender.fleets[0], null);
	}

	// A minor civilization destroyed (as the loss of its last colony destroys it, in both universes) loses its planet's
	// colony in the player's universe too.
	[Fact]
	public void DestroyedMinorCivilizationLosesItsColony()
	{
		IndependentCivilization minor = PlayerMatch.Universe.IndependentCivilizations.Last();
		PlayerMatch.InBoth(u => u.GetCivilizationByID(minor.ID).Destroy(u.GetCivilizationByID(PlayerMatch.Civ.ID), Settlement.LostReason.Bombarded));
		Assert.Empty(minor.colonies);
		Assert.Null(minor.homePlanet.Settlement);
	}

	[Fact]
	public void AgentIsSentOnAMissionRecalledPutToSleepAndDismissed()
	{
		MajorCivilization civ = PlayerMatch.Civ, target = Contact().target;
		SpyAgent agent = Agent();
		PlayerMatch.Send(new ActionAssignMission(agent, new AvailableAssignment(target.ID, MissionType.Get("basic_intelligence"))), () => agent.GetAgentState() == SpyState.InTransit);
		Assert.True(PlayerMatch.RunUntil(() => { PlayerMatch.EndTurn(); return agent.GetLocationID() == target.ID && agent.CanReceiveOrders(); }, 60), "the agent did not reach " + target.Name);
		Assert.Equal("basic_intelligence", agent.GetCurrentMission().key);

		PlayerMatch.Send(new ActionRecallSpy(agent.ID), () => agent.GetAgentState() == SpyState.InTransit);
		Assert.True(PlayerMatch.RunUntil(() => { PlayerMatch.EndTurn(); return agent.GetLocationID() == civ.ID && agent.CanReceiveOrders(); }, 60), "the agent did not come home");
		PlayerMatch.Send(new ActionSleepAgent(agent.ID), () => agent.GetAgentState() == SpyState.Sleeping);

		PlayerMatch.Send(new ActionDismissSpy(civ.ID, agent.ID), () => !civ.GetSpyAgents().Contains(agent));
		Assert.DoesNotContain(((MajorCivilization)ServerCiv).GetSpyAgents(), a => a.ID == agent.ID);
	}

	// Researches the spy academy, builds it in the capital (bought) and waits for it.
	static void SpyCenter()
	{
		MajorCivilization civ = PlayerMatch.Civ;
		if (civ.GetSpyCenterLocation() != null)
			return;
		Research("technode_economics");
		Colony capital = civ.CapitalColony;
		PlayerMatch.Send(new QueueStructure(capital, SerializedData<ColonyStructureType>.Get("structure_spy_center")), () => capital.GetProductionQueueItems().Count > 0);
		Client.Send(new BuyProduction(capital));
		for (int turn = 0; turn < 5 && civ.GetSpyCenterLocation() == null; turn++)
			PlayerMatch.EndTurn();
		Assert.NotNull(civ.GetSpyCenterLocation());
	}

	// An agent of the player that takes orders, trained if there is none.
	static SpyAgent Agent()
	{
		MajorCivilization civ = PlayerMatch.Civ;
		SpyCenter();
		if (!civ.GetSpyAgents().Any() && !civ.IsTrainingAgent())
			PlayerMatch.Send(new ActionTrainSpy(civ.ID), () => civ.IsTrainingAgent());
		Assert.True(PlayerMatch.RunUntil(() => { SpyAgent ready = civ.GetSpyAgents().FirstOrDefault(); if (ready != null && ready.CanReceiveOrders()) return true; PlayerMatch.EndTurn(); return false; }, 60), "no agent");
		return civ.GetSpyAgents().First();
	}

	// An AI empire that has met the player and is willing to talk (the screen refuses while it is tired of the player);
	// returns the relationship of the player with it.
	static Relationship Contact()
	{
		Relationship rel = PlayerMatch.Meet();
		while (rel.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
			PlayerMatch.EndTurn();
		return rel;
	}

	// Chooses the research as the research screen does and ends turns until it is learned.
	static Technology Research(string key)
	{
		MajorCivilization civ = PlayerMatch.Civ;
		Technology tech = Technology.Get(key);
		if (civ.research.completedResearch.Contains(tech))
			return tech;
		PlayerMatch.FocusOnResearch();
		PlayerMatch.Send(new ActionResearch(tech, -1, civ.ID, false), () => civ.research.CurrentResearch == tech);
		for (int turn = 0; turn < 30 && !civ.research.completedResearch.Contains(tech); turn++)
			PlayerMatch.EndTurn();
		Assert.Contains(tech, civ.research.completedResearch);
		return tech;
	}

	// Actions run in the order they are sent: once a later one shows, the earlier ones have run.
	static void Settle()
	{
		Civilization.TaxationLevels level = PlayerMatch.Civ.taxation == Civilization.TaxationLevels.Thirty ? Civilization.TaxationLevels.Twenty : Civilization.TaxationLevels.Thirty;
		PlayerMatch.Send(new SetTaxationLevel(PlayerMatch.Civ.ID, level), () => PlayerMatch.Civ.taxation == level);
	}
}
