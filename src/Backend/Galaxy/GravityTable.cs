/*
 * Holds a lookup from planet size and mineral richness to a gravity level, filled from YAML data.
 * DeSerializeMappingEntry handles only the gravityTable key and ignores any other: each sequence
 * item names a planetSize and a list of mineralRichnessTypes, each pairing a mineralRichness with
 * a gravityLevel. GetRandomInhabitableBiome then reads the nested dictionaries directly and uses
 * no random choice.
 */
using System.Collections.Generic;
using System.Linq;
using QiHe.Yaml.Grammar;


namespace Backend.Galaxy
{

    [GameStaticData]
    public class GravityTable : SerializedData<GravityTable>
    {
        public enum GravityLevels
        {
            Low,
            Normal,
            High
        }

        public Dictionary<PlanetSizeType, Dictionary<PlanetMineralRichnessType, GravityLevels>> gravityFromPlanetSizeAndRichness = new Dictionary<PlanetSizeType, Dictionary<PlanetMineralRichnessType, GravityLevels>>();

        public GravityTable()
        {

        }

        /// <summary>
        /// A plain two-level lookup; a size or richness absent from the loaded table makes the
        /// Dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public GravityLevels GetRandomInhabitableBiome(PlanetSizeType planetSize, PlanetMineralRichnessType mineralRichness)
        {
            return gravityFromPlanetSizeAndRichness[planetSize][mineralRichness];
        }

        /// <summary>
        /// Serialization Function for Yaml to Object Conversion
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar)entry.Key).Text)
            {
                case "gravityTable":
                    // Clearing first makes a second gravityTable entry replace the table instead
                    // of adding to it, which would otherwise fail on repeated keys.
                    gravityFromPlanetSizeAndRichness.Clear();
                    foreach (Mapping setting in ((Sequence)entry.Value).Entries)
                    {
                        var tempEntry = setting.Entries.FirstOrDefault(e => e.Key.ToString() == "planetSize");
                        
                        // If planetSize is absent the key stays null, and the outer Add then
                        // throws because Dictionary rejects null keys.
                        PlanetSizeType PlanetSize = null;
                        if (tempEntry != null && tempEntry.Value != null)
                        {
                            PlanetSize = PlanetSizeType.Get(tempEntry.Value.ToString());
                        }
                        var innerRichnessLists = setting.Entries.FirstOrDefault(e => e.Key.ToString() == "mineralRichnessTypes");
                        Dictionary<PlanetMineralRichnessType, GravityLevels> Levels =
                            new Dictionary<PlanetMineralRichnessType, GravityLevels>();

                        foreach (Mapping nestedSetting in ((Sequence)innerRichnessLists.Value).Entries)
                        {
                            var planetType = default(PlanetMineralRichnessType);
                            // Normal is the fallback when gravityLevel is missing or its text
                            // matches none of Low, Normal or High exactly, case included.
                            var gravityLevel = GravityLevels.Normal;
                            var tempValue = nestedSetting.Entries.FirstOrDefault(e => e.Key.ToString() == "mineralRichness");

                            if (tempValue != null && tempValue.Value != null)
                            {
                                planetType = PlanetMineralRichnessType.Get(tempValue.Value.ToString());
                            }

                            var tempGravityLevel =
                                nestedSetting.Entries.FirstOrDefault(e => e.Key.ToString() == "gravityLevel");

                            if (tempGravityLevel != null && tempGravityLevel.Value != null)
                            {
                                switch (tempGravityLevel.Value.ToString())
                                {
                                    case "Low":
                                        gravityLevel = GravityLevels.Low;
                                        break;
                                    case "Normal":
                                        gravityLevel = GravityLevels.Normal;
                                        break;
                                    case "High":
                                        gravityLevel = GravityLevels.High;
                                        break;
                                }
                            }
                            // Add throws on a repeated richness within one size, and the outer Add
                            // throws on a repeated size, so each pair must appear only once in the
                            // data.
                            Levels.Add(planetType, gravityLevel);
                        }
                        gravityFromPlanetSizeAndRichness.Add(PlanetSize, Levels);
                    }
                    break;
            }
        }
    }
}
