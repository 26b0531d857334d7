/*
 * Builds one sector of a generated galaxy and then fills it with content. It places stars at given
 * positions, links them with star lanes and wormholes, and pairs black holes across sectors. It
 * then picks homeworlds and their neighbourhoods, and tags systems for Orion, relics, pirates,
 * monsters and minor civilizations before spawning and populating planets. State is shared mainly
 * through SolarSystem objects in the ConnectivityMap: the Choose methods set flags such as
 * spawnMonster, spawnPirateBase or spawnMinorCiv, and the Place and PopulateStars methods find
 * systems by those flags. localNeighbourhoods, built by AssignPlayerNeighbourhoods, is read by the
 * placement and population steps, and populatedPlanets lets PopulateStars skip planets already
 * given to a civilization, relic, pirate base or monster. Methods that draw random numbers take
 * their own seed and create their GameRandom instances from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AStar;
using Backend.MatchSetup;
using Geometry;
using Geometry.Structures;
using GameCore.Utils;
using Backend.Core;
using Backend.Civilizations;

using UnityEngine;

namespace Backend.Galaxy.GalaxyModels
{
    public class GalacticSector
    {
        /// <summary>
        /// Settings for this sector: its flags decide whether the civilization lists below exist,
        /// and its reach, hop and improvement values steer CreateBlueStarLanes.
        /// </summary>
        private GalacticSectorData sectorData;
        /// <summary>
        /// Star positions in the galaxy plane, one per star; SpawnEmptyStars turns entry i into
        /// localStars[i].
        /// </summary>
        private Vec2[] localPositions;
        private List<Star> localStars;
        /// <summary>
        /// Null unless the sector allows major civs. ReserveCivSpot fills it with null
        /// placeholders, and slot i stays matched to localNeighbourhoods[i], which
        /// AddMajorCivilization relies on when it writes a civ into both at the same index.
        /// </summary>
        private List<MajorCivilization> localMajorCivilizations;
        /// <summary>
        /// Null unless the sector allows minor civs; entry i is paired with the i-th system in
        /// minorCivSystems when pieces are placed.
        /// </summary>
        private List<IndependentCivilization> localMinorCivilizations;
        private int monsterCount;
        private int relicCount;
        /// <summary>
        /// Null until AssignPlayerNeighbourhoods runs; then holds one neighbourhood per major civ
        /// slot, each a home star plus up to two adjacent stars.
        /// </summary>
        private List<Neighbourhood> localNeighbourhoods;
        /// <summary>
        /// Systems of this sector turned into black holes by CreateBlackHole.
        /// </summary>
        private List<SolarSystem> blackHoles = new List<SolarSystem>();
        /// <summary>
        /// Systems chosen by ChooseMinorCivSystems, kept in the order chosen so PlaceMinorPieces
        /// can pair them with localMinorCivilizations by index.
        /// </summary>
        private List<SolarSystem> minorCivSystems = new List<SolarSystem>();
        /// <summary>
        /// Planets already handed to a civilization, relic, pirate base or monster; PopulateStars
        /// calls PopulatePlanet only on planets not in this list.
        /// </summary>
        private List<Planet> populatedPlanets = new List<Planet>();
        /// <summary>
        /// Selects the neighbourhood-based branch of RestoreLanes when true.
        /// </summary>
        private bool useTravelNeighbourhoods = true;

        /// <summary>
        /// The two civilization lists are created only when sectorData allows them, so methods that
        /// use them directly need those flags set; the count properties below read a null list as
        /// zero.
        /// </summary>
        public GalacticSector(GalacticSectorData galacticSectorData, Vec2[] localPositions)
        {
            this.sectorData = galacticSectorData;
            this.localPositions = localPositions;
            localStars = new List<Star>(localPositions.Length);
            if (sectorData.AllowMajorCivs)
            {
                localMajorCivilizations = new List<MajorCivilization>();
            }
            if (sectorData.AllowMinorCivs)
            {
                localMinorCivilizations = new List<IndependentCivilization>();
            }
        }

        public GalacticSectorData SectorData { get { return sectorData; } }
        /// <summary>
        /// ToArray builds a new array on each call, so callers cannot add or remove stars of the
        /// sector through it.
        /// </summary>
        public Star[] Stars { get { return localStars.ToArray(); } }
        public int MajorCivCount { get { return localMajorCivilizations != null ? localMajorCivilizations.Count : 0; } }
        public int MinorCivCount { get { return localMinorCivilizations != null ? localMinorCivilizations.Count : 0; } }
        public int MonsterCount { get { return monsterCount; } }
        public int RelicCount { get { return relicCount; } }

        /// <summary>
        /// Fills the first neighbourhood that still holds a reserved empty slot from
        /// ReserveCivSpot, and returns false when none is left. Needs AssignPlayerNeighbourhoods to
        /// have built localNeighbourhoods first.
        /// </summary>
        public bool AddMajorCivilization(MajorCivilization newCiv)
        {
            for (int i = 0; i < localNeighbourhoods.Count; i++)
            {
                if (localNeighbourhoods[i].localCiv == null)
                {
                    localMajorCivilizations[i] = newCiv;
                    // A new Neighbourhood replaces the old entry, with the same home star and
                    // neighbours but the new civ.
                    localNeighbourhoods[i] = new Neighbourhood(newCiv, localNeighbourhoods[i].homeStar, localNeighbourhoods[i].neighbours);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Like the overload above, but fills only the empty neighbourhood whose home star is the
        /// given star; if there is no such neighbourhood, the civ is not added and nothing reports
        /// it.
        /// </summary>
        public void AddMajorCivilization(MajorCivilization newCiv, Star homeStar)
        {
            for (int i = 0; i < localNeighbourhoods.Count; i++)
            {
                if (localNeighbourhoods[i].localCiv == null && localNeighbourhoods[i].homeStar == homeStar)
                {
                    localMajorCivilizations[i] = newCiv;
                    localNeighbourhoods[i] = new Neighbourhood(newCiv, localNeighbourhoods[i].homeStar, localNeighbourhoods[i].neighbours);
                    return;
                }
            }
        }

        /// <summary>
        /// Adds a null placeholder. The number of placeholders is how many homeworlds GetHomeworlds
        /// must find, and AddMajorCivilization later replaces them. The sector must allow major
        /// civs, otherwise the list is null.
        /// </summary>
        public void ReserveCivSpot()
        {
            localMajorCivilizations.Add(null);
        }

        /// <summary>
        /// Creates one star per local position, at z = 0.
        /// </summary>
        public void SpawnEmptyStars(Universe universe)
        {
            for (int i = 0; i < localPositions.Length; i++)
            {
                localStars.Add(new Star(universe));
                // Index i names the star just added only if localStars was empty before the call.
                localStars[i].position = new Vec3(localPositions[i].x, localPositions[i].y, 0);
            }
        }

        /// <summary>
        /// Builds the sector's lane network in three stages. First it joins every pair of stars
        /// whose straight segment clears all other systems. Then it prunes lanes whose ends stay
        /// connected without them, and finally RestoreLanes adds some pruned lanes back as star
        /// lanes or wormholes. Needs SpawnEmptyStars first and a SolarSystem in galaxyMap for every
        /// local star.
        /// </summary>
        public void CreateBlueStarLanes(ConnectivityMap galaxyMap, AdvancedGalaxySettings settings, int RNGSeed)
        {
            List<InterstellarConnection> potentialJumps = new List<InterstellarConnection>();
            List<Circle> exclusionMatrix = new List<Circle>();
            // Exclusion radius is the system radius plus the warpgate orbit offset, so a pair is
            // rejected if its segment passes that close to any third star.
            float solarSystemRadius = SolarSystemGenerator.GetSolarSystemRadius() + SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET;

            for (int i = 0; i < localStars.Count; i++)
            {
                exclusionMatrix.Add(new Circle(new Vec2(localStars[i].position.x, localStars[i].position.y), solarSystemRadius));
            }
            // From here on solarSystemRadius is the plain system radius, which is used in the
            // length cap after pruning.
            solarSystemRadius -= SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET;

            //Compute star lane topology
            bool useAdvancedConnections = galaxyMap.useAdvancedConnections;
            for (int i = 0; i < localStars.Count - 1; i++)
            {
                for (int j = i + 1; j < localStars.Count; j++)
                {
                    Segment2d connectionSegment = new Segment2d(exclusionMatrix[i].center, exclusionMatrix[j].center);
                    // The two endpoint circles are dropped by matching their centers, since the
                    // segment always starts and ends inside them; any other circle it touches
                    // blocks the pair.
                    Circle[] circleSet = exclusionMatrix.Where(m => m.center != connectionSegment.vertexA && m.center != connectionSegment.vertexB).ToArray();

                    if (CollisionTests.SegmentToAnyCircle(connectionSegment, ref circleSet))
                    {
                        continue;
                    }

                    // Each local star is expected to have a system in galaxyMap; the lane is then
                    // listed on both endpoint systems.
                    SolarSystem sysA = galaxyMap.solarSystems.Find(m => m.star == localStars[i]);
                    SolarSystem sysB = galaxyMap.solarSystems.Find(m => m.star == localStars[j]);
                    potentialJumps.Add(new InterstellarConnection(sysA, sysB, InterstellarConnection.ConnectionType.StarLane));
                    sysA.interstellarConnecitons.Add(potentialJumps.Last());
                    sysB.interstellarConnecitons.Add(potentialJumps.Last());
                }
            }

            //Trim excess star lanes
            PathFinder graphFinder = new PathFinder();
            graphFinder.graph = galaxyMap;
            // Sorting by length and walking from the end tries the longest lanes first. Each lane
            // is switched to None, taken out, and a path between its ends is searched for. If
            // there is no path, the lane is needed for connectivity and goes back in. Otherwise it
            // moves to trimmedJumps as a candidate for RestoreLanes. Shorter lanes therefore win
            // when two routes serve the same pair, much like the reverse-delete method for
            // spanning trees.
            potentialJumps = potentialJumps.OrderBy(m => m.Distance).ToList();
            List<InterstellarConnection> trimmedJumps = new List<InterstellarConnection>();
            for (int i = potentialJumps.Count - 1; i >= 0; i--)
            {
                InterstellarConnection thisJump = potentialJumps[i];
                thisJump.linkType = InterstellarConnection.ConnectionType.None;
                potentialJumps.RemoveAt(i);
                float totalCost = 0f;
                int hops = 0;
                List<ICell> destinationPath;
                if (!graphFinder.FindPath(thisJump.nodeA, thisJump.nodeB, out destinationPath, out totalCost, out hops))
                {
                    thisJump.linkType = InterstellarConnection.ConnectionType.StarLane;
                    // Reinserting at i leaves the unvisited part of the list, below i, unchanged,
                    // so the countdown still visits every lane once.
                    potentialJumps.Insert(i, thisJump);
                }
                else
                {
                    trimmedJumps.Add(thisJump);
                }
            }
            // Pruned lanes longer than twice the system radius plus 1.5 times StarLaneReach can
            // never come back. Example: radius 10 and reach 20 give a cap of 20 + 30 = 50.
            trimmedJumps.RemoveAll(jump => jump.Distance > solarSystemRadius * 2 + sectorData.StarLaneReach * 1.5f);

            // Whichever lane type has the larger minimum hop count is restored first, walking the
            // systems front to back; the other type walks them back to front. On a tie, wormholes
            // go first. Both passes draw from the same trimmedJumps, and a lane restored by the
            // first pass is removed from it.
            if (sectorData.MinBlueHoops > sectorData.MinRedHoops)
            {
                RestoreLanes(galaxyMap, RNGSeed, potentialJumps, graphFinder, trimmedJumps, sectorData.MinBlueHoops, InterstellarConnection.ConnectionType.StarLane, false, sectorData.BlueLaneImprovement);
                RestoreLanes(galaxyMap, RNGSeed, potentialJumps, graphFinder, trimmedJumps, sectorData.MinRedHoops, InterstellarConnection.ConnectionType.Wormhole, true, sectorData.RedLaneImprovement);
            }
            else
            {
                RestoreLanes(galaxyMap, RNGSeed, potentialJumps, graphFinder, trimmedJumps, sectorData.MinRedHoops, InterstellarConnection.ConnectionType.Wormhole, false, sectorData.RedLaneImprovement);
                RestoreLanes(galaxyMap, RNGSeed, potentialJumps, graphFinder, trimmedJumps, sectorData.MinBlueHoops, InterstellarConnection.ConnectionType.StarLane, true, sectorData.BlueLaneImprovement);
            }
            // RestoreLanes switches advanced connections on; the caller's setting is put back
            // here.
            galaxyMap.useAdvancedConnections = useAdvancedConnections;

            // Only now do lanes become real connections: the kept ones plus those RestoreLanes
            // appended to potentialJumps. Pruned lanes that were not restored are never created.
            foreach (InterstellarConnection connection in potentialJumps)
            {
                connection.CreateConnection();
            }
        }


        /// <summary>
        /// Re-adds some pruned lanes as laneType. In the neighbourhood branch it visits a share of
        /// the sector's systems from one end. For each, it tries every pruned lane touching that
        /// system and keeps only the one that lowers the system's area travel cost the most. Lanes
        /// that cross a kept lane, or that join systems already fewer than minHoops jumps apart,
        /// are skipped.
        /// </summary>
        private void RestoreLanes(ConnectivityMap galaxyMap, int RNGSeed, List<InterstellarConnection> potentialJumps, PathFinder graphFinder, List<InterstellarConnection> trimmedJumps, int minHoops, InterstellarConnection.ConnectionType laneType, bool iterateBackwards, float improvementPercentage)
        {
            if (trimmedJumps.Count > 0 && minHoops > 0)
            {
                galaxyMap.useAdvancedConnections = true;//This triggers strict checking for intersection between lanes on the travel cost estimation
                // Seeded again from RNGSeed on each call, so both passes get the same sequence.
                GameRandom localRNG = new GameRandom(RNGSeed);

                // Segments of lanes already kept. Each candidate is tested for crossings against
                // these, and restored lanes are appended so later candidates cannot cross them.
                List<Segment2d> potentialJumpSegments = new List<Segment2d>();
                for (int i = 0; i < potentialJumps.Count; i++)
                {
                    potentialJumpSegments.Add(potentialJumps[i].segment);
                }

                if (!useTravelNeighbourhoods)
                {
                    for (int j = 0; j < trimmedJumps.Count; j++)
                    {
                        Segment2d[] potentialJumpSegmentSet = potentialJumpSegments.Where(m => m.vertexA != trimmedJumps[j].segment.vertexA
                           && m.vertexA != trimmedJumps[j].segment.vertexB
                           && m.vertexB != trimmedJumps[j].segment.vertexA
                           && m.vertexB != trimmedJumps[j].segment.vertexB).ToArray();
                        if (CollisionTests.SegmentToAnySegment(trimmedJumps[j].segment, ref potentialJumpSegmentSet))
                        {
                            continue;
                        }

                        float travelCost = 0f;
                        int hops = 0;
                        List<ICell> destinationPath;
                        graphFinder.FindPath(trimmedJumps[j].nodeA, trimmedJumps[j].nodeB, out destinationPath, out travelCost, out hops);
                        if (destinationPath.Count - 1 > localRNG.Next(3, 6))
                        {
                            trimmedJumps[j].linkType = laneType;
                            potentialJumps.Add(trimmedJumps[j]);
                            potentialJumpSegments.Add(trimmedJumps[j].segment);
                        }

                    }

                }
                else
                {
                    int idx;
                    // Only systems of this sector are visited, in galaxyMap order;
                    // iterateBackwards lets the second pass start from the other end.
                    SolarSystem[] localSystems = galaxyMap.solarSystems.Where(m=>m.sector == this).ToArray();
                    // The bound can be fractional: with 20 systems and an improvement of 0.33 the
                    // limit is 6.6, so i runs from 0 to 6 and seven systems are visited.
                    for (int i = 0; i < localSystems.Length * improvementPercentage; i++)
                    {
                        idx = iterateBackwards ? localSystems.Length - 1 - i : i; 
                        // Baseline cost of the area around this system before any lane is tried; a
                        // candidate is worth keeping only if it brings this number down.
                        int currentAreaCost = localSystems[idx].UpdateAreaTravelCosts(graphFinder);
                        // Only pruned lanes that touch this system are candidates.
                        InterstellarConnection[] starConnections = trimmedJumps.Where(m => m.nodeA == localSystems[idx] || m.nodeB == localSystems[idx]).ToArray();

                        int bestConnection = -1;
                        for (int j = 0; j < starConnections.Length; j++)
                        {
                            // Segments that share an endpoint with the candidate are left out,
                            // since meeting at a common star is not a crossing.
                            Segment2d[] potentialJumpSegmentSet = potentialJumpSegments.Where(m => m.vertexA != starConnections[j].segment.vertexA
                               && m.vertexA != starConnections[j].segment.vertexB
                               && m.vertexB != starConnections[j].segment.vertexA
                               && m.vertexB != starConnections[j].segment.vertexB).ToArray();
                            if (CollisionTests.SegmentToAnySegment(starConnections[j].segment, ref potentialJumpSegmentSet))
                            {
                                continue;
                            }

                            float travelCost = 0f;
                            int hops = 0;
                            List<ICell> destinationPath;
                            graphFinder.FindPath(starConnections[j].nodeA, starConnections[j].nodeB, out destinationPath, out travelCost, out hops);
                            if (destinationPath.First() != starConnections[j].nodeA && destinationPath.Last() != starConnections[j].nodeB)
                            {
                                Debug.LogError("There was no available path between the two nodes!!");
                            }
                            // The path lists systems, so hops are Count - 1. Example: with
                            // minHoops 4, a current route through 4 systems is 3 hops, so the lane
                            // would only shortcut an already short trip and is skipped.
                            if (destinationPath.Count - 1 < minHoops)
                            {
                                continue;
                            }



                            // Trial run: the lane is given its type and listed as kept, the area
                            // cost is measured, then both changes are undone. Because
                            // currentAreaCost takes each improvement, later candidates must beat
                            // the best so far, not just the baseline.
                            starConnections[j].linkType = laneType;
                            potentialJumps.Add(starConnections[j]);
                            int bestCost = localSystems[idx].UpdateAreaTravelCosts(graphFinder);
                            if (bestCost < currentAreaCost)
                            {
                                currentAreaCost = bestCost;
                                bestConnection = j;
                            }
                            starConnections[j].linkType = InterstellarConnection.ConnectionType.None;
                            potentialJumps.Remove(starConnections[j]);


                        }

                        // At most one lane per visited system is kept for real. It leaves
                        // trimmedJumps so the other pass cannot restore it again, and its segment
                        // joins the crossing checks.
                        if (bestConnection != -1)
                        {
                            starConnections[bestConnection].linkType = laneType;
                            potentialJumps.Add(starConnections[bestConnection]);
                            potentialJumpSegments.Add(starConnections[bestConnection].segment);
                            trimmedJumps.Remove(starConnections[bestConnection]);
                        }
                    }

                }
            }

        }

        /// <summary>
        /// Returns the list itself, not a copy; it is null before AssignPlayerNeighbourhoods runs.
        /// </summary>
        internal IEnumerable<Neighbourhood> GetLocalNeighbourhoods()
        {
            return localNeighbourhoods;
        }

        /// <summary>
        /// Moves each warpgate of every non-black-hole star along its current bearing from the
        /// star, setting the offset to Normal() of the star-to-gate vector times
        /// GetWarpgateOrbitRadius for that star.
        /// </summary>
        public void CompressWarpgateOrbits()
        {
            foreach (Star star in localStars)
            {
                if (star.IsBlackHole()) continue;
                foreach (Warpgate warpgate in star.GetWarpgates())
                {
                    warpgate.position = star.position + (warpgate.position - star.position).Normal() * SolarSystemGenerator.GetWarpgateOrbitRadius(star);
                }
            }
        }

        /// <summary>
        /// Lists every cross pair of stars from the two sectors whose centers are closer than
        /// sectorConnectionRange plus two system radii. They come back as Wormhole connections,
        /// sorted shortest first. Example: range 30 and radius 10 accept pairs under 50 apart. The
        /// connections are neither added to the systems nor created here.
        /// </summary>
        public static List<InterstellarConnection> GetFrontierPairs(GalacticSector[] sectorPair, ConnectivityMap galaxyMap, float sectorConnectionRange)
        {
            List<InterstellarConnection> potentialWormholes = new List<InterstellarConnection>();
            for (int i = 0; i < sectorPair[0].localStars.Count; i++)
            {
                for (int j = 0; j < sectorPair[1].localStars.Count; j++)
                {
                    float distance = (sectorPair[0].localStars[i].position - sectorPair[1].localStars[j].position).Length();
                    if (distance < sectorConnectionRange + SolarSystemGenerator.GetSolarSystemRadius() * 2)
                    {
                        Star starA = sectorPair[0].localStars[i];
                        Star starB = sectorPair[1].localStars[j];
                        SolarSystem sysA = galaxyMap.solarSystems.Find(m => m.star == starA);
                        SolarSystem sysB = galaxyMap.solarSystems.Find(m => m.star == starB);
                        potentialWormholes.Add(new InterstellarConnection(sysA, sysB, InterstellarConnection.ConnectionType.Wormhole));
                    }
                }
            }
            // Ties return 0, and List.Sort is not stable, so pairs of equal length may come out in
            // any order.
            potentialWormholes.Sort(delegate (InterstellarConnection jumpA, InterstellarConnection jumpB)
            {
                if (jumpA.Distance < jumpB.Distance)
                {
                    return -1;
                }
                else if (jumpA.Distance > jumpB.Distance)
                {
                    return 1;
                }
                return 0;
            });

            return potentialWormholes;
        }





        /// <summary>
        /// Turns one free system in each of two sectors into a black hole and links the two with a
        /// BlackHole connection. Only systems that are uninhabited and outside every neighbourhood
        /// qualify.
        /// </summary>
        internal static void CreateBlackHole(GalacticSector[] sectorPair, ConnectivityMap galaxyMap, AdvancedGalaxySettings settings, int RNGSeed, uint separation)
        {
            GameRandom localRNG = new GameRandom(RNGSeed);
            SolarSystem originSystem = null;
            SolarSystem destinySystem = null;

            // Looked up once and assigned to both chosen stars after the search.
            StarType blackholeType = SerializedData<StarType>.Get("star_black_hole");
            SolarSystem[] sectorOneSystems = galaxyMap.solarSystems.Where(m => m.sector == sectorPair[0] && !(m.IsInhabited || m.neighbourhoodMember)).ToArray();
            SolarSystem[] sectorTwoSystems
                = galaxyMap.solarSystems.Where(m => m.sector == sectorPair[1] && !(m.IsInhabited || m.neighbourhoodMember)).ToArray();
            // Picks a random unused system in each sector until the pair is at least separation
            // jumps apart. If no system in the second sector is at least separation from the
            // origin, the limit is lowered by one and a warning is logged. Loops without end if
            // either sector has no free system.
            while (originSystem == null || destinySystem == null || galaxyMap.GetDegreesOfSeparation(originSystem, destinySystem) < separation)
            {
                originSystem = sectorOneSystems[localRNG.Next(sectorOneSystems.Length)];
                while (sectorTwoSystems.Where(system => galaxyMap.GetDegreesOfSeparation(originSystem, system) >= separation).Count() == 0)
                {
                    Debug.LogWarning("Unable to find two black holes at more than " + (separation - 1) + "degrees of separation, reducing limit by 1");
                    separation--;
                }
                destinySystem = sectorTwoSystems[localRNG.Next(sectorTwoSystems.Length)];
            }
            originSystem.star.starType = blackholeType;
            // Each sector records its own black hole in blackHoles.
            sectorPair[0].blackHoles.Add(originSystem);
            destinySystem.star.starType = blackholeType;
            sectorPair[1].blackHoles.Add(destinySystem);
            // The same connection object is added to both systems before CreateConnection builds
            // it.
            InterstellarConnection toBlackHole = new InterstellarConnection(originSystem, destinySystem, InterstellarConnection.ConnectionType.BlackHole);
            originSystem.AddConnection(toBlackHole);
            destinySystem.AddConnection(toBlackHole);
            toBlackHole.CreateConnection();
        }

        /// <summary>
        /// Chooses one homeworld per reserved major civ slot and builds a neighbourhood for each:
        /// the home star plus up to two adjacent stars that are not black holes. Home and neighbour
        /// systems get neighbourhoodMember set, which CreateBlackHole and ChooseMonsterSystems
        /// filter on. Returns a copy, while the sector keeps its own list.
        /// </summary>
        internal IEnumerable<Neighbourhood> AssignPlayerNeighbourhoods(int RNGSeed, int civDegreesOfSepparation, float radarRange, Neighbourhood[] assignedNeighbourhoods, ConnectivityMap galaxyMap)
        {

            Benchmark bench = new Benchmark("Major civilization homeworld selection benchmark");
            if (civDegreesOfSepparation <= 0)
            {
                // A value below 1 would let two homeworlds share a system, so it is replaced with
                // 3.
                Debug.LogError("Cannot spawn two civs in the same system, degrees of sepparation cannot be less than 1, forcing a value of 3");
                civDegreesOfSepparation = 3;
            }
            GameRandom localRNG = new GameRandom(RNGSeed);
            // GetHomeworlds gets a seed drawn from this generator rather than RNGSeed itself.
            SolarSystem[] homeworlds = GetHomeworlds(localRNG.Next(), civDegreesOfSepparation, radarRange, galaxyMap, assignedNeighbourhoods);


            // Rebuilt from scratch on each call, replacing any earlier neighbourhoods.
            localNeighbourhoods = new List<Neighbourhood>();
            // GetHomeworlds returns normally only with exactly one system per slot, and throws
            // otherwise.
            if (homeworlds.Length == localMajorCivilizations.Count)
            {
                for (int i = 0; i < localMajorCivilizations.Count; i++)
                {
                    List<Star> neighbourhood = new List<Star>(2);
                    // Adjacent systems come in the order GetNeighbours gives them; the first two
                    // that are not black holes form the neighbourhood.
                    List<SolarSystem> neighbours = homeworlds[i].GetNeighbours().Where(m => !m.star.IsBlackHole()).ToList();
                    for (int j = 0; j < neighbours.Count && j < 2; j++)
                    {
                        neighbourhood.Add(neighbours[j].star);
                    }


                    if (neighbours.Count < 2)
                    {
                        List<SolarSystem> limitLevelNeighbours = new List<SolarSystem>();
                        for (int j = 0; j < neighbours.Count; j++)
                        {
                            limitLevelNeighbours.AddRange(neighbours[j].GetNeighbours().Where(m => !m.star.IsBlackHole()));
                        }
                        for (int j = 0; j < neighbours.Count && neighbourhood.Count < 2; j++)
                        {
                            if (!neighbourhood.Contains(neighbours[j].star))
                            {
                                neighbourhood.Add(neighbours[j].star);
                            }
                        }
                    }


                    // Reserved slot i of localMajorCivilizations goes with homeworld i, which
                    // keeps the two lists aligned by index.
                    localNeighbourhoods.Add(new Neighbourhood(localMajorCivilizations[i], homeworlds[i].star, neighbourhood.ToArray()));
                    homeworlds[i].homeworld = true;
                    homeworlds[i].neighbourhoodMember = true;
                    for (int j = 0; j < neighbours.Count && j < 2; j++)
                    {
                        galaxyMap.GetSolarSystem(neighbourhood[j]).neighbourhoodMember = true;
                    }

                }
            }

            // Times the homeworld search and neighbourhood build and prints the result.
            bench.Done();
            bench.Print();
            return localNeighbourhoods.ToArray();
        }

        /// <summary>
        /// Picks random non-black-hole systems of this sector until it has one per major civ slot.
        /// Each pick must be at least civSepparation jumps from every other pick. It must also lie
        /// farther than minDirectDistance in a straight line from every other pick and from every
        /// home star in assignedNeighbourhoods. On giving up it relaxes both limits and recurses,
        /// or throws once the distance limit is too small.
        /// </summary>
        private SolarSystem[] GetHomeworlds(int RNGSeed, int civSepparation, float minDirectDistance, ConnectivityMap galaxyMap, Neighbourhood[] assignedNeighbourhoods)
        {
            SolarSystem[] systems = galaxyMap.solarSystems.Where(system => system.sector == this && !system.star.IsBlackHole()).ToArray();


            List<SolarSystem> finalSystems = new List<SolarSystem>(localMajorCivilizations.Count);
            GameRandom localRNG = new GameRandom(RNGSeed);

            // Retries when a suitable set has not been found in a number of cycles, try until success.
            int retries = 10;
            int cycles = 50;
            do
            {

                // Picks are made with replacement, so repeats happen; cycles counts failed picks
                // and is not reset when a pick is accepted.
                int pickIndex = localRNG.Next(systems.Length);
                // A repeat pick uses up a cycle. When cycles reach zero the partial set is
                // discarded, a retry is spent and cycles refills: to 5 here, to 50 after a
                // rejected candidate.
                if (finalSystems.Contains(systems[pickIndex]))
                {
                    cycles -= 1;
                    if (cycles == 0)
                    {
                        cycles = 5;
                        retries -= 1;
                        finalSystems.Clear();
                    }
                    continue;
                }

                SolarSystem candidateSystem = systems[pickIndex];
                bool mustPickAnother = false;
                for (int i = 0; i < finalSystems.Count; i++)
                {
                    if (galaxyMap.GetDegreesOfSeparation(candidateSystem, finalSystems[i], this) < civSepparation)
                    {
                        mustPickAnother = true;
                        break;
                    }
                    if ((candidateSystem.star.position - finalSystems[i].star.position).Length() < minDirectDistance)
                    {
                        mustPickAnother = true;
                        break;
                    }
                }
                // Home stars already placed, passed in as assignedNeighbourhoods, also keep their
                // radius clear.
                for (int i = 0; i < assignedNeighbourhoods.Length; i++)
                {
                    if ((candidateSystem.star.position - assignedNeighbourhoods[i].homeStar.position).Length() < minDirectDistance)
                    {
                        mustPickAnother = true;
                        break;
                    }
                }
                if (mustPickAnother)
                {
                    cycles -= 1;
                    if (cycles == 0)
                    {
                        cycles = 50;
                        retries -= 1;
                        finalSystems.Clear();
                    }
                    continue;
                }
                finalSystems.Add(candidateSystem);
            }
            while (retries > 0 && finalSystems.Count != localMajorCivilizations.Count);

            // retries reaches zero only right after finalSystems was cleared, so this path never
            // returns a partial set.
            if (retries == 0)
            {
                Debug.LogWarning("Unable to pick " + localMajorCivilizations.Count + " stars at " + civSepparation + " degrees of separation from each other, with radar range " + minDirectDistance);
                // The retry keeps the same seed, lowers the jump limit by one (not below 1) and
                // cuts the distance by a quarter. Example: radius 10 and distance 40 allow retries
                // at 30, 22.5 and 16.875; a failure at 16.875, which is not above 20, throws.
                if (civSepparation >= 1 && minDirectDistance > SolarSystemGenerator.GetSolarSystemRadius() * 2)
                {
                    return GetHomeworlds(RNGSeed, civSepparation > 1 ? civSepparation - 1 : civSepparation, minDirectDistance * 0.75f, galaxyMap, assignedNeighbourhoods);
                }
                else
                {
                    throw new Exception("Unable to generate universe with these constraints! - Aborting");
                }
            }
            return finalSystems.ToArray();
        }

        /// <summary>
        /// Needs the sector to allow minor civs; each civ added here later needs a system from
        /// ChooseMinorCivSystems.
        /// </summary>
        public void AddMinorCivilization(IndependentCivilization independentCivilization)
        {
            localMinorCivilizations.Add(independentCivilization);
        }



        /// <summary>
        /// Tags one system of this sector as the Orion guardian system and returns its star.
        /// Candidates are uninhabited, non-frontier systems that are not black holes, at least
        /// minimumCivSeparation jumps from every local homeworld and farther than minDirectDistance
        /// from every assigned home star. Returns null only when the sector has no such system
        /// before the distance filters.
        /// </summary>
        public Star ChooseOrionSystem(int RNGSeed, int minimumCivSeparation, float minDirectDistance, Neighbourhood[] assignedNeighbourhoods, ConnectivityMap galaxyMap)
        {
            Debug.Log("Choosing orion system");
            GameRandom localRNG = new GameRandom(RNGSeed);
            List<SolarSystem> candidateSystems = galaxyMap.solarSystems.Where(m => m.sector == this && !m.star.IsBlackHole() && !m.IsFrontier && !m.IsInhabited).ToList();

            if (candidateSystems.Count > 0)
            {
                // First pick the systems that are at a minimum number of warps from any civ
                List<SolarSystem> availableSystems = new List<SolarSystem>();
                availableSystems.AddRange(candidateSystems);
                // Each pass keeps only systems far enough from one more home system, so the result
                // meets the limit for all of them.
                if (localNeighbourhoods != null)
                {
                    for (int i = 0; i < localNeighbourhoods.Count; i++)
                    {
                        SolarSystem homeSystem = galaxyMap.GetSolarSystem(localNeighbourhoods[i].homeStar);
                        availableSystems = availableSystems.Where(m => galaxyMap.GetDegreesOfSeparation(m, homeSystem, this) >= minimumCivSeparation).ToList();
                    }
                }
                for (int i = 0; i < assignedNeighbourhoods.Length; i++)
                {
                    Star homeSystem = assignedNeighbourhoods[i].homeStar;
                    availableSystems = availableSystems.Where(m => (m.star.position - homeSystem.position).Length() > minDirectDistance).ToList();
                }
                SolarSystem orionSystemCandidate = null;
                if (availableSystems.Count > 0)
                {
                    orionSystemCandidate = availableSystems[localRNG.Next(availableSystems.Count)];
                }
                else
                {
                    Debug.LogWarning("Unable to find a suitable system for orion at the desired distance of " + minimumCivSeparation + " jumps.");
                    // Recurses with one jump less and three quarters of the distance, using a new
                    // generator with the same seed.
                    return ChooseOrionSystem(RNGSeed, minimumCivSeparation - 1, minDirectDistance * 0.75f, assignedNeighbourhoods, galaxyMap);
                }
                // spawnGuardian is the flag PlaceCivColoniesAndFleets and PopulateStars look for.
                orionSystemCandidate.spawnGuardian = true;
                orionSystemCandidate.star.isOrionStar = true;
                return orionSystemCandidate.star;
            }
            else
            {
                Debug.LogError("Failure to find a suitable solar system for Orion!");
            }
            return null;
        }

        /// <summary>
        /// Tags one random system of this sector for a relic on each call. The system must not be a
        /// black hole, must be uninhabited and must not be adjacent to a local homeworld. Logs an
        /// error and tags nothing when no system is left.
        /// </summary>
        public void ChooseRelicSystems(int RNGSeed, Neighbourhood[] assignedNeighbourhoods, ConnectivityMap galaxyMap)
        {
            Debug.Log("Choosing relic systems");

            List<SolarSystem> availableSystems = galaxyMap.solarSystems.Where(system => system.sector == this && !system.star.IsBlackHole() && !system.IsInhabited).ToList();
            SolarSystem[] relicSystems = galaxyMap.solarSystems.Where(system => system.sector == this && system.spawnRelic).ToArray();

            if (localNeighbourhoods != null)
            {
                for (int i = 0; i < localNeighbourhoods.Count; i++)
                {
                    // Removes the direct neighbours of each home system, which include the
                    // neighbourhood stars chosen by AssignPlayerNeighbourhoods.
                    SolarSystem[] neihbours = galaxyMap.GetSolarSystem(localNeighbourhoods[i].homeStar).GetNeighbours();
                    for (int k = 0; k < neihbours.Length; k++)
                    {
                        availableSystems.Remove(neihbours[k]);
                    }
                }
            }

            if (availableSystems.Count == 0)
            {
                Debug.LogError("No viable candidate systems to spawn a relic");
                return;
            }

            GameRandom localRNG = new GameRandom(RNGSeed);
            int selection = localRNG.Next(0, availableSystems.Count);
            availableSystems[selection].spawnRelic = true;

        }

        /// <summary>
        /// Tags one pirate base per local neighbourhood, aimed at that neighbourhood's civ. Expects
        /// AssignPlayerNeighbourhoods to have run, since the count check and the final loop read
        /// localMajorCivilizations and localNeighbourhoods directly.
        /// </summary>
        public void ChoosePirateSystems(float minDirectDistance, Neighbourhood[] assignedNeighbourhoods, ConnectivityMap galaxyMap)
        {
            Debug.Log("Choosing pirate systems");

            List<SolarSystem> availableSystems = galaxyMap.solarSystems.Where(m => m.sector == this && !m.star.IsBlackHole() && !m.IsInhabited && m.CanHarbourPirates()).ToList();


            if (localNeighbourhoods != null)
            {
                for (int i = 0; i < localNeighbourhoods.Count; i++)
                {
                    SolarSystem[] neihbours = galaxyMap.GetSolarSystem(localNeighbourhoods[i].homeStar).GetNeighbours();
                    for (int k = 0; k < neihbours.Length; k++)
                    {
                        availableSystems.Remove(neihbours[k]);
                    }
                }
            }

            for (int i = 0; i < assignedNeighbourhoods.Length; i++)
            {
                Star homeSystem = assignedNeighbourhoods[i].homeStar;
                availableSystems = availableSystems.Where(m => (m.star.position - homeSystem.position).Length() > minDirectDistance).ToList();
            }

            // With fewer candidates than major civs, both the adjacency filter and the distance
            // filter are dropped and the full pirate-capable set is used.
            if (availableSystems.Count < localMajorCivilizations.Count)
            {
                Debug.LogWarning("There are not enough systems at two degrees of separation form any local major civilization, allowing adyacent systems as fallback");
                availableSystems = galaxyMap.solarSystems.Where(system => system.sector == this && !system.star.IsBlackHole() && !system.IsInhabited && system.CanHarbourPirates()).ToList();
            }


            foreach (Neighbourhood neighbourhood in localNeighbourhoods)
            {
                SolarSystem homeSystem = galaxyMap.GetSolarSystem(neighbourhood.homeStar);
                // The preferred ring is exactly two jumps from the home system. Farther rings,
                // then adjacent systems, are fallbacks, and the last resort ignores
                // CanHarbourPirates and every filter above.
                List<SolarSystem> targetCandidates = availableSystems.Where(s => galaxyMap.GetDegreesOfSeparation(s, homeSystem, this) == 2).ToList();
                if (targetCandidates.Count == 0)
                {
                    Debug.LogWarning("No free systems at two degrees of separation of the target civilization, allowing further distances");
                    targetCandidates = availableSystems.Where(s => galaxyMap.GetDegreesOfSeparation(s, homeSystem, this) > 2).ToList();
                }

                if (targetCandidates.Count == 0)
                {
                    Debug.LogWarning("No free systems at more than two degrees of separation of the target civilization, allowing adyacency");
                    targetCandidates = availableSystems.Where(s => galaxyMap.GetDegreesOfSeparation(s, homeSystem, this) == 1).ToList();
                }

                // Last attempt to fulfill the pirate placement, do not spawn them on civ systems or blackholes!
                if (targetCandidates.Count == 0)
                {
                    Debug.LogWarning("No free systems at more than two degrees of separation of the target civilization, allowing every unoccupied system as last resort");
                    targetCandidates = galaxyMap.solarSystems.Where(m => m.sector == this && !m.star.IsBlackHole() && !m.IsInhabited).ToList();
                }

                if (targetCandidates.Count > 0)
                {
                    // Ordering ascending by worst planet rating picks the system whose poorest
                    // planet rates lowest; PlaceMinorPieces later puts the base on that system's
                    // worst planet.
                    SolarSystem closestFreeSystem = targetCandidates.OrderBy(system => system.GetWorstPlanetRating()).First();
                    closestFreeSystem.spawnPirateBase = true;
                    closestFreeSystem.pirateTarget = neighbourhood.localCiv;

                    // Removed so the next neighbourhood cannot take the same system from
                    // availableSystems.
                    availableSystems.Remove(closestFreeSystem);
                }
                else
                {
                    Debug.LogError("There are no free systems left at this sector where a pirate base can be placed");
                }
            }
        }

        /// <summary>
        /// Tags one monster system in this sector, and returns false only when no system qualifies
        /// at all. Candidates have planets, are not black holes, are uninhabited and lie outside
        /// neighbourhoods. Those at least two jumps from every local homeworld and beyond
        /// minDirectDistance from assigned home stars are preferred; the unfiltered set is used
        /// when none remain.
        /// </summary>
        internal bool ChooseMonsterSystems(ConnectivityMap galaxyMap, float minDirectDistance, Neighbourhood[] assignedNeighbourhoods, int RNGSeed)
        {
            Debug.Log("Choosing monster systems");

            GameRandom localRNG = new GameRandom(RNGSeed);

            SolarSystem[] monsterCandidateSystems = galaxyMap.solarSystems.Where(m => m.sector == this
            && !m.neighbourhoodMember && !m.IsInhabited && m.star.planets.Count > 0 && !m.star.IsBlackHole()).ToArray();

            if (monsterCandidateSystems.Length == 0)
            {
                Debug.LogWarning("Unable to find a suitable system to spawn a monster in this sector");
                return false;
            }

            SolarSystem[] finalCandidates = monsterCandidateSystems;
            if (localNeighbourhoods != null)
            {
                for (int i = 0; i < localNeighbourhoods.Count; i++)
                {
                    SolarSystem homeSystem = galaxyMap.GetSolarSystem(localNeighbourhoods[i].homeStar);
                    // Each pass narrows the list further, so every home system's limit is kept.
                    finalCandidates = finalCandidates.Where(s => galaxyMap.GetDegreesOfSeparation(s, homeSystem, this) >= 2).ToArray();
                }
            }
            for (int i = 0; i < assignedNeighbourhoods.Length; i++)
            {
                Star homeSystem = assignedNeighbourhoods[i].homeStar;
                finalCandidates = finalCandidates.Where(m => (m.star.position - homeSystem.position).Length() > minDirectDistance).ToArray();
            }



            int retries = 10;
            bool pickFinished = false;
            SolarSystem candidate = null;
            // Systems of this sector already tagged by earlier calls; a new monster should be at
            // least three jumps from each.
            var monsters = galaxyMap.solarSystems.Where(m => m.sector == this && m.spawnMonster).ToArray();
            // Best-rated first, so each retry moves one step down the ranking.
            SolarSystem[] rankedCandidates = (finalCandidates != null && finalCandidates.Length > 0 ? finalCandidates : monsterCandidateSystems).OrderByDescending(star => star.GetBestPlanetRating()).ToArray();
            do
            {
                // Each retry takes the next best-rated candidate. A clash with an earlier monster
                // within 3 jumps uses up a retry, and the last pick is kept once retries run out.
                candidate = rankedCandidates[Math.Min(10 - retries, rankedCandidates.Length - 1)];
                // Example: if the top three candidates each lie within two jumps of an existing
                // monster, retries drop to 7 and index 3 is tried next.
                if (monsters.Where(s => s.spawnMonster && galaxyMap.GetDegreesOfSeparation(s, candidate, this) < 3).ToArray().Length > 0)
                {
                    pickFinished = false;
                    retries--;
                }
                else
                {
                    pickFinished = true;
                }
            }
            while (!pickFinished && retries > 0);

            if (candidate == null)
            {
                candidate = monsterCandidateSystems[localRNG.Next(monsterCandidateSystems.Length)];
            }

            candidate.spawnMonster = true;
            // Counted once per call; MonsterCount exposes it.
            monsterCount++;
            return true;

        }

        /// <summary>
        /// Tags one system per minor civ in this sector, first keeping them non-adjacent to each
        /// other, then allowing adjacency once that runs out. Candidates exclude black holes,
        /// inhabited and relic systems, neighbours of local homeworlds, and systems within
        /// minDirectDistance of assigned home stars. Throws when there are fewer candidates than
        /// minor civs.
        /// </summary>
        public void ChooseMinorCivSystems(ConnectivityMap galaxyMap, float minDirectDistance, Neighbourhood[] assignedNeighbourhoods, int RNGSeed)
        {
            Debug.Log("Choosing minor civilization systems");

            if (localMinorCivilizations.Count == 0) { return; }

            List<SolarSystem> availableSystems = galaxyMap.solarSystems.Where(m => m.sector == this && !m.IsInhabited && !m.spawnRelic && !m.star.IsBlackHole()).ToList();

            if (localNeighbourhoods != null)
            {
                for (int i = 0; i < localNeighbourhoods.Count; i++)
                {
                    SolarSystem[] neihbours = galaxyMap.GetSolarSystem(localNeighbourhoods[i].homeStar).GetNeighbours();
                    for (int k = 0; k < neihbours.Length; k++)
                    {
                        availableSystems.Remove(neihbours[k]);
                    }
                }
            }

            for (int i = 0; i < assignedNeighbourhoods.Length; i++)
            {
                Star homeSystem = assignedNeighbourhoods[i].homeStar;
                availableSystems = availableSystems.Where(m => (m.star.position - homeSystem.position).Length() > minDirectDistance).ToList();
            }

            if (availableSystems.Count < localMinorCivilizations.Count)
            {
                throw new Exception("We have less suitable systems than minor civilizations");
            }

            List<SolarSystem> suitableNeighbours = new List<SolarSystem>();
            GameRandom localRNG = new GameRandom(RNGSeed);
            // suitableNeighbours is the spaced pool; availableSystems stays as the fallback pool,
            // which still holds the neighbours of earlier picks.
            suitableNeighbours.AddRange(availableSystems);
            int k_Placed = 0;
            for (int i = 0; i < localMinorCivilizations.Count && suitableNeighbours.Count > 0; i++)
            {
                // Greedy: the system with the best single planet goes first. Example: if A is best
                // and its neighbour B is second, A is taken and B leaves the spaced pool, so the
                // next civ gets the third-best system unless that one also borders A.
                SolarSystem pick = suitableNeighbours.OrderByDescending(system => system.GetBestPlanetRating()).First();
                pick.spawnMinorCiv = true;
                minorCivSystems.Add(pick);
                availableSystems.Remove(pick);
                suitableNeighbours.Remove(pick);
                SolarSystem[] adyacents = pick.GetNeighbours();
                for (int j = 0; j < adyacents.Length; j++)
                {
                    suitableNeighbours.Remove(adyacents[j]);
                }

                k_Placed++;

                // When the chosen system has at most one colonizable planet, a homeworld for this
                // civ is spawned there; index i matches the civ to the pick because civs are
                // placed in order.
                if (pick.star.GetColonizablePlanets().Length <= 1)
                    SolarSystemGenerator.SpawnCivHomeworld(localMinorCivilizations[i], pick, localRNG.Next());
            }

            if (k_Placed < localMinorCivilizations.Count)//We did not place all minor civs, either we ran out of candidate locations or we didnt have enough locations in the first place
            {
                if (availableSystems.Count < k_Placed)
                {
                    Debug.LogError("There are no available systems left for the " + (localMinorCivilizations.Count - k_Placed) + " missing minor civs in this sector");
                }
                else
                {
                    Debug.LogWarning("Minor civilizations ran out of candidate systems keeping a minimum distance, now allowing adyacency to meet the required number");
                }
                // Continues from civ k_Placed, so picks stay in civ order in minorCivSystems.
                for (int i = k_Placed; i < localMinorCivilizations.Count && availableSystems.Count > 0; i++)
                {
                    SolarSystem pick = availableSystems.OrderByDescending(system => system.GetBestPlanetRating()).First();
                    if (pick.star.GetColonizablePlanets().Length <= 1)
                        SolarSystemGenerator.SpawnCivHomeworld(localMinorCivilizations[i], pick, localRNG.Next());
                    pick.spawnMinorCiv = true;
                    minorCivSystems.Add(pick);
                    availableSystems.Remove(pick);
                }

            }


        }





        /// <summary>
        /// Creates homeworlds: the Orion guardian's in the spawnGuardian system, and one per local
        /// neighbourhood for its major civ along with that civ's starting colony. Every homeworld
        /// goes into populatedPlanets.
        /// </summary>
        public void PlaceCivColoniesAndFleets(Universe localUniverse, int RNGSeed, ConnectivityMap galaxyMap, GalaxyAge galacticAge, GameStartPoint startPoint, bool useTutorialData, bool spawnEarlyGamePlanets)
        {
            GameRandom localRNG = new GameRandom(RNGSeed);
            // Both substreams are seeded from localRNG on every call, before and after the Orion
            // block, so the major civs' draws do not depend on whether Orion exists in this
            // sector.
            GameRandom localRNGSubstream = new GameRandom(localRNG.Next());

            OrionCivilization orionCiv = localUniverse.GetCivilizationByRaceKey(OrionCivilization.RACE_KEY) as OrionCivilization;
            if (orionCiv != null)
            {
                SolarSystem orionGuardianSystem = galaxyMap.solarSystems.Find(m => m.sector == this && m.spawnGuardian);

                if (orionGuardianSystem != null)
                {
                    Planet orionGuardianHomeWorld = SolarSystemGenerator.SpawnCivHomeworld(orionCiv, orionGuardianSystem, localRNGSubstream.Next());
                    populatedPlanets.Add(orionGuardianHomeWorld);
                    // The guardian world gets normal gravity, and its resources are replaced by a
                    // single artifact entry with amount 1.
                    orionGuardianHomeWorld.gravityLevel = GravityTable.GravityLevels.Normal;
                    orionGuardianHomeWorld.planetaryResources.Clear();
                    orionGuardianHomeWorld.planetaryResources.Add(SerializedData<PlanetaryResourceType>.Get("planetary_resource_artifact"), 1);
                    orionCiv.homePlanet = orionGuardianHomeWorld;
                    orionCiv.homeStar = orionGuardianSystem.star;
                }
            }

            GameRandom localRNGSubstream2 = new GameRandom(localRNG.Next());
            if (localNeighbourhoods != null)
            {
                foreach (Neighbourhood neighbourhood in localNeighbourhoods)
                {
                    Planet homeworld = SolarSystemGenerator.SpawnCivHomeworld(neighbourhood.localCiv, galaxyMap.GetSolarSystem(neighbourhood.homeStar), localRNGSubstream2.Next());
                    populatedPlanets.Add(homeworld);
                    neighbourhood.localCiv.CreateStartingColony(homeworld, localRNGSubstream2.Next(), startPoint);
                    // Extra starting help in the home system: MustHaveOneSatelliteSystem on the
                    // homeworld and a secondary planet placed with the homeworld's orbit index.
                    if (spawnEarlyGamePlanets || useTutorialData)
                    {
                        SolarSystemGenerator.MustHaveOneSatelliteSystem(localRNGSubstream2.Next(), homeworld);
                        SolarSystemGenerator.SpawnSecondaryPlanet(neighbourhood.localCiv.race, galaxyMap.GetSolarSystem(neighbourhood.homeStar), galacticAge, localRNGSubstream2.Next(), useTutorialData, homeworld.orbitIndex);
                    }
                }
            }
        }


        /// <summary>
        /// Places pieces on systems tagged by the Choose methods. Pirate bases go on the worst
        /// planet of each spawnPirateBase system and monsters on the best planet of each
        /// spawnMonster system. Each minor civ's starting colony goes on the best planet of its
        /// system. Every chosen planet is added to populatedPlanets.
        /// </summary>
        public void PlaceMinorPieces(Universe localUniverse, int RNGSeed, ConnectivityMap galaxyMap, GalaxyAge galacticAge, GameStartPoint startPoint)
        {
            GameRandom localRNG = new GameRandom(RNGSeed);


            PirateCivilization pirates = localUniverse.GetCivilizationByRaceKey(PirateCivilization.RACE_KEY) as PirateCivilization;
            if (pirates != null)
            {
                SolarSystem[] pirateTargets = galaxyMap.solarSystems.Where(m => m.sector == this && m.spawnPirateBase).ToArray();
                for (int i = 0; i < pirateTargets.Length; i++)
                {
                    if (pirateTargets[i].star.IsBlackHole())
                    {
                        Debug.LogError("A black hole is tagged for pirate spawning!");
                    }
                    Planet asteroidBelt = pirateTargets[i].GetWorstPlanet();
                    populatedPlanets.Add(asteroidBelt);
                    if (asteroidBelt == null)
                    {
                        Debug.LogError("Unable to create asteroid field for pirate base at solar system");
                    }
                    else
                    {
                        // The base is tied to the civ stored as pirateTarget by
                        // ChoosePirateSystems.
                        pirates.AddPirateBase(pirateTargets[i].pirateTarget, asteroidBelt);
                    }
                }

            }

            MonsterCivilization monsters = localUniverse.GetCivilizationByRaceKey(MonsterCivilization.RACE_KEY) as MonsterCivilization;
            if (monsters != null)
            {
                List<SolarSystem> monsterTargets = galaxyMap.solarSystems.Where(m => m.sector == this && m.spawnMonster).ToList();
                List<Star> monsterTargetStars = new List<Star>();
                for (int i = 0; i < monsterTargets.Count; i++)
                {
                    monsterTargetStars.Add(monsterTargets[i].star);
                }
                for (int i = monsterTargetStars.Count - 1; i >= 0; i--)
                {
                    // Monster systems are filled with FillStarSystem, passing
                    // MIN_MONSTER_SOLAR_SYSTEM, before their best planet is taken.
                    SolarSystemGenerator.FillStarSystem(monsterTargets[i], galacticAge, localRNG.Next(), AdvancedGalaxyGenerator.MIN_MONSTER_SOLAR_SYSTEM);
                    if (monsterTargets[i].star.IsBlackHole())
                    {
                        Debug.LogError("A black hole is tagged for monster spawning");
                    }
                    Planet asteroidBelt = monsterTargets[i].GetBestPlanet();
                    populatedPlanets.Add(asteroidBelt);
                    if (asteroidBelt == null)
                    {
                        Debug.LogError("Unable to create asteroid field for monster at solar system");
                    }
                    else
                    {
                        monsters.SpawnMonster(asteroidBelt);
                    }
                }

            }

            // Seeded from localRNG after the monster draws, so its seed depends on how many
            // monster systems this sector has.
            GameRandom localRNGMinor = new GameRandom(localRNG.Next());
            if (localMinorCivilizations != null)
            {
                List<SolarSystem> minorCivTargets = new List<SolarSystem>(minorCivSystems);
                if (minorCivTargets.Count < localMinorCivilizations.Count)
                {
                    // minorCivSystems is filled by ChooseMinorCivSystems, so that method must run
                    // first.
                    throw new Exception("We have less suitable systems than minor civilizations");
                }
                // The front target is used and then removed, so minor civ i takes the i-th system
                // chosen, the one whose homeworld was spawned for it.
                for (int i = 0; i < localMinorCivilizations.Count; i++)
                {
                    SolarSystemGenerator.FillStarSystem(minorCivTargets[0], galacticAge, localRNG.Next(), AdvancedGalaxyGenerator.MIN_INDEPENDENT_SOLAR_SYSTEM);
                    Planet minorCivHomeworld = minorCivTargets[0].GetBestPlanet();
                    populatedPlanets.Add(minorCivHomeworld);
                    localMinorCivilizations[i].CreateStartingColony(minorCivHomeworld, localRNGMinor.Next(), startPoint);
                    // A secondary planet is added only if an orbit is free and the race defines
                    // both biome and size chances for it.
                    if (minorCivTargets[0].HasFreeOrbit() && localMinorCivilizations[i].race.SecondaryPlanetBiomeChances != null && localMinorCivilizations[i].race.SecondaryPlanetSizeChances != null)
                    {
                        SolarSystemGenerator.SpawnSecondaryPlanet(localMinorCivilizations[i].race, minorCivTargets[0], galacticAge, localRNGMinor.Next(), false, minorCivHomeworld.orbitIndex);
                    }
                    minorCivTargets.Remove(minorCivTargets[0]);
                }
            }


        }

        /// <summary>
        /// Assigns star types, then creates and populates planets for every system in this sector.
        /// Neighbourhood stars are typed first from the galaxy age's civNeighbourhoodChances table
        /// when it has items, and every star still untyped then draws from a fixed quota of types.
        /// Each system then gets empty planets, relic systems get a relic on one planet, and every
        /// planet not in populatedPlanets is populated with the age's biome chances.
        /// </summary>
        public void PopulateStars(Universe localUniverse, string galaxyAgeKey, string planetaryDensityKey, ConnectivityMap galaxyMap, int RNGSeed, bool spawnEarlyGamePlanets)
        {
            GameRandom localRNG = new GameRandom(RNGSeed);
            GalaxyAge galaxyAge = SerializedData<GalaxyAge>.Get(galaxyAgeKey);

            // A sector-specific table replaces the galaxy age's default when set.
            RangeRoulette starTypeChances = sectorData.starTypeChancesOverride == null ? galaxyAge.starTypeChances : sectorData.starTypeChancesOverride;
            PlanetDensityPackage planetDensityPackage = SerializedData<PlanetDensityPackage>.Get(planetaryDensityKey);

            GameRandom localRNGGalaxyAge = new GameRandom(localRNG.Next());
            if (localNeighbourhoods != null)
            {
                if (galaxyAge.civNeighbourhoodChances != null && galaxyAge.civNeighbourhoodChances.items.Count > 0)
                {
                    for (int i = 0; i < localNeighbourhoods.Count; i++)
                    {
                        localNeighbourhoods[i].homeStar.starType = SerializedData<StarType>.Get(galaxyAge.civNeighbourhoodChances.RollChance(localRNGGalaxyAge));
                        for (int j = 0; j < localNeighbourhoods[i].neighbours.Length; j++)
                        {
                            localNeighbourhoods[i].neighbours[j].starType = SerializedData<StarType>.Get(galaxyAge.civNeighbourhoodChances.RollChance(localRNGGalaxyAge));
                        }
                    }
                }
            }

            SolarSystem[] solarSystems = galaxyMap.solarSystems.Where(m => m.sector == this).ToArray();

            Dictionary<string, int> starType_Roulette;
            List<string> roulleteKeys;
            // RollDistribution yields a count per type for every system in the sector, already
            // typed ones included, and the loop below spends those counts without replacement.
            starType_Roulette = starTypeChances.RollDistribution(new GameRandom(localRNG.Next()), solarSystems.Length);
            roulleteKeys = starType_Roulette.Keys.ToList();
            for (int i = 0; i < solarSystems.Length; i++)
            {
                string key = string.Empty;
                if (solarSystems[i].star.starType == null)
                {
                    while (key == string.Empty)
                    {
                        // Example: with quotas yellow 3 and red 2, each draw picks a random
                        // remaining key and spends one of its count; after yellow's third draw it
                        // is removed, so the rest are red. A key found at zero is dropped and the
                        // draw repeats.
                        key = roulleteKeys[localRNG.Next(roulleteKeys.Count)];
                        if (starType_Roulette[key] <= 0)
                        {
                            starType_Roulette.Remove(key);
                            roulleteKeys.Remove(key);
                            key = string.Empty;
                        }
                    }

                    starType_Roulette[key]--;
                    if (starType_Roulette[key] <= 0)
                    {
                        starType_Roulette.Remove(key);
                        roulleteKeys.Remove(key);
                    }
                    solarSystems[i].star.starType = SerializedData<StarType>.Get(key);
                    key = string.Empty;
                }
            }


            GameRandom localRNGPopulate = new GameRandom(localRNG.Next());
            for (int i = 0; i < solarSystems.Length; i++)
            {
                // Guardian systems, and homeworld systems when early-game planets are on, get no
                // empty planets, but a value is still drawn so the following systems receive the
                // same seeds either way.
                if (solarSystems[i].spawnGuardian || (spawnEarlyGamePlanets && solarSystems[i].homeworld))
                {
                    localRNGPopulate.Next();
                    continue;
                }
                SolarSystemGenerator.SpawnEmptyPlanets(solarSystems[i], localRNGPopulate.Next(), planetDensityPackage.GetRoulette(solarSystems[i].star.starType.key));
            }

            GameRandom localRNGInputPlanets = new GameRandom(localRNG.Next());
            for (int i = 0; i < solarSystems.Length; i++)
            {

                if (solarSystems[i].spawnRelic)
                {
                    // One random planet of a relic system carries the relic and is marked
                    // populated, so the loop below leaves it alone.
                    int relicSelection = localRNGInputPlanets.Next(0, solarSystems[i].star.planets.Count);
                    Planet.PopulateAntaranRelic(localRNGInputPlanets.Next(), solarSystems[i].star.planets[relicSelection]);
                    populatedPlanets.Add(solarSystems[i].star.planets[relicSelection]);
                }
                for (int j = 0; j < solarSystems[i].star.planets.Count; j++)
                {
                    // Planets claimed by homeworlds, relics, pirates or monsters are left as they
                    // are; Contains is a linear search over the list.
                    if (populatedPlanets.Contains(solarSystems[i].star.planets[j]))
                    {
                        continue;
                    }
                    Planet.PopulatePlanet(localRNGInputPlanets.Next(), solarSystems[i].star.planets[j], SerializedData<BiomeChances>.Get(galaxyAge.key));
                }
            }
        }

        /// <summary>
        /// Gives each local major civ planetsPerCiv early-game planets in its neighbourhood. Each
        /// time, a neighbour star is chosen at random, with repeats possible. If it has planets,
        /// the lowest-rated one is edited for the civ's race; otherwise a new one is spawned in
        /// that system. Does nothing when early-game planets are off or there are no
        /// neighbourhoods.
        /// </summary>
        public void SpawnEarlyGamePlanets(int rngSeed, int planetsPerCiv, GalaxyAge galacticAge, bool spawnEarlyGamePlanets, ConnectivityMap galaxyMap)
        {

            if (!spawnEarlyGamePlanets || localNeighbourhoods == null) return;

            GameRandom localRNG = new GameRandom(rngSeed);
            for (int j = 0; j < localNeighbourhoods.Count; j++)
            {
                for (int i = 0; i < planetsPerCiv; i++)
                {
                    int system = localRNG.Next(0, localNeighbourhoods[j].neighbours.Length);

                    if (localNeighbourhoods[j].neighbours[system].planets.Count > 0)
                    {
                        List<Planet> sortedPlanets = new List<Planet>(localNeighbourhoods[j].neighbours[system].planets);
                        sortedPlanets = sortedPlanets.OrderBy(planet => planet.GetRawRating()).ToList();
                        SolarSystemGenerator.EditEarlyGamePlanet(sortedPlanets.First(), localNeighbourhoods[j].localCiv.race, galacticAge, localRNG.Next());
                    }
                    else
                    {
                        SolarSystemGenerator.SpawnEarlyGamePlanet(localNeighbourhoods[j].localCiv.race, galaxyMap.GetSolarSystem(localNeighbourhoods[j].neighbours[system]), galacticAge, localRNG.Next());
                    }
                }
            }
        }



        public List<SolarSystem> GetBestPlanetSystems(ConnectivityMap galaxyMap)
        {
            // Ordered ascending, so the system whose best planet rates lowest comes first.
            return galaxyMap.solarSystems.Where(m => m.sector == this).OrderBy(m => m.GetBestPlanetRating()).ToList();
        }
    }
}
