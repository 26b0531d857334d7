/*
 * Lists savegames on a Scaleform load screen and takes a chosen save through confirmation popups
 * and checks, then loads it alone or hosts it online. FillSaveGames refills the shared files list,
 * sorts the saves newest first and sends the movie one FlashString struct per save. Picking a save
 * runs OnLoadSavegame, then loadGame, then DoLoadGame; deleting runs a confirmation popup and then
 * deleteGame. The bMultiplayer flag set by SetMultiplayer decides which saves are listed and how
 * one is loaded. OnAdded and OnRemoved pair up the client callbacks and the input block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Galaxy.GalaxyModels;
using UnityEngine;
using Scaleform;

public class SWFSaveLoad : SWFMovie
{
	/// <summary>
	/// Filled through ref by TimelineManager.GetAvailableSavegames; FillSaveGames and deleteGame
	/// each refill it before reading it, so its contents always match the last query.
	/// </summary>
	private List<string> files = new List<string>();

	/// <summary>
	/// Set only by SetMultiplayer; passed to the listing, validity, DLC and mod checks, and makes
	/// DoLoadGame create a host instead of loading locally.
	/// </summary>
	private bool bMultiplayer;

	public SWFSaveLoad(string swfPath)
		: base(swfPath, ScaleModeType.SM_ShowAll)
	{
	}

	public override bool IgnoresDoHitTest()
	{
		return true;
	}

	/// <summary>
	/// Subscribes to the client connection callbacks and blocks game input while the screen is
	/// shown; OnRemoved undoes each step, so the two must stay paired or the handlers outlive the
	/// screen and input stays blocked.
	/// </summary>
	public override void OnAdded(UIState byState)
	{
		Client.Get().CBOnCreateFailed += OnConnectionFailed;
		Client.Get().CBOnConnectedToServer += OnConnectedToServer;
		GameInput.Get().RequestDisableInput(this);
	}

	public override void OnRemoved(UIState byState)
	{
		Client.Get().CBOnCreateFailed -= OnConnectionFailed;
		Client.Get().CBOnConnectedToServer -= OnConnectedToServer;
		GameInput.Get().ReleaseDisableInput(this);
	}

	/// <summary>
	/// Runs when the client reports a failed create, as after DoLoadGame's CreateHost; it resets
	/// the client game before showing an OK-only popup.
	/// </summary>
	private void OnConnectionFailed()
	{
		Client.Get().ResetGame();
		string title = Localization.Get().GetText("FE_CONNECTION_FAILED_POPUP_TITLE");
		string message = Localization.Get().GetText("FE_CONNECTION_FAILED_POPUP_MESSAGE");
		ButtonData dataOK = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");
		UIManager.Get().ShowPopup(title, message, dataOK);
	}

	/// <summary>
	/// Stores the mode that later listing and loading read, then passes the cloud-load setting to
	/// the movie.
	/// </summary>
	public void SetMultiplayer(bool bIsMultiplayer)
	{
		bMultiplayer = bIsMultiplayer;
		bool steamCloudLoad = !bMultiplayer;
		steamCloudLoad = false;
		CallSWFMethod("SetSteamCloudLoad", steamCloudLoad);
	}

	/// <summary>
	/// Acts only when the connection is multiplayer: it closes the progress popup that DoLoadGame
	/// showed, pops the browser state and moves the main-menu camera to match setup.
	/// </summary>
	private void OnConnectedToServer()
	{
		if (NetworkLayer.Get().IsMultiplayer())
		{
			UIManager.Get().ClosePopup();
			UIManager.Get().PopState<UIStateBrowser>(true);
			MainMenuController.Get().SetCameraState(MainMenuController.CameraState.MatchSetup);
		}
	}

	/// <summary>
	/// If cloud storage is off and no local saves exist, OnSaveToSteamCloud(true) turns cloud usage
	/// on and calls this method again, so the list is rebuilt from the cloud instead of being sent
	/// empty.
	/// </summary>
	public void FillSaveGames()
	{
		TimelineManager.Get().GetAvailableSavegames(ref files, bMultiplayer);
		if (!TimelineManager.Get().UsingCloud && files.Count == 0)
		{
			OnSaveToSteamCloud(true);
			return;
		}
		FlashString.Clear();
		List<Savegame> saves = new List<Savegame>();
		// Maps each Savegame back to its filename, since sorting breaks the pairing with files;
		// the filename is the first field of each row and is what the movie sends back to load or
		// delete.
		Dictionary<Savegame, string> dictFilename = new Dictionary<Savegame, string>();
		foreach (string file in files)
		{
			Savegame save = TimelineManager.Get().GetSaveGame(file);
			dictFilename.Add(save, file);
			saves.Add(save);
		}
		// lastTimePlayed is a Windows file time, so ordering by the converted DateTime puts the
		// most recently played save first.
		saves = saves.OrderByDescending((Savegame s) => DateTime.FromFileTime(s.lastTimePlayed)).ToList();
		CultureInfo culture = Localization.Get().GetCurrentLanguage().CultureInfo;
		// Counts positions in the sorted list, skipped rows included, and is used only in the
		// warning log.
		int rowNumber = 0;
		foreach (Savegame save in saves)
		{
			rowNumber++;
			// Marks a PushStruct that has not yet been matched by PopStruct, so an exception
			// partway through the fields still closes the struct and the next row starts at the
			// right nesting level.
			bool structOpen = false;
			try
			{
				int majorCivCount = save.config.GetMajorCivilizationsCount(false);
				string value = DateTime.FromFileTime(save.lastTimePlayed).ToString(culture);
				// playTime is read as seconds; for example 3725 becomes 01:02:05 through
				// TimeSpan.ToString.
				TimeSpan timeSpan = new TimeSpan(0, 0, 0, save.lastTurnStats.playTime);
				int lastTurn = save.lastTurn;
				string localRaceKey = save.localRaceKey;
				string galaxyModel = save.config.galaxyModel;
				string galaxySize = save.config.galaxySize;
				string galaxyAge = save.config.galaxyAge;
				string difficulty = save.config.difficulty;
				// Raw config keys are replaced by display names only where a definition exists;
				// unknown keys stay as they are and still go to GetText below.
				if (SerializedData<GalaxyType>.Has(save.config.galaxyModel))
				{
					GalaxyType galaxyType = SerializedData<GalaxyType>.Get(galaxyModel);
					// The size is looked up by key first and by name second, so a config holding
					// either form resolves; if neither matches, the stored size string is kept.
					ModelledGalaxyData modelledGalaxyData = galaxyType.GalaxySizes.ToList<ModelledGalaxyData>().Find((ModelledGalaxyData g) => g.Key == save.config.galaxySize);
					if (modelledGalaxyData == null)
					{
						modelledGalaxyData = galaxyType.GalaxySizes.ToList<ModelledGalaxyData>().Find((ModelledGalaxyData g) => g.Name == save.config.galaxySize);
					}
					galaxyModel = galaxyType.Name;
					if (modelledGalaxyData != null)
					{
						galaxySize = modelledGalaxyData.Name;
					}
				}
				if (SerializedData<GalaxyAge>.Has(galaxyAge))
				{
					galaxyAge = SerializedData<GalaxyAge>.Get(save.config.galaxyAge).name;
				}
				// An empty or unknown difficulty falls back to the first difficulty marked as
				// default.
				if (!string.IsNullOrEmpty(difficulty) && SerializedData<Difficulty>.Has(difficulty))
				{
					difficulty = SerializedData<Difficulty>.Get(save.config.difficulty).name;
				}
				else
				{
					difficulty = SerializedData<Difficulty>.ToArray().First((Difficulty d) => d.isDefault).name;
				}
				// A key that is not a built-in race is treated as a custom race and replaced by
				// its stereotype key, whose race supplies the name, colour, logo and thumbnail; if
				// the custom race is missing, the save gets no row.
				if (!SerializedData<RaceType>.Has(localRaceKey))
				{
					CustomRace customRace = save.config.GetCustomRace(localRaceKey);
					if (customRace == null)
					{
						continue;
					}
					localRaceKey = save.config.GetCustomRace(localRaceKey).stereotypeKey;
				}
				RaceType raceByKey = Client.GetUniverse().GetRaceByKey(localRaceKey);
				RaceType[] allRaceTypes;
				SerializedData<RaceType>.ToArray(out allRaceTypes);
				// The order of the appends is the row layout the movie reads, so adding, removing
				// or reordering fields has to match the SWF side.
				FlashString.PushStruct();
				structOpen = true;
				FlashString.Append(dictFilename[save]);
				FlashString.Append(majorCivCount.ToString());
				FlashString.Append(Localization.Get().GetText(galaxySize));
				FlashString.Append(Localization.Get().GetText(galaxyAge));
				// FE_ON and FE_OFF are sent as raw keys here, while size, age and difficulty are
				// localized before sending.
				FlashString.Append(save.config.spawnEarlyGamePlanets ? "FE_ON" : "FE_OFF");
				FlashString.Append(save.config.allowMonsters ? "FE_ON" : "FE_OFF");
				FlashString.Append(timeSpan.ToString());
				FlashString.Append(value);
				FlashString.Append(string.Format(Localization.Get().GetText("FE_TURNS"), lastTurn.ToString()));
				FlashString.Append(raceByKey.name);
				FlashString.Append(raceByKey.color);
				FlashString.Append(raceByKey.logo);
				FlashString.Append(save.lastTurnStats.score.ToString());
				FlashString.Append(save.lastTurnStats.population.ToString());
				FlashString.Append(save.lastTurnStats.colonies.ToString());
				FlashString.Append(save.lastTurnStats.credits.ToString("0"));
				FlashString.Append(save.lastTurnStats.warfronts.ToString());
				FlashString.Append(save.lastTurnStats.knownRaces.ToString());
				FlashString.Append(raceByKey.thumbnail);
				FlashString.Append(Localization.Get().GetText(difficulty));
				FlashString.Append(save.IsSandbox());
				// A filename containing "default" shows the autosave label; every other save gets
				// an empty field here.
				FlashString.Append(dictFilename[save].Contains("default") ? Localization.Get().GetText("FE_AUTO_SAVE") : string.Empty);
				FlashString.Append(save.config.galaxySeed);
				FlashString.Append(save.config.allowPirates ? "FE_ON" : "FE_OFF");
				FlashString.Append(save.config.allowMonsters ? "FE_ON" : "FE_OFF");
				FlashString.Append(save.config.useAntaransVictoryCondition ? "FE_ON" : "FE_OFF");
				FlashString.Append("FE_OFF");
				FlashString.PopStruct();
				structOpen = false;
			}
			catch (Exception)
			{
				if (structOpen)
				{
					FlashString.PopStruct();
				}
				Client.LogWarning("Cannot open savefile index: " + rowNumber);
			}
		}
		// All rows go to the movie in a single call.
		CallSWFMethod("FillSaveGames", FlashString.ToString());
	}

	public void SkipAnimation()
	{
		CallSWFMethod("SkipAnimation");
	}

	public void PlayAnimation()
	{
		CallSWFMethod("PlayAnimation");
	}

	public void OnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}

	/// <summary>
	/// In game, the OK button shows a load confirmation first. Outside a game, sandbox saves show
	/// the extended-match notice, and single-player with a default save asks for confirmation;
	/// otherwise the save loads at once. Each OK button passes the filename on to loadGame.
	/// </summary>
	public void OnLoadSavegame(string file)
	{
		if (Client.Get().GetState() == ClientState.InGame)
		{
			UIManager.Get().ShowPopup("FE_LOADGAME_TITLE", Localization.Get().GetText("FE_LOADGAME_CONFIRM"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", loadGame, file, false), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
			return;
		}
		if (TimelineManager.Get().GetSaveGame(file).IsSandbox())
		{
			string title = Localization.Get().GetText("FE_EXTENDED_MATCH_TITLE");
			string message = Localization.Get().GetText("FE_EXTENDED_MATCH_DESCRIPTION");
			UIManager.Get().ShowPopup(title, message, new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", loadGame, file, false), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
		}
		else if (Client.Get().GetState() != ClientState.InGame && TimelineManager.Get().HasDefaultSave() && !bMultiplayer)
		{
			UIManager.Get().ShowPopup("FE_LOADGAME_TITLE", Localization.Get().GetText("FE_LOADGAME_CURRENT_CONFIRM"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", loadGame, file, false), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
		}
		else
		{
			loadGame(file);
		}
	}

	/// <summary>
	/// Nothing is deleted until the user confirms; the OK button hands the name to deleteGame.
	/// </summary>
	public void OnDeleteSavegame(string name)
	{
		UIManager.Get().ShowPopup("POPUP_CONFIRMATION_TITLE", Localization.Get().GetText("FE_CONFIRMATION_DELETE_SAVED_GAME"), new ButtonData("POPUP_OK_BUTTON", "OnPopupOk", deleteGame, name, false), new ButtonData("POPUP_CANCEL_BUTTON", "OnPopupCancel"));
	}

	/// <summary>
	/// Re-reads the list after deleting; if nothing is left, the screen closes through the same
	/// escape path as the back button, otherwise the rows are rebuilt.
	/// </summary>
	private void deleteGame(object name)
	{
		TimelineManager.Get().Delete(name.ToString());
		TimelineManager.Get().GetAvailableSavegames(ref files, bMultiplayer);
		if (files.Count == 0)
		{
			OnBackClicked();
		}
		else
		{
			FillSaveGames();
		}
	}

	/// <summary>
	/// Runs four checks in order and stops at the first failure with an error popup: validity,
	/// verification, DLC, then mods. Only a mod mismatch can be overridden, because its Yes button
	/// still calls DoLoadGame.
	/// </summary>
	private void loadGame(object file)
	{
		string text = file.ToString();
		if (!TimelineManager.Get().IsValidSaveGame(text, bMultiplayer, true))
		{
			string title = Localization.Get().GetText("FE_ERROR");
			string message = Localization.Get().GetText("FE_INVALIDSAVEVERSION");
			ButtonData buttonData = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");
			UIManager.Get().ShowPopup(title, message, buttonData);
			return;
		}
		if (!TimelineManager.Get().VerifySavegame(text))
		{
			string title2 = Localization.Get().GetText("FE_ERROR");
			string message2 = Localization.Get().GetText("FE_INVALIDSAVEVERSION");
			ButtonData buttonData2 = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");
			UIManager.Get().ShowPopup(title2, message2, buttonData2);
			return;
		}
		if (!TimelineManager.Get().IsSaveDlcCompatible(text, bMultiplayer))
		{
			string title3 = Localization.Get().GetText("FE_ERROR");
			string message3 = Localization.Get().GetText("FE_INVALIDSAVEDLC");
			ButtonData buttonData3 = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");
			UIManager.Get().ShowPopup(title3, message3, buttonData3);
			return;
		}
		if (!TimelineManager.Get().IsSaveModCompatible(text, bMultiplayer))
		{
			string title4 = Localization.Get().GetText("FE_ERROR");
			string message4 = Localization.Get().GetText("FE_INVALIDSAVEMOD");
			ButtonData dataYes = new ButtonData(Localization.Get().GetText("FE_YES"), "YES", DoLoadGame, text);
			ButtonData dataNo = new ButtonData(Localization.Get().GetText("FE_NO"), "NO");
			UIManager.Get().ShowPopup(title4, message4, dataYes, dataNo);
		}
		else
		{
			DoLoadGame(text);
		}
	}

	/// <summary>
	/// In multiplayer it shows a popup with no buttons and creates a host from the save; a false
	/// return replaces that popup with an error, and success carries on in OnConnectedToServer.
	/// </summary>
	private void DoLoadGame(object param)
	{
		string text = (string)param;
		if (bMultiplayer)
		{
			string title = Localization.Get().GetText("FE_CREATE_GAME");
			string message = Localization.Get().GetText("FE_CREATING_GAME");
			UIManager.Get().ShowPopup(title, message);
			if (!Backend.Core.Client.Get().CreateHost(null, text, false))
			{
				ButtonData buttonData = new ButtonData(Localization.Get().GetText("FE_OK"), "OK");
				UIManager.Get().ShowPopup(Localization.Get().GetText("FE_CREATE_GAME"), Localization.Get().GetText("FE_CANNOT_CREATE_GAME"), buttonData);
			}
		}
		else
		{
			VelnotoGame.Get().LoadSavedGameSinglePlayer(text);
		}
	}

	/// <summary>
	/// Called by FillSaveGames and by the movie; it updates the movie's checkbox and cloud usage,
	/// then rebuilds the list from the chosen storage.
	/// </summary>
	public void OnSaveToSteamCloud(bool value)
	{
		CallSWFMethod("SetSteamCloudLoadSelected", value);
		TimelineManager.Get().SetCloudUsage(value);
		FillSaveGames();
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		if (AcceptMouseEvents() != SWFMouseButton.NONE && GameInput.Get().GetNavigationActionDown("ADVANCE"))
		{
		}
		if (AcceptMouseEvents() != SWFMouseButton.NONE && GameInput.Get().GetNavigationActionDown("CONFIRM"))
		{
		}
	}
}
