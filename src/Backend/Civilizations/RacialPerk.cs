/*
 * Builds one racial perk from a YAML mapping and answers per-level questions about it.
 * DeSerializeMappingEntry is called once per mapping entry and fills the levels, subperks,
 * exclusions and flag fields; PostDeSerializeMapping must run afterwards to turn each level's raw
 * value string into a typed object in valueCache, which GetLevelValue reads. The name, icon,
 * description and score getters read the levels list directly, and on a bad index they log an
 * error and return null or 0. Subperks and exclusions are looked up through RacialPerk.Get while
 * the entry is being read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Galaxy;
using Backend.Research;
using QiHe.Yaml.Grammar;

namespace Backend.Civilizations
{
    [GameStaticData]
    public class RacialPerk : SerializedData<RacialPerk>
    {
        /// <summary>
        /// Ordered level definitions; the levelIndex taken by every getter is a position in this
        /// list, from 0 to Count - 1.
        /// </summary>
        public List<RacialPerkLevel> levels = new List<RacialPerkLevel>();
        /// <summary>
        /// Maps each referenced perk to the level it grants; a perk can appear only once because
        /// entries are added with Dictionary.Add.
        /// </summary>
        public Dictionary<RacialPerk, int> subperks = new Dictionary<RacialPerk, int>();
        /// <summary>
        /// Replaced as a whole, not appended to, whenever an exclusions entry is read.
        /// </summary>
        public List<RacialPerk> exclusions = new List<RacialPerk>();
        public string category;
        /// <summary>
        /// Chooses how GetRawLevelValue parses each level's value string, and whether
        /// GetLevelDescriptionParameter scales the value as a percentage.
        /// </summary>
        public string valueType;
        /// <summary>
        /// One typed value per level, filled by PostDeSerializeMapping; it is null until that runs.
        /// </summary>
        public object[] valueCache;

        public List<RacialPerk> Exclusions
        {
            get
            {
                return exclusions;
            }
        }

        /// <summary>
        /// String fields stay null when their YAML key is missing, and score stays 0.
        /// </summary>
        public class RacialPerkLevel
        {
            public string displayName;
            public string displayIcon;
            public string description;
            public string value;
            public int score;
        }

        public const string HOMEWORLD_SIZE = "perk_homeworld_size";
        public const string HOMEWORLD_RICHNESS = "perk_homeworld_richness";
        public const string HOMEWORLD_ARTIFACT = "perk_homeworld_artifact";
        public const string HOMEWORLD_BIOME = "perk_homeworld_biome";
        public const string INCOME_BONUS = "perk_income_bonus";
        public const string RESEARCH_BONUS = "perk_research_bonus";
        public const string FOOD_BONUS = "perk_food_bonus";
        public const string PRODUCTION_BONUS = "perk_production_bonus";
        public const string FOOD_CONSUMPTION_MODIFIER = "perk_food_consumption_modifier";
        public const string GROWTH_MODIFIER = "perk_population_growth_modifier";
        public const string POLLUTION_ABSORPTION = "perk_pollution_absorption";
        public const string MORALE_BONUS = "perk_morale_bonus";
        public const string ASSIMILATION_POWER = "perk_assimilation_power";
        public const string GRAVITY_TOLERANCE = "perk_gravity_tolerance";
        public const string SHIP_COST_MODIFIER = "perk_ship_cost_modifier";
        public const string EXTENDED_BARRACKS = "perk_ground_units_extended_barracks";
        public const string MARINE_TRAINING_RATE = "perk_ground_units_marine_training_rate";
        public const string COUNTERESPIONAGE_LEVELING_RATE = "perk_counterespionage_leveling_rate";
        public const string ESPIONAGE_LEVELING_RATE = "perk_espionage_leveling_rate";
        public const string UBER_PLANET = "perk_uber_planet";
        public const string GROUND_COMBAT_RATING = "perk_ground_combat_rating";
        public const string SHIP_DEFENSE = "perk_ship_defense";
        public const string SHIP_ATTACK = "perk_ship_attack";
        public const string SHIP_AUTO_REPAIR = "perk_ship_auto_repair";
        public const string SHIP_COMBAT_SPEED_BONUS = "perk_ship_improvements_combat_speed_bonus";
        public const string SHIP_TRAVEL_SPEED_BONUS = "perk_ship_improvements_travel_speed_bonus";
        public const string STEALTH_SHIPS = "perk_ship_improvements_stealth";
        public const string TRADE_TREATY_BONUS = "perk_trade_treaty_bonus";
        public const string TRADE_GOODS_BONUS = "perk_trade_goods_bonus";
        public const string DIPLOMACY_REPULSE_TREATIES = "perk_diplomacy_repulse_treaties";
        public const string DIPLOMACY_HIGH_ACCEPTANCE = "perk_diplomacy_high_acceptance";
        public const string DIPLOMACY_IMPROVED_EFFECTS = "perk_diplomacy_improved_effects";
        public const string OMNISCIENCE = "perk_omniscience";
        public const string COMMAND_POINTS_BONUS = "perk_command_points_bonus";
        public const string GMF_SHARES_DISCOUNT = "perk_gmf_shares_discount";
        public const string GDP_BONUS = "perk_gdp_bonus";
        public const string CREATIVE = "perk_tech_discover_all";
        public const string UNCREATIVE = "perk_tech_discover_random";
        public const string LITHOVORE = "perk_lithovore";
        public const string SPY_TRAINER = "perk_spy_trainer";
        public const string LUCKY = "perk_lucky";
        public const string MIND_CONTROL = "perk_mind_control";
        public const string AQUATIC = "perk_aquatic";

        public bool isTechFreePerk;
        public bool isHiddenPerk;
        public int displayOrder;

        /// <summary>
        /// Logs and returns null for an index outside levels, so callers must handle a null name.
        /// </summary>
        public string GetLevelName(int levelIndex)
        {
            if (levelIndex < 0 || levelIndex >= levels.Count)
            {
                UnityEngine.Debug.LogError("Unable to retrieve " + key + " perk level " + levelIndex + " value. Invalid value.");
                return null;
            }

            return levels[levelIndex].displayName;
        }

        public string GetLevelIcon(int levelIndex)
        {
            if (levelIndex < 0 || levelIndex >= levels.Count)
            {
                UnityEngine.Debug.LogError("Unable to retrieve " + key + " perk level " + levelIndex + " value. Invalid value.");
                return null;
            }
            return levels[levelIndex].displayIcon;
        }

        public string GetLevelDescription(int levelIndex)
        {
            if (levelIndex < 0 || levelIndex >= levels.Count)
            {
                UnityEngine.Debug.LogError("Unable to retrieve " + key + " perk level " + levelIndex + " value. Invalid value.");
                return null;
            }
            return levels[levelIndex].description;
        }

        /// <summary>
        /// Unlike the other getters there is no range check here, so a bad index throws from the
        /// list indexer. With valueType "float" the value is multiplied by 100, so a value that
        /// parses to 0.25 gives the parameter "25"; any other type returns the stored string
        /// unchanged.
        /// </summary>
        public string GetLevelDescriptionParameter(int levelIndex)
        {
            string parameter = string.Empty;

            if (valueType == "float")
            {
                parameter = (Utils.ParseFloat(levels[levelIndex].value) * 100.0f).ToString();
            }
            else
            {
                parameter = levels[levelIndex].value;
            }

            // hard-coded fixes for the "negative sign" conflict in translations.
            if (Localization.Get().GetCurrentLanguage().IsTurkish() && parameter.Contains("-"))
            {
                parameter = parameter.Replace("-", string.Empty);
            }

            return parameter;
        }

        /// <summary>
        /// Returns 0 for a bad index, which is the same value a level with no score key gets, so
        /// the two cases look alike to callers.
        /// </summary>
        public int GetLevelScore(int levelIndex)
        {
            if (levelIndex < 0 || levelIndex >= levels.Count)
            {
                UnityEngine.Debug.LogError("Unable to retrieve " + key + " perk level " + levelIndex + " value. Invalid value.");
                return 0;
            }
            return levels[levelIndex].score;
        }

        /// <summary>
        /// The entry key selects which field to set, and unknown keys are ignored. The casts to
        /// Scalar, Sequence or Mapping throw if the YAML node has a different shape.
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            var fieldName = ((Scalar)entry.Key).Text;
            switch (fieldName)
            {
                case "category":
                    category = ((Scalar)entry.Value).Text;
                    break;
                case "valueType":
                    valueType = ((Scalar)entry.Value).Text;
                    break;
                case "levels":
                    // Cleared first so that a repeated levels entry replaces the list instead of
                    // adding to it.
                    levels.Clear();
                    var levelEntries = ((Sequence)entry.Value).Entries;

                    foreach (var item in levelEntries)
                    {
                        var itemMapping = (Mapping)item;

                        var level = new RacialPerkLevel();

                        // Keys are matched by their ToString text and the first match wins; a
                        // missing key leaves the field at its default.
                        var displayNameEntry = itemMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "displayName");
                        if (displayNameEntry != null && displayNameEntry.Value != null)
                        {
                            level.displayName = displayNameEntry.Value.ToString();
                        }

                        var displayIconEntry = itemMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "displayIcon");
                        if (displayIconEntry != null && displayIconEntry.Value != null)
                        {
                            level.displayIcon = displayIconEntry.Value.ToString();
                        }

                        var descriptionEntry = itemMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "description");
                        if (descriptionEntry != null && descriptionEntry.Value != null)
                        {
                            level.description = descriptionEntry.Value.ToString();
                        }

                        var valueEntry = itemMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "value");
                        if (valueEntry != null && valueEntry.Value != null)
                        {
                            level.value = valueEntry.Value.ToString();
                        }

                        var scoreEntry = itemMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "score");
                        if (scoreEntry != null && scoreEntry.Value != null)
                        {
                            // int.Parse throws on non-integer text, and nothing in this method
                            // catches it.
                            level.score = int.Parse(scoreEntry.Value.ToString());
                        }
                        else
                        {
                            level.score = 0;
                        }

                        levels.Add(level);
                    }

                    break;
                case "isTechFreePerk":
                    isTechFreePerk = bool.Parse(((Scalar)entry.Value).Text);
                    break;
                case "isHiddenPerk":
                    isHiddenPerk = bool.Parse(((Scalar)entry.Value).Text);
                    break;
                case "perks":
                    subperks.Clear();
                    // When the value renders as empty text the Sequence cast is skipped and
                    // subperks stays empty.
                    if (entry.Value.ToString() != "")
                    {
                        var subperkEntries = ((Sequence)entry.Value).Entries;
                        foreach (var item in subperkEntries)
                        {
                            var itemMapping = (Mapping)item;

                            RacialPerk racialPerk = null;
                            // Reads the "perk" key; if the key is missing or Get returns null,
                            // racialPerk stays null and the entry is dropped below.
                            var displayNameEntry = itemMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "perk");
                            if (displayNameEntry != null && displayNameEntry.Value != null)
                            {
                                racialPerk = (RacialPerk.Get(displayNameEntry.Value.ToString()));
                            }

                            // A subperk with no level key is granted at level 0.
                            int level = 0;
                            var valueEntry = itemMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "level");
                            if (valueEntry != null && valueEntry.Value != null)
                            {
                                level = int.Parse(valueEntry.Value.ToString());
                            }

                            if (racialPerk != null)
                            {
                                // Add throws ArgumentException if the same perk is listed twice in
                                // one perks entry.
                                subperks.Add(racialPerk, level);
                            }
                        }
                    }
                    break;
                case "exclusions":
                    // Each sequence element is resolved by its text through RacialPerk.Get.
                    exclusions = ((Sequence)entry.Value).Entries.Select(e => RacialPerk.Get(e.ToString())).ToList();
                    break;
                case "displayOrder":
                    displayOrder = int.Parse(((Scalar)entry.Value).Text);
                    break;
            }
        }

        /// <summary>
        /// Called after every mapping entry has been read, so levels and valueType are final; the
        /// cache gets exactly one slot per level.
        /// </summary>
        public override void PostDeSerializeMapping()
        {
            valueCache = new object[levels.Count];

            for (var i = 0; i < levels.Count; i++)
            {
                valueCache[i] = GetRawLevelValue(i);
            }
        }

        /// <summary>
        /// No bounds check: an index outside the cache throws, and calling this before
        /// PostDeSerializeMapping throws because valueCache is still null.
        /// </summary>
        public object GetLevelValue(int levelIndex)
        {
            return valueCache[levelIndex];
        }

        /// <summary>
        /// Converts one level's value string according to valueType. A failed parse or lookup is
        /// caught and logged, and the result is then null.
        /// </summary>
        private object GetRawLevelValue(int levelIndex)
        {
            if (levelIndex < 0 || levelIndex >= levels.Count)
            {
                UnityEngine.Debug.LogError("Unable to retrieve " + key + " perk level " + levelIndex + " value. Invalid value.");
                return null;
            }
            object ret = null;
            try
            {
                switch (valueType)
                {
                    case "planetsize":
                        ret = PlanetSizeType.Get(levels[levelIndex].value);
                        break;
                    case "planetbiome":
                        ret = PlanetBiomeType.Get(levels[levelIndex].value);
                        break;
                    case "planetmineralrichness":
                        ret = PlanetMineralRichnessType.Get(levels[levelIndex].value);
                        break;
                    case "uberplanet":
                        // Level 0 is skipped and keeps a null value, so only levels 1 and up
                        // resolve a TechApplication.
                        if (levelIndex > 0)
                        {
                            ret = TechApplication.Get(levels[levelIndex].value);
                        }
                        break;
                    case "string":
                        ret = levels[levelIndex].value;
                        break;
                    case "bool":
                        ret = bool.Parse(levels[levelIndex].value);
                        break;
                    case "float":
                        ret = Utils.ParseFloat(levels[levelIndex].value);
                        break;
                    case "int":
                        ret = int.Parse(levels[levelIndex].value);
                        break;
                    // An unknown or missing valueType falls back to the raw string, the same
                    // result as "string".
                    default:
                        ret = levels[levelIndex].value;
                        break;
                }
            }
            catch
            {
                // If an exception is thrown, ret keeps whatever it held before; since parse
                // failures happen before the assignment, the cache slot ends up null and the other
                // levels still load.
                UnityEngine.Debug.LogError("Unable to retrieve " + key + " perk level " + levelIndex + " value. Invalid value.");

            }
            return ret;
        }
    }
}
