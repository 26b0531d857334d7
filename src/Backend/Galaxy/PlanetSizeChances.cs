/*
 * Keeps a weighted roulette of planet size names read from static YAML data, and rolls it to pick
 * a random planet size. sizeChances stays null until a "sizeChances" entry has been deserialized.
 */
using System.Collections.Generic;
using System.Linq;
using GameCore.Utils;
using QiHe.Yaml.Grammar;

namespace Backend.Galaxy {
	[GameStaticData]
	public class PlanetSizeChances : SerializedData<PlanetSizeChances> {
		private ChanceRoulette sizeChances;

		public ChanceRoulette SizeChances {
			get { return sizeChances; }
		}
		public string GetRandomPlanetSize(GameRandom rng) {
			return sizeChances.RollChance(rng);
		}

		public override void DeSerializeMappingEntry (MappingEntry entry) {
			switch (((Scalar)entry.Key).Text) {
			case "sizeChances":
				var chancesOfSizes	= new Dictionary<string, float>();
				foreach (Mapping item in ((Sequence)entry.Value).Entries) {
					string size = string.Empty;
					float chance = 0f;

					// An entry without a size gets the empty string as its key, and one without a
					// chance gets weight 0.
					var sizeEntry = item.Entries.FirstOrDefault (e => e.Key.ToString () == "size");
					if (sizeEntry != null && sizeEntry.Value != null)
						size = sizeEntry.Value.ToString ();

					var chanceEntry = item.Entries.FirstOrDefault (e => e.Key.ToString () == "chance");
					if (chanceEntry != null && chanceEntry.Value != null)
						chance = chanceEntry.Value.ToString ().ParseFloat ();

					// Dictionary.Add throws if two entries share the same size name.
					chancesOfSizes.Add (size, chance);
				}

				sizeChances				= new ChanceRoulette(chancesOfSizes);
				break;
			}
		}
	}
}
