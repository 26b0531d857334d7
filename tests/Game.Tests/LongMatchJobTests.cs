using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Leaders;
using Backend.Research;
using Backend.RandomEvents;
using Backend.Settlements;
using Xunit;

// A long single-player match as the player sets one up on the match setup screen: the human race and the fast game
// pace (leaders come sooner). The tests play it on in the order written, some 40 turns: scouts on auto-explore, a race
// ship and a ship pack queued, leaders hired and posted, a random event, the news ranking the empires.
public class LongMatch : FrontEnd
{
	public LongMatch()
	{
		Screen<SWFMainMenu>().onSinglePlayerClicked();
		Open<SWFSinglePlayer>(() => Top is UIStateSinglePlayer).onNewGameClicked();
		SWFRaceSelection races = Open<SWFRaceSelection>(() => Top is UIStateRaceSelection);
		races.OnRaceSelected("race_humans", string.Empty);
		races.OnNextClicked();
		SWFMatchSetup setup = GlideTo<SWFMatchSetup>(() => Top is UIStateMatchSetup);
		Assert.True(RunUntil(() => Client.GetLocalPlayer() != null && Client.GetLocalPlayer().raceKey == "race_humans" && Client.GetUniverse().GetPlayers().Count == Client.GetRecommendedPlayersForCurrentConfig()));
		setup.OnGameSpeedChanged("game_pace_fast");
		setup.OnBtnStartGameClicked();
		Open<SWFLoadingScreen>(() => Top is UIStateLoading && !VelnotoGame.IsLoading && Client.GetLocalPlayer().civilizationID != -1).OnKeyPressed();
		InGameAt(0);
	}
}

