using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Notifications;
using Backend.Research;
using UnityEngine;
using Xunit;

// The news, the research screens and the audiences of one quick match, played through the screens in the order
// written.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class ResearchAndDiplomacyJobTests : IClassFixture<FrontEndMatch>, IDisposable
{
	// What the game logged as an error, with its trace, while the test ran.
	readonly List<string> logged = new List<string>();

	public ResearchAndDiplomacyJobTests()
	{
		Application.logMessageReceivedThreaded += OnLog;
	}

	public void Dispose()
	{
		Application.logMessageReceivedThreaded -= OnLog;
	}

	void OnLog(string message, string trace, LogType type)
	{
		if (type == LogType.Error || type == LogType.Exception)
			lock (logged) logged.Add(message + "\n" + trace);
	}

	// Errors logged on a path through one of the classes named.
	List<string> LoggedBy(params string[] classes)
	{
		lock (logged) return logged.Where(e => classes.Any(c => e.Contains("at " + c))).ToList();
	}

	static readonly string[] AudienceScreens = { "StageAudienceView", "SWFAudience", "UIStateAudience", "AudienceCharacterController", "SWFDiplomacy" };

	static readonly string[] ResearchScreens = { "StageResearchView", "SWFResearch", "UIStateResearch", "SWFTechTree", "MentatVisual" };

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static MajorCivilization ServerCiv { get { return (MajorCivilization)Server.GetUniverse().GetCivilizationByID(Civ.ID); } }

	[Fact]
	public void NewsAtTheFirstTurnIsShownAndClosed()
	{
		Assert.Equal(0, FrontEnd.Turn);
		ShowSubtitles(true);

		FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNextTurnClick(SWFEmpireBottomBar.TYPE_TURN);
		SWFGNN news = FrontEnd.Open<SWFGNN>(() => FrontEnd.Top is UIStateGNN);
		// the anchors read the first story, and its subtitle shows
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Calls(news, "UpdateSubtitles").Any(c => (string)c[0] == "GNN_INTRO")), "the news did not start");
		Assert.True(FrontEnd.RunUntil(() => GameStage.Ref.GetStage<StageGNNView>().GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.name == "SubtitlesText" && t.text != "")), "no subtitle");

		// the player presses escape
		FrontEnd.Top.OnEscape();
		FrontEnd.InGameAt(1);
		Assert.Empty(LoggedBy("StageGNNView", "GNN", "UIStateGNN", "SWFGNN", "GenericSubtitlePlayer", "UIGNNSubtitles"));
		// the option put back for the tests that follow
		UserSettings.GetSettings(UserSettings.Type.Interface).Set("ShowSubtitles", false);
	}

	[Fact]
	public void FirstContactAudienceOpensAndClosesAndTheTurnGoesOn()
	{
		PlayerMatch.Meet();
		// the AI's introduction: the screen offers only the goodbye
		SWFAudience audience = FrontEnd.Open<SWFAudience>(() => FrontEnd.Top is UIStateAudience);
		Assert.True(FrontEnd.RunUntil(() => audience.GetCurrentState() == SWFAudience.SWFAudienceState.EXIT), "the introduction did not play");

		Goodbye(audience);
		FrontEnd.EndTurn();
		Assert.Empty(LoggedBy(AudienceScreens));
	}

	[Fact]
	public void AudienceRequestedFromTheDiplomacyScreenIsAnswered()
	{
		Relationship rel = PlayerMatch.Meet();
		SWFAudience audience = Audience(rel);
		// the AI's greeting: the main panel, with negotiation and declarations
		Assert.True(FrontEnd.RunUntil(() => audience.GetCurrentState() == SWFAudience.SWFAudienceState.MAIN), "no greeting");
		Assert.Equal(rel.target, StageAudienceView.Instance.GetRelationship().target);
	}

	[Fact]
	public void ProposedGiftIsAcceptedAndPaid()
	{
		Relationship rel = PlayerMatch.Meet();
		SWFAudience audience = Table(rel);
		float credits = rel.owner.billionCredits, theirs = rel.target.billionCredits;
		audience.AddDealItem("DEAL_ITEM_CREDITS_EXCHANGE", Deal.ItemSide.Offer, 50);
		MessageAudienceFrontend answer = Propose(audience);
		Assert.True(answer.GetDealResponse());
		Assert.Equal(credits - 50, rel.owner.billionCredits);
		Assert.Equal(theirs + 50, rel.target.billionCredits);
		Assert.True(FrontEnd.RunUntil(() => audience.GetCurrentState() == SWFAudience.SWFAudienceState.MAIN), "not back on the main panel");
	}

	[Fact]
	public void DemandBeyondTheirMeansIsDeclinedAndNothingMoves()
	{
		Relationship rel = PlayerMatch.Meet();
		SWFAudience audience = Table(rel);
		float credits = rel.owner.billionCredits;
		int deals = rel.GetActiveDealItems().Count();
		audience.AddDealItem("DEAL_ITEM_CREDITS_EXCHANGE", Deal.ItemSide.Demand, (int)rel.target.billionCredits);
		MessageAudienceFrontend answer = Propose(audience);
		Assert.False(answer.GetDealResponse());
		Assert.Equal(credits, rel.owner.billionCredits);
		Assert.Equal(deals, rel.GetActiveDealItems().Count());
	}

	[Fact]
	public void FeedbackOnADraftDealIsGiven()
	{
		Relationship rel = PlayerMatch.Meet();
		SWFAudience audience = Table(rel);
		audience.AddDealItem("DEAL_ITEM_CREDITS_EXCHANGE", Deal.ItemSide.Offer, 10);
		Read();
		audience.OnRequestFeedback();
		// the table hides, and its animation ends
		audience.OnTradeTableHideEnd();
		Assert.True(FrontEnd.RunUntil(() => StageAudienceView.Instance.GetLastMessage().isDealFeedBack()), "no feedback");
		Assert.True(FrontEnd.RunUntil(() => audience.GetCurrentState() == SWFAudience.SWFAudienceState.NEGOCIATIONS), "not back at the table");
	}

	[Fact]
	public void PromiseGivenInADealIsBroken()
	{
		Relationship rel = PlayerMatch.Meet();
		SWFAudience audience = Table(rel);
		audience.AddDealItem("DEAL_ITEM_SETTLEMENT_WARNING", Deal.ItemSide.Offer);
		Assert.True(Propose(audience).GetDealResponse(), "the promise was refused");
		DealItem promise = rel.GetActiveDealItems<SettlementWarning>(rel.owner.ID).Single();
		Assert.Contains(promise, rel.GetBreakableDealsItems());

		// repealed on its panel, and confirmed on the popup
		Read();
		Assert.Contains(promise.GetDealItemName(), (string)FrontEnd.Calls(audience, "FillBreakTretiesButtons").Last()[0]);
		audience.OnBreakTreatiesClicked();
		audience.BreakTreaty(promise.GetDealItemName());
		SWFPopup confirm = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
		confirm.OnPopupButtonClicked("CONTINUE");
		Assert.True(FrontEnd.RunUntil(() => !rel.GetActiveDealItems<SettlementWarning>().Any()), "the promise was not broken");
		Assert.Empty(ServerCiv.GetRelationshipWith(rel.target).GetActiveDealItems<SettlementWarning>());

		Goodbye(audience);
		Assert.Empty(LoggedBy(AudienceScreens));
	}

	[Fact]
	public void ResearchChosenOnTheScreenIsLearnedAndShown()
	{
		ResearchComponent research = Civ.research;
		Technology physics = Technology.Get("technode_physics"), biology = Technology.Get("technode_biology"), goal = Technology.Get("technode_planetology");
		PlayerMatch.FocusOnResearch();
		ShowSubtitles(true);
		SWFResearchManagement screen = ResearchScreen();
		// every tech open to research is offered on the screen
		Assert.All(research.GetResearchableTechnologies(), t => Assert.Contains(t.key, (string)FrontEnd.Calls(screen, "FillResearchScreen").Last()[0]));
		StageResearchView stage = GameStage.Ref.GetStage<StageResearchView>();
		MentatVisual advisor = stage.Container.GetComponentInChildren<MentatVisual>();
		UnityEngine.UI.Text subtitle = stage.GetComponentsInChildren<UnityEngine.UI.Text>(true).Single(t => t.name == "SubtitlesText");
		// two techs open to research, one after the other (the advisor comments each choice, and its line's subtitle
		// shows as it speaks), then on the tech tree one that is not open yet: it is made the goal, and its requirement
		// is researched first
		foreach (Technology choice in new[] { physics, biology })
		{
			screen.OnTechInvestigate(choice.key);
			Assert.True(FrontEnd.RunUntil(() => research.CurrentResearch == choice), choice.key + " was not sent");
			Assert.StartsWith("MENTAT_START_RESEARCH_POSSITIVE_", advisor.GetCurrentResearchEventTextKey());
			Assert.True(FrontEnd.RunUntil(() => subtitle.text != "" && subtitle.text == Localization.Get().GetCurrentSubtitleLanguage().GetText(advisor.GetCurrentResearchEventTextKey())), "no subtitle");
			Assert.True(subtitle.gameObject.activeInHierarchy, "the subtitle is hidden");
		}
		screen.OnBtnViewTechTreeClicked();
		SWFTechTree tree = FrontEnd.Open<SWFTechTree>(() => FrontEnd.Top is UIStateTechTree);
		tree.OnTechInvestigate(goal.key);
		Assert.True(FrontEnd.RunUntil(() => research.FutureResearch == goal && research.CurrentResearch == biology), "the goal was not sent");
		tree.OnDoneClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
		// the option put back for the tests that follow
		ShowSubtitles(false);

		// a first-tier tech takes a handful of turns
		for (int turn = 0; turn < 8 && !research.completedResearch.Contains(biology); turn++)
			FrontEnd.EndTurn();
		Assert.Contains(biology, research.completedResearch);
		// the research-completed notice on the bottom bar opens the screen of the new tech
		StageGalaxyView galaxy = GameStage.Ref.GetStage<StageGalaxyView>();
		Notification done = null;
		Assert.True(FrontEnd.RunUntil(() => (done = galaxy.notifications.FirstOrDefault(n => n is NotificationResearchCompleted)) != null), "no research-completed notice");
		FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNotificationClicked(done.id, 0);
		SWFResearchComplete complete = FrontEnd.Open<SWFResearchComplete>(() => FrontEnd.Top is UIStateResearch);
		Assert.StartsWith(biology.Name, (string)FrontEnd.Calls(complete, "Fill").Last()[0]);
		complete.OnBackButton();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
		Assert.Equal(goal, research.CurrentResearch);

		// the learned tech chosen on the tech tree (opened from the research bar on the top bar) leaves the research under way
		FrontEnd.Screen<SWFEmpireTopBar>().OnResearchBarClick();
		tree = FrontEnd.Open<SWFTechTree>(() => FrontEnd.Top is UIStateTechTree);
		tree.OnTechInvestigate(biology.key);
		Assert.True(FrontEnd.RunUntil(() => research.FutureResearch == biology && ServerCiv.research.FutureResearch == biology), "the learned tech was not sent");
		tree.OnDoneClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
		Assert.Equal(goal, research.CurrentResearch);
		Assert.Equal(goal, ServerCiv.research.CurrentResearch);
		Assert.Empty(LoggedBy(ResearchScreens));
		Assert.Empty(LoggedBy("Backend.Research.ResearchComponent"));
	}

	[Fact]
	public void BranchChosenAheadIsSentWithTheResearch()
	{
		ResearchComponent research = Civ.research;
		Technology planetology = Technology.Get("technode_planetology");
		Assert.Equal(planetology, research.CurrentResearch);
		// a branch of the node under way chosen on the research screen, then the other on the tech tree
		SWFResearchManagement screen = ResearchScreen();
		screen.SelectBranch(planetology.key, 1);
		Assert.True(FrontEnd.RunUntil(() => research.GetSelectedBranch(planetology) == 1 && ServerCiv.research.GetSelectedBranch(planetology) == 1), "the research screen's branch was not sent");
		screen.OnBtnViewTechTreeClicked();
		SWFTechTree tree = FrontEnd.Open<SWFTechTree>(() => FrontEnd.Top is UIStateTechTree);
		tree.SelectBranch(planetology.key, 0);
		Assert.True(FrontEnd.RunUntil(() => research.GetSelectedBranch(planetology) == 0 && ServerCiv.research.GetSelectedBranch(planetology) == 0), "the tech tree's branch was not sent");
		// the node itself chosen: the branch is left to choose when it is learned
		tree.OnTechInvestigate(planetology.key);
		Assert.True(FrontEnd.RunUntil(() => research.GetSelectedBranch(planetology) == -1 && ServerCiv.research.GetSelectedBranch(planetology) == -1), "the branch was kept");
		tree.OnDoneClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
		Assert.Equal(planetology, research.CurrentResearch);
	}

	[Fact]
	public void BranchChosenOnTheScreenCompletesTheNode()
	{
		ResearchComponent research = Civ.research;
		Technology planetology = Technology.Get("technode_planetology");
		PlayerMatch.FocusOnResearch();
		if (research.CurrentResearch != planetology && research.FutureResearch != planetology)
		{
			// the node set as the goal on the tech tree
			ResearchScreen().OnBtnViewTechTreeClicked();
			SWFTechTree tree = FrontEnd.Open<SWFTechTree>(() => FrontEnd.Top is UIStateTechTree);
			tree.OnTechInvestigate(planetology.key);
			Assert.True(FrontEnd.RunUntil(() => research.FutureResearch == planetology || research.CurrentResearch == planetology));
			tree.OnDoneClicked();
		}
		// the single-player research cheat (Alt+E on the galaxy map) each turn, so the node is learned in a few turns; the
		// player takes the second branch on the branch screen, which the game may open as the node is learned, and reads
		// the screen of the completed node that follows (the front end answers the rest)
		int chosen = -1;
		bool shown = false;
		Action answer = () =>
		{
			UIStateResearch screens = FrontEnd.Top as UIStateResearch;
			SWFResearchSelectBranch branches = screens == null ? null : screens.GetSWF<SWFResearchSelectBranch>();
			SWFResearchComplete complete = screens == null ? null : screens.GetSWF<SWFResearchComplete>();
			if (chosen == -1 && branches != null && branches.GetRoot() != null && research.CurrentResearch == planetology)
			{
				chosen = research.GetAvailableBranches(planetology)[1];
				branches.SelectBranch(1);
			}
			else if (chosen != -1 && !shown && complete != null && complete.GetRoot() != null)
				shown = FrontEnd.Calls(complete, "Fill").Any(c => ((string)c[0]).StartsWith(planetology.Name));
			else
				FrontEnd.Answer();
		};
		for (int turn = 0; turn < 5 && chosen == -1 && (research.CurrentResearch != planetology || !research.FindTreeNode(planetology).IsComplete(PlayerMatch.Universe)); turn++)
		{
			Client.Send(new CheatResearch(Civ.ID));
			FrontEnd.EndTurn(answer);
		}
		// a race that learns every branch (its racial perk, which the quick match may give the player) has no choice to make
		if ((bool)Civ.GetRacialPerkValue("perk_tech_discover_all"))
		{
			Assert.True(FrontEnd.RunUntil(() => research.completedResearch.Contains(planetology)), "the node was not learned");
			return;
		}
		if (chosen == -1)
		{
			// learned, the node waits for the player's choice: the research button opens the branch screen
			Assert.DoesNotContain(planetology, research.completedResearch);
			FrontEnd.Screen<SWFEmpireTopBar>().OnResearchClick();
			FrontEnd.Open<SWFResearchSelectBranch>(() => FrontEnd.Top is UIStateResearch);
			Assert.True(FrontEnd.RunUntil(() => { answer(); return shown; }), "no screen of the completed node");
			Assert.True(FrontEnd.RunUntil(() => { answer(); return FrontEnd.InGame(); }));
		}
		Assert.True(shown, "no screen of the completed node");
		Assert.True(FrontEnd.RunUntil(() => research.completedResearch.Contains(planetology)), "the branch was not sent");
		Assert.Equal(chosen, research.GetSelectedBranch(planetology));
		Assert.Contains(TechApplication.Get("techapp_terraforming"), research.knownApplications);
		Assert.DoesNotContain(TechApplication.Get("techapp_gravity_generators"), research.knownApplications);
		Assert.Contains(planetology, ServerCiv.research.completedResearch);
		Assert.Equal(new[] { 0 }, research.GetAvailableBranches(planetology));
		// the goal reached is let go
		Assert.Null(research.FutureResearch);
		Assert.Empty(LoggedBy(ResearchScreens));
	}

	[Fact]
	public void BranchOfANodeNotUnderResearchIsRefused()
	{
		Technology future = Technology.Get("technode_future");
		Assert.NotEqual(future, Civ.research.CurrentResearch);
		int refused = Refusals();
		// no screen offers it: sent as the branch screen sends a choice, it is refused on the server and on the client
		Client.Send(new ActionSelectNodeBranch(future, 0, Civ.ID));
		Assert.True(FrontEnd.RunUntil(() => Refusals() == refused + 2), "the branch was not refused");
		Assert.DoesNotContain(future, Civ.research.completedResearch);
		Assert.False(Civ.research.branchesSelection.ContainsKey(future));
	}

	int Refusals()
	{
		lock (logged) return logged.Count(e => e.StartsWith("Can't select branch"));
	}

	// The audience with the AI, opened as the player asks for it on the diplomacy screen once the AI is willing to
	// talk (an audience it is tired of closed first).
	static SWFAudience Audience(Relationship rel)
	{
		bool tired = rel.GetInverseRelationship().IsOwnerFatiguedAgainstTarget();
		if (FrontEnd.Top is UIStateAudience && !tired)
			return FrontEnd.Screen<SWFAudience>();
		if (FrontEnd.Top is UIStateAudience)
			Goodbye(FrontEnd.Screen<SWFAudience>());
		while (rel.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
			FrontEnd.EndTurn();
		FrontEnd.Screen<SWFEmpireTopBar>().OnRacesClick();
		FrontEnd.Open<SWFDiplomacy>(() => FrontEnd.Top is UIStateDiplomacy).OnCivButtonClicked(rel.target.race.key);
		return FrontEnd.Open<SWFAudience>(() => FrontEnd.Top is UIStateAudience);
	}

	// The player reads what the AI says before the next click (the screen takes no click while it plays a message).
	static void Read()
	{
		float until = Time.time + 0.5f;
		FrontEnd.RunUntil(() => Time.time >= until);
	}

	// The audience's trade table (negotiation opened).
	static SWFAudience Table(Relationship rel)
	{
		SWFAudience audience = Audience(rel);
		if (audience.GetCurrentState() == SWFAudience.SWFAudienceState.NEGOCIATIONS)
			return audience;
		Read();
		audience.OnNegociationCliked();
		return audience;
	}

	// Goodbye (pressed again while the AI says farewell), and the diplomacy screen the audience was asked from closed.
	static void Goodbye(SWFAudience audience)
	{
		Assert.True(FrontEnd.RunUntil(() =>
		{
			Read();
			audience.OnBtnBackClicked();
			return !(FrontEnd.Top is UIStateAudience);
		}), "the audience did not close");
		if (FrontEnd.Top is UIStateDiplomacy)
			FrontEnd.Screen<SWFDiplomacy>().OnBtnBackClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame), "not back in the galaxy, on top: " + FrontEnd.Top);
	}

	// The deal on the table proposed (the table hides, and its animation ends), and the AI's answer.
	static MessageAudienceFrontend Propose(SWFAudience audience)
	{
		MessageAudienceFrontend before = StageAudienceView.Instance.GetLastMessage(), answer = null;
		Read();
		audience.OnAcceptClicked();
		audience.OnTradeTableHideEnd();
		Assert.True(FrontEnd.RunUntil(() => (answer = StageAudienceView.Instance.GetLastMessage()) != before && answer.IsDealResponse()), "no answer to the deal");
		return answer;
	}

	// The subtitles option switched in the in-game options.
	static void ShowSubtitles(bool show)
	{
		FrontEnd.Screen<SWFEmpireTopBar>().OnOptions(true);
		FrontEnd.Open<SWFInGameOptions>(() => FrontEnd.Top is UIStateInGameOptions).OnOptionClicked(3);
		SWFOptions options = FrontEnd.Open<SWFOptions>(() => FrontEnd.Top is UIStateOptions);
		options.OnShowSubtitleChanged(show);
		options.OnBackClicked();
		FrontEnd.Open<SWFInGameOptions>(() => FrontEnd.Top is UIStateInGameOptions).OnDoneClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
		Assert.Equal(show, UserSettings.GetSettings(UserSettings.Type.Interface).GetBool("ShowSubtitles", false));
	}

	// The research screen, opened from the top bar.
	static SWFResearchManagement ResearchScreen()
	{
		FrontEnd.Screen<SWFEmpireTopBar>().OnResearchClick();
		return FrontEnd.Open<SWFResearchManagement>(() => FrontEnd.Top is UIStateResearch);
	}
}
