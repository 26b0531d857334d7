// The second program of a multiplayer match on this machine (Host.exe --join NAME), played through the screens'
// callbacks as a player clicks them: main menu → multiplayer → the browser lists the game named NAME → join → in the
// lobby it says "hello from the joiner" and, once the host's line has arrived in the chat, is ready → the match loads
// → it ends turn 0 (and closes the news) → at turn 1 it leaves the match for the main menu. It prints each step as "[join] ...".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Backend.Core;

static class Joiner
{
	public static bool Done;

	// One step a frame (false: not yet done).
	public static IEnumerable<bool> Play(string game)
	{
		while (!(Top() is UIStateMainMenu) || MainMenuController.Get() == null)
			yield return false;
		Screen<SWFMainMenu>().onMultiPlayerClicked();
		string id = null;
		Stopwatch refresh = Stopwatch.StartNew();
		while (id == null)
		{
			yield return false;
			SWFBrowser browser = Screen<SWFBrowser>();
			if (!(Top() is UIStateBrowser) || browser == null || browser.GetRoot() == null)
				continue;
			// the browser's list: one "id^name^players^type^size^age^mode^ping" entry a game, entries split by "|"
			string listed = Calls(browser, "FillGames").Select(c => (string)c[0]).LastOrDefault() ?? string.Empty;
			id = listed.Split('|').Select(g => g.Split('^')).Where(g => g.Length > 1 && g[1] == game).Select(g => g[0]).FirstOrDefault();
			if (refresh.ElapsedMilliseconds > 1000)
			{
				browser.onRefreshClicked();
				refresh.Reset();
				refresh.Start();
			}
		}
		Print("the browser lists " + game);
		Screen<SWFBrowser>().onJoinClicked(id);

		while (!(Top() is UIStateMatchSetup) || Humans() < 2)
			yield return false;
		Print("in the lobby with " + Humans() + " players");
		SWFChatWidget chat = Screen<SWFChatWidget>();
		chat.SendChat("hello from the joiner");
		while (!Calls(chat, "AddText").Any(c => ((string)c[0]).Contains("hello from the host")))
			yield return false;
		Print("chat: " + Calls(chat, "AddText").Select(c => (string)c[0]).First(c => c.Contains("hello from the host")));
		Screen<SWFMatchSetup>().SetPlayerReady();

		while (!(Top() is UIStateLoading))
			yield return false;
		Print("loading the match");
		while (!InGame())
			yield return false;
		Print("in the galaxy view at turn " + Client.GetUniverse().turn);
		Screen<SWFEmpireBottomBar>().OnBtnNextTurnClick(SWFEmpireBottomBar.TYPE_TURN);
		while (!InGame() || Client.GetUniverse().turn < 1)
		{
			// the turn's news, closed as the player closes it (escape)
			if (Top() is UIStateGNN)
				Top().OnEscape();
			yield return false;
		}
		Print("turn " + Client.GetUniverse().turn);

		Screen<SWFEmpireTopBar>().OnOptions(true);
		while (!(Top() is UIStateInGameOptions) || Screen<SWFInGameOptions>() == null)
			yield return false;
		Screen<SWFInGameOptions>().OnOptionClicked(4);
		Screen<SWFPopup>().OnPopupButtonClicked("OnPopupOk");
		// the fade-out's end (nothing is rendered here) loads the main menu
		VelnotoGame.Get().Endframe();
		while (!(Top() is UIStateMainMenu) || VelnotoGame.Get().GetState() != GameState.Menu)
			yield return false;
		Print("left the match");
		Done = true;
		yield return true;
	}

	static bool InGame()
	{
		return VelnotoGame.Get().GetState() == GameState.Game && Top() is UIStateGalaxy && Client.Get().IsPlayerTurn();
	}

	static int Humans()
	{
		return Client.GetUniverse().GetPlayers().Values.Count(p => !p.IsAIPlayer() && p.status == PlayerStatus.Connected);
	}

	static UIState Top() { return UIManager.Get() == null ? null : UIManager.Get().GetCurrentState(); }

	static T Screen<T>() where T : SWFMovie
	{
		return UIManager.Get().GetSFManager().GetMovieList().OfType<T>().LastOrDefault();
	}

	static List<object[]> Calls(SWFMovie movie, string method)
	{
		return movie.GetRoot().Calls.Where(c => c.Key == method).Select(c => c.Value).ToList();
	}

	static void Print(string line)
	{
		Console.WriteLine("[join] " + line);
	}
}
