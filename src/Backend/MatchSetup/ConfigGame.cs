/*
 * Holds every match-setup choice for a new game in one serializable object: galaxy shape and seed,
 * rule toggles, pace and difficulty keys, victory conditions, and the starting stars,
 * civilizations, fleets, planets and custom races. InitDefaults resets the scalar settings to
 * built-in values. LoadDefaults and LoadDefaultsMultiplayerPreLoad overlay values read from the
 * user settings store, then swap any key that does not resolve in its SerializedData table for a
 * fallback. HasCustomRace, GetCustomRace, LoadCustomRaces and GetMajorCivilizationsCount all read
 * the customRaces list, so counting and lookup see the races defined here whether or not they are
 * registered with RaceType.
 */
using Backend.Civilizations;
using Backend.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Galaxy;
using Backend.Galaxy.GalaxyModels;
using UnityEngine;

namespace Backend.MatchSetup
{
    [Serializable]
    [GameData]
    public class ConfigGame
    {
        /// <summary>
        /// Seed for galaxy generation; InitDefaults reads it from the PlayerPrefs key GalaxySeed
        /// and uses 0 when nothing is stored.
        /// </summary>
        public int galaxySeed;
        public bool buildRandomized = true;
        /// <summary>
        /// galaxyModel and galaxySize are checked as a pair: the size must be found through
        /// GetGalaxySize on the GalaxyType named by the model, otherwise both revert to the circle
        /// defaults together.
        /// </summary>
        public string galaxyModel;
        public string galaxySize;
        public string galaxyAge;
        public string startPoint;

        [StoreUserSettings]
        public bool allowPirates = true;
        public bool allowMonsters = true;
        public bool allowTacticalCombat = true;
        public bool allowShipDesign = true;
        /// <summary>
        /// Neither InitDefaults nor the load methods touch this field, useNewAI, customOn or
        /// instantFleetMovements, so these keep their initializer or deserialized value.
        /// </summary>
        public int independentPlanetsCount = 6;
        public bool customOn;
        public bool useNewAI = true;
        public bool useExcellenceCondition = true;
        public bool useDiplomaticCondition = true;
        public bool useEconomicCondition = true;
        public bool useScientificCondition = true;
        public bool useAntaransVictoryCondition = true;
        public string[] fi;
        public bool instantFleetMovements;
        public bool showResources;
        public bool showAllPlanets;
        [StoreUserSettings]
        public bool showAnomalies;
        public string fromSave;
        [StoreUserSettings]
        public bool showGuidedTutorial;
        /// <summary>
        /// These string fields hold keys into SerializedData tables such as Difficulty and
        /// ResearchSpeed, not display text; the load methods check each one with
        /// SerializedData.Get.
        /// </summary>
        public string difficulty;
        public string researchSpeed;
        public string productionSpeed;
        public string populationGrowthSpeed;
        public string timelineSaveMode;
        public string gameSpeed;
        public string planetaryDensity;
        /// <summary>
        /// GetMajorCivilizationsCount, HasCustomRace, GetCustomRace and LoadCustomRaces iterate
        /// civilizations and customRaces directly, without a null check.
        /// </summary>
        public List<ConfigStar> stars = new List<ConfigStar>();
        public List<ConfigCivilization> civilizations = new List<ConfigCivilization>();
        public List<ConfigFleet> fleets = new List<ConfigFleet>();
        public List<ConfigPlanet> planets = new List<ConfigPlanet>();
        public List<ConfigCustomRace> customRaces = new List<ConfigCustomRace>();

        [StoreUserSettings]
        public bool allowRandomEvents = true;
        public bool allowPerks = true;
        public bool allowIndependentPlanets = true;
        public bool spawnEarlyGamePlanets = true;
        /// <summary>
        /// The rule and limit initializers here match the values InitDefaults assigns to the same
        /// fields.
        /// </summary>
        public int maxPlayers = 8;
        public int maxTurns = 500;
        public int multiplayerTurnTime = 60;
        public TimelineMode timelineMode = TimelineMode.AllTurns;
        public int timelineStep = 1;
        public bool firstTacticalCommandedCombat = true;

        public List<string> unavailableRaces = new List<string>();
        public bool allowCustomRace = true;

        /// <summary>
        /// Returns one entry per ship, in list order, taken from each ship's type, and keeps
        /// duplicates: ships of types a, b, a give [a, b, a]. A null list gives an empty list, not
        /// null.
        /// </summary>
        public static List<string> GetShipTypeList(ref List<ConfigShip> ships)
        {
            var ret = new List<string>();
            if (ships == null)
                return ret;

            foreach (var ship in ships)
            {
                ret.Add(ship.type);
            }

            return ret;
        }

