/*
 * Clicks through the front-end menus of one booted program (options, credits, mods, hall of fame,
 * race selection and match setup), running in the order the tests are written. Every test starts
 * at the main menu, opens a screen through its click handler and waits on FrontEnd for the
 * matching UI state. The tests then check the arguments that FrontEnd records for the screen's
 * fill calls, the saved UserSettings.json, or the client and server state. Later tests rely on
 * what earlier ones leave behind: the settings restored, the mod list collected again, and a
 * started match as the save the next new match replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy.GalaxyModels;
using Backend.MatchSetup;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The menus, clicked through on the booted program, in the order written (one program: a started match and the quit
// come last).
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class MenuJobTests : IClassFixture<FrontEnd>
{
	/// <summary>
	/// Reads the settings file freshly from disk each time, so the assertions see what the options
	/// screen actually saved rather than what is held in memory.
	/// </summary>
	static JObject SavedSettings()
	{
		return JObject.Parse(File.ReadAllText(Path.Combine(Application.persistentDataPath, "UserSettings.json")));
	}

	/// <summary>
	/// Answers whatever popup is on screen by the name of its button handler, for example
	/// "OnPopupOk".
	/// </summary>
	static void ClickPopup(string button)
	{
		FrontEnd.Screen<SWFPopup>().OnPopupButtonClicked(button);
	}

	[Fact]
	public void OptionsAreAppliedAndSaved()
	{
		FrontEnd.MainMenu();
		FrontEnd.Screen<SWFMainMenu>().onOptionsClicked();
		SWFOptions options = FrontEnd.Open<SWFOptions>(() => FrontEnd.Top is UIStateOptions);

		options.OnLanguageChanged(1);
		// The language change opens a popup that has to be confirmed before the change takes
		// effect.
		ClickPopup("OnPopupOk");
		options.SetMusicrVolume(35);
		options.OnAdvisorChanged(true);

		Assert.Equal("ru", Localization.Get().GetCurrentLanguage().ShortName);
		// A slider value of 35 maps to a volume of 0.35; the precision argument of 2 compares to
		// two decimal places.
		Assert.Equal(0.35f, AudioManager.Ref.GetVolume("Music"), 2);
		JObject saved = SavedSettings();
		Assert.Equal("35", (string)saved["Sound"]["Music"]);
		Assert.Equal("ru", (string)saved["Interface"]["Language"]);
		// The final argument makes the comparison case-insensitive, so both "True" and "true"
		// pass.
		Assert.Equal("True", (string)saved["Gameplay"]["DisableAdvisor"], true);
		// the advisor on again: the settings stay for the test classes after this one (their advices)
		options.OnAdvisorChanged(false);

		options.OnBackClicked();
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu));
		// Puts the language back so the screens of later tests are in English.
		Localization.Get().ChangeLanguage("en");
	}

	[Fact]
	public void CreditsShowTheCreditsFile()
	{
		FrontEnd.MainMenu();
		FrontEnd.Screen<SWFMainMenu>().onCreditsClicked();
		SWFCredits credits = FrontEnd.Open<SWFCredits>(() => FrontEnd.Top is UIStateCredits);

		// Takes the first argument of the one FillScreen call, which is the credits text that the
		// screen received.
		string shown = (string)FrontEnd.Calls(credits, "FillScreen").Single()[0];
		Assert.Contains("protobuf-net", shown);
		credits.OnBackClicked();
		Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu));
	}

	[Fact]
	public void ModsAreSwitchedAndReorderedAndTheUploadNeedsItsPreview()
	{
		// the game's mod folder, which CollectMods makes: the one Mods folder among the Documents folders
		Client.Get().CollectMods();
		// Single throws unless exactly one Documents subfolder holds a Mods folder; CollectMods
		// runs first so that this folder exists.
		string root = Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)).Select(d => Path.Combine(d, "Mods")).Single(Directory.Exists);
		// Random suffixes keep the two test mods apart from real mods and from leftovers of an
		// earlier run.
		string[] names = { "menu-test-a-" + Guid.NewGuid().ToString("N"), "menu-test-b-" + Guid.NewGuid().ToString("N") };
		foreach (string name in names)
		{
			Directory.CreateDirectory(Path.Combine(root, name));
			File.WriteAllText(Path.Combine(root, name, "description.txt"), "a test mod");
		}
		try
		{
			FrontEnd.MainMenu();
			// Collected again after the folders are created, so the two new mods are in the list
			// the manager fills.
			Client.Get().CollectMods();
			FrontEnd.Screen<SWFMainMenu>().onModsClicked();
			SWFModsManager manager = FrontEnd.Open<SWFModsManager>(() => FrontEnd.Top is UIStateMods);
			Assert.Contains(names[0], (string)FrontEnd.Calls(manager, "FillMods").Last()[0]);
			ModItem a = Client.Get().mods.Single(m => m.title == names[0]), b = Client.Get().mods.Single(m => m.title == names[1]);
			int first = Math.Min(a.priority, b.priority);

			manager.OnChangeStatusClicked(a.id, false);
			manager.SwapMods(a.id, b.id);

			// Each mod is saved under its title plus "(Local)" as "priority,active"; for example,
			// b at priority 3 and still active is saved as "3,True".
			JObject mods = (JObject)SavedSettings()["Mods"];
			Assert.Equal(b.priority + ",True", (string)mods[names[1] + "(Local)"]);
			Assert.Equal(a.priority + ",False", (string)mods[names[0] + "(Local)"]);
			Client.Get().CollectMods();
			Assert.False(Client.Get().mods.Single(m => m.title == names[0]).active);
			// Relational operators bind tighter than ==, so this reads (index of a > index of b)
			// == (a.priority > b.priority): after the list is collected again, the higher priority
			// comes later in it.
			Assert.True(Client.Get().mods.FindIndex(m => m.title == names[0]) > Client.Get().mods.FindIndex(m => m.title == names[1]) == (a.priority > b.priority));

			// No preview image beside the mod: the upload is refused before anything goes to the workshop.
			manager.OnUploadModClicked(a.id);
			SWFModsUpload upload = FrontEnd.Top.movies.OfType<SWFModsUpload>().Single();
			upload.OnUploadClicked("A test mod", "for the tests");
			// RunUntil returns false if the condition never holds; the wait lasts until the upload
			// screen is loaded and has reported a result.
			Assert.True(FrontEnd.RunUntil(() => upload.GetRoot() != null && FrontEnd.Calls(upload, "SetResult").Any()));
			Assert.False((bool)FrontEnd.Calls(upload, "SetResult").Last()[0]);
			upload.OnBackClicked();
			manager.OnBtnBackClicked();
			Assert.True(FrontEnd.RunUntil(() => FrontEnd.Top is UIStateMainMenu));
		}
		finally
		{
			// Runs even when an assertion fails, so the test mods never stay in the Documents
			// folder; collecting again drops them from the list.
			foreach (string name in names)
				Directory.Delete(Path.Combine(root, name), true);
			Client.Get().CollectMods();
		}
	}

	[Fact]
	public void HallOfFameShowsTheScoresTable()
	{
		FrontEnd.MainMenu();
		// The score is added before the screen opens, so the table shown includes "Menu Tester".
		TimelineManager.Get().AddHallOfFameScore("Menu Tester", "RACE_TYPE_HUMAN_RACE_NAME", "DIFFICULTY_EASY", 90000);
		FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
		SWFSinglePlayer singlePlayer = FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer);

		singlePlayer.OnQuickMatchClicked(true);

		Assert.IsType<UIStatePopup>(FrontEnd.Top);
		object[] shown = FrontEnd.Calls(FrontEnd.Screen<SWFPopup>(), "SetData").Last();
		Assert.Equal("FE_HALL_OF_FAME", shown[0]);
		Assert.Contains("Menu Tester", (string)shown[1]);
		// The client is still in its initial state, so the quick match button only showed the
		// table and did not start a match.
		Assert.Equal(ClientState.Initial, Client.Get().GetState());
		ClickPopup("OnPopupCancel");
	}

	[Fact]
	public void RaceSelectionCreatesTheMatchWithTheChosenRace()
	{
		FrontEnd.MainMenu();
		FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
		FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).onNewGameClicked();
		SWFRaceSelection races = FrontEnd.Open<SWFRaceSelection>(() => FrontEnd.Top is UIStateRaceSelection);

		races.OnRaceSelected("race_bulrathi", string.Empty);
		races.OnNextClicked();
		// The seat list fills after the screen appears, so the check below waits for it rather
		// than reading it once.
		SWFMatchSetup setup = FrontEnd.GlideTo<SWFMatchSetup>(() => FrontEnd.Top is UIStateMatchSetup);
		// the screen's list of the seats, the player's own first
		Assert.True(FrontEnd.RunUntil(() => (FrontEnd.Calls(setup, "FillRaces").Select(c => (string)c[0]).LastOrDefault() ?? "").StartsWith("race_bulrathi")));
	}

	[Fact]
	public void MatchSetupChangesReachTheServer()
	{
		FrontEnd.MainMenu();
		FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
		FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).onNewGameClicked();
		FrontEnd.Open<SWFRaceSelection>(() => FrontEnd.Top is UIStateRaceSelection).OnRandomNextClicked();
		SWFMatchSetup setup = FrontEnd.GlideTo<SWFMatchSetup>(() => FrontEnd.Top is UIStateMatchSetup);

		setup.OnDifficultyChanged("difficulty_hard");
		setup.OnPiratesChanged(false);
		// The server's config is read under the server lock and released in finally, even when the
		// read throws.
		Func<ConfigGame> server = () => { Client.LockServer(); try { return Server.Get().config; } finally { Client.UnlockServer(); } };
		Assert.True(FrontEnd.RunUntil(() => server().difficulty == "difficulty_hard" && !server().allowPirates));

		// the AIs of the match as the screen counts them (their races are drawn at the start), once they are listed
		Func<int> ais = () => Client.GetUniverse().GetPlayers().Values.Count(p => p.type == PlayerType.AI);
		// The wait for more than two AIs comes first, so the drop to exactly two is seen as the
		// result of the change.
		Assert.True(FrontEnd.RunUntil(() => ais() > 2));
		setup.OnPlayersQtyChanged("2");
		Assert.True(FrontEnd.RunUntil(() => ais() == 2));

		// the size list offers the galaxy's sizes: a match set up small, then one set up large, gets the players and the
		// stars of its size (the settings that a started match keeps for the next are put back after)
		Dictionary<string, string> settings = new Dictionary<string, string>(UserSettings.GetSettings(UserSettings.Type.UCP).values);
		foreach (string size in new[] { "small_circle_galaxy", "large_circle_galaxy" })
		{
			// Null on the second size only, after the first match has started; the way back goes
			// through the main menu and the replace-save popup.
			if (setup == null)
			{
				FrontEnd.MainMenu();
				FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
				FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).onNewGameClicked();
				// the match just played is the save that a new match replaces
				FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup).OnPopupButtonClicked("OnPopupOk");
				FrontEnd.Open<SWFRaceSelection>(() => FrontEnd.Top is UIStateRaceSelection).OnRandomNextClicked();
				setup = FrontEnd.GlideTo<SWFMatchSetup>(() => FrontEnd.Top is UIStateMatchSetup);
				// Waits until the seats are filled to the count recommended for the current config
				// before changing the size.
				Assert.True(FrontEnd.RunUntil(() => Client.GetLocalPlayer() != null && Client.GetUniverse().GetPlayers().Count == Client.GetRecommendedPlayersForCurrentConfig()));
			}
			ModelledGalaxyData data = SerializedData<GalaxyType>.Get("galaxy_circle").GetGalaxySize(size);
			Assert.Contains(size, (string)FrontEnd.Calls(setup, "FillGameSettings").Last()[0]);
			setup.OnGalaxySizeChanged(size);
			// A size change has reached the server once its galaxySize matches and the universe
			// holds the recommended player count for that size.
			Assert.True(FrontEnd.RunUntil(() => server().galaxySize == size && Client.GetUniverse().GetPlayers().Count == data.RecommendedPlayerCount));
			setup.OnBtnStartGameClicked();
			// The loading screen is dismissed only after loading has ended and the local player
			// has been given a civilization.
			FrontEnd.Open<SWFLoadingScreen>(() => FrontEnd.Top is UIStateLoading && !VelnotoGame.IsLoading && Client.GetLocalPlayer().civilizationID != -1).OnKeyPressed();
			FrontEnd.InGameAt(0);
			// The cast to uint lets the star count be compared with the size's minimum and maximum
			// star counts.
			Assert.InRange((uint)Client.GetUniverse().stars.Count, data.MinStarCount, data.MaxStarCount);
			setup = null;
		}
		UserSettings.GetSettings(UserSettings.Type.UCP).values = settings;
	}
}
