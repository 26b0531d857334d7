using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// One group of user settings: values kept as invariant-culture strings by key.
/// </summary>
public class SettingsGroup
{
	public Dictionary<string, string> values = new Dictionary<string, string>();

	public void Set(string key, object value)
	{
		values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	public string GetString(string key, string defaultValue)
	{
		string value;
		return values.TryGetValue(key, out value) ? value : defaultValue;
	}

	/// <summary>
	/// "true" (any case) or a non-zero number.
	/// </summary>
	public bool GetBool(string key, bool defaultValue = false)
	{
		string value;
		if (!values.TryGetValue(key, out value))
			return defaultValue;
		bool result;
		if (bool.TryParse(value, out result))
			return result;
		float number;
		return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number != 0 : defaultValue;
	}

	public float GetFloat(string key, float defaultValue)
	{
		float result;
		string value;
		return values.TryGetValue(key, out value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
	}

	public int GetInt(string key, int defaultValue)
	{
		return (int)GetFloat(key, defaultValue);
	}

	/// <summary>
	/// The comma-separated parts of the value (none when the key is absent).
	/// </summary>
	public List<string> GetValues(string key)
	{
		string value;
		return values.TryGetValue(key, out value) ? value.Split(',').ToList() : new List<string>();
	}

	public void Clear()
	{
		values.Clear();
	}
}
