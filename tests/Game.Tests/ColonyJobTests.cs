using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Backend.Settlements;
using Xunit;

// The home colony managed through its planet screen, the build popup and the empire screen, on one quick match.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class ColonyJobTests : IClassFixture<FrontEndMatch>
{
	// each test checks the errors logged on its own path
	public ColonyJobTests() { lock (FrontEnd.Errors) FrontEnd.Errors.Clear(); }

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static Colony Home { get { return Civ.homePlanet.Colony; } }

	// the home colony's citizens at the start, and the turns its planet screen told to the next
	static int citizens, eta;

	static void Until(Func<bool> done, string what)
	{
		Assert.True(FrontEnd.RunUntil(done), what);
	}

	// The home colony's planet screen, opened from the map as a click on the planet opens it.
	static SWFPlanet PlanetScreen()
	{
		Galaxy();
		Enter(Civ.homePlanet);
		return FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet);
	}

	// A click on the planet, clicked again as a player does while the map does not go to it (the camera's glide to
	// it may be cut short by another move of the camera).
	static void Enter(Planet planet)
	{
		for (int click = 0; click < 3 && !(FrontEnd.Top is UIStatePlanet); click++)
		{
			GameStage.Ref.GetStage<StageGalaxyView>().ChangeToPlanetView(planet.ID);
			FrontEnd.RunUntil(() => FrontEnd.Top is UIStatePlanet, 10);
		}
	}

	static SWFBuildPopup BuildPopup(SWFPlanet planet)
	{
		planet.OpenBuildPopup();
		SWFBuildPopup popup = FrontEnd.Open<SWFBuildPopup>(() => ((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen());
		return popup;
	}

	// The title of the popup on top (its movie gets its Flash root a frame after it is made).
	static string PopupTitle()
	{
		SWFPopup popup = FrontEnd.Screen<SWFPopup>();
		Until(() => popup.GetRoot() != null, "no popup");
		return (string)FrontEnd.Calls(popup, "SetData").Last()[0];
	}

	// the planet screen's clear button (shown while something is queued)
	static void ClearQueue(SWFPlanet planet)
	{
		if (Home.ProductionQueue.Length > 0)
			planet.OnClearQueue();
		Until(() => Home.ProductionQueue.Length == 0, "the queue was not cleared");
	}

	static void Back()
	{
		Until(() => { if (!(FrontEnd.Top is UIStateGalaxy)) FrontEnd.Top.OnEscape(); return FrontEnd.Top is UIStateGalaxy; }, "the screens do not close");
	}

	// The galaxy map, the player's turn (a failed test may leave its screen open).
	static void Galaxy()
	{
		Back();
		FrontEnd.InGameAt(FrontEnd.Turn);
	}

	[Fact]
	public void IdleColonyNotificationOpensThePlanetScreenThatManagesTheColony()
	{
		FrontEnd.InGameAt(0);
		ProductionGrid grid = Civ.homePlanet.productionGrid;
		Func<ProductionSquare.SquareType, int> count = grid.GetCitizenCount;
		Notification idle = GameStage.Ref.GetStage<StageGalaxyView>().TurnNotifications.OfType<NotificationColonyIsIdle>().First(n => n.context.obj == Home);
		FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNotificationClicked(idle.id, 0);
		SWFPlanet planet = FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet);
		Assert.Equal(Civ.homePlanet, ((UIStatePlanet)FrontEnd.Top).currentPlanet);
		// a citizen on its race's home planet, whose gravity is the race's, makes its tile's output: the citizen's tooltip
		// shows no gravity effect (the gravity bonus is 0, the multiplier 1)
		ProductionSquare worked = grid.SquareListContainer.Values.SelectMany(tiles => tiles).First(tile => tile.Occupant != null);
		SWFTooltip tooltip = FrontEnd.Screen<SWFTooltip>();
		int tooltips = FrontEnd.Calls(tooltip, "ShowTooltip").Count;
		planet.OnShowTooltipCallback("ID_CITIZEN_OUTPUT", (int)worked.type + "^" + worked.index);
		Until(() => FrontEnd.Calls(tooltip, "ShowTooltip").Count > tooltips, "no citizen tooltip");
		Assert.DoesNotContain(StringEnrichment.Get().GetLoc("FE_GRAVITY_EFFECT"), (string)FrontEnd.Calls(tooltip, "ShowTooltip").Last()[0]);
		planet.OnHideTooltip();
		// under its default focus the screen tells the turns to the next citizen: a few, not hundreds
		citizens = Home.Population;
		eta = int.Parse(((string)FrontEnd.Calls(planet, "UpdateColonyProductionValues").Last()[0]).Split('|')[4]);
		Assert.InRange(eta, 1, 15);
		// at the default tax no citizen strikes: every citizen on the grid works its tile
		Assert.All(grid.SquareListContainer.Values.SelectMany(tiles => tiles).Where(tile => tile.Occupant != null), tile => Assert.True(tile.IsActiveWorker));

		// the research focus, then a researcher dragged onto industry
		int researchers = count(ProductionSquare.SquareType.Research);
		planet.OnColonyFocusChanged((int)Colony.FocusType.Research);
		Until(() => count(ProductionSquare.SquareType.Research) > researchers, "the focus moved no citizen");
		researchers = count(ProductionSquare.SquareType.Research);
		int workers = count(ProductionSquare.SquareType.Industry);
		planet.OnRemoveWorkerFrom((int)Colony.WorkType.Researcher, researchers - 1, false);
		planet.OnMoveWorkerTo((int)Colony.WorkType.Researcher, (int)Colony.WorkType.Worker);
		Until(() => count(ProductionSquare.SquareType.Industry) == workers + 1, "the worker did not move");
		Assert.Equal(researchers - 1, count(ProductionSquare.SquareType.Research));
		Assert.Equal(Colony.FocusType.Manual, Home.Focus);

		// the system renamed from the planet's name bar
		FrontEnd.Screen<SWFPlanetBasis>().RenameSystem();
		SWFPopupRenameSystem rename = FrontEnd.Open<SWFPopupRenameSystem>(() => FrontEnd.Top is GenericUIState);
		rename.OnInputChanged("Nova Prime");
		rename.OnOKClicked();
		Until(() => Civ.homeStar.Name == "Nova Prime", "the system kept its name");
		Assert.StartsWith("Nova Prime ", Civ.homePlanet.Name);
		Assert.IsType<UIStatePlanet>(FrontEnd.Top);
		// the default focus again, for the growth the screen told
		planet.OnColonyFocusChanged((int)Colony.FocusType.Balanced);
		Until(() => Home.Focus == Colony.FocusType.Balanced, "the focus did not change");
		Back();
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void StarvingNotificationOpensThePlanetScreenOfTheColony()
	{
		Galaxy();
		// the warning the colony's growth gives its owner as its food runs out (Colony.UpdateGrowth), given as it gives it
		Notification starving = new NotificationScripted(NotificationType.Get("notification_starving"), Civ.homePlanet, new[] { Civ.homePlanet.Name });
		Civ.AppendNotification(starving);
		Until(() => GameStage.Ref.GetStage<StageGalaxyView>().TurnNotifications.Contains(starving), "not on the bottom bar");
		FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNotificationClicked(starving.id, 0);
		FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet);
		Assert.Equal(Civ.homePlanet, ((UIStatePlanet)FrontEnd.Top).currentPlanet);
		Back();
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void BuildPopupQueuesAndThePlanetScreenReordersCancelsBuysAndBuilds()
	{
		SWFPlanet planet = PlanetScreen();
		ClearQueue(planet);
		SWFBuildPopup popup = BuildPopup(planet);
		ColonyStructureType structure = Home.GetAvailableStructures().OrderBy(s => s.GetProductionCost(PlayerMatch.Universe)).First();
		ShipBlueprint scout = Civ.knownBlueprints.First(b => b.hull.key == "hull_scout");
		string listed = (string)FrontEnd.Calls(popup, "SetData").Last()[0];
		Assert.Contains(structure.key + "^", listed);
		Assert.Contains(scout.ID + "^", listed);

		popup.OnBuildItem((int)SWFBuildPopup.BuildTypes.STRUCTURE, structure.key);
		popup.OnBuildItem((int)SWFBuildPopup.BuildTypes.SHIP, scout.ID.ToString());
		popup.OnBuildItem((int)SWFBuildPopup.BuildTypes.PROJECT, "colonyproject_trade_goods");
		Until(() => Home.ProductionQueue.Length == 3, "not queued");
		FrontEnd.Top.OnEscape();
		Assert.False(((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen());

		// the scout dragged to the front, the last item repeated, the structure taken off
		planet.MoveItemOnQueue(1, 0);
		Until(() => Home.ProductionQueue[0].Buildable == scout, "not reordered");
		planet.SetRepeatProduction("colonyproject_trade_goods", true);
		Until(() => Home.ProductionQueue[2].repeat, "not repeated");
		planet.OnItemCanceled(structure.key, 1);
		Until(() => Home.ProductionQueue.Length == 2, "not cancelled");

		float credits = Civ.billionCredits, price = Home.GetBuyingPrice(scout);
		int ships = Civ.fleets.Sum(f => f.Ships.Count);
		planet.OnItemBought();
		Until(() => Home.ProductionQueue[0].queueItem.IsBought, "not bought");
		Assert.Equal(credits - price, Civ.billionCredits);
		Back();
		FrontEnd.EndTurn();
		Assert.Equal(ships + 1, Civ.fleets.Sum(f => f.Ships.Count));
		Assert.NotEqual(scout, Home.ProductionQueue[0].Buildable);
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void ItemAlreadyQueuedOrTooDearToBuyIsRefused()
	{
		SWFPlanet planet = PlanetScreen();
		ClearQueue(planet);
		ColonyStructureType dearest = Home.GetAvailableStructures().OrderByDescending(s => s.GetProductionCost(PlayerMatch.Universe)).First();
		Assert.True(Home.GetBuyingPrice(dearest) > Civ.billionCredits);
		SWFBuildPopup popup = BuildPopup(planet);
		popup.OnBuildItem((int)SWFBuildPopup.BuildTypes.STRUCTURE, dearest.key);
		Until(() => Home.ProductionQueue.Length == 1, "not queued");
		popup.OnBuildItem((int)SWFBuildPopup.BuildTypes.STRUCTURE, dearest.key);
		FrontEnd.Top.OnEscape();
		float credits = Civ.billionCredits;
		planet.OnItemBought();
		// the planet screen's auto-cleanup switch, sent after the refused orders: once it shows, they have run
		planet.OnSetAutoCleanup(true);
		Until(() => Home.isAutoCleanup, "no auto-cleanup");
		Assert.Single(Home.ProductionQueue);
		Assert.False(Home.ProductionQueue[0].queueItem.IsBought);
		Assert.Equal(credits, Civ.billionCredits);

		// a structure scrapped from the screen pays its scrap value
		ColonyStructureType barracks = Home.structures.First(s => s.key == "structure_marine_barracks");
		float value = Home.GetScrapValue(barracks);
		planet.OnBuildingScrapped(barracks.key);
		Until(() => !Home.structures.Contains(barracks), "not scrapped");
		Assert.Equal(credits + value, Civ.billionCredits);
		ClearQueue(planet);
		Back();
	}

	// back under the default focus, the home colony has its next citizen by the turn its planet screen told at the start
	// (the turns come after the tests above, as their income would buy what those find too dear)
	[Fact]
	public void HomeColonyGrowsInTheTurnsItsPlanetScreenTold()
	{
		Galaxy();
		while (FrontEnd.Turn < Math.Min(eta, 15))
			FrontEnd.EndTurn();
		Assert.Equal(citizens + 1, Home.Population);
	}

	[Fact]
	public void EmpireScreenSetsTheTaxTheFocusAndTheAutoBuild()
	{
		Galaxy();
		FrontEnd.Screen<SWFEmpireTopBar>().OnEmpireClick();
		SWFEmpireManagement empire = FrontEnd.Open<SWFEmpireManagement>(() => FrontEnd.Top is UIStateEmpireManagement);
		Civilization.TaxationLevels level = Civ.taxation == Civilization.TaxationLevels.Fifty ? Civilization.TaxationLevels.Ten : Civilization.TaxationLevels.Fifty;
		empire.onTaxChanged((int)level);
		Until(() => Civ.taxation == level, "the tax did not change");

		empire.OnEmpireFocusChanged((int)Colony.FocusType.Food);
		Until(() => Civ.empireFocus == Colony.FocusType.Food, "no food focus");
		float research = Civ.CalculateResearchPoints();
		empire.OnEmpireFocusChanged((int)Colony.FocusType.Research);
		Until(() => Civ.empireFocus == Colony.FocusType.Research, "no research focus");
		Assert.All(Civ.colonies, c => Assert.Equal(Colony.FocusType.Research, c.Focus));
		Assert.True(Civ.CalculateResearchPoints() > research);

		// the first auto-build choice after the default, with auto-build on: its first item the colony can build is queued
		AutoBuildQueue industry = SerializedData<AutoBuildQueue>.ToArray()[0];
		Assert.Contains("1^" + industry.name, (string)FrontEnd.Calls(empire, "SetColonyBuildOptions").Last()[0]);
		int index = Civ.Colonies.IndexOf(Home);
		string first = industry.items.First(item => Home.GetAvailableBuildables().Any(b => b.GetIdentifierAsString() == item));
		empire.OnColonyBuildKeyChanged(index, 1);
		empire.OnAutoBuildClicked(index, true);
		Until(() => Home.buildKey == 1 && Home.Autobuild && Home.ProductionQueue.Length > 0, "nothing auto-built");
		Assert.Equal(first, Home.ProductionQueue[0].Buildable.GetIdentifierAsString());
		Back();
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void InvestPopupTradesSharesWithinTheCreditsAndTheHolding()
	{
		Galaxy();
		FrontEnd.Screen<SWFEmpireTopBar>().OnEmpireClick();
		FrontEnd.Open<SWFEmpireManagement>(() => FrontEnd.Top is UIStateEmpireManagement).Invest();
		SWFInvestPopup invest = FrontEnd.Open<SWFInvestPopup>(() => FrontEnd.Top is GenericUIState);
		InterstellarStockExchange ise = PlayerMatch.Universe.interstellarStockExchanges[Civ.ID];
		int shares = ise.gmfShares, buy = ise.GetBuyPrice(), sell = ise.GetSellPrice();
		float credits = Civ.billionCredits;
		Assert.True(buy * 2 <= credits, "too few credits to buy");

		invest.OnBuyClicked("2");
		Until(() => ise.gmfShares == shares + 2, "no shares bought");
		Assert.Equal(credits - 2 * buy, Civ.billionCredits);
		invest.OnSellClicked("1");
		Until(() => ise.gmfShares == shares + 1, "no share sold");
		Assert.Equal(credits - 2 * buy + sell, Civ.billionCredits);

		// more than the credits pay for, more than are held: the popup says so and nothing is traded
		credits = Civ.billionCredits;
		invest.OnBuyClicked(((int)(credits / ise.GetBuyPrice()) + 1).ToString());
		Assert.Equal("BUY_SHARES_NO_FUNDS_TITLE", PopupTitle());
		invest.OnSellClicked((shares + 2).ToString());
		Assert.Equal("SELL_SHARES_NO_FUNDS_TITLE", PopupTitle());
		Assert.Equal(shares + 1, ise.gmfShares);
		Assert.Equal(credits, Civ.billionCredits);
		Back();
	}

	[Fact]
	public void FlagsOnAPlanetAndAColonyAreRemoved()
	{
		Galaxy();
		Planet planet = PlayerMatch.Universe.stars.SelectMany(s => s.planets).Where(p => p.Colony == null && !p.IsAsteroidField() && !p.IsAntaranRelic() && GameStage.Ref.GetStage<StageGalaxyView>().planets.ContainsKey(p.ID))
			.OrderBy(p => !p.WasExploredBy(Civ)).ThenBy(p => (p.GetStar().position - Civ.homeStar.position).Length()).First();
		// where the player has explored none, the nearest is explored as shared star charts explore it (a set-up in both universes)
		PlayerMatch.InBoth(u => u.GetObject<Planet>(planet.ID).ExploreByShare(u.GetCivilizationByID(Civ.ID)));
		// the free planet's screen (opened once the turn's moves have played; the map opens none for an asteroid field) flags it and takes the flag off again
		FrontEnd.NewsPlayed(FrontEnd.Answer);
		Enter(planet);
		SWFUncolonizedPlanet free = FrontEnd.Open<SWFUncolonizedPlanet>(() => FrontEnd.Top is UIStatePlanet);
		free.OnPlanetFlagged(true);
		Until(() => Civ.flaggedPlanets.Contains(planet), "the planet was not flagged");
		free.OnPlanetFlagged(false);
		Until(() => !Civ.flaggedPlanets.Contains(planet), "the planet kept its flag");
		Back();

		// the empire screen's colony list does the same for the colony
		FrontEnd.Screen<SWFEmpireTopBar>().OnEmpireClick();
		SWFEmpireManagement empire = FrontEnd.Open<SWFEmpireManagement>(() => FrontEnd.Top is UIStateEmpireManagement);
		empire.OnColonyFlagged(Civ.Colonies.IndexOf(Home), true);
		Until(() => Civ.flaggedColonies.Contains(Home), "the colony was not flagged");
		empire.OnColonyFlagged(Civ.Colonies.IndexOf(Home), false);
		Until(() => !Civ.flaggedColonies.Contains(Home), "the colony kept its flag");
		// flags are immediate actions: the client runs them before the server does
		MajorCivilization server = (MajorCivilization)Server.GetUniverse().GetCivilizationByID(Civ.ID);
		Until(() => !server.flaggedPlanets.Any(p => p.ID == planet.ID) && !server.flaggedColonies.Any(c => c.ID == Home.ID), "the server kept a flag");
		Back();
	}

	// An explored planet with two resources (gold and gems) shows both on the known planets' screen and on the map's hover info.
	[Fact]
	public void KnownPlanetShowsEachOfItsResources()
	{
		Galaxy();
		Planet planet = PlayerMatch.Universe.stars.SelectMany(s => s.planets).Where(p => p.Colony == null && !p.IsAsteroidField() && !p.IsAntaranRelic() && p.WasExploredBy(Civ) && p.Biome.icon != null)
			.OrderBy(p => (p.GetStar().position - Civ.homeStar.position).Length()).First();
		string[] icons = { "resource_gold", "resource_gem" };
		PlayerMatch.InBoth(u => { Dictionary<PlanetaryResourceType, int> res = u.GetObject<Planet>(planet.ID).planetaryResources; res.Clear(); res.Add(PlanetaryResourceType.Get(PlanetaryResourceType.GOLD), 1); res.Add(PlanetaryResourceType.Get(PlanetaryResourceType.GEM), 1); });
		SWFOverPlanetInfo over = FrontEnd.Screen<SWFOverPlanetInfo>();
		over.ShowHoveringInfo(planet);
		System.Threading.Thread.Sleep(600);
		over.ShowHoveringInfo(planet);
		Assert.All(icons, i => Assert.Contains(i, (string)FrontEnd.Calls(over, "SetFocusedPlanet").Last()[0]));
		FrontEnd.Screen<SWFEmpireTopBar>().OnPlanetsClick();
		SWFKnownPlanets known = FrontEnd.Open<SWFKnownPlanets>(() => FrontEnd.Top is UIStateKnownPlanets);
		string row = ((string)FrontEnd.Calls(known, "FillColonizablePlanetsScreen").Last()[0]).Split('|').Single(r => r.StartsWith(planet.Name + "^"));
		Assert.All(icons, i => Assert.Contains(i, row));
		Back();
	}

	// The guided tutorial's last message (GuidedTutorial, as it ends: a default one that lifts its locks) while a free
	// planet's screen is up: the screen takes it and stays open.
	[Fact]
	public void TutorialEndingOverAFreePlanetsScreenIsTaken()
	{
		Galaxy();
		Planet planet = PlayerMatch.Universe.stars.SelectMany(s => s.planets).Where(p => p.Colony == null && !p.IsAsteroidField() && !p.IsAntaranRelic() && p.WasExploredBy(Civ) && GameStage.Ref.GetStage<StageGalaxyView>().planets.ContainsKey(p.ID))
			.OrderBy(p => (p.GetStar().position - Civ.homeStar.position).Length()).First();
		FrontEnd.NewsPlayed(FrontEnd.Answer);
		Enter(planet);
		FrontEnd.Open<SWFUncolonizedPlanet>(() => FrontEnd.Top is UIStatePlanet);
		VelnotoGame.Get().DispatchMessage(new MessageGuidedTutorial());
		Assert.IsType<UIStatePlanet>(FrontEnd.Top);
		Back();
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void ColonyShipSettlesAFreePlanetFromItsScreen()
	{
		StageGalaxyView map = GameStage.Ref.GetStage<StageGalaxyView>();
		// a colony ship bought at the home planet, a citizen aboard
		ShipBlueprint design = Civ.knownBlueprints.First(b => !b.IsObsolete() && b.hull.key == "hull_colony_ship");
		PlayerMatch.Send(new Backend.Cheats.CheatCredits(Civ.ID), () => Civ.billionCredits >= Home.GetBuyingPrice(design));
		StellarConverterJobTests.Queue(SWFBuildPopup.BuildTypes.SHIP, design.ID.ToString()).OnItemBought();
		Until(() => Home.ProductionQueue[0].queueItem.IsBought, "not bought");
		FleetJobTests.EndTurnsUntil(() => Civ.fleets.Any(f => f.Ships.Any(s => s.blueprint == design && s.Passenger != null)), "no colony ship built", 2);
		Ship colonyShip = Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint == design && s.Passenger != null);
		Func<IEnumerable<Planet>> free = () => PlayerMatch.Universe.stars.SelectMany(s => s.planets).Where(p => p.IsColonizable(Civ) && p.Settlement == null && colonyShip.GetFleet().CanTravelTo(p));
		// with no free planet in its reach (a fleet's path takes only the planets its empire has found), a scout explores first
		if (!free().Any())
			FleetJobTests.Select(Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint.CanAutoExplore())).OnMouseUpAutoExplore();
		FleetJobTests.EndTurnsUntil(() => free().Any(), "no free planet in reach");
		Planet planet = free().OrderBy(p => FleetJobTests.Eta(colonyShip.GetFleet(), p)).First();
		int colonies = Civ.colonies.Count;
		// the colony ship sent from the fleet control to the nearest free planet
		FleetJobTests.Select(colonyShip);
		map.fleetIcons2D.TryMoveFleetsToDestiny(planet);
		FleetJobTests.EndTurnsUntil(() => colonyShip.GetFleet().orbiting == planet, "the colony ship did not arrive");

		// the free planet's screen settles it, once the turn's moves have played
		Galaxy();
		FrontEnd.NewsPlayed(FrontEnd.Answer);
		Enter(planet);
		FrontEnd.Open<SWFUncolonizedPlanet>(() => FrontEnd.Top is UIStatePlanet).OnColonizeClicked();
		// the colonization cinematic plays on the new colony's planet and ends on its planet screen
		FrontEnd.Open<SWFColonization>(() => FrontEnd.Top is UIStateColonization && GameStage.Ref.CurrentStage is StageColonizationView);
		Until(() => planet.Colony != null && !VelnotoGame.Get().synchronizator.HasPendingMessages(), "no colony");
		Assert.Equal(Civ, planet.Colony.Owner);
		Assert.Equal(colonies + 1, Civ.colonies.Count);
		Assert.True(colonyShip.IsDeleted());
		SWFPlanet screen = FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet && ((UIStatePlanet)FrontEnd.Top).currentPlanet == planet);
		// the new colony's screen tells the turns to its second citizen, who costs food: its life points' share of
		// what that citizen needs is a number (where the planet does not feed its citizen and the stock does not pay for
		// the second, the turns shown, negative, are those until it is lost)
		Until(() => FrontEnd.Calls(screen, "UpdateColonyProductionValues").Any(), "no production values");
		string[] values = ((string)FrontEnd.Calls(screen, "UpdateColonyProductionValues").Last()[0]).Split('|');
		float ratio = float.Parse(values[2], CultureInfo.InvariantCulture);
		Assert.False(float.IsNaN(ratio) || float.IsInfinity(ratio), values[2]);
		int eta = int.Parse(values[4]);
		Assert.True(eta >= 1 && eta <= 15 || eta < 0 && planet.Colony.TurnFoodDelta < 0, "ETA " + eta + ", food " + planet.Colony.TurnFoodDelta);
		Back();
		// at the next turn the colony has a second citizen exactly where its screen showed 1 (its stock, with the turn's
		// food, pays for the citizen, whatever the planet adds)
		int turn = FrontEnd.Turn;
		float food = planet.Colony.TurnFoodDelta;
		FleetJobTests.EndTurnsUntil(() => FrontEnd.Turn > turn, "the turn did not end", 1);
		int population = planet.Colony?.Population ?? 0;
		Assert.True((eta == 1) == (population > 1), "ETA " + eta + ", " + population + " citizens at the next turn, food " + food);
		Assert.Empty(FrontEnd.Errors);
	}

	// the home planet with two more resources (a set-up in both universes): its planet screen lists each of them
	[Fact]
	public void ThePlanetScreenListsEachResourceOfThePlanet()
	{
		Galaxy();
		PlanetaryResourceType[] added = SerializedData<PlanetaryResourceType>.ToArray().Where(r => !Civ.homePlanet.planetaryResources.Keys.Any(k => k.key == r.key)).Take(2).ToArray();
		PlayerMatch.InBoth(u => { foreach (PlanetaryResourceType r in added) u.GetObject<Planet>(Civ.homePlanet.ID).planetaryResources.Add(r, 1); });
		string values = (string)FrontEnd.Calls(PlanetScreen(), "UpdateColonyProductionValues").Last()[0];
		Assert.All(Civ.homePlanet.planetaryResources.Keys, r => Assert.Contains("~PLANETARY_RESOURCE~" + Localization.Get().GetText("UPPER:" + r.name), values));
		Back();
		Assert.Empty(FrontEnd.Errors);
	}

	// a leader hired from the pool (a set-up in both universes: offered to the player, hired as the leaders screen's
	// hire sends it) waits at the capital without a post; a bombardment that takes the capitol kills it (as
	// Fleet.Bombard demolishes the structure, in both universes)
	[Fact]
	public void LeaderWaitingAtTheCapitolIsKilledWhenTheCapitolFalls()
	{
		Galaxy();
		System.Reflection.FieldInfo field = typeof(Universe).GetField("leadersPool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		int id = ((List<Leader>)field.GetValue(PlayerMatch.Universe)).First().ID;
		PlayerMatch.InBoth(u => { Leader l = ((List<Leader>)field.GetValue(u)).Single(x => x.ID == id); ((List<Leader>)field.GetValue(u)).Remove(l); u.GetCivilizationByID(Civ.ID).contactedLeaders.Add(l); });
		Leader leader = Civ.contactedLeaders.Single(l => l.ID == id);
		PlayerMatch.Send(new Backend.Cheats.CheatCredits(Civ.ID), () => Civ.billionCredits >= leader.GetCost(Civ));
		PlayerMatch.Send(new ActionLeaderBase(Civ, leader, ActionType.LeaderHire), () => leader.Hired);
		Killed killed = new Killed();
		Client.Get().RegisterMessageObserver<MessageOnLeaderKilled>(killed);
		int enemy = PlayerMatch.Universe.MajorCivilizations.First(c => c != Civ).ID;
		PlayerMatch.InBoth(u => u.GetObject<Colony>(Home.ID).DemolishStructure("structure_capitol", Settlement.LostReason.Bombarded, u.GetCivilizationByID(enemy)));
		bool dead = FrontEnd.RunUntil(() => killed.leaders.Contains(leader), 10);
		Client.Get().UnregisterMessageObserver<MessageOnLeaderKilled>(killed);
		Assert.True(dead, "the leader at the capitol lives on");
		Assert.DoesNotContain(leader, Civ.Leaders);
		Assert.Null(Civ.CapitalColony);
	}

	class Killed : IMessageReceiver
	{
		public readonly List<Leader> leaders = new List<Leader>();
		public void OnMessage(Message message) { leaders.Add(((MessageOnLeaderKilled)message).Leader); }
	}
}
