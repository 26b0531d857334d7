/*
 * Holds timed subtitle lines read from YAML. DeSerializeMappingEntry turns the "lines" sequence
 * into GenericSubtitleLine objects, each holding a key with start and end times, and
 * GetSubtitleLines hands that list to callers.
 */
using System.Collections.Generic;
using QiHe.Yaml.Grammar;

[GameStaticData]
public class GenericSubtitle : SerializedData<GenericSubtitle>
{
	public class GenericSubtitleLine
	{
		private string key = string.Empty;

		private float start;

		private float end;

		public GenericSubtitleLine(string key, float start, float end)
		{
			this.key = key;
			this.start = start;
			this.end = end;
		}

		public string GetKey()
		{
			return key;
		}

		public float GetStartTime()
		{
			return start;
		}

		public float GetEndTime()
		{
			return end;
		}

		public override string ToString()
		{
			string blueprint = "Key: {0}, Start Time: {1}, End Time: {2}";
			return StringEnrichment.Format(blueprint, key, start, end);
		}

		/// <summary>
		/// Overwrites the key with its formatted result, so a second call formats the already
		/// substituted text rather than the loaded key.
		/// </summary>
		public void FormatLine(string[] context)
		{
			key = StringEnrichment.Format(key, context);
		}
	}

	private List<GenericSubtitleLine> subtitleLines = new List<GenericSubtitleLine>();

	/// <summary>
	/// Returns the live list, so changes a caller makes to it alter this object's lines.
	/// </summary>
	public List<GenericSubtitleLine> GetSubtitleLines()
	{
		return subtitleLines;
	}

	public override void DeSerializeMappingEntry(MappingEntry entry)
	{
		string text = ((Scalar)entry.Key).Text;
		if (text == "lines")
		{
			// Clearing first means a repeated "lines" entry replaces the earlier lines instead of
			// appending to them.
			subtitleLines.Clear();
			List<DataItem> entries = ((Sequence)entry.Value).Entries;
			foreach (Mapping item in entries)
			{
				// A mapping that lacks line, start or end keeps these defaults, and unknown keys
				// are ignored, so an empty mapping yields an empty key spanning zero to zero.
				string key = string.Empty;
				float start = 0f;
				float end = 0f;
				foreach (MappingEntry entry2 in item.Entries)
				{
					switch (((Scalar)entry2.Key).Text)
					{
					case "line":
					{
						string lineKey = ((Scalar)entry2.Value).Text;
						key = lineKey;
						break;
					}
					case "start":
					{
						string startText = ((Scalar)entry2.Value).Text;
						start = Utils.ParseFloat(startText);
						break;
					}
					case "end":
					{
						string endText = ((Scalar)entry2.Value).Text;
						end = Utils.ParseFloat(endText);
						break;
					}
					}
				}
				subtitleLines.Add(new GenericSubtitleLine(key, start, end));
			}
		}
	}
}
