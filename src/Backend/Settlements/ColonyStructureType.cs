/*
 * A structure definition is loaded from YAML in three steps. PreDeSerializeMapping seeds a scratch
 * dictionary of tile bonuses. HandleParsing turns keys into references to other loaded records and
 * fills that dictionary. PostDeSerializeMapping copies the dictionary into the fixed bonusTiles
 * array. After loading, the object acts as an IBuildable, answering cost, upkeep, scrap and buyout
 * questions; buyout and scrap prices come from the colony. It also answers placement checks,
 * upgrade-chain checks and sabotage priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend.Settlements
{
    /// <summary>
    /// A type of structure which can be deployed in a system or on a planet.
    /// It can have an upgrade, a maintenance cost, and a cost to build.
    /// </summary>
    [GameStaticData]
    public class ColonyStructureType : SerializedData<ColonyStructureType>, IBuildable
    {
        /// <summary>
        /// Holds a localization key rather than display text; GetName resolves it at call time.
        /// </summary>
        protected string name = string.Empty;
        protected string description = string.Empty;

        /// <summary>
        /// Key constants are compared with this.key by CanBeScrapped, IsMilitaryOutpost and
        /// GetSabotagePriority, so a constant must match the YAML record key exactly for those
        /// checks to fire.
        /// </summary>
        public const string CAPITOL = "structure_capitol";

        public const string SCIENTIFIC_VICTORY_1 = "structure_scientific_victory_1";
        public const string SCIENTIFIC_VICTORY_2 = "structure_scientific_victory_2";
        public const string SCIENTIFIC_VICTORY_3 = "structure_scientific_victory_3";

        public const string MARINE_BARRACKS = "structure_marine_barracks";
        public const string STAR_BASE = "structure_star_base";
        public const string PLANETARY_STOCK_EXCHANGE = "structure_planetary_stock_exchange";
        public const string ARMOR_BARRACKS = "structure_armor_barracks";
        public const string TOXICS_PROCESSOR = "structure_toxics_processor";

        public const string PLANETARY_RADIATION_SHIELD = "structure_planetary_radiation_shield";
        public const string PLANETARY_FLUX_SHIELD = "structure_planetary_flux_shield";
        public const string PLANETARY_BARRIER_SHIELD = "structure_planetary_barrier_shield";

        public const string INTERPLANETARY_ADMINISTRATION = "structure_interplanetary_administration";
        public const string COLONY_BASE = "structure_colony_base";
        public const string SPY_ACADEMY = "structure_spy_center";
        public const string GALACTIC_CURRENCY_EXCHANGE = "structure_galactic_currency_exchange";
        public const string GRAVITY_GENERATORS = "structure_gravity_generators";
        public const string HYDROPONIC_FARM = "structure_hydroponic_farm";

        public const string AUTOMATED_FACTORY = "structure_automated_factory";
        public const string ANTARAN_PORTAL = "structure_antarans_portal";
        public const string WORK_IN_PROGRESS = "structure_work_in_progress";
        public const string ASTEROID_MINE = "structure_asteroid_mine";
        public const string ASTEROID_LABORATORY = "structure_asteroid_laboratory";
        public const string SUPERSCALAR_GAS_HARVESTER = "structure_superscalar_gas_harvester";

        public const string JUMP_GATE = "structure_jump_gate";
        public const string OUTPOST = "structure_outpost";
        public const string ORBITAL_JUMP_GATE = "structure_jump_gate_orbital";

        public const string MILITARY_OUTPOST = "structure_military_outpost";
        public const string ADVANCED_MILITARY_OUTPOST = "structure_advanced_military_outpost";
        public const string SURVEILLANCE_SYSTEM = "structure_surveilliance_system";

        public const string BATTLESTATION = "structure_battlestation";
        public const string STAR_FORTRESS = "structure_star_fortress";

        public const string ESPIONAGE_TRAINING_FACILITY = "structure_espionage_training_facility";

        /// <summary>
        /// Base production cost before the universe's production speed is applied; see
        /// GetProductionCost.
        /// </summary>
        public float cost;
        public float upkeep;
        /// <summary>
        /// Next step in an upgrade chain, resolved by key during parsing; IsUpgrade walks it until
        /// it reaches null.
        /// </summary>
        public ColonyStructureType upgrades;
        /// <summary>
        /// Category indices for the structure. GetTitleIcon, HasStructureType and
        /// GetSabotagePriority read them, and a null array is only logged after loading.
        /// </summary>
        public int[] structureTypes;
        public bool canBlock;
        public bool buildBorder;
        public bool allowsBattleshipsConstruction;
        public bool hasScanner;
        public ShipBlueprintTemplate shipTemplate;
        public float baseProductionBonus;
        public float baseResearchBonus;
        public float baseLifeSupportBonus;
        public float populationGrowthMultiplierBonus;
        public float workerProductionBonus;
        public float workerResearchBonus;
        public float workerLifeSupportBonus;
        public float workerIncomeBonus;
        public float incomeMultiplierBonus;
        public float pollutionMultiplierReduction;
        public float pollutionCleaningRate;
        public float moraleMultiplierBonus;
        public float moraleMultiplierBonusSystem;
        public float maxPopulationBonus;
        public float scannerRangeBonus;
        public float fleetSupportBonus;
        public float marinesGenerationRate;
        public int initialMarinesCount;
        public float armorGenerationRate;
        public int initialArmorCount;
        public int planetDefense;
        public int productionTileBonus;
        public int foodTileBonus;
        public int researchTileBonus;
        public float totalProductionMultiplierBonus;
        public float workerYieldMultiplierBonus;
        public float totalFoodMultiplierBonus;
        public float totalResearchMultiplierBonus;
        public float totalIncomeMultiplierBonus;
        public float totalEmpireMultiplierBonus;
        public float foodCarryoverRatio;
        public float shipCostModifier;
        public float buyoutCostModifier;
        public int creditIncomeBonus;
        public bool requiresMoon;
        public bool requiresAsteroid;
        public bool systemUnique;
        public bool allowGroundDefense;
        public bool empireUnique;
        public bool requiresWorker;
        public bool requiresWarpGate;
        public bool needResource;
        public bool nonBuildable;
        public float repairFactor;
        public bool canExtractResources;
        public float assimilationRateModifier;
        public float fleetSupportCost;
        /// <summary>
        /// Resolved by key to another structure record during parsing, in the same way as upgrades.
        /// </summary>
        public ColonyStructureType requires;
        public bool allowShipBlueprintUpgrade;
        public float securityBonus;
        public bool requiresColonyInSystem;
        public int toBeImplemented;
        public bool enableTaxation;
        public float systemSecurityBonus;
        public float empireSecurityBonus;
        public float fleetSupportCostReduction;
        public bool generatesJumpConnection;

        public bool workingStatus = true;

        public string icon = string.Empty;

        /// <summary>
        /// Three slots indexed by ProductionSquare.SquareType values 0 to 2, filled from
        /// tileBonuses after parsing.
        /// </summary>
        public int[] bonusTiles = new int[3];

        /// <summary>
        /// Load-time scratch map keyed by SquareType names. It is not serialized itself; it only
        /// carries the bonusTiles YAML entries to PostDeSerializeMapping.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, int> tileBonuses = new Dictionary<string, int>();

        public float spyTrainingTimeModifier = 1;

        /// <summary>
        /// An empty compatibility array means no restriction in IsCompatible; a non-empty one must
        /// contain the planet's value.
        /// </summary>
        public PlanetBiomeType[] compatibleBiomes = new PlanetBiomeType[0];
        public PlanetMineralRichnessType[] compatibleRichness = new PlanetMineralRichnessType[0];
        public PlanetSizeType[] compatiblePlanetSize = new PlanetSizeType[0];
        public PlanetaryResourceType[] compatiblePlanetaryResource = new PlanetaryResourceType[0];
        public string resultingBiome = string.Empty;

        public bool isTransferable = true;
        public bool blocksInvasion = false;

        public ShipHullType[] shipList = new ShipHullType[0];

        public bool canBuy = true;

        public int startingSpyLvl = 1;

        /// <summary>
        /// May contain a %civ% placeholder that GetStructurePrefab replaces with the owner name.
        /// </summary>
        public string structurePrefab = string.Empty;
        public string structureInProgressPrefab = string.Empty;
        public List<string> descriptionStats = new List<string>();

        public string influencesMinorCivs = string.Empty;

        #region Getters

        public float SecurityBonus
        {
            get { return securityBonus; }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Initialize memory before loading YAML.
        /// </summary>
        public override void PreDeSerializeMapping()
        {
            // Clearing first lets this run again without Dictionary.Add throwing on duplicate
            // keys. Seeding all three names with 0 means a record without bonusTiles ends up with
            // zero bonuses, and the lookups in PostDeSerializeMapping never miss.
            tileBonuses.Clear();
            for (int i = 0; i < 3; i++)
            {
                tileBonuses.Add(((Backend.Galaxy.ProductionSquare.SquareType)i).ToString(), 0);
            }
        }

        /// <summary>
        /// Set data after the YAML was parsed.
        /// </summary>
        public override void PostDeSerializeMapping()
        {
            for (int i = 0; i < 3; ++i)
            {
                // Copies by enum name in SquareType order. A YAML key that is not one of the three
                // names is kept in the dictionary but never reaches bonusTiles.
                bonusTiles[i] = tileBonuses[((Backend.Galaxy.ProductionSquare.SquareType) i).ToString()];
            }

            // Loading continues after this log, but later calls to GetStructureType,
            // GetStructureTypes or HasStructureType would meet a null array.
            if (structureTypes == null)
            {
                UnityEngine.Debug.LogError("ERROR: " + this.name + " has invalid structure data!");
            }
        }

        /// <summary>
        /// If the colony structure relates to another structure, look for its template.
        /// </summary>
        public override object HandleParsing(QiHe.Yaml.Grammar.MappingEntry entry, string varName, string varValue)
        {
            // Keeps the raw cost text in modifiedValues, then falls through without returning so
            // the base parser still sets the cost field.
            if (varName == "cost")
            {
                modifiedValues[varName] = varValue;
            }

            if (varName == "upgrades")
            {
                // Looks up another structure record by the scalar's key; the returned object
                // becomes the field's value.
                return Get(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
            }

            if (varName == "requires")
            {
                return Get(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
            }

            if (varName == "shipTemplate")
            {
                // Resolves the key against the loaded ship blueprint templates rather than against
                // structures.
                return SerializedData<ShipBlueprintTemplate>.Get(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
            }

            if (varName == "bonusTiles")
            {
                // Expects a sequence of mappings whose keys are SquareType names and whose values
                // are integers; int.Parse throws on non-numeric text. The loop returns nothing
                // here, so control reaches the base handler.
                var tileList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
                foreach (var item in tileList)
                {
                    var dict = (QiHe.Yaml.Grammar.Mapping)item;
                    foreach (var mapping in dict.Entries)
                    {
                        var tilevalue = int.Parse(((QiHe.Yaml.Grammar.Scalar)mapping.Value).Text);
                        tileBonuses[mapping.Key.ToString()] = tilevalue;
                    }
                }
            }

            if (varName == "compatibleBiomes")
            {
                // Each sequence item is treated as a key and resolved to a loaded biome record;
                // the four blocks that follow do the same for their own record types.
                return ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries.Select(e => SerializedData<PlanetBiomeType>.Get(e.ToString())).ToArray();
            }

            if (varName == "compatibleRichness")
            {
                return ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries.Select(e => SerializedData<PlanetMineralRichnessType>.Get(e.ToString())).ToArray();
            }

            if (varName == "compatiblePlanetSize")
            {
                return ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries.Select(e => SerializedData<PlanetSizeType>.Get(e.ToString())).ToArray();
            }

            if (varName == "compatiblePlanetaryResource")
            {
                return ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries.Select(e => SerializedData<PlanetaryResourceType>.Get(e.ToString())).ToArray();
            }

            if (varName == "shipList")
            {
                return ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries.Select(e => SerializedData<ShipHullType>.Get(e.ToString())).ToArray();
            }

            // Every other field is parsed by the base class.
            return base.HandleParsing(entry, varName, varValue);
        }
        #endregion Serialization

        #region Public functions
        /// <summary>
        /// Returns the true display name of the structure.
        /// </summary>
        /// <returns>The structure's name.</returns>
        public string GetName()
        {
            return Localization.Get().GetText(this.name);
        }

        /// <summary>
        /// Returns the icon path used for the info panel title bar.
        /// </summary>
        public string GetTitleIcon()
        {
            ColonyStructureType cst = this;
            // Only a structure with exactly one category gets a specific icon. For example, {2}
            // maps to the research image, while {0, 2} or an index outside 0 to 6 gets the mixed
            // image.
            if (cst.GetStructureTypes().Length == 1)
            {
                int type = GetStructureType(0);
                switch (type)
                {
                    case 0: return "assets/tech_apps/tech_building_production.png";
                    case 1: return "assets/tech_apps/tech_building_food.png";
                    case 2: return "assets/tech_apps/tech_building_research.png";
                    case 3: return "assets/tech_apps/tech_building_credits.png";
                    case 4: return "assets/tech_apps/tech_building_morale.png";
                    case 5: return "assets/tech_apps/tech_building_military.png";
                    case 6: return "assets/tech_apps/tech_building_pollution.png";
                }
            }
            return "assets/tech_apps/tech_building_mix.png";
        }

        /// <summary>
        /// Returns the true display description of the structure.
        /// </summary>
        public string GetDescription()
        {
            return StringEnrichment.Get().GetLoc(this.description);
        }

        ///
        /// <see cref="IBuildable.GetMaintenanceCost()"/>
        ///
        public float GetMaintenanceCost()
        {
            return this.upkeep;
        }

        ///
        /// <see cref="IBuildable.GetBuyoutCost()"/>
        ///
        public float GetBuyoutCost(Colony colony)
        {
            // The price is not stored on the type; the colony computes it for this structure.
            return colony.GetBuyingPrice(this);
        }

        ///
        /// <see cref="IBuildable.IsScrappable()"/>
        ///
        public bool CanBeScrapped()
        {
            // The capitol is the one structure that cannot be scrapped.
            return (this.key != ColonyStructureType.CAPITOL);
        }

        ///
        /// <see cref="IBuildable.GetScrapValue()"/>
        ///
        public float GetScrapValue(Colony colony)
        {
            return colony.GetScrapValue(this);
        }

        ///
        /// <see cref="IBuildable.GetTypeAsString()"/>
        ///
        public string GetTypeAsString()
        {
            return "Structure";
        }

        ///
        /// <see cref="IBuildable.GetIdentifierAsString()"/>
        ///
        public string GetIdentifierAsString()
        {
            return this.key;
        }

        /// <summary>
        /// <see cref="IBuildable.GetIcon()"/>
        /// </summary>
        public string GetIcon(string ownerName, string type)
        {
            return this.icon;
        }

        /// <summary>
        /// <see cref="IBuildable.GetStructurePrefab()"/>
        /// </summary>
        public string GetStructurePrefab(string ownerName)
        {
            // Example: a prefab of "ship_%civ%" with owner "Alpha" gives "ship_Alpha". With no
            // placeholder, the string is returned unchanged.
            return this.structurePrefab.Replace("%civ%", ownerName);
        }

        /// <summary>
        /// <see cref="IBuildable.GetCost()"/>
        /// </summary>
        public float GetProductionCost(Core.Universe universe)
        {
            // Defaults to 1 when the universe has no production speed setting. Example: cost 120
            // gives 60 at multiplier 2 and 240 at multiplier 0.5.
            float multiplier = 1f;

            if (universe.productionSpeed != null)
            {
                multiplier = universe.productionSpeed.multiplier;
            }

            if (multiplier == 0)
            {
                // A zero multiplier returns float.MaxValue instead of dividing, which keeps the
                // structure effectively unbuildable rather than producing infinity.
                return float.MaxValue;
            }

            return this.cost / multiplier;
        }

        /// <summary>
        /// <see cref="IBuildable.GetUpkeepValue()"/>
        /// </summary>
        public float GetUpkeepValue()
        {
            return this.upkeep;
        }

        /// <summary>
        /// Used to get the type of structure at the given index.
        /// </summary>
        public int GetStructureType(int index = 0)
        {
            // No bounds check; an index at or past the array length throws
            // IndexOutOfRangeException.
            return this.structureTypes[index];
        }

        public int[] GetStructureTypes()
        {
            // Returns the shared array itself, not a copy, so changes by callers affect every user
            // of this static record.
            return this.structureTypes;
        }

        public bool GetWorkingStatus()
        {
            return this.workingStatus;
        }

        public bool CanBuy()
        {
            return canBuy;
        }

        public bool IsMilitaryOutpost()
        {
            return this.key == MILITARY_OUTPOST || this.key == ADVANCED_MILITARY_OUTPOST;
        }

        /// <summary>
        /// True when s appears anywhere further along this structure's upgrades chain, compared by
        /// reference. With A upgrading to B and B to C, A.IsUpgrade(C) is true via B,
        /// C.IsUpgrade(A) is false, and A.IsUpgrade(A) is false. The chain must end in null for the
        /// recursion to stop.
        /// </summary>
        public bool IsUpgrade(ColonyStructureType s)
        {
            if (s == null)
            {
                return false;
            }

            if (this.upgrades == null)
            {
                return false;
            }

            if (this.upgrades == s)
            {
                return true;
            }
            else
            {
                return this.upgrades.IsUpgrade(s);
            }
        }

        /// <summary>
        /// A structure counts as able to defend exactly when it has a ship template to produce
        /// defenders.
        /// </summary>
        public bool CanDefend()
        {
            return this.shipTemplate != null;
        }

        /// <summary>
        /// Returns true if the structure includes the given type.
        /// </summary>
        public bool HasStructureType(int val)
        {
            ColonyStructureType cst = this;
            for (int i = 0; i < cst.GetStructureTypes().Length; i++)
            {
                if (this.structureTypes[i] == val)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns higher value if this building is more important.
        /// </summary>
        public float GetSabotagePriority()
        {
            // Starts at 1, adds 10 for any scientific victory stage, 2 if it can defend and 1 if
            // it has category 5. Example: a victory structure with a ship template and category 5
            // scores 14, while a plain structure scores 1.
            ColonyStructureType cst = this;
            
            float priority = 1f;
            if (key == ColonyStructureType.SCIENTIFIC_VICTORY_1|| key == ColonyStructureType.SCIENTIFIC_VICTORY_2 || key == ColonyStructureType.SCIENTIFIC_VICTORY_3)
            {
                priority += 10f;
            }

            if (cst.CanDefend())
            {
                priority += 2f;
            }

            if (cst.HasStructureType(5))
            {
                priority += 1f;
            }

            return priority;
        }

        /// <summary>
        /// Returns true if the given parent node is a valid place to hold a ColonyStructureType of this type.
        /// False if it's not.
        /// </summary>
        public bool IsCompatible(NavigationNode parentNode, Civilizations.Civilization civ)
        {
            // Checks for colonies of civ anywhere in the node's star system, not only on the node
            // itself.
            if(requiresColonyInSystem && parentNode.GetStar().GetColonies(civ).Count() == 0)
            {
                return false;
            }

            // Together with the next check, the warp gate requirement must match exactly:
            // gate-only structures go only on warp gates, and every other structure is refused
            // there.
            if (requiresWarpGate && !(parentNode is Warpgate))
            {
                return false;
            }

            if (!requiresWarpGate && parentNode is Warpgate)
            {
                return false;
            }

            // On a planet, all four filters must pass, and each passes if its array is empty. The
            // resource filter needs at least one listed resource among the planet's resource keys.
            if (parentNode is Planet)
            {
                return (
                    ((this.compatibleBiomes.Length == 0) || this.compatibleBiomes.Contains((parentNode as Planet).biome)) &&
                    ((this.compatibleRichness.Length == 0) || this.compatibleRichness.Contains((parentNode as Planet).MineralRichness)) &&
                    ((this.compatiblePlanetSize.Length == 0) || this.compatiblePlanetSize.Contains((parentNode as Planet).Size)) &&
                    ((this.compatiblePlanetaryResource.Length == 0) || this.compatiblePlanetaryResource.Any(r => (parentNode as Planet).planetaryResources.Keys.Any(pr => pr == r)))
                );
            }
            else
            {
                // A warp gate reaching here already satisfied requiresWarpGate, so it is accepted.
                // Nodes that are neither planets nor warp gates fall through to false.
                if (parentNode is Warpgate)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns True if structures contain any structure which can block a planet.
        /// </summary>
        public static bool ContainsBlocking(IEnumerable<ColonyStructureType> structures)
        {
            // Returns at the first structure whose canBlock is set; an empty sequence gives false.
            IEnumerator<ColonyStructureType> cstEnumerator = structures.GetEnumerator();
            while (cstEnumerator.MoveNext())
            {
                if (cstEnumerator.Current.canBlock)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns True if structures contain structure of type key.
        /// </summary>
        public static bool Contains(IEnumerable<ColonyStructureType> structures, string key)
        {
            // Matches keys with ordinary case-sensitive string equality and stops at the first
            // hit; an empty sequence gives false.
            IEnumerator<ColonyStructureType> cstEnumerator = structures.GetEnumerator();
            while (cstEnumerator.MoveNext())
            {
                if (cstEnumerator.Current.key == key)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
