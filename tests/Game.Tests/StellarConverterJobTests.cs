using System;
using System.Linq;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using Xunit;

// A planet destroyed with the stellar converter, on one quick match: the doomstar's tech learned, a ship carrying the
// converter built and flown to a foreign colony, whose combat screen's destroy button plays the converter's stage.
public class StellarConverterJobTests : IClassFixture<FrontEndMatch>
{
	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static StageGalaxyView Map { get { return GameStage.Ref.GetStage<StageGalaxyView>(); } }

	// The turns ended until done (with the research cheat, Alt+E, while a research is under way).
	static void EndTurnsUntil(Func<bool> done, string what, int turns)
	{
		for (int i = 0; i < turns && !done(); i++)
		{
			FleetJobTests.Galaxy();
			if (Civ.research.CurrentResearch != null)
				Client.Send(new CheatResearch(Civ.ID));
			FrontEnd.EndTurn();
		}
		Assert.True(done(), what);
	}

	// The home planet's screen, with its build popup's item queued (and put first: the queue may hold one item only).
	internal static SWFPlanet Queue(SWFBuildPopup.BuildTypes type, string key)
	{
		FleetJobTests.Galaxy();
		Map.ChangeToPlanetView(Civ.homePlanet.ID);
		SWFPlanet screen = FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet);
		Func<int> index = () => Civ.homePlanet.Colony.ProductionQueue.ToList().FindIndex(i => i.Buildable.GetIdentifierAsString() == key);
		screen.OpenBuildPopup();
		FrontEnd.Open<SWFBuildPopup>(() => ((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen()).OnBuildItem((int)type, key);
		FleetJobTests.Until(() => index() >= 0, "not queued");
		if (FrontEnd.Top is UIStatePlanet && ((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen())
			FrontEnd.Top.OnEscape();
		if (index() > 0)
			screen.MoveItemOnQueue(index(), 0);
		FleetJobTests.Until(() => index() == 0, "not first");
		return screen;
	}

	// the home colony kept busy on trade goods, repeated
	static void KeepBusy()
	{
		Queue(SWFBuildPopup.BuildTypes.PROJECT, "colonyproject_trade_goods").SetRepeatProduction("colonyproject_trade_goods", true);
		FleetJobTests.Until(() => Civ.homePlanet.Colony.ProductionQueue[0].repeat, "not repeated");
	}

	[Fact]
	public void ConverterDestroysAForeignColonyFromItsCombatScreen()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		ResearchComponent research = Civ.research;
		TechApplication converter = TechApplication.Get("techapp_stellar_converter");
		KeepBusy();
		// the doomstar's node made the goal on the tech tree (twelve nodes stand before it)
		FrontEnd.Screen<SWFEmpireTopBar>().OnResearchClick();
		FrontEnd.Open<SWFResearchManagement>(() => FrontEnd.Top is UIStateResearch).OnBtnViewTechTreeClicked();
		SWFTechTree tree = FrontEnd.Open<SWFTechTree>(() => FrontEnd.Top is UIStateTechTree);
		tree.OnTechInvestigate("technode_doomstars");
		FleetJobTests.Until(() => research.FutureResearch == Technology.Get("technode_doomstars"), "the goal was not set");
		tree.OnDoneClicked();
		EndTurnsUntil(() => research.knownApplications.Contains(converter), "the converter was not learned", 16);

		// a frigate carrying the converter in its special slot, made and saved on the design screen
		FleetJobTests.Galaxy();
		FrontEnd.Screen<SWFEmpireTopBar>().OnShipDesignClicked();
		SWFShipBlueprintManagement designs = FrontEnd.Open<SWFShipBlueprintManagement>(() => FrontEnd.Top is UIStateShipBlueprintManagement);
		designs.FillBluePrintData(Civ.knownBlueprints.First(b => !b.IsObsolete() && b.hull.allowedShipDesign).ID);
		designs.OnNewBluePrint();
		designs.OnShipTypeChange("hull_frigate");
		ShipDesignJobTests.Fit(designs, SWFShipBlueprintManagement.DropZone.Specials, ShipModule.STELLAR_CONVERTER);
		designs.SetName("Converter");
		designs.OnSaveBluePrint("Converter", false);
		FleetJobTests.Until(() => Civ.knownBlueprints.Any(b => b.name == "Converter"), "the design was not saved");
		designs.OnBtnBackClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame), "the design screen stays open");
		ShipBlueprint saved = Civ.knownBlueprints.Single(b => b.name == "Converter");
		Assert.True(saved.CanDestroyPlanets());

		// bought on the home planet's build popup (with the credits cheat, Alt+M)
		Client.Send(new CheatCredits(Civ.ID));
		Queue(SWFBuildPopup.BuildTypes.SHIP, saved.ID.ToString()).OnItemBought();
		FleetJobTests.Until(() => Civ.homePlanet.Colony.ProductionQueue[0].queueItem.IsBought, "not bought");
		EndTurnsUntil(() => Civ.fleets.SelectMany(f => f.Ships).Any(s => s.blueprint == saved), "the ship was not built", 2);
		Ship ship = Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint == saved);
		KeepBusy();

