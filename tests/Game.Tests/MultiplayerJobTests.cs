using System.Diagnostics;
using Backend.Core;
using UnityEngine;
using Xunit;

// Multiplayer on this machine: GOG Galaxy cannot start (its stand-in's InitLocal throws), so NetworkLayer.Initialize
// leaves the game without a network (it creates no other back end) and turns multiplayer off. What the jobs do in
// the single-player match, through the local server, is tested here; the class below tests the "no network" paths.
public class MultiplayerJobTests : IClassFixture<PlayerMatch>
{
	static Universe Universe { get { return PlayerMatch.Universe; } }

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
				Assert.True(PlayerMatch.RunUntil(() => until(text())), "not logged");
		}
		finally { Application.logMessageReceivedThreaded -= keep; }
		return text();
	}

	[Fact]
	public void ChatReachesTheClientThroughTheServer()
	{
		string said = null;
		Player who = null;
		DelegateOnChat before = Client.Get().CBOnChat;
		Client.Get().CBOnChat = (message, player) => { said = message; who = player; };
		try
		{
			PlayerMatch.Send(new ActionChat("hello", false), () => said != null);
			Assert.Equal("hello", said);
			Assert.Same(Client.GetLocalPlayer(), who);
		}
		finally { Client.Get().CBOnChat = before; }
	}

	[Fact]
	public void TurnTimerRunningOutEndsTheHumansTurn()
	{
		// The server counts the time in its players' stage, which starts with the first new turn.
		PlayerMatch.EndTurn();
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

		Assert.True(PlayerMatch.RunUntil(() => Universe.turn > turn && Client.Get().ClientCanPassTurn(), 120), "the timer did not end the turn");
	}

	[Fact]
	public void OutOfSyncInSinglePlayerGivesTheServerTheClientUniverse()
	{
		Client.GetLocalPlayerCivilization().billionCredits += 500;
		string log = Logged(PlayerMatch.EndTurn);

		Assert.Contains("game out of sync", log);
		Assert.False(Client.Get().OutOfSync);
		Client.LockServer();
		try { Assert.Equal(Client.GetLocalPlayerCivilization().billionCredits, Server.GetUniverse().GetCivilizationByID(Client.GetLocalCivilizationID()).billionCredits); }
		finally { Client.UnlockServer(); }
		PlayerMatch.EndTurn();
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

public class MultiplayerWithoutNetworkTests : IClassFixture<PlayerMatch>
{
	[Fact]
	public void BrowseFindsNoGames()
	{
		bool listed = false;
		System.Action heard = () => listed = true;
		Client.Get().CBOnGameListUpdated += heard;
		try
		{
			Assert.False(Client.Get().multiplayerAvailable);
			NetworkLayer.Get().RefreshGameList();
			PlayerMatch.RunUntil(() => listed, 1);
			Assert.False(listed);
			Assert.Empty(NetworkLayer.Get().Games);
		}
		finally { Client.Get().CBOnGameListUpdated -= heard; }
	}

	[Fact]
	public void JoinReachesNoHost()
	{
		Client.Get().JoinGame(1);
		PlayerMatch.RunUntil(() => NetworkLayer.Get().IsConnectedToHost(), 2);
		Assert.False(NetworkLayer.Get().IsConnectedToHost());
		Assert.Null(Client.GetLocalPlayer());
		Assert.Equal(ClientState.PreMatch, Client.Get().GetState());
	}

	[Fact]
	public void HostStartsTheServerButGetsNoLobby()
	{
		Client.Get().ResetGame();
		Assert.True(Client.Get().CreateHost("test game"));
		Assert.True(NetworkLayer.Get().IsMultiplayerHost());
		Assert.Equal(ServerState.Prematch, Server.Get().GetState());
		// Only the platform network's "lobby created" answer connects the host to its own server.
		PlayerMatch.RunUntil(() => Client.GetLocalPlayer() != null, 2);
		Assert.Null(Client.GetLocalPlayer());
	}
}
