/*
 * Static data describing obstacle kinds, loaded through the SerializedData parser from YAML. Each
 * entry holds hit points, hull class, visual scale, three tactical dimensions, explosion speeds
 * and friction. The models field gets custom parsing, and all other fields go to the base parser.
 */
using QiHe.Yaml.Grammar;
using System.Collections.Generic;
using System.Linq;

namespace Backend.Tactical
{
	[GameStaticData]
	public class TacticalObstacleType : SerializedData<TacticalObstacleType>
	{
		/// <summary>
		/// Keys under which the obstacle entries are looked up.
		/// </summary>
		public const string OBSTACLE_ASTEROID_BIG = "obstacle_asteroid_big";

		public const string OBSTACLE_ASTEROID_MEDIUM = "obstacle_asteroid_medium";

		public const string OBSTACLE_ASTEROID_SMALL = "obstacle_asteroid_small";

		public const string OBSTACLE_DEBRIS = "obstacle_asteroid_debris";

		public const string OBSTACLE_NEBULA = "obstacle_asteroid_nebula";

		public int hullClass;

		public float hp;

		public float visualScale;

		public float tacticalLong;

		public float tacticalWide;

		public float tacticalTall;

		public float explosionSpeed;

		public float explosionAngularSpeed;

		public float friction;

		public List<string> models = new List<string>();

		/// <summary>
		/// For "models", the value must be a YAML sequence of mappings. Each mapping adds the value
		/// of its "model" key, and mappings without that key or with a null value are skipped.
		/// Models are appended, so order and duplicates are kept. A sequence item that is not a
		/// Mapping throws an InvalidCastException in the foreach.
		/// </summary>
		public override object HandleParsing(MappingEntry entry, string varName, string varValue)
		{
			if (varName == "models")
			{
				List<DataItem> entries = ((Sequence)(object)entry.Value).Entries;
				{
					foreach (Mapping item in entries)
					{
						string text = null;
						MappingEntry mappingEntry = item.Entries.FirstOrDefault((MappingEntry e) => e.Key.ToString() == "model");
						if (mappingEntry != null && mappingEntry.Value != null)
						{
							text = mappingEntry.Value.ToString();
						}
						if (text != null)
						{
							models.Add(text);
						}
					}
					// The "models" key is handled here and never passed on to the base parser.
					return null;
				}
			}
			return base.HandleParsing(entry, varName, varValue);
		}
	}
}
