using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Espionage;
using Backend.Leaders;
using Backend.Fleets;
using Backend.Research;
using Backend.Settlements;
using Xunit;

public class EmpireAndDiplomacyJobTests : IClassFixture<PlayerMatch>, IDisposable
{
	readonly List<Message> audience = new List<Message>();
	readonly Observer observer;

	public EmpireAndDiplomacyJobTests()
	{
		observer = new Observer(audience);
		Client.Get().RegisterMessageObserver<MessageAudienceResponse>(observer);
		Client.Get().RegisterMessageObserver<MessageAudienceFrontend>(observer);
	}

	public void Dispose()
	{
		Client.Get().UnregisterMessageObserver<MessageAudienceResponse>(observer);
		Client.Get().UnregisterMessageObserver<MessageAudienceFrontend>(observer);
	}

	static Civilization ServerCiv { get { return Server.GetUniverse().GetCivilizationByID(PlayerMatch.Civ.ID); } }

	[Fact]
	public void ResearchChosenOnTheScreenIsLearnedOverTurns()
	{
		MajorCivilization civ = PlayerMatch.Civ;
		ResearchComponent research = civ.research;
		PlayerMatch.FocusOnResearch();
		// a tech that is not open yet: the screen makes it the goal, and its requirement is researched first
		Technology goal = Technology.Get("technode_fusion_physics");
		PlayerMatch.Send(new ActionResearch(goal, -1, civ.ID, false), () => research.FutureResearch == goal);
		Assert.Equal(Technology.Get("technode_physics"), research.CurrentResearch);
		for (int turn = 0; turn < 60 && !research.completedResearch.Contains(goal); turn++)
			PlayerMatch.EndTurn();
		Assert.Contains(goal, ((MajorCivilization)ServerCiv).research.completedResearch);

		// the goal reached is let go
		PlayerMatch.EndTurn();
		Assert.Null(research.FutureResearch);
		Assert.DoesNotContain(PlayerMatch.Errors, e => e.Contains("as active research"));
	}

	[Fact]
	public void SavedDesignsAreAddedEditedAndScrapped()
	{
		MajorCivilization civ = PlayerMatch.Civ;
		ShipBlueprint design = civ.shipBuilder.defaultBlueprints.First(b => b.CanAttack()).Clone(false);
		design.name = "Lancer";
		PlayerMatch.Send(new ActionBlueprintEditor(civ, design.GetData(), ActionBlueprintEditor.EditorAction.Build), () => civ.knownBlueprints.Any(b => b.name == "Lancer"));
		ShipBlueprint saved = civ.knownBlueprints.Single(b => b.name == "Lancer");
		Assert.Equal(design.hull, saved.hull);

		ShipBlueprint edit = saved.Clone(false);
		edit.name = "Lancer II";
		PlayerMatch.Send(new ActionBlueprintEditor(civ, edit.GetData(), ActionBlueprintEditor.EditorAction.Upgrade), () => saved.IsObsolete());
		ShipBlueprint edited = civ.knownBlueprints.Single(b => b.name == "Lancer II");
		Assert.Equal(saved, edited.blueprintToUpgrade);

		PlayerMatch.Send(new ActionScrapBlueprint(civ, edited.ID), () => edited.IsObsolete());
		Assert.DoesNotContain(civ.knownBlueprints, b => !b.IsObsolete() && b.name.StartsWith("Lancer"));
	}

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
	public void AudienceRequestedFromTheDiplomacyScreenIsAnswered()
	{
		Relationship rel = Contact();
		rel.owner.SendP2P(rel.target, new ActionRequestAudience(rel.GetInverseRelationship()));
		Assert.True(PlayerMatch.RunUntil(() => Heard<MessageAudienceResponse>() != null), "no answer to the audience request");
	}

	[Fact]
	public void ProposedGiftIsAcceptedAndPaid()
	{
		Relationship rel = Contact();
		float credits = rel.owner.billionCredits, theirs = rel.target.billionCredits;
		MessageAudienceFrontend answer = Propose(rel, Deal.ItemSide.Offer, new CreditsPayment(50));
		Assert.True(answer.GetDealResponse());
		Assert.Equal(credits - 50, rel.owner.billionCredits);
		Assert.Equal(theirs + 50, rel.target.billionCredits);
	}

