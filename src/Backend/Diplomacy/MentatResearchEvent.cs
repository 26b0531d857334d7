/*
 * Static YAML data for one mentat research event: an animator trigger, a sound, a text key and two
 * flags. DeSerializeGlobalMapping fills the shared sounds path from a global mapping. It ignores
 * other keys and logs an error on a null mapping.
 */
using Backend.Core;
using QiHe.Yaml.Grammar;

namespace Backend.Diplomacy
{
	[GameStaticData]
	public class MentatResearchEvent : SerializedData<MentatResearchEvent>
	{
		/// <summary>
		/// Shared by all events. It stays empty until the global mapping sets it.
		/// </summary>
		public static string MENTAT_RESEARCH_SOUNDS_PATH = string.Empty;
		public string animatorTrigger = string.Empty;
		public string sound = string.Empty;
		public string textKey = string.Empty;

		public bool transition = false;
		public bool isInternal = false;

		public MentatResearchEvent()
		{
		}

		public static void DeSerializeGlobalMapping(Mapping source)
		{
			if (source == null)
			{
				UnityEngine.Debug.LogError("Unable to deserialize null mapping");
				return;
			}

			foreach( QiHe.Yaml.Grammar.MappingEntry entry in source.Entries)
			{
				switch ((entry.Key as Scalar).Text)
				{
					case "MENTAT_RESEARCH_SOUNDS_PATH":
						MENTAT_RESEARCH_SOUNDS_PATH = (entry.Value as Scalar).Text;
						break;
				}
			}
		}
	}
}
