/*
 * Loads and holds the tunable settings for Antaran attacks from static game data: when the first
 * and later attacks come, how many ships of each class an attack or defense fleet has at least and
 * at most, per-class chances, spawn portal distances, and references to ship blueprint templates
 * and ship modules. DeSerializeMappingEntry is called once per YAML mapping entry, matches the
 * scalar key against a fixed set of names, parses the scalar value and stores it in one field, and
 * ignores keys it does not know. Fields whose key never appears keep their initializer, and the
 * getters then return whatever the load left. USE_RANDOM_ATTACK_LOCATION and GRUDGE_FACTOR are
 * static, so loading any instance rewrites values shared by all of them.
 */
using QiHe.Yaml.Grammar;
using Backend.Fleets;

namespace Backend.Civilizations
{
    [GameStaticData]
    public class AntaranSettings : SerializedData<AntaranSettings>
    {
        #region DefaultValues
        /// <summary>
        /// Starting values for the four turn-window fields. The parser does not fall back to these
        /// on bad input; it uses the ANTARAN_DEFAULT_* set further down, which agrees with this set
        /// except for the next-attack maximum (25 here, 30 there).
        /// </summary>
        public static readonly int DEFAULT_ANTARANS_TURNS_TO_FIRST_MIN = 100;
        public static readonly int DEFAULT_ANTARANS_TURNS_TO_FIRST_MAX = 120;
        public static readonly int DEFAULT_ANTARANS_TURNS_TO_NEXT_MIN = 15;
        public static readonly int DEFAULT_ANTARANS_TURNS_TO_NEXT_MAX = 25;

        /// <summary>
        /// Starting attack minimums per ship class. A negative value in the data is replaced by 1,
        /// not by these. For example, a missing cruiser key leaves 0, but a value of -3 becomes 1.
        /// </summary>
        public static readonly int DEFAULT_ANTARAN_ATTACK_MIN_DESTROYERS = 4;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MIN_FRIGATES = 4;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MIN_CRUISERS = 0;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MIN_BATTLESHIPS = 2;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MIN_TITANS = 0;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MIN_DOOMSTARS = 0;

        /// <summary>
        /// Starting attack maximums per ship class. The parser stores maximums exactly as written
        /// and never clamps them, so a -1 like these, or any other negative value, reaches callers
        /// unchanged.
        /// </summary>
        public static readonly int DEFAULT_ANTARAN_ATTACK_MAX_DESTROYERS = 15;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MAX_FRIGATES = 15;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MAX_BATTLESHIPS = -1;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MAX_CRUISERS = -1;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MAX_TITANS = -1;
        public static readonly int DEFAULT_ANTARAN_ATTACK_MAX_DOOMSTARS = -1;

        /// <summary>
        /// Starting defense minimums per ship class. As with the attack minimums, a negative value
        /// from the data becomes 1 rather than these numbers.
        /// </summary>
        public static readonly int DEFAULT_ANTARAN_DEFENSE_MIN_DESTROYERS = 15;
        public static readonly int DEFAULT_ANTARAN_DEFENSE_MIN_FRIGATES = 15;
        public static readonly int DEFAULT_ANTARAN_DEFENSE_MIN_CRUISERS = 10;
        public static readonly int DEFAULT_ANTARAN_DEFENSE_MIN_BATTLESHIPS = 8;
        public static readonly int DEFAULT_ANTARAN_DEFENSE_MIN_TITANS = 6;
        public static readonly int DEFAULT_ANTARAN_DEFENSE_MIN_DOOMSTARS = 1;

        /// <summary>
        /// Starting spawn portal distances. A negative value in the data is replaced by
        /// ANTARAN_DEFAULT_MIN_SPAWN_PORTAL_DISTANCE (2.0), so the minimum is 1.0 when its key is
        /// missing but 2.0 when the key holds a negative number.
        /// </summary>
        public static readonly float DEFAULT_ANTARAN_ATTACK_SPAWN_PORTAL_MIN_DISTANCE = 1.0f;
        public static readonly float DEFAULT_ANTARAN_ATTACK_SPAWN_PORTAL_MAX_DISTANCE = 4.0f;



