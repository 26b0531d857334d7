using System.Collections.Generic;
using System.IO;
using Backend.Core;

/// <summary>
/// The game's texts in every language.
/// Languages: StreamingAssets/Localization/Languages.csv, a header row, then one row per language:
///   short name, English name, native name, 1 when it has voice-over, .NET culture name (e.g.
///   "ru,Russian,Русский,1,ru-RU"; no culture: invariant). The first row is the default language.
/// String tables: every other StreamingAssets/Localization/**/*.csv, then every *.csv of an active
///   mod (a later table's key replaces an earlier one): a header row "KEY,&lt;short name&gt;,..." then
///   one row per key with its text in the header's languages. A language without a text (empty
///   cell or no column) takes the default language's text. CSV quoting as CSVReader reads it.
/// The chosen languages are the Interface settings Language, VoiceLanguage and SubtitleLanguage.
/// GetText of an unknown key returns the key.
/// </summary>
public class Localization
{
	public const string FE_ATTACK_WARNING = "FE_ATTACK_WARNING";
	public const string FE_CLOSE = "FE_CLOSE";
	public const string FE_FLEET_GUARDIAN = "FE_FLEET_GUARDIAN";
	public const string FE_FLEET_RACE_PLURAL = "FE_FLEET_RACE_PLURAL";
	public const string FE_FLEET_RACE_SINGULAR = "FE_FLEET_RACE_SINGULAR";
	public const string FE_FLEET_SPACE_MONSTER = "FE_FLEET_SPACE_MONSTER";
	public const string FE_GUARDING = "FE_GUARDING";
	public const string FE_NO = "FE_NO";
	public const string FE_NO_MOVES = "FE_NO_MOVES";
	public const string FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_MESSAGE = "FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_MESSAGE";
	public const string FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_TITLE = "FE_POPUP_TITLE_ATTACK_NON_AGGRESSION_TITLE";
	public const string FE_POPUP_TITLE_ATTACK_ON_TRUCE_MESSAGE = "FE_POPUP_TITLE_ATTACK_ON_TRUCE_MESSAGE";
	public const string FE_POPUP_TITLE_ATTACK_ON_TRUCE_TITLE = "FE_POPUP_TITLE_ATTACK_ON_TRUCE_TITLE";
	public const string FE_READY = "FE_READY";
	public const string FE_SKIPPED = "FE_SKIPPED";
	public const string FE_SLEEPING = "FE_SLEEPING";
	public const string FE_TRAVELLING_TO = "FE_TRAVELLING_TO";
	public const string FE_UNAVAILABLE_ACTION = "FE_UNAVAILABLE_ACTION";
	public const string FE_UNKNOWN = "FE_UNKNOWN";
	public const string FE_WORKING = "FE_WORKING";
	public const string FE_YES = "FE_YES";
	public const string GLOBAL_FLEET = "GLOBAL_FLEET";

	const string LANGUAGES_FILE = "Localization/Languages.csv";

	/// <summary>
	/// A voice or subtitle language changed; data is the new Language.
	/// </summary>
	public class MessageOnLanguageChanged : Message
	{
		public MessageOnLanguageChanged(Language language)
		{
			data = language;
		}
	}

	/// <summary>
	/// The interface language changed; data is the new Language.
	/// </summary>
	public class MessageOnMainLanguageChanged : Message
	{
		public MessageOnMainLanguageChanged(Language language)
		{
			data = language;
		}
	}

	/// <summary>
	/// A sink whose receivers may also register for every message.
	/// </summary>
	public class LanguageMessageSink : MessageSink
	{
		public void RegisterObserver(IMessageReceiver receiver, int baseObjectID = -1)
		{
			RegisterObserver<Message>(receiver, baseObjectID);
		}

		public void UnregisterObserver(IMessageReceiver receiver, int baseObjectID = -1)
		{
			UnregisterObserver<Message>(receiver, baseObjectID);
		}
	}

	static Localization instance;

	List<Language> languages = new List<Language>();
	List<Language> voiceLanguages = new List<Language>();

	public LanguageMessageSink Messages = new LanguageMessageSink();
	public int CurrentLanguageIndex { get; private set; }
	public int CurrentVoiceLanguageIndex { get; private set; }
	public int CurrentSubtitleLanguageIndex { get; private set; }

	public static Localization Get()
	{
		if (instance == null)
		{
			// Set before loading: the asset loader asks IsLocalized() while the tables are read.
			instance = new Localization();
			instance.Load();
		}
		return instance;
	}

	public static string Format(string key, params object[] args)
	{
		return StringEnrichment.Format(Get().GetText(key), args);
	}

	public static string Format(Language language, string key, params object[] args)
	{
		return StringEnrichment.Format(language.GetText(key), args);
	}

