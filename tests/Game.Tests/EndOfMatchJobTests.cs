using System.IO;
using System.Linq;
using Backend.Core;
using Xunit;

// A single-player match set up with a turn limit on the match setup screen and played to it: the winner's cinematic
// plays, then the popup comes on top, and closing it ends the match; a victory that has its cinematic plays it before
// the popup, where the player may play on.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class EndOfMatchJobTests : IClassFixture<FrontEnd>
{
	[Fact]
	public void TurnLimitShowsTheWinnersPopupThatEndsTheMatch()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		// a hall of fame of one row, as the game writes its own, that the winner's score beats
		string hallOfFame = TimelineManager.Get().GetSavesFolder() + "/HallOfFame.ucp";
		File.WriteAllText(hallOfFame, "Orbitron|RACE_TYPE_SILICOID_RACE_NAME|DIFFICULTY_HARD|0");
		try
		{
			FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
			FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).onNewGameClicked();
			SWFRaceSelection races = FrontEnd.Open<SWFRaceSelection>(() => FrontEnd.Top is UIStateRaceSelection);
			races.OnRaceSelected("race_humans", string.Empty);
			races.OnNextClicked();
			SWFMatchSetup setup = FrontEnd.GlideTo<SWFMatchSetup>(() => FrontEnd.Top is UIStateMatchSetup);
			Assert.True(FrontEnd.RunUntil(() => Client.GetLocalPlayer() != null && Client.GetUniverse().GetPlayers().Count == Client.GetRecommendedPlayersForCurrentConfig()));
			// a start without colony ships: no AI founds a second colony before the limit (one that did outscored the
			// Humans), and their credits keep their score the best (a tie goes to the first empire, the player's)
			setup.OnStartingPointChanged("pre_warp");
			setup.OnEndTurnsChanged(true, "2");
			setup.OnBtnStartGameClicked();
			FrontEnd.Open<SWFLoadingScreen>(() => FrontEnd.Top is UIStateLoading && !VelnotoGame.IsLoading && Client.GetLocalPlayer().civilizationID != -1).OnKeyPressed();
			FrontEnd.InGameAt(0);
			Assert.Equal(2, Client.GetUniverse().ExcellenceVictoryTurnLimit);
			FrontEnd.EndTurn();

			// the last turn: the best score wins at its end, and its cinematic plays before the popup
			FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNextTurnClick(SWFEmpireBottomBar.TYPE_TURN);
			Assert.True(FrontEnd.RunUntil(() => { FrontEnd.Answer(); return FrontEnd.Top is UIStateCinematicVictory; }, 60), "no cinematic, on top: " + FrontEnd.Top.GetType().Name);
			// the hall of fame that the winner's score enters, then the winner's popup
			SWFPopup entered = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
			Assert.Equal("FE_HALL_OF_FAME", (string)FrontEnd.Calls(entered, "SetData").Last()[0]);
			entered.OnPopupButtonClicked("OnPopupCancel");
			Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateEndGamePopup), "no winner's popup, on top: " + FrontEnd.Top.GetType().Name);
			SWFVictoryPopup popup = FrontEnd.Open<SWFVictoryPopup>(() => true);
			Assert.Contains("_VICTORY_EXCELLENCE_DESCRIPTION", (string)FrontEnd.Calls(popup, "SetData").Last()[0]);
			popup.OnBtnBackClicked();
			// the end of the camera's fade-out (nothing is rendered here, so the fade itself never ends)
			VelnotoGame.Get().Endframe();
			Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu && VelnotoGame.Get().GetState() == GameState.Menu), "not back in the main menu");
			Assert.Empty(FrontEnd.Errors);

			// the winner's row holds the keys the hall of fame (on the single-player screen) shows translated
			Assert.Contains("|RACE_TYPE_HUMAN_RACE_NAME|DIFFICULTY_AVERAGE|", File.ReadAllText(hallOfFame).Split('^')[0]);
			FrontEnd.Open<SWFMainMenu>(() => FrontEnd.Top is UIStateMainMenu && MainMenuController.Get() != null).onSinglePlayerClicked();
			FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).OnQuickMatchClicked(true);
			SWFPopup hall = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
			string shown = (string)FrontEnd.Calls(hall, "SetData").Last()[1];
			Assert.Contains("<br>Humans", shown);
			Assert.Contains("<br>Average", shown);
			Assert.DoesNotContain("RACE_TYPE_", shown);
			hall.OnPopupButtonClicked("OnPopupCancel");
		}
		finally
		{
			// the next match finds no hall of fame, and the match setup its average start (this match saved pre-warp as the default)
			File.Delete(hallOfFame);
			UserSettings.GetSettings(UserSettings.Type.UCP).Set("startPoint", "average");
		}
	}

	[Fact]
	public void CinematicVictoryPlaysBeforeThePopupWhereThePlayerPlaysOn()
	{
		FrontEnd.QuickMatch();
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		// what the client's universe reports when its military check finds the player the last major alive
		Client.GetUniverse().OnVictoryAchieved(PlayerMatch.Civ, Universe.VictoryType.Military);
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateCinematicVictory), "no cinematic, on top: " + FrontEnd.Top.GetType().Name);
		Assert.IsType<StageCinematicVictoryView>(GameStage.Ref.CurrentStage);
		SWFVictoryPopup popup = FrontEnd.Open<SWFVictoryPopup>(() => FrontEnd.Top is UIStateEndGamePopup);
		Assert.IsType<StageGalaxyView>(GameStage.Ref.CurrentStage);
		popup.OnContinuePlayingClicked();
		FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup).OnPopupButtonClicked("OnPopupOk");
		FrontEnd.InGameAt(0);
		FrontEnd.EndTurn();
		Assert.Empty(FrontEnd.Errors.Where(e => e != "HallOfFame.cfg not found!"));
	}
}