[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class LongMatchJobTests : IClassFixture<LongMatch>
{
	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static StageGalaxyView Galaxy { get { return GameStage.Ref.GetStage<StageGalaxyView>(); } }

	static void EndTurn()
	{
		FrontEnd.EndTurn(Answer);
	}

	// The player's answers, beside the front end's: the first leader offered is hired on its popup, later ones are held;
	// a leader's level-up raises the first bonus; the leaders screen posts the hired leaders without a post.
	static void Answer()
	{
		UIState top = FrontEnd.Top;
		SWFLeaderPopup leaderPopup = top is UIStateLeaderPopup ? FrontEnd.Screen<SWFLeaderPopup>() : null;
		if (leaderPopup != null && leaderPopup.popupType == SWFLeaderPopup.LeaderPopupType.NEW_LEADER && !Civ.leaders.Any(l => l.Hired))
			leaderPopup.OnHireButtonClicked();
		else if (leaderPopup != null && leaderPopup.popupType != SWFLeaderPopup.LeaderPopupType.NEW_LEADER)
			leaderPopup.OnAcceptButtonClicked(0);
		else if (top is UIStateLeaders)
			PostLeaders(FrontEnd.Screen<SWFLeaders>());
		else if (top.name == "LeaderColonySelection")
		{
			SWFLeaderColonySelectionPopup colonies = FrontEnd.Screen<SWFLeaderColonySelectionPopup>();
			colonies.OnLocationSelected(Civ.CapitalColony.ID);
			colonies.OnSelectLocationClicked();
			colonies.OnBtnBackClicked();
		}
		else if (top.name == "LeaderShipSelection")
		{
			SWFLeaderShipSelectionPopup ships = FrontEnd.Screen<SWFLeaderShipSelectionPopup>();
			Ship ship = Civ.fleets.SelectMany(f => f.Ships).First(sh => sh.CanLeaderBeAssigned(null));
			ships.OnFleetSelected(ship.GetFleet().ID);
			ships.OnShipSelected(ship.ID);
			ships.OnSelectShipClicked();
			ships.OnBtnBackClicked();
		}
		else
			FrontEnd.Answer();
	}

	// On the leaders screen: a hired leader without a post is selected and assigned (its colony or ship is picked in
	// the popup that opens); with none left, the screen is left.
	static void PostLeaders(SWFLeaders screen)
	{
		Leader unposted = Civ.leaders.FirstOrDefault(l => l.Hired && !l.HasPostAssigned && !posting.Contains(l));
		if (unposted == null)
		{
			screen.OnBtnBackClicked();
			return;
		}
		posting.Add(unposted);
		screen.OnLeaderSelected(unposted.ID);
		screen.OnAssignClicked();
	}

	static readonly List<Leader> posting = new List<Leader>();

	// The fleet selected on the map as the next-fleet button selects it, and its control panel.
	static SWFFleetControl Select(Fleet fleet)
	{
		SWFFleetControl control = FrontEnd.Screen<SWFFleetControl>();
		int shown = FrontEnd.Calls(control, "Initialize").Count;
		Galaxy.FocusCameraOnFleetAndSelect(fleet);
		Assert.True(FrontEnd.RunUntil(() => control.Visible && FrontEnd.Calls(control, "Initialize").Count > shown), "no fleet control");
		return control;
	}

	[Fact]
	public void ScoutsOnAutoExploreGoOnExploring()
	{
		Fleet home = Civ.fleets.Single(f => f.Ships.Any(s => s.blueprint.CanAutoExplore()));
		List<Ship> scouts = home.Ships.Where(s => s.blueprint.CanAutoExplore()).ToList();
		// the stars and planets explored (the stars beside home are known from the start; their planets are not)
		Func<int> explored = () => PlayerMatch.Universe.stars.Sum(s => (s.WasExploredBy(Civ) ? 1 : 0) + s.planets.Count(p => p.WasExploredBy(Civ)));
		int before = explored();
		// the home fleet's auto-explore button sends its scouts
		Select(home).OnMouseUpAutoExplore();
		// turn after turn, the scouts keep their order and fly on to the next star or planet
		for (int turn = 0; turn < 10 && explored() <= before + 1; turn++)
		{
			EndTurn();
			Assert.All(scouts, s => Assert.True((s.GetStatus() & FleetStatus.AutoExplore) != 0, "the scout stopped exploring"));
		}
		Assert.True(explored() > before + 1, "nothing explored");
	}

	[Fact]
	public void RaceShipAndAShipPackAreQueuedFromTheBuildPopup()
	{
		Colony capital = Civ.CapitalColony;
		ShipBlueprint transport = Civ.knownBlueprints.First(b => !b.IsObsolete() && b.hull.key == "hull_civil_transport");
		ShipBlueprint frigate = Civ.knownBlueprints.First(b => !b.IsObsolete() && b.hull.key == "hull_frigate");
		// the fast pace chosen in the match setup builds and researches for less
		ColonyStructureType structure = capital.GetAvailableStructures().First();
		Assert.True(structure.GetProductionCost(PlayerMatch.Universe) < structure.cost);
		Technology tech = Civ.research.availableTechnologies.First().technology;
		Assert.True(tech.GetCost(PlayerMatch.Universe) < tech.cost);
		// the empire screen's build button of the capital
		FrontEnd.Screen<SWFEmpireTopBar>().OnEmpireClick();
		try
		{
			SWFEmpireManagement empire = FrontEnd.Open<SWFEmpireManagement>(() => FrontEnd.Top is UIStateEmpireManagement);
			empire.OnColonyAddBuildingClicked(Civ.Colonies.IndexOf(capital));
			SWFBuildPopup build = FrontEnd.Open<SWFBuildPopup>(() => FrontEnd.Top is UIStateBuildPopup);
			Assert.True(FrontEnd.RunUntil(() => FrontEnd.Calls(build, "SetData").Count > 0), "the build popup is empty");
			// the civil transport is offered per race of the colony's citizens
			string raceShip = transport.ID + "_" + Civ.race.key;
			Assert.Contains(raceShip, (string)FrontEnd.Calls(build, "SetData").Last()[0]);
			build.OnBuildItem((int)SWFBuildPopup.BuildTypes.SHIP_RACE, raceShip);
			Assert.True(FrontEnd.RunUntil(() => capital.ProductionQueue.Any(q => q.Buildable is ShipRaceProductionItem)), "no race ship queued");
			Assert.Equal(Civ.race, ((ShipRaceProductionItem)capital.ProductionQueue.Single(q => q.Buildable is ShipRaceProductionItem).Buildable).Race);
			// a pack of two frigates, one item at twice the cost
			build.OnBuildItemBulk((int)SWFBuildPopup.BuildTypes.SHIP_PACK, frigate.ID.ToString(), 2);
			Assert.True(FrontEnd.RunUntil(() => capital.ProductionQueue.Any(q => q.Buildable is ShipMassProductionItem)), "no pack queued");
			IBuildable pack = capital.ProductionQueue.Single(q => q.Buildable is ShipMassProductionItem).Buildable;
			Assert.Equal(frigate.GetProductionCost(PlayerMatch.Universe) * 2, pack.GetProductionCost(PlayerMatch.Universe));
		}
		finally
		{
			// back to the map (the escape key on each screen)
			while (!(FrontEnd.Top is UIStateGalaxy))
				FrontEnd.Top.OnEscape();
		}
	}

	[Fact]
	public void LeadersAreHiredPostedToAColonyAndAShipAndTheirBonusApplies()
	{
		Func<Leader.PostType, Leader> hired = post => Civ.leaders.FirstOrDefault(l => l.Hired && l.PostTypeAllowed == post);
		// the leaders loyal to the player's race (a governor and a captain) are the next the match offers
		PlayerMatch.InBoth(u =>
		{
			var pool = (List<Leader>)typeof(Universe).GetField("leadersPool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(u);
			List<Leader> ordered = pool.OrderBy(l => l.Race.key == Civ.race.key && l.Disposition == Leader.DispositionType.Loyal ? 0 : 1).ToList();
			pool.Clear();
			pool.AddRange(ordered);
		});
		// the first leader offered is hired on its popup; a held one of the other post is hired on the leaders screen
		for (int turn = 0; turn < 70 && (hired(Leader.PostType.Colony) == null || hired(Leader.PostType.Ship) == null); turn++)
		{
			EndTurn();
			Leader held = Civ.leaders.FirstOrDefault(l => l.OnHold && hired(l.PostTypeAllowed) == null && Civ.billionCredits >= l.GetCost(Civ));
			if (held == null || !Civ.leaders.Any(l => l.Hired))
				continue;
			// with less money than the leader costs the screen's hire button is off; with enough, the hire pays the cost
			float credits = Civ.billionCredits, cost = held.GetCost(Civ);
			Assert.True(cost > 0, "the leader costs nothing");
			PlayerMatch.InBoth(u => u.GetCivilizationByID(Civ.ID).billionCredits = cost - 1);
			FrontEnd.Screen<SWFEmpireTopBar>().OnLeadersClick();
			SWFLeaders screen = FrontEnd.Open<SWFLeaders>(() => FrontEnd.Top is UIStateLeaders);
			Assert.True(FrontEnd.RunUntil(() => FrontEnd.Calls(screen, "FillLeaders").Count > 0), "no leaders shown");
			Assert.Contains("@TOOLTIP_LEADER_NOT_ENOUGH_MONEY@False@", (string)FrontEnd.Calls(screen, "FillLeaders").Last()[0]);
			PlayerMatch.InBoth(u => u.GetCivilizationByID(Civ.ID).billionCredits = credits);
			screen.OnLeaderSelected(held.ID);
			screen.OnHireClicked();
			Assert.True(FrontEnd.RunUntil(() => held.Hired), "not hired on the leaders screen");
			Assert.Equal(credits - cost, Civ.billionCredits);
			Assert.True(FrontEnd.RunUntil(() => { Answer(); return FrontEnd.InGame(); }), "the leaders screen stayed");
		}
		Leader governor = hired(Leader.PostType.Colony), captain = hired(Leader.PostType.Ship);
		Assert.True(governor != null && captain != null, "leaders: " + string.Join(", ", Civ.leaders.Select(l => l.PostTypeAllowed + (l.Hired ? " hired" : " held"))) + "; credits " + Civ.billionCredits);
		Assert.True(FrontEnd.RunUntil(() => governor.PostAssigned is Colony && captain.PostAssigned is Ship), "not posted");
		// at their posts after the journey, their bonuses apply
		for (int turn = 0; turn < 6 && (governor.IsTravelling || captain.IsTravelling); turn++)
			EndTurn();
		string colonyBonus = governor.AllBonuses.First(), shipBonus = captain.AllBonuses.First();
		Assert.True(((Colony)governor.PostAssigned).GetLeaderBonusValue(colonyBonus) > 0, "no colony bonus");
		Assert.True(FleetHelper.GetLeaderBonus(new List<Fleet> { ((Ship)captain.PostAssigned).GetFleet() }, shipBonus) > 0, "no ship bonus");
		// the governor's second bonus, a general one, raises the whole empire's research
		float research = governor.GetBonusValue(LeaderBonus.TYPE_RESEARCH);
		Assert.True(research > 0, "the governor has no general research bonus");
		Assert.Equal(Civ.CalculateFixedEmpireResearchPoints() * (1 + research / 100f), Civ.CalculateResearchPoints(), 3);

		// the leaders screen lists the governor's general bonus; the captain is recalled there, then dismissed
		// (confirmed)
		FrontEnd.Screen<SWFEmpireTopBar>().OnLeadersClick();
		SWFLeaders leaders = FrontEnd.Open<SWFLeaders>(() => FrontEnd.Top is UIStateLeaders);
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Calls(leaders, "FillLeaders").Count > 0), "no leaders shown");
		Assert.Contains(string.Format(LeaderBonus.Get(LeaderBonus.TYPE_RESEARCH).Desc, research), (string)FrontEnd.Calls(leaders, "FillLeaders").Last()[0]);
		leaders.OnLeaderSelected(captain.ID);
		// the posted captain's recall button, on, with its icon and name
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Calls(leaders, "FillLeaders").Any(c => ((string)c[0]).Contains("OnRecallClicked@leader_action_recall@Recall@True@"))), "no recall button");
		leaders.OnRecallClicked();
		Assert.True(FrontEnd.RunUntil(() => !captain.HasPostAssigned), "not recalled");
		leaders.OnDismissClicked();
		FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup).OnPopupButtonClicked("Yes");
		Assert.True(FrontEnd.RunUntil(() => !Civ.leaders.Contains(captain)), "not dismissed");
		Assert.False(captain.Hired);
		leaders.OnBtnBackClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
	}

	[Fact]
	public void RandomEventFires()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		// events come from turn 30 on, more likely each turn without one (the client keeps the history of those fired)
		int fired = RandomEvent.pastEvents.Count;
		for (int turn = 0; turn < 60 && RandomEvent.pastEvents.Count == fired; turn++)
			EndTurn();
		Assert.True(RandomEvent.pastEvents.Count > fired, "no random event");
		Assert.True(FrontEnd.Turn >= RandomEvent.fromTurn);
		Assert.Equal(PlayerMatch.Universe.nextAvailableEventTurn, Server.GetUniverse().nextAvailableEventTurn);

		// the next event drawn at once and for the player's empire alone (the galaxy's wait for the next event is over
		// and the other empires' is not): the turn's news reads the story of an event of the other classes than the
		// donation, the breakthrough and the industrial accident
		string[] first = { "DonationEvent", "RandomBreakthroughEvent", "IndustrialAccidenEvent" };
		List<string> stories = Stories(RandomEvent.GetAllEvents().Where(e => !first.Contains(e.typeName.Split('.').Last())));
		for (int turn = 0; turn < 12 && !read.Overlaps(stories); turn++)
		{
			PlayerMatch.InBoth(u =>
			{
				u.currentEventChance = 100;
				u.nextAvailableEventTurn = u.turn;
				foreach (MajorCivilization civ in u.MajorCivilizations)
					civ.nextPossibleRandomEventTurn = civ.ID == Civ.ID ? u.turn : int.MaxValue;
			});
			FrontEnd.EndTurn(AnswerNews);
		}
		Assert.True(read.Overlaps(stories), "the news read: " + string.Join(", ", read) + "; events: " + string.Join(", ", RandomEvent.pastEvents.Skip(fired)));
		Assert.True(FrontEnd.Errors.Count == 0, string.Join("\n", FrontEnd.Errors));
	}

	[Fact]
	public void RankingOfTheEmpiresAirsOnItsTurn()
	{
		// the next turn the news ranks the empires on (a ranking of the council's votes waits for a vote)
		GNNRankings schedule = GNNRankings.Get("gnn_rankings");
		Func<int, IEnumerable<string>> rankings = t => (schedule.GetRankingTypeByTurn(t) ?? new string[0]).Where(r => r != "GNN_INTRO" && r != "DIPLOMATIC_AFFINITY");
		int airs = Enumerable.Range(FrontEnd.Turn + 1, 500).First(t => rankings(t).Any());
		while (FrontEnd.Turn < airs - 1)
			EndTurn();
		// that turn's news plays until the ranking is on the screen, and the player presses escape (the news screen's
		// movie serves one show after another: the rankings it showed before are left out)
		SWFGNN before = FrontEnd.Screen<SWFGNN>();
		int shown = before == null || before.GetRoot() == null ? 0 : FrontEnd.Calls(before, "SetRankingData").Count;
		string ranked = null;
		Action answer = () =>
		{
			SWFGNN news = FrontEnd.Top is UIStateGNN ? ((UIStateGNN)FrontEnd.Top).GNN : null;
			if (news == null)
				Answer();
			else if (news.GetRoot() != null && FrontEnd.Calls(news, "SetRankingData").Count > (news == before ? shown : 0))
			{
				ranked = (string)FrontEnd.Calls(news, "SetRankingData").Last()[0];
				FrontEnd.Top.OnEscape();
			}
		};
		FrontEnd.EndTurn(answer);
		Assert.True(FrontEnd.RunUntil(() => { answer(); return ranked != null && FrontEnd.InGame(); }, 60), "no ranking on the news, on top: " + FrontEnd.Top);
		Assert.Contains(Localization.Get().GetText("GNN_RANKINGS_" + rankings(airs).First() + "_TITLE"), ranked);
		// the empires ranked, three at most
		List<MajorCivilization> live = PlayerMatch.Universe.LiveMajorCivs.ToList();
		Assert.Equal(Math.Min(3, live.Count), live.Count(c => ranked.Contains(c.race.Name)));
		lock (FrontEnd.Errors) Assert.DoesNotContain(FrontEnd.Errors, e => e.Contains("GNN"));
	}

	// The text keys of the events' news stories.
	static List<string> Stories(IEnumerable<RandomEvent> events)
	{
		return events.SelectMany(e => GNNEvent.Get(e.gnnEvent).GetEventTypesArray()).SelectMany(t => t.steps).Select(s => s.textKey).ToList();
	}

	// The news, watched until the anchors have read the story of a random event (or for 30 seconds), then closed.
	static void AnswerNews()
	{
		UIState top = FrontEnd.Top;
		SWFGNN news = top is UIStateGNN ? FrontEnd.Screen<SWFGNN>() : null;
		if (news != null && news.GetRoot() != null)
		{
			List<string> subtitles = FrontEnd.Calls(news, "UpdateSubtitles").Select(c => (string)c[0]).ToList();
			if (top != watched)
			{
				watched = top;
				shown = subtitles.Count;
				watching.Restart();
			}
			read.UnionWith(subtitles.Skip(shown));
			if (!subtitles.Skip(shown).Intersect(Stories(RandomEvent.GetAllEvents())).Any() && watching.Elapsed.TotalSeconds < 30)
				return;
		}
		Answer();
	}

	static readonly HashSet<string> read = new HashSet<string>();
	static UIState watched;
	static int shown;
	static readonly System.Diagnostics.Stopwatch watching = new System.Diagnostics.Stopwatch();
}
