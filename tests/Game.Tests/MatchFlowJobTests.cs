using System;
using System.IO;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.MatchSetup;
using Backend.Research;
using Backend.Settlements;
using UnityEngine;
using Xunit;

// A single-player match through the program's screens on the booted program, in the order written: a custom race
// in the match set-up, a quick match started, turns ended by hand and by auto-turn, saved, rewound, loaded, left,
// continued, and the quit last.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class MatchFlowJobTests : IClassFixture<FrontEnd>
{
	const string SaveName = "match-flow";

	// The title of the popup on top (its movie gets its Flash root a frame after it is made).
	static string PopupTitle()
	{
		SWFPopup popup = FrontEnd.Screen<SWFPopup>();
		Assert.True(FrontEnd.RunUntil(() => popup.GetRoot() != null));
		return (string)FrontEnd.Calls(popup, "SetData").Last()[0];
	}

	static void ClickPopup(string button)
	{
		FrontEnd.Screen<SWFPopup>().OnPopupButtonClicked(button);
	}

	static SWFInGameOptions InGameOptions()
	{
		// the top bar's button answers only in the player's turn (one that the auto-turn passed may still be played out),
		// and the turn's news, when it comes, closes the options (StageGNNView.PushUIGNNState): the news played first
		FrontEnd.NewsPlayed(FrontEnd.Answer);
		FrontEnd.Screen<SWFEmpireTopBar>().OnOptions(true);
		return FrontEnd.Open<SWFInGameOptions>(() => FrontEnd.Top is UIStateInGameOptions);
	}

	[Fact]
	public void CustomRaceTakesThePlayersSeatInTheMatchSetup()
	{
		FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
		FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).onNewGameClicked();
		SWFRaceSelection races = FrontEnd.Open<SWFRaceSelection>(() => FrontEnd.Top is UIStateRaceSelection);
		races.OnRaceSelected("race_klackon", string.Empty);
		races.OnNextClicked();
		SWFMatchSetup setup = FrontEnd.GlideTo<SWFMatchSetup>(() => FrontEnd.Top is UIStateMatchSetup);
		Assert.True(FrontEnd.RunUntil(() => Client.GetLocalPlayer() != null && Client.GetLocalPlayer().raceKey == "race_klackon"));

		setup.CustomizeRace();
		SWFCustomRacePopup popup = FrontEnd.Open<SWFCustomRacePopup>(() => FrontEnd.Top is UIStateCustomRacePopup);
		RacialPerk perk = SerializedData<RacialPerk>.ToArray().First(p => p.levels.Count > 1 && !p.isHiddenPerk);
		popup.SetPerk(perk.key, 1);
		// an uber planet other than the grassland world
		RacialPerk uber = RacialPerk.Get(RacialPerk.UBER_PLANET);
		Assert.Contains("Tropical World", (string)FrontEnd.Calls(popup, "SetData").Last()[0]);
		popup.SetPerk(uber.key, uber.levels.FindIndex(l => l.value == "techapp_uber_tropical"));
		popup.OnDoneClicked("Tester", "race_klackon", 1);

		Assert.True(FrontEnd.RunUntil(() => Client.GetLocalPlayer().raceKey == "race_klackon_custom"));
		Client.LockServer();
		try
		{
			ConfigGame.ConfigCustomRace race = Server.Get().config.customRaces.Single();
			Assert.Equal("Tester", race.emperorName);
			Assert.Equal(1, race.racialPerksConfig[perk.key]);
		}
		finally
		{
			Client.UnlockServer();
		}
		RaceType custom = SerializedData<RaceType>.Get("race_klackon_custom");
		Assert.True(custom.isCustom);
		// the perk value that the uber planet's tech app requires of the race
		Assert.Same(TechApplication.Get("techapp_uber_tropical"), uber.GetLevelValue(custom.GetAllRacialPerks()[uber]));
	}

	[Fact]
	public void QuickMatchStartsAndEntersTheGame()
	{
		FrontEnd.QuickMatch();
		Assert.Equal(Client.GetRecommendedPlayersForCurrentConfig() - 1, Client.GetUniverse().GetPlayers().Values.Count(p => p.type == PlayerType.AI && SerializedData<RaceType>.Get(p.raceKey).type == MajorCivilization.TYPE));
		Assert.NotEmpty(Client.GetLocalPlayerCivilization().Colonies);
	}

	[Fact]
	public void EndTurnButtonPassesTheTurn()
	{
		FrontEnd.EndTurn();
	}

	[Fact]
	public void AutoTurnPassesTurnsUntilSwitchedOff()
	{
		// what stops the auto-turn dealt with first on the screens: every fleet put to sleep on the fleet control, a
		// research chosen on the research screen and a production on each planet screen (the dearest, so none ends soon)
		MajorCivilization civ = (MajorCivilization)Client.GetLocalPlayerCivilization();
		StageGalaxyView map = GameStage.Ref.GetStage<StageGalaxyView>();
		foreach (Fleet fleet in civ.fleets.ToArray())
		{
			map.FocusCameraOnFleetAndSelect(fleet);
			SWFFleetControl control = FrontEnd.Screen<SWFFleetControl>();
			Assert.True(FrontEnd.RunUntil(() => map.fleetIcons2D.IsAnyFleetSelected() && control.SelectedShips.All(s => s.Reference.GetFleet() == fleet)));
			control.OnMouseUpSleep();
			map.UnselectFleet();
		}
		FrontEnd.Screen<SWFEmpireTopBar>().OnResearchClick();
		SWFResearchManagement research = FrontEnd.Open<SWFResearchManagement>(() => FrontEnd.Top is UIStateResearch);
		Technology tech = civ.research.availableTechnologies.Where(t => !t.technology.IsBranchedNode()).OrderByDescending(t => t.technology.GetCost(Client.GetUniverse())).First().technology;
		research.OnTechInvestigate(tech.key);
		Assert.True(FrontEnd.RunUntil(() => civ.research.CurrentResearch == tech));
		research.OnBtnBackClicked();
		foreach (Colony colony in civ.Colonies)
		{
			Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
			map.ChangeToPlanetView(colony.ColonizedPlanet.ID);
			FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet).OpenBuildPopup();
			SWFBuildPopup popup = FrontEnd.Open<SWFBuildPopup>(() => ((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen());
			popup.OnBuildItem((int)SWFBuildPopup.BuildTypes.STRUCTURE, colony.GetAvailableStructures().OrderByDescending(t => t.GetProductionCost(Client.GetUniverse())).First().key);
			Assert.True(FrontEnd.RunUntil(() => colony.ProductionQueue.Length > 0));
			FrontEnd.Top.OnEscape();
			FrontEnd.Top.OnEscape();
		}
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.InGame() && FleetHelper.GetIdleFleets(civ).Count == 0));
		SWFAutoTurn autoTurn = FrontEnd.Screen<SWFAutoTurn>();

		autoTurn.OnAutoTurnClicked(true);
		int turn = FrontEnd.Turn;
		FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNextTurnClick(SWFEmpireBottomBar.TYPE_TURN);
		// the turns pass by themselves (the news, when it comes, closed as the player closes it)
		Assert.True(FrontEnd.RunUntil(() => { if (FrontEnd.Top is UIStateGNN) FrontEnd.Top.OnEscape(); return FrontEnd.Turn >= turn + 3; }, 90), "turn " + FrontEnd.Turn);
		Assert.True(VelnotoGame.Get().IsRunningAutoTurn());

		autoTurn.OnAutoTurnClicked(false);
		Assert.False(VelnotoGame.Get().IsRunningAutoTurn());
		Assert.True(FrontEnd.RunUntil(() => { if (FrontEnd.Top is UIStateGNN) FrontEnd.Top.OnEscape(); return FrontEnd.InGame() && Client.Get().ClientCanPassTurn(); }, 60));
		turn = FrontEnd.Turn;
		var clock = System.Diagnostics.Stopwatch.StartNew();
		FrontEnd.RunUntil(() => clock.Elapsed.TotalSeconds > 5);
		Assert.Equal(turn, FrontEnd.Turn);

		// a blocking notification (a colony with nothing to build) holds the running auto-turn until it is dealt with
		Colony home = civ.Colonies.First();
		map.ChangeToPlanetView(home.ColonizedPlanet.ID);
		FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet).OnClearQueue();
		Assert.True(FrontEnd.RunUntil(() => home.ProductionQueue.Length == 0));
		FrontEnd.Top.OnEscape();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
		autoTurn.OnAutoTurnClicked(true);
		FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNextTurnClick(SWFEmpireBottomBar.TYPE_TURN);
		Assert.True(FrontEnd.RunUntil(() => { if (FrontEnd.Top is UIStateGNN) FrontEnd.Top.OnEscape(); return FrontEnd.Turn == turn + 1 && FrontEnd.InGame() && map.HasBlockingNotifications(); }, 60), "turn " + FrontEnd.Turn);
		clock.Restart();
		FrontEnd.RunUntil(() => clock.Elapsed.TotalSeconds > 5);
		Assert.Equal(turn + 1, FrontEnd.Turn);
		Assert.True(VelnotoGame.Get().IsRunningAutoTurn());
		map.ChangeToPlanetView(home.ColonizedPlanet.ID);
		FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet).OpenBuildPopup();
		FrontEnd.Open<SWFBuildPopup>(() => ((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen()).OnBuildItem((int)SWFBuildPopup.BuildTypes.STRUCTURE, home.GetAvailableStructures().OrderByDescending(t => t.GetProductionCost(Client.GetUniverse())).First().key);
		Assert.True(FrontEnd.RunUntil(() => home.ProductionQueue.Length > 0));
		FrontEnd.Top.OnEscape();
		FrontEnd.Top.OnEscape();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
		FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNextTurnClick(SWFEmpireBottomBar.TYPE_TURN);
		Assert.True(FrontEnd.RunUntil(() => { if (FrontEnd.Top is UIStateGNN) FrontEnd.Top.OnEscape(); return FrontEnd.Turn >= turn + 3; }, 90), "turn " + FrontEnd.Turn);
		autoTurn.OnAutoTurnClicked(false);
		Assert.True(FrontEnd.RunUntil(() => { if (FrontEnd.Top is UIStateGNN) FrontEnd.Top.OnEscape(); return FrontEnd.InGame() && Client.Get().ClientCanPassTurn(); }, 60));
	}

	[Fact]
	public void SaveWritesTheMatchAndAsksBeforeOverwriting()
	{
		SWFInGameOptions options = InGameOptions();
		options.OnOptionClicked(0);
		SWFInGameSave save = FrontEnd.Open<SWFInGameSave>(() => FrontEnd.Top is UIStateInGameSave);

		save.OnSaveClicked(SaveName);
		Assert.Equal(FrontEnd.Turn, TimelineManager.Get().GetSaveGame(SaveName).lastTurn);
		Assert.IsType<UIStateInGameOptions>(FrontEnd.Top);

		// an existing name: the popup asks first (cancelled: nothing written)
		options.OnOptionClicked(0);
		save = FrontEnd.Open<SWFInGameSave>(() => FrontEnd.Top is UIStateInGameSave);
		string file = Path.Combine(TimelineManager.JenkinsFolder, SaveName + ".save");
		DateTime written = File.GetLastWriteTimeUtc(file);
		save.OnSaveClicked(SaveName);
		Assert.Equal("POPUP_CONFIRMATION_TITLE", PopupTitle());
		ClickPopup("OnPopupCancel");
		Assert.Equal(written, File.GetLastWriteTimeUtc(file));

		// the working save (it exists: the overwrite is confirmed) is refused
		save.OnSaveClicked(TimelineManager.Get().GetDefaultSave());
		ClickPopup("OnPopupOk");
		Assert.Equal("FE_ERROR", PopupTitle());
		ClickPopup("OnPopupOk");
		save.OnCancelClicked();
		options.OnDoneClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame));
	}

	[Fact]
	public void TimelineRewindsToAnEarlierTurn()
	{
		FrontEnd.EndTurn();
		FrontEnd.Screen<SWFEmpireTopBar>().OnTimelineClicked();
		SWFTimeLapse timeLapse = FrontEnd.Open<SWFTimeLapse>(() => FrontEnd.Top is UIStateTimeLapse);

		timeLapse.SelectTurn(1);
		ClickPopup("OnPopupOk");

		FrontEnd.InGameAt(1);
		Assert.False(TimelineManager.Get().CanRewindTo(2));
	}

	[Fact]
	public void LoadInTheMatchReplacesItWithTheSave()
	{
		int saved = TimelineManager.Get().GetSaveGame(SaveName).lastTurn;
		InGameOptions().OnOptionClicked(1);
		SWFSaveLoad load = FrontEnd.Open<SWFSaveLoad>(() => FrontEnd.Top is UIStateSaveLoad);

		load.OnLoadSavegame(SaveName);
		ClickPopup("OnPopupOk");

		FrontEnd.InGameAt(saved);
	}

	[Fact]
	public void ExitToMenuLeavesTheMatch()
	{
		FrontEnd.EndTurn();
		InGameOptions().OnOptionClicked(4);
		ClickPopup("OnPopupOk");

		// the camera fades out, and the fade's end handler Endframe loads the menu (nothing is rendered here, so the
		// fade itself never ends)
		Assert.True(GameStage.Ref.gameCamera.GetComponent<CustomCameraPostFX>().isFadeOut);
		VelnotoGame.Get().Endframe();
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu && VelnotoGame.Get().GetState() == GameState.Menu && MainMenuController.Get() != null));
		Assert.Equal(ClientState.Initial, Client.Get().GetState());
	}

	[Fact]
	public void ContinueResumesTheLastTurn()
	{
		int last = TimelineManager.Get().GetSaveGame(TimelineManager.Get().GetDefaultSave()).lastTurn;
		FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
		FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).OnContinueMatchClicked();

		FrontEnd.InGameAt(last);
	}

	[Fact]
	public void QuitEndsTheProgramAfterTheShutdown()
	{
		FrontEnd.MainMenu();
		FrontEnd.Screen<SWFMainMenu>().onExitGameClicked();

		Assert.False(EngineHost.QuitRequested);
		Assert.True(FrontEnd.RunUntil(() => EngineHost.QuitRequested));
		Assert.False(UIManager.Get());
	}
}
