/*
 * Describes one planet size type, loaded from YAML through the base deserializer. Only the
 * satellite chance table is parsed here. That table maps a chance threshold to a satellite size
 * id. GetRandomSatelliteSizeType uses it to pick a size by comparing one random draw against the
 * thresholds.
 */
using System.Collections.Generic;

namespace Backend.Galaxy {
	[GameStaticData]
	public class PlanetSizeType : SerializedData<PlanetSizeType> {
		public const string MEDIUM = "planetsize_medium";
		public const string LARGE = "planetsize_large";
		public const string HUGE = "planetsize_huge";
		public const string GAS_GIANT = "planetsize_gasgiant";

		public string name;
		public int level;
		public float scaleFactor = 1.0f;
		public int maxTiles;
		public float satelliteChance = 0.3f;
		public int satelliteOrbits;
		/// <summary>
		/// Keys are cumulative thresholds and values are size ids. Lookup walks the keys in
		/// enumeration order, so the data must list them ascending with the largest last.
		/// </summary>
		public Dictionary<float, string> satelliteSizeChances = new Dictionary<float, string>();
    public float terraformingCostFactor = 1.0f;
    public int pollutionCapacity;
    public float minRequiredFood = 75f;
    public float maxRequiredFoodStart = 150f;
    public float maxRequiredFoodEnd = 300f;
    public float pollutionAbsorptionFactor = 1f;

		/// <summary>
		/// Each threshold is divided by the last one, and the first size whose scaled threshold
		/// exceeds the draw is returned. For example, thresholds 0.5, 0.8 and 1.0 with a draw of
		/// 0.6 skip 0.5 and return the size stored under 0.8. If the table is empty, the array
		/// index throws.
		/// </summary>
		public string GetRandomSatelliteSizeType(GameRandom randomizer) {
			float[] chances = new float[satelliteSizeChances.Keys.Count];
			satelliteSizeChances.Keys.CopyTo(chances, 0);
			float maxRange = chances[chances.Length - 1];
			float rand = (float)randomizer.NextDouble();

			for(int i = 0; i < chances.Length - 1; i++) {
				if(rand < chances[i] / maxRange) {
					return satelliteSizeChances[chances[i]];
				}
			}

			// Draws past every earlier threshold fall back to the last size.
			return satelliteSizeChances[chances[chances.Length - 1]];
		}

		public override void DeSerializeMappingEntry(QiHe.Yaml.Grammar.MappingEntry entry) {
			switch(((QiHe.Yaml.Grammar.Scalar)entry.Key).Text) {
				case "satelliteSizeChances":
					satelliteSizeChances.Clear();
					var items = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach(QiHe.Yaml.Grammar.Mapping item in items) {
						// QiHe.Yaml seems to consider all maps deserialized from YAML Grammar objects to be strings no matter what
						// so we need to convert those numbers to floats here.
						foreach(var entryItem in item.Entries) {
							// Each item is a one-line map such as size id: chance. The chance is
							// the key of the table, so two sizes with equal chances make Add
							// throw.
							float satChance = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)entryItem.Value).Text);
							satelliteSizeChances.Add(satChance, entryItem.Key.ToString());
						}
					}
					break;
        default:
				base.DeSerializeMappingEntry(entry);
				break;
			}
		}
	}
}
