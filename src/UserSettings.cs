using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The user's settings by group, kept in persistentDataPath/UserSettings.json as
/// { "Group": { "key": "value", ... }, ... }. The defaults come from the text asset
/// Resources "DefaultUserSettings" in the same format; a group starts from its defaults and the
/// user's values replace them.
/// </summary>
public static class UserSettings
{
	public enum Type
	{
		Accessibility,
		Content,
		DravazaLoginData,
		Gameplay,
		Graphics,
		Interface,
		Mods,
		Sound,
		StrategyControls,
		TacticalControls,
		UCP
	}

	static readonly Dictionary<string, Dictionary<string, string>> defaults = Read(LoadDefaultsText());
	static readonly Dictionary<Type, SettingsGroup> groups = LoadUserGroups();

	static string FilePath
	{
		get { return Path.Combine(Application.persistentDataPath, "UserSettings.json"); }
	}

	static string LoadDefaultsText()
	{
		TextAsset asset = Resources.Load("DefaultUserSettings", typeof(TextAsset)) as TextAsset;
		return asset != null ? asset.text : null;
	}

	static Dictionary<string, Dictionary<string, string>> Read(string json)
	{
		return string.IsNullOrEmpty(json) ? new Dictionary<string, Dictionary<string, string>>() : JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
	}

	static Dictionary<Type, SettingsGroup> LoadUserGroups()
	{
		var user = Read(File.Exists(FilePath) ? File.ReadAllText(FilePath) : null);
		var result = new Dictionary<Type, SettingsGroup>();
		foreach (Type type in Enum.GetValues(typeof(Type)))
		{
			SettingsGroup group = GetDefaultSettings(type);
			Dictionary<string, string> values;
			if (user.TryGetValue(type.ToString(), out values))
			{
				foreach (var pair in values)
					group.values[pair.Key] = pair.Value;
			}
			result[type] = group;
		}
		return result;
	}

	public static SettingsGroup GetSettings(Type type)
	{
		return groups[type];
	}

	/// <summary>
	/// A fresh copy of the group's defaults.
	/// </summary>
	public static SettingsGroup GetDefaultSettings(Type type)
	{
		var group = new SettingsGroup();
		Dictionary<string, string> values;
		if (defaults.TryGetValue(type.ToString(), out values))
			group.values = new Dictionary<string, string>(values);
		return group;
	}

	public static void Save()
	{
		var all = new Dictionary<string, Dictionary<string, string>>();
		foreach (var pair in groups)
			all[pair.Key.ToString()] = pair.Value.values;
		Directory.CreateDirectory(Application.persistentDataPath);
		File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented));
	}
}