        /// <summary>
        /// Resets galaxy, pace and rule settings to fixed values without reading the user settings
        /// store. Each pace and difficulty key comes from the first entry flagged isDefault in its
        /// SerializedData table; First throws InvalidOperationException if a table has no such
        /// entry. The starting content lists and unavailableRaces are left as they are.
        /// </summary>
        public void InitDefaults()
        {
            galaxyAge = "galaxy_average";
            galaxySize = "medium_circle_galaxy";
            planetaryDensity = "normal_planetary_density";
            startPoint = "average";
            galaxyModel = "galaxy_circle";
            galaxySeed = PlayerPrefs.GetInt("GalaxySeed", 0);
            difficulty = SerializedData<Difficulty>.ToArray().First(d => d.isDefault).key;
            researchSpeed = SerializedData<ResearchSpeed>.ToArray().First(d => d.isDefault).key;
            productionSpeed = SerializedData<ProductionSpeed>.ToArray().First(p => p.isDefault).key;
            populationGrowthSpeed = SerializedData<PopulationGrowthSpeed>.ToArray().First(p => p.isDefault).key;
            timelineSaveMode = SerializedData<TimelineSaveMode>.ToArray().First(t => t.isDefault).key;
            gameSpeed = SerializedData<GameSpeed>.ToArray().First(g => g.isDefault).key;

            allowPirates = true;
            allowMonsters = true;
            allowTacticalCombat = true;
            allowShipDesign = true;
            allowIndependentPlanets = true;
            firstTacticalCommandedCombat = true;
            showAllPlanets = false;
            showAnomalies = false;
            showGuidedTutorial = false;
            useExcellenceCondition = true;
            useDiplomaticCondition = true;
            useEconomicCondition = true;
            useScientificCondition = true;
            useAntaransVictoryCondition = true;
            showResources = false;
            buildRandomized = true;
            allowRandomEvents = true;
            allowPerks = true;
            fromSave = null;

            spawnEarlyGamePlanets = true;
            maxPlayers = 8;
            maxTurns = 500;
            multiplayerTurnTime = 60;
            timelineMode = TimelineMode.AllTurns;
            timelineStep = 1;
            allowCustomRace = true;
        }

