/*
 * Loads, from static game data, a table that maps each star type to a weighted roulette of biomes,
 * and draws a biome for a star type on request. DeSerializeMappingEntry fills
 * inhabitableBiomeChances and GetRandomInhabitableBiome only reads it, so loading must come before
 * any draw.
 */
using QiHe.Yaml.Grammar;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Backend.Galaxy
{
    [GameStaticData]
    public class BiomeChances : SerializedData<BiomeChances>
    {
        /// <summary>
        /// Keyed by the star_type text; an entry without star_type is stored under the empty
        /// string.
        /// </summary>
        public Dictionary<string, ChanceRoulette> inhabitableBiomeChances = new Dictionary<string, ChanceRoulette>();

        /// <summary>
        /// Builds a new GameRandom from the seed on each call and rolls once. An unknown star type
        /// logs an error and returns null instead of throwing.
        /// </summary>
        public string GetRandomInhabitableBiome(int RNGSeed, string starType)
        {
            GameRandom rand = new GameRandom(RNGSeed);

            ChanceRoulette cr = null;

            if (!inhabitableBiomeChances.TryGetValue(starType, out cr))
            {
                Debug.LogError(StringEnrichment.Format("This starType does not have any inhabitable biome chances: {0}", starType));
                return null;
            }

            return cr.RollChance(rand);
        }

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar)entry.Key).Text)
            {
                case "inhabitable_biome_chance":
                    // Cleared first so that loading this key again replaces the earlier table
                    // rather than merging with it.
                    inhabitableBiomeChances.Clear();
                    string starType;
                    Dictionary<string, float> biomeChances;
                    foreach (Mapping mapping in ((Sequence)entry.Value).Entries)
                    {
                        starType = string.Empty;
                        biomeChances = new Dictionary<string, float>();

                        // Missing fields fall back to defaults: no star_type gives an empty key,
                        // no biome gives an empty name and no chance gives 0.
                        var nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "star_type");
                        if (nameEntry != null && nameEntry.Value != null)
                        {
                            starType = nameEntry.Value.ToString();
                        }

                        var biomeEntryList = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "biomes");

                        // The biomes list is read without a null check, so every star entry must
                        // have one.
                        foreach (Mapping biomeEntry in ((Sequence)biomeEntryList.Value).Entries)
                        {
                            string biomeType = string.Empty;
                            float chance = 0;

                            nameEntry = biomeEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "biome");
                            if (nameEntry != null && nameEntry.Value != null)
                            {
                                biomeType = nameEntry.Value.ToString();
                            }

                            nameEntry = biomeEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
                            if (nameEntry != null && nameEntry.Value != null)
                            {
                                chance = Utils.ParseFloat(nameEntry.Value.ToString());
                            }

                            // Add throws if one star entry lists the same biome twice, and the Add
                            // below throws if two entries share a star type.
                            biomeChances.Add(biomeType, chance);
                        }
                        // add for each starType that this roulette exists
                        inhabitableBiomeChances.Add(starType, new ChanceRoulette(biomeChances));
                    }

                    break;
            }
        }
    }
}