        #endregion

        /// <summary>
        /// These defaults are read only as fallbacks for negative parsed values.
        /// desiredVictoryChances and its tolerance have no initializer, so they stay 0 when their
        /// keys are missing and become 40 or 20 only when the data gives a negative number.
        /// </summary>
        public static readonly float ANTARAN_DEFAULT_DESIRED_VICTORY_CHANCES = 40f;
        public static readonly float ANTARAN_DEFAULT_DESIRED_VICTORY_CHANCES_TOLERANCE = 20f;
        public static readonly float ANTARAN_DEFAULT_MIN_SPAWN_PORTAL_DISTANCE = 2.0f;
        public static readonly float ANTARAN_DEFAULT_MAX_SPAWN_PORTAL_DISTANCE = 4.0f;
        /// <summary>
        /// Fallbacks used only by the turn-window cases of the parser when the parsed number is
        /// negative.
        /// </summary>
        public static readonly int ANTARAN_DEFAULT_TURNS_TO_FIRST_ATTACK_MIN = 100;
        public static readonly int ANTARAN_DEFAULT_TURNS_TO_FIRST_ATTACK_MAX = 120;
        public static readonly int ANTARAN_DEFAULT_TURNS_TO_NEXT_ATTACK_MIN = 15;
        public static readonly int ANTARAN_DEFAULT_TURNS_TO_NEXT_ATTACK_MAX = 30;
        /// <summary>
        /// Static and writable, so every AntaranSettings instance sees the value from whichever
        /// load last contained this key.
        /// </summary>
        public static bool USE_RANDOM_ATTACK_LOCATION = true;
        /// <summary>
        /// Static like the flag above. The parser writes any float here with no range check, and
        /// the value applies to all instances.
        /// </summary>
        public static float GRUDGE_FACTOR = 0.15f;


        /// <summary>
        /// The turn windows for the first attack and for each later one, per instance. Nothing here
        /// checks that min is not above max.
        /// </summary>
        private int turnsToFirstMin = DEFAULT_ANTARANS_TURNS_TO_FIRST_MIN;
        private int turnsToFirstMax = DEFAULT_ANTARANS_TURNS_TO_FIRST_MAX;
        private int turnsToNextMin = DEFAULT_ANTARANS_TURNS_TO_NEXT_MIN;
        private int turnsToNextMax = DEFAULT_ANTARANS_TURNS_TO_NEXT_MAX;

        /// <summary>
        /// Ship blueprint templates found by name through
        /// SerializedData&lt;ShipBlueprintTemplate&gt;.Get while the matching key is parsed. Each
        /// one stays null until its key is read.
        /// </summary>
        private ShipBlueprintTemplate destroyerShipBlueprintTemplate;
        private ShipBlueprintTemplate frigateShipBlueprintTemplate;
        private ShipBlueprintTemplate cruiserShipBlueprintTemplate;
        private ShipBlueprintTemplate battleshipShipBlueprintTemplate;
        private ShipBlueprintTemplate titanShipBlueprintTemplate;
        private ShipBlueprintTemplate doomstarShipBlueprintTemplate;

        /// <summary>
        /// Attack minimums. Valid range after loading is zero or more, because negative input is
        /// turned into 1.
        /// </summary>
        private int minDestroyersAttack = DEFAULT_ANTARAN_ATTACK_MIN_DESTROYERS;
        private int minFrigatesAttack = DEFAULT_ANTARAN_ATTACK_MIN_FRIGATES;
        private int minCruisersAttack = DEFAULT_ANTARAN_ATTACK_MIN_CRUISERS;
        private int minBattleshipsAttack = DEFAULT_ANTARAN_ATTACK_MIN_BATTLESHIPS;
        private int minTitansAttack = DEFAULT_ANTARAN_ATTACK_MIN_TITANS;
        private int minDoomstarsAttack = DEFAULT_ANTARAN_ATTACK_MIN_DOOMSTARS;