	public void Load()
	{
		var newLanguages = new List<Language>();
		string[,] grid = CSVReader.SplitCsvGrid(AssetManager.Get().Resource<string>(LANGUAGES_FILE, false) ?? string.Empty);
		for (int y = 1; y < grid.GetLength(1); y++)
		{
			if (string.IsNullOrEmpty(grid[0, y]) || grid.GetLength(0) < 4)
				continue;
			var entry = new Language { ShortName = grid[0, y].Trim(), Name = grid[1, y], NativeName = grid[2, y], HasVoice = grid[3, y] != null && grid[3, y].Trim() == "1" };
			if (grid.GetLength(0) > 4 && !string.IsNullOrEmpty(grid[4, y]))
				entry.CultureInfo = System.Globalization.CultureInfo.GetCultureInfo(grid[4, y].Trim());
			newLanguages.Add(entry);
		}
		if (newLanguages.Count == 0)
			newLanguages.Add(new Language { ShortName = "en", Name = "English", NativeName = "English", HasVoice = true });
		languages = newLanguages;
		voiceLanguages = languages.FindAll(l => l.HasVoice);

		foreach (string file in AssetManager.Get().GetExternalFilesList("Localization/", "csv"))
		{
			if (file != LANGUAGES_FILE)
				ReadTable(AssetManager.Get().Resource<string>(file, false));
		}
		if (Client.Get() != null)
		{
			foreach (string file in Client.Get().GetActiveModPaths("csv", false))
				ReadTable(File.ReadAllText(file));
		}

		SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Interface);
		string language = settings.GetString("Language", settings.GetString("DefaultLanguage", languages[0].ShortName));
		CurrentLanguageIndex = NotNegative(IndexOf(languages, language));
		CurrentVoiceLanguageIndex = NotNegative(IndexOf(voiceLanguages, settings.GetString("VoiceLanguage", settings.GetString("DefaultVoiceLanguage", language))));
		CurrentSubtitleLanguageIndex = NotNegative(IndexOf(languages, settings.GetString("SubtitleLanguage", language)));
	}

	static int NotNegative(int index)
	{
		return index < 0 ? 0 : index;
	}

	static int IndexOf(List<Language> list, string shortName)
	{
		return list.FindIndex(l => string.Equals(l.ShortName, shortName, System.StringComparison.OrdinalIgnoreCase));
	}

	void ReadTable(string text)
	{
		if (string.IsNullOrEmpty(text))
			return;
		string[,] grid = CSVReader.SplitCsvGrid(text);
		var columns = new int[languages.Count];
		for (int i = 0; i < languages.Count; i++)
		{
			columns[i] = -1;
			for (int x = 1; x < grid.GetLength(0); x++)
			{
				if (grid[x, 0] != null && string.Equals(grid[x, 0].Trim(), languages[i].ShortName, System.StringComparison.OrdinalIgnoreCase))
					columns[i] = x;
			}
		}
		for (int y = 1; y < grid.GetLength(1); y++)
		{
			string key = grid[0, y] == null ? null : grid[0, y].Trim();
			if (string.IsNullOrEmpty(key))
				continue;
			string defaultText = columns[0] < 0 ? null : grid[columns[0], y];
			for (int i = 0; i < languages.Count; i++)
			{
				string cell = columns[i] < 0 ? null : grid[columns[i], y];
				if (string.IsNullOrEmpty(cell))
					cell = defaultText;
				if (cell != null)
					languages[i].texts[key] = cell;
			}
		}
	}

	/// <summary>
	/// Reads the tables again, with those of the mods now active.
	/// </summary>
	public void ReloadModdedLocalizationFiles()
	{
		Load();
	}

	public string GetText(string key)
	{
		return GetCurrentLanguage().GetText(key);
	}

	public bool HasKey(string key)
	{
		return key != null && GetCurrentLanguage().texts.ContainsKey(key);
	}

	public List<Language> GetLanguageList()
	{
		return languages;
	}

	public List<Language> GetVoiceLanguageList()
	{
		return voiceLanguages;
	}

	public Language GetCurrentLanguage()
	{
		return languages[CurrentLanguageIndex];
	}

	public Language GetCurrentVoiceLanguage()
	{
		return voiceLanguages.Count > 0 ? voiceLanguages[CurrentVoiceLanguageIndex] : GetCurrentLanguage();
	}

	public Language GetCurrentSubtitleLanguage()
	{
		return languages[CurrentSubtitleLanguageIndex];
	}

	/// <summary>
	/// True when the interface language is not the default one: localized assets carry the
	/// suffix GetPathSuffix gives.
	/// </summary>
	public bool IsLocalized()
	{
		return CurrentLanguageIndex != 0;
	}

	public string GetPathSuffix(Language languageOverride)
	{
		return "_" + (languageOverride ?? GetCurrentLanguage()).ShortName;
	}

	public void ChangeLanguage(int index)
	{
		ChangeLanguage(languages[index].ShortName);
	}

	public void ChangeLanguage(string shortName)
	{
		CurrentLanguageIndex = NotNegative(IndexOf(languages, shortName));
		UserSettings.GetSettings(UserSettings.Type.Interface).Set("Language", GetCurrentLanguage().ShortName);
		UserSettings.Save();
		Messages.Dispatch(new MessageOnMainLanguageChanged(GetCurrentLanguage()));
	}

	public void ChangeVoiceLanguage(string shortName)
	{
		CurrentVoiceLanguageIndex = NotNegative(IndexOf(voiceLanguages, shortName));
		UserSettings.GetSettings(UserSettings.Type.Interface).Set("VoiceLanguage", GetCurrentVoiceLanguage().ShortName);
		UserSettings.Save();
		Messages.Dispatch(new MessageOnLanguageChanged(GetCurrentVoiceLanguage()));
	}

	public void ChangeSubtitleLanguage(string shortName)
	{
		CurrentSubtitleLanguageIndex = NotNegative(IndexOf(languages, shortName));
		UserSettings.GetSettings(UserSettings.Type.Interface).Set("SubtitleLanguage", GetCurrentSubtitleLanguage().ShortName);
		UserSettings.Save();
		Messages.Dispatch(new MessageOnLanguageChanged(GetCurrentSubtitleLanguage()));
	}
}
