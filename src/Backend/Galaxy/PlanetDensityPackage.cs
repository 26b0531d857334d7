/*
 * Loads a named planet-density package from YAML mapping entries and exposes one ChanceRoulette
 * per star type. DeSerializeMappingEntry is called once per top-level key, and keys other than
 * "name", "displayOrder" and "starDensities" are ignored. Each starDensities item must hold a
 * star_type and an occupationChances sequence of planetCount/chance pairs. Those pairs become a
 * string-to-float dictionary wrapped in a ChanceRoulette.
 */
using System.Collections.Generic;
using System.Linq;

using QiHe.Yaml.Grammar;

namespace Backend.Galaxy
{
    [GameStaticData]
    public class PlanetDensityPackage : SerializedData<PlanetDensityPackage>
    {
        string name; // package name

        Dictionary<string, ChanceRoulette> starDensities = new Dictionary<string, ChanceRoulette>(); // package "data"

        public int displayOrder;

        #region Getter/Setter

        public string Name {
            get { return name; }
        }

        #endregion Getter /Setter

        public ChanceRoulette GetRoulette(string star)
        {
            // An unknown star type returns null rather than throwing, so callers must check the
            // result.
            if (starDensities.ContainsKey(star))
                return starDensities[star];
            else
                return null;
        }

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar)entry.Key).Text)
            {
                case "name":
                    name = ((Scalar)entry.Value).Text;
                    break;
                case "displayOrder":
                    // int.Parse throws FormatException if the text is not an integer.
                    displayOrder = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "starDensities":
                    {
                        // Clearing first means a repeated starDensities key replaces earlier data
                        // instead of appending to it.
                        starDensities.Clear();
                        foreach (Mapping data in ((Sequence)entry.Value).Entries)
                        {
                            // A missing star_type leaves the empty-string key, so two such items
                            // make the Add below throw ArgumentException.
                            string starType = string.Empty;
                            Dictionary<string, float> chanceRoulette = new Dictionary<string, float>();
                            MappingEntry starTypeEntry = data.Entries.FirstOrDefault(e => e.Key.ToString() == "star_type");
                            if (starTypeEntry != null && starTypeEntry.Value != null)
                                starType = starTypeEntry.Value.ToString();

                            MappingEntry occupationData = data.Entries.FirstOrDefault(e => e.Key.ToString() == "occupationChances");
                            // If occupationChances is absent, occupationData is null and this line
                            // throws NullReferenceException.
                            var roulette = ((Sequence)occupationData.Value);
                            foreach (Mapping chanceData in roulette.Entries)
                            {
                                string planetCount = string.Empty;
                                float chance = 0;
                                MappingEntry countEntry = chanceData.Entries.FirstOrDefault(e => e.Key.ToString() == "planetCount");
                                if (countEntry != null && countEntry.Value != null)
                                    planetCount = countEntry.Value.ToString();

                                MappingEntry chanceEntry = chanceData.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
                                if (chanceEntry != null && chanceEntry.Value != null)
                                    chance = Utils.ParseFloat(chanceEntry.Value.ToString());

                                // A missing planetCount becomes the empty-string key and a missing
                                // chance stays 0. A repeated planetCount within one star throws at
                                // Add.
                                chanceRoulette.Add(planetCount, chance);
                            }
                            starDensities.Add(starType, new ChanceRoulette(chanceRoulette));
                        }
                    }
                    break;
            }
        }
    }
}
