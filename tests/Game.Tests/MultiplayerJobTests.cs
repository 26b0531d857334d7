using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Backend.Core;
using UnityEngine;
using Xunit;

// Multiplayer on this machine, over the GOG Galaxy stand-in (lobbies in a shared folder, packets over loopback): this
// program hosts a game through the screens; a second program, started as `Host.exe --join NAME` (host/Joiner.cs),
// finds it in its browser, joins and plays its part, printing what it sees.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class MultiplayerJobTests : IClassFixture<FrontEnd>
{
	static int Humans()
	{
		return Client.GetUniverse().GetPlayers().Values.Count(p => !p.IsAIPlayer() && p.status == PlayerStatus.Connected);
	}

	static bool Shown(SWFMovie movie, string method, Func<object[], bool> with)
	{
		return movie != null && FrontEnd.Calls(movie, method).Any(with);
	}

	[Fact]
	public void JoiningAGameNoLongerListedShowsTheFailure()
	{
		FrontEnd.Screen<SWFMainMenu>().onMultiPlayerClicked();
		SWFBrowser browser = FrontEnd.Open<SWFBrowser>(() => FrontEnd.Top is UIStateBrowser);

		// the browser's ids count from 10000
		browser.onJoinClicked("9999");

		SWFPopup popup = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
		Assert.Equal(Localization.Get().GetText("FE_CONNECTION_FAILED_POPUP_MESSAGE"), FrontEnd.Calls(popup, "SetData").Last()[1]);
		popup.OnPopupButtonClicked("OK");
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateBrowser));
		Assert.Equal(NetworkLayer.Mode.None, NetworkLayer.Get().GetMode());
		FrontEnd.Screen<SWFBrowser>().OnBtnBackClicked();
	}

	[Fact]
	public void TwoProgramsHostJoinChatAndPlayTurns()
	{
		string game = "job test " + Process.GetCurrentProcess().Id;
		FrontEnd.MainMenu();
		FrontEnd.Screen<SWFMainMenu>().onMultiPlayerClicked();
		FrontEnd.Open<SWFBrowser>(() => FrontEnd.Top is UIStateBrowser).onCreateClicked();
		FrontEnd.Screen<SWFCreateGame>().OnCreateGameClicked(game, false, false);
		SWFMatchSetup setup = FrontEnd.Open<SWFMatchSetup>(() => FrontEnd.Top is UIStateMatchSetup && Client.GetLocalPlayer() != null);
		Assert.True(NetworkLayer.Get().IsMultiplayerHost());
		setup.OnTurnTimerChanged("15");

		var said = new List<string>();
		string home = Path.Combine(Path.GetTempPath(), "joiner-" + Process.GetCurrentProcess().Id);
		var start = new ProcessStartInfo("mono", "Host.exe --data \"" + Data() + "\" --persistent \"" + Path.Combine(home, "persistent") + "\" --join \"" + game + "\"")
		{
			WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
			UseShellExecute = false,
			RedirectStandardOutput = true,
		};
		start.EnvironmentVariables["HOME"] = home;
		using (Process joiner = Process.Start(start))
			try
			{
				joiner.OutputDataReceived += (sender, line) => { if (line.Data != null && line.Data.StartsWith("[")) lock (said) said.Add(line.Data); };
				joiner.BeginOutputReadLine();
				Func<Func<string, bool>, bool> joinerSaid = line => { lock (said) return said.Any(line); };

				// the joiner finds the game and enters the lobby, where both see two players; the chat lines cross
				Assert.True(FrontEnd.RunUntil(() => Humans() == 2, 300), "nobody joined");
				SWFChatWidget chat = FrontEnd.Screen<SWFChatWidget>();
				Assert.True(FrontEnd.RunUntil(() => Shown(chat, "AddText", c => ((string)c[0]).Contains("]: hello from the joiner")), 120), "no chat line from the joiner");
				chat.SendChat("hello from the host <3");
				Assert.True(FrontEnd.RunUntil(() => Client.GetUniverse().GetPlayers().Values.All(p => p.IsAIPlayer() || p.ready), 120), "the joiner is not ready");
				Assert.True(FrontEnd.RunUntil(() => joinerSaid(l => l == "[join] in the lobby with 2 players"), 30));
				Assert.True(FrontEnd.RunUntil(() => joinerSaid(l => l.StartsWith("[join] chat: [<font color='#") && l.EndsWith("</font>]: hello from the host &lt;3</br>")), 30));

				// the host starts the match; both load it (the loading screen in its multiplayer view) and enter the galaxy
				setup.OnBtnStartGameClicked();
				SWFLoadingScreen loading = FrontEnd.Open<SWFLoadingScreen>(() => FrontEnd.Top is UIStateLoading);
				Assert.True(Shown(loading, "SetViewState", c => (bool)c[0]));
				FrontEnd.InGameAt(0);
				Assert.True(FrontEnd.RunUntil(() => joinerSaid(l => l == "[join] in the galaxy view at turn 0"), 120));

				// the joiner ends its turn: the host, the last one playing, sees the turn timer run; the turn ends when it
				// ends its turn too
				SWFMultiplayerBar bar = FrontEnd.Screen<SWFMultiplayerBar>();
				Assert.True(FrontEnd.RunUntil(() => Shown(bar, "SetTimerVisibility", c => (bool)c[0]), 120), "no turn timer");
				Assert.True(Shown(bar, "UpdateTimer", c => (string)c[0] == "00:15"));
				Assert.Equal(0, FrontEnd.Turn);
				FrontEnd.EndTurn();

				// at turn 1 the joiner leaves the match; the host goes on alone, the joiner's empire played by the AI
				Assert.True(FrontEnd.RunUntil(() => joiner.HasExited, 240), "the joiner did not leave");
				Assert.Equal(0, joiner.ExitCode);
				Assert.True(joinerSaid(l => l == "[join] turn 1") && joinerSaid(l => l == "[join] left the match"));
				Assert.True(FrontEnd.RunUntil(() => Client.GetUniverse().GetPlayers().Values.Any(p => p.left), 60), "the host did not see the joiner leave");
				FrontEnd.EndTurn();
			}
			finally
			{
				if (!joiner.HasExited)
					joiner.Kill();
				if (Directory.Exists(home))
					Directory.Delete(home, true);
			}
	}

	static string Data([CallerFilePath] string here = "") { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "../../data")); }
}

