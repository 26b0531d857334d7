/*
 * Describes a colony project loaded from YAML as static data and offered as an IBuildable next to
 * structures. Most IBuildable answers are fixed: there is no maintenance, upkeep or scrap value,
 * the project cannot be bought, and it always reports itself as working. Its production cost is
 * the base cost divided by the universe's production speed, and buyout cost reuses that value. Key
 * constants let callers recognize special projects such as terraforming or pollution cleanup, and
 * the compatibleBiomes list limits which planets it can be started on.
 */
using System;
using System.Linq;
using QiHe.Yaml.Grammar;

using UnityEngine;
using Backend.Core;
using Backend.Galaxy;
using Backend.Civilizations;

namespace Backend.Settlements
{
    [GameStaticData()]
    public class ColonyProject : SerializedData<ColonyProject>, IBuildable
    {
        public float cost = 0.0f;
        protected string name = string.Empty;
        protected string description = string.Empty;
        public string icon = string.Empty;
        /// <summary>
        /// Drives GetTitleIcon and is returned by GetStructureType regardless of the index passed.
        /// </summary>
        public int structureType = -1; // Project type for categorization
        public int pollutionCleanup = 0;
        public string requiredStructure = string.Empty;
        public PlanetBiomeType[] compatibleBiomes = new PlanetBiomeType[0];
        public string resultingBiome = string.Empty;
        public string structurePrefab = string.Empty;
        public string structureInProgressPrefab = string.Empty;
        public bool requiresWorker = false;

        public string GetName()
        {
            return Localization.Get().GetText(this.name);
        }

        public string GetDescription()
        {
            return StringEnrichment.Get().GetLoc(this.description);
        }

        public float GetMaintenanceCost()
        {
            return 0f;
        }

        public float GetBuyoutCost(Colony colony)
        {
            return this.GetProductionCost(colony.universe);
        }

        public float GetScrapValue(Colony colony)
        {
            return 0.0f;
        }

        public string GetTypeAsString()
        {
            return "Project";
        }

        public string GetIdentifierAsString()
        {
            return this.key;
        }

        public string GetIcon(string ownerName, string type)
        {
            return this.icon;
        }

        public float GetProductionCost(Universe universe)
        {
            var multiplier = 1f;
            if(universe.productionSpeed != null)
            {
                multiplier = universe.productionSpeed.multiplier;
            }

            // Guards the division below, where a zero divisor would otherwise give infinity;
            // float.MaxValue is returned instead.
            if (multiplier == 0f)
            {
                return float.MaxValue;
            }
            // A higher speed lowers the cost: base 200 gives 100 at multiplier 2 and 400 at
            // multiplier 0.5.
            return this.cost / multiplier;
        }

        public float GetUpkeepValue()
        {
            return 0f;
        }

        public int GetStructureType(int index = 0)
        {
            return this.structureType;
        }

        public bool GetWorkingStatus()
        {
            return true;
        }

        public bool CanBuy()
        {
            return false;
        }

        public const string COLONY_BASE = "colonyproject_colony_base";
        public const string TRADE_GOODS = "colonyproject_trade_goods";

        public const string TERRAFORMING = "colonyproject_terraforming";
        public const string GAIA_TRANSFORMATION = "colonyproject_gaia_transformation";
        public const string UBER_TRANSFORMATION = "colonyproject_uber_";
        public const string UBER_CAVERNOUS = "colonyproject_uber_cavernous";
        public const string UBER_GRASSLAND = "colonyproject_uber_grassland";
        public const string UBER_TROPICAL = "colonyproject_uber_tropical";
        public const string UBER_INFERNO = "colonyproject_uber_inferno";
        public const string EXPORT = "colonyproject_export";
        public const string POLLUTION_CLEANUP = "colonyproject_pollution_cleanup";
        public const string PLANET_CONSTRUCTION = "colonyproject_planet_construction";

        public bool IsTerraformationProject()
        {
            // The prefix test matches every key starting with "colonyproject_uber_", which
            // includes the four uber constants above and any other key with that prefix.
            return (this.key == ColonyProject.TERRAFORMING || this.key == ColonyProject.GAIA_TRANSFORMATION || this.key.StartsWith(ColonyProject.UBER_TRANSFORMATION));
        }

        public bool IsPollutionCleanup()
        {
            return this.key == ColonyProject.POLLUTION_CLEANUP;
        }

        public string GetTitleIcon()
        {
            // Values 0, 3 and 4 choose their own icons; every other value, including the default
            // of -1, falls through to the research icon.
            if (this.structureType == 0)
            {
                return "assets/tech_apps/tech_project_production.png";
            }

            if (this.structureType == 3)
            {
                return "assets/tech_apps/tech_project_credits.png";
            }

            if (this.structureType == 4)
            {
                return "assets/tech_apps/tech_project_food.png";
            }

            return "assets/tech_apps/tech_project_research.png";
        }

        public override object HandleParsing(QiHe.Yaml.Grammar.MappingEntry entry, string varName, string varValue)
        {
            // The biome list is converted from a YAML sequence item by item through
            // PlanetBiomeType.Get; all other fields go through the base parser.
            if (varName == "compatibleBiomes")
            {
                return ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries.Select(e => PlanetBiomeType.Get(e.ToString())).ToArray();
            }

            return base.HandleParsing(entry, varName, varValue);
        }

        public bool IsCompatible(NavigationNode node)
        {
            // An empty biome list means no restriction, so any navigation node, planet or not, is
            // accepted.
            if (compatibleBiomes.Length == 0)
            {
                return true;
            }
            if (node is Planet planet)
            {
                // Biomes are compared by key rather than by reference, and nodes that are not
                // planets are rejected once a list is set.
                return compatibleBiomes.Any(biome => biome.key == planet.biome.key);
            }
            else
            {
                return false;
            }
        }
    }
}
