using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// One language of the string tables (see Localization).
/// </summary>
public class Language
{
	public string ShortName;
	public string Name;
	public string NativeName;
	public bool HasVoice;
	/// <summary>
	/// Number and date formats of the language.
	/// </summary>
	public CultureInfo CultureInfo = CultureInfo.InvariantCulture;
	public Dictionary<string, string> texts = new Dictionary<string, string>();

	public bool IsTurkish()
	{
		return ShortName == "tr";
	}

	public string GetText(string key)
	{
		string text;
		return key != null && texts.TryGetValue(key, out text) ? text : key;
	}
}
