using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.MatchSetup;
using Backend.Settlements;
using UnityEngine;
using Xunit;

// A single-player match started as TestGame starts it (the human, three AIs, the Orion civilization), but the
// human is not under auto-play: the test plays it, sending actions with the Client and ending turns.
public class PlayerMatch : IDisposable
{
	readonly GameObject game;
	readonly string temp = FrontEnd.Folders("player-match");
	readonly Answerer answerer = new Answerer();

	public PlayerMatch()
	{
		FrontEnd.NewProcess();
		Errors.Clear();
		Application.logMessageReceivedThreaded += OnLog;
		game = new GameObject("PlayerMatch");
		game.AddComponent<Game>();
		EngineHost.RunFrame();
		Errors.Clear();
		Client.Get().RegisterMessageObserver<MessageAudienceFrontend>(answerer);
		Client.Get().RegisterMessageObserver<MessageOnCombat>(answerer);
		Client.Get().RegisterMessageObserver<MessageGalacticCouncil>(answerer);
		Answerer.Forget();
	}

	// Errors and exceptions the game logged (both threads) since the match started.
	public static readonly List<string> Errors = new List<string>();

	static void OnLog(string message, string trace, LogType type)
	{
		if (type == LogType.Error || type == LogType.Exception)
			lock (Errors) Errors.Add(message);
	}

	public static Universe Universe { get { return Client.GetUniverse(); } }

	public static MajorCivilization Civ { get { return (MajorCivilization)Client.GetLocalPlayerCivilization(); } }

	// The first contact with an AI empire, made as DiplomacyComponent.OnTurn makes it once both know each other (the AIs
	// explore too little for a test to wait for it); returns the player's relationship with it.
	public static Relationship Meet()
	{
		if (Civ.diplomacy.relationships.Count == 0)
		{
			int me = Civ.ID, ai = Universe.MajorCivilizations.First(c => c != Civ && c.IsAlive).ID;
			InBoth(u => ((MajorCivilization)u.GetCivilizationByID(me)).diplomacy.ContactCivilization((MajorCivilization)u.GetCivilizationByID(ai)));
		}
		return Civ.diplomacy.relationships.Values.First();
	}

	// A set-up made as the game makes a change: in the server's universe (under its lock), then in the player's.
	public static void InBoth(Action<Universe> change)
	{
		Client.LockServer();
		try { change(Server.GetUniverse()); }
		finally { Client.UnlockServer(); }
		change(Universe);
	}

	// Runs frames until the condition holds (true) or the timeout passes (false).
	public static bool RunUntil(Func<bool> condition, double seconds = 30)
	{
		var clock = Stopwatch.StartNew();
		while (!condition())
		{
			if (clock.Elapsed.TotalSeconds > seconds)
				return false;
			EngineHost.RunFrame();
		}
		return true;
	}

	// Sends the action as a screen would and runs frames until the client universe shows the result.
	public static void Send(Packet action, Func<bool> done, double seconds = 30)
	{
		Client.Send(action);
		Assert.True(RunUntil(done, seconds), "no result of " + action.GetType().Name);
	}

	// The empire's focus on research (the empire screen's focus buttons), for tests that wait for a research.
	public static void FocusOnResearch()
	{
		if (Civ.empireFocus != Colony.FocusType.Research)
			Send(new ActionChangeEmpireFocus(Civ, Colony.FocusType.Research), () => Civ.empireFocus == Colony.FocusType.Research);
	}

	// Ends the local player's turn (as the next-turn button does) and waits for the next one.
	public static void EndTurn()
	{
		int turn = Universe.turn;
		Assert.True(Client.Get().NextTurn(), "the turn could not be ended");
		// a simulated battle may run to its time-out (TacticalRealtime: a minute and more) before the old simulation decides it
		Assert.True(RunUntil(() => { Answerer.AnswerHeld(); return Universe.turn > turn && Client.Get().ClientCanPassTurn(); }, 150), "no new turn after " + turn);
	}

