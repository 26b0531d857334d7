using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Backend.Core;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The program booted as the host boots it (the first scene, SecureLogin, with LoginScreen; Startup: the boot root and
// VelnotoInit; then MainMenu) up to the main menu; the tests click through the screens by calling their callbacks and run
// frames until the result shows.
public class FrontEnd : IDisposable
{
	readonly string temp = FrontEnd.Folders("front-end");

	public FrontEnd()
	{
		Application.logMessageReceivedThreaded += OnLog;
		Boot();
	}

	static void Boot()
	{
		NewProcess();
		Scenes.Register();
		EngineHost.RegisterScene("Empty", () => { });
		Scenes.Start();
		if (!RunUntil(InMainMenu))
			throw new InvalidOperationException("the boot did not reach the main menu");
	}

	// The program started again in the same folders (after it quit), as the next start of the player finds them: the user's
	// settings and the languages are read again from them.
	public static void Restart()
	{
		Stop();
		EngineHost.SetPaths(Application.dataPath, Application.persistentDataPath);
		typeof(UserSettings).TypeInitializer.Invoke(null, null);
		typeof(Localization).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		Boot();
	}

	// The engine stand-in's folders for a test class: the repository's data, and a persistent folder of its own
	// (returned), with the saves in it.
	public static string Folders(string name)
	{
		string temp = Path.Combine(Path.GetTempPath(), name + "-" + Process.GetCurrentProcess().Id);
		EngineHost.SetPaths(Path.GetFullPath(Path.Combine(Here(), "../../data")), temp);
		TimelineManager.JenkinsFolder = Path.Combine(temp, "Saves");
		Directory.CreateDirectory(TimelineManager.JenkinsFolder);
		return temp;
	}

	// A test class starts the program as a new process would: VelnotoGame.Awake and TestGame.Awake make the process's
	// one client (a client an earlier class left would shut the new one's network down in its finalizer), the
	// save manager takes its folder (TimelineManager.JenkinsFolder) when it is first used, and VelnotoGame.Awake gives
	// the asset manager its default resources once.
	public static void NewProcess()
	{
		typeof(TimelineManager).GetField("self", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		typeof(AssetManager).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		typeof(AssetManager).GetField("assetsCache", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		if (Client.Get() == null)
			return;
		GC.SuppressFinalize(Client.Get());
		typeof(Client).GetField("bClientCreated", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
	}

	// Errors and exceptions the game logged (both threads).
	public static readonly List<string> Errors = new List<string>();

	static void OnLog(string message, string trace, LogType type)
	{
		if (type == LogType.Error || type == LogType.Exception)
			lock (Errors) Errors.Add(type == LogType.Exception ? message + "\n" + trace : message);
	}

	public static UIState Top { get { return UIManager.Get() == null ? null : UIManager.Get().GetCurrentState(); } }

	// The newest movie of that screen on the stage.
	public static T Screen<T>() where T : SWFMovie
	{
		return UIManager.Get().GetSFManager().GetMovieList().OfType<T>().LastOrDefault();
	}

	// What the game handed the movie in its calls of that method (the arguments of each call).
	public static List<object[]> Calls(SWFMovie movie, string method)
	{
		return movie.GetRoot().Calls.Where(c => c.Key == method).Select(c => c.Value).ToList();
	}

	public static bool RunUntil(Func<bool> condition, double seconds = 30)
	{
		return PlayerMatch.RunUntil(condition, seconds);
	}

	// The screen's movie, once the state holds and the movie is loaded and on the stage (the player clicks only what is
	// shown; the movie takes the game's messages from then on).
	public static T Open<T>(Func<bool> inState) where T : SWFMovie
	{
		Assert.True(RunUntil(() => inState() && Screen<T>() != null && Screen<T>().GetRoot() != null), "no " + typeof(T).Name + ", on top: " + Top.GetType().Name);
		return Screen<T>();
	}

	// The screen the menu camera glides to, after frames as a display shows them (one each EngineHost.FrameStep of real
	// time): the glide lasts as in the player's program, while the server thread answers a new match.
	public static T GlideTo<T>(Func<bool> inState) where T : SWFMovie
	{
		var clock = Stopwatch.StartNew();
		for (int frame = 1; !inState() && clock.Elapsed.TotalSeconds < 30; frame++)
		{
			EngineHost.RunFrame();
			System.Threading.Thread.Sleep(Math.Max(0, (int)(frame * EngineHost.FrameStep * 1000 - clock.ElapsedMilliseconds)));
		}
		return Open<T>(inState);
	}

	public static int Turn { get { return Client.GetUniverse().turn; } }

	public static bool InGame()
	{
		return VelnotoGame.Get().GetState() == GameState.Game && Top is UIStateGalaxy && Client.Get().IsPlayerTurn() && VelnotoGame.Get().IsHumanPlayersTurn;
	}

	public static void InGameAt(int turn)
	{
		Assert.True(RunUntil(() => InGame() && Turn == turn, 60), "turn " + Turn + ", on top: " + Top.GetType().Name);
	}

	// A quick match from the main menu, as the player starts one: the player confirms that it replaces the match left
	// (its working save), and presses a key once the loading is done and the server's player list naming the
	// civilizations is in.
	public static void QuickMatch()
	{
		MainMenu();
		Screen<SWFMainMenu>().onSinglePlayerClicked();
		Open<SWFSinglePlayer>(() => Top is UIStateSinglePlayer).OnQuickMatchClicked(false);
		if (RunUntil(() => Top is UIStatePopup || Top is UIStateLoading) && Top is UIStatePopup)
			Open<SWFPopup>(() => Top is UIStatePopup).OnPopupButtonClicked("OnPopupOk");
		Open<SWFLoadingScreen>(() => Top is UIStateLoading && !VelnotoGame.IsLoading && Client.GetLocalPlayer().civilizationID != -1).OnKeyPressed();
		InGameAt(0);
	}

	// The next-turn button, pressed once the turn's news and moves have played (the bottom bar offers it when the galaxy
	// view's sequencer is idle), and the wait for the next turn; what comes up meanwhile is answered as the player answers.
	public static void EndTurn()
	{
		EndTurn(Answer);
	}

	public static void EndTurn(Action answer)
	{
		NewsPlayed(answer);
		int turn = Turn;
		Screen<SWFEmpireBottomBar>().OnBtnNextTurnClick(SWFEmpireBottomBar.TYPE_TURN);
		Assert.True(RunUntil(() => { answer(); return InGame() && Turn == turn + 1; }, 90), "turn " + Turn + ", on top: " + Top.GetType().Name + ", can pass: " + VelnotoGame.Get().CanPassTurn() + ", to resolve: " + string.Join(", ", GameStage.Ref.GetStage<StageGalaxyView>().notifications.Where(n => n.priority == Backend.Notifications.Notification.Priority.MustResolve).Select(n => n.GetType().Name)) + Held());
	}

	// The turn's news and moves played (the galaxy view's sequencer idle: a first contact's audience comes in the news of
	// the turn that begins), what comes up answered.
	public static void NewsPlayed(Action answer)
	{
		Assert.True(RunUntil(() => { answer(); return InGame() && !VelnotoGame.Get().synchronizator.HasPendingMessages(); }, 60), "the turn's news held on, on top: " + Top.GetType().Name + Held());
	}

	// What a held turn waits on: the server's stage, an AI's lock on the player's answer, the audiences not yet shown, a
	// planet screen that holds the galaxy view's sequencer.
	static string Held()
	{
		return ", server: " + Server.Get().GetState() + (Server.GetUniverse().HasAILocks() ? " (AI locked)" : "") + ", audiences pending: " + GameStage.Ref.GetStage<StageAudienceView>().GetPendingMessages().Count + (UIManager.Get().GetState<UIStatePlanet>() != null ? ", a planet screen below" : "");
	}

	static MessageOnCombat simulated;

	// What holds the turn until the player answers on the screen: the news (closed, as the player presses escape); an
	// AI's audience (a deal it proposes accepted, then goodbye, or next while it has more to say); a leader who offers his
	// services (put on hold on his popup); an AI's attack on a fleet (simulated, as its button does, and the screen closed
	// once the combat has ended) or on a colony (its results viewed, and the screen closed by its back button once they
	// have played); the ship upgrades a learned tech offers (the popup's back button); a popup (its default button, the
	// escape key, else its first button); a spy's debriefing over the map, or an enemy spy caught (its first button: done,
	// or the spy retained). The galaxy's events that the map's movie was told to play end as the movie ends them.
	public static void Answer()
	{
		AnimationsEnded();
		UIState top = Top;
		SWFAudience audience = top is UIStateAudience ? Screen<SWFAudience>() : null;
		SWFSpyMissionEndedPopup debriefing = top is UIStateGalaxy ? top.GetSWF<SWFSpyMissionEndedPopup>() : null;
		if (top is UIStateGNN)
			top.OnEscape();
		else if (debriefing != null && debriefing.GetRoot() != null)
			debriefing.OnPopupButtonClicked(((string)Calls(debriefing, "SetData").Last()[2]).Split('|')[0].Split('^')[1]);
		else if (audience != null && audience.GetRoot() != null)
		{
			Backend.Diplomacy.Deal deal = StageAudienceView.Instance.GetCurrentStageDeal();
			if (deal != null && deal.sender == StageAudienceView.Instance.GetRelationship().target)
				audience.OnAcceptClicked();
			else if (audience.GetCurrentState() == SWFAudience.SWFAudienceState.MAIN || audience.GetCurrentState() == SWFAudience.SWFAudienceState.EXIT)
				audience.OnBtnBackClicked();
		}
		else if (top is UIStateLeaderPopup && Screen<SWFLeaderPopup>().popupType == SWFLeaderPopup.LeaderPopupType.NEW_LEADER)
			Screen<SWFLeaderPopup>().OnHoldButtonClicked();
		else if (top is UIStateCombat)
		{
			SWFCombat combat = ((UIStateCombat)top).SWFCombat;
			// the movie serves one combat after another: the combat's own result tells a new one
			if (combat is SWFCombatFleet && combat.combatResult != simulated && combat.GetRoot() != null)
			{
				simulated = combat.combatResult;
				((SWFCombatFleet)combat).OnSimulateClick();
			}
			else if (combat is SWFCombatColony && combat.GetRoot() != null)
			{
				((SWFCombatColony)combat).OnViewResultsClick();
				if (combat.GetStepsRemaining() == 0)
					combat.OnBackClick();
			}
			top.OnEscape();
		}
		else if (top is UIStateResearch)
			AnswerResearch((UIStateResearch)top);
		else if (top is UIStateGalacticCouncil)
			AnswerCouncil();
		else if (top is UIStateShipUpgradePopup && Screen<SWFShipUpgradePopup>() != null && Screen<SWFShipUpgradePopup>().GetRoot() != null)
			Screen<SWFShipUpgradePopup>().OnBtnBackClicked();
		else if (top is UIStatePopup && Screen<SWFPopup>() != null && Screen<SWFPopup>().GetRoot() != null)
		{
			// the buttons come as "label^id|..."
			SWFPopup popup = Screen<SWFPopup>();
			if (!popup.TryEscapeDefault())
				popup.OnPopupButtonClicked(((string)Calls(popup, "SetData").Last()[3]).Split('|')[0].Split('^')[1]);
		}
	}

	static void AnimationsEnded()
	{
		SWFGalaxyEvents events = Screen<SWFGalaxyEvents>();
		if (events != null && events.GetRoot() != null)
			foreach (object[] call in Calls(events, "AddGalaxyEvent"))
				events.OnAnimEnded((string)call[0]);
	}

	static SWFMovie answered;

	// The research screens that come up as a research completes: the completed tech's screen is closed, the first branch
	// offered is chosen, and on the research screen the first tech offered when none is under way, else it is closed.
	static void AnswerResearch(UIStateResearch state)
	{
		Backend.Research.ResearchComponent research = Client.GetLocalPlayerCivilization().research;
		SWFMovie screen = new SWFMovie[] { state.GetSWF<SWFResearchSelectBranch>(), state.GetSWF<SWFResearchComplete>(), state.GetSWF<SWFResearchManagement>() }.FirstOrDefault(m => m != null && m.GetRoot() != null);
		if (screen == null)
			return;
		if (screen is SWFResearchSelectBranch)
			((SWFResearchSelectBranch)screen).SelectBranch(0);
		else if (screen is SWFResearchComplete)
			((SWFResearchComplete)screen).OnBackButton();
		else if (research.CurrentResearch == null && research.GetResearchableTechnologies().Count > 0)
		{
			if (screen != answered)
				((SWFResearchManagement)screen).OnTechInvestigate(research.GetResearchableTechnologies()[0].key);
			answered = screen;
		}
		else
		{
			answered = null;
			((SWFResearchManagement)screen).OnBtnBackClicked();
		}
	}

	static bool InMainMenu()
	{
		return Top is UIStateMainMenu && VelnotoGame.Get() != null && VelnotoGame.Get().GetState() == GameState.Menu && MainMenuController.Get() != null;
	}

	// Back to the main menu the way the game goes there: leaving a match ends in the handler of the camera's fade-out,
	// Endframe (nothing is rendered here, so the fade itself never ends).
	public static void MainMenu()
	{
		if (VelnotoGame.Get().GetState() == GameState.Game)
			VelnotoGame.Get().RequestLeaveGame();
		MainMenuController before = MainMenuController.Get();
		VelnotoGame.Get().Endframe();
		if (!RunUntil(() => InMainMenu() && MainMenuController.Get() != before))
			throw new InvalidOperationException("not back in the main menu");
	}

	public void Dispose()
	{
		Application.logMessageReceivedThreaded -= OnLog;
		Stop();
		Directory.Delete(temp, true);
	}

	static void Stop()
	{
		Client.Get().ShutdownClient();
		Application.LoadLevel("Empty");
		if (VelnotoGame.Get() != null)
			UnityEngine.Object.Destroy(VelnotoGame.Get().gameObject);
		EngineHost.RunFrame();
		EngineHost.RunFrame();
	}

	static string Here([CallerFilePath] string path = "") { return Path.GetDirectoryName(path); }

	// The galactic council's session: the player's vote asked on its screen (an
	// abstention), its results (closed); its founding popup takes its button as any popup.
	static void AnswerCouncil()
	{
		SWFGalacticCouncil council = Screen<SWFGalacticCouncil>();
		if (council == null || council.GetRoot() == null)
			return;
		// the movie is the same from one session to the next: its last step tells
		string step = council.GetRoot().Calls.Select(c => c.Key).LastOrDefault(k => k == "ShowRequestVote" || k == "ShowFinalResults");
		Backend.Civilizations.GalacticCouncil session = Client.GetUniverse().galacticCouncil;
		if (step == "ShowFinalResults")
			council.OnCloseClicked();
		else if (step == "ShowRequestVote" && !session.electionResults.ContainsKey(Client.GetLocalPlayerCivilization()))
			council.VoteRace(-1, session.ID);
	}
}

// The program booted, and a quick match started from the main menu and entered at turn 0.
public class FrontEndMatch : FrontEnd
{
	public FrontEndMatch() { QuickMatch(); }
}

// The tests of a class in the order they are written (a story through the menus on one booted program).
public class WrittenOrder : ITestCaseOrderer
{
	public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
	{
		return testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
	}
}
