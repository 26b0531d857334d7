/*
 * Builds a complete galaxy from AdvancedGalaxySettings in a fixed sequence of stages. It picks a
 * galaxy type and size model, spawns sectors and their empty stars into a ConnectivityMap, and
 * links the sectors. It then reserves and fills major civilization neighbourhoods and places black
 * holes, Orion, Antaran relics, colonies, independents, pirates, monsters and minor pieces, before
 * wiring in-system navigation and naming stars. Each stage draws from its own GameRandom seeded
 * from one master generator built from bigBangSeed, so the same settings reproduce the same
 * galaxy. The chosen type, model, sector list and map live in static fields that the private
 * helpers read, so those helpers only work after GenerateGalaxy has filled them, and each new
 * generation overwrites them.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using GameCore.Utils;
using System;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Galaxy.GalaxyModels;
using Backend.Research;
using QiHe.Yaml.Grammar;
using GameCore;

namespace Backend.Galaxy
{
    /// <summary>
    /// Class containing multiple functions related to the galaxy generation
    /// Upon galaxy generation, it creates a star list that contains every star and orchestrates their generation
    /// </summary>
    public static class AdvancedGalaxyGenerator
    {
        /// <summary>
        /// Multiplier applied to both enemy separation distances in GenerateGalaxy: the
        /// scanner-based one used for major civ neighbourhoods and the smaller one used for Orion,
        /// independents, pirates and monsters. It can be replaced at runtime by
        /// DeSerializeGlobalMapping.
        /// </summary>
        public static float CIV_SEPPARATION_FACTOR = 1.5f;

        /// <summary>
        /// Stands in for the scanner range in the second enemySeparation formula, so it sets the
        /// spacing for Orion, independents, pirates and monsters rather than for major
        /// civilizations; overridable through DeSerializeGlobalMapping.
        /// </summary>
        public static float MIN_SEPPARATION_DISTANCE = 1;

        /// <summary>
        /// Set from the global mapping by DeSerializeGlobalMapping; not read anywhere in this
        /// class.
        /// </summary>
        public static int MIN_MONSTER_SOLAR_SYSTEM = 0;

        /// <summary>
        /// Set from the global mapping by DeSerializeGlobalMapping; not read anywhere in this
        /// class.
        /// </summary>
        public static int MIN_INDEPENDENT_SOLAR_SYSTEM = 0;

        /// <summary>
        /// Master generator created from bigBangSeed at the start of GenerateGalaxy. Its draws seed
        /// every per-stage generator there, and NameStars takes one more draw from it, so NameStars
        /// relies on GenerateGalaxy having created it first.
        /// </summary>
        static GameRandom rngInitializer;
        /// <summary>
        /// Galaxy type chosen by GenerateGalaxy, either the one named in the settings or a random
        /// fallback.
        /// </summary>
        static GalaxyType galaxyType;
        /// <summary>
        /// Size model picked from galaxyType.GalaxySizes. It supplies sector data, positions,
        /// connection lists and every count used by the stages and by PlaceBlackHoles and
        /// GetAntaranRelicCount.
        /// </summary>
        static INewGalaxyModel galaxyModel;
        /// <summary>
        /// Sectors in the same order as galaxyModel.SectorData. SectorConnection indices refer to
        /// positions in this list, so its order must not change after it is built.
        /// </summary>
        static List<GalacticSector> galacticSectors;
        /// <summary>
        /// Connectivity map shared by all stages and helpers. Sectors register their solar systems
        /// here, and the final in-system wiring loop iterates its solarSystems.
        /// </summary>
        static ConnectivityMap galaxyMap;

        #region Serialization methods

        /// <summary>
        /// Looks up a size entry by key inside a serialized galaxy type. It returns null when the
        /// type key is unknown or when no size has the given key, because List.Find yields null for
        /// a reference type. Unlike GenerateGalaxy, it never substitutes a random type or size.
        /// </summary>
        public static ModelledGalaxyData GetGalaxyModel(string galaxyModel, string galaxySize)
        {
            // Stays null so the early return below reports an unknown type as null.
            ModelledGalaxyData data = null;
            GalaxyType gtype = null;
            if (SerializedData<GalaxyType>.Has(galaxyModel))
                gtype = SerializedData<GalaxyType>.Get(galaxyModel);
            if (gtype == null) return (data);
            data = null;
            // Linear search over the sizes; if duplicate keys exist, the first match wins.
            data = gtype.GalaxySizes.ToList().Find(m => m.key == galaxySize);
            return (data);
        }

        #endregion

        /// <summary>
        /// Function that orchestrates the galaxy generation in multiple steps
        /// </summary>
        /// <param name="settings">The settings the game should be configured as.</param>
        /// <returns></returns>
        public static List<Star> GenerateGalaxy(Universe localUniverse, AdvancedGalaxySettings settings)
        {
            // Times the whole generation; Done and Print are called just before the method
            // returns.
            Benchmark benchmark = new Benchmark("Full galaxy generation benchmark");
            // The order of the Next calls below fixes which seed each stage receives. Inserting,
            // removing or reordering one of them changes the seeds of every later stage and
            // therefore the whole galaxy for a given bigBangSeed.
            rngInitializer = new GameRandom(settings.bigBangSeed);
            // Separate generators per stage keep a stage's number of draws from shifting the
            // random sequence seen by other stages.
            GameRandom galaxyMapAndShapeRNG = new GameRandom(rngInitializer.Next());
            // Kept as a plain int because GeneratePositions takes a seed rather than a generator.
            int galaxyModelPositionSeed = rngInitializer.Next();
            GameRandom connectivityMapRNG = new GameRandom(rngInitializer.Next());
            GameRandom majorCivShuffleRNG = new GameRandom(rngInitializer.Next());
            GameRandom majorCivRelativeComplexitySeed = new GameRandom(rngInitializer.Next());
            GameRandom blackHolesRNG = new GameRandom(rngInitializer.Next());
            GameRandom orionSeed = new GameRandom(rngInitializer.Next());
            GameRandom stellarSystemRNG = new GameRandom(rngInitializer.Next());
            GameRandom potentialIndependentRaces = new GameRandom(rngInitializer.Next());
            GameRandom monsterSeed = new GameRandom(rngInitializer.Next());
            GameRandom stellarPiecesRNG = new GameRandom(rngInitializer.Next());
            GameRandom currentRelicSeed = new GameRandom(rngInitializer.Next());

            #region Galaxy type and size selection

            if (SerializedData<GalaxyType>.Has(settings.galaxyModel))
            {
                galaxyType = SerializedData<GalaxyType>.Get(settings.galaxyModel);
            }
            else
            {
                Debug.LogWarning("Unable to find " + settings.galaxyModel + " data!! picking random galaxy type...");
                // Fallback draws from galaxyMapAndShapeRNG, so that generator's later draws differ
                // depending on whether the requested type was found.
                galaxyType = SerializedData<GalaxyType>.ToArray()[galaxyMapAndShapeRNG.Next(SerializedData<GalaxyType>.ToArray().Length)];
            }

            galaxyModel = null;
            // Size is matched by key within the chosen type; when the type itself was a random
            // fallback, a size key from the settings may not exist in it and the random size below
            // is used instead.
            galaxyModel = galaxyType.GalaxySizes.ToList().Find(m => m.key == settings.galaxySize);
            if (galaxyModel == null)
            {
                Debug.LogWarning("Unable to find " + settings.galaxySize + " data within " + galaxyType.key + "!! picking random galaxy size...");
                galaxyModel = galaxyType.GalaxySizes[galaxyMapAndShapeRNG.Next(galaxyType.GalaxySizes.Length)];
            }

            #endregion

            #region Galactic sector and solar system spawning

            // One position array per sector, indexed in step with SectorData; sectorPositions[i]
            // feeds the sector built from SectorData[i].
            Vec2[][] sectorPositions = galaxyModel.GeneratePositions(galaxyModelPositionSeed);
            // Capacity hint only; SectorCount is cast because the list constructor needs an int.
            galacticSectors = new List<GalacticSector>((int)galaxyModel.SectorCount);
            for (int i = 0; i < galaxyModel.SectorCount; i++)
            {
                galacticSectors.Add(new GalacticSector(galaxyModel.SectorData[i], sectorPositions[i]));
            }
            List<Star> galaxyStarList = new List<Star>();
            galaxyMap = new ConnectivityMap();
            // For each sector, stars are spawned before the sector is registered in the map, and
            // its stars are appended in sector order, so galaxyStarList groups stars by sector.
            for (int i = 0; i < galaxyModel.SectorCount; i++)
            {
                galacticSectors[i].SpawnEmptyStars(localUniverse);
                galaxyMap.AddSolarSystems(galacticSectors[i]);
                galaxyStarList.AddRange(galacticSectors[i].Stars);
            }
            // Stars are published to the universe before any linking, so later stages that read
            // localUniverse already see the full star list.
            localUniverse.stars = galaxyStarList;

            #endregion

            #region Inter-sector linking

            // Intra-sector lanes are built first, each sector with its own seed, so the frontier
            // search below works on sectors that are already internally connected.
            for (int i = 0; i < galaxyModel.SectorCount; i++)
            {
                galacticSectors[i].CreateBlueStarLanes(galaxyMap, settings, connectivityMapRNG.Next());
            }

            List<SectorConnection> potentialSectorConnections = galaxyModel.GetSectorConnections().ToList();
            List<SectorConnection> applicableSectorConnections = new List<SectorConnection>();

            // Builds every index pair (i, j) with j starting at i, self-pairs included, for the
            // first Count - 1 sectors. For 3 sectors it yields (0,0), (0,1), (0,2), (1,1), (1,2).
            // PlaceBlackHoles uses this list as its pool of candidate pairs.
            for (int i = 0; i < galacticSectors.Count - 1; i++)
            {
                for (int j = i; j < galacticSectors.Count; j++)
                {
                    applicableSectorConnections.Add(new SectorConnection(i, j));
                }
            }

            // When the model gives no explicit connection list, every applicable pair is tried as
            // a sector link.
            if (potentialSectorConnections == null)
                potentialSectorConnections = new List<SectorConnection>(applicableSectorConnections);

            // Walks backwards so RemoveAt(i) does not shift entries that are still to be visited.
            // Pairs without any frontier candidate are dropped, so afterwards the list holds only
            // sector pairs that actually got links; PlaceBlackHoles later uses it to avoid pairs
            // already linked.
            for (int i = potentialSectorConnections.Count - 1; i >= 0; i--)
            {
                GalacticSector[] pair = new GalacticSector[2]
                {galacticSectors[potentialSectorConnections[i].sectorAIndex], galacticSectors[potentialSectorConnections[i].sectorBIndex]};
                // Candidate links between the two sectors, limited by the pair's wormholeReach.
                List<InterstellarConnection> connections =
                    GalacticSector.GetFrontierPairs(pair, galaxyMap, potentialSectorConnections[i].wormholeReach);
                if (connections.Count == 0)
                {
                    Debug.LogWarning("Removing sector connectivity mapping between two sectors with no valid frontier pair");
                    potentialSectorConnections.RemoveAt(i);
                    continue;
                }
                // A maxConnectionCount of 0 means no limit. For example, with 5 candidate links a
                // limit of 2 creates the first 2, while a limit of 8 creates all 5 because the
                // loop also stops at connections.Count.
                int connectionCount = potentialSectorConnections[i].maxConnectionCount == 0
                                          ? connections.Count
                                          : potentialSectorConnections[i].maxConnectionCount;
                for (int j = 0; j < connectionCount && j < connections.Count; j++)
                {
                    connections[j].CreateConnection();
                }
            }
            // Runs once after every sector pair has been processed, so the map cleanup sees all
            // links created above.
            galaxyMap.CleanDiscardedConnections();

            #endregion

            #region Major Civilizations

            // Civilizations are created on the universe first; the loop below then shuffles them
            // by repeatedly drawing a random remaining entry, so majorCivAxis is a permutation
            // whose order decides which sector each civ goes to.
            localUniverse.AddCivilizations(settings.majorCivilizations, settings.gameStartPoint);
            List<MajorCivilization> shuffledCivList = localUniverse.MajorCivilizations.ToList();
            List<MajorCivilization> majorCivAxis = new List<MajorCivilization>();
            while (shuffledCivList.Count > 0)
            {
                int tmp = majorCivShuffleRNG.Next(shuffledCivList.Count);
                majorCivAxis.Add(shuffledCivList[tmp]);
                shuffledCivList.RemoveAt(tmp);
            }

            // Sectors flagged for major civs. If none are flagged, every sector is used, with an
            // error logged so the data can be corrected.
            List<GalacticSector> majorCivEligibleSectors = galacticSectors.Where(m => m.SectorData.AllowMajorCivs).ToList();
            if (majorCivEligibleSectors.Count == 0)
            {
                Debug.LogError("No sector in " + galaxyModel.Name +
                               " is tagged as eligible for player home stars, at least one sector must be, assuming all sectors as valid as failsafe");
                majorCivEligibleSectors.AddRange(galacticSectors);
            }

            // Minimum separation in degrees between civ home stars, interpolated from the number
            // of civs between the model's max and min degrees.
            int playerSeparation = GetPlayerSeparation(galaxyModel, majorCivAxis.Count);
            // Distance-based spacing from the largest scanner range, twice the star detection
            // distance and a solar system radius, scaled by CIV_SEPPARATION_FACTOR. It is used for
            // major civ neighbourhoods and is replaced further down by a smaller value for other
            // factions.
            float enemySeparation = (localUniverse.GetMaximumScannerRange() + 2 * NavigationNode.STAR_DETECTION_DISTANCE + SolarSystemGenerator.GetSolarSystemRadius()) *
                                    CIV_SEPPARATION_FACTOR;
            List<Neighbourhood> assignedNeighbourhoods = new List<Neighbourhood>();
            // Reserves spots round robin. For example, 5 civs over 2 eligible sectors gives sector
            // 0 three reservations (i = 0, 2, 4) and sector 1 two.
            for (int i = 0; i < majorCivAxis.Count; i++)
            {
                majorCivEligibleSectors[i % majorCivEligibleSectors.Count].ReserveCivSpot();
            }
            // Sectors assign neighbourhoods in order, each receiving the neighbourhoods already
            // assigned by earlier sectors so it can keep its own apart from them. A null result
            // aborts the whole generation with an exception.
            for (int i = 0; i < majorCivEligibleSectors.Count; i++)
            {
                IEnumerable<Neighbourhood> result = majorCivEligibleSectors[i].AssignPlayerNeighbourhoods(majorCivRelativeComplexitySeed.Next(), playerSeparation, enemySeparation,
                                                                                                          assignedNeighbourhoods.ToArray(), galaxyMap);
                if (result != null)
                {
                    assignedNeighbourhoods.AddRange(result);
                }
                else
                {
                    throw new Exception("Critical error, could not assign civilization neighbourhoods!");
                }
            }

            // The spawnEarlyGamePlanets setting is passed as the forceHostileSpawn flag, so it
            // also switches on the placement that puts a hostile civ next to the player.
            AssignCivsToNeighbourhoods(majorCivAxis, majorCivEligibleSectors, majorCivRelativeComplexitySeed, assignedNeighbourhoods,
                                       settings.spawnEarlyGamePlanets);

            #endregion

            #region Black hole placement

            // Receives both the pruned list of linked sector pairs and the full pair list;
            // PlaceBlackHoles prefers pairs from the full list that are not already linked.
            if (galaxyModel.MaxBlackHolePairs > 0)
                PlaceBlackHoles(settings, potentialSectorConnections, applicableSectorConnections, blackHolesRNG);

            ////Assign Orion location
            enemySeparation = (MIN_SEPPARATION_DISTANCE + 2 * NavigationNode.STAR_DETECTION_DISTANCE + SolarSystemGenerator.GetSolarSystemRadius()) *
                              CIV_SEPPARATION_FACTOR;
            // From here on, enemySeparation uses MIN_SEPPARATION_DISTANCE instead of the largest
            // scanner range, and this value is what the Orion, independent, pirate and monster
            // placement below receives. Orion's sector is random among the flagged sectors, or the
            // first sector when none is flagged.
            List<GalacticSector> orionCapEligible = galacticSectors.Where(m => m.SectorData.AllowOrion).ToList();
            GalacticSector orionSector = null;
            if (orionCapEligible.Count == 0)
                orionSector = galacticSectors[0];
            else
                orionSector = orionCapEligible[orionSeed.Next(orionCapEligible.Count)];

            // Only runs when an Orion civilization exists in the universe. Its home star is chosen
            // in the picked sector, kept at the model's civ degrees of separation from the major
            // civ neighbourhoods.
            if (localUniverse.GetCivilizationByRaceKey(OrionCivilization.RACE_KEY) != null)
                localUniverse.GetCivilizationByRaceKey(OrionCivilization.RACE_KEY).homeStar = orionSector.ChooseOrionSystem(orionSeed.Next(),
                                                                                                                            galaxyModel.CivDegreesOfSepparation,
                                                                                                                            enemySeparation,
                                                                                                                            assignedNeighbourhoods.ToArray(),
                                                                                                                            galaxyMap);
            ////Assign Antaran ruins systems
            if (settings.spawnAntarans)
            {
                // Sectors allowed to hold Antaran relics; all sectors are used when none is
                // flagged.
                List<GalacticSector> antaranRelicEligible = galacticSectors.Where(sector => sector.SectorData.AllowAntaranRelics).ToList();
                if (antaranRelicEligible.Count == 0)
                {
                    Debug.LogWarning("No sector in " + galaxyModel.Name +
                               " is tagged as eligible for player home stars, at least one sector must be, assuming all sectors as valid as failsafe");
                    antaranRelicEligible.AddRange(galacticSectors);
                }

                // The relic count is based on the number of major civs plus the model's
                // MinorCivCount, not on how many independents are actually placed later.
                int currentRelicsCount = GetAntaranRelicCount(galaxyModel, localUniverse.MajorCivilizations.ToArray().Length + galaxyModel.MinorCivCount);

                // One relic system per iteration, round robin across eligible sectors, each with a
                // fresh seed. For example, 5 relics over 2 sectors gives sector 0 three calls and
                // sector 1 two.
                for (int i = 0; i < currentRelicsCount; i++)
                { 
                    antaranRelicEligible[i % antaranRelicEligible.Count].ChooseRelicSystems(currentRelicSeed.Next(), assignedNeighbourhoods.ToArray(), galaxyMap);
                }
            }
            #endregion

            #region Major Empires (colonies and starting fleets)

            // For each sector in turn: colonies and starting fleets, then general star population,
            // then early-game planets. Each call takes a new stellarSystemRNG draw, so changing
            // the order of sectors or calls changes the result. GalaxyAge is looked up by the
            // settings key.
            for (int i = 0; i < galacticSectors.Count; i++)
            {
                galacticSectors[i].PlaceCivColoniesAndFleets(
                    localUniverse, stellarSystemRNG.Next(),
                    galaxyMap, SerializedData<GalaxyAge>.Get(settings.galaxyAge),
                    settings.gameStartPoint, settings.useTutorialData, settings.spawnEarlyGamePlanets);
                galacticSectors[i].PopulateStars(localUniverse, settings.galaxyAge, settings.planetaryDensity, galaxyMap, stellarSystemRNG.Next(),
                                                 settings.spawnEarlyGamePlanets);
                galacticSectors[i].SpawnEarlyGamePlanets(stellarSystemRNG.Next(), galaxyModel.EarlyGamePlanetCount,
                                             SerializedData<GalaxyAge>.Get(settings.galaxyAge), settings.spawnEarlyGamePlanets, galaxyMap);
            }

            #endregion

            #region Minor Factions (planets)

            if (settings.spawnIndependentPlanets)
            {
                // Sectors allowed to host independents; all sectors are used when none is flagged.
                List<GalacticSector> minorCivEligibleSectors = galacticSectors.Where(m => m.SectorData.AllowMinorCivs).ToList();
                if (minorCivEligibleSectors.Count == 0)
                {
                    Debug.LogWarning("No sector in " + galaxyModel.Name +
                               " is tagged as eligible for player home stars, at least one sector must be, assuming all sectors as valid as failsafe");
                    minorCivEligibleSectors.AddRange(galacticSectors);
                }

                List<string> shuffledCivs = new List<string>();
                // Candidate races are the serialized RaceTypes of the independent type. They are
                // shuffled by random draws without replacement, so each race appears once in
                // shuffledCivs.
                List<RaceType> licitCivs =
                    SerializedData<RaceType>.ToArray().Where(r => r.type == IndependentCivilization.TYPE)
                                               .ToList();
                while (licitCivs.Count > 0)
                {
                    int tmp = potentialIndependentRaces.Next(licitCivs.Count);
                    shuffledCivs.Add(licitCivs[tmp].key);
                    licitCivs.RemoveAt(tmp);
                }

                // Places min(MinorCivCount, number of races) independents. Each goes to the
                // eligible sector with the fewest independents at that moment, and the stable sort
                // sends ties to the earlier sector. For example, 3 empty sectors receive one civ
                // each, in order.
                for (int i = 0; i < galaxyModel.MinorCivCount && i < shuffledCivs.Count; i++)
                {
                    GalacticSector[] sorted = minorCivEligibleSectors.OrderBy(m => m.MinorCivCount).ToArray();
                    sorted[0].AddMinorCivilization(new IndependentCivilization(shuffledCivs[i], localUniverse,
                                                                               new GameRandom(potentialIndependentRaces.Next()), settings));
                }

                // Runs over every sector, not only the eligible ones; sectors without independents
                // are skipped, and each remaining one picks systems away from major civ
                // neighbourhoods using the reduced enemySeparation.
                for (int i = 0; i < galacticSectors.Count; i++)
                {
                    if (galacticSectors[i].MinorCivCount > 0)
                        galacticSectors[i].ChooseMinorCivSystems(galaxyMap, enemySeparation, assignedNeighbourhoods.ToArray(),
                                                                 potentialIndependentRaces.Next());
                }
            }

            #endregion

            #region Pirate factions (star factions)

            // Pirate systems are only chosen in major civ eligible sectors, one call per sector.
            if (settings.spawnPirates)
            {
                for (int i = 0; i < majorCivEligibleSectors.Count; i++)
                {
                    majorCivEligibleSectors[i].ChoosePirateSystems(enemySeparation, assignedNeighbourhoods.ToArray(), galaxyMap);
                }
            }

            #endregion

            #region Monsters

            // Sectors allowed to host monsters; all sectors are used when none is flagged.
            if (settings.spawnMonsters)
            {
                List<GalacticSector> monsterEligibleSectors = galacticSectors.Where(m => m.SectorData.AllowMonsters).ToList();
                if (monsterEligibleSectors.Count == 0)
                {
                    Debug.LogWarning("No sector in " + galaxyModel.Name +
                               " is tagged as eligible for player home stars, at least one sector must be, assuming all sectors as valid as failsafe");
                    monsterEligibleSectors.AddRange(galacticSectors);
                }

                // The counter only advances when a placement succeeds. A sector that fails is
                // removed, so the loop ends once MonsterCount monsters are placed or no sector is
                // left.
                for (int i = 0; i < galaxyModel.MonsterCount;)
                {
                    if (monsterEligibleSectors.Count == 0)
                    {
                        Debug.LogError("Ran out of eligible sectors before placing all monsters!");
                        break;
                    }
                    // Because LINQ sorts are stable, the second sort becomes the primary key and
                    // the first survives as the tie-breaker. Sectors with the most major civs come
                    // first, and among equals the one with the fewest monsters.
                    monsterEligibleSectors = monsterEligibleSectors.OrderBy(sector => sector.MonsterCount).OrderByDescending(sector => sector.MajorCivCount)
                                                                   .ToList();
                    if (monsterEligibleSectors.First().ChooseMonsterSystems(galaxyMap, enemySeparation, assignedNeighbourhoods.ToArray(), monsterSeed.Next()))
                    {
                        i++;
                        continue;
                    }

                    monsterEligibleSectors.RemoveAt(0);
                }
            }

            #endregion

            // Minor pieces are placed last, after every faction has claimed its systems, with one
            // seed per sector.
            for (int i = 0; i < galacticSectors.Count; i++)
            {
                galacticSectors[i].PlaceMinorPieces(localUniverse, stellarPiecesRNG.Next(), galaxyMap, SerializedData<GalaxyAge>.Get(settings.galaxyAge),
                                                    settings.gameStartPoint);
            }

            #region Star organization

            // Warp gate orbits are compressed in every sector before each system collapses its
            // gates and has its orbit angles rebalanced, which uses further draws from
            // stellarSystemRNG.
            for (int i = 0; i < galacticSectors.Count; i++)
            {
                galacticSectors[i].CompressWarpgateOrbits();
            }
            for (int k = 0; k < galaxyMap.solarSystems.Count; k++)
            {
                galaxyMap.solarSystems[k].CollapseWarpGates();
                SolarSystemGenerator.BalanceAnglesByDistance(stellarSystemRNG.Next(), galaxyMap.solarSystems[k]);
            }

            // Wires navigation inside each system: every child of the star is linked to all its
            // siblings, and the Remove call drops the self-link that AddRange just added. Around a
            // black hole the star is also linked both ways with every child.
            foreach (SolarSystem system in galaxyMap.solarSystems)
            {
                if (system.star.IsBlackHole())
                {
                    system.star.connections.AddRange(system.star.Childs);
                }
                foreach (NavigationNode node in system.star.Childs)
                {
                    if (system.star.IsBlackHole())
                    {
                        node.connections.Add(system.star);
                    }
                    node.connections.AddRange(system.star.Childs);
                    node.connections.Remove(node);
                }
            }

            #endregion

            // Anomalies are generated once the full layout and wiring exist, followed by naming.
            Anomaly.OnGalaxyGeneration(localUniverse);
            // Naming runs last so that civilization home stars already exist and can take their
            // race's home system name.
            NameStars(galaxyStarList, localUniverse.civilizations.ToArray());
            benchmark.Done();
            benchmark.Print();
            return galaxyStarList;
        }

        /// <summary>
        /// Computes min + ceil((max - min) * weighted / 135), where weighted is MinStarCount times
        /// the galaxy size factor plus civilizationCount times the civ factor, then clamps to the
        /// min..max range. For example, with min 2, max 6 and a weighted sum of 67.5, the result is
        /// 2 + ceil(4 * 67.5 / 135) = 4; a sum of 135 or more reaches the max.
        /// </summary>
        private static int GetAntaranRelicCount(INewGalaxyModel galaxyModel, int civilizationCount)
        {
            int minRelics = AntaranCivilization.ANTARAN_RUINS_MIN;
            minRelics += (int) Math.Ceiling((double) ((AntaranCivilization.ANTARAN_RUINS_MAX - AntaranCivilization.ANTARAN_RUINS_MIN) *
                                                      (galaxyModel.MinStarCount * AntaranCivilization.GALAXY_SIZE_TO_RELIC_FACTOR +
                                                       civilizationCount * AntaranCivilization.CIVS_TO_RELIC_FACTOR) / 135f));
            return Math.Min(Math.Max(minRelics, AntaranCivilization.ANTARAN_RUINS_MIN), AntaranCivilization.ANTARAN_RUINS_MAX);
        }

        #region Helper functions

        /// <summary>
        /// Two modes. In the normal mode civs go round robin to sectors in their shuffled order. In
        /// the forced-hostile mode, a single-player game with more than one civ puts the human
        /// player on a random neighbourhood and a low-disposition rival on the nearest one. The
        /// caller's assignedNeighbourhoods list is cleared and refilled in that mode, so
        /// GenerateGalaxy sees the rebuilt list afterwards.
        /// </summary>
        private static void AssignCivsToNeighbourhoods(List<MajorCivilization> shuffledCivList, List<GalacticSector> majorCivSpawnEligibleSectors, GameRandom neighbourhoodRNG,
                                                       List<Neighbourhood> assignedNeighbourhoods, bool forceHostileSpawn)
        {
            // The hostile placement needs a human player and at least one rival, so it only
            // applies in single-player games with at least two civs.
            if (forceHostileSpawn && NetworkLayer.Get().IsSinglePlayer() && shuffledCivList.Count > 1)
            {
                //Find any player civ
                MajorCivilization playerCiv = shuffledCivList.Find(civ => !civ.player.IsAIPlayer());
                //get 2 random civs
                List<MajorCivilization> hostileCivs =
                    shuffledCivList.Where(civ => civ != playerCiv)
                                   .OrderBy(civ => civ.race.racialBiases.ContainsKey(playerCiv.race.key)
                                                       ? civ.race.racialBiases[playerCiv.race.key].initialDisposition
                                                       : SerializedData<RacialBias>.Get("bias_neutral").initialDisposition).ToList();
                // Rivals are sorted by their initial disposition toward the player's race, lowest
                // first, with the neutral bias as the default when a race has no specific entry.
                // The rival is drawn from among the first min(2, count) entries.
                MajorCivilization hostileCivLuckier = hostileCivs[neighbourhoodRNG.Next(0, Math.Min(2, hostileCivs.Count))];

                // Both chosen civs are removed so the general placement loop below does not place
                // them a second time.
                shuffledCivList.Remove(playerCiv);
                shuffledCivList.Remove(hostileCivLuckier);

                // Rebuilds the list from every eligible sector's local neighbourhoods, so the
                // player's home can be any reserved neighbourhood in the galaxy.
                assignedNeighbourhoods.Clear();
                for (int i = 0; i < majorCivSpawnEligibleSectors.Count; i++)
                {
                    assignedNeighbourhoods.AddRange(majorCivSpawnEligibleSectors[i].GetLocalNeighbourhoods());
                }

                Star playerHomeStar = assignedNeighbourhoods[neighbourhoodRNG.Next(assignedNeighbourhoods.Count)].homeStar;
                // The owning sector is found by checking which sector's stars contain the chosen
                // home star.
                majorCivSpawnEligibleSectors.Find(sector => sector.Stars.Contains(playerHomeStar)).AddMajorCivilization(playerCiv, playerHomeStar);

                // Reads the galaxyMap static field, so this helper depends on GenerateGalaxy
                // having built the map.
                SolarSystem playerSystem = galaxyMap.GetSolarSystem(playerCiv.homeStar);
                // Picks the other neighbourhood with the fewest degrees of separation from the
                // player's system, and places the rival there.
                Neighbourhood closeNeighbourhood =
                    assignedNeighbourhoods.Where(neighbourhood => neighbourhood.homeStar != playerCiv.homeStar)
                                          .OrderBy(neigbourhood => galaxyMap.GetDegreesOfSeparation(playerSystem, galaxyMap.GetSolarSystem(neigbourhood.homeStar)))
                                          .First();
                majorCivSpawnEligibleSectors.Find(sector => sector.Stars.Contains(closeNeighbourhood.homeStar)).AddMajorCivilization(hostileCivLuckier, closeNeighbourhood.homeStar);

                // Each remaining civ goes to the first sector whose AddMajorCivilization reports
                // success, with sectors tried in eligible order.
                for (int i = 0; i < shuffledCivList.Count; i++)
                {
                    for (int j = 0; j < majorCivSpawnEligibleSectors.Count; j++)
                    {
                        if (majorCivSpawnEligibleSectors[j].AddMajorCivilization(shuffledCivList[i])) break;
                    }
                }
                // Rebuilt again after placement so the caller's list reflects the sectors'
                // neighbourhoods once every civ is placed.
                assignedNeighbourhoods.Clear();
                for (int i = 0; i < majorCivSpawnEligibleSectors.Count; i++)
                {
                    assignedNeighbourhoods.AddRange(majorCivSpawnEligibleSectors[i].GetLocalNeighbourhoods());
                }
            }
            else
            {
                // Round robin in shuffled order, matching the reservation pattern used before
                // neighbourhoods were assigned.
                for (int i = 0; i < shuffledCivList.Count; i++)
                {
                    majorCivSpawnEligibleSectors[i % majorCivSpawnEligibleSectors.Count].AddMajorCivilization(shuffledCivList[i]);
                }
            }
        }

        /// <summary>
        /// The fixed MinPlayerCount of 2 anchors the interpolation. civCount above MaxPlayerCount
        /// extrapolates below the min; for example, max 8, min 4, max players 6 and 8 civs give (1
        /// - 6/4) * 4 + 4 = 2. The final cast truncates, so 6.5 becomes 6.
        /// </summary>
        private static int GetPlayerSeparation(INewGalaxyModel galaxyModel, int civCount)
        {
            float MaxPlayerCount = galaxyModel.MaxPlayerCount;
            float MinPlayerCount = 2;
            float MaxSepparation = galaxyModel.MaxDegreesOfSepparation;
            float MinSepparation = galaxyModel.CivDegreesOfSepparation;
            float sepparation = 0;
            float sepparationDifference = MaxSepparation - MinSepparation;
            float playerDifference = MaxPlayerCount - MinPlayerCount;

            // Linear interpolation: 2 civs gives the model's max separation and MaxPlayerCount
            // civs gives the min. For example, max 8, min 4, max players 6 and 4 civs give (1 -
            // 2/4)*4 + 4 = 6. When MaxPlayerCount is 2, the max separation is used.
            if (playerDifference <= 0) return (int)MaxSepparation;
            sepparation = (1.0f - ((float)(civCount - MinPlayerCount) / playerDifference)) * sepparationDifference + MinSepparation;
            return (int)sepparation;
        }

        /// <summary>
        /// Creates black holes joining sector pairs. The number of pairs is drawn between the
        /// model's min and max, and this reads the static galacticSectors, galaxyModel and
        /// galaxyMap set by GenerateGalaxy.
        /// </summary>
        private static void PlaceBlackHoles(AdvancedGalaxySettings settings, List<SectorConnection> sectorConnectivityMap,
                                            List<SectorConnection> possibleConnectionPairs, GameRandom blackHoleRNG)
        {
            Benchmark benchmark = new Benchmark("Black hole generation benchmark");
            // With no sector flagged for black holes, the method only logs and returns without
            // creating any.
            int numberOfEligibleSectors = galacticSectors.Count(m => m.SectorData.AllowBlackHoles);
            if (numberOfEligibleSectors == 0)
            {
                if (galaxyModel.MinBlackHolePairs > 0)
                {
                    Debug.LogError("The galaxy model requests a minimum of " + galaxyModel.MinBlackHolePairs +
                                   " black hole pairs, but has no sectors set to allow black holes! At least 1 is required");
                }
                else
                {
                    Debug.LogWarning("Galaxy has no sectors allowing black holes, but allows a minimum black hole count of " + galaxyModel.MinBlackHolePairs +
                                     ", no pairs will be generated");
                }
                benchmark.Done();
                benchmark.Print();
                return;
            }
            int blackHolePairCount = blackHoleRNG.Next((int)galaxyModel.MinBlackHolePairs, (int)galaxyModel.MaxBlackHolePairs);
            // With several eligible sectors, a candidate pair must join two different sectors that
            // both allow black holes and must not already be a sector link. If nothing qualifies,
            // any pair where both sides allow black holes is used, self-pairs included.
            if (numberOfEligibleSectors > 1)
            {
                List<SectorConnection> eligibleConnectivityStack =
                    possibleConnectionPairs.Where(
                        m => galacticSectors[m.sectorAIndex] != galacticSectors[m.sectorBIndex] && galacticSectors[m.sectorAIndex].SectorData.AllowBlackHoles &&
                             galacticSectors[m.sectorBIndex].SectorData.AllowBlackHoles && !sectorConnectivityMap.Contains(m)).ToList();
                if (eligibleConnectivityStack.Count == 0)
                {
                    eligibleConnectivityStack =
                        possibleConnectionPairs.Where(m => galacticSectors[m.sectorAIndex].SectorData.AllowBlackHoles &&
                                                           galacticSectors[m.sectorBIndex].SectorData.AllowBlackHoles).ToList();
                    Debug.LogError("Impossible scenario, two or more sectors allow black holes but no pair could be resolved :S");
                }
                // Pairs are taken in list order, at most one black hole per pair, so the count
                // created is the smaller of the drawn count and the number of candidate pairs.
                for (int i = 0; i < Math.Min(eligibleConnectivityStack.Count, blackHolePairCount); i++)
                {
                    GalacticSector[] pair = new GalacticSector[2]
                        {galacticSectors[eligibleConnectivityStack[i].sectorAIndex], galacticSectors[eligibleConnectivityStack[i].sectorBIndex]};
                    GalacticSector.CreateBlackHole(pair, galaxyMap, settings, blackHoleRNG.Next(), galaxyModel.BlackHoleSeparation);
                }
            }
            else
            {
                // With a single eligible sector, every black hole pair is created inside that one
                // sector.
                GalacticSector candidate = galacticSectors.Where(m => m.SectorData.AllowBlackHoles).First();
                GalacticSector[] pairCandidate = new GalacticSector[2] {candidate, candidate};
                for (int i = 0; i < blackHolePairCount; i++)
                {
                    GalacticSector.CreateBlackHole(pairCandidate, galaxyMap, settings, blackHoleRNG.Next(), galaxyModel.BlackHoleSeparation);
                }
            }
            benchmark.Done();
            benchmark.Print();
        }

        /// <summary>
        /// Names each star from a per-type pool drawn at random without replacement. Once a type's
        /// pool runs out, further stars of that type take the type's name, and stars of types with
        /// no names also get the type name. Civ home stars are then renamed to their race's home
        /// system name, and planets are sorted on each star as it is named.
        /// </summary>
        private static void NameStars(List<Star> starCollection, Civilization[] civilizations)
        {
            Dictionary<string, List<string>> namingHeap = new Dictionary<string, List<string>>();
            StarType[] starTypes = SerializedData<StarType>.ToArray();
            // Copies the serialized name arrays, so removing used names does not alter the
            // StarType data.
            foreach (StarType starType in starTypes) namingHeap.Add(starType.key, starType.names.ToList());
            // The next draw from the master generator after the twelve seeds taken in
            // GenerateGalaxy, so naming is also reproducible from bigBangSeed.
            GameRandom rng = new GameRandom(rngInitializer.Next());
            for (int i = 0; i < starCollection.Count; i++)
            {
                StarType starType = starCollection[i].starType;
                int index = rng.Next(namingHeap[starType.key].Count);
                if (namingHeap[starType.key].Count == 0)
                {
                    string name = starType.name;
                    starCollection[i].Name = name;
                }
                else
                {
                    string name = namingHeap[starType.key][index];
                    namingHeap[starType.key].RemoveAt(index);
                    starCollection[i].Name = name;
                }
                starCollection[i].SortPlanets();
            }

            // Runs after all stars are named, so a race's home system name overrides any pool name
            // that home star received.
            foreach (Civilization civ in civilizations)
            {
                if (civ.race.homeSystem != null)
                {
                    civ.homeStar.Name = civ.race.homeSystem;
                }
            }
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Pseudo editor function that can be executed within the game
        /// </summary>
        /// <param name="galaxyStars">The current star list.</param>
        public static void PrintGalaxyStatistics(Star[] galaxyStars)
        {
            // Creates or overwrites postGalaxyGeneration.log in the process working directory,
            // with no sharing allowed while it is open.
            System.IO.Stream fs = new System.IO.FileStream("postGalaxyGeneration.log", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
            System.IO.StreamWriter stageStream = new System.IO.StreamWriter(fs);

            // Counters for the report. The flat tables are pre-filled from serialized data so
            // types with no stars or planets still print with a zero, while the nested cross
            // tables are filled only as planets are seen.
            Dictionary<StarType, int> starPerTypeCount = new Dictionary<StarType, int>();
            Dictionary<int, int> starPerPlanetCount = new Dictionary<int, int>();
            Dictionary<PlanetSizeType, int> planetPerSize = new Dictionary<PlanetSizeType, int>();
            Dictionary<PlanetBiomeType, int> planetPerType = new Dictionary<PlanetBiomeType, int>();
            Dictionary<PlanetMineralRichnessType, int> planetPerRichnessType = new Dictionary<PlanetMineralRichnessType, int>();
            Dictionary<PlanetSizeType, Dictionary<PlanetMineralRichnessType, int>> planetRichnessTypePerSize = new Dictionary<PlanetSizeType, Dictionary<PlanetMineralRichnessType, int>>();
            Dictionary<PlanetBiomeType, Dictionary<PlanetMineralRichnessType, int>> planetRichnessTypePerBiomeType = new Dictionary<PlanetBiomeType, Dictionary<PlanetMineralRichnessType, int>>();
            Dictionary<PlanetBiomeType, Dictionary<PlanetSizeType, int>> planetSizePerBiomeType = new Dictionary<PlanetBiomeType, Dictionary<PlanetSizeType, int>>();
            List<Planet> planetList = new List<Planet>();
            int noPlanetSystems = 0;

            StarType[] starTypes = SerializedData<StarType>.ToArray();
            foreach (StarType starType in starTypes)
            {
                if (!starPerTypeCount.ContainsKey(starType)) starPerTypeCount.Add(starType, 0);
            }
            PlanetSizeType[] planetSizeTypes;
            SerializedData<PlanetSizeType>.ToArray(out planetSizeTypes);
            foreach (PlanetSizeType planetSizeType in planetSizeTypes)
            {
                if (!planetPerSize.ContainsKey(planetSizeType)) planetPerSize.Add(planetSizeType, 0);
            }
            PlanetBiomeType[] planetBiomeTypes;
            SerializedData<PlanetBiomeType>.ToArray(out planetBiomeTypes);
            foreach (PlanetBiomeType planetBioType in planetBiomeTypes)
            {
                if (!planetPerType.ContainsKey(planetBioType)) planetPerType.Add(planetBioType, 0);
            }
            PlanetMineralRichnessType[] planetRichnessTypes;
            SerializedData<PlanetMineralRichnessType>.ToArray(out planetRichnessTypes);
            foreach (PlanetMineralRichnessType planetRichnessType in planetRichnessTypes)
            {
                if (!planetPerRichnessType.ContainsKey(planetRichnessType)) planetPerRichnessType.Add(planetRichnessType, 0);
            }


            // One pass over the stars: counts stars per type and per planet count, collects
            // planets for the rating list, and tallies each non-null planet into every flat and
            // cross table.
            for (int i = 0; i < galaxyStars.Length; i++)
            {
                Star star = galaxyStars[i];
                planetList.AddRange(star.planets);
                // Guards against a star type that is absent from serialized data, which would
                // otherwise have no counter.
                if (!starPerTypeCount.ContainsKey(star.starType)) starPerTypeCount.Add(star.starType, 0);
                starPerTypeCount[star.starType] = starPerTypeCount[star.starType] + 1;
                if (star.GetPlanets().Count == 0) noPlanetSystems++;
                // Systems are bucketed by planet count from GetPlanets; for example, three stars
                // with 2 planets give the entry 2 -> 3.
                if (starPerPlanetCount.ContainsKey(star.GetPlanets().Count))
                    starPerPlanetCount[star.GetPlanets().Count] = starPerPlanetCount[star.GetPlanets().Count] + 1;
                else
                    starPerPlanetCount.Add(star.GetPlanets().Count, 1);
                for (int j = 0; j < star.planets.Count; j++)
                {
                    if (star.planets[j] == null) 
                        continue;
                    
                    //Size
                    planetPerSize[star.planets[j].size] = planetPerSize[star.planets[j].size] + 1;
                    //Biome 
                    planetPerType[star.planets[j].biome] = planetPerType[star.planets[j].biome] + 1;
                    //MineralRichness 
                    planetPerRichnessType[star.planets[j].mineralRichness] = planetPerRichnessType[star.planets[j].mineralRichness] + 1;
                    //Richness over size
                    if (!planetRichnessTypePerSize.ContainsKey(star.planets[j].size))
                        planetRichnessTypePerSize.Add(star.planets[j].size, new Dictionary<PlanetMineralRichnessType, int>());
                    if (!planetRichnessTypePerSize[star.planets[j].size].ContainsKey(star.planets[j].mineralRichness))
                        planetRichnessTypePerSize[star.planets[j].size].Add(star.planets[j].mineralRichness, 0);
                    planetRichnessTypePerSize[star.planets[j].size][star.planets[j].mineralRichness] =
                        planetRichnessTypePerSize[star.planets[j].size][star.planets[j].mineralRichness] + 1;
                    //Richness over biome
                    if (!planetRichnessTypePerBiomeType.ContainsKey(star.planets[j].biome))
                        planetRichnessTypePerBiomeType.Add(star.planets[j].biome, new Dictionary<PlanetMineralRichnessType, int>());
                    if (!planetRichnessTypePerBiomeType[star.planets[j].biome].ContainsKey(star.planets[j].mineralRichness))
                        planetRichnessTypePerBiomeType[star.planets[j].biome].Add(star.planets[j].mineralRichness, 0);
                    planetRichnessTypePerBiomeType[star.planets[j].biome][star.planets[j].mineralRichness] =
                        planetRichnessTypePerBiomeType[star.planets[j].biome][star.planets[j].mineralRichness] + 1;
                    //Size over biome
                    if (!planetSizePerBiomeType.ContainsKey(star.planets[j].biome))
                        planetSizePerBiomeType.Add(star.planets[j].biome, new Dictionary<PlanetSizeType, int>());
                    if (!planetSizePerBiomeType[star.planets[j].biome].ContainsKey(star.planets[j].size))
                        planetSizePerBiomeType[star.planets[j].biome].Add(star.planets[j].size, 0);
                    planetSizePerBiomeType[star.planets[j].biome][star.planets[j].size] = planetSizePerBiomeType[star.planets[j].biome][star.planets[j].size] + 1;
                }
            }

            stageStream.WriteLine("============= Composition of the universe =============");

            int starCount = 0;
            int planetCount = 0;
            stageStream.WriteLine("\n----- Number of stars per star type -----");
            stageStream.WriteLine("Star\tAmount");
            // Total star count is summed from the per-type table while printing it.
            foreach (StarType starType in starPerTypeCount.Keys)
            {
                starCount += starPerTypeCount[starType];
                stageStream.WriteLine(
                    StringEnrichment.Format(
                        "{0}\t{1}",
                        Localization.Get().GetText(starType.name), starPerTypeCount[starType]));
            }

            stageStream.WriteLine("\n----- Number of solar systems with each planet count -----");
            stageStream.WriteLine("Planets\tStars");
            foreach (int planetCountForSystem in starPerPlanetCount.Keys)
            {
                stageStream.WriteLine(
                    StringEnrichment.Format(
                        "{0}\t{1}",
                        planetCountForSystem, starPerPlanetCount[planetCountForSystem]));
            }

            stageStream.WriteLine("\n----- Planet count per size -----");
            stageStream.WriteLine("Size\tAmount");
            foreach (PlanetSizeType size in planetPerSize.Keys)
            {
                // Total planet count is summed from the per-size table, so it only covers non-null
                // planets.
                planetCount += planetPerSize[size];
                stageStream.WriteLine(
                    StringEnrichment.Format(
                        "{0}\t{1}",
                        Localization.Get().GetText(size.name), planetPerSize[size]));
            }

            stageStream.WriteLine("\n----- Planet count per biome -----");
            stageStream.WriteLine("Biome\tAmount");
            foreach (PlanetBiomeType type in planetPerType.Keys)
            {
                stageStream.WriteLine(
                    StringEnrichment.Format(
                        "{0}\t{1}",
                        Localization.Get().GetText(type.name), planetPerType[type]));
            }

            stageStream.WriteLine("\n----- Planet count per mineral richness -----");
            stageStream.WriteLine("Mineral Richness\tAmount");
            foreach (PlanetMineralRichnessType richnessType in planetPerRichnessType.Keys)
            {
                stageStream.WriteLine(
                    StringEnrichment.Format(
                        "{0}\t{1}",
                        Localization.Get().GetText(richnessType.name), planetPerRichnessType[richnessType]));
            }

            stageStream.WriteLine("\n----- Richness over size -----");
            // Column headers list every richness type. Each size row fills in 0 where no planet of
            // that combination exists, and sizes with no planets at all are left out of the table.
            string descriptor = "\t";
            foreach (PlanetMineralRichnessType richnessType in planetPerRichnessType.Keys)
            {
                descriptor = StringEnrichment.Format(
                    "{0}{1}\t",
                    descriptor, Localization.Get().GetText(richnessType.name));
            }
            stageStream.WriteLine(
                StringEnrichment.Format(
                    "{0}",
                    descriptor));
            foreach (PlanetSizeType size in planetPerSize.Keys)
            {
                string messageLine = StringEnrichment.Format("{0}\t", Localization.Get().GetText(size.name));
                if (planetRichnessTypePerSize.ContainsKey(size))
                {
                    foreach (PlanetMineralRichnessType richnessType in planetPerRichnessType.Keys)
                    {
                        messageLine = planetRichnessTypePerSize[size].ContainsKey(richnessType)
                                          ? StringEnrichment.Format(
                                              "{0}{1}\t", messageLine,
                                              planetRichnessTypePerSize[size][richnessType])
                                          : StringEnrichment.Format(
                                              "{0}0\t", messageLine);
                    }
                    stageStream.WriteLine(StringEnrichment.Format("{0}", messageLine));
                }
            }

            stageStream.WriteLine("\n----- Richness over biome -----");
            // Same layout as the previous table, with biome rows and richness columns.
            descriptor = "\t";
            foreach (PlanetMineralRichnessType richnessType in planetPerRichnessType.Keys)
            {
                descriptor = StringEnrichment.Format(
                    "{0}{1}\t",
                    descriptor, Localization.Get().GetText(richnessType.name));
            }
            stageStream.WriteLine(
                StringEnrichment.Format(
                    "{0}",
                    descriptor));
            foreach (PlanetBiomeType biome in planetPerType.Keys)
            {
                string messageLine = StringEnrichment.Format("{0}\t", Localization.Get().GetText(biome.name));
                if (planetRichnessTypePerBiomeType.ContainsKey(biome))
                {
                    foreach (PlanetMineralRichnessType richnessType in planetPerRichnessType.Keys)
                    {
                        messageLine = planetRichnessTypePerBiomeType[biome].ContainsKey(richnessType)
                                          ? StringEnrichment.Format(
                                              "{0}{1}\t", messageLine,
                                              planetRichnessTypePerBiomeType[biome][richnessType])
                                          : StringEnrichment.Format(
                                              "{0}0\t", messageLine);
                    }
                    stageStream.WriteLine(StringEnrichment.Format("{0}", messageLine));
                }
            }

            stageStream.WriteLine("\n----- Size over biome -----");
            // Same layout, with biome rows and size columns.
            descriptor = "\t";
            foreach (PlanetSizeType size in planetPerSize.Keys)
            {
                descriptor = StringEnrichment.Format(
                    "{0}{1}\t",
                    descriptor, Localization.Get().GetText(size.name));
            }
            stageStream.WriteLine(
                StringEnrichment.Format(
                    "{0}",
                    descriptor));
            foreach (PlanetBiomeType biome in planetPerType.Keys)
            {
                string messageLine = StringEnrichment.Format("{0}\t",
                                                             Localization.Get().GetText(biome.name));
                if (planetSizePerBiomeType.ContainsKey(biome))
                {
                    foreach (PlanetSizeType size in planetPerSize.Keys)
                    {
                        messageLine = planetSizePerBiomeType[biome].ContainsKey(size)
                                          ? StringEnrichment.Format(
                                              "{0}{1}\t", messageLine,
                                              planetSizePerBiomeType[biome][size])
                                          : StringEnrichment.Format(
                                              "{0}0\t", messageLine);
                    }
                    stageStream.WriteLine(StringEnrichment.Format("{0}", messageLine));
                }
            }

            // Null entries collected from star.planets are dropped here, and the remaining planets
            // are listed from highest to lowest raw rating.
            planetList = planetList.Where(planet => planet != null).OrderByDescending(planet => planet.GetRawRating()).ToList();
            stageStream.WriteLine("\n----- Planet rating and properties -----");
            for (int i = 0; i < planetList.Count; i++)
            {
                Planet planet = planetList[i];
                stageStream.WriteLine(
                    StringEnrichment.Format(
                        "{0} rated at {1}",
                        planet, planet.GetRawRating()));
            }

            stageStream.WriteLine(
                StringEnrichment.Format(
                    "\nA total of {0} stars and {1} planets were generated, {2} systems had zero planets ",
                    starCount, planetCount, noPlanetSystems));
            starPerTypeCount.Clear();
            starPerTypeCount = null;
            planetPerSize.Clear();
            planetPerSize = null;
            planetPerType.Clear();
            planetPerType = null;
            planetPerRichnessType.Clear();
            planetPerRichnessType = null;
            // Closing the writer flushes the buffered text and also closes the underlying
            // FileStream.
            stageStream.Close();
            fs.Close();
            fs = null;
        }
        #endregion

        /// <summary>
        /// Overrides the tunable static fields from a YAML mapping. Each key is cast to Scalar, so
        /// a non-scalar key throws an InvalidCastException, and keys that match none of the four
        /// names are ignored.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }
            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar) entry.Key).Text)
                {
                    case "CIV_SEPPARATION_FACTOR":
                        CIV_SEPPARATION_FACTOR = Utils.ParseFloat(entry.Value.ToString());
                        break;

                    case "MIN_SEPPARATION_DISTANCE":
                        MIN_SEPPARATION_DISTANCE = Utils.ParseFloat(entry.Value.ToString());
                        break;

                    case "MIN_MONSTER_SOLAR_SYSTEM":
                        // The two integer settings are parsed with 0 as the second argument of
                        // ParseInt.
                        MIN_MONSTER_SOLAR_SYSTEM = Utils.ParseInt(entry.Value.ToString(), 0);
                        break;

                    case "MIN_INDEPENDENT_SOLAR_SYSTEM":
                        MIN_INDEPENDENT_SOLAR_SYSTEM = Utils.ParseInt(entry.Value.ToString(), 0);
                        break;
                }
            }
        }
    }
}