		// the map made known (Alt+I), and the nearest foreign colony with no fleet at it and no defense: a fleet of
		// another empire comes before the colony as the attack's target (StageGalaxyView takes it, or, with two empires
		// there, leaves the pick to the player, which a ship with no bomb or troops can't make), and a defense is
		// fought first (VisualFleet.DoTurnActionAttack); not an Antaran relic, which keeps its biome when destroyed
		PlayerMatch.Send(new CheatVisitAll(Civ.ID), () => Civ.IsOmniscient());
		Func<Planet, bool> open = p => p.Colony != null && p.Colony.Owner != Civ && p.OrbitingFleets.All(f => f.owner == Civ) && !p.Colony.HasOrbitalDefenses() && !p.IsAntaranRelic();
		Planet planet = null;
		// put there with the fleet's own jump (Fleet.Teleport, in the server's universe and the player's, as the game
		// makes a move in both; the map shows it at the next turn): the flight itself is the fleet tests' job; another
		// colony is taken if the turn's end made this one guarded
		for (int tries = 0; tries < 3 && !(planet != null && open(planet) && ship.GetFleet().orbiting == planet); tries++)
		{
			Fleet fleet = ship.GetFleet();
			planet = PlayerMatch.Universe.stars.SelectMany(s => s.planets).Where(p => open(p) && p.IsSuitableForColony() && fleet.CanTravelTo(p)).OrderBy(p => FleetJobTests.Eta(fleet, p)).First();
			PlayerMatch.InBoth(u => u.GetObject<Fleet>(fleet.ID).Teleport(u.GetObject<NavigationNode>(planet.ID), u.GetObject<NavigationNode>(fleet.orbiting.ID)));
			FleetJobTests.Galaxy();
			FrontEnd.EndTurn();
		}
		Assert.True(ship.GetFleet().orbiting == planet && open(planet), "the ship is not at an open colony: " + planet.Name);

		// the fleet control's attack opens the colony's combat screen; its destroy button, confirmed on the warning
		FleetJobTests.Select(ship).OnMouseUpEngageCombat();
		SWFCombatColony combat = FrontEnd.Open<SWFCombatColony>(() => FrontEnd.Top is UIStateCombat);
		combat.OnDestroyClicked();
		SWFPopup warning = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
		warning.OnPopupButtonClicked("Ok");
		// the converter's stage opens, plays its take and closes
		FleetJobTests.Until(() => FrontEnd.Top is UIStateStellarConverter && GameStage.Ref.CurrentStage is StageStellarConverterView, "the converter's stage did not open");
		FleetJobTests.Until(() => !(GameStage.Ref.CurrentStage is StageStellarConverterView) && !(FrontEnd.Top is UIStateStellarConverter), "the converter's stage did not close", 60);
		Assert.Null(planet.Settlement);
		Assert.Equal("biome_asteroid_field", planet.Biome.key);

		int turn = FrontEnd.Turn;
		EndTurnsUntil(() => FrontEnd.Turn > turn, "the turn did not go on", 1);
		Assert.Empty(FrontEnd.Errors);
	}
}