        /// <summary>
        /// Overlays stored user choices on the current values and then validates them; in a
        /// multiplayer session it returns at once and changes nothing. The SinglePlayer flag gates
        /// galaxyAge, galaxyModel and galaxySize: when it is false those three keep their current
        /// values, which LoadDefaultsMultiplayerPreLoad can fill in. Each fallback passed to
        /// GetString reappears below as the replacement for a key that fails lookup, so a stale
        /// stored key ends as the same default as a missing one.
        /// </summary>
        public void LoadDefaults(bool SinglePlayer)
        {
            if (NetworkLayer.Get().IsMultiplayer())
                return;

            var settings = UserSettings.GetSettings(UserSettings.Type.UCP);
            allowRandomEvents = settings.GetBool("allowRandomEvents", true);
            allowPirates = settings.GetBool("allowPirates", true);
            allowMonsters = settings.GetBool("allowMonsters", true);

            allowPerks = settings.GetBool("allowPerks", true);

            spawnEarlyGamePlanets = settings.GetBool("spawnEarlyGamePlanets", true);

            useExcellenceCondition = settings.GetBool("useExcellenceCondition", true);
            useDiplomaticCondition = settings.GetBool("useDiplomaticCondition", true);
            useScientificCondition = settings.GetBool("useScientificCondition", true);
            useEconomicCondition = settings.GetBool("useEconomicCondition", true);
            useAntaransVictoryCondition = settings.GetBool("useAntaransVictoryCondition", true);

            difficulty = settings.GetString("difficulty", "difficulty_average");
            researchSpeed = settings.GetString("researchSpeed", "research_speed_normal");
            productionSpeed = settings.GetString("productionSpeed", "production_speed_normal");
            populationGrowthSpeed = settings.GetString("populationGrowthSpeed", "population_growth_speed_normal");
            timelineSaveMode = settings.GetString("timelineSaveMode", "timeline_save_mode_1");
            gameSpeed = settings.GetString("gameSpeed", "game_pace_classic");
            if (SinglePlayer)
                galaxyAge = settings.GetString("galaxyAge", "galaxy_average");
            startPoint = settings.GetString("startPoint", "average");
            planetaryDensity = settings.GetString("planetaryDensity", "normal_planetary_density");
            if (SinglePlayer)
                galaxyModel = settings.GetString("galaxyModel", "galaxy_circle");
            maxTurns = settings.GetInt("maxTurns", 500);
            allowIndependentPlanets = settings.GetBool("allowIndependentPlanets", true);
            if (SinglePlayer)
                galaxySize = settings.GetString("galaxySize", "medium_circle_galaxy");

            // Validation runs after all reads, so each key is checked once against its table: a
            // stored difficulty that no Difficulty entry matches becomes difficulty_average.
            // galaxyAge is checked even when SinglePlayer is false.
            if (SerializedData<PlanetDensityPackage>.Get(planetaryDensity) == null)
                planetaryDensity = "normal_planetary_density";
            if (SerializedData<Difficulty>.Get(difficulty) == null)
                difficulty = "difficulty_average";
            if (SerializedData<ResearchSpeed>.Get(researchSpeed) == null)
                researchSpeed = "research_speed_normal";
            if (SerializedData<ProductionSpeed>.Get(productionSpeed) == null)
                productionSpeed = "production_speed_normal";
            if (SerializedData<PopulationGrowthSpeed>.Get(populationGrowthSpeed) == null)
                populationGrowthSpeed = "population_growth_speed_normal";
            if (SerializedData<TimelineSaveMode>.Get(timelineSaveMode) == null)
                timelineSaveMode = "timeline_save_mode_1";
            if (SerializedData<GameSpeed>.Get(gameSpeed) == null)
                gameSpeed = "game_pace_classic";
            if (SerializedData<GalaxyAge>.Get(galaxyAge) == null)
                galaxyAge = "galaxy_average";
            // An unknown start point is reset. When SinglePlayer is false the method then returns
            // before the model and size check; with a valid start point that check runs in both
            // modes.
            if (SerializedData<GameStartPoint>.Get(startPoint) == null)
            {
                startPoint = "average";
                if (!SinglePlayer)
                    return;
            }
            // When the model is unknown, the short-circuit skips GetGalaxySize. A known model
            // paired with a size key it does not list resets both fields, so a size is never kept
            // with a model that lacks it.
            if (SerializedData<GalaxyType>.Get(galaxyModel) == null || SerializedData<GalaxyType>.Get(galaxyModel).GetGalaxySize(galaxySize) == null)
            {
                galaxyModel = "galaxy_circle";
                galaxySize = "medium_circle_galaxy";
            }
        }

        /// <summary>
        /// Reads only galaxy age, model and size from the user settings store and applies the same
        /// checks and fallbacks as LoadDefaults. Unlike LoadDefaults, it does not check for a
        /// multiplayer session first.
        /// </summary>
        public void LoadDefaultsMultiplayerPreLoad()
        {
            var settings = UserSettings.GetSettings(UserSettings.Type.UCP);

            galaxyAge = settings.GetString("galaxyAge", "galaxy_average");
            galaxyModel = settings.GetString("galaxyModel", "galaxy_circle");
            galaxySize = settings.GetString("galaxySize", "medium_circle_galaxy");

            if (SerializedData<GalaxyAge>.Get(galaxyAge) == null)
                galaxyAge = "galaxy_average";
            if (SerializedData<GalaxyType>.Get(galaxyModel) == null || SerializedData<GalaxyType>.Get(galaxyModel).GetGalaxySize(galaxySize) == null)
            {
                galaxyModel = "galaxy_circle";
                galaxySize = "medium_circle_galaxy";
            }
        }

