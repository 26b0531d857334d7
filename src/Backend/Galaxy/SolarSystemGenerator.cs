/*
 * Builds the bodies of a solar system with static methods driven by seeded GameRandom instances:
 * planets placed in radial orbit bands and angular sectors, satellites around planets, and angle
 * rebalancing that keeps bodies apart. Orbit bands, sector count and spacing live in static fields
 * that DeSerializeGlobalMapping fills, so it has to run before any placement. Most planet spawners
 * share one path: build a sector occupancy matrix from the star's existing children, pick a
 * 1-based orbit number from a weighted roulette, call SpawnEmptyPlanet to take a free sector and
 * register the planet, then set biome, size and contents. Sub-seeds come from successive
 * rng.Next() draws, so a given seed reproduces the same system only while the order and number of
 * draws stay unchanged. BalanceAnglesByDistance and BalanceOrbitAngles then move planets that
 * ended up too close to gates or to each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using GameCore.Utils;
using QiHe.Yaml.Grammar;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Backend.Galaxy {
	/// <summary>
	/// Factory class responsible with creating a solar system.
	/// </summary>
static public class SolarSystemGenerator {
	/// <summary>
	/// The minimum distance between two bodies as measured by their orbit radius (there's *at least* this distance in core units).
	/// </summary>
	static public float MIN_NODE_DISTANCE = 0.55f;
	/// <summary>
	/// Structure that shows the distance from the star where planets *should* be placed.
	/// </summary>
	public struct Orbit {
			/// <summary>
			/// GetPositionInSector draws a uniform distance between minOrbitRadius and
			/// maxOrbitRadius when it places a body in this orbit.
			/// </summary>
			public float 		minOrbitRadius;
			public float 		maxOrbitRadius;
			public int			bodyCapacity;

			/// <summary>
			/// Load data about an orbit from its data file.
			/// </summary>
			/// <param name="source">The source where we will load data from.</param>
			public void	 DeSerializeMapping(Mapping source) {
					// A null mapping logs an error and leaves every field as it was.
					if (source == null) {
							Debug.LogError("Unable to deserialize null mapping");
							return;
					}

						//Header
					MappingEntry n = source.Entries.FirstOrDefault(e => e.Key.ToString() == "minOrbitRadius");
					if (n != null && n.Value != null) minOrbitRadius = Utils.ParseFloat(n.Value.ToString());
					
					n = source.Entries.FirstOrDefault(e => e.Key.ToString() == "maxOrbitRadius");
					if (n != null && n.Value != null) maxOrbitRadius = Utils.ParseFloat(n.Value.ToString());
					
					n = source.Entries.FirstOrDefault(e => e.Key.ToString() == "bodyCapacity");
					// int.Parse throws a FormatException on text that is not an integer.
					if (n != null && n.Value != null) bodyCapacity = int.Parse(n.Value.ToString());
			}		
	}
	/// <summary>
	/// 2π as a float. RelocateBody and BlockOrbitRanges wrap angles with this value and compare
	/// full-circle blocked ranges against it exactly.
	/// </summary>
	private const float PI2 = 6.2831855f;
	/// <summary>
	/// The same full turn, used by the sector maths. ORBIT_SECTORS splits it into equal sectors,
	/// e.g. 10 sectors of about 0.628 rad each.
	/// </summary>
	static public float FULL_CIRCLE = Mathf.PI * 2;
	static public int ORBIT_SECTORS = 10;
	/// <summary>
	/// Fraction of a sector's width within which GetAngleInSector jitters the angle around the
	/// sector centre. With 10 sectors, 0.6 gives about ±0.188 rad.
	/// </summary>
	static public float USABLE_SECTOR_PORTION = 0.6f;
	/// <summary>
	/// Radial bands indexed by 0-based orbit index. Sector matrices get one row per entry plus an
	/// extra last row for the warpgate orbit.
	/// </summary>
	static public Orbit[] PLANETARY_ORBITS;
	/// <summary>
	/// The orbit index for the first warpgate.
	/// </summary>
	static public int MIN_WARPGATE_ORBIT = 2;
	/// <summary>
	/// Added beyond a planetary band's maximum radius to give the warpgate ring's radius.
	/// </summary>
	static public float WARPGATE_ORBIT_RADIUS_OFFSET;
	/// <summary>
	/// Within this class only its length is read, as the initial capacity of satellite lists.
	/// </summary>
	static public Orbit[] LUNAR_ORBITS;

	/// <summary>
	/// Get the radius of the system (for display purposes)
	/// </summary>
	static public float GetSolarSystemRadius() {
			//We assume that the Warpgate Orbit will always be displayed after all planets so we are safe with this approximation
		return PLANETARY_ORBITS.Last().maxOrbitRadius + WARPGATE_ORBIT_RADIUS_OFFSET;
	}

	static public void SetStarTypeFromPlanets(Star localStar, int RNGSeed) {
	}

	/// <summary>
	/// Compares the number of planets, not the number of distinct orbit indices, against
	/// Star.ORBITS_PER_STAR.
	/// </summary>
	static public bool HasFreeOrbits(Star localStar) {
			return (localStar.planets.Count < Star.ORBITS_PER_STAR);
	}

		/// <summary>
		/// Spawns a homeworld on the local system using a civilization.
		/// </summary>
		/// <param name="nativeCiv">The civilization.</param>
		/// <param name="localSystem">The solar system where the planet will be spawned.</param>
		/// <returns>The planet to be made the homeworld for the civilization.</returns>
	static public Planet SpawnCivHomeworld(Civilization nativeCiv, SolarSystem localSystem, int RNGSeed) {
		// Chooses the homeworld size, then picks an orbit weighted by how likely that size is in
		// each orbit, places an empty planet there and populates it for the civilization.
		GameRandom rng = new GameRandom(RNGSeed);

		// The matrix starts with the sectors around every existing child of the star already
		// marked, so the homeworld keeps its distance from them.
		bool[,] sectorMatrix = GetSectorMatrix(localSystem.star);
		PlanetSizeType chosenSize = null;

		// Size order: the racial perk for available races, otherwise a roll on
		// HomeworldSizeChances. A failed `as` cast or an unknown rolled name leaves null, and the
		// size then falls back to planetsize_medium.
		if (nativeCiv.race.isAvailable) {
			chosenSize = nativeCiv.GetRacialPerkValue("perk_homeworld_size") as PlanetSizeType;
		} else if (nativeCiv.race.HomeworldSizeChances != null && nativeCiv.race.HomeworldSizeChances.items.Count > 0) {
			string sizeName = nativeCiv.race.HomeworldSizeChances.RollChance(rng);
			if (sizeName != null && SerializedData<PlanetSizeType>.Has(sizeName))
				chosenSize = SerializedData<PlanetSizeType>.Get(sizeName);
		}
		if (chosenSize == null) {
			chosenSize = SerializedData<PlanetSizeType>.Get("planetsize_medium");
		}

		// Entry i of PlanetSizeChances supplies, under key "i+1", the weight of the chosen size in
		// that orbit. The roulette therefore favours orbits where this size is typical.
		PlanetSizeChances[] allChances = SerializedData<PlanetSizeChances>.ToArray();

		Dictionary<string, float> remainingChances = new Dictionary<string, float>();
		for (int i = 0; i < allChances.Length; i++) {
			remainingChances.Add((i+1).ToString(), allChances[i].SizeChances.GetChanceForItem(chosenSize.key));
		}

		ChanceRoulette remainderRoulette = new ChanceRoulette(remainingChances);

		Planet localPlanet = null;
		while (localPlanet == null) {
			// The rolled key is a 1-based orbit number. Subtracting one gives the 0-based index
			// used by the sector matrix and PLANETARY_ORBITS, e.g. "3" places the planet with
			// PLANETARY_ORBITS[2].
			int orbitIndex = int.Parse(remainderRoulette.RollChance(rng));
			localPlanet = SpawnEmptyPlanet(rng.Next(), ref sectorMatrix, orbitIndex - 1, localSystem);
		}

		// Seeds for population and star typing are drawn after placement, so any change in the
		// number of draws above shifts both results for the same seed.
		Planet.PopulateHomeworld(rng.Next(), localPlanet, nativeCiv);
		SetStarTypeFromPlanets(localSystem.star, rng.Next());

		return localPlanet;
	}

	/// <summary>
	/// Rolls a biome and size from the race's secondary tables, or from its tutorial tables when
	/// useTutorialData is set. It then places the planet in a free orbit, or in a weighted orbit
	/// other than primaryOrbit, and populates it as a sibling world.
	/// </summary>
	static public Planet SpawnSecondaryPlanet(RaceType nativeRace, SolarSystem localSystem, GalaxyAge galacticAge, int RNGSeed, bool useTutorialData, int primaryOrbit) {
		GameRandom rng = new GameRandom(RNGSeed);

		bool[,] sectorMatrix = GetSectorMatrix(localSystem.star);
		ChanceRoulette spawnSize = null;
		ChanceRoulette spawnBiome = null;
		if ((useTutorialData || (nativeRace.SecondaryPlanetSizeChances != null && nativeRace.SecondaryPlanetSizeChances.items.Count >= 0))) {
			spawnSize = useTutorialData ? nativeRace.TutorialPlanetSizeChances : nativeRace.SecondaryPlanetSizeChances;
		}
		
		if ((useTutorialData || (nativeRace.SecondaryPlanetBiomeChances != null && nativeRace.SecondaryPlanetBiomeChances.items.Count >= 0))) {
			spawnBiome = useTutorialData ? nativeRace.TutorialPlanetBiomeChances : nativeRace.SecondaryPlanetBiomeChances;
		}

		PlanetBiomeType chosenBiome = null;
		if (spawnBiome != null && spawnBiome.items.Count > 0) {
			string biomeName = spawnBiome.RollChance(rng);
			if (biomeName != null && SerializedData<PlanetBiomeType>.Has(biomeName))
				chosenBiome = SerializedData<PlanetBiomeType>.Get(biomeName);
		}
		// Asteroid field is the fallback biome when no table applies or the rolled name is
		// unknown.
		if (chosenBiome == null) {
			chosenBiome = SerializedData<PlanetBiomeType>.Get("biome_asteroid_field");
		}
		
		PlanetSizeType chosenSize = null;
		// Biomes that are not colonizable pin the size: asteroid fields are large and gas giants
		// get the gasgiant size. Any other uncolonizable biome leaves the size null, so it drops
		// to medium below.
		if (!chosenBiome.isColonizable) {
			if (chosenBiome.key == "biome_asteroid_field") {
				chosenSize = SerializedData<PlanetSizeType>.Get("planetsize_large");
			} else if (chosenBiome.key == "biome_gas_giant") {
				chosenSize = SerializedData<PlanetSizeType>.Get("planetsize_gasgiant");
			}
		} else if (spawnSize != null && spawnSize.items.Count > 0) {
			string sizeName = spawnSize.RollChance(rng);
			if (sizeName != null && SerializedData<PlanetSizeType>.Has(sizeName))
				chosenSize = SerializedData<PlanetSizeType>.Get(sizeName);
		}
		if (chosenSize == null) {
			chosenSize = SerializedData<PlanetSizeType>.Get("planetsize_medium");
		}
		
		Planet localPlanet = null;

		PlanetSizeChances[] allChances = SerializedData<PlanetSizeChances>.ToArray();

		Dictionary<string, float> remainingChances = new Dictionary<string, float>();

		
		string size = chosenSize.key;
		// Gas giants look up their orbit weights under planetsize_huge, so they lean toward the
		// orbits where huge planets are likely.
		if (chosenSize.key == "planetsize_gasgiant") {
			size = "planetsize_huge";
		}
		
		for (int i = 0; i < allChances.Length; i++) {
			remainingChances.Add((i+1).ToString(), allChances[i].SizeChances.GetChanceForItem(size));
		}
		
		//ensure same orbit is not taken
		remainingChances.Remove(primaryOrbit.ToString());
		
		ChanceRoulette remainderRoulette = null;
		remainderRoulette = new ChanceRoulette(remainingChances);

		// When any orbit is free, GetFreeOrbit decides the placement and the weighted roulette is
		// not used. The roulette picks among orbit numbers only when every orbit already holds
		// something.
		if (localSystem.HasFreeOrbit()) {
			localPlanet = SpawnEmptyPlanet(rng.Next(), ref sectorMatrix, localSystem.GetFreeOrbit(rng.Next()), localSystem);
		} else {
			int orbitIndex = primaryOrbit;
			if (remainderRoulette != null) {
				// The rolled key is 1-based and is converted to a 0-based index when the planet is
				// spawned.
				orbitIndex = int.Parse(remainderRoulette.RollChance(rng));
			} else {
				while (orbitIndex == primaryOrbit) {
					orbitIndex = rng.Next(1, Star.ORBITS_PER_STAR);
				}
			}
			localPlanet = SpawnEmptyPlanet(rng.Next(), ref sectorMatrix, orbitIndex - 1, localSystem);
		}

		// Size and biome are set after placement and before PopulateSiblingWorld, so population
		// sees them.
		localPlanet.Size = chosenSize;
		localPlanet.biome = chosenBiome;
		Planet.PopulateSiblingWorld(rng.Next(), localPlanet, nativeRace, galacticAge);

		return localPlanet;
	}

	/// <summary>
	/// Places one planet in a free orbit chosen by the system and fills it from the BiomeChances
	/// entry named by the galaxy age key. It returns null without changes when GetFreeOrbit reports
	/// no free orbit with a negative value.
	/// </summary>
	static public Planet SpawnPlanet(SolarSystem localSystem, GalaxyAge galacticAge, int RNGSeed) {
		GameRandom rng = new GameRandom(RNGSeed);
		bool[,] sectorMatrix = GetSectorMatrix(localSystem.star);
		Planet localPlanet = null;

		int freeOrbit = localSystem.GetFreeOrbit(rng.Next());

		if (freeOrbit >= 0) {
			localPlanet = SpawnEmptyPlanet(rng.Next(), ref sectorMatrix, freeOrbit, localSystem);
			Planet.PopulatePlanet(rng.Next(), localPlanet, SerializedData<BiomeChances>.Get(galacticAge.key));
		}

		return localPlanet;
	}

	static public void FillStarSystem(SolarSystem localSystem, GalaxyAge galacticAge, int RNGSeed, int PlanetCount) {
		GameRandom rng = new GameRandom(RNGSeed);

		// Spawns the shortfall between PlanetCount and the planets already present, e.g. 6
		// requested with 2 present gives up to 4 calls. A zero or negative shortfall spawns
		// nothing, and the loop stops at the first null, when no orbit is free.
		for (int i = PlanetCount-localSystem.star.planets.Count; i > 0; i--) {
			if (SpawnPlanet(localSystem, galacticAge, rng.Next()) == null) break;
		}
	}

	/// <summary>
	/// Like SpawnSecondaryPlanet but uses the race's early-game tables, never reuses an occupied
	/// orbit, and also sets mineral richness and, when the race's perk allows, gravity. It returns
	/// null when no orbit is free.
	/// </summary>
	static public Planet SpawnEarlyGamePlanet(RaceType nativeRace, SolarSystem localSystem, GalaxyAge galacticAge, int RNGSeed) {
		GameRandom rng = new GameRandom(RNGSeed);
		bool[,] sectorMatrix = GetSectorMatrix(localSystem.star);

		ChanceRoulette spawnSize = nativeRace.EarlyGamePlanetSizeChances;
		ChanceRoulette spawnBiome = nativeRace.EarlyGamePlanetBiomeChances;
		ChanceRoulette spawnMinerals = nativeRace.EarlyGamePlanetRichnessChances;

		PlanetBiomeType chosenBiome = null;
		if (spawnBiome != null && spawnBiome.items.Count > 0) {
			string biomeName = spawnBiome.RollChance(rng);
			if (biomeName != null && SerializedData<PlanetBiomeType>.Has(biomeName))
				chosenBiome = SerializedData<PlanetBiomeType>.Get(biomeName);
		}
		if (chosenBiome == null) {
			chosenBiome = SerializedData<PlanetBiomeType>.Get("biome_asteroid_field");
		}
		
		PlanetSizeType chosenSize = null;
		if (!chosenBiome.isColonizable) {
			if (chosenBiome.key == "biome_asteroid_field") {
				chosenSize = SerializedData<PlanetSizeType>.Get("planetsize_large");
			} else if (chosenBiome.key == "biome_gas_giant") {
				chosenSize = SerializedData<PlanetSizeType>.Get("planetsize_gasgiant");
			}
		} else if (spawnSize != null && spawnSize.items.Count > 0) {
			string sizeName = spawnSize.RollChance(rng);
			if (sizeName != null && SerializedData<PlanetSizeType>.Has(sizeName))
				chosenSize = SerializedData<PlanetSizeType>.Get(sizeName);
		}
		if (chosenSize == null) {
			chosenSize = SerializedData<PlanetSizeType>.Get("planetsize_medium");
		}
		
		Planet localPlanet = null;
		
		PlanetSizeChances[] allChances = SerializedData<PlanetSizeChances>.ToArray();

		Dictionary<string, float> remainingChances = new Dictionary<string, float>();

		// Gas giants take the orbit weights of planetsize_huge, as in SpawnSecondaryPlanet.
		string size = chosenSize.key;
		if (chosenSize.key == "planetsize_gasgiant") {
			size = "planetsize_huge";
		}
		
		for (int i = 0; i < allChances.Length; i++) {
			remainingChances.Add((i+1).ToString(), allChances[i].SizeChances.GetChanceForItem(size));
		}

		ChanceRoulette remainderRoulette = new ChanceRoulette(remainingChances);
		
		// If no orbit with a positive weight is still free, the weighted reroll loop below could
		// never end. The planet instead goes to any free orbit, or the method returns null when
		// GetFreeOrbit finds none.
		if (!remainingChances.Any(c => c.Value > 0 && !localSystem.star.IsOrbitUsed(int.Parse(c.Key) - 1))) {
			int freeOrbit = localSystem.GetFreeOrbit(rng.Next());
			if (freeOrbit < 0) return null;
			localPlanet = SpawnEmptyPlanet(rng.Next(), ref sectorMatrix, freeOrbit, localSystem);
		}
		
		while (localPlanet == null) {
			int orbitIndex = int.Parse(remainderRoulette.RollChance(rng));
			// Rerolls while the orbit is already taken; at least one weighted orbit is free here.
			if (localSystem.star.IsOrbitUsed(orbitIndex - 1)) continue;
			localPlanet = SpawnEmptyPlanet(rng.Next(), ref sectorMatrix, orbitIndex - 1, localSystem);
		}

		localPlanet.Size = chosenSize;
		localPlanet.biome = chosenBiome;
		// The richness table is rolled without any fallback, so the race must provide
		// EarlyGamePlanetRichnessChances.
		localPlanet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get(spawnMinerals.RollChance(rng));

		// When the gravity-tolerance perk names a GravityTable.GravityLevels member, it sets the
		// planet's gravity level. "All" or any other text keeps the level the planet already has.
		string planetGravity = nativeRace.GetRacialPerkValue("perk_gravity_tolerance") as string;
		if (planetGravity != "All" && Enum.IsDefined(typeof(GravityTable.GravityLevels), planetGravity))
			localPlanet.gravityLevel = (GravityTable.GravityLevels)Enum.Parse(typeof(GravityTable.GravityLevels), planetGravity);
		
		Planet.PopulateSiblingWorld(rng.Next(), localPlanet, nativeRace, galacticAge);

		return localPlanet;
	}

	/// <summary>
	/// Unlike GenerateSatelliteSystem, creates a satellite in every satellite orbit of the planet's
	/// size with no chance roll, drawing one seed per orbit in order.
	/// </summary>
	static internal void SetOrionMoons(int RNGSeed, Planet orbiting) {
		GameRandom rng = new GameRandom(RNGSeed);
		List<Satellite> satelliteOrder = new List<Satellite>(LUNAR_ORBITS.Length);
		for (int i = 0; i < orbiting.Size.satelliteOrbits; i++) {
			satelliteOrder.Add(null);
			satelliteOrder[i] = GenerateSatellite(rng.Next(), orbiting, i);
		}
	}

	/// <summary>
	/// Rerolls the biome, size and richness of an existing planet directly from the race's
	/// early-game tables, with no fallbacks and no pinning of size to biome. It then applies the
	/// gravity perk and rebuilds the production grid.
	/// </summary>
	static public void EditEarlyGamePlanet(Planet planet, RaceType nativeRace, GalaxyAge galacticAge, int RNGSeed) {
		GameRandom rng = new GameRandom(RNGSeed);

		ChanceRoulette spawnSize = nativeRace.EarlyGamePlanetSizeChances;
		ChanceRoulette spawnBiome = nativeRace.EarlyGamePlanetBiomeChances;
		ChanceRoulette spawnMinerals = nativeRace.EarlyGamePlanetRichnessChances;

		planet.biome = SerializedData<PlanetBiomeType>.Get(spawnBiome.RollChance(rng));
		planet.Size = SerializedData<PlanetSizeType>.Get(spawnSize.RollChance(rng));
		planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get(spawnMinerals.RollChance(rng));

		string planetGravity = nativeRace.GetRacialPerkValue("perk_gravity_tolerance") as string;
		if (planetGravity != "All" && Enum.IsDefined(typeof(GravityTable.GravityLevels), planetGravity))
			planet.gravityLevel = (GravityTable.GravityLevels)Enum.Parse(typeof(GravityTable.GravityLevels), planetGravity);
		
		planet.GenerateProductionGrid(true);
	}

	/// <summary>
	/// Applies a fixed terran, large, rich setup with no randomness, then rebuilds the production
	/// grid.
	/// </summary>
	static public void SetTestPlanet(Planet planet) {
		planet.biome = SerializedData<PlanetBiomeType>.Get("biome_terran");
		planet.Size = SerializedData<PlanetSizeType>.Get("planetsize_large");
		planet.MineralRichness = SerializedData<PlanetMineralRichnessType>.Get("planetmineralrichness_rich");
		planet.GenerateProductionGrid(false);
	}

	/// <summary>
	/// Fills orbits of the star type with empty planets, asteroid fields or gas giants until a
	/// rolled planet count is reached or every orbit has been tried. A star type with no orbits
	/// returns at once.
	/// </summary>
	static public void SpawnEmptyPlanets(SolarSystem localSystem, int RNGSeed, ChanceRoulette occupationChances) {
		if (localSystem.star.starType.orbits.Count == 0) return;
		
		bool[,] sectorMatrix = GetSectorMatrix(localSystem.star);
		Dictionary<int, StarType.OrbitContentChances> orbitChances = localSystem.star.starType.orbits;

		GameRandom rng = new GameRandom(RNGSeed);

		int amountOfPlanets = 0;
		if (occupationChances != null) {
			// The rolled key is parsed as the target body count, and existing planets are
			// subtracted, e.g. a roll of "4" with 1 planet present leaves 3. Without occupation
			// chances the target starts at zero.
			amountOfPlanets = int.Parse(occupationChances.RollChance(rng));
		}
		amountOfPlanets -= localSystem.star.planets.Count;
		// A relic system always tries to place at least one body, even when the target was already
		// met or went negative.
		if (localSystem.spawnRelic) amountOfPlanets = Math.Max(1, amountOfPlanets);
		// orbitChances are keyed by 1-based orbit number. Each rolled orbit is removed at once, so
		// every orbit is tried at most once and the loop ends when the target is met or no orbits
		// remain.
		ChanceRoulette orbitValidator = new ChanceRoulette(localSystem.star.starType.orbitChances);
		while (amountOfPlanets > 0 && orbitValidator.items.Count != 0) {
			int orbitIndex = int.Parse(orbitValidator.RollChance(rng));
			orbitValidator.RemoveItem(orbitIndex.ToString());
			// An occupied orbit is skipped without using up the target count.
			if (localSystem.star.IsOrbitUsed(orbitIndex-1)) continue; //invalid orbit, continue
			Planet spawnPlanet = null;

			StarType.OrbitContentType orbitContent = orbitChances[orbitIndex].RollContentType(rng.Next());

			// An Empty roll still counts toward the target, although nothing is spawned.
			if (orbitContent == StarType.OrbitContentType.Empty) {
				amountOfPlanets--;
				continue;
			}

			spawnPlanet = SpawnEmptyPlanet(rng.Next(), ref sectorMatrix, orbitIndex-1, localSystem);
			if (spawnPlanet == null) {
				amountOfPlanets--;
				continue;
			}
			// Only Asteroid and GasGiant set a biome here; any other content type leaves the biome
			// as SpawnEmptyPlanet left it.
			switch (orbitContent) {
			case StarType.OrbitContentType.Asteroid:
				spawnPlanet.biome = SerializedData<PlanetBiomeType>.Get("biome_asteroid_field");
				// Extra asteroid fields can stack in the same orbit, up to MAX_BODIES_PER_ORBIT
				// bodies in all. Each extra has an independent chance of multipleAsteroidChance
				// percent, e.g. 25 gives 0.25 per try, and the extras do not reduce
				// amountOfPlanets.
				for (int j = 1; j < Star.MAX_BODIES_PER_ORBIT; j++) {
					if ((float)rng.NextDouble() < orbitChances[orbitIndex].multipleAsteroidChance / 100f) {
						spawnPlanet = SpawnEmptyPlanet(rng.Next(), ref sectorMatrix, orbitIndex-1, localSystem);
						if (spawnPlanet == null) break;
						spawnPlanet.biome = SerializedData<PlanetBiomeType>.Get("biome_asteroid_field");
					}
				}
					break;
			case StarType.OrbitContentType.GasGiant:
				spawnPlanet.biome = SerializedData<PlanetBiomeType>.Get("biome_gas_giant");
				break;
			}


			
			amountOfPlanets--;
		}
	}

		/// <summary>
		/// Spawn a new empty planet around this system.
		/// </summary>
		/// <param name="localSystem">The solar system where this planet is supposed to orbit.</param>
		/// <returns>The planet that got added to the system.</returns>
		static public Planet SpawnEmptyPlanet(int RNGSeed, ref bool[,] validSectors, int orbitIndex, SolarSystem localSystem) {
			// Picks a free sector on the orbit's row and marks it and its neighbours in the
			// caller's matrix, so later calls sharing that matrix avoid them. If the row is full,
			// any sector is used without marking, so the planet may land close to others.
			GameRandom rng = new GameRandom(RNGSeed);

			//find sector
			int sectorIndex = GetRandomSector(rng.Next(), validSectors, orbitIndex);
			if (sectorIndex == -1) {
				sectorIndex = rng.Next(0, validSectors.GetLength(1));
			} else {
				MarkChosenSector(ref validSectors, orbitIndex, sectorIndex);
			}

			//find angle in sector
			Vec3 posInSector = GetPositionInSector(rng.Next(), sectorIndex, orbitIndex);

			//Spawn one here
			Planet orbiting = new Planet(localSystem.star, orbitIndex, posInSector.Length(), localSystem.star.universe);
			// The planet's absolute position is the star's position plus the sector offset. Its
			// orbit distance is the offset's length, and AddPlanet registers it under the same
			// orbit index and distance.
			orbiting.position = localSystem.star.position + posInSector;
			localSystem.AddPlanet(orbiting, orbitIndex, posInSector.Length());

			return orbiting;
		}

		/// <summary>
		/// Spawns multiple satellites around this world.
		/// Will create up to one satellite per satellite orbit of the planet size.
		/// </summary>
		/// <param name="orbiting">The planet this satellite will orbit.</param>
		static public void GenerateSatelliteSystem(int RNGSeed, Planet orbiting) {
			// Each satellite orbit of the planet's size gets its own roll against satelliteChance,
			// e.g. 0.3 fills about three orbits in ten. A seed for GenerateSatellite is drawn only
			// when the roll succeeds, which changes the later draws.
			GameRandom rng = new GameRandom(RNGSeed);
			List<Satellite> satelliteOrder = new List<Satellite>(LUNAR_ORBITS.Length);
			for (int i = 0; i < orbiting.Size.satelliteOrbits; i++) {
				satelliteOrder.Add(null);
				if (rng.NextDouble() < orbiting.Size.satelliteChance) {
					satelliteOrder[i] = GenerateSatellite(rng.Next(), orbiting, i);
				}
			}
		}

		/// <summary>
		/// Guarantees at least one satellite: a planet without a moon gets one in lunar orbit 0 and
		/// a warning is logged, while a planet that already has a moon is left untouched.
		/// </summary>
		static public void MustHaveOneSatelliteSystem(int RNGSeed, Planet orbiting) {
			//force one moon to spawn
			if (!orbiting.HasMoon()) {
				Debug.LogWarning("Adding missing moon to " + orbiting.ToStringShort());
				// The forced moon is seeded with the first value of a fresh generator on RNGSeed.
				GenerateSatellite(new GameRandom(RNGSeed).Next(), orbiting, 0);
			}
		}
		
		/// <summary>
		/// Creates one satellite at a uniformly random angle, picks its biome, asks the home
		/// planet's size type for a satellite size, and registers it in the given lunar orbit.
		/// </summary>
		static private Satellite GenerateSatellite(int RNGSeed, Planet homePlanet, int orbitIndex) {
			GameRandom rng = new GameRandom(RNGSeed);
			
			float spawnAngle = (float)(rng.NextDouble() * Math.PI * 2);
			Satellite satellite = new Satellite(homePlanet, orbitIndex,homePlanet.universe, spawnAngle, rng.Next());
			
			//Set biome
			string selectedBiome = "biome_barren";
			// Nine biomes each own a 5% band of this roll, and everything from 0.45 upward stays
			// barren, so barren gets 55%. E.g. 0.27 falls in the 0.25–0.30 band and gives tundra.
			float planetProb = (float)rng.NextDouble();
			if (planetProb < 0.05f) {
				selectedBiome = "biome_inferno";
			} else if (planetProb < 0.1f) {
				selectedBiome = "biome_volcanic";
			} else if (planetProb < 0.15f) {
				selectedBiome = "biome_cavernous";
			} else if (planetProb < 0.20f) {
				selectedBiome = "biome_ocean";
			} else if (planetProb < 0.25f) {
				selectedBiome = "biome_arid";
			} else if (planetProb < 0.30f) {
				selectedBiome = "biome_tundra";
			} else if (planetProb < 0.35f) {
				selectedBiome = "biome_desert";
			} else if (planetProb < 0.40f) {
				selectedBiome = "biome_radiated";
			} else if (planetProb < 0.45f) {
				selectedBiome = "biome_toxic";
			}
			satellite.biome = SerializedData<PlanetBiomeType>.Get(selectedBiome);
			
			satellite.size = SerializedData<PlanetSizeType>.Get(homePlanet.Size.GetRandomSatelliteSizeType(rng));
			homePlanet.AddSatellite(satellite, orbitIndex);

			return satellite;
		}

		/// <summary>
		/// Moves planets so that no body comes within MIN_NODE_DISTANCE of a warpgate or of an
		/// already settled planet. It records each settled angle and the blocked angle ranges in
		/// the system's orbits.
		/// </summary>
		static public void BalanceAnglesByDistance(int RNGSeed, SolarSystem localSystem) {
			GameRandom rng = new GameRandom(RNGSeed);
			Star star = localSystem.star;
			// gates[0] is read below, so the star must have at least one warpgate.
			Warpgate[] gates = star.GetWarpgates().ToArray();
			Planet[]	planets = star.planets.OrderByDescending(planet => planet.orbitIndex).ToArray();

			// This is the namespace-level Backend.Galaxy.Orbit, not the nested struct. The
			// system's last orbit is treated as the warpgate ring, and its radius is reset to the
			// first gate's distance from the star.
			Backend.Galaxy.Orbit warpgateOrbit = localSystem.orbits.Last();

			warpgateOrbit.radius = (gates[0].position - star.position).Length();
			
			for (int g = 0; g < gates.Length; g++) {
				float warpgateAngle = new Vec2(gates[g].position - star.position).CalculateAngle();
				localSystem.orbits.Last().bodyAngles.Add(warpgateAngle);

				for (int i = 0; i < localSystem.orbits.Count-1; i++) {
					// A body on an orbit whose radius is at least MIN_NODE_DISTANCE smaller than
					// the ring's can never come that close to a gate, so that orbit is skipped.
					// Orbits nearer than that get the arc around the gate blocked.
					if (localSystem.orbits.Last().radius - localSystem.orbits[i].radius >= MIN_NODE_DISTANCE) continue;

					BlockOrbitRanges(localSystem, warpgateAngle, localSystem.orbits.Count-1, i);
				}
			}

			// Each planet blocks only its own orbit and inner orbits. Going outermost first means
			// every gate and every planet already settled on the same or an outer orbit has
			// blocked its arc before this planet is checked.
			for (int p = 0; p < planets.Length; p++) { //should go from outermost to innermost
				// A range with x <= y blocks the open interval between them. A range with x > y
				// wraps through zero and blocks angles above x or below y, e.g. (6.0, 0.4) blocks
				// both 6.1 and 0.2.
				if (localSystem.orbits[planets[p].orbitIndex].blockedRanges.Any(range => (range.x <= range.y) ? (planets[p].angle > range.x && planets[p].angle < range.y) : (planets[p].angle < range.y || planets[p].angle > range.x))) {
					List<Vec2> blockedRanges = localSystem.orbits[planets[p].orbitIndex].blockedRanges.OrderBy(range => range.x).ToList();
					RelocateBody(blockedRanges, rng, star.position, planets[p]);
				}
				
				// The settled angle also blocks an arc on the planet's own orbit, so later planets
				// on that orbit end up at least MIN_NODE_DISTANCE away along the chord.
				localSystem.orbits[planets[p].orbitIndex].bodyAngles.Add(planets[p].angle);
				for (int i = 0; i <= planets[p].orbitIndex; i++) {
					if (localSystem.orbits[planets[p].orbitIndex].radius - localSystem.orbits[i].radius >= MIN_NODE_DISTANCE) continue;

					BlockOrbitRanges(localSystem, planets[p].angle, planets[p].orbitIndex, i);
				}
			}
		}

		/// <summary>
		/// Moves the planet into a random gap between blocked ranges. With ranges sorted by start,
		/// each gap runs from one range's end to the next range's start, and the last gap wraps
		/// round to the first range's start.
		/// </summary>
		static private void RelocateBody(List<Vec2> blockedRanges, GameRandom rng, Vec3 starPosition, Planet planet) {
			float minAngle = 0;
			float maxAngle = PI2;

			if (blockedRanges.Count > 0) {
				// A single range from 0 to PI2 means the whole orbit is blocked, and a warning is
				// logged.
				if (blockedRanges.First().x == 0 && blockedRanges.First().y == PI2) {
					Debug.LogWarning("orbit " + planet.orbitIndex + " in " + planet.homeStar.Name + " is fully occupied!");
				}
				int chosenRange = 0;
				// When blocking reaches both 0 and PI2, the gap after the last range would run
				// from PI2 to 0 and be empty, so the last range is left out of the choice.
				if (blockedRanges.Last().y == PI2 && blockedRanges.First().x == 0) {
					chosenRange = rng.Next(blockedRanges.Count-1);
				} else {
					chosenRange = rng.Next(blockedRanges.Count);
				}
				
				minAngle = blockedRanges[chosenRange].y;
				maxAngle = (chosenRange+1 == blockedRanges.Count) ? blockedRanges[0].x : blockedRanges[chosenRange+1].x;
			}
			// A wrapping gap has minAngle above maxAngle, and adding PI2 to the upper end makes it
			// contiguous, e.g. a gap from 5 to 1 becomes 5 to about 7.28.
			if (minAngle > maxAngle) {
				maxAngle += PI2;
			}
			// The difference of two uniform draws, shifted and halved, is triangular on 0 to 1
			// with its peak at 0.5, so new angles favour the middle of the gap.
			float randomPoint = (float)(rng.NextDouble() - rng.NextDouble() + 1) / 2;
			float newAngle = minAngle + (maxAngle - minAngle)*randomPoint;
			
			// The angle is brought back into 0 to PI2, and the position is rebuilt from cos and
			// sin at the planet's existing orbit distance.
			if (newAngle < 0) {
				newAngle = PI2 + newAngle;
			} else {
				newAngle -= (float)Math.Floor(newAngle / PI2) * PI2;
			}
			planet.angle = newAngle;
			planet.position = starPosition + new Vec3((float)Math.Cos(newAngle), (float)Math.Sin(newAngle), 0) * planet.orbitDistance;
			
			// Satellites are refreshed after the move so that their orbits follow the new
			// position.
			planet.RefreshSatelliteOrbit(rng.Next());
		}

		/// <summary>
		/// Blocks on orbit `to` the arc around bodyAngle where a body at that orbit's radius would
		/// be nearer than MIN_NODE_DISTANCE to a body at bodyAngle on orbit `from`.
		/// </summary>
		static private void BlockOrbitRanges(SolarSystem localSystem, float bodyAngle, int from, int to) {
			// If MIN_NODE_DISTANCE exceeds the sum of the two radii, every pair of points on the
			// two circles is closer than that, so the whole circle is blocked.
			if (MIN_NODE_DISTANCE > localSystem.orbits[from].radius + localSystem.orbits[to].radius) {
				Debug.LogWarning("orbit " + to + " in " + localSystem.star.Name + " is fully occupied!");
				localSystem.orbits[to].AddRangeBlock(new Vec2(0, PI2));
				return;
			}
			// Law of cosines: the angle opposite the side of length MIN_NODE_DISTANCE, with the
			// two radii as the other sides, is the half-width of the blocked arc. E.g. both radii
			// 1 and a distance of 0.55 give acos(0.84875), about 0.557 rad on each side.
			float angleOffset = GetAngleFromSides(MIN_NODE_DISTANCE, localSystem.orbits[from].radius, localSystem.orbits[to].radius);
			// Each end is wrapped into 0 to PI2 on its own, so an arc crossing zero comes out with
			// min above max, which is the wrapping form BalanceAnglesByDistance checks for.
			float minOffsetAngle = bodyAngle - angleOffset;
			if (minOffsetAngle < 0) {
				minOffsetAngle = PI2 + minOffsetAngle;
			} else {
				minOffsetAngle -= (float)Math.Floor(minOffsetAngle / PI2) * PI2;
			}

			float maxOffsetAngle = bodyAngle + angleOffset;
			if (maxOffsetAngle < 0) {
				maxOffsetAngle = PI2 + maxOffsetAngle;
			} else {
				maxOffsetAngle -= (float)Math.Floor(maxOffsetAngle / PI2) * PI2;
			}

			localSystem.orbits[to].AddRangeBlock(new Vec2(minOffsetAngle, maxOffsetAngle));
		}

		/// <summary>
		/// Changes orbital position of planets to match sector generation rules
		/// </summary>
		static public void BalanceOrbitAngles(int RNGSeed, Star star) {
				// Unlike GetSectorMatrix(Star), this matrix starts empty apart from the warpgate
				// sectors. Current planet positions are ignored and each planet is re-placed from
				// scratch, outermost first.
				GameRandom rng = new GameRandom(RNGSeed);
				bool[,] sectorMatrix = GetSectorMatrix();
				
		foreach (var currentWarpgate in star.GetWarpgates()) {
			// Each gate's sector comes from its OrbitalAngle and is marked on the row given by
			// GetWarpgateOrbitIndex. That also closes nearby sectors on the rows inside it.
			MarkChosenSector(ref sectorMatrix, GetWarpgateOrbitIndex(star), GetSectorFromAngle(currentWarpgate.OrbitalAngle));
		}
			
				Planet[] planets = star.planets.OrderByDescending(m => m.orbitIndex).ToArray();
				for (int i = 0; i < planets.Length; i++) {
					int orbitIndex = planets[i].orbitIndex;
					int sectorIndex = GetRandomSector(rng.Next(), sectorMatrix, orbitIndex);
					// When the orbit has no free sector left, a random one is taken, and it is
					// still marked.
					if (sectorIndex == -1) {
						sectorIndex = rng.Next(0, ORBIT_SECTORS);
					}
					MarkChosenSector(ref sectorMatrix, orbitIndex, sectorIndex);

					Vec3 posInSector = GetPositionInSector(rng.Next(), sectorIndex, orbitIndex);

					// The new position combines the jittered sector angle with a fresh radius
					// drawn from the orbit's band.
					planets[i].position = star.position + posInSector;
					
					planets[i].RefreshSatelliteOrbit(rng.Next());
					
				}
		}

		/// <summary>
		/// Gets an available sector matrix based on the amount of system bodies
		/// </summary>
		static private bool[,] GetSectorMatrix() {
			// Every sector starts free. The row past PLANETARY_ORBITS stands for the warpgate
			// orbit.
			bool[,] orbitsAvailable = new bool[PLANETARY_ORBITS.Length + 1, ORBIT_SECTORS];
			for (int i = 0; i < PLANETARY_ORBITS.Length + 1; i++) {
				for (int j = 0; j < ORBIT_SECTORS; j++) {
					orbitsAvailable[i, j] = true;
				}
			}
			return orbitsAvailable;
		}

		/// <summary>
		/// Marks the sector of every existing child of the star: a Planet on its own orbit row, any
		/// other child on the extra last row.
		/// </summary>
		static private bool[,] GetSectorMatrix(Star localStar) {
			
			bool[,] orbitsAvailable = GetSectorMatrix();
			NavigationNode[] planets = localStar.Childs.ToArray();
			for (int i = 0; i < planets.Length; i++) {
				float angle = new Vec2(planets[i].position - localStar.position).CalculateAngle();
				MarkChosenSector(ref orbitsAvailable, (planets[i] is Planet) ? ((Planet)planets[i]).orbitIndex : PLANETARY_ORBITS.Length, GetSectorFromAngle(angle));
			}

			

		return orbitsAvailable;
		}
		
		/// <summary>
		/// Get the angle in a sector.
		/// Adds some imprescision in the angle generation (this give variety)
		/// </summary>
		/// <param name="sectorIndex">The sector based on its index (starts with 0 always the greater angle</param>
		/// <param name="RNGSeed">The seed for the random number generator.</param>
		/// <returns>The angle in that sector.</returns>
		static private float GetAngleInSector(int sectorIndex, int RNGSeed) {
			GameRandom rng = new GameRandom(RNGSeed);
			// Sector i is centred on i times the sector width, plus a uniform offset inside the
			// usable portion. E.g. 10 sectors and 0.6 give centre 0.628·i and an offset within
			// about ±0.188 rad, so sector 0 can yield a small negative angle, which cos and sin
			// accept.
			float sector = FULL_CIRCLE / ORBIT_SECTORS;
			float sectorUsable = sector * USABLE_SECTOR_PORTION;
			float angle = sector * sectorIndex;

			//Being USABLE_SECTOR_PORTION for the 100%, it adds some randomness to the generation
			angle += (float)rng.NextDouble() * sectorUsable - 0.5f*sectorUsable;

			return angle;
		}

		static private int GetSectorFromAngle(float angle) {
			float sector = FULL_CIRCLE / ORBIT_SECTORS;
			// Shifting by half a sector makes sector i cover the angles within half a sector of
			// its centre used by GetAngleInSector. E.g. with 10 sectors, 0.30 rad maps to 0, 0.35
			// to 1, and 6.2 wraps to 0.
			float realAngle = angle + sector / 2;
			realAngle %= FULL_CIRCLE;
			if (realAngle < 0) {
				realAngle += FULL_CIRCLE;
			}
			return (int)(realAngle / sector);
		}

		static private float GetAngleFromSides(float sideALength, float sideBLength, float sideCLength) {
			// Returns the angle between sides B and C, opposite side A, by the law of cosines.
			return (float)Math.Acos((sideALength * sideALength - (sideBLength * sideBLength + sideCLength * sideCLength)) / (-2 * sideBLength * sideCLength));
		}

		static private Vec3 GetPositionInSector(int RNGSeed, int chosenSector, int orbitIndex) {
			GameRandom rng = new GameRandom(RNGSeed);
			float angle = GetAngleInSector(chosenSector, rng.Next());
			// The distance is uniform across the orbit's band, so orbitIndex must index
			// PLANETARY_ORBITS; the extra warpgate row has no band here.
			float distance = PLANETARY_ORBITS[orbitIndex].minOrbitRadius + (float)rng.NextDouble() * (PLANETARY_ORBITS[orbitIndex].maxOrbitRadius - PLANETARY_ORBITS[orbitIndex].minOrbitRadius);
			
			return new Vec3((float)Math.Cos(angle), (float)Math.Sin(angle), 0) * distance;
		}

		/// <summary>
		/// Returns a uniformly chosen free sector on the orbit's row, or -1 when every sector is
		/// taken. Callers then fall back to picking any sector.
		/// </summary>
		static private int GetRandomSector(int RNGSeed, bool[,] availableOrbitSectors, int orbitIndex) {
			GameRandom rng = new GameRandom(RNGSeed);
			int selectedSector;
			List<int> sectors = new List<int>();
			for (int i = 0; i < availableOrbitSectors.GetLength(1); i++) {
				if (availableOrbitSectors[orbitIndex, i])
					sectors.Add(i);
			}

			if (sectors.Count == 0) {
				return -1;
			}

			selectedSector = sectors[rng.Next(sectors.Count)];
			return selectedSector;
		}

		static private void MarkChosenSector(ref bool[,] availableOrbitSectors, int orbitIndex, int sectorIndex) {
			if (orbitIndex < 0) {
				Debug.LogError("Receive a negative orbit index!");
			}
			if (orbitIndex > availableOrbitSectors.GetLength(0)) {
				Debug.LogError("Receive an orbit index greater than the orbit count!");
			}
			if (sectorIndex < 0) {
				Debug.LogError("Receive a negative sector index!");
			}
			if (sectorIndex > availableOrbitSectors.GetLength(1)) {
				Debug.LogError("Receive a sector index greater than the sector count!");
			}
			
			// The neighbours one and two sectors away on each side are computed with wrap-around,
			// e.g. sector 0 of 10 gives 9 and 1, then 8 and 2.
			int nextSector = (sectorIndex - 1 + availableOrbitSectors.GetLength(1)) %
			                          availableOrbitSectors.GetLength(1);
			int prevSector = (sectorIndex + 1 + availableOrbitSectors.GetLength(1)) %
			                          availableOrbitSectors.GetLength(1);
			int doublePrevSector = (sectorIndex - 2 + availableOrbitSectors.GetLength(1)) %
			                          availableOrbitSectors.GetLength(1);
			int doubleNextSector = (sectorIndex + 2 + availableOrbitSectors.GetLength(1)) %
			                          availableOrbitSectors.GetLength(1);
			
			// The marks form a diamond: the sector and two on either side on its own orbit, one on
			// either side on the adjacent orbits, and the same sector two orbits away. The row
			// bounds checks keep the inner and outer marks inside the matrix.
			if (orbitIndex > 1) {
					int inner = orbitIndex - 2;
					availableOrbitSectors[inner, sectorIndex] = false;
			}
			if (orbitIndex > 0) {
					int inner = orbitIndex - 1;
					availableOrbitSectors[inner, sectorIndex] = false;
					availableOrbitSectors[inner, nextSector] = false;
					availableOrbitSectors[inner, prevSector] = false;
			}
			availableOrbitSectors[orbitIndex, sectorIndex] = false;
			availableOrbitSectors[orbitIndex, nextSector] = false;
			availableOrbitSectors[orbitIndex, prevSector] = false;
			availableOrbitSectors[orbitIndex, doublePrevSector] = false;
			availableOrbitSectors[orbitIndex, doubleNextSector] = false;
			if (orbitIndex < availableOrbitSectors.GetLength(0) - 1) {
					int outer = orbitIndex + 1;
					availableOrbitSectors[outer, sectorIndex] = false;
					availableOrbitSectors[outer, nextSector] = false;
					availableOrbitSectors[outer, prevSector] = false;
			}
			if (orbitIndex < availableOrbitSectors.GetLength(0) - 2) {
					int outer = orbitIndex + 2;
					availableOrbitSectors[outer, sectorIndex] = false;
			}
		}

		/// <summary>
		/// E.g. farthestOrbit 3 gives 4, and farthestOrbit 0 with MIN_WARPGATE_ORBIT 2 gives max(1,
		/// 1) = 1.
		/// </summary>
		static public int GetWarpgateOrbitIndex(Star localStar) {
		return Math.Max(localStar.farthestOrbit + 1, MIN_WARPGATE_ORBIT - 1);
		}
	
		/// <summary>
		/// Returns the (maximum) radius of the Warpgate orbit.
		/// </summary>
		/// <param name="localStar">The star we are checking agains.</param>
		/// <returns>The maximum distance from the star where the warpgate will spawn</returns>
		static public float GetWarpgateOrbitRadius(Star localStar) {
				// A black hole's ring sits beyond the outermost planetary band. Otherwise it sits
				// beyond the band just inside the warpgate index, e.g. index 4 uses
				// PLANETARY_ORBITS[3].maxOrbitRadius plus the offset.
				return ((localStar.IsBlackHole()) ? PLANETARY_ORBITS.Last().maxOrbitRadius :
		PLANETARY_ORBITS[GetWarpgateOrbitIndex(localStar)-1].maxOrbitRadius) + WARPGATE_ORBIT_RADIUS_OFFSET;
	}

	/// <summary>
	/// Keys that are absent keep their current values, and unknown keys only log a warning. Keys
	/// are cast to Scalar and orbit entries to Sequence of Mapping, so YAML of any other shape
	/// throws an InvalidCastException.
	/// </summary>
	static public void DeSerializeGlobalMapping(Mapping source) {
		if (source == null) {
			Debug.LogError("Unable to deserialize null mapping");
			return;
		}

		foreach (MappingEntry entry in source.Entries) {
			string text = ((Scalar)entry.Key).Text;
			switch (text) {
				case "PLANETARY_ORBITS":
					List<Orbit> allOrbits = new List<Orbit>();
					foreach (Mapping orbitMapping in ((Sequence)entry.Value).Entries) {
						Orbit toAdd = new Orbit();

						// Orbit is a struct, so it is filled in before Add stores a copy of it in
						// the list.
						toAdd.DeSerializeMapping(orbitMapping);
						
						allOrbits.Add(toAdd);
					}
						// The new array replaces the previous one entirely, and
						// GetSolarSystemRadius and every placement method read it from here on.
						PLANETARY_ORBITS = allOrbits.ToArray();
					break;
				case "LUNAR_ORBITS":
					List<Orbit> allLunarOrbits = new List<Orbit>();
					foreach (Mapping orbitMapping in ((Sequence)entry.Value).Entries) {
						Orbit toAdd = new Orbit();

						toAdd.DeSerializeMapping(orbitMapping);
						
						allLunarOrbits.Add(toAdd);
					}
						LUNAR_ORBITS = allLunarOrbits.ToArray();
					break;
				case "WARPGATE_ORBIT_RADIUS_OFFSET":
					WARPGATE_ORBIT_RADIUS_OFFSET = Utils.ParseFloat(entry.Value.ToString());
					break;
				case "MIN_WARPGATE_ORBIT":
					MIN_WARPGATE_ORBIT = int.Parse(entry.Value.ToString());
					break;
				case "ORBIT_SECTORS":
					// Changing ORBIT_SECTORS changes the width of every sector matrix built
					// afterwards, and with it the sector angles.
					ORBIT_SECTORS = int.Parse(entry.Value.ToString());
					break;
				case "USABLE_SECTOR_PORTION":
					USABLE_SECTOR_PORTION = Utils.ParseFloat(entry.Value.ToString());
					break;
				case "MIN_NODE_DISTANCE":
					// This entry is read with Utils.ParseFloat, like the other float entries.
					MIN_NODE_DISTANCE = Utils.ParseFloat(entry.Value.ToString());
					break;
				default:
					Debug.LogWarning("Unknown property " + ((Scalar)entry.Key).Text + " in " +
					                 System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName);
					break;
			}
		}
	}
}
}
