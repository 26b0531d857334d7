/*
 * Describes one mineral-richness level, identified by the listed string constants. Its YAML
 * entries are read through the base deserializer, except color, which arrives as hexadecimal text
 * and is converted to a uint here.
 */
namespace Backend.Galaxy {
	[GameStaticData]
	public class PlanetMineralRichnessType : SerializedData<PlanetMineralRichnessType> {
		public const string ULTRA_POOR = "planetmineralrichness_ultra_poor";
		public const string POOR = "planetmineralrichness_poor";
		public const string ABUNDANT = "planetmineralrichness_abundant";
		public const string RICH = "planetmineralrichness_rich";
		public const string ULTRA_RICH = "planetmineralrichness_ultra_rich";

		public string name;
		public float mineralProductionFactor;
		public uint color;
    /// <summary>
    /// This defaults to 1 when the data omits it.
    /// </summary>
    public float lithovoreLifePointProduction = 1f;

      public override void DeSerializeMappingEntry(QiHe.Yaml.Grammar.MappingEntry entry) {
			switch(((QiHe.Yaml.Grammar.Scalar)entry.Key).Text) {
				case "color":
					color = Utils.HexaToUint(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;
				default:
					// All other keys, including name and the factors, fall through to the base
					// deserializer.
					base.DeSerializeMappingEntry(entry);
					break;
			}
		}
	}
}