	// What holds the turn until the player answers: a deal an AI proposes (accepted, as on the audience screen), an AI's
	// attack on the player's fleet or colony (simulated as SWFCombatFleet.OnSimulateClick for the defender, the lock
	// released as UIStateCombat releases it when the combat screen closes) and the council's call to vote (abstained, as
	// SWFGalacticCouncil.VoteRace with neither candidate).
	class Answerer : IMessageReceiver
	{
		static readonly List<Message> held = new List<Message>();

		public void OnMessage(Message message) { lock (held) held.Add(message); }

		// what an earlier match left unanswered
		public static void Forget() { lock (held) held.Clear(); }

		public static void AnswerHeld()
		{
			lock (held)
			{
				foreach (MessageAudienceFrontend m in held.OfType<MessageAudienceFrontend>().Where(m => m.IsAILocked() && m.IsDealProposal()))
					Client.Send(new ActionResponseDeal(Civ.GetRelationshipWith(Universe.GetCivilizationByID(m.GetSenderID())).GetInverseRelationship(), m.dealProposalType, Relationship.DealResponseType.GENERIC, m.GetDeal().GetOffer(), m.GetDeal().GetDemand(), true));
				foreach (MessageOnCombat m in held.OfType<MessageOnCombat>().Where(m => m.isPreCombat && m.aiLockID >= 0))
				{
					Client.Send(new ActionFleetAttackResult(m.attacker.fleetID, m.defender.fleetID, m.aiLockID, m.tacticalProfile, true, true, false));
					Client.Send(new ActionReleaseAILock(m.aiLockID));
				}
				if (held.OfType<MessageGalacticCouncil>().Any())
					Client.Send(new ActionCouncilVote(Civ, null, Universe.galacticCouncil));
				held.Clear();
			}
		}
	}

	public void Dispose()
	{
		Application.logMessageReceivedThreaded -= OnLog;
		Client.Get().UnregisterMessageObserver<MessageAudienceFrontend>(answerer);
		Client.Get().UnregisterMessageObserver<MessageOnCombat>(answerer);
		Client.Get().UnregisterMessageObserver<MessageGalacticCouncil>(answerer);
		Client.Get().ShutdownClient();
		UnityEngine.Object.Destroy(game);
		EngineHost.RunFrame();
		Directory.Delete(temp, true);
	}

	class Game : MonoBehaviour, BaseGame
	{
		Client client;

		void Awake()
		{
			// One client per process (a second one throws): a later match reuses it, as the game does for its next match,
			// but with the settings a new client starts with (an earlier class's match setup stored its own as the session's:
			// a pre-warp start left the empire without the average start's techs)
			client = Client.Get();
			if (client == null)
			{
				Universe.InitializeGameData();
				ProtoBufModelBuilder.Build();
				client = new Client(this);
			}
			else
			{
				client.Rebind(this);
				Client.ResetSessionConfig();
				client.ResetGame();
			}
			client.CreateSinglePlayer("race_humans");
			NetworkLayer.Get().WaitForLocalPackets();
			Client.Send(new ActionAddRemoveAI("race_alkari"));
			Client.Send(new ActionAddRemoveAI("race_bulrathi"));
			Client.Send(new ActionAddRemoveAI("race_psilons"));
			NetworkLayer.Get().WaitForLocalPackets();
			Client.LockServer();
			try { Server.Get().CreateAIPlayer(OrionCivilization.RACE_KEY, true); }
			finally { Client.UnlockServer(); }
			NetworkLayer.Get().WaitForLocalPackets();
			// internal: TestGame, in the game's assembly, calls it directly
			typeof(Client).GetMethod("CreateUniverse", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(client, null);
			client.InitializeUniverse();
			client.Start();
			Client.LockServer();
			try { Server.GetUniverse().isStarted = true; }
			finally { Client.UnlockServer(); }
			NetworkLayer.Get().WaitForLocalPackets();
		}

		void Update() { client.Update(); }

		public bool CanPassTurn() { return client.ClientCanPassTurn(); }
		public void OnConnectionFailed() { }
		public void DoChangeTurn() { }
		public void OnMigrationComplete() { }
		public void OnEnteredPlayersStage() { }
		public void RequestApplicationQuit(bool calledByOnApplicationQuit = false) { }
		public IEnumerator Load(Universe u, ConfigGame config) { return null; }
	}
}
