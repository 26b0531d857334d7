using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using GameCore.Utils;
using UnityEngine;
using Xunit;

// The fleets ordered on the map and through the fleet control, and the map's cheat keys, on one quick match.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class FleetJobTests : IClassFixture<FrontEndMatch>
{
	// each test checks the errors logged on its own path
	public FleetJobTests() { lock (FrontEnd.Errors) FrontEnd.Errors.Clear(); }

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static StageGalaxyView Map { get { return GameStage.Ref.GetStage<StageGalaxyView>(); } }

	internal static void Until(Func<bool> done, string what, double seconds = 30)
	{
		Assert.True(FrontEnd.RunUntil(done, seconds), what);
	}

	// The galaxy map, the player's turn (a failed test may leave its screen open).
	internal static void Galaxy()
	{
		Until(() => { if (!(FrontEnd.Top is UIStateGalaxy)) FrontEnd.Top.OnEscape(); return FrontEnd.Top is UIStateGalaxy; }, "the screens do not close");
		FrontEnd.InGameAt(FrontEnd.Turn);
	}

	// A ship of one of the hulls at the home planet with no standing order.
	static Ship HomeShip(params string[] hulls)
	{
		Ship ship = Civ.fleets.Where(f => f.orbiting == Civ.homePlanet && !f.HasPendingOrders()).SelectMany(f => f.Ships).FirstOrDefault(s => hulls.Contains(s.blueprint.hull.key) && (s.GetStatus() & (FleetStatus.Sleep | FleetStatus.Guard | FleetStatus.AutoExplore)) == 0);
		Assert.True(ship != null, "no idle " + string.Join(", ", hulls));
		return ship;
	}

	// The ship's fleet selected on the map, and only that ship ticked on the fleet control.
	internal static SWFFleetControl Select(Ship ship)
	{
		Galaxy();
		Map.UnselectFleet();
		Until(() => !Map.fleetIcons2D.IsAnyFleetSelected(), "a fleet stays selected");
		Fleet fleet = ship.GetFleet();
		Map.FocusCameraOnFleetAndSelect(fleet);
		SWFFleetControl control = FrontEnd.Screen<SWFFleetControl>();
		Until(() => Map.fleetIcons2D.IsAnyFleetSelected() && control.SelectedShips.Any(s => s.ID == ship.ID) && control.SelectedShips.All(s => s.Reference.GetFleet() == fleet), "the fleet is not selected");
		foreach (ShipInfo other in control.SelectedShips.Where(s => s.ID != ship.ID).ToList())
			control.SendSelectedShip(other.ID, false);
		if (control.SelectedShips.Count > 1)
			control.SendSelectedShip(ship.ID, true);
		Assert.Equal(ship.ID, control.SelectedShips.Single().ID);
		return control;
	}

	internal static int Eta(Fleet fleet, NavigationNode to) { return fleet.GetTotalETA(fleet.PlotPath(to, false, false, true)); }

	internal static void EndTurnsUntil(Func<bool> done, string what, int turns = 10, Action answer = null)
	{
		for (int i = 0; i < turns && !done(); i++)
		{
			// the screens a test left open closed; what the AIs or the news put up is answered in the end-turn wait
			Until(() => { if (!(FrontEnd.Top is UIStateGalaxy || FrontEnd.Top is UIStateAudience || FrontEnd.Top is UIStateGNN)) FrontEnd.Top.OnEscape(); return !(FrontEnd.Top is UIStatePlanet || FrontEnd.Top is UIStateEspionage || FrontEnd.Top is GenericUIState); }, "the screens do not close");
			FrontEnd.EndTurn(answer ?? FrontEnd.Answer);
		}
		Assert.True(done(), what);
	}

	[Fact]
	public void EndTurnRunsTheAIsAndTheSimulation()
	{
		float credits = Civ.billionCredits;
		Dictionary<MajorCivilization, int> learned = PlayerMatch.Universe.MajorCivilizations.Where(c => c != Civ).ToDictionary(c => c, c => c.research.completedResearch.Count);
		FrontEnd.EndTurn();
		Assert.NotEqual(credits, Civ.billionCredits);
		// each AI chose a research (one the simulation completed is replaced on the AI's next turn)
		Assert.All(learned, p => Assert.True(p.Key.research.CurrentResearch != null || p.Key.research.completedResearch.Count > p.Value, p.Key.Name));
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void OrdersOutOfReachOnATakenPlanetOrBeyondTheShipsAreRefused()
	{
		Ship scout = HomeShip("hull_scout");
		Fleet home = scout.GetFleet();
		int ships = home.Ships.Count, all = Civ.fleets.Sum(f => f.Ships.Count), colonies = Civ.colonies.Count;
		Star unreachable = PlayerMatch.Universe.stars.First(s => !home.CanTravelTo(s, true));
		// a star out of reach clicked as the destination
		Select(scout);
		Map.fleetIcons2D.TryMoveFleetsToDestiny(unreachable);
		// more scouts scrapped than the fleet holds
		Select(scout).OnMouseUpScrap();
		FrontEnd.Open<SWFFleetScrapPopup>(() => FrontEnd.Top is GenericUIState).OnPopupConfirmed(ships + 1);
		// the colony ship told to settle its own colony's planet: the fleet splitting opens instead
		Select(home.GetColonyShip()).OnMouseUpColonize();
		Galaxy();
		// the colony ship sent on skip after them: once it is skipped, they have run
		Ship colonyShip = home.GetColonyShip();
		Select(colonyShip).OnMouseUpSkip();
		Until(() => colonyShip.CheckStatus(FleetStatus.Skipping), "the colony ship was not skipped");
		Assert.Equal(all, Civ.fleets.Sum(f => f.Ships.Count));
		Assert.Equal(Civ.homePlanet, scout.GetFleet().orbiting);
		Assert.False(scout.GetFleet().InTransit());
		Assert.Equal(colonies, Civ.colonies.Count);
		Assert.All(FrontEnd.Errors, e => Assert.Equal("invalid ship quantity to scrap", e));
	}

	[Fact]
	public void FleetControlOrdersSetTheShipsStatus()
	{
		Ship guard = HomeShip("hull_frigate");
		SWFFleetControl control = Select(guard);
		// the fleet control offers the frigate's orders at its own colony (its buttons' callbacks), and the key bound to
		// the sleep order puts it to sleep
		string buttons = (string)control.GetRoot().Calls.Last(c => c.Key == "Initialize" || c.Key == "SetFleetActions").Value[0];
		foreach (string order in new[] { "OnMouseUpGuard", "OnMouseUpSkip", "OnMouseUpSleep", "OnMouseUpScrap" })
			Assert.Contains(order, buttons);
		KeyCode sleep = (KeyCode)Enum.Parse(typeof(KeyCode), GameInput.Get().GetKeyForAction(GameInput.StrategyActions.FLEET_ACTION_SLEEP));
		Assert.True(Hold(() => guard.CheckStatus(FleetStatus.Sleep), 30, sleep), "not asleep");
		Select(guard).OnMouseUpGuard();
		Until(() => guard.CheckStatus(FleetStatus.Guard), "not guarding");
		Assert.False(guard.CheckStatus(FleetStatus.Sleep));
		Ship explorer = HomeShip("hull_scout");
		Select(explorer).OnMouseUpAutoExplore();
		Until(() => explorer.CheckStatus(FleetStatus.AutoExplore) && explorer.GetFleet().InTransit(), "not exploring");
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void PathPreviewShowsTheETAOfTheMoveThenMadeAndRallied()
	{
		Ship ship = HomeShip("hull_scout");
		Fleet home = ship.GetFleet();
		Star far = PlayerMatch.Universe.stars.Where(s => home.CanTravelTo(s)).OrderByDescending(s => Eta(home, s)).First();
		Select(ship);
		// the star hovered with the ship selected, then clicked as its destination
		Map.fleetIcons2D.ShowEstimatedTravelPath(far);
		PathDrawer preview = Map.pathDrawersContainer.GetComponentsInChildren<PathDrawer>().Single(d => d.FleetOwner.Fleet == home);
		int eta = preview.Builder.GetFullETA();
		Assert.True(eta >= 2, "ETA " + eta);
		Map.fleetIcons2D.TryMoveFleetsToDestiny(far);
		Until(() => ship.GetFleet().InTransit(), "the ship did not leave");
		Assert.Equal(far, ship.GetFleet().FinalDestination.GetStar());
		// the turns shown count this one, in which the ship is already under way
		Assert.InRange(ship.GetFleet().GetRemainingETA(), eta - 1, eta);
		Assert.Equal(far, Civ.lastFleetDestination);

		// the next ship sent to the last destination with the rally button
		Ship next = HomeShip("hull_frigate", "hull_scout");
		Select(next).OnMouseUpRally();
		Until(() => next.GetFleet().InTransit() && next.GetFleet().FinalDestination.GetStar() == far, "the rally sent no ship");

		// the bottom bar's move button moves the fleets under way at once
		Galaxy();
		FrontEnd.EndTurn();
		Fleet moving = ship.GetFleet();
		Vec3 position = moving.Position;
		Assert.True(moving.HasPendingOrders());
		FrontEnd.Screen<SWFEmpireBottomBar>().OnMOveBtnClicked();
		Until(() => moving.Position != position, "the fleet did not move");
		Assert.True(moving.CheckStatusAny(FleetStatus.AlreadyMoved));
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void FleetsScreenIconSelectsTheFleetAndCloses()
	{
		Fleet fleet = Civ.fleets.First();
		Galaxy();
		Map.UnselectFleet();
		// the fleets screen from the top bar, and the fleet's icon clicked in its list
		FrontEnd.Screen<SWFEmpireTopBar>().OnFleetsClick();
		FrontEnd.Open<SWFFleetManagement>(() => FrontEnd.Top is UIStateFleetManagement).OnNodeIconCliked(fleet.ID);
		Until(() => Map.fleetIcons2D.IsAnyFleetSelected() && FrontEnd.Screen<SWFFleetControl>().SelectedShips.All(s => s.Reference.GetFleet() == fleet), "the fleet is not selected");
		Assert.Null(UIManager.Get().GetState<UIStateFleetManagement>());
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void BoughtWorkerBuildsAnOutpost()
	{
		Colony colony = Civ.homePlanet.Colony;
		ShipBlueprint outpostShip = Civ.knownBlueprints.First(b => b.hull.key == "hull_outpost_ship");
		Galaxy();
		Map.ChangeToPlanetView(Civ.homePlanet.ID);
		SWFPlanet screen = FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet);
		if (colony.ProductionQueue.Length > 0)
			screen.OnClearQueue();
		Until(() => colony.ProductionQueue.Length == 0, "the queue was not cleared");
		screen.OpenBuildPopup();
		FrontEnd.Open<SWFBuildPopup>(() => ((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen()).OnBuildItem((int)SWFBuildPopup.BuildTypes.SHIP, outpostShip.ID.ToString());
		Until(() => colony.ProductionQueue.Length == 1, "not queued");
		FrontEnd.Top.OnEscape();
		screen.OnItemBought();
		Until(() => colony.ProductionQueue[0].queueItem.IsBought, "not bought");
		EndTurnsUntil(() => Civ.fleets.SelectMany(f => f.Ships).Any(s => s.blueprint == outpostShip), "the worker was not built", 2);
		Ship worker = Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint == outpostShip);

		// the worker sent to a free body of the home system and told to build there
		CelestialBody site = Civ.homeStar.Childs.OfType<CelestialBody>().First(p => p.Settlement == null && p.GetStructuresForWorker(worker)[StructureState.AVAILABLE].Count > 0);
		string structure = site.GetStructuresForWorker(worker)[StructureState.AVAILABLE][0].GetIdentifierAsString();
		Select(worker);
		Map.fleetIcons2D.TryMoveFleetsToDestiny(site);
		EndTurnsUntil(() => worker.GetFleet().orbiting == site, "the worker did not reach " + site.Name, 3);
		Select(worker).OnMouseUpBuild();
		SWFBuildPopup popup = FrontEnd.Open<SWFBuildPopup>(() => FrontEnd.Top is UIStateBuildPopup);
		// the structure's ETA, the eleventh field of its row in the popup's list
		int eta = int.Parse(((string)FrontEnd.Calls(popup, "SetData").Last()[0]).Split('|').First(r => r.StartsWith(structure + "^")).Split('^')[10]);
		popup.OnBuildItem((int)SWFBuildPopup.BuildTypes.STRUCTURE, structure);
		Until(() => site.Settlement is NodeDevelopment, "no outpost");
		Assert.Equal(Civ, site.Settlement.Owner);
		Assert.Equal(site.Settlement, worker.workingPlace);
		EndTurnsUntil(() => site.Settlement.structures.Any(s => s.key == structure), "the worker did not finish " + structure, eta);

		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void FleetControlUpgradesAndScrapsShips()
	{
		Ship frigate = Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint.hull.key == "hull_frigate" && !s.GetFleet().InTransit());
		ShipBlueprint old = frigate.blueprint;
		ShipBlueprintData design = old.GetData();
		design.name = "Frigate II";
		// the ship design screen's upgrade of the blueprint (that screen's own job), which makes the old one obsolete
		PlayerMatch.Send(new ActionBlueprintEditor(Civ, design, ActionBlueprintEditor.EditorAction.Upgrade), () => old.IsObsolete() && old.blueprintUpgradedBy != null);
		float credits = Civ.billionCredits, cost = old.GetUpgradeCost();
		Select(frigate).OnMouseUpUpgrade();
		FrontEnd.Open<SWFShipUpgradePopup>(() => FrontEnd.Top is UIStateShipUpgradePopup).OnUpgradeAllClicked();
		Until(() => frigate.blueprint == old.blueprintUpgradedBy, "not upgraded");
		Assert.Equal(credits - cost, Civ.billionCredits);

		credits = Civ.billionCredits;
		float value = frigate.blueprint.GetScrapValue();
		Select(frigate).OnMouseUpScrap();
		FrontEnd.Open<SWFFleetScrapPopup>(() => FrontEnd.Top is GenericUIState).OnPopupConfirmed(1);
		Until(() => frigate.IsDeleted(), "not scrapped");
		Assert.Equal(credits + value, Civ.billionCredits);
		Assert.Empty(FrontEnd.Errors);
	}

	// The keys held on the map, let go once done, or after the seconds.
	static bool Hold(Func<bool> done, double seconds, params KeyCode[] keys)
	{
		foreach (KeyCode key in keys)
			EngineHost.SetKey(key, true);
		bool result = FrontEnd.RunUntil(done, seconds);
		foreach (KeyCode key in Enumerable.Reverse(keys))
			EngineHost.SetKey(key, false);
		EngineHost.RunFrame();
		return result;
	}

	// Alt+M held on the map gives the player's empire a thousand credits, with the UCP setting cheatsOn on only.
	static bool AltM(Func<bool> done, double seconds)
	{
		return Hold(done, seconds, KeyCode.LeftAlt, KeyCode.M);
	}

	[Fact]
	public void CheatKeyOnTheMapGivesCreditsWithTheCheatsOn()
	{
		Galaxy();
		float credits = Civ.billionCredits;
		UserSettings.GetSettings(UserSettings.Type.UCP).Set("cheatsOn", true);
		Assert.True(AltM(() => Civ.billionCredits == credits + 1000, 30), "no credits");
		UserSettings.GetSettings(UserSettings.Type.UCP).Set("cheatsOn", false);
		Assert.False(AltM(() => Civ.billionCredits != credits + 1000, 2), "credits with the cheats off");
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void SecondGalaxyEventAtANodeStillAnimatingReplacesTheFirst()
	{
		Galaxy();
		SWFGalaxyEvents events = FrontEnd.Screen<SWFGalaxyEvents>();
		MajorCivilization ai = PlayerMatch.Universe.MajorCivilizations.First(c => c != Civ);
		Planet planet = ai.homePlanet;
		int shown = FrontEnd.Calls(events, "AddGalaxyEvent").Count;
		// an AI's colonization, handed to the map's sequencer as the client hands it on: the movie plays it
		Client.Get().DispatchMessage(new MessageOnGalaxyEvent(MessageOnGalaxyEvent.EventType.Colonization, planet.ID, ai.race.color));
		Until(() => FrontEnd.Calls(events, "AddGalaxyEvent").Count > shown, "the event is not played");
		// while it plays, the planet's destruction, handed to the movie as the map does (StageGalaxyView.OnPlanetChanged)
		events.OnMessage(new MessageOnGalaxyEvent(MessageOnGalaxyEvent.EventType.PlanetDestroy, planet.ID, ai.race.color));
		Assert.Equal(shown + 2, FrontEnd.Calls(events, "AddGalaxyEvent").Count);
		Assert.True(VelnotoGame.Get().synchronizator.IsProcessingMessages(), "the second event is not awaited");
		// the movie ends the node's animation: the sequencer is idle
		events.OnAnimEnded(planet.ID.ToString());
		Until(() => !VelnotoGame.Get().synchronizator.HasPendingMessages(), "the sequencer waits on");
		Assert.Empty(FrontEnd.Errors);
	}

	// The jumps between two stars that the AIs plan with (the universe's star separation) are the fewest: those of a
	// breadth-first walk of the lanes from the home star.
	[Fact]
	public void StarSeparationIsTheFewestJumps()
	{
		Star home = Civ.homePlanet.GetStar();
		Dictionary<Star, int> jumps = new Dictionary<Star, int> { { home, 0 } };
		Queue<Star> next = new Queue<Star>(jumps.Keys);
		while (next.Count > 0)
		{
			Star star = next.Dequeue();
			foreach (Star n in star.GetNeighbouringStars().Where(n => !jumps.ContainsKey(n)))
			{
				jumps[n] = jumps[star] + 1;
				next.Enqueue(n);
			}
		}
		Assert.All(jumps.Keys, s => Assert.Equal(jumps[s], PlayerMatch.Universe.GetStarSeparationLevels(home, s)));
	}
}