        /// <summary>
        /// Attack maximums, kept as parsed, with no lower bound and no comparison against the
        /// minimums.
        /// </summary>
        private int maxDestroyersAttack = DEFAULT_ANTARAN_ATTACK_MAX_DESTROYERS;
        private int maxFrigatesAttack = DEFAULT_ANTARAN_ATTACK_MAX_FRIGATES;
        private int maxCruisersAttack = DEFAULT_ANTARAN_ATTACK_MAX_CRUISERS;
        private int maxBattleshipsAttack = DEFAULT_ANTARAN_ATTACK_MAX_BATTLESHIPS;
        private int maxTitansAttack = DEFAULT_ANTARAN_ATTACK_MAX_TITANS;
        private int maxDoomstarsAttack = DEFAULT_ANTARAN_ATTACK_MAX_DOOMSTARS;


        /// <summary>
        /// Defense minimums, kept at zero or more in the same way as the attack minimums.
        /// </summary>
        private int minDestroyersDefense = DEFAULT_ANTARAN_DEFENSE_MIN_DESTROYERS;
        private int minFrigatesDefense = DEFAULT_ANTARAN_DEFENSE_MIN_FRIGATES;
        private int minCruisersDefense = DEFAULT_ANTARAN_DEFENSE_MIN_CRUISERS;
        private int minBattleshipsDefense = DEFAULT_ANTARAN_DEFENSE_MIN_BATTLESHIPS;
        private int minTitansDefense = DEFAULT_ANTARAN_DEFENSE_MIN_TITANS;
        private int minDoomstarsDefense = DEFAULT_ANTARAN_DEFENSE_MIN_DOOMSTARS;

        /// <summary>
        /// None of these has an initializer, so each one is 0 until its key is parsed. The six
        /// class chances are clamped to no less than 0, and the victory values fall back to their
        /// defaults when negative.
        /// </summary>
        private float desiredVictoryChances;
        private float desiredVictoryChancesTolerance;
        private float destroyerChances;
        private float frigateChances;
        private float cruiserChances;
        private float battleshipChances;
        private float titanChances;
        private float doomstarChances;

        /// <summary>
        /// Spawn portal distance range, each value clamped on load to zero or more. No check keeps
        /// the minimum below the maximum.
        /// </summary>
        private float spawnPortalMinDistance = DEFAULT_ANTARAN_ATTACK_SPAWN_PORTAL_MIN_DISTANCE;
        private float spawnPortalMaxDistance = DEFAULT_ANTARAN_ATTACK_SPAWN_PORTAL_MAX_DISTANCE;

        #region Public methods
        /// <summary>
        /// Plain reads of the loaded fields. If the data sets a minimum above its maximum, both are
        /// returned as they are.
        /// </summary>
        public int GetTurnsToFirstMin() { return turnsToFirstMin; }
        public int GetTurnsToFirstMax() { return turnsToFirstMax; }
        public int GetTurnsToNextMin() { return turnsToNextMin; }
        public int GetTurnsToNextMax() { return turnsToNextMax; }

        /// <summary>
        /// Both values are 0 unless the data set them, because neither field has an initializer.
        /// </summary>
        public float GetDesiredVictoryChances() { return desiredVictoryChances; }
        public float GetDesiredVictoryChancesTolerance() { return desiredVictoryChancesTolerance; }

        /// <summary>
        /// Each of these returns null if the data had no key for that ship class.
        /// </summary>
        public ShipBlueprintTemplate GetDestroyerShipBlueprintTemplate() { return destroyerShipBlueprintTemplate; }
        public ShipBlueprintTemplate GetFrigateShipBlueprintTemplate() { return frigateShipBlueprintTemplate; }
        public ShipBlueprintTemplate GetCruiserShipBlueprintTemplate() { return cruiserShipBlueprintTemplate; }
        public ShipBlueprintTemplate GetBattleshipShipBlueprintTemplate() { return battleshipShipBlueprintTemplate; }
        public ShipBlueprintTemplate GetTitanShipBlueprintTemplate() { return titanShipBlueprintTemplate; }
        public ShipBlueprintTemplate GetDoomstarShipBlueprintTemplate() { return doomstarShipBlueprintTemplate; }

