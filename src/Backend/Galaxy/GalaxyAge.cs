/*
 * Static game data for one galaxy age, read entry by entry from YAML: a display name, a sort
 * order, a range roulette of star types and a chance roulette of civilisation neighbourhoods. Each
 * list item becomes one dictionary key, and the finished dictionary is wrapped in its roulette.
 */
using System.Linq;
using QiHe.Yaml.Grammar;
using UnityEngine;

namespace Backend.Galaxy
{
    [GameStaticData]
    public class GalaxyAge : SerializedData<GalaxyAge>
    {
        public string name;
        public RangeRoulette starTypeChances;
        public ChanceRoulette civNeighbourhoodChances;
        public int displayOrder;

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar)entry.Key).Text)
            {
                // Accepted but not stored, so it never reaches the unknown-property warning.
                case "key":
                    break;
                case "name":
                    name = ((Scalar)entry.Value).Text;
                    break;
                case "starTypeChances":
                    string starType;
                    float low, high;
                    // Capacity is preset to the list length. Duplicate star types make Add throw.
                    var starTypes = new System.Collections.Generic.Dictionary<string, float[]>(((Sequence)entry.Value).Entries.Count);
                    foreach (Mapping mapping in ((Sequence)entry.Value).Entries)
                    {
                        starType = string.Empty;
                        // A missing field leaves the star type empty or the bound at 0.
                        low = 0; high = 0;

                        var nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "starType");
                        if (nameEntry != null && nameEntry.Value != null)
                        {
                            starType = nameEntry.Value.ToString();
                        }

                        nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "lowChance");
                        if (nameEntry != null && nameEntry.Value != null)
                        {
                            low = Utils.ParseFloat(nameEntry.Value.ToString());
                        }

                        nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "highChance");
                        if (nameEntry != null && nameEntry.Value != null)
                        {
                            high = Utils.ParseFloat(nameEntry.Value.ToString());
                        }

                        // A highChance below lowChance is raised to match it: lowChance 0.4 with
                        // highChance 0.1 stores [0.4, 0.4].
                        starTypes.Add(starType, new float[] { low, (high > low) ? high : low });
                    }
                    // Each load of this key builds a new roulette and replaces the previous one.
                    starTypeChances = new RangeRoulette(starTypes);
                    break;
                case "civNeighbourhoodChances":
                    string neighbourhood;
                    float chance;
                    var neighbourhoodsTypes = new System.Collections.Generic.Dictionary<string, float>();
                    foreach (Mapping mapping in ((Sequence)entry.Value).Entries)
                    {
                        neighbourhood = string.Empty;
                        chance = 0;

                        // Neighbourhood names are read from the starType field. The chance stays 0
                        // when absent.
                        var nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "starType");
                        if (nameEntry != null && nameEntry.Value != null)
                        {
                            neighbourhood = nameEntry.Value.ToString();
                        }

                        nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
                        if (nameEntry != null && nameEntry.Value != null)
                        {
                            chance = Utils.ParseFloat(nameEntry.Value.ToString());
                        }

                        neighbourhoodsTypes.Add(neighbourhood, chance);
                    }
                    civNeighbourhoodChances = new ChanceRoulette(neighbourhoodsTypes);
                    break;
                case "displayOrder":
                    // int.Parse throws on text that is not an integer.
                    displayOrder = int.Parse(((Scalar)entry.Value).Text);
                    break;
                default:
                    // Unrecognised keys only log a warning that names this class, and loading goes
                    // on.
                    Debug.LogWarning("Unknown property " + ((Scalar)entry.Key).Text + " in " + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName);
                    break;
            }
        }
    }
}