	[Fact]
	public void DemandBeyondTheirMeansIsDeclinedAndNothingMoves()
	{
		Relationship rel = Contact();
		float credits = rel.owner.billionCredits;
		MessageAudienceFrontend answer = Propose(rel, Deal.ItemSide.Demand, new CreditsPayment((int)rel.target.billionCredits));
		Assert.False(answer.GetDealResponse());
		Assert.Equal(credits, rel.owner.billionCredits);
		Assert.Empty(rel.GetActiveDealItems());
	}

	[Fact]
	public void FeedbackOnADraftDealIsGiven()
	{
		Relationship rel = Contact();
		Deal deal = new Deal(rel.owner, rel.target);
		deal.TryToAddItem(rel, new CreditsPayment(10), Deal.ItemSide.Offer);
		rel.owner.SendP2P(rel.target, new ActionRequestFeedback(rel.GetInverseRelationship(), deal.GetOffer(), deal.GetDemand(), rel.owner.ID, rel.target.ID));
		Assert.True(PlayerMatch.RunUntil(() => Heard<MessageAudienceFrontend>(m => m.isDealFeedBack()) != null), "no feedback");
	}

	[Fact]
	public void PromiseGivenInADealIsBroken()
	{
		Relationship rel = Contact();
		Assert.True(Propose(rel, Deal.ItemSide.Offer, new SettlementWarning()).GetDealResponse(), "the promise was refused");
		DealItem promise = rel.GetActiveDealItems<SettlementWarning>(rel.owner.ID).Single();
		Assert.Contains(promise, rel.GetBreakableDealsItems());

		PlayerMatch.Send(new ActionBreakPact(rel, typeof(SettlementWarning), rel.owner.ID, promise.GetDealParentID()), () => !rel.GetActiveDealItems<SettlementWarning>().Any());
		Assert.Empty(((MajorCivilization)ServerCiv).GetRelationshipWith(rel.target).GetActiveDealItems<SettlementWarning>());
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

	[Fact]
	public void LeaderIsHiredPostedRecalledAndDismissed()
	{
		MajorCivilization civ = PlayerMatch.Civ;
		for (int turn = 0; turn < 40 && civ.contactedLeaders.Count == 0; turn++)
			PlayerMatch.EndTurn();
		Leader leader = civ.contactedLeaders.First();
		float credits = civ.billionCredits, cost = leader.GetCost(civ);
		PlayerMatch.Send(new ActionLeaderBase(civ, leader, ActionType.LeaderHire), () => leader.Hired);
		Assert.Contains(leader, civ.leaders);
		Assert.Equal(credits - cost, civ.billionCredits);

		Leader.IAssignment post = leader.PostTypeAllowed == Leader.PostType.Colony ? (Leader.IAssignment)civ.CapitalColony : civ.fleets[0].Ships[0];
		PlayerMatch.Send(new ActionLeaderAssign(civ, leader, post), () => leader.HasPostAssigned);
		Assert.Equal(post, leader.PostAssigned);
		PlayerMatch.Send(new ActionLeaderAssign(civ, leader, (Leader.IAssignment)null), () => !leader.HasPostAssigned);

		PlayerMatch.Send(new ActionLeaderBase(civ, leader, ActionType.LeaderDismiss), () => !civ.leaders.Contains(leader));
		Assert.False(leader.Hired);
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

	// Proposes the item on the negotiation table as the audience screen does and waits for the answer.
	MessageAudienceFrontend Propose(Relationship rel, Deal.ItemSide side, DealItem item)
	{
		Deal deal = new Deal(rel.owner, rel.target);
		Assert.True(deal.TryToAddItem(rel, item, side), item + " cannot be put on the table");
		lock (audience) audience.Clear();
		rel.owner.SendP2P(rel.target, new ActionProposeDeal(rel.GetInverseRelationship(), Relationship.DealProposalType.GENERIC, deal.GetOffer(), deal.GetDemand()));
		MessageAudienceFrontend answer = null;
		Assert.True(PlayerMatch.RunUntil(() => (answer = Heard<MessageAudienceFrontend>(m => m.IsDealResponse())) != null), "no answer to the deal");
		return answer;
	}

	T Heard<T>(Func<T, bool> match = null) where T : Message
	{
		lock (audience) return audience.OfType<T>().FirstOrDefault(m => match == null || match(m));
	}

	class Observer : IMessageReceiver
	{
		readonly List<Message> heard;
		public Observer(List<Message> heard) { this.heard = heard; }
		public void OnMessage(Message message) { lock (heard) heard.Add(message); }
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
