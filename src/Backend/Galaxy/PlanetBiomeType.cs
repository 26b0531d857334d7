/*
 * Describes one planet biome as static game data that SerializedData fills from YAML mapping
 * entries, including the private material arrays. Most keys go through the base deserializer, and
 * only "color" is handled here. The constants hold the biome identifier strings. The four biome
 * references point to the inner- and outer-orbit terraform and downgrade targets.
 */
using UnityEngine;
using QiHe.Yaml.Grammar;
using Is = System;

namespace Backend.Galaxy
{
    [GameStaticData]
    public class PlanetBiomeType : SerializedData<PlanetBiomeType>
	{
        public const string TOXIC = "biome_toxic";
        public const string RADIATED = "biome_radiated";
        public const string BARREN = "biome_barren";
        public const string DESERT = "biome_desert";
        public const string TUNDRA = "biome_tundra";
        public const string ARID = "biome_arid";
        public const string SWAMP = "biome_swamp";
        public const string OCEAN = "biome_ocean";
        public const string TERRAN = "biome_terran";
        public const string GAIA = "biome_gaia";
        public const string ASTEROID_FIELD = "biome_asteroid_field";
        public const string GAS_GIANT = "biome_gas_giant";
        public const string VOLCANIC = "biome_volcanic";
        public const string INFERNO = "biome_inferno";
        public const string TROPICAL = "biome_tropical";
        public const string CAVERNOUS = "biome_cavernous";
        public const string GRASSLAND = "biome_grassland";
        public const string RELIC = "biome_relics";

		public string 	name;
		public string 	classType;
		public bool		isColonizable;
        public string   cinematic;
		public float 	biomeSoilFactor;
        public float    viableFarmingFactor = 1f;
        public float    viableIndustryFactor = 1f;
        public uint     color;
		private string[]	surfaceMaterial;
		private string[]	systemSurfMaterial;
		private string[]	haloMaterial;
        public int pollutionAbsorption;
        public string icon;
        public string banner;
        public bool jumpToGaia;
        public bool isUberBiome;
        public PlanetBiomeType innerOrbitTerraformBiome;
        public PlanetBiomeType outerOrbitTerraformBiome;
        public PlanetBiomeType innerOrbitDowngradeBiome;
        public PlanetBiomeType outerOrbitDowngradeBiome;
        public string forceSize;
        public bool multipleStructures = true;

        /// <summary>
        /// Returns the surface material name at index, or an empty string when the array was never
        /// loaded or the index is out of range. For example, with two entries, index 2 or -1 yields
        /// empty instead of throwing. The system and halo getters below follow the same rule.
        /// </summary>
        public string GetPlanetSurfaceMaterialResourceName(int index = 0)
		{
            if (surfaceMaterial == null || index < 0 || index >= surfaceMaterial.Length)
				return string.Empty;

			return surfaceMaterial[index];
		}
		
		public string GetSystemSurfaceMaterialResourceName(int index = 0)
		{
            if (systemSurfMaterial == null || index < 0 || index >= systemSurfMaterial.Length)
				return string.Empty;

			return systemSurfMaterial[index];
		}

		public string GetHaloMaterialResourceName(int index = 0)
		{
            if (haloMaterial == null || index < 0 || index >= haloMaterial.Length)
				return string.Empty;
			
			return haloMaterial[index];
		}

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            // Every key is cast to Scalar, so a non-scalar key node throws here. "color" is parsed
            // from hex text into a packed uint, and every other key falls through to the base
            // class.
            switch (((Scalar)entry.Key).Text)
            {
                case "color":
                    color = Utils.HexaToUint(((Scalar)entry.Value).Text);
                    break;
                default:
                    base.DeSerializeMappingEntry(entry);
                    break;
            }
        }
    }
}