        /// <summary>
        /// Return the private module fields declared below the getters. Each one is set only by its
        /// ANTARAN_SHIP_MODULE_*_KEY case, and is null otherwise.
        /// </summary>
        public ShipModule GetShipDriveModule() { return shipDriveModule; }
        public ShipModule GetBiologicalBombModule() { return biologicalBombModule; }
        public ShipModule GetMissileShipModule() { return missileModule; }
        public ShipModule GetBeamShipModule() { return beamModule; }
        public ShipModule GetTorpedoeShipModule() { return torpedoeModule; }

        /// <summary>
        /// These five modules are public fields rather than getter-backed. The parser fills them
        /// from the CANNON, ARMOR, SHIELD, COMPUTER and BOMB key cases, and any code can overwrite
        /// them later.
        /// </summary>
        public ShipModule cannonModule;
        public ShipModule armorModule;
        public ShipModule shieldModule;
        public ShipModule computerModule;
        public ShipModule bombModule;

        /// <summary>
        /// Attack minimums as loaded, each zero or more.
        /// </summary>
        public int GetMinDestroyersAttack() { return minDestroyersAttack; }
        public int GetMinFrigatesAttack() { return minFrigatesAttack; }
        public int GetMinCruisersAttack() { return minCruisersAttack; }
        public int GetMinBattleshipsAttack() { return minBattleshipsAttack; }
        public int GetMinTitansAttack() { return minTitansAttack; }
        public int GetMinDoomstarsAttack() { return minDoomstarsAttack; }

        /// <summary>
        /// Attack maximums as loaded. They can be negative, for example the -1 defaults for the
        /// four heavier classes.
        /// </summary>
        public int GetMaxDestroyersAttack() { return maxDestroyersAttack; }
        public int GetMaxFrigatesAttack() { return maxFrigatesAttack; }
        public int GetMaxCruisersAttack() { return maxCruisersAttack; }
        public int GetMaxBattleshipsAttack() { return maxBattleshipsAttack; }
        public int GetMaxTitansAttack() { return maxTitansAttack; }
        public int GetMaxDoomstarsAttack() { return maxDoomstarsAttack; }

        /// <summary>
        /// Defense minimums as loaded, each zero or more.
        /// </summary>
        public int GetMinDestroyersDefense() { return minDestroyersDefense; }
        public int GetMinFrigatesDefense() { return minFrigatesDefense; }
        public int GetMinCruisersDefense() { return minCruisersDefense; }
        public int GetMinBattleshipsDefense() { return minBattleshipsDefense; }
        public int GetMinTitansDefense() { return minTitansDefense; }
        public int GetMinDoomstarsDefense() { return minDoomstarsDefense; }

        /// <summary>
        /// Class chances as loaded, each zero or more after the parser clamps negatives.
        /// </summary>
        public float GetDestroyerChances() { return destroyerChances; }
        public float GetCruiserChances() { return cruiserChances; }
        public float GetFrigateChances() { return frigateChances; }
        public float GetBattleshipChances() { return battleshipChances; }
        public float GetTitanChances() { return titanChances; }
        public float GetDoomstarChances() { return doomstarChances; }

        /// <summary>
        /// Spawn portal range as loaded. Defaults are 1.0 and 4.0 when the keys are missing.
        /// </summary>
        public float GetSpawnPortalMinDistance() { return spawnPortalMinDistance; }
        public float GetSpawnPortalMaxDistance() { return spawnPortalMaxDistance; }
        #endregion

        /// <summary>
        /// Backing fields for the module getters above. Each is looked up by name at the moment its
        /// key is parsed.
        /// </summary>
        private ShipModule shipDriveModule;
        private ShipModule biologicalBombModule;
        private ShipModule missileModule;
        private ShipModule torpedoeModule;
        private ShipModule beamModule;

