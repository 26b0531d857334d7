/*
 * Static data for a miniaturization level: localized name and description, an icon, space and cost
 * decrease factors, and the ship modules it affects. Custom parsing turns each entry of the
 * affectedModules YAML sequence into the ShipModule registered under that entry's text. Every
 * other field goes to the base parser.
 */
using Backend.Core;

using System.Collections.Generic;
using QiHe.Yaml.Grammar;
using System.Linq;

namespace Backend.Fleets
{
	[GameStaticData]
	public class Miniaturization : SerializedData<Miniaturization>
	{
		protected string name = string.Empty;

		protected string description = string.Empty;

		public string icon;

		public float spaceDecreaseFactor;

		public float costDecreaseFactor;

		public List<ShipModule> affectedModules = new List<ShipModule>();

		public string GetName()
		{
			return Localization.Get().GetText(name);
		}

		public string GetDescription()
		{
			return StringEnrichment.Get().GetLoc(description);
		}

		public string GetIcon()
		{
			return icon;
		}

		public override object HandleParsing(MappingEntry entry, string varName, string varValue)
		{
			if (varName == "affectedModules")
			{
				// The value is cast to Sequence, so affectedModules must be written as a YAML
				// list.
				return ((Sequence)entry.Value).Entries.Select(e => SerializedData<ShipModule>.Get(e.ToString())).ToList();
			}
			return base.HandleParsing(entry, varName, varValue);
		}
	}
}
