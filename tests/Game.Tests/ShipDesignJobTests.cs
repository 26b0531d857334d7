using System.Globalization;
using System.Linq;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Research;
using Backend.Settlements;
using Xunit;

// Ship designs made, edited and scrapped on the ship design screen, opened from the empire's top bar, and one built in
// the capital; a special system learned on the research screens, fitted on a design.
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

	// The first slot of the zone clicked, the module picked in the slot's popup (one of it), saved and the popup closed.
	internal static void Fit(SWFShipBlueprintManagement screen, SWFShipBlueprintManagement.DropZone zone, string module)
	{
		screen.OnSlotClicked(0, "", (int)zone);
		screen.OnPopupModuleClicked(module);
		screen.OnSavePopupChanges(module, 0, 1, 0, "");
		screen.OnClosePopup();
	}

	[Fact]
	public void DesignIsMadeSavedEditedBuiltAndScrapped()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		SWFShipBlueprintManagement screen = DesignScreen(Civ.knownBlueprints.First(b => !b.IsObsolete() && b.hull.allowedShipDesign && b.armor != null));
		// the armoured design shows its defence rating and, in its rows, its armour's resilience (hull points first)
		string[] shown = ((string)FrontEnd.Calls(screen, "FillBluePrintData").Last()[0]).Split('|');
		Assert.True(float.Parse(shown[9], CultureInfo.InvariantCulture) > 0, "defence rating " + shown[9]);
		Assert.True(float.Parse(shown[10].Split('^')[1].Split('~')[1], CultureInfo.InvariantCulture) > 0, "resilience row " + shown[10]);
		screen.OnNewBluePrint();
		ShipHullType hull = Civ.knownShipHulls.Last(h => h.allowedShipDesign);
		screen.OnShipTypeChange(hull.key);
		screen.OnShowShip(hull.key, 1, 2);
		Assert.True(GameStage.Ref.GetStage<StageShipBlueprintView>().HasShip());
		ShipModule weapon = Civ.knownShipModules.First(m => m.slot.key == "shipslot_weapon");
		Fit(screen, SWFShipBlueprintManagement.DropZone.Weapons, weapon.key);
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

	// Return (the confirm key) pressed while a design is edited saves the edit, under the name typed.
	[Fact]
	public void ReturnSavesTheEditedDesignUnderTheNameTyped()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		ShipBlueprint design = Civ.knownBlueprints.First(b => !b.IsObsolete() && b.hull.allowedShipDesign && b.armor != null && b.engine != null);
		SWFShipBlueprintManagement screen = DesignScreen(design);
		screen.OnEditBluePrint(design.ID);
		screen.SetName("Corsair");
		UnityEngine.EngineHost.SetKey(UnityEngine.KeyCode.Return, true);
		UnityEngine.EngineHost.RunFrame();
		UnityEngine.EngineHost.SetKey(UnityEngine.KeyCode.Return, false);
		FleetJobTests.Until(() => design.IsObsolete(), "the edit is not saved");
		Assert.Equal(design, Civ.knownBlueprints.Single(b => b.name == "Corsair").blueprintToUpgrade);
		screen.OnBtnBackClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame), "the design screen stays open, on top: " + FrontEnd.Top.GetType().Name);
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void SpecialSystemLearnedOnTheTechTreeIsFittedOnADesign()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		Technology node = Technology.Get("technode_fusion_physics");
		ShipModule focus = ShipModule.Get("shipmodule_highenergy_focus");
		TechAchievement scanner = TechAchievement.Get("techachievement_neutron_scanner");
		Assert.DoesNotContain(scanner, Civ.knownTechAchievements);
		float range = Civ.GetBaseScannerRange();
		// the tech tree's search finds the node by what it unlocks (the names of an achievement and a special system),
		// the node is made the goal there and learned, after the tech it requires, with the research cheat (Alt+E on the
		// map) as turns end
		FleetJobTests.Galaxy();
		FrontEnd.Screen<SWFEmpireTopBar>().OnResearchClick();
		FrontEnd.Open<SWFResearchManagement>(() => FrontEnd.Top is UIStateResearch).OnBtnViewTechTreeClicked();
		SWFTechTree tree = FrontEnd.Open<SWFTechTree>(() => FrontEnd.Top is UIStateTechTree);
		foreach (string name in new[] { "neutron scanner", "high energy focus" })
		{
			tree.OnSearchTextChange(name);
			Assert.StartsWith(node.key + "^", (string)FrontEnd.Calls(tree, "HighlightMatchingNodes").Last()[0]);
		}
		tree.OnTechInvestigate(node.key);
		FleetJobTests.Until(() => Civ.research.CurrentResearch == node || Civ.research.FutureResearch == node, "the node was not sent");
		tree.OnDoneClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
		for (int turn = 0; turn < 8 && !Civ.research.completedResearch.Contains(node); turn++)
		{
			Client.Send(new CheatResearch(Civ.ID));
			FrontEnd.EndTurn();
		}
		Assert.Contains(node, Civ.research.completedResearch);
		Assert.Contains(scanner, Civ.knownTechAchievements);
		Assert.True(Civ.GetBaseScannerRange() >= range + scanner.value, "the empire's scanner range is " + Civ.GetBaseScannerRange());
		Assert.True(((MajorCivilization)Server.GetUniverse().GetCivilizationByID(Civ.ID)).HasAchievement(scanner.key));

		// the design screen's list of special systems offers it, and a new design carries it
		SWFShipBlueprintManagement screen = DesignScreen(Civ.knownBlueprints.First(b => !b.IsObsolete() && b.hull.allowedShipDesign));
		screen.OnNewBluePrint();
		ShipHullType hull = ShipHullType.Get("hull_frigate");
		screen.OnShipTypeChange(hull.key);
		// room made on the weapon mounts (the hull's default design fills its space), and the special slot filled
		ShipModule weapon = Civ.knownShipModules.First(m => m.slot.key == "shipslot_weapon");
		Fit(screen, SWFShipBlueprintManagement.DropZone.Weapons, weapon.key);
		Fit(screen, SWFShipBlueprintManagement.DropZone.Specials, focus.key);
		Assert.Contains(focus.key + "^", (string)FrontEnd.Calls(screen, "OpenPopup").Last()[0]);
		screen.SetName("Bastion");
		screen.OnSaveBluePrint("Bastion", false);
		FleetJobTests.Until(() => Civ.knownBlueprints.Any(b => b.name == "Bastion"), "the design is not saved");
		Assert.Equal(new[] { focus }, Civ.knownBlueprints.Single(b => b.name == "Bastion").specials);
		screen.OnBtnBackClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame), "the design screen stays open, on top: " + FrontEnd.Top.GetType().Name);
		Assert.Empty(FrontEnd.Errors);
	}
}