        /// <summary>
        /// All starting state comes from the field initializers; DeSerializeMappingEntry then
        /// overwrites fields one entry at a time.
        /// </summary>
        public AntaranSettings() { }

        /// <summary>
        /// Handles one mapping entry. Both the key and the value are cast to Scalar, so a
        /// non-scalar node throws InvalidCastException. int.Parse and float.Parse throw on text
        /// they cannot read, and float.Parse without a culture argument uses the current culture. A
        /// repeated key overwrites the earlier value. A key not listed in the switch changes
        /// nothing.
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar)entry.Key).Text)
            {
                case "ANTARAN_DESIRED_VICTORY_CHANCES":
                            desiredVictoryChances = float.Parse(((Scalar)entry.Value).Text);
                            // Only values below zero are replaced. Text "-5" gives 40, while "0"
                            // is kept as 0.
                            if (desiredVictoryChances < 0) desiredVictoryChances = ANTARAN_DEFAULT_DESIRED_VICTORY_CHANCES;
                            break;

                case "ANTARAN_DESIRED_VICTORY_CHANCES_TOLERANCE":
                    desiredVictoryChancesTolerance = float.Parse(((Scalar)entry.Value).Text);
                    // A negative tolerance becomes 20. Zero and positive values are stored
                    // unchanged.
                    if (desiredVictoryChancesTolerance < 0) desiredVictoryChancesTolerance = ANTARAN_DEFAULT_DESIRED_VICTORY_CHANCES_TOLERANCE;
                    break;
                case "ANTARAN_DESTROYER_SHIP_BLUEPRINT_TEMPLATE":
                    // The name is resolved at parse time, so the field holds whatever Get returns
                    // for that name at this moment.
                    destroyerShipBlueprintTemplate = SerializedData<ShipBlueprintTemplate>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_FRIGATE_SHIP_BLUEPRINT_TEMPLATE":
                    frigateShipBlueprintTemplate = SerializedData<ShipBlueprintTemplate>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_CRUISER_SHIP_BLUEPRINT_TEMPLATE":
                    cruiserShipBlueprintTemplate = SerializedData<ShipBlueprintTemplate>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_BATTLESHIP_SHIP_BLUEPRINT_TEMPLATE":
                    battleshipShipBlueprintTemplate = SerializedData<ShipBlueprintTemplate>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_TITAN_SHIP_BLUEPRINT_TEMPLATE":
                    titanShipBlueprintTemplate = SerializedData<ShipBlueprintTemplate>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_DOOMSTAR_SHIP_BLUEPRINT_TEMPLATE":
                    doomstarShipBlueprintTemplate = SerializedData<ShipBlueprintTemplate>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARANS_TURNS_TO_FIRST_MIN":
                    turnsToFirstMin = int.Parse(((Scalar)entry.Value).Text);
                    // Text "-1" gives 100. Zero is allowed and stored as is.
                    if (turnsToFirstMin < 0) turnsToFirstMin = ANTARAN_DEFAULT_TURNS_TO_FIRST_ATTACK_MIN;
                    break;
                case "ANTARANS_TURNS_TO_FIRST_MAX":
                    turnsToFirstMax = int.Parse(((Scalar)entry.Value).Text);
                    if (turnsToFirstMax < 0) turnsToFirstMax = ANTARAN_DEFAULT_TURNS_TO_FIRST_ATTACK_MAX;
                    break;
                case "ANTARANS_TURNS_TO_NEXT_MIN":
                    turnsToNextMin = int.Parse(((Scalar)entry.Value).Text);
                    // A negative value becomes ANTARAN_DEFAULT_TURNS_TO_NEXT_ATTACK_MIN, which is
                    // 15, the same as the initializer.
                    if (turnsToNextMin < 0) turnsToNextMin = ANTARAN_DEFAULT_TURNS_TO_NEXT_ATTACK_MIN;
                    break;
                case "ANTARANS_TURNS_TO_NEXT_MAX":
                    turnsToNextMax = int.Parse(((Scalar)entry.Value).Text);
                    // Here the fallback (30) differs from the initializer (25). The key missing
                    // gives 25, but text "-1" gives 30.
                    if (turnsToNextMax < 0) turnsToNextMax = ANTARAN_DEFAULT_TURNS_TO_NEXT_ATTACK_MAX;
                    break;

                case "ANTARAN_ATTACK_MIN_DESTROYERS":
                    minDestroyersAttack = int.Parse(((Scalar)entry.Value).Text);
                    // Every attack and defense minimum case uses the same rule: a negative count
                    // becomes 1. For example, "-2" stores 1 even though the destroyer default is
                    // 4.
                    if (minDestroyersAttack < 0) minDestroyersAttack = 1;
                    break;
                case "ANTARAN_ATTACK_MIN_FRIGATES":
                    minFrigatesAttack = int.Parse(((Scalar)entry.Value).Text);
                    if (minFrigatesAttack < 0) minFrigatesAttack = 1;
                    break;
                case "ANTARAN_ATTACK_MIN_BATTLESHIPS":
                    minBattleshipsAttack = int.Parse(((Scalar)entry.Value).Text);
                    if (minBattleshipsAttack < 0) minBattleshipsAttack = 1;
                    break;
                case "ANTARAN_ATTACK_MIN_CRUISERS":
                    minCruisersAttack = int.Parse(((Scalar)entry.Value).Text);
                    if (minCruisersAttack < 0) minCruisersAttack = 1;
                    break;
                case "ANTARAN_ATTACK_MIN_TITANS":
                    minTitansAttack = int.Parse(((Scalar)entry.Value).Text);
                    if (minTitansAttack < 0) minTitansAttack = 1;
                    break;
                case "ANTARAN_ATTACK_MIN_DOOMSTARS":
                    minDoomstarsAttack = int.Parse(((Scalar)entry.Value).Text);
                    if (minDoomstarsAttack < 0) minDoomstarsAttack = 1;
                    break;

                // The maximum cases have no clamp, so "-7" is stored as -7. Min and max are not
                // compared here either.
                case "ANTARAN_ATTACK_MAX_FRIGATES":
                    maxFrigatesAttack = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_ATTACK_MAX_DESTROYERS":
                    maxDestroyersAttack = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_ATTACK_MAX_BATTLESHIPS":
                    maxBattleshipsAttack = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_ATTACK_MAX_CRUISERS":
                    maxCruisersAttack = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_ATTACK_MAX_TITANS":
                    maxTitansAttack = int.Parse(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_ATTACK_MAX_DOOMSTARS":
                    maxDoomstarsAttack = int.Parse(((Scalar)entry.Value).Text);
                    break;

                // Text "-0.5" gives 2.0, while a missing key leaves the initial 1.0.
                case "ANTARAN_ATTACK_SPAWN_PORTAL_MIN_DISTANCE":
                    spawnPortalMinDistance = float.Parse(((Scalar)entry.Value).Text);
                    if (spawnPortalMinDistance < 0) spawnPortalMinDistance = ANTARAN_DEFAULT_MIN_SPAWN_PORTAL_DISTANCE;
                    break;

                case "ANTARAN_ATTACK_SPAWN_PORTAL_MAX_DISTANCE":
                    spawnPortalMaxDistance = float.Parse(((Scalar)entry.Value).Text);
                    // A negative value becomes 4.0, which matches the initializer.
                    if (spawnPortalMaxDistance < 0) spawnPortalMaxDistance = ANTARAN_DEFAULT_MAX_SPAWN_PORTAL_DISTANCE;
                    break;
                case "ANTARAN_SHIP_MODULE_DRIVE_KEY":
                    // Like the blueprint cases, each module key is resolved through
                    // SerializedData<ShipModule>.Get by name when the entry is read.
                    shipDriveModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_BIOLOGICAL_BOMB_KEY":
                    biologicalBombModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_MISSILE_KEY":
                    missileModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_TORPEDOE_KEY":
                    torpedoeModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_BEAM_KEY":
                    beamModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_DESTROYER_CHANCES":
                    destroyerChances = float.Parse(((Scalar)entry.Value).Text);
                    // Chances are only clamped from below. For example, "-3" gives 0, and values
                    // above 100 are kept.
                    if (destroyerChances < 0) destroyerChances = 0f;
                    break;
                case "ANTARAN_FRIGATE_CHANCES":
                    frigateChances = float.Parse(((Scalar)entry.Value).Text);
                    if (frigateChances < 0) frigateChances = 0f;
                    break;
                case "ANTARAN_CRUISER_CHANCES":
                    cruiserChances = float.Parse(((Scalar)entry.Value).Text);
                    if (cruiserChances < 0) cruiserChances = 0f;
                    break;
                case "ANTARAN_BATTLESHIP_CHANCES":
                    battleshipChances = float.Parse(((Scalar)entry.Value).Text);
                    if (battleshipChances < 0) battleshipChances = 0f;
                    break;
                case "ANTARAN_TITAN_CHANCES":
                    titanChances = float.Parse(((Scalar)entry.Value).Text);
                    if (titanChances < 0) titanChances = 0f;
                    break;
                case "ANTARAN_DOOMSTAR_CHANCES":
                    doomstarChances = float.Parse(((Scalar)entry.Value).Text);
                    // Same lower clamp as the other chances. The integer literal 0 becomes 0f when
                    // assigned to the float field.
                    if (doomstarChances < 0) doomstarChances = 0;
                    break;

                case "ANTARAN_DEFENSE_MIN_DESTROYERS":
                    minDestroyersDefense = int.Parse(((Scalar)entry.Value).Text);
                    // Defense minimums follow the attack rule: a negative value becomes 1. For
                    // example, "-4" gives 1 even though the default is 15.
                    if (minDestroyersDefense < 0) minDestroyersDefense = 1;
                    break;
                case "ANTARAN_DEFENSE_MIN_FRIGATES":
                    minFrigatesDefense = int.Parse(((Scalar)entry.Value).Text);
                    if (minFrigatesDefense < 0) minFrigatesDefense = 1;
                    break;
                case "ANTARAN_DEFENSE_MIN_BATTLESHIPS":
                    minBattleshipsDefense = int.Parse(((Scalar)entry.Value).Text);
                    if (minBattleshipsDefense < 0) minBattleshipsDefense = 1;
                    break;
                case "ANTARAN_DEFENSE_MIN_CRUISERS":
                    minCruisersDefense = int.Parse(((Scalar)entry.Value).Text);
                    if (minCruisersDefense < 0) minCruisersDefense = 1;
                    break;
                case "ANTARAN_DEFENSE_MIN_TITANS":
                    minTitansDefense = int.Parse(((Scalar)entry.Value).Text);
                    if (minTitansDefense < 0) minTitansDefense = 1;
                    break;
                case "ANTARAN_DEFENSE_MIN_DOOMSTARS":
                    minDoomstarsDefense = int.Parse(((Scalar)entry.Value).Text);
                    if (minDoomstarsDefense < 0) minDoomstarsDefense = 1;
                    break;
                case "USE_RANDOM_ATTACK_LOCATION":
                    // Unlike the other cases, this one reads entry.Value.ToString() instead of the
                    // Scalar text. Any nonzero parsed integer sets the static flag to true, and
                    // zero sets it to false, for every instance.
                    USE_RANDOM_ATTACK_LOCATION = Utils.ParseInt(entry.Value.ToString(), 0) != 0;
                    break;
                case "GRUDGE_FACTOR":
                    // Writes the static shared by all instances. The value is stored without any
                    // range check.
                    GRUDGE_FACTOR = float.Parse(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_CANNON_KEY":
                    // These cases fill the public module fields. Code outside the class can read
                    // and replace them without a getter.
                    cannonModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_SHIELD_KEY":
                    shieldModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_COMPUTER_KEY":
                    computerModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_ARMOR_KEY":
                    armorModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
                case "ANTARAN_SHIP_MODULE_BOMB_KEY":
                    bombModule = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                    break;
            }
        }
    }
}