// The rules the multiplayer match rests on, run through the local server of a quick match.
public class MultiplayerRulesTests : IClassFixture<FrontEndMatch>
{
	static Universe Universe { get { return Client.GetUniverse(); } }

	// What the game logs (both threads) while the action runs, until the condition holds on it.
	static string Logged(System.Action act, System.Func<string, bool> until = null)
	{
		var log = new System.Text.StringBuilder();
		Application.LogCallback keep = (message, trace, type) => { lock (log) log.AppendLine(message); };
		System.Func<string> text = () => { lock (log) return log.ToString(); };
		Application.logMessageReceivedThreaded += keep;
		try
		{
			act();
			if (until != null)
				Assert.True(FrontEnd.RunUntil(() => until(text())), "not logged");
		}
		finally { Application.logMessageReceivedThreaded -= keep; }
		return text();
	}

	[Fact]
	public void TurnTimerRunningOutEndsTheHumansTurn()
	{
		// The server counts the time in its players' stage, which starts with the first new turn.
		FrontEnd.EndTurn();
		int turn = Universe.turn;
		Client.LockServer();
		try
		{
			Universe server = Server.GetUniverse();
			server.StartTurnTimer();
			Assert.False(server.multiplayerTimer != null && server.multiplayerTimer.IsRunning, "a turn timer in single player");
			// The clock StartTurnTimer starts when two humans play online, one second long.
			server.MultiplayerTurnTime = 1;
			server.multiplayerTimer = Stopwatch.StartNew();
		}
		finally { Client.UnlockServer(); }

		Assert.True(FrontEnd.RunUntil(() => Universe.turn > turn && Client.Get().ClientCanPassTurn(), 120), "the timer did not end the turn");
	}

	[Fact]
	public void OutOfSyncInSinglePlayerGivesTheServerTheClientUniverse()
	{
		Client.GetLocalPlayerCivilization().billionCredits += 500;
		string log = Logged(FrontEnd.EndTurn);

		Assert.Contains("game out of sync", log);
		Assert.False(Client.Get().OutOfSync);
		Client.LockServer();
		try { Assert.Equal(Client.GetLocalPlayerCivilization().billionCredits, Server.GetUniverse().GetCivilizationByID(Client.GetLocalCivilizationID()).billionCredits); }
		finally { Client.UnlockServer(); }
		FrontEnd.EndTurn();
	}

	[Fact]
	public void DebugUniverseMakesTheServerCompareTheClientUniverse()
	{
		Universe sent = GameSerializer.Clone(Universe);
		sent.GetCivilizationByID(Client.GetLocalCivilizationID()).billionCredits += 500;
		try
		{
			string log = Logged(() => Client.Send(new ActionDebugUniverse(sent)), l => l.Contains("-- End Debug Universe"));
			Assert.True(Client.Get().OutOfSync);
			Assert.Contains("A total of 1 were found", log);
			Assert.Contains("Player-Remote Universe." + Universe.GetChecksumName() + "Civilization", log);
		}
		finally { Client.Get().OutOfSync = false; }
	}
}
