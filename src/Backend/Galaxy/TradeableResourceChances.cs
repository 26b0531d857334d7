/*
 * Loads per-biome tables of tradeable resource deposits from YAML and picks one of them at random
 * for a given biome. DeSerializeMappingEntry fills tradeableResourceChancesByBiome, and
 * GetRandomTradeableResource later reads it. Each deposit is stored under the running total of the
 * chances before and including it, so the keys act as the upper edges of consecutive intervals. A
 * random draw in [0,1) is matched to the first key it falls below. A default
 * TradeableResourceDeposit is returned when the biome is unknown or the draw is not below any key.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using QiHe.Yaml.Grammar;

#endregion

namespace Backend.Galaxy {
    [GameStaticData]
    public class TradeableResourceChances : SerializedData<TradeableResourceChances> {
        public const string defaultChances = "tradeable_resource_config";
        /// <summary>
        /// Biome type string mapped to that biome's deposits, each stored under a cumulative chance
        /// key. The table is refilled whenever the spawn-chance entry is deserialized.
        /// </summary>
        public Dictionary<string, Dictionary<float, TradeableResourceDeposit>> tradeableResourceChancesByBiome =
            new Dictionary<string, Dictionary<float, TradeableResourceDeposit>>();

        /// <summary>
        /// An unknown biome type skips the draw entirely and gets the same empty deposit as a
        /// failed draw.
        /// </summary>
        public TradeableResourceDeposit GetRandomTradeableResource(GameRandom randomizer, string biomeType) {
            Dictionary<float, TradeableResourceDeposit> resourcePool;
            if (tradeableResourceChancesByBiome.TryGetValue(biomeType, out resourcePool)) {
                return ProcessChances(resourcePool, randomizer);
            }

            return new TradeableResourceDeposit();
        }

        /// <summary>
        /// With chances 0.2 and 0.5, the keys are 0.2 and 0.7. A draw of 0.65 fails 0.2 but passes
        /// 0.7, so the second deposit is returned. A draw of 0.8 passes no key and gets the empty
        /// deposit. Keys are checked in the order the dictionary enumerates them.
        /// </summary>
        private TradeableResourceDeposit ProcessChances(Dictionary<float, TradeableResourceDeposit> resourcePool,
            GameRandom randomizer) {
            var resourcePoints = new float[resourcePool.Keys.Count];
            resourcePool.Keys.CopyTo(resourcePoints, 0);
            float randomChance = (float) randomizer.NextDouble();
            for (var i = 0; i < resourcePoints.Length; i++) {
                // Strict less-than means a draw exactly equal to a threshold moves on to the next
                // interval.
                if (randomChance < resourcePoints[i]) {
                    return resourcePool[resourcePoints[i]];
                }
            }

            // Reached when the chances sum to less than the draw, or when the pool is empty.
            return new TradeableResourceDeposit();
        }

        /// <summary>
        /// Only the "tradeable_resource_spawn_chance" key is handled; every other mapping key is
        /// ignored.
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry) {
            switch (((Scalar) entry.Key).Text) {
                case "tradeable_resource_spawn_chance":
                    // Clearing first makes a repeated load replace the table instead of adding to
                    // it. Adding the same biome twice would throw.
                    tradeableResourceChancesByBiome.Clear();

                    foreach (Mapping biomeEntries in ((Sequence) entry.Value).Entries) {
                        float currentTotalChance = 0;
                        // A biome entry with no biome_type is stored under the empty string.
                        var currentBiomeType = string.Empty;
                        var currentDepositMap = new Dictionary<float, TradeableResourceDeposit>();

                        // Keys are compared through ToString, and only the first matching entry is
                        // used.
                        MappingEntry biomeTypeMapping = biomeEntries.Entries.FirstOrDefault(e => e.Key.ToString() == "biome_type");
                        if (biomeTypeMapping != null && biomeTypeMapping.Value != null) {
                            currentBiomeType = biomeTypeMapping.Value.ToString();
                        }

                        MappingEntry resourcesMapping = biomeEntries.Entries.FirstOrDefault(e => e.Key.ToString() == "resources");

                        foreach (Mapping resourceEntries in ((Sequence) resourcesMapping.Value).Entries) {
                            var deposit = new TradeableResourceDeposit();
                            // min and max default to 1 when the YAML entry omits them.
                            deposit.max = 1;
                            deposit.min = 1;
                            float chance = 0;

                            MappingEntry entryMapping = resourceEntries.Entries.FirstOrDefault(e => e.Key.ToString() == "tradeableResourceType");
                            if (entryMapping != null && entryMapping.Value != null) {
                                deposit.tradeableResourceType = entryMapping.Value.ToString();
                            }

                            entryMapping = resourceEntries.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
                            if (entryMapping != null && entryMapping.Value != null) {
                                // A missing chance stays 0, so that deposit gets a zero-width
                                // interval.
                                chance = Utils.ParseFloat(entryMapping.Value.ToString());
                            }

                            entryMapping = resourceEntries.Entries.FirstOrDefault(e => e.Key.ToString() == "min");
                            if (entryMapping != null && entryMapping.Value != null) {
                                deposit.min = Int32.Parse(entryMapping.Value.ToString());
                            }

                            entryMapping = resourceEntries.Entries.FirstOrDefault(e => e.Key.ToString() == "max");
                            if (entryMapping != null && entryMapping.Value != null) {
                                deposit.max = Int32.Parse(entryMapping.Value.ToString());
                            }

                            // Keys are running sums. A zero chance repeats the previous key, and
                            // Add throws on that duplicate.
                            currentTotalChance += chance;
                            currentDepositMap.Add(currentTotalChance, deposit);
                        }

                        tradeableResourceChancesByBiome.Add(currentBiomeType, currentDepositMap);
                    }

                    break;
            }
        }
    }
}
