/*
 * Loads the AI's planet-scoring weights from a YAML mapping into static fields that are shared by
 * every caller. There are three flat bonuses plus three tables, keyed by biome, mineral richness
 * and size. DeSerializeGlobalMapping must run before any code reads these values. Until it runs,
 * the floats are 0 and the tables are empty.
 */
using System.Collections.Generic;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using System.Linq;
using QiHe.Yaml.Grammar;

namespace AI {
  [GameData]
  public class PlanetRating {
    /// <summary>
    /// These flat bonuses are overwritten only when their key is present. A later load without the
    /// key keeps the earlier value.
    /// </summary>
    public static float hasResources;
    public static float hasGold;
    public static float hasArtifact;

    public static Dictionary<PlanetBiomeType, float> biomeRatings = new Dictionary<PlanetBiomeType, float>();
    public static Dictionary<PlanetMineralRichnessType, float> mineralRichnessRatings = new Dictionary<PlanetMineralRichnessType, float>();
    public static Dictionary<PlanetSizeType, float> sizeRatings = new Dictionary<PlanetSizeType, float>();

    /// <summary>
    /// A null mapping only logs an error. Every entry key must be a YAML scalar or the cast throws.
    /// Keys the switch does not list are ignored.
    /// </summary>
    public static void DeSerializeGlobalMapping(Mapping source) {
      if (source == null) {
        Client.LogError("Unable to deserialize null mapping");
        return;
      }
      foreach (var entry in source.Entries) {
        switch (((Scalar)entry.Key).Text) {
          case "hasResources":
            hasResources = Utils.ParseFloat(entry.Value.ToString());
            break;
          case "hasGold":
            hasGold = Utils.ParseFloat(entry.Value.ToString());
            break;
          case "hasArtifact":
            hasArtifact = Utils.ParseFloat(entry.Value.ToString());
            break;
          case "biomeRatings":
            // The table is cleared before refilling, so each load replaces it rather than merging
            // into it. A table whose key is absent from the mapping is left untouched.
            biomeRatings.Clear();
            // Every sequence item must be a mapping, or the foreach cast throws.
            var items1 = ((Sequence)entry.Value).Entries;
            foreach (Mapping item in items1) {
              PlanetBiomeType biome = null;
              float valu = 0;
              var key = item.Entries.FirstOrDefault(e => e.Key.ToString() == "biome");
              if (key != null && key.Value != null)
                biome = SerializedData<PlanetBiomeType>.Get(key.Value.ToString());
              // A missing or null value leaves the rating at 0 instead of failing.
              var value = item.Entries.FirstOrDefault(e => e.Key.ToString() == "value");
              if (value != null && value.Value != null)
                valu = Utils.ParseFloat(value.Value.ToString());
              // Add throws if two items name the same biome, so each biome may appear once.
              biomeRatings.Add(biome, valu);
            }
            break;
          case "mineralRichnessRatings":
            mineralRichnessRatings.Clear();
            var items2 = ((Sequence)entry.Value).Entries;
            foreach (Mapping item in items2) {
              PlanetMineralRichnessType richness = null;
              float valu = 0;
              var key = item.Entries.FirstOrDefault(e => e.Key.ToString() == "richness");
              if (key != null && key.Value != null)
                richness = SerializedData<PlanetMineralRichnessType>.Get(key.Value.ToString());
              var value = item.Entries.FirstOrDefault(e => e.Key.ToString() == "value");
              if (value != null && value.Value != null)
                valu = Utils.ParseFloat(value.Value.ToString());
              // As with biomes, a richness type listed twice makes Add throw.
              mineralRichnessRatings.Add(richness,valu);
            }
            break;
          case "sizeRatings":
            sizeRatings.Clear();
            var items3 = ((Sequence)entry.Value).Entries;
            foreach (Mapping item in items3) {
              PlanetSizeType size = null;
              float valu = 0;
              var key = item.Entries.FirstOrDefault(e => e.Key.ToString() == "size");
              if (key != null && key.Value != null)
                size = SerializedData<PlanetSizeType>.Get(key.Value.ToString());
              var value = item.Entries.FirstOrDefault(e => e.Key.ToString() == "value");

              if (value != null && value.Value != null)
                valu = Utils.ParseFloat(value.Value.ToString());
              // As with biomes, a size type listed twice makes Add throw.
              sizeRatings.Add(size, valu);
            }
            break;
        }
      }
    }
  }
}
