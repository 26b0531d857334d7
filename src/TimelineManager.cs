/*
 * Stores and restores game progress on disk as pairs of files per name: a ".save" file holding a
 * 4-byte uncompressed length followed by an LZ4-compressed serialized Savegame, and an optional
 * ".data" file where serialized TurnData snapshots are appended, each located by an offset/size
 * entry in the Savegame's timeline. One shared instance reached through Get owns the active
 * Savegame in current, and PushTurn keeps writing it to a working slot ("default" in single
 * player, "last_multiplayer" otherwise). Save copies the working slot to a named save,
 * LoadSinglePlayer copies a named save back onto "default" so later turns do not overwrite it, and
 * Rewind truncates the timeline at a chosen turn through Split and reloads. Every load decodes the
 * header, deserializes the Savegame, then decompresses its last TurnData into a Universe, with
 * ObjectBase.bSerializingGame raised around each serializer call. A ten-entry hall-of-fame list
 * kept in a text file and a few score formulas complete the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;

using UnityEngine;

using LZ4ps;
using Backend.Core;
using Backend.MatchSetup;
using Backend.Civilizations;


public class TimelineManager 
{
	/// <summary>
	/// Limit in megabytes for cloud saves; WriteSaveFile compares the compressed byte count against
	/// 950 * 1024 * 1024 = 996,147,200 bytes.
	/// </summary>
	const int STEAM_CLOUD_MAX_SIZE_MB = 950;

	/// <summary>
	/// The Savegame that PushTurn, Save and SaveJenkins refresh and write; Reset, Load and
	/// LoadSinglePlayer replace it.
	/// </summary>
	public Savegame current = new Savegame();
	/// <summary>
	/// Play time carried over from a loaded save's last turn stats; LoadSinglePlayer sets it and
	/// Reset zeroes it.
	/// </summary>
	public int basePlayTime = 0;

	/// <summary>
	/// Local saves folder, fixed once by the constructor; GetSaveFilename and GetDataFilename fall
	/// back to it whenever their cloud flag is false.
	/// </summary>
	string folder;
	string defaultName = "default";
	/// <summary>
	/// Starts true; Load, LoadLastTurnData and a successful Save clear it, while Reset and
	/// SetAsGameChanged set it again.
	/// </summary>
	bool bUnsavedChanges = true;

    /// <summary>
    /// When non-empty this replaces the documents-folder path, but only for an instance built after
    /// it is set, since the constructor reads it once.
    /// </summary>
    public static string JenkinsFolder = string.Empty;
    /// <summary>
    /// Filled lazily by SetCloudUsage and reset to empty if the cloud directory cannot be created.
    /// </summary>
    string cloudFolder = string.Empty;

	public string GetSavesFolder() { return usingCloud ? cloudFolder : folder; }

	public string GetDefaultSave() { return defaultName; }
	public bool UsingCloud { get { return usingCloud; } }

	/// <summary>
	/// Resolves the local saves folder and creates it if needed; if creation throws, a popup is
	/// shown whose OK button quits the application through SaveGameFailed.
	/// </summary>
	public TimelineManager()
	{
        if (JenkinsFolder == string.Empty)
        {
            folder = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/Master of Orion/Saves";
        }
        else
        {
            folder = JenkinsFolder;
        }

		if (!Directory.Exists(folder))
		{
			try
			{
				Directory.CreateDirectory(folder);
			}
			catch
			{
				string title = Localization.Get().GetText("FE_CANT_SAVE_TITLE");
				string description = Localization.Get().GetText("FE_CANT_SAVE_MESSAGE");
				UIManager.Get().ShowPopup(title, description, new ButtonData("FE_OK", "SAVEGAME_FAILED", SaveGameFailed, null, true));
			}

		}

	}

    /// <summary>
    /// Creates the single instance on the first call and returns that same instance afterwards.
    /// </summary>
    public static TimelineManager Get()
    {
		if (self == null)
			self = new TimelineManager();

        return self;
    }
	
	/// <summary>
	/// Button callback shared by every "can't save" popup; it ends the application rather than
	/// letting play continue without saving.
	/// </summary>
	private void SaveGameFailed(object parameter)
	{
		Application.Quit();
	}
    static TimelineManager self;
	bool    usingCloud = false;

	/// <summary>
	/// Enables or disables cloud saving; one product type always forces it off. The cloud path is
	/// built only on the first enable, as install directory + "/Cloud/" + user id + "/", with 260
	/// as the path buffer size given to GetAppInstallDir.
	/// </summary>
	public void SetCloudUsage(bool value)
	{
		if (GameVersion.ProductType == ProductType.PRODUCT_TYPE_GALAXY_GOG)
			value = false;

		usingCloud = value;

		if (value && string.IsNullOrEmpty(cloudFolder))
		{
			Steamworks.SteamApps.GetAppInstallDir(Steamworks.SteamUtils.GetAppID(), out cloudFolder, 260);
			cloudFolder += "/Cloud/" + Steamworks.SteamUser.GetSteamID() + "/";

			if (!Directory.Exists(cloudFolder))
			{
				try
				{
					Directory.CreateDirectory(cloudFolder);
				}
				catch
				{
					// Clearing the path as well as the flag lets a later enable try to build the
					// cloud folder again.
					cloudFolder = string.Empty;
					usingCloud = false;
				}
			}
		}
	}

    // reset the game to a fresh game
    public void Reset()
    {
        bUnsavedChanges = true;

        current = new Savegame();
        basePlayTime = 0;
        // Needs a local player, client config and universe to exist already, because every field
        // is filled from live client state.
        current.localRaceKey = Client.GetLocalPlayer().raceKey;
        current.lastTimePlayed = System.DateTime.Now.ToFileTime();
        current.config = GameSerializer.Clone(Client.Get().config);
        current.firstTimePlayed = Client.GetUniverse().GetFirstTimePlayed();
    }

	/// <summary>
	/// Loads and fully deserializes the save on each call, so checking many files costs one decode
	/// per file. The save is rejected when it is unreadable, has no config, differs in multiplayer
	/// flag, names a local race that is neither built in nor a custom race in its config, or
	/// reports -1 major civilizations; the major version must equal 2 only when bCompareVersion is
	/// set.
	/// </summary>
	public bool IsValidSaveGame(string name, bool bMultiplayer, bool bCompareVersion = false)
	{
		Savegame savegame = GetSaveGame(name);
		if (savegame == null)
			return false;
		if (savegame.config == null)
			return false;
		if (bMultiplayer != savegame.IsMultiplayer())
			return false;
		if (!RaceType.Has(savegame.localRaceKey) && !savegame.config.HasCustomRace(savegame.localRaceKey))
			return false;
		if (savegame.config.GetMajorCivilizationsCount(false) == -1)
			return false;
		if (bCompareVersion && savegame.versionMajor != 2)
			return false;
		return true;
	}

	/// <summary>
	/// Repeats the basic validity checks, then gates races that need extra content. Race keys are
	/// matched by substring, so any key containing "race_terran" needs TerranKhanateAvailable.
	/// Unlike IsValidSaveGame, the major version must always be 2.
	/// </summary>
	public bool IsSaveDlcCompatible(string name, bool bMultiplayer)
	{
		Savegame savegame = GetSaveGame(name);
		if (savegame == null)
			return false;
		if (savegame.config == null)
			return false;
		if (bMultiplayer != savegame.IsMultiplayer())
			return false;
		if (!RaceType.Has(savegame.localRaceKey) && !savegame.config.HasCustomRace(savegame.localRaceKey))
			return false;

		if (savegame.localRaceKey.Contains("race_terran"))
			if (!Client.Get().TerranKhanateAvailable())
				return false;

		if (savegame.localRaceKey.Contains("race_gnolam"))
			if (!Client.Get().GnolamAvailable())
				return false;

		if (savegame.localRaceKey.Contains("race_elerians"))
			if (!Client.Get().ElerianAvailable())
				return false;

		if (savegame.localRaceKey.Contains("race_trilarians"))
			if (!Client.Get().TrilarianAvailable())
				return false;

		if (savegame.versionMajor != 2)
			return false;
		return true;
	}

	/// <summary>
	/// Scans the whole saves folder and deserializes every save, so its cost grows with the number
	/// of files.
	/// </summary>
	public bool	HaveValidSavegames(bool bMultiplayer)
	{
		List<string> names = new List<string>();
		GetAvailableSavegames(ref names, bMultiplayer);
		return names.Count > 0 ? true : false;
	}

	/// <summary>
	/// Rebuilds the list from scratch, holding names without extension for ".save" files that pass
	/// IsValidSaveGame. The folder comes from the shared instance through Get and is created when
	/// missing.
	/// </summary>
	public void	GetAvailableSavegames(ref List<string> list, bool bMultiplayer)
	{
		list.Clear();
		string folder = Get().GetSavesFolder();
		if (!Directory.Exists(folder))
		{
			Directory.CreateDirectory(folder);
		}

		List<string> files = new List<string>();
		files.AddRange(Directory.GetFiles(folder, "*.save"));

		foreach (string file in files)
		{
			string name = Path.GetFileNameWithoutExtension(file);
			if (IsValidSaveGame(name, bMultiplayer))
				list.Add(name);
		}
	}
	/// <summary>
	/// Compares the mod lists by position, so the order matters: active [A, B] against saved [B, A]
	/// fails even though the sets are equal. Saves written by WriteSaveFile store the mod list as
	/// it was when written.
	/// </summary>
	public bool IsSaveModCompatible(string name,bool bMultiplayer)
	{
		List<string> activeMods = Client.Get().GetActiveModIDs();
		Savegame savegame = GetSaveGame(name);

		//fail if we dont have a savegame
		if (savegame == null)
			return false;

		//dont load if we have a mis-match on the amount of mods id's that are currently active
		if (savegame.mods.Count != activeMods.Count)
			return false;

		//dont load the savegame if any of the mods do not line up.
		for (int i = 0; i < activeMods.Count; i++)
		{
			if (activeMods[i] != savegame.mods[i])
				return false;
		}
		return true;
	}

	/// <summary>
	/// Records the turn just played into the working slot. The metadata is always rewritten. A
	/// serialized TurnData snapshot is appended to the ".data" file only in single player with
	/// bSnapshot set, and its offset/size entry goes into current before the ".save" is written.
	/// Both paths use the local folder.
	/// </summary>
	public void PushTurn(bool bSnapshot = false )
	{
		// An empty offset list means a fresh timeline: the snapshot then goes at offset 0 and the
		// data file is recreated instead of appended to.
		bool bNewTimeline = current.timelineOffsets.Count == 0;
		string saveName = NetworkLayer.Get().IsSinglePlayer() ? defaultName : "last_multiplayer";
        string path = GetSaveFilename(saveName, false);
		string dataPath = GetDataFilename(saveName, false);

		TurnData td = GetTurnData();
		long offset = 0;
        MemoryStream snapshotStream = null;

        if (Client.Get().IsSinglePlayer())
        {
            if (File.Exists(dataPath) && !bNewTimeline)
            {
                var fi = new FileInfo(dataPath);
                // New snapshots go at the current end of the file, e.g. a 12,000-byte data file
                // and a 3,000-byte snapshot give an entry of offset 12000, size 3000, and the file
                // grows to 15,000 bytes.
                offset = fi.Length;
            }
            
            if (bSnapshot == true)
            {
                ObjectBase.bSerializingGame = true;
                snapshotStream = GameSerializer.ToStream<TurnData>(td);
                ObjectBase.bSerializingGame = false;

                // The index entry is added before the bytes are written, so the ".save" written
                // below already lists it.
                current.PushTurn(offset, (int)snapshotStream.Length);
            }
			
        }

		current.PushStats();
		current.firstTimePlayed = Client.GetUniverse().GetFirstTimePlayed();
		current.lastTimePlayed = System.DateTime.Now.ToFileTime();
		current.lastTurnStats = current.GetTurnStats(Client.GetLocalPlayerCivilization());
		current.lastTurnData = td;
		current.lastTurn = Client.GetUniverse().turn;

		// Multiplayer and sandbox flags are only ever added here, never cleared.
		if (NetworkLayer.Get().IsMultiplayer()) current.flags |= Savegame.Flags.Multiplayer;
		else if (Server.GetUniverse().IsSandboxMode) current.flags |= Savegame.Flags.Sandbox;

		WriteSaveFile(current, path);

        if (Client.Get().IsSinglePlayer() && bSnapshot == true)
        {
            FileStream fs = null;
            int retries = 0;
            try
            {
                // Opens the data file, making up to five attempts with a one-second sleep between
                // them; after the fifth failure a popup that quits the game is shown and the
                // method returns, and the finally block then writes nothing because fs is null.
                do
                {
                    try
                    {
                        fs = File.Open(dataPath, bNewTimeline ? FileMode.Create : FileMode.Append);
                    }
                    catch (Exception e)
                    {
                        Client.LogException(e);
                        fs = null;
                        retries++;
                        if (retries < 5)
                        {
                            Client.Log("Cannot open data file: " + dataPath + ", retrying " + retries + "...");
                            Thread.Sleep(1000); // wait a second before retrying
                            continue;
                        }

                        string title = Localization.Get().GetText("FE_CANT_SAVE_TITLE");
                        string description = Localization.Get().GetText("FE_CANT_SAVE_MESSAGE");
                        UIManager.Get().ShowPopup(title, description, new ButtonData("FE_OK", "SAVEGAME_FAILED", SaveGameFailed, null, true));
                        return;
                    }
                    break;
                } while (true);
            }
            finally
            {
                if (fs != null)
                {
                    // GetBuffer exposes the stream's whole backing array, which can be longer than
                    // the data, so only Length bytes are written.
                    fs.Write(snapshotStream.GetBuffer(), 0, (int)snapshotStream.Length);
                    fs.Close();
                }
            }
        }
	}

	/// <summary>
	/// Counts the recorded stat turns for the local player's race, or 0 when that race has no
	/// stats.
	/// </summary>
	public int GetStatsTurnCount()
	{
		string raceKey = Client.GetLocalPlayer().raceKey;
		if (!current.timelineStats.ContainsKey(raceKey))
			return 0;
		return current.timelineStats[raceKey].turns.Count;
	}

	/// <summary>
	/// Repairs the turn numbers in a loaded timeline. If two or more entries say turn 0, every
	/// entry's turn is set to its list index while offset and size stay the same, e.g. turns [0, 1,
	/// 0, 1] become [0, 1, 2, 3]. A timeline with fewer than two entries is left untouched.
	/// </summary>
	internal void RebuildTurnIndex(Savegame sg)
	{
		if (sg.timelineOffsets.Count < 2)
			return;

		// sanity check : more than one turn 0 means the turn indices must be rebuilt
		int firstTurnCount = 0;
		bool rebuild = false;
		foreach (TurnOffset t in sg.timelineOffsets) 
		{
			if (t.turn == 0) firstTurnCount++;
			if (firstTurnCount > 1) 
			{
				rebuild = true;
				break;
			}
		}

		if (rebuild)
		{
			for (int i = 0; i < sg.timelineOffsets.Count; ++i)
			{
				sg.timelineOffsets[i] = new TurnOffset(sg.timelineOffsets[i].offset, sg.timelineOffsets[i].size, i);
			}
		}
	}

	/// <summary>
	/// Reads the ".save" from the folder chosen by usingCloud and returns its Savegame only,
	/// without touching current. It returns null when the file cannot be opened, the read is short,
	/// the file is under 4 bytes, or decoding or deserializing throws.
	/// </summary>
	public Savegame GetSaveGame(string name)
	{
		byte[] savegameData = null;
		try
		{
			FileStream savegameFile = File.Open(GetSaveFilename(name, usingCloud), FileMode.Open);
			savegameData = new byte[savegameFile.Length];
			int bytes = savegameFile.Read(savegameData, 0, (int)savegameFile.Length);
			if (bytes != savegameFile.Length || bytes < 4)
			{
				Debug.LogWarning("Cannot read savegame: " + name);
				savegameFile.Close();
				return null;
			}
			savegameFile.Close();
		}
		catch (Exception)
		{
			Client.LogWarning("Savegame " + name + " is not accessible.");
			return null;
		}

		// load savegame
		int uncompressedSize = BitConverter.ToInt32(savegameData, 0);
		// The first 4 bytes hold the uncompressed length, read with BitConverter in machine byte
		// order to match BitConverter.GetBytes in WriteSaveFile.
		Savegame SG = null;
		byte[] uncompressed = null;

        try
        {
			uncompressed = LZ4Codec.Decode32(savegameData, 4, savegameData.Length - 4, uncompressedSize);

			ObjectBase.bSerializingGame = true;
			SG = GameSerializer.FromStream<Savegame>(new MemoryStream(uncompressed));
			ObjectBase.bSerializingGame = false;

			RebuildTurnIndex(SG);

        }
		catch (Exception)
        {
			return null;
        }

		return SG;
	}

	/// <summary>
	/// Makes an already loaded Savegame current and rebuilds its Universe from lastTurnData, so
	/// that snapshot must be present. The local race key and timestamps are overwritten from the
	/// running client. The method returns null when the decoded length does not match the stored
	/// size.
	/// </summary>
	public Universe Load(Savegame savegame)
	{
		bUnsavedChanges = false;
		current = savegame;

		current.localRaceKey = Client.GetLocalPlayer().raceKey;
		current.lastTimePlayed = System.DateTime.Now.ToFileTime();
		current.firstTimePlayed = Client.GetUniverse().GetFirstTimePlayed();

		TurnData td = current.lastTurnData;
		byte[] uncompressed = new byte[td.uncompressedSize];
		// Decode32 returns the number of bytes it produced, and any value other than the stored
		// size counts as a failed decode.
		int size = LZ4Codec.Decode32(td.compressedData, 0, td.compressedData.Length, uncompressed, 0, td.uncompressedSize, true);
		if (size != td.uncompressedSize) 
		{
			Debug.LogError("cannot decode turn data");
			return null;
		}

		// The config's custom races are loaded before the universe bytes are deserialized.
		current.config.LoadCustomRaces();

		ObjectBase.bSerializingGame = true;
		Universe universe = GameSerializer.FromStream<Universe>(new MemoryStream(uncompressed));
		universe.ExcellenceVictoryTurnLimit = savegame.config.maxTurns;
		ObjectBase.bSerializingGame = false;
		universe.CURRENT_VERSION = 1;
		return universe;
	}

	/// <summary>
	/// Full single-player load. LoadLastTurnData decodes the files, and current and the client
	/// config are replaced. The sandbox flag is set from the loaded universe, and the save is then
	/// copied onto the working slot.
	/// </summary>
	public Universe LoadSinglePlayer(string name)
	{
		Universe universe;
		Savegame savegame;
		TurnData data;
		if (!LoadLastTurnData(name, out universe, out data, out savegame))
		{
			try
			{
				string title = Localization.Get().GetText("FE_ERROR");
				string description = Localization.Get().GetText("FE_INVALIDSAVEVERSION");
				UIManager.Get().ShowPopup(title, description, new ButtonData(Localization.Get().GetText("FE_OK"), "OK"));
			}
			catch
			{
				Debug.LogError("This file appears to be from a different version of the game.");
			}
			return null;
		}

		if (universe == null || savegame == null)
		{
			string title = Localization.Get().GetText("FE_ERROR");
			string description = Localization.Get().GetText("FE_UNABLETOLOAD");
			UIManager.Get().ShowPopup(title, description, new ButtonData(Localization.Get().GetText("FE_OK"), "OK"));
			return null;
		}

		current = savegame;
		Client.Config = current.config;

		if (universe.IsSandboxMode)
			current.flags |= Savegame.Flags.Sandbox;
		else
			current.flags &= ~Savegame.Flags.Sandbox;

		basePlayTime = savegame.lastTurnStats.playTime;

		// Checked before the copy, so it reflects whether the named save itself has a data file.
		bool bHasTimeline = HasTimeline(name);
		if (name != defaultName)
			Copy(name, defaultName);	// Copy it to default to avoid overwriting the original
		// Without a source timeline, the working slot's old ".data" and the offset list are
		// discarded so no stale snapshots stay paired with this save.
		if (!bHasTimeline)
		{
			File.Delete(GetDataFilename(defaultName));
			current.timelineOffsets.Clear();
		}

		return universe;
	}

	/// <summary>
	/// Dry-runs a full load and returns only whether it succeeds: the Savegame, then the last
	/// TurnData (embedded or read from the data file), then the Universe. Nothing is stored and
	/// current is not changed.
	/// </summary>
	public bool VerifySavegame(string name)
	{
		FileStream savegameFile = File.Open(GetSaveFilename(name, usingCloud), FileMode.Open, FileAccess.Read);
		byte[] savegameData = new byte[savegameFile.Length];
		int bytes = savegameFile.Read(savegameData, 0, (int)savegameFile.Length);
		if (bytes != savegameFile.Length)
		{
			savegameFile.Close();
			return false;
		}
		savegameFile.Close();

		// load savegame
		int uncompressedSize = BitConverter.ToInt32(savegameData, 0);
		try
		{
			byte[] uncompressed = LZ4Codec.Decode32(savegameData, 4, savegameData.Length - 4, uncompressedSize);
			ObjectBase.bSerializingGame = true;
			Savegame SG = GameSerializer.FromStream<Savegame>(new MemoryStream(uncompressed));
			SG.debugListMods();
			ObjectBase.bSerializingGame = false;

			RebuildTurnIndex(SG);

			// get last turndata
			TurnData td = null;
			if (SG.lastTurnData != null)
			{
				td = SG.lastTurnData;
			}
			else
			{
				// Without an embedded snapshot, the last timeline entry points into the ".data"
				// file, where the bytes are a serialized TurnData whose compressedData is then
				// LZ4-decoded.
				int lastTurnIdx = SG.timelineOffsets.Count - 1;
				long offset = SG.timelineOffsets[lastTurnIdx].offset;
				int size = SG.timelineOffsets[lastTurnIdx].size;
				savegameFile = File.Open(GetDataFilename(name, usingCloud), FileMode.Open, FileAccess.Read);
				savegameFile.Seek(offset, SeekOrigin.Begin);
				savegameData = new byte[size];
				bytes = savegameFile.Read(savegameData, 0, size);
				if (bytes != size)
				{
					savegameFile.Close();
					return false;
				}
				savegameFile.Close();
				ObjectBase.bSerializingGame = true;
				td = GameSerializer.FromStream<TurnData>(new MemoryStream(savegameData));
				ObjectBase.bSerializingGame = false;
				if (td == null)
					return false;
			}

			// uncompress
			savegameData = new byte[td.uncompressedSize];
			int size2 = LZ4Codec.Decode32(td.compressedData, 0, td.compressedData.Length, savegameData, 0, td.uncompressedSize, true);
			if (size2 != td.uncompressedSize)
				return false;

			// load universe
			SG.config.LoadCustomRaces();
			ObjectBase.bSerializingGame = true;
			GameSerializer.FromStream<Universe>(new MemoryStream(savegameData));
			ObjectBase.bSerializingGame = false;

		}
		catch (Exception)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Builds a Universe only from the save's embedded lastTurnData and never reads a data file; it
	/// returns null when there is no snapshot or the decoded length is wrong.
	/// </summary>
	public Universe GetUniverseFromSave(Savegame sg)
	{
		// get last turndata
		TurnData td = sg.lastTurnData;
		if (td == null)
			return null;

		// uncompress
		byte[] turnData = new byte[td.uncompressedSize];
		int size = LZ4Codec.Decode32(td.compressedData, 0, td.compressedData.Length, turnData, 0, td.uncompressedSize, true);
		if (size != td.uncompressedSize)
			return null;

		// load universe
		sg.config.LoadCustomRaces();
		ObjectBase.bSerializingGame = true;
		Universe u = GameSerializer.FromStream<Universe>(new MemoryStream(turnData));
		ObjectBase.bSerializingGame = false;
		return u;
	}
	/// <summary>
	/// Like VerifySavegame, but returns the decoded objects and clears the unsaved-changes flag.
	/// outSavegame is set as soon as the Savegame deserializes, so it can be non-null even when the
	/// method returns false, and callers should test the return value first. Exceptions inside the
	/// try are logged and shown as an invalid-version popup.
	/// </summary>
	public bool LoadLastTurnData(string name, out Universe outUniverse, out TurnData outTurnData, out Savegame outSavegame)
	{
		bUnsavedChanges = false;
		outUniverse = null;
		outTurnData = null;
		outSavegame = null;
		FileStream savegameFile = File.Open(GetSaveFilename(name, usingCloud), FileMode.Open, FileAccess.Read);
		byte[] savegameData = new byte[savegameFile.Length];
		int bytes = savegameFile.Read(savegameData, 0, (int)savegameFile.Length);
		if (bytes != savegameFile.Length)
		{
			Debug.LogError("cannot read savegame: " + name);
			savegameFile.Close();
			return false;
		}
		savegameFile.Close();

		// load savegame
		int uncompressedSize = BitConverter.ToInt32(savegameData, 0);
		try
		{
			byte[] uncompressed = LZ4Codec.Decode32(savegameData, 4, savegameData.Length - 4, uncompressedSize);
			ObjectBase.bSerializingGame = true;
			Savegame SG = GameSerializer.FromStream<Savegame>(new MemoryStream(uncompressed));
			ObjectBase.bSerializingGame = false;
			outSavegame = SG;

			RebuildTurnIndex(SG);

			// get last turndata
			TurnData td = null;
			if (SG.lastTurnData != null)
			{
				td = SG.lastTurnData;
			}
			else
			{
				// The last entry is the newest snapshot; its offset and size select the TurnData
				// bytes to read.
				int lastTurnIdx = SG.timelineOffsets.Count - 1;
				long offset = SG.timelineOffsets[lastTurnIdx].offset;
				int size = SG.timelineOffsets[lastTurnIdx].size;
				savegameFile = File.Open(GetDataFilename(name), FileMode.Open);
				savegameFile.Seek(offset, SeekOrigin.Begin);
				savegameData = new byte[size];
				bytes = savegameFile.Read(savegameData, 0, size);
				if (bytes != size)
				{
					Debug.LogError("cannot read savegame");
					savegameFile.Close();
					return false;
				}
				savegameFile.Close();
				ObjectBase.bSerializingGame = true;
				td = GameSerializer.FromStream<TurnData>(new MemoryStream(savegameData));
				ObjectBase.bSerializingGame = false;
				if (td == null)
				{
					Debug.LogError("invalid turn descriptor");
					return false;
				}
			}
			outTurnData = td;

			// uncompress
			savegameData = new byte[td.uncompressedSize];
			int size2 = LZ4Codec.Decode32(td.compressedData, 0, td.compressedData.Length, savegameData, 0, td.uncompressedSize, true);
			if (size2 != td.uncompressedSize)
			{
				Debug.LogError("cannot decode turn data");
				return false;
			}

			// load universe
			SG.config.LoadCustomRaces();
			ObjectBase.bSerializingGame = true;
			outUniverse = GameSerializer.FromStream<Universe>(new MemoryStream(savegameData));

			outUniverse.ExcellenceVictoryTurnLimit = SG.config.maxTurns;

			// A universe without a difficulty gets the entry marked isDefault; if none is marked,
			// First throws and the catch turns that into a false return.
			if (outUniverse.difficulty == null)
			{
				outUniverse.difficulty = SerializedData<Difficulty>.ToArray().First(d => d.isDefault);
			}

			ObjectBase.bSerializingGame = false;
			outUniverse.CURRENT_VERSION = 1;

		}
		catch (Exception e)
		{
			Debug.LogException(e);
			try
			{
				string title = Localization.Get().GetText("FE_ERROR");
				string description = Localization.Get().GetText("FE_INVALIDSAVEVERSION");
				UIManager.Get().ShowPopup(title, description, new ButtonData(Localization.Get().GetText("FE_OK"), "OK"));
			}
			catch
			{
				Debug.LogError("This file appears to be from a different version of the game.");
			}
			return false;
		}
		return true;
	}

	/// <summary>
	/// Writes current under a user-chosen name after stripping illegal characters, and rejects an
	/// empty result or the working slot's own name. In single player the working slot's timeline is
	/// copied to the new name and the new ".save" is copied back over the working slot, so both
	/// hold the same state. Errors in those copies are only logged and true is still returned.
	/// </summary>
	public bool	Save(string newname)
	{
		// On Windows, for example, "my:save?" becomes "mysave".
		newname = MakeLegalFilename(newname);
		if (newname.Length == 0)
		{
			// invalid filename
			string title = Localization.Get().GetText("FE_ERROR");
			string description = Localization.Get().GetText("FE_SPECIFY_VALID_SAVE_NAME");
			UIManager.Get().ShowPopup(title, description, new ButtonData(Localization.Get().GetText("FE_OK"), "OK"));
			return false;
		}
		if (newname == defaultName)
		{
			// overwrite defaultName
			string title = Localization.Get().GetText("FE_ERROR");
			string description = string.Format(Localization.Get().GetText("FE_DIFFERENT_SAVE_NAME"), defaultName);
			UIManager.Get().ShowPopup(title, description, new ButtonData(Localization.Get().GetText("FE_OK"), "OK"));
			return false;
		}

		current.firstTimePlayed = Client.GetUniverse().GetFirstTimePlayed();
		current.lastTimePlayed = System.DateTime.Now.ToFileTime();
		current.lastTurnStats = current.GetTurnStats(Client.GetLocalPlayerCivilization());
		current.lastTurnData = GetTurnData();
		current.lastTurn = Client.GetUniverse().turn;

		if (NetworkLayer.Get().IsMultiplayer())
			current.flags |= Savegame.Flags.Multiplayer;

		if (!WriteSaveFile(current, GetSaveFilename(newname, usingCloud)))
			return false;

		if (NetworkLayer.Get().IsSinglePlayer())
		{
			try
			{
				if (File.Exists(GetDataFilename(defaultName)))
				{
					File.Copy(GetDataFilename(defaultName), GetDataFilename(newname, usingCloud), true);
				}
				File.Copy(GetSaveFilename(newname, usingCloud), GetSaveFilename(defaultName), true);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		bUnsavedChanges = false;
		return true;
	}

	/// <summary>
	/// Writes current to the local folder under the sanitized name, then copies the working slot's
	/// ".data" and ".save" into a fixed build directory with a "Jenkins" prefix; copy errors are
	/// only logged.
	/// </summary>
	public void	SaveJenkins(string newname)
	{
		newname = MakeLegalFilename(newname);

		current.firstTimePlayed = Client.GetUniverse().GetFirstTimePlayed();
		current.lastTimePlayed = System.DateTime.Now.ToFileTime();
		current.lastTurnStats = current.GetTurnStats(Client.GetLocalPlayerCivilization());
		current.lastTurnData = GetTurnData();

		WriteSaveFile(current, GetSaveFilename(newname));

		// Auto save to jenkins
		if (!Directory.Exists("D:\\Builds\\velnoto\\SaveGames\\"))
			Directory.CreateDirectory("D:\\Builds\\velnoto\\SaveGames\\");
		try
		{
			File.Copy(GetDataFilename(defaultName), "D:\\Builds\\velnoto\\SaveGames\\Jenkins" + newname + ".data", true);
			File.Copy(GetSaveFilename(defaultName), "D:\\Builds\\velnoto\\SaveGames\\Jenkins" + newname + ".save", true);
		}
		catch (Exception e2)
		{
			Debug.LogException(e2);
		}
	}

	/// <summary>
	/// Removes both files of a save; File.Delete does not throw when a file is already missing.
	/// </summary>
	public void	Delete(string name)
	{
		File.Delete(GetDataFilename(name, usingCloud));
		File.Delete(GetSaveFilename(name, usingCloud));
	}

	/// <summary>
	/// In single player, copies the working slot to the given name and then removes the working
	/// slot; in multiplayer it does nothing.
	/// </summary>
	public void FinishGame(string name)
	{
		if (NetworkLayer.Get().IsSinglePlayer())
		{
			Copy(defaultName, name);	// save the game as the name shown in the GameSummaryScreen
			Delete(defaultName);

		}
	}

	/// <summary>
	/// Keeps a copy of whichever working slot is active under "outofsync".
	/// </summary>
	public void StoreOOS()
	{
		string savename = NetworkLayer.Get().IsSinglePlayer() ? defaultName : "last_multiplayer";
		Copy(savename, "outofsync");
	}

	/// <summary>
	/// True only when at least two snapshots exist.
	/// </summary>
	public bool HasHistory()
	{
		return current.timelineOffsets.Count > 1;
	}

	/// <summary>
	/// Returns the first timeline index whose turn equals forTurn, or -1; RebuildTurnIndex is what
	/// keeps turn numbers unique.
	/// </summary>
	int GetTurnOffsetIndex(int forTurn)
	{
		for (int i = 0; i < current.timelineOffsets.Count; i++)
		{
			if (current.timelineOffsets[i].turn == forTurn)
				return i;
		}
		return -1;
	}

	bool HasTimeline(string savename)
	{
		return File.Exists(GetDataFilename(savename, usingCloud));
	}

	public bool	CanRewindTo(int turn)
	{
		if (!HasTimeline(defaultName))
			return false;

		return GetTurnOffsetIndex(turn) != -1;
	}

	/// <summary>
	/// Single player only. Split writes the timeline truncated after the target turn to "temp",
	/// which is copied over the working slot and then deleted, and the result is reloaded through
	/// LoadSinglePlayer, which also replaces current.
	/// </summary>
	public Universe Rewind(int turn)
	{
		if (!Client.Get().IsSinglePlayer()) return null;
		if (!File.Exists(GetDataFilename(defaultName))) return null;

		int destIdx = GetTurnOffsetIndex(turn);
		if (destIdx == -1)
		{
			Debug.LogError("Turn " + turn + " does not exists in the current timeline.");
			return null;
		}

		Split(destIdx, "temp");
		Copy("temp", defaultName);
		Delete("temp");
		
		return LoadSinglePlayer(defaultName);
	}

	/// <summary>
	/// Copies a save's ".save" and, if present, its ".data" with overwrite. A missing source
	/// ".save" is logged and nothing is copied. Copy errors are logged, not thrown.
	/// </summary>
	void Copy(string src, string dst)
	{
		string srcSave = GetSaveFilename(src, usingCloud);
		string srcData = GetDataFilename(src, usingCloud);

		if (!File.Exists(srcSave))
        {
			Debug.LogError("CopyToDefault: source savegame does not exist:" + src);
			return;
		}

		// Copy metadata
		string dstSave = GetSaveFilename(dst);
		string dstData = GetDataFilename(dst);

		try
		{
			if (File.Exists(srcSave)) 
			{
				File.Copy(srcSave, dstSave, true);
			}

			// Copy timeline to dest
			if (File.Exists(srcData))
			{
				File.Copy(srcData, dstData, true);
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// Keeps the working slot's data file up to the end of the chosen snapshot, e.g. an entry at
	/// offset 12000, size 3000 copies the first 15,000 bytes. A clone of current is trimmed to
	/// turnIndex + 1 entries, and its lastTurnData is cleared so loaders read the last snapshot
	/// from the data file. Its last stats and turn are taken from the chosen entry.
	/// </summary>
	void Split(int turnIndex, string target)
	{
		TurnOffset timelineDef = current.timelineOffsets[turnIndex];
		Utils.CopyFileBytes(GetDataFilename(defaultName), GetDataFilename(target), (int)(timelineDef.offset + timelineDef.size));
		Client.Log("Splitting to : " + target + " " + timelineDef.turn + " turns, offset : " + timelineDef.offset + " size = " + timelineDef.size);
		Savegame savegame = GameSerializer.Clone(current);
		savegame.TrimAt(turnIndex+1);
		savegame.lastTurnData = null;
		savegame.lastTurnStats = savegame.timelineStats[savegame.localRaceKey].turns[timelineDef.turn];
		savegame.lastTurn = timelineDef.turn;
		WriteSaveFile(savegame, GetSaveFilename(target));
	}

	/// <summary>
	/// Serializes the authoritative universe and LZ4 HC-compresses it. In single player or on the
	/// host this is the server universe, read under LockServer and released after; other clients
	/// use their client universe. The uncompressed size is stored for decoding later.
	/// </summary>
	TurnData GetTurnData()
	{
		bool singlePlayer = Client.Get().IsSinglePlayer();
		if (!singlePlayer)
			singlePlayer = Client.Get().IsHost();
		if (singlePlayer)
			Client.LockServer();

		TurnData td = new TurnData();

		Universe universe;
		if (singlePlayer)
			universe = Server.GetUniverse();
		else
			universe = Client.GetUniverse();
		ObjectBase.bSerializingGame = true;
		MemoryStream quickSum = GameSerializer.ToStream<Universe>(universe);
		ObjectBase.bSerializingGame = false;
		td.compressedData = LZ4Codec.Encode32HC(quickSum.GetBuffer(), 0, (int)quickSum.Length);
		td.uncompressedSize = (int)quickSum.Length;

		if (singlePlayer)
			Client.UnlockServer();

		return td;
	}
	/// <summary>
	/// Builds a regex character class of every invalid file-name and path character, escaped, and
	/// deletes every match.
	/// </summary>
	string MakeLegalFilename(string input)
	{
		string illegal = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
		Regex r = new Regex(StringEnrichment.Format(@"[{0}]", Regex.Escape(illegal)));

		return r.Replace(input, string.Empty);
	}
	/// <summary>
	/// Reads the hall-of-fame text from "HallOfFame" with ".ucp" in place of ".save", in the active
	/// saves folder. If reading fails, a built-in ten-entry list is used. Entries are separated by
	/// '^' and hold four '|' fields: name, race text key, difficulty text key and score.
	/// </summary>
	public string ReadHallOfFameData()
	{
		string buffer = "";
		try
		{
			buffer = File.ReadAllText(GetSaveFilename("HallOfFame", usingCloud).Replace(".save", ".ucp"));
		}
		catch (Exception)
		{
			Debug.LogError("HallOfFame.cfg not found!");
			buffer = "Starwarden|RACE_TYPE_MRRSHAN_RACE_NAME|DIFFICULTY_EXTREME|25551^"
				+ "Nebulor|RACE_TYPE_KLACKON_RACE_NAME|DIFFICULTY_VERY_HARD|19235^"
				+ "Captain Quasar|RACE_TYPE_HUMAN_RACE_NAME|DIFFICULTY_VERY_HARD|17217^"
				+ "Tick-Tock|RACE_TYPE_SAKKRA_RACE_NAME|DIFFICULTY_VERY_EASY|14271^"
				+ "Mystique|RACE_TYPE_DARLOK_RACE_NAME|DIFFICULTY_EASY|12605^"
				+ "Wall-E|RACE_TYPE_MEKLAR_RACE_NAME|DIFFICULTY_HARD|11058^"
				+ "Vincent|RACE_TYPE_BULRATHI_RACE_NAME|DIFFICULTY_AVERAGE|9223^"
				+ "Marvin the Martian|RACE_TYPE_PSILON_RACE_NAME|DIFFICULTY_AVERAGE|7333^"
				+ "Egg Shen|RACE_TYPE_HUMAN_RACE_NAME|DIFFICULTY_EASY|5657^"
				+ "Orbitron|RACE_TYPE_SILICOID_RACE_NAME|DIFFICULTY_AVERAGE|3031";
		}
		return buffer;
	}
	void WriteHallOfFameData(string data)
	{
		try
		{
			File.WriteAllText(GetSaveFilename("HallOfFame", usingCloud).Replace(".save", ".ucp"), data);
		}
		catch (Exception)
		{
			Debug.LogError("HallOfFame.cfg unable to save!");
		}
	}
	/// <summary>
	/// Wraps the value in a yellow font tag only for the highlighted row; passing -1 highlights
	/// nothing.
	/// </summary>
	public static string GetHallOfFameDataHighlight(int indexHighlight, int currentIndex, string val)
	{
		if (indexHighlight != currentIndex)
			return val;
		return "<font color='#FFFF00'>" + val + "</font>";
	}
	/// <summary>
	/// Produces "scoreboard|" followed by five '|'-separated column strings (rank, name, race,
	/// difficulty, score), each a markup block with one "&lt;br&gt;" line per entry. Reading stops
	/// at the first entry that does not have exactly four fields.
	/// </summary>
	public string GetHallOfFameData(int indexHighlight)
	{
		string buffer = ReadHallOfFameData();
		string[] saveGroup, saveSchisping;
		string resultRank = "scoreboard|<p><font size='18'><br>";
		string resultEmperor = "<p><font size='18'><b>" + Localization.Get().GetText("FE_MOD_NAME") + "</b><br>";
		string resultRace = "<p><font size='18'><b>" + Localization.Get().GetText("FE_RACE") + "</b><br>";
		string resultDifficulty = "<p><font size='18'><b>" + Localization.Get().GetText("UCP_DIFFICULTY_SETTING") + "</b><br>";
		string resultSpace = "<p align='right'><font size='18'><b>" + Localization.Get().GetText("FE_SCORE_SL") + "</b><br>";

		saveGroup = buffer.Split('^');
		for (int i = 0; i < saveGroup.Length; i++)
		{
			saveSchisping = saveGroup[i].Split('|');
			if (saveSchisping.Length != 4)
				break;

			resultRank += "<br>" + GetHallOfFameDataHighlight(i, indexHighlight, (i + 1).ToString());
			resultEmperor += "<br>" + GetHallOfFameDataHighlight(i, indexHighlight, saveSchisping[0]);
			resultRace += "<br>" + GetHallOfFameDataHighlight(i, indexHighlight, Localization.Get().GetText(saveSchisping[1]));
			resultDifficulty += "<br>" + GetHallOfFameDataHighlight(i, indexHighlight, Localization.Get().GetText(saveSchisping[2]));
			resultSpace += "<br>" + GetHallOfFameDataHighlight(i, indexHighlight, saveSchisping[3]);
		}

		return resultRank + "|" +
				resultEmperor + "|" +
				resultRace + "|" +
				resultDifficulty + "|" +
				resultSpace;
	}

	/// <summary>
	/// Orders two entries by their fourth field parsed as an integer; if either entry does not have
	/// four fields they compare as equal.
	/// </summary>
	static int CompareHallOfFameScore(string Score1, string Score2)
	{
		string[] fields1 = Score1.Split('|');
		string[] fields2 = Score2.Split('|');
		if (fields1.Length != 4 || fields2.Length != 4)
			return 0;

		int val1 = Utils.ParseInt(fields1[3], 0);
		int val2 = Utils.ParseInt(fields2[3], 0);

		if (val1 < val2)
			return -1;
		else if (val1 > val2)
			return 1;

		return 0;
	}

	/// <summary>
	/// Inserts the new entry just before the first existing entry it strictly beats, so a tie is
	/// placed after older equal scores, then keeps at most ten entries and writes the list back.
	/// For scores [500, 300, 100], a new 300 lands at index 2, which is returned; a score that
	/// beats none is never added and -1 is returned.
	/// </summary>
	public int AddHallOfFameScore(string EmperorName,
								string Race,
								string Difficulty,
								int Score)
	{
		string		buffer = ReadHallOfFameData();
		string[]	saveGroup;
		List<string> listGroup = new List<string>();

		string		newScore = EmperorName + "|" + Race + "|" + Difficulty + "|" + Score;
		int			indexResult = -1;

		saveGroup = buffer.Split('^');

		for (int i = 0; i < saveGroup.Length; i++)
		{
			string currentGroup = saveGroup[i];

			if (newScore.Length != 0 &&
				CompareHallOfFameScore(newScore, currentGroup) == 1)
			{
				listGroup.Add(newScore);
				// Emptying newScore ensures the entry is inserted only once.
				newScore = "";
				indexResult = i;
			}

			listGroup.Add(currentGroup);
		}

		if (listGroup.Count > 10)
		{
			listGroup = listGroup.GetRange(0, 10);
		}

		buffer = "";
		for (int i = 0; i < listGroup.Count; i++)
		{
			if (i != 0)
				buffer += "^";
			buffer += listGroup[i];
		}
		WriteHallOfFameData(buffer);
		return indexResult;
	}

    /// <summary>
    /// Averages the five difficulty multiplier bonuses and adds 1, e.g. all five at 0.2 gives 1.2,
    /// and all at zero gives 1.0.
    /// </summary>
    public float GetDifficultyScoreAdjustment(Difficulty gameDifficulty)
    {
        float difficultyBonus = gameDifficulty.colony_production_multiplier_bonus;
        difficultyBonus += gameDifficulty.command_points_multiplier_bonus;
        difficultyBonus += gameDifficulty.credits_multiplier_bonus;
        difficultyBonus += gameDifficulty.food_production_multiplier_bonus;
        difficultyBonus += gameDifficulty.research_multiplier_bonus;

        difficultyBonus /= 5.0f;
		
        difficultyBonus += 1;

        return difficultyBonus;
    }

    /// <summary>
    /// Averages productionSpeed, 1 / (1 + populationGrowthSpeed) and 1 / researchSpeed, e.g. all
    /// three at 1 gives (1 + 0.5 + 1) / 3 ≈ 0.833.
    /// </summary>
    public float GetGameSpeedScoreModifier(float productionSpeed, float populationGrowthSpeed, float researchSpeed)
    {
        float gameSpeedScoreAdjustment = productionSpeed;
        gameSpeedScoreAdjustment += 1.0f / (1 + populationGrowthSpeed);
        gameSpeedScoreAdjustment += 1.0f / (researchSpeed);

        gameSpeedScoreAdjustment /= 3.0f;

        return gameSpeedScoreAdjustment;
    }

    /// <summary>
    /// Penalty that grows with the square of the turn: turn², times the speed modifier, times the
    /// starting population of the client config's start point, times the difficulty adjustment,
    /// divided by 1000, less the planet count, floored at 0 and negated. For example turn 100,
    /// speed 1.0, population 2 and difficulty 1.0 give 20; with 5 planets the result is -15, and 20
    /// or more planets give 0.
    /// </summary>
    public int GetTurnScoreAdjustment(Difficulty gameDifficulty, int planetCount,
                                        float productionSpeed, 
                                        float populationGrowthSpeed, 
                                        float researchSpeed,
                                        int gameTurn)
    {
        TimelineManager timelineManager = this;

        float baseTurnScore = Mathf.Pow(gameTurn, 2);

        baseTurnScore *= timelineManager.GetGameSpeedScoreModifier(productionSpeed, populationGrowthSpeed, researchSpeed);

        baseTurnScore *= SerializedData<GameStartPoint>.Get(Client.Config.startPoint).startingPopulation;

        baseTurnScore *= timelineManager.GetDifficultyScoreAdjustment(gameDifficulty);

        baseTurnScore /= 1000;

        return -Mathf.Max((int)(baseTurnScore - planetCount), 0);
    }

    public int GetModifiedScore(Difficulty gameDifficulty,int planetCount, int score)
    {
        TimelineManager timelineManager = this;

        // Mathf.Max returns a float, so this is float division by at least 1, e.g. score 1000 with
        // 16 planets gives 250, and 1.2 difficulty then gives 300 after truncation.
        float newScore = score / Mathf.Max(Mathf.Sqrt(planetCount), 1);

        newScore *= timelineManager.GetDifficultyScoreAdjustment(gameDifficulty);

        return (int)newScore;
    }

	/// <summary>
	/// The cloud flag picks the folder; callers that leave it out always get the local folder,
	/// whatever usingCloud is.
	/// </summary>
	string GetSaveFilename(string name, bool cloud = false)
	{
        string path = (cloud == true) ? cloudFolder : folder;
		return path + "/" + name + ".save";
	}

	string GetDataFilename(string name, bool cloud = false)
	{
        string path = (cloud == true) ? cloudFolder : folder;
		return path + "/" + name + ".data";
	}

	/// <summary>
	/// Stamps the save with version 2.1, the revision and the active mod list in order, which are
	/// the values the compatibility checks compare, then writes the 4-byte uncompressed length
	/// followed by the LZ4 HC data. It returns false after showing a quitting popup when a cloud
	/// save exceeds the limit or the file cannot be opened.
	/// </summary>
	bool WriteSaveFile(Savegame sg, string file)
	// DO NOT USE ANY PLAYERPREFS IN THE METHOD OR ANY SUBROUTINES
	{
		// write savegame
		sg.versionMajor = 2;
		sg.versionMinor = 1;
		sg.revision = GameVersion.REVISION;
		sg.mods = Client.Get().GetActiveModIDs();
		MemoryStream quickSum = GameSerializer.ToStream<Savegame>(sg);
		byte[] savegameData = LZ4Codec.Encode32HC(quickSum.GetBuffer(), 0, (int)quickSum.Length);

		// STEAM CLOUD FAIL : BYE BYE
		if (usingCloud && savegameData.Length > STEAM_CLOUD_MAX_SIZE_MB * 1024 * 1024)
		{
			string title = Localization.Get().GetText("FE_CANT_SAVE_TO_CLOUD_TITLE");
			string description = Localization.Get().GetText("FE_CANT_SAVE_TO_CLOUD_MESSAGE");
			UIManager.Get().ShowPopup(title, description, new ButtonData("FE_OK", "SAVEGAME_FAILED", SaveGameFailed, null, true));
			return false;
		}

		int retries = 0;
		FileStream savegameFile = null;
		// Makes up to three open attempts with a one-second sleep between them; after the third
		// failure the loop exits with savegameFile still null.
		do
		{
			try
			{
				// FileMode.Create truncates any existing file, so a shorter save never leaves old
				// bytes behind.
				savegameFile = File.Open(file, FileMode.Create, FileAccess.Write);
			}
			catch (Exception e)
			{
				Client.LogException(e);
				savegameFile = null;
				retries++;
				if (retries < 3)
				{
					Client.Log("Cannot open save file: " + file + ", retrying " + retries + "...");
					Thread.Sleep(1000); // wait a second before retrying
					continue;
				}
			}
			break;
		} while (true);

		if (savegameFile == null)
		{
			string title = Localization.Get().GetText("FE_CANT_SAVE_TITLE");
			string description = Localization.Get().GetText("FE_CANT_SAVE_MESSAGE");
			UIManager.Get().ShowPopup(title, description, new ButtonData("FE_OK", "SAVEGAME_FAILED", SaveGameFailed, null, true));
			return false;
		}

		int uncompressedSize = (int)quickSum.Length;
		byte[] uncompressedSizeBytes = BitConverter.GetBytes(uncompressedSize);
		savegameFile.Write(uncompressedSizeBytes, 0, uncompressedSizeBytes.Length);
		savegameFile.Write(savegameData, 0, savegameData.Length);
		savegameFile.Close();
		return true;
	}

	//Game-Changed Flag for Quitting the game
	public void SetAsGameChanged()
	{
		bUnsavedChanges = true;
	}

	public bool HasUnsavedChanges()
	{
		return bUnsavedChanges;
	}

	/// <summary>
	/// Checks the working slot as a single-player save and also requires major version 2, which
	/// means a full deserialization of it.
	/// </summary>
	public bool HasDefaultSave()
	{
		return IsValidSaveGame(GetDefaultSave(), false, true);
	}
}
