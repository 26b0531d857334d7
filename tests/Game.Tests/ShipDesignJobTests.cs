using System.Linq;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Settlements;
using Xunit;

// Ship designs made, edited and scrapped on the ship design screen, opened from the empire's top bar, and one built in
// the capital.
public class ShipDesignJobTests : IClassFixture<FrontEndMatch>
{
	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	// The design screen with a design of the list selected (the movie selects one and shows its ship).
	static SWFShipBlueprintManagement DesignScreen(ShipBlueprint selected)
	{
		FleetJobTests.Galaxy();
		FrontEnd.Screen<SWFEmpireTopBar>().OnShipDesignClicked();
		SWFShipBlueprintManagement screen = FrontEnd.Open<SWFShipBlueprintManagement>(() => FrontEnd.Top is UIStateShipBlueprintManagement);
		screen.FillBluePrintData(selected.ID);
		screen.OnShowShip(selected.hull.key, 0, 0);
		return screen;
	}

	[Fact]
	public void DesignIsMadeSavedEditedBuiltAndScrapped()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		SWFShipBlueprintManagement screen = DesignScreen(Civ.knownBlueprints.First(b => !b.IsObsolete() && b.hull.allowedShipDesign));
		screen.OnNewBluePrint();
		ShipHullType hull = Civ.knownShipHulls.Last(h => h.allowedShipDesign);
		screen.OnShipTypeChange(hull.key);
		screen.OnShowShip(hull.key, 1, 2);
		Assert.True(GameStage.Ref.GetStage<StageShipBlueprintView>().HasShip());
		ShipModule weapon = Civ.knownShipModules.First(m => m.slot.key == "shipslot_weapon");
		screen.OnSlotClicked(0, "", (int)SWFShipBlueprintManagement.DropZone.Weapons);
		screen.OnPopupModuleClicked(weapon.key);
		screen.OnSavePopupChanges(weapon.key, 0, 1, 0, "");
		screen.OnClosePopup();
		screen.SetName("Lancer");
		screen.OnSaveBluePrint("Lancer", false);
		FleetJobTests.Until(() => Civ.knownBlueprints.Any(b => b.name == "Lancer"), "the design is not saved");
		ShipBlueprint saved = Civ.knownBlueprints.Single(b => b.name == "Lancer");
		Assert.Equal(hull, saved.hull);
		Assert.Equal(weapon, saved.weapons.Single().module);

		screen.FillBluePrintData(saved.ID);
		screen.OnEditBluePrint(saved.ID);
		screen.OnDecalChanged(1);
		screen.OnSaveBluePrint("Lancer II", true);
		FleetJobTests.Until(() => saved.IsObsolete(), "the edit is not saved");
		ShipBlueprint design = Civ.knownBlueprints.Single(b => b.name == "Lancer II");
		Assert.Equal(saved, design.blueprintToUpgrade);
		screen.OnBtnBackClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame), "the design screen stays open, on top: " + FrontEnd.Top.GetType().Name);

		// queued first in the capital on its build popup, bought (with the single-player credits cheat, Alt+C) and built
		Colony capital = Civ.CapitalColony;
		GameStage.Ref.GetStage<StageGalaxyView>().ChangeToPlanetView(capital.ColonizedPlanet.ID);
		SWFPlanet planet = FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet);
		planet.OpenBuildPopup();
		SWFBuildPopup popup = FrontEnd.Open<SWFBuildPopup>(() => ((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen());
		Assert.Contains(design.ID + "^", (string)FrontEnd.Calls(popup, "SetData").Last()[0]);
		popup.OnBuildItem((int)SWFBuildPopup.BuildTypes.SHIP, design.ID.ToString());
		FleetJobTests.Until(() => capital.ProductionQueue.Any(q => q.Buildable == design), "not queued");
		FrontEnd.Top.OnEscape();
		planet.MoveItemOnQueue(capital.ProductionQueue.Length - 1, 0);
		FleetJobTests.Until(() => capital.ProductionQueue[0].Buildable == design, "not first");
		Client.Send(new CheatCredits(Civ.ID));
		FleetJobTests.Until(() => Civ.billionCredits >= capital.GetBuyingPrice(design), "no credits");
		planet.OnItemBought();
		FleetJobTests.Until(() => capital.ProductionQueue[0].queueItem.IsBought, "not bought");
		FleetJobTests.EndTurnsUntil(() => Civ.fleets.Any(f => f.Ships.Any(s => s.blueprint == design)), "not built", 1);

		// scrapped on the screen's confirmation, and the screen closed with escape
		screen = DesignScreen(design);
		screen.OnScrapBlueprintConfirmation(design.ID, design.name, 1, 0);
		FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup).OnPopupButtonClicked("Yes");
		FleetJobTests.Until(() => design.IsObsolete(), "the design is not scrapped");
		FrontEnd.Top.OnEscape();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame), "the design screen stays open, on top: " + FrontEnd.Top.GetType().Name);
		FrontEnd.EndTurn();
		Assert.Empty(FrontEnd.Errors);
	}
}
