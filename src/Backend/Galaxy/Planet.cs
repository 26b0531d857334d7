/*
 * Models one planet in a star system: its generated traits (biome, size, mineral richness,
 * resources, moons), its production grid, its colony, its pollution and terraforming, and the game
 * actions aimed at it. The static Populate methods each seed their own GameRandom and fill in
 * missing traits in a fixed order, then build the production grid. Biome, size and richness
 * changes flow through ChangeBiome and the Size and MineralRichness setters, which keep the
 * gravity level and the production grid in step with the colony. Each turn, OnTurn absorbs
 * pollution and then runs EvaluatePollutionOverrun, which drives a timed degradation event that
 * can downgrade the biome. Colonize and destroy actions arrive through RunAction.
 */
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Notifications;
using Backend.Settlements;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backend.Galaxy
{
	[GameData]
	public class Planet : CelestialBody, IChecksum
	{
		/// <summary>
		/// Number of satellite slots each planet gets; the constructor fills this many null entries
		/// so AddSatellite can assign by index.
		/// </summary>
		public const int ORBITS_PER_PLANET = 2;
		/// <summary>
		/// Static, so it is built once on the first GetChecksumObject call and then shared by every
		/// Planet.
		/// </summary>
		private static CheckSum checksum = null;
		public string previousBiome = string.Empty;
		public Star homeStar = null;
		public int orbitIndex = 0;
		public float orbitDistance = 0;
		public float angle = 0.0f;
		public List<Satellite> satellites = new List<Satellite>();
		public int planetIndex = 0;
		/// <summary>
		/// Stays -1 until the first scanner explores the planet; after that it holds the scanning
		/// owner's ID and is not overwritten.
		/// </summary>
		public int discoveredBy = -1;
		public PlanetBiomeType biome = null;
		public PlanetSizeType size = null;
		public PlanetMineralRichnessType mineralRichness = null;
		/// <summary>
		/// Maps each resource type to its quantity. Artifacts and homeworld resources are added
		/// with quantity 1, and generated deposits get a rolled quantity.
		/// </summary>
		public Dictionary<PlanetaryResourceType, int> planetaryResources = new Dictionary<PlanetaryResourceType, int>();
		public bool hasArtifact_DEPRECATED = false;
		public bool hasGold_DEPRECATED = false;
		public bool hasGems_DEPRECATED = false;
		public ProductionGrid productionGrid = null;
		public string customName = string.Empty;
		public int terraformsPerformed = 0;
		/// <summary>
		/// Static tunables shared by all planets, overwritten by DeSerializeGlobalMapping when the
		/// global YAML mapping is loaded.
		/// </summary>
		public static int TURNS_TO_DEGRADE_BY_POLLUTION = 8;
		public static int GAS_GIANT_COMPRESSION_LARGE_CHANCE = 65;
		/// <summary>
		/// Localization keys indexed by planetIndex; with twelve entries, a planetIndex outside
		/// 0..11 makes Name and GetNameSuffixKey throw IndexOutOfRangeException.
		/// </summary>
		public static string[] planetSuffixes = new string[]
		{
			"PLANET_NAME_ORBIT_1",
			"PLANET_NAME_ORBIT_2",
			"PLANET_NAME_ORBIT_3",
			"PLANET_NAME_ORBIT_4",
			"PLANET_NAME_ORBIT_5",
			"PLANET_NAME_ORBIT_6",
			"PLANET_NAME_ORBIT_7",
			"PLANET_NAME_ORBIT_8",
			"PLANET_NAME_ORBIT_9",
			"PLANET_NAME_ORBIT_10",
			"PLANET_NAME_ORBIT_11",
			"PLANET_NAME_ORBIT_12"
		};

		/// <summary>
		/// Only written through ChangePollution (and reset in DestroyPlanet), which clamps it at
		/// zero and refreshes the grid and colony.
		/// </summary>
		private int pollution = 0;
		public GravityTable.GravityLevels gravityLevel;
		public BitField DetectionStatus;

		/// <summary>
		/// Turn on which the pollution degradation event started; -1 means no event is running.
		/// </summary>
		private int degradationEventStart = -1;

		public Planet()
		{
		}

		public Planet(Star homeStar, int orbitIndex, float orbitDistance, Universe localUniverse) : base(localUniverse)
		{
			this.homeStar = homeStar;
			this.orbitIndex = orbitIndex;
			this.orbitDistance = orbitDistance;
			// Pre-sizes the satellite list with empty slots so orbit indexes can be assigned
			// directly and HasMoon can skip nulls.
			for (int i = 0; i < ORBITS_PER_PLANET; i++)
			{
				this.satellites.Add(null);
			}
		}


		CheckSum IChecksum.GetChecksumObject()
		{
			// Built lazily from the fields and CS_ methods listed below; the CS_ methods turn
			// object-valued traits into ints.
			if (checksum == null)
			{
				checksum = new CheckSum();
				checksum.AddField(this, "orbitIndex");
				checksum.AddField(this, "orbitDistance");
				checksum.AddField(this, "terraformsPerformed");
				checksum.AddMethod(this, "CS_HasArtifact");
				checksum.AddMethod(this, "CS_Biome");
				checksum.AddMethod(this, "CS_Size");
				checksum.AddMethod(this, "CS_MineralRichness");
				checksum.AddMethod(this, "CS_Gold");
				checksum.AddMethod(this, "CS_Gems");
			}
			return checksum;
		}

		public override string Name
		{
			get
			{
				// A non-empty custom name always wins over the generated orbit-based name.
				if (customName != string.Empty)
				{
					return customName; 
				}

				// The suffix key is formatted with the star's name, so renaming the star changes
				// the generated planet name too.
				return Localization.Format(planetSuffixes[planetIndex], homeStar.Name);
			}
		}

		public string GetNameKey()
		{
			return homeStar.GetNameKey();
		}

		public string GetNameSuffixKey()
		{
			return planetSuffixes[planetIndex];
		}

		public Colony Colony
		{
			get
			{
				// Null when there is no settlement or when the settlement is not a Colony, for
				// example a NodeDevelopment.
				return Settlement as Backend.Settlements.Colony;
			}
		}

		public PlanetBiomeType Biome
		{
			get
			{
				return this.biome;
			}
		}

		public PlanetSizeType Size
		{
			get
			{
				return this.size;
			}

			// Writing through the property recomputes the gravity level. Writing the size field
			// directly skips that step.
			set
			{
				this.size = value;
				this.SetGravityLevel();
			}
		}

		public PlanetMineralRichnessType MineralRichness
		{
			get { return this.mineralRichness; }
			set
			{
				this.mineralRichness = value;
				this.SetGravityLevel();
			}
		}

		public string PreviousBiome
		{
			get
			{
				return this.previousBiome;
			}
		}

		public int Pollution
		{
			get
			{
				return this.pollution;
			}
		}

		/// <summary>
		/// Matches on the resource key string rather than on the instance, so any
		/// PlanetaryResourceType with this key counts.
		/// </summary>
		public bool HasArtifact
		{
			get
			{
				return this.planetaryResources.Keys.Any(r => r.key == "planetary_resource_artifact");
			}
		}

		public bool HasGold
		{
			get
			{
				return this.planetaryResources.Keys.Any(r => r.key == "planetary_resource_gold");
			}
		}

		public bool HasGems
		{
			get
			{
				return this.planetaryResources.Keys.Any(r => r.key == "planetary_resource_gem");
			}
		}

		public bool HasColony()
		{
			return this.Colony != null;
		}

		public Colony GetColony(Civilization civ)
		{
			// Ownership is compared by civilization ID, not by reference.
			return this.Colony != null && this.Colony.Owner.ID == civ.ID ? this.Colony : null;
		}

		public bool HasColony(Civilization civ)
		{
			return this.GetColony(civ) != null;
		}

		public Dictionary<PlanetaryResourceType, int> TradeableResources
		{
			get
			{
				// Returns a new filtered dictionary, so changing it does not change the planet's
				// resources.
				return this.planetaryResources.Where(r => r.Key.isTradeable).ToDictionary(x => x.Key, x => x.Value);
			}
		}

		internal override void PostInit()
		{
			// Runs its corrections before the base PostInit.
			FixVersionCompatibility();
			base.PostInit();
		}

		/// <summary>
		/// Fills in any traits that are still null from a seeded GameRandom, then builds the
		/// production grid. The same seed gives the same planet only while the order of random
		/// draws below stays as it is. The biome must already be set, or a biome chance set must be
		/// given, because the following checks read biome.key.
		/// </summary>
		public static void PopulatePlanet(int RNGSeed, Planet planet, BiomeChances biomeChanceSet)
		{
			// Get a new game random for this planet
			GameRandom rng = new GameRandom(RNGSeed);

			// Create the biome
			if (planet.biome == null && biomeChanceSet != null)
			{
				planet.biome = SerializedData<PlanetBiomeType>.Get(biomeChanceSet.GetRandomInhabitableBiome(rng.Next(), planet.homeStar.starType.key));
			}

			// Asteroid fields and gas giants get a fixed size and abundant richness. Size is
			// written to the field first, so the MineralRichness setter computes gravity with both
			// values present.
			if (planet.IsAsteroidField())
			{
				planet.size = SerializedData<PlanetSizeType>.Get("planetsize_large");
				planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get("planetmineralrichness_abundant");
			}
			else if (planet.biome.key == "biome_gas_giant")
			{
				planet.size = SerializedData<PlanetSizeType>.Get("planetsize_gasgiant");
				planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get("planetmineralrichness_abundant");
			}
			else
			{
				// An empty forceSize string means the biome does not force a size.
				if(planet.biome.forceSize != "")
				{
					planet.size = SerializedData<PlanetSizeType>.Get(planet.biome.forceSize);
				}

				if(planet.size == null)
				{
					string planetSizeChancesKey = string.Empty;
					// Size chance tables are keyed by 1-based orbit, so orbitIndex 0 reads
					// "orbit_1".
					planetSizeChancesKey = StringEnrichment.Format("orbit_{0}", planet.orbitIndex + 1);
					planet.size = SerializedData<PlanetSizeType>.Get(SerializedData<PlanetSizeChances>.Get(planetSizeChancesKey).GetRandomPlanetSize(rng));
				}

				// Create the mineral richness
				if (planet.MineralRichness == null)
				{
					planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get(planet.homeStar.starType.GetRandomPlanetRichness(rng));
				}
			}

			if (!planet.IsAsteroidField())
			{
				// Generate planet satellite system
				SolarSystemGenerator.GenerateSatelliteSystem(rng.Next(), planet);
			}

			// Only rolls a deposit when the planet has no resources yet. The quantity is drawn
			// before the deposit is validated, so that draw is used up even when nothing is added.
			if (planet.planetaryResources.Count == 0)
			{
				TradeableResourceDeposit deposit = SerializedData<TradeableResourceChances>.Get("tradeable_resource_config").GetRandomTradeableResource(rng, planet.Biome.key);
				int quantity = rng.Next(deposit.min, deposit.max);

				if (deposit.tradeableResourceType != null &&
					SerializedData<PlanetaryResourceType>.Has(deposit.tradeableResourceType) &&
					!planet.planetaryResources.Any(r => r.Key.key == deposit.tradeableResourceType))
				{
					planet.planetaryResources.Add(SerializedData<PlanetaryResourceType>.Get(deposit.tradeableResourceType), quantity);
				}
			}
			planet.GenerateProductionGrid(true);
		}

		/// <summary>
		/// Shapes a civilization's home planet. Races flagged isAvailable take fixed values from
		/// their racial perks; other races roll biome, size and richness from their homeworld
		/// chance tables and lose any artifact or gold.
		/// </summary>
		public static void PopulateHomeworld(int RNGSeed, Planet planet, Civilization nativeCiv)
		{
			// Get a new game random for this planet
			var rng = new GameRandom(RNGSeed);

			if (nativeCiv.race.isAvailable)
			{
				if(planet.Size == null)
				{
					// Size is only taken from the perk when the planet has none yet; the setter
					// keeps gravity current.
					planet.Size = nativeCiv.GetRacialPerkValue("perk_homeworld_size") as PlanetSizeType;
				}
				planet.biome = nativeCiv.GetRacialBiome();
				planet.MineralRichness = nativeCiv.GetRacialPerkValue("perk_homeworld_richness") as PlanetMineralRichnessType;

				// The artifact perk value is unboxed as a bool; the resource is then added or
				// removed so the planet matches the perk.
				bool hasArtifact = (bool)nativeCiv.GetRacialPerkValue("perk_homeworld_artifact");
				if (hasArtifact && !planet.HasArtifact)
				{
					PlanetaryResourceType artifactRes = SerializedData<PlanetaryResourceType>.Get("planetary_resource_artifact");
					if (artifactRes != null && !planet.planetaryResources.ContainsKey(artifactRes))
					{
						planet.planetaryResources.Add(artifactRes, 1);
					}
				}

				if (!hasArtifact && planet.HasArtifact)
				{
					planet.planetaryResources.Remove(SerializedData<PlanetaryResourceType>.Get("planetary_resource_artifact"));
				}

				PlanetaryResourceType planetaryResource;
				if (planet.planetaryResources.Count == 0)
				{
					// An empty key means the race has no homeworld resource; an unknown key is
					// skipped as well.
					string resourceKey = nativeCiv.GetRacialPerkValue("perk_homeworld_resource") as string;
					if (resourceKey == "")
					{
						// No resource to spawn -- skip this step
					}
					else 
					{
						planetaryResource = SerializedData<PlanetaryResourceType>.Get(resourceKey);
						if (planetaryResource == null)
						{
							// No valid resource found -- skip this step
						}
						else
						{
							planet.planetaryResources.Add(planetaryResource, 1);
						}
					}
				}

				// Runs after the MineralRichness setter has computed gravity, so a named tolerance
				// overrides that value. "All" or a name outside GravityLevels keeps the computed
				// gravity.
				string strGravityTolerance = nativeCiv.GetRacialPerkValue("perk_gravity_tolerance") as string;
				if (strGravityTolerance != "All" && Enum.IsDefined(typeof(GravityTable.GravityLevels), strGravityTolerance))
				{
					planet.gravityLevel = (GravityTable.GravityLevels)Enum.Parse(typeof(GravityTable.GravityLevels), strGravityTolerance);
				}

			}
			else
			{
				// Get the biome of the homeworld
				if (nativeCiv.race.HomeworldBiomeChances != null && nativeCiv.race.HomeworldBiomeChances.items.Count > 0)
				{
					planet.biome = SerializedData<PlanetBiomeType>.Get(nativeCiv.race.HomeworldBiomeChances.RollChance(rng));
				}

				// Create the planet size first
				// The size of the planet depends on the biome
				if (planet.IsAsteroidField())
				{
					// Default size
					planet.size = SerializedData<PlanetSizeType>.Get("planetsize_large");
					planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get("planetmineralrichness_abundant");
				}
				else if (planet.biome.key == "biome_gas_giant")
				{
					planet.size = SerializedData<PlanetSizeType>.Get("planetsize_gasgiant");
					planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get("planetmineralrichness_abundant");
				}
				else
				{
					// Otherwise get from race
					if (planet.size == null && nativeCiv.race.HomeworldSizeChances != null && nativeCiv.race.HomeworldSizeChances.items.Count > 0)
					{
						planet.size = SerializedData<PlanetSizeType>.Get(nativeCiv.race.HomeworldSizeChances.RollChance(rng));
					}

					// Create the mineral richness
					if (nativeCiv.race.HomeworldRichnessChances != null && nativeCiv.race.HomeworldRichnessChances.items.Count > 0)
					{
						planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get(nativeCiv.race.HomeworldRichnessChances.RollChance(rng));
					}

				}
				
				// Non-available races never keep an artifact or gold on their homeworld.
				if (planet.HasArtifact)
				{
					planet.planetaryResources.Remove(SerializedData<PlanetaryResourceType>.Get("planetary_resource_artifact"));
				}

				if (planet.HasGold)
				{
					planet.planetaryResources.Remove(SerializedData<PlanetaryResourceType>.Get("planetary_resource_gold"));
				}

			}

			// Generate planet satellite system
			if (nativeCiv is OrionCivilization)
			{
				// Orion civilizations get their own moon setup, even when the planet is an
				// asteroid field. Other civilizations get generated satellites only when the
				// planet is not an asteroid field.
				SolarSystemGenerator.SetOrionMoons(rng.Next(), planet);
			}
			else if (!planet.IsAsteroidField())
			{
				SolarSystemGenerator.GenerateSatelliteSystem(rng.Next(), planet);
			}

			planet.GenerateProductionGrid(true);
		}

		/// <summary>
		/// Sets up a secondary world of a race: each missing trait is rolled from the race's
		/// secondary chance table when that table has entries. Otherwise size falls back to the
		/// orbit table, biome to the galaxy-age table, and richness to the yellow star's table.
		/// </summary>
		public static void PopulateSiblingWorld(int RNGSeed, Planet planet, RaceType nativeRace, GalaxyAge galaxyAge)
		{
			// Get a new game random for this planet
			var rng = new GameRandom(RNGSeed);

			if (planet.Size == null)
			{
				// Size is written through the property here, but through the field in the fallback
				// below.
				if (nativeRace.SecondaryPlanetSizeChances != null && nativeRace.SecondaryPlanetSizeChances.items.Count > 0)
				{
					planet.Size = SerializedData<PlanetSizeType>.Get(nativeRace.SecondaryPlanetSizeChances.RollChance(rng));
				}
				else
				{
					string planetSizeChancesKey = string.Empty;
					planetSizeChancesKey = StringEnrichment.Format("orbit_{0}", planet.orbitIndex + 1);
					planet.size = SerializedData<PlanetSizeType>.Get(SerializedData<PlanetSizeChances>.Get(planetSizeChancesKey).GetRandomPlanetSize(rng));
				}
			}

			// Create the biome
			if (planet.biome == null)
			{				
				if (nativeRace.SecondaryPlanetBiomeChances != null && nativeRace.SecondaryPlanetBiomeChances.items.Count > 0)
				{
					planet.biome = SerializedData<PlanetBiomeType>.Get(nativeRace.SecondaryPlanetBiomeChances.RollChance(rng));
				}
				else
				{
					planet.biome = SerializedData<PlanetBiomeType>.Get(SerializedData<BiomeChances>.Get(galaxyAge.key).GetRandomInhabitableBiome(rng.Next(), planet.homeStar.starType.key));
				}
			}
			
			// Create the mineral richness
			if (planet.MineralRichness == null)
			{
				if (nativeRace.SecondaryPlanetRichnessChances != null && nativeRace.SecondaryPlanetRichnessChances.items.Count > 0)
				{
					planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get(nativeRace.SecondaryPlanetRichnessChances.RollChance(rng));
				}
				else
				{
					planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get(SerializedData<StarType>.Get("star_yellow").GetRandomPlanetRichness(rng));
				}
			}

			// Sibling worlds never keep an artifact or gold.
			if (planet.HasArtifact)
			{
				planet.planetaryResources.Remove(SerializedData<PlanetaryResourceType>.Get("planetary_resource_artifact"));
			}

			if (planet.HasGold)
			{
				planet.planetaryResources.Remove(SerializedData<PlanetaryResourceType>.Get("planetary_resource_gold"));
			}

			if (!planet.IsAsteroidField())
			{
				// Generate planet satellite system
				SolarSystemGenerator.GenerateSatelliteSystem(rng.Next(), planet);
			}

			// Unlike PopulatePlanet, this adds the deposit without checking for an existing key,
			// which is safe here only because the dictionary is empty.
			if (planet.planetaryResources.Count == 0)
			{
				TradeableResourceDeposit deposit = SerializedData<TradeableResourceChances>.Get("tradeable_resource_config").GetRandomTradeableResource(rng, planet.Biome.key);
				int quantity = rng.Next(deposit.min, deposit.max);

				if (deposit.tradeableResourceType != null &&
					SerializedData<PlanetaryResourceType>.Has(deposit.tradeableResourceType) )
				{
					planet.planetaryResources.Add(SerializedData<PlanetaryResourceType>.Get(deposit.tradeableResourceType), quantity);
				}
			}
			planet.GenerateProductionGrid(true);
		}

		/// <summary>
		/// Gives the planet the relic biome, a large size and abundant richness. The grid is only
		/// built if it does not exist yet, since regenerate is false.
		/// </summary>
		internal static void PopulateAntaranRelic(int p, Planet planet)
		{
			planet.biome = SerializedData<PlanetBiomeType>.Get(AntaranCivilization.RELIC_BIOME);
			planet.size = SerializedData<PlanetSizeType>.Get("planetsize_large");
			planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get("planetmineralrichness_abundant");
			planet.GenerateProductionGrid();
		}

		public bool IsAntaranRelic()
		{
			return this.Biome.key == AntaranCivilization.RELIC_BIOME;
		}

		public bool IsPollutionOverRelevanceThreshold()
		{
			Planet planet = this; // For easier copy-paste from AI
			// Relevant when food production is already degraded, or when pollution is at least 30%
			// of capacity; for example 20 out of 60 gives 0.33, which counts.
			if (!IsPollutionAffectingFood() && planet.GetPollutionPercentage() < 0.3f)
			{
				return false;
			}

			return true;
		}

		public virtual bool IsSatellite()
		{
			return false;
		}

		public bool HasMoon()
		{
			foreach (Satellite moon in this.satellites)
			{
				if (moon != null)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// After the base removal, looks at the departing fleet against the colony. If the owner
		/// has no military presence left and there is no blockade, guard status is cleared from the
		/// owner's remaining fleets. If the blockader leaves with no guarding military fleet
		/// remaining, the blockade is lifted. An owner's fleet that leaves loses its own Guard
		/// status.
		/// </summary>
		public override void RemoveOrbitingFleet(Fleet fleet)
		{
			base.RemoveOrbitingFleet(fleet);
			if (Colony != null)
			{
				if (Colony.blockader == null &&
					fleet.owner == Colony.Owner &&
					!HasMilitaryPresence(Colony.Owner))
				{
					RemoveRemainingFleetsGuard(fleet.owner);
				}

				if (Colony.blockader != null &&
					Colony.blockader.ID == fleet.owner.ID &&
					!HasGuardingFleetsLeft(fleet.owner))
				{
					fleet.ClearStatus(FleetStatus.Guard);
					Colony.RemoveBlockade();
					RemoveRemainingFleetsGuard(fleet.owner);
				}


				if (Colony.Owner.ID == fleet.owner.ID && fleet.CheckStatusAny(FleetStatus.Guard))
				{
					fleet.ClearStatus(FleetStatus.Guard);
				}
			}
		}

		/// <summary>
		/// True only when a fleet of this civilization is both guarding and carrying military
		/// ships; fleets that are only guarding do not count.
		/// </summary>
		public bool HasGuardingFleetsLeft(Civilization civilization)
		{
			List<Fleet> fleets = GetOrbitingFleets(civilization);
			foreach (Fleet fleet in fleets)
			{
				if (fleet.CheckStatusAny(FleetStatus.Guard) &&
					fleet.HasMilitaryShips())
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Turns the planet into an asteroid field, except Antaran relics, which keep their biome.
		/// Any settlement is destroyed with the attacker credited. Pollution, terraform count,
		/// previous biome and grid are reset by writing the fields directly, so ChangeBiome and
		/// ChangePollution do not run. Afterwards every civilization is made to detect the changed
		/// node again.
		/// </summary>
		public void DestroyPlanet(Civilization attackerCiv = null, Fleet attacker = null)
		{
            Planet planet = this; // Convenience for C/Ping AI code

			// We need to tally who all destroyed the planet
			List<Fleet> participants = new List<Fleet>();
			if (attacker != null)
			{
				participants.Add(attacker);
			}

			// Tally the achievement for destroying the planet if we're the attacker's civ
			if (attackerCiv != null)
			{
				attackerCiv.OnAchievementEvent(AchievementEventType.DESTROY_PLANET, 1);
			}

			// Check if we're destroying a settlement
			if (this.Settlement != null)
			{
				// The settlement is destroyed while the planet still has its old biome; the
				// asteroid conversion comes after.
				this.DestroySettlement(Settlement.LostReason.PlanetDestroyed, attackerCiv, participants);
			}

			if (!IsAntaranRelic())
			{
				this.biome = SerializedData<PlanetBiomeType>.Get("biome_asteroid_field");
			}
			universe.DispatchMessage(new MessageOnPlanetDestroyed(this, attacker));

			// Reset variables
			productionGrid = null;
			terraformsPerformed = 0;
			previousBiome = string.Empty;
			pollution = 0;

            foreach (Civilization civ in universe.Civilizations)
            {
                civ.ForceNodeDetection(this);
            }
		}

		/// <summary>
		/// Needs both size and richness. Until both are set, gravityLevel keeps whatever value it
		/// already had.
		/// </summary>
		private void SetGravityLevel()
		{
			if (this.size != null && this.mineralRichness != null)
			{
				this.gravityLevel = SerializedData<GravityTable>.Get("default_gravity").gravityFromPlanetSizeAndRichness[this.size][this.mineralRichness];
			}
		}

		public GravityTable.GravityLevels GetGravityLevel()
		{
			return this.gravityLevel;
		}

		/// <summary>
		/// The planet's radius is simply its size type's scale factor.
		/// </summary>
		public override float GetRadius()
		{
			return size.scaleFactor;
		}

		public void AddSatellite(Satellite satellite, int orbitIndex)
		{
			// orbitIndex must be within the slots made by the constructor; otherwise the List
			// indexer throws ArgumentOutOfRangeException.
			this.satellites[orbitIndex] = satellite;
		}

		public bool HasPirateColony()
		{
			if (Colony != null && Colony.Owner is PirateCivilization) return true;
			return false;
		}

		public bool HasIndependentColony()
		{
			if (Colony != null && Colony.Owner is IndependentCivilization) return true;
			return false;
		}

		public bool IsAsteroidField()
		{
			return biome.key == "biome_asteroid_field";
		}

		public bool IsGasGiant()
		{
			return biome.key == "biome_gas_giant";
		}

		/// <summary>
		/// Returns 0 for non-colonizable biomes and asteroid fields; otherwise the count of grid
		/// tiles this civilization could use.
		/// </summary>
		public float EstimateMaxPopulation(Civilization forCiv)
		{
			if (!biome.isColonizable || IsAsteroidField())
			{
				return 0;
			}

			return ProductionGrid.GetTotalAvailableTiles(this, forCiv);
		}

		/// <summary>
		/// Starts at 1 and adds each resource's desirability; for example resources with
		/// desirability 2 and 0.5 give 3.5.
		/// </summary>
		public float GetResourceRating()
		{
			float rating = 1.0f;

			for (int i = 0; i < this.planetaryResources.Count; i++)
			{
				rating += this.planetaryResources.ElementAt(i).Key.desirability;
			}

			return rating;
		}

		/// <summary>
		/// Population estimate times richness factor times soil factor, plus the resource rating
		/// when there are resources. For example, 12 tiles × 1.5 × 0.8 = 14.4, plus 1 + 2 for one
		/// resource of desirability 2, gives 17.4.
		/// </summary>
		public float GetRating(Civilization forCiv = null)
		{
			float resourceRating = 0f;
			
			if(planetaryResources.Count > 0)
			{
				// non-resource specific bonuses applied below
				resourceRating += this.GetResourceRating();
			}

			float biomeSoilFactor = this.Biome.biomeSoilFactor;
			return (this.EstimateMaxPopulation(forCiv) * this.mineralRichness.mineralProductionFactor * biomeSoilFactor) + resourceRating;
		}

		public float GetRawRating()
		{
			// Each trait missing from its rating table counts as 0, and since the three are
			// multiplied, any missing trait makes the whole rating 0.
			float biomeRating = global::AI.PlanetRating.biomeRatings.ContainsKey(biome) ? global::AI.PlanetRating.biomeRatings[biome] : 0f;
			float mineralRichnessRating = global::AI.PlanetRating.mineralRichnessRatings.ContainsKey(mineralRichness) ? global::AI.PlanetRating.mineralRichnessRatings[mineralRichness] : 0f;
			float sizeRating = global::AI.PlanetRating.sizeRatings.ContainsKey(size) ? global::AI.PlanetRating.sizeRatings[size] : 0f;

			return biomeRating * mineralRichnessRating * sizeRating;
		}

		/// <summary>
		/// Planets that cannot be colonized, and asteroid fields, get no grid. When a colony
		/// exists, the grid is always rebuilt and the regenerate flag is ignored. Without a colony,
		/// the grid is built only when it is missing or when regeneration is asked for.
		/// </summary>
		public void GenerateProductionGrid(bool regenerate = false)
		{
			if (!biome.isColonizable || IsAsteroidField())
			{
				return;
			}

			if (Colony != null)
			{
				// Manual and custom focus keep the player's citizen placement, so citizens are
				// collected from the old grid before it is replaced; the old grid must therefore
				// exist.
				if (Colony.Focus == Colony.FocusType.Manual || Colony.Focus == Colony.FocusType.Custom)
				{
					List<Citizen> researchers = productionGrid.GetCitizensFrom(ProductionSquare.SquareType.Research);
					List<Citizen> workers = productionGrid.GetCitizensFrom(ProductionSquare.SquareType.Food);
					List<Citizen> labourers = productionGrid.GetCitizensFrom(ProductionSquare.SquareType.Industry);

					productionGrid = ProductionGrid.Generate(this, Colony.Owner);


					// Reassigns in the order research, food, industry. The first assignment that
					// fails switches the colony to Balanced focus, and the remaining groups are
					// then not assigned.
					if (!productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, researchers))
					{
						Colony.SetFocus(Colony.FocusType.Balanced, true);
					}
					else if (!productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, workers))
					{
						Colony.SetFocus(Colony.FocusType.Balanced, true);
					}
					else if (!productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, labourers))
					{
						Colony.SetFocus(Colony.FocusType.Balanced, true);
					}
				}
				else
				{
					productionGrid = ProductionGrid.Generate(this, Colony.Owner);
				}

				// The colony is told about the new grid and its worker output is recomputed on
				// both focus paths.
				Colony.OnProductionGridRegenerated();
				Colony.UpdateWorkersProduction(true);
			}
			else if (productionGrid == null || regenerate)
			{
				productionGrid = ProductionGrid.Generate(this, null);
			}
		}
		public void RefreshSatelliteOrbit(int rngSeed)
		{
			GameRandom rng = new GameRandom(rngSeed);
			// Draws one seed per occupied slot in slot order, so the empty slots do not use up any
			// draws.
			foreach (Satellite currentSatellite in this.satellites)
			{
				if (currentSatellite != null)
				{
					currentSatellite.RecalculateOrbitAndPosition(rng.Next());
				}
			}
		}

		public override string ToStringShort()
		{
			if (Settlement != null && Settlement.Owner != null)
			{
				return Name + " [" + Settlement.Owner + "]";
			}
			return Name;
		}

		public override string ToString()
		{
			// Richness can be null here and is replaced by fallback text; biome and size must be
			// set.
			return StringEnrichment.Format("{0} ({1}, {2}, {3})",
				Name,
				Localization.Get().GetText(biome.name),
				Localization.Get().GetText(size.name),
				this.mineralRichness != null ? Localization.Get().GetText(this.mineralRichness.name) : "No Richness"
			);
		}

		/// <summary>
		/// Fails with a logged error if a colony already exists. The grid is regenerated after
		/// BuildSettlement, so GenerateProductionGrid can take its colony path for the new owner.
		/// </summary>
		public bool CreateColony(Civilization civ, int populationSize = 1, bool shouldTrackBiome = true)
		{
			if (Colony != null)
			{
				Debug.LogError("This planet " + this.Name + " already has a colony! Problem here.");
				return false;
			}

			Colony colony = new Colony(this, civ, populationSize);
			this.BuildSettlement(colony);
			this.GenerateProductionGrid(true);

			this.ReportChange();

			// Notification
			civ.AppendNotification(new NotificationColonyIsIdle(colony));

			// Track Colony Biomes
			if (civ is MajorCivilization && shouldTrackBiome)
			{
				(civ as MajorCivilization).TrackColonyBiome(this);
			}

			return true;
		}

		/// <summary>
		/// Rejects biomes that cannot be colonized, existing colonies and settlements owned by
		/// others; a settlement of this civilization is allowed. Only AI-controlled civilizations
		/// are also blocked by a star claimed by another live major civilization.
		/// </summary>
		public virtual bool IsColonizable(Civilization civ)
		{
			// We cannot colonize a planet that does not support it
			if(!IsSuitableForColony())
			{
				return false;
			}

			// We cannot colonize a planet if its already colonized or is claimed by an empire
			if (this.Colony != null || (this.Settlement != null && this.Settlement.Owner != civ))
			{
				return false;
			}

			// We cannot colonize a planet if its claimed by a different major civ
			if(civ.IsAIControlled() &&
			   HasClaimedBy(civ.universe.LiveMajorCivs.Where(m => m.ID != civ.ID).ToList()))
			{
				return false;
			}

			return true;
		}

		public bool IsSuitableForColony()
		{
			return this.biome.isColonizable;
		}

		public bool IsSuitableForPirateBase()
		{
			Planet planet = this;
			// We cannot coloniz or build bases in a planet that's already colonized
			if (planet.Colony != null || planet.Settlement != null)
			{
				return false;
			}
			else if (planet.biome.isColonizable || planet.biome.key == "biome_asteroid_field")
			{
				return true;
			}

			return false;
		}

		public int GetPollutionAbsorption()
		{
			// Absorption is rounded down; for example 5 × 1.5 = 7.5 gives 7 per turn.
			return (int)Math.Floor(this.biome.pollutionAbsorption * this.size.pollutionAbsorptionFactor);
		}

		internal override void OnTurn()
		{
			base.OnTurn();
			// Absorption is applied before the overrun check. For example, pollution 70 with
			// absorption 7 drops to 63, which is still above a capacity of 60, so the event keeps
			// running.
			this.StorePollution(-this.GetPollutionAbsorption());

			if (this.Colony != null)
			{
				if (IsPollutionAffectingFood())
				{
					this.Colony.OnPlanetAffectedByPollution();
				}
				// The colony's own OnTurn is only called from here while it is in revolt.
				if (Colony.IsInRevolt)
				{
					Colony.OnTurn();
				}
				Colony.EndTurnNotification();
			}
			this.EvaluatePollutionOverrun();
		}

		private bool IsPollutionAffectingFood()
		{
			return productionGrid != null && productionGrid.IsFoodProductionDegraded();
		}

		protected override void OnNodeExplored(IPositionScanner scanner)
		{
			base.OnNodeExplored(scanner);
			// Only the first scanner with an owner is recorded as the discoverer.
			if (this.discoveredBy == -1 && scanner != null)
			{
				this.discoveredBy = scanner.GetOwner().ID;
			}

			if (scanner != null && scanner is Fleet)
			{
				(scanner as Fleet).OnPlanetExplored(this);
			}
		}

		/// <summary>
		/// Logs a warning and does nothing when no next biome exists. Otherwise it counts the
		/// terraform, removes one capacity's worth of pollution (clamped at zero, so 30 against a
		/// capacity of 50 becomes 0), and then switches biome.
		/// </summary>
		public void Terraform()
		{
			PlanetBiomeType nextBiome = this.GetNextAvailableTerraformBiome();
			if (nextBiome == null)
			{
				Debug.LogWarning("You should not be terraforming this planet! " + this.biome);
				return;
			}

			this.terraformsPerformed++;
			this.ChangePollution(this.Pollution - this.size.pollutionCapacity);
			this.ChangeBiome(nextBiome);
		}

		/// <summary>
		/// Clamps at zero, then rebuilds degraded food squares and refreshes structure
		/// compatibility, so every pollution change reaches the grid and the colony.
		/// </summary>
		public void ChangePollution(int newPollutionValue)
		{
			this.pollution = newPollutionValue;
			if (this.pollution < 0)
			{
				this.pollution = 0;
			}
			if (productionGrid != null)
			{
				productionGrid.RebuildDegradedFoodSquares(this, Colony != null ? Colony.Owner : null);
			}
			if (this.Colony != null)
			{
				this.Colony.RefreshStructureCompatibilities(false, true);
			}
		}

		public float GetPollutionPercentage()
		{
			// The cast to float comes before the division, so it is not integer division. The
			// result is capped at 1; for example 45/60 gives 0.75 and 90/60 gives 1.0.
			return Mathf.Min((float) this.Pollution / this.Size.pollutionCapacity, 1.0f);
		}

		/// <summary>
		/// Terran always becomes Gaia. Otherwise orbits below half of Star.ORBITS_PER_STAR use the
		/// inner target, orbits above it use the outer target, and the exact middle picks one with
		/// a GameRandom seeded by the current turn. A null result means terraforming is not
		/// available.
		/// </summary>
		public PlanetBiomeType GetNextAvailableTerraformBiome()
		{
			if (this.biome.key == "biome_terran")
			{
				return SerializedData<PlanetBiomeType>.Get("biome_gaia");
			}
			else if (this.orbitIndex < Star.ORBITS_PER_STAR / 2)
			{
				return this.biome.innerOrbitTerraformBiome;
			}
			else if (this.orbitIndex > Star.ORBITS_PER_STAR / 2)
			{
				return this.biome.outerOrbitTerraformBiome;
			}
			return new GameRandom(universe.turn).NextDouble() >= 0.5 ? this.biome.outerOrbitTerraformBiome : this.biome.innerOrbitTerraformBiome;
		}

		/// <summary>
		/// Uses the same inner, middle and outer orbit rule as terraforming. If the chosen
		/// downgrade is null, it logs an error and returns the biome unchanged.
		/// </summary>
		private PlanetBiomeType GetDowngradedBiome(PlanetBiomeType biome)
		{
			PlanetBiomeType downgradedBiome = null;
			if (this.orbitIndex < Star.ORBITS_PER_STAR / 2)
			{
				downgradedBiome = biome.innerOrbitDowngradeBiome;
			}
			else if (this.orbitIndex > Star.ORBITS_PER_STAR / 2)
			{
				downgradedBiome = biome.outerOrbitDowngradeBiome;
			}
			else
			{
				downgradedBiome = new GameRandom(universe.turn).NextDouble() >= 0.5 ? biome.outerOrbitDowngradeBiome : biome.innerOrbitDowngradeBiome;
			}

			if (downgradedBiome != null)
			{
				return downgradedBiome;
			}

			Debug.LogError("Planet.GetDowngradedBiome(): Biome Type " + biome + " does not have a downgraded biome set! Returning same biome.");
			return biome;
		}

		public void StorePollution(int producedPollution)
		{
			// Negative values absorb pollution; the total never goes below zero.
			this.ChangePollution(Math.Max(this.Pollution + producedPollution, 0));
		}

		public void EvaluatePollutionOverrun()
		{
			bool hasToxicsProcessor = true;

			if (this.Colony != null)
			{
				hasToxicsProcessor = !this.Colony.HasStructure("structure_toxics_processor");
			}

			// Toxic, gas giant and asteroid field biomes never start a degradation event, however
			// high their pollution.
			if (this.Pollution > this.size.pollutionCapacity && this.biome.key != "biome_toxic" && this.biome.key != "biome_gas_giant" && this.biome.key != "biome_asteroid_field")
			{
				if (!this.IsRunningInminentDegradationEvent())
				{
					this.StartInminentDegradationEvent();
				}

				InminentDegradationEventUpdate();
			}
			else
			{
				if (this.IsRunningInminentDegradationEvent())
				{
					this.StopInminentDegradationEvent();
				}
			}

			// Applies the current value again so the grid's degraded food squares and the colony's
			// structures reflect this turn's state.
			this.ChangePollution(this.Pollution);
		}

		public bool IsRunningInminentDegradationEvent()
		{
			// Only a start turn above zero counts as a running event; -1 marks no event.
			return degradationEventStart > 0;
		}

		public void StartInminentDegradationEvent()
		{
			degradationEventStart = universe.turn;
		}

		public void StopInminentDegradationEvent()
		{
			degradationEventStart = -1;
		}

		private void InminentDegradationEventUpdate()
		{
			// With 8 turns and a start on turn 10, this completes on turn 18 (18 > 10 + 8 - 1).
			// Turns 10 to 17 send an imminent-pollution notification to the colony owner.
			if (universe.turn > degradationEventStart + TURNS_TO_DEGRADE_BY_POLLUTION - 1)
			{
				OnInminentDegradationCompleted();
			}
			else
			{
				if (Colony != null)
				{
					Colony.Owner.AppendNotification(new NotificationPollutionInminent(Colony));
				}
			}
		}

		public int DegradationEventTurnsRemaining
		{
			get
			{
				// With 8 turns and a start on turn 10, this reads 9 on turn 10 and 2 on turn 17.
				return TURNS_TO_DEGRADE_BY_POLLUTION - (universe.turn - degradationEventStart) + 1;
			}
		}

		public int DegradationEventTurnsElapsed
		{
			get
			{
				return universe.turn - degradationEventStart;
			}
		}

		private void OnInminentDegradationCompleted()
		{
			PlanetBiomeType downgradedBiome = GetDowngradedBiome(this.biome);

			// The value is true when there is no colony, or when the colony lacks the
			// structure_toxics_processor structure.
			bool hasToxicsProcessor = this.Colony == null || !this.Colony.HasStructure("structure_toxics_processor");

			// When the downgrade would make the planet toxic and the colony has the structure,
			// this returns before StopInminentDegradationEvent, so the event stays running and is
			// retried on later turns.
			if (downgradedBiome.key == "biome_toxic" && !hasToxicsProcessor)
			{
				return;
			}

			// Degrading removes one capacity's worth of pollution and undoes one terraform, never
			// going below zero.
			this.ChangePollution(this.Pollution - this.size.pollutionCapacity);
			this.terraformsPerformed = Math.Max(this.terraformsPerformed - 1, 0);

			NotificationBiomeDegraded notificationToAdd = null;
			int populationBefore = 0;

			if (Colony != null)
			{
				notificationToAdd = new NotificationBiomeDegraded(Colony, downgradedBiome);
				// Population is read before ChangeBiome so the loss can be measured; for example 8
				// before and 6 after reports 2 lost.
				populationBefore = Colony.Population;
			}

			this.ChangeBiome(downgradedBiome);

			if (Colony != null)
			{
				Colony.SetFocus(Colony.FocusType.Balanced, true);
				notificationToAdd.populationLost = (int)Mathf.Max(populationBefore - Colony.Population, 0.0f);
				Colony.Owner.AppendNotification(notificationToAdd);
			}
			StopInminentDegradationEvent();
		}


		public void OnMineralRichnessChanged(PlanetMineralRichnessType newMineralRichnessType)
		{
			// The setter recomputes gravity before the grid is rebuilt.
			this.MineralRichness = newMineralRichnessType;
			if (Colony != null)
			{
				Colony.OnPlanetBiomeChanged(); // This will RegenerateProductionGrid for us and update the mineral richness
			}
			else
			{
				GenerateProductionGrid(true);
			}
		}

		/// <summary>
		/// Returns the first non-deleted fleet of this civilization in orbit, or null when there is
		/// none.
		/// </summary>
		public Fleet HasAnyFleet(Civilization belongingTo)
		{
			if (this.OrbitingFleetsCount == 0)
			{
				return null;
			}
			foreach (Fleet fleet in this.OrbitingFleets)
			{
				if (fleet.owner.ID == belongingTo.ID && !fleet.IsDeleted())
				{
					return fleet;
				}
			}
			return null;
		}

		public bool HasAnyHostileMilitaryFleet(Civilization toCiv)
		{
			List<Fleet> fleets = GetLocalFleets(toCiv);

			foreach (Fleet fleet in fleets)
			{
				if (fleet.owner.IsHostileTo(toCiv) && fleet.HasMilitaryShips())
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Only checks that the given civilization's fleet is present and hostile to toCiv;
		/// military ships are not required.
		/// </summary>
		public bool HasHostileFleetOf(Civilization hostile, Civilization toCiv)
		{
			List<Fleet> fleets = GetLocalFleets(toCiv);
			foreach (Fleet fleet in fleets)
			{
				if (fleet.owner.ID == hostile.ID && fleet.owner.IsHostileTo(toCiv))
				{
					return true;
				}
			}
			return false;
		}

		public bool HasHostileColonyTo(Civilization civ)
		{
			return (Colony != null && Colony.Owner != null && Colony.Owner.IsAlive && civ.IsHostileTo(Colony.Owner));
		}

		public bool HasClaimedBy(MajorCivilization civ)
		{
			bool ret = false;
			if (this.GetStar() != null)
			{
				Star star = GetStar();
				ret = star.ClaimedBy(civ);
			}
			return ret;
		}

		public bool HasClaimedBy(List<MajorCivilization> civs)
		{
			bool ret = false;
			if (this.GetStar() != null)
			{
				Star star = GetStar();
				// Checks each civilization's claimedStars list directly, whereas the
				// single-civilization overload asks the star.
				ret = civs.Any(m => m.claimedStars.Contains(star));
			}
			return ret;
		}

		public override void DestroySettlement(Settlement.LostReason reason, Civilization remover = null, List<Fleet> involvedFleets = null)
		{
			if (this.Settlement == null)
			{
				Debug.LogError("There is no settlement to destroy at " + this.Name);
				return;
			}

			// Population is killed before the base removes the settlement, so the kill is
			// attributed to the reason, remover and fleets given.
			if (this.Settlement is Backend.Settlements.Colony)
			{
				((Backend.Settlements.Colony)this.Settlement).KillAllPopulation(reason, remover, involvedFleets);
			}

			base.DestroySettlement(reason, remover, involvedFleets);

			// Without a settlement, a pending degradation event is cancelled.
			if (this.IsRunningInminentDegradationEvent())
			{
				this.StopInminentDegradationEvent();
			}
		}

		private void FixVersionCompatibility()
		{
			Planet planet = this;
			// A planet with gas giant size but a different biome is corrected to huge size. For a
			// colony, the grid is rebuilt for the owner. ChangeBiome is called with the same biome
			// so the biome-changed message and the colony or grid refresh run.
			if (planet.size.key == "planetsize_gasgiant" && planet.biome.key != "biome_gas_giant")
			{
				Client.UCPLog("Planet::FixVersionCompatibility::Correcting planet::"+Name);
				planet.size = SerializedData<PlanetSizeType>.Get("planetsize_huge");
				if(planet.Colony != null)
				{
					planet.productionGrid = ProductionGrid.Generate(planet, Colony.Owner);
				}
				planet.ChangeBiome(planet.biome);
			}
		}

		public override bool CanBeBlocked()
		{
			// Blockable only when empty, or when it holds a NodeDevelopment whose construction is
			// not finished.
			return this.Settlement == null || (this.Settlement is NodeDevelopment && (this.Settlement as NodeDevelopment).IsConstructionNotFinished());
		}

		public void ChangeBiome(PlanetBiomeType newBiome, bool savePreviousBiome = false)
		{
			if (newBiome == null)
			{
				Debug.LogError("Trying to change planet to a null Biome.");
				return;
			}
			// The previous biome is recorded only on request; otherwise it is cleared.
			this.previousBiome = savePreviousBiome ? this.Biome.key : string.Empty;
			// Read before the biome is overwritten, so listeners can tell that the planet left the
			// asteroid field state.
			bool fromAsteroid = this.Biome.key == "biome_asteroid_field";
			this.biome = newBiome;
			universe.DispatchMessage(new MessageOnPlanetBiomeChanged(this, fromAsteroid));

			if (Colony != null)
			{
				Colony.OnPlanetBiomeChanged();
			}
			else
			{
				GenerateProductionGrid(true);
			}
		}

		public override void RunAction(GameAction a)
		{
			switch (a.actionType)
			{
				case ActionType.Colonize:
				{
					RunActionColonize(a as ActionColonize);
					break;
				}
				case ActionType.FleetDestroyPlanet:
				{
					RunActionFleetDestroyPlanet(a as DestroyPlanet);
					break;
				}
				default: base.RunAction(a);
				break;
			}
		}

		/// <summary>
		/// Handles a stellar converter strike. Against a live major civilization's colony that is
		/// not in revolt and not already hostile, a truce aborts the action. Otherwise, on the
		/// server, a major attacker declares war automatically, and the strike goes on whether or
		/// not the declaration succeeds. Diplomacy, message and achievements follow, and the planet
		/// is destroyed last.
		/// </summary>
		private void RunActionFleetDestroyPlanet(DestroyPlanet action)
		{
			var fleet = universe.GetObject(action.fleetID) as Fleet;
			if (fleet == null) if (universe.ReportWarning("InvalidActionParameter: fleetID doesn't exist in server.")) return;
			fleet.ChangeStatus(FleetStatus.AlreadyMoved | FleetStatus.AlreadyInvaded | FleetStatus.AlreadyBombed, FleetStatus.Sleep | FleetStatus.Skipping);
			Civilization fleetCiv = fleet.owner;
			Colony otherColony = this.Settlement as Colony;
			Civilization colonyCiv = otherColony != null ? otherColony.Owner : null;
			if (otherColony != null && !otherColony.IsInRevolt && fleetCiv != colonyCiv && colonyCiv is MajorCivilization && colonyCiv.IsAlive)
			{
				if (!fleetCiv.IsHostileTo(colonyCiv))
				{
					if (fleetCiv.HasRelationshipWith(colonyCiv) && fleetCiv.GetRelationshipWith(colonyCiv).HasTruce())
					{
						Client.LogError("DESTROY PLANET ACTION IS INVALID DUE TO DIPLOMATIC STATE!");
						return;
					}

					if (universe.IsServer && fleetCiv.IsMajorCivilization())
					{
						if (fleetCiv.diplomacy.SendWarDeclaration(colonyCiv, new WarDeclarationInformation(Relationship.WarDeclarationType.INVALID, true)))
						{
							Client.Log("Trying to destroy a planet with a colony that is not my enemy. Automatically Declare War.");
						}
						else
						{
							Client.LogError("DestroyPlanet is invalid: " + fleetCiv.Name + " can't declare war to "+colonyCiv.Name);
						}
					}
				}
			}

			// The diplomatic penalty applies to any colony owner other than the attacker, as long
			// as the attacker is a major civilization.
			if (colonyCiv != null && colonyCiv.ID != fleetCiv.ID)
			{
				if(fleetCiv.IsMajorCivilization())
				{
					fleetCiv.diplomacy.UseStellarConverterOn(colonyCiv);
				}
			}
			
			universe.DispatchMessage(new MessageOnStellarConverter(this, biome.key, fleet));
			fleetCiv.OnAchievementEvent(AchievementEventType.DESTROY_PLANET_WITH_DOOMSTAR, 1);
			
			// Checked before DestroyPlanet, which removes the settlement this test reads.
			if(this.GetSettlement() != null && this.GetSettlement() is Colony && this.GetSettlement().Owner.homePlanet == this)
			{
				fleetCiv.OnAchievementEvent(AchievementEventType.DESTROY_HOMEWORLD_WITH_DOOMSTAR, 1);
			}

			this.DestroyPlanet(fleet.owner, fleet);
		}

		/// <summary>
		/// Aborts on hostile military fleets, or when another civilization is blocking the planet.
		/// A settlement at the fleet's orbit is replaced only when it is the fleet owner's
		/// NodeDevelopment; any other settlement aborts with a failure popup to the owner.
		/// </summary>
		private void RunActionColonize(ActionColonize action)
		{
			var fleet = universe.GetObject(action.colonyShipFleetID) as Fleet;
			var ship = universe.GetObject(action.colonyShipID) as Ship;


			// Cancel the Colonize Action if there are hostiles in the planet
			if (this.HasAnyHostileMilitaryFleet(fleet.owner))
			{
				Client.LogError(StringEnrichment.Format("This planet ({0}) has a hostile fleet in its orbit!", Name));
				return;
			}

			if (Blocker != null && Blocker.ID != fleet.owner.ID)
			{
				Client.LogError("Can't colonize in a blocked planet. at " + Name + " colonized by " + fleet.ToStringShort() + " and Blocked by " + Blocker.Name);
				return;
			}

			Settlement settlement = fleet.orbiting.GetSettlement();
			if (settlement != null)
			{
				if (settlement is NodeDevelopment && settlement.Owner.ID == fleet.owner.ID)
				{
					(fleet.orbiting as CelestialBody).DestroySettlement(Settlement.LostReason.ColonyBuilt, fleet.owner);
				}
				else
				{
					string title = Localization.Get().GetText("COLONIZATION_FAILURE_TITLE");
					string text = Localization.Format("COLONIZATION_FAILURE_DESC_PLANET_TAKEN",
						fleet.owner.Name, fleet.orbiting.Name
						);
					universe.DispatchMessage(new MessagePopup(fleet.owner.ID, title, text));
					return;
				}
			}

			var ownerMajor = fleet.owner as MajorCivilization;
			DoColonize(ownerMajor, fleet, ship);
		}

		/// <summary>
		/// Takes the ship's passenger and structure list before the colony exists. The colony
		/// starts with 0 population when a citizen is carried, since that citizen is added
		/// afterwards, and with 1 otherwise.
		/// </summary>
		private void DoColonize(MajorCivilization owner, Fleet fleet, Ship colonyShip)
		{
			Citizen citizen = colonyShip != null ? colonyShip.Passenger : null;
			List<ColonyStructureType> structures = new List<ColonyStructureType>();
			if (colonyShip != null)
			{
				structures.AddRange(colonyShip.GetStructuresToDeploy());
			}

			// Other major civilizations are told before CreateColony, while the planet still has
			// no colony.
			if (Colony == null)
			{
				universe.MajorCivilizations.Where(m => m.ID != owner.ID).ToList().ForEach(m => m.OnForeignCivColonizePlanetInScanner(owner, this));
			}

			if (CreateColony(owner, citizen != null? 0 : 1))
			{
				if (citizen != null)
				{
					Colony.AddCitizen(citizen);
				}

				if (colonyShip != null)
				{
					colonyShip.Passenger = null;
				}

				// Only structures the owner already knows are added; the others carried by the
				// ship are dropped.
				foreach (ColonyStructureType cst in structures)
				{
					if (owner.knownStructures.Any(s => s.key == cst.key))
					{
						Colony.AddStructure(cst);
					}
				}

				// Assign Food Tithes
				Colony.Owner.BalanceSystemFood(this.homeStar, true);

				// Remove the Colony Ship
				if (fleet != null && colonyShip != null)
				{
					// The colony ship is consumed only after its passenger has moved into the
					// colony and its passenger slot has been cleared.
					fleet.DestroyShip(colonyShip, owner, Fleet.DestroyReason.ColonyConsumption, true);
				}

				// Remove any blockade effect
				if (Blocker != null)
				{
					SetBlocker(null, null);
					this.RemoveRemainingFleetsGuard();
				}

				owner.CheckDeficit();

				// Refresh Expense Screens
				this.universe.DispatchMessage(new MessageRefreshEmpire(owner.ID));
				this.universe.DispatchMessage(new MessageRefreshStars());

				// The colonized message is sent only once the universe has started, so colonies
				// created during setup do not send it.
				if (universe.isStarted)
				{
					KnownNodeData knd = owner.Get<KnownNodeData>(ID);
					universe.DispatchMessage(new MessageOnPlanetColonized(this, knd.KnownSettlement, fleet));
				}
				// GNN Event
				owner.CheckGNNColoniesInPlanetsEvent(Colony);

				owner.OnAchievementEvent(AchievementEventType.COLONIZE_PLANET, 1);

				switch (this.biome.key)
				{
					case "biome_ocean":
					owner.OnAchievementEvent(AchievementEventType.COLONIZE_OCEANIC_PLANET, 1);
					break;
					case "biome_volcanic":
					owner.OnAchievementEvent(AchievementEventType.COLONIZE_VOLCANIC_PLANET, 1);
					break;
					case "biome_desert":
					owner.OnAchievementEvent(AchievementEventType.COLONIZE_DESERT_PLANET, 1);
					break;
				}
				
				// Counts as a new system when no other planet of this star holds a colony of the
				// owner.
				if(!this.GetStar().planets.Any(p => p != this && p.HasColony(owner)))
				{
					owner.OnAchievementEvent(AchievementEventType.COLONIZE_SYSTEM, 1);
				}
			}
			else
			{
				Debug.LogWarning("RunActionColonize. Can't create a colony there");
				return;
			}
		}

		public int CS_HasArtifact()
		{
			return this.HasArtifact ? 1 : 0;
		}

		public int CS_Biome()
		{
			// Reads dataID directly, so biome, size and richness must be set when the checksum is
			// computed.
			return this.biome.dataID;
		}

		public int CS_Size()
		{
			return this.size.dataID;
		}

		public int CS_MineralRichness()
		{
			return this.mineralRichness.dataID;
		}

		public int CS_Gold()
		{
			return this.HasGold ? 1 : 0;
		}

		public int CS_Gems()
		{
			return this.HasGems ? 1 : 0;
		}

		public override List<IChecksum> GetSubChecksums()
		{
			List<IChecksum> list = base.GetSubChecksums();
			// The colony is included so its state becomes part of this planet's checksum.
			if (Colony != null)
			{
				list.Add(Colony);
			}
			return list;
		}

		public override string GetChecksumName()
		{
			return StringEnrichment.Format("Planet:{0}", Name);
		}

		/// <summary>
		/// Overwrites the static tunables from the global mapping; unknown keys are ignored. Each
		/// key and value is cast to Scalar. The chance value goes through int.Parse, which throws
		/// FormatException on text that is not an integer.
		/// </summary>
		public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
		{
			if (source == null)
			{
				Debug.LogError("Unable to deserialize null mapping");
				return;
			}

			foreach (QiHe.Yaml.Grammar.MappingEntry entry in source.Entries)
			{
				switch (((QiHe.Yaml.Grammar.Scalar)entry.Key).Text)
				{
					case "TURNS_TO_DEGRADE_BY_POLLUTION":
						TURNS_TO_DEGRADE_BY_POLLUTION = Utils.ParseInt(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
						break;
					case "GAS_GIANT_COMPRESSION_LARGE_CHANCE":
						GAS_GIANT_COMPRESSION_LARGE_CHANCE = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
						break;
				}
			}
		}
	}
}