        /// <summary>
        /// Counts civilizations whose race is a built-in RaceType of MajorCivilization.TYPE or a
        /// key listed in customRaces. It returns -1 as soon as any key is neither a known RaceType
        /// nor a custom race. With checkDlc true it also returns -1 when a key contains one of four
        /// fragments and the matching Client availability check reports false. Example: a built-in
        /// major race, a custom race and a built-in race of another type give 2; adding an unknown
        /// key gives -1.
        /// </summary>
        public int GetMajorCivilizationsCount(bool checkDlc = false)
        {
            int majorcnt = 0;
            foreach (var civ in civilizations)
            {
                if (!SerializedData<RaceType>.Has(civ.raceKey) && !HasCustomRace(civ.raceKey))
                    return -1;

                if (checkDlc)
                {
                    // Contains matches substrings, so any key that includes one of these fragments
                    // is checked, not only an exact key.
                    if (civ.raceKey.Contains("race_terran") && !Client.Get().TerranKhanateAvailable())
                        return -1;
                    if (civ.raceKey.Contains("race_gnolam") && !Client.Get().GnolamAvailable())
                        return -1;
                    if (civ.raceKey.Contains("race_elerians") && !Client.Get().ElerianAvailable())
                        return -1;
                    if (civ.raceKey.Contains("race_trilarians") && !Client.Get().TrilarianAvailable())
                        return -1;
                }

                RaceType race = null;
                if (SerializedData<RaceType>.Has(civ.raceKey))
                    race = SerializedData<RaceType>.Get(civ.raceKey);

                // A key that is both a built-in race of another type and listed in customRaces is
                // still counted, through the custom branch.
                if (race != null && race.type == MajorCivilization.TYPE)
                    majorcnt++;
                else if (HasCustomRace(civ.raceKey))
                    majorcnt++;
            }

            return majorcnt;
        }

        /// <summary>
        /// Clears RaceType's custom races, then registers one CustomRace built from each
        /// customRaces entry, in list order. An entry that fails IsValidCustomRace is logged by key
        /// and still registered, with its perks emptied first, so every configured entry produces a
        /// registration.
        /// </summary>
        public void LoadCustomRaces()
        {
            RaceType.ClearCustomRaces();
            foreach (var customRace in customRaces)
            {
                var cr = new CustomRace(customRace);
                if (cr.IsValidCustomRace())
                    RaceType.AddRaceType(cr);
                else
                {
                    Client.LogWarning("Invalid custom race " + customRace.raceKey);
                    cr.perks.Clear();
                    RaceType.AddRaceType(cr);
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on raceKey. Validity is not checked, so an entry that
        /// GetCustomRace would reject still counts here.
        /// </summary>
        public bool HasCustomRace(string key)
        {
            foreach (var customRace in customRaces)
            {
                if (customRace.raceKey == key)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a new CustomRace from the first entry whose key matches and returns it only if it
        /// is valid. A later entry with the same key is never reached, so an invalid first match
        /// gives null. Unlike LoadCustomRaces, an invalid race is not kept with cleared perks.
        /// </summary>
        public CustomRace GetCustomRace(string key)
        {
            foreach (var customRace in customRaces)
            {
                if (customRace.raceKey != key)
                    continue;

                var cr = new CustomRace(customRace);
                return (cr.IsValidCustomRace()) ? cr : null;
            }
            return null;
        }

        [Serializable]
        [GameData]
        public class ConfigCustomRace
        {
            public string raceKey;
            public string stereotypeRaceKey;
            public string raceName;
            public string emperorName;
            public Dictionary<string, int> racialPerksConfig;
        }

        [Serializable]
        [GameData]
        public class ConfigCivilization
        {
            public string raceKey;
            public bool AI;
            /// <summary>
            /// GetShipTypeList accepts a null list of this type and returns an empty list for it.
            /// </summary>
            public List<ConfigShip> homeworldShips;
        }

        [Serializable]
        [GameData]
        public class ConfigShip
        {
            public string type;
            public override string ToString()
            {
                return type;
            }
        }

        [Serializable]
        [GameData]
        public class ConfigFleet
        {
            public int owner;
            [SerializeField]
            public List<ConfigShip> ships;
        }

        [Serializable]
        [GameData]
        public class ConfigStar
        {
            public string name = string.Empty;
            public string type = string.Empty;
            public List<ConfigPlanet> planets;
            public List<ConfigFleet> fleets;
            /// <summary>
            /// Renders as name(type); both default to empty strings, so an unset star renders as
            /// ().
            /// </summary>
            public override string ToString()
            {
                return StringEnrichment.Format("{0}({1})", name, type);
            }
        }

        [Serializable]
        [GameData]
        public class ConfigPlanet
        {
            public string name = string.Empty;
            public string biome = string.Empty;
            public string size = string.Empty;
            public string richness = string.Empty;
            public int colony;
            public override string ToString()
            {
                // A null or empty name yields the localized GLOBAL_EMPTY text; otherwise the label
                // is name(biome,size), with richness and colony left out.
                if (string.IsNullOrEmpty(name))
                    return Localization.Get().GetText("GLOBAL_EMPTY");

                return StringEnrichment.Format("{0}({1},{2})", name, biome, size);
            }
        }

        [Serializable]
        [GameData]
        public class ConfigColony
        {
            public int owner;
            public int planet;
        }
    }
}
