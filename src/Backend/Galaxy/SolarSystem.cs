/*
 * Represents one star system in the galaxy: its star, its orbit slots and its interstellar
 * connections, plus flags that decide what generation spawns there. GetNeighbours exposes the
 * connections as a graph to the pathfinder, which UpdateAreaTravelCosts uses to fill hop counts.
 * CollapseWarpGates merges warpgates around the star until they are spread far enough apart and
 * few enough, rewiring their links. The planet helpers rate the star's planets or pick free orbits
 * for new ones.
 */
using System;
using System.Collections.Generic;
using AStar;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy.GalaxyModels;
using GameCore.Utils;
using UnityEngine;
using System.Linq;

namespace Backend.Galaxy
{
    public class SolarSystem : ICell
    {
        public int index;
        public Star star;
        public List<InterstellarConnection> interstellarConnecitons;
        public List<Orbit> orbits = new List<Orbit>();
        /// <summary>
        /// Maps other systems to the number of jumps from this system, filled by
        /// UpdateAreaTravelCosts.
        /// </summary>
        public Dictionary<SolarSystem, int> areaTravelCosts = new Dictionary<SolarSystem, int>();

        public GalacticSector sector;

        public bool spawnPirateBase;
        public MajorCivilization pirateTarget;
        public bool spawnGuardian;
        public bool spawnMonster;
        public bool spawnMinorCiv;
        public bool neighbourhoodMember;
        public bool spawnRelic;
        public bool homeworld;

        public SolarSystem(Star star)
        {
            this.star = star;
            interstellarConnecitons = new List<InterstellarConnection>();

            if (orbits.Count == 0)
            {
                // Builds one orbit per planetary slot, then an extra outermost orbit for
                // warpgates; each Orbit receives a snapshot of the orbits created before it.
                for (int j = 0; j < SolarSystemGenerator.PLANETARY_ORBITS.Length; ++j)
                {
                    orbits.Add(new Orbit(SolarSystemGenerator.PLANETARY_ORBITS[j].maxOrbitRadius, orbits.ToArray()));
                }
                orbits.Add(new Orbit(SolarSystemGenerator.PLANETARY_ORBITS.Last().maxOrbitRadius + SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET, orbits.ToArray()));
            }
        }

        #region Warpgate Management

        internal void CollapseWarpGates()
        {
            int maxGates = sector.SectorData.MaxWarpGates;
            float minProx = sector.SectorData.MinGateProximity;

            // Basic and Advanced gates are handled separately, so the limits apply per link type
            // rather than to all gates together.
            var lwgs = star.GetWarpgates().Where(m=>m.linkType == LinkType.Basic).ToList();
            if (lwgs.Count >= 2)
            {
                lwgs = lwgs.OrderBy(m => m.OrbitalAngle).ToList();

                // Merging continues while any two neighbouring gates are closer than minProx or
                // there are more than maxGates, but never below one gate.
                while (lwgs.Count > 1 && (GetMinAngularDistance(lwgs) < minProx || lwgs.Count > maxGates))
                {
                    lwgs = CollapseClosestGates(lwgs);
                }
            }

            lwgs = star.GetWarpgates().Where(m => m.linkType == LinkType.Advanced).ToList();
            if (lwgs.Count >= 2)
            {
                lwgs = lwgs.OrderBy(m => m.OrbitalAngle).ToList();

                while (lwgs.Count > 1 && (GetMinAngularDistance(lwgs) < minProx || lwgs.Count > maxGates))
                {
                    lwgs = CollapseClosestGates(lwgs);
                }
            }
        }

        /// <summary>
        /// Expects the list sorted by OrbitalAngle with at least two gates; it keeps wg1, moves it
        /// to the angular midpoint of the pair, takes over wg2's interstellar links and deletes
        /// wg2.
        /// </summary>
        private List<Warpgate> CollapseClosestGates(List<Warpgate> localGates)
        {
            int closestIndex = FindClosestGates(localGates);
            Warpgate wg1 = localGates[closestIndex];
            Warpgate wg2 = closestIndex < localGates.Count - 1 ? localGates[closestIndex + 1] : localGates.First();
            float wg1a = wg1.OrbitalAngle;
            // For the wrap-around pair wg1 is the last gate and wg2 the first. Example: 5.0 and
            // 0.5 give wg1a = 11.283, and the midpoint is (11.283 + 0.5) / 2 = 5.89, which lies
            // between them across zero.
            if (wg1a > wg2.OrbitalAngle)
            {
                wg1a += Mathf.PI * 2;
            }
            wg1a = wg1a + (wg2.OrbitalAngle - wg1a) / 2;
            float radius = SolarSystemGenerator.GetWarpgateOrbitRadius(wg1.homeStar);
            wg1.position = wg1.homeStar.position + new Vec3(new Vec2(wg1a) * radius);

            var destinations = wg2.GetAllInterstelarEndPoints().ToList();
            if (destinations.Count == 0)
            {
                Debug.LogError("Removing a warpgate that was not connected to an insterstelar target!");
            }

            // Links are made in both directions so the destinations point at wg1 before wg2 is
            // deleted.
            wg1.connections.AddRange(destinations);

            for (int k = 0; k < destinations.Count; k++)
            {
                destinations[k].connections.Add(wg1);
            }
            
            wg2.Delete();

            localGates.Remove(wg2);
            // Sorting again after the move keeps the adjacent-pair scans in later passes valid.
            localGates = localGates.OrderBy(m => m.OrbitalAngle).ToList();

            return localGates;
        }

        /// <summary>
        /// Returns the smallest gap between neighbouring angles, counting the gap from the last
        /// gate round to the first. Example: angles 0.2, 3.0, 6.0 give gaps 2.8, 3.0 and 0.2 - (6.0
        /// - 2π) ≈ 0.48, so 0.48.
        /// </summary>
        private float GetMinAngularDistance(List<Warpgate> localGates)
        {
            float min = Mathf.PI * 2;
            for (int k = 0; k < localGates.Count - 1; k++)
            {
                min = Math.Min(min, localGates[k + 1].OrbitalAngle - localGates[k].OrbitalAngle);
            }
            min = Math.Min(min, localGates.First().OrbitalAngle - (localGates.Last().OrbitalAngle - Mathf.PI * 2));

            return min;
        }

        /// <summary>
        /// Returns k for the pair (k, k + 1), or Count - 1 for the pair made of the last and first
        /// gates. Ties keep the earlier pair because the comparison is strict.
        /// </summary>
        private int FindClosestGates(List<Warpgate> localGates)
        {
            int index = -1;
            float min = Mathf.PI * 2;

            for (int k = 0; k < localGates.Count - 1; k++)
            {
                float dist = localGates[k + 1].OrbitalAngle - localGates[k].OrbitalAngle;

                if (dist < min)
                {
                    min = dist;
                    index = k;
                }
            }

            float distToFirstLast = localGates.First().OrbitalAngle - (localGates.Last().OrbitalAngle - Mathf.PI * 2);
            if (distToFirstLast < min)
            {
                index = localGates.Count - 1;
            }

            return index;
        }

        #endregion

        #region Interstellar Connections

        /// <summary>
        /// Connections that do not involve this system are ignored; duplicates are not checked.
        /// </summary>
        public void AddConnection(InterstellarConnection newConnection)
        {
            if (Equals(newConnection.nodeA, this) || Equals(newConnection.nodeB, this))
            {
                this.interstellarConnecitons.Add(newConnection);
            }
        }

        /// <summary>
        /// Returns the other end of each connection, one entry per connection.
        /// </summary>
        public SolarSystem[] GetNeighbours()
        {
            List<SolarSystem> returnListAStar = new List<SolarSystem>();
            for(int i = 0; i<interstellarConnecitons.Count; i++)
            {
                returnListAStar.Add(Equals(this, interstellarConnecitons[i].nodeA) ? interstellarConnecitons[i].nodeB : interstellarConnecitons[i].nodeA);
            }

            return returnListAStar.ToArray();
        }

        public bool IsFrontier
        {
            get
            {
                for (int i = 0; i < interstellarConnecitons.Count; i++)
                {
                    // Any connection whose linkType is neither None nor 0 marks the system as
                    // frontier.
                    if (interstellarConnecitons[i].linkType != InterstellarConnection.ConnectionType.None && interstellarConnecitons[i].linkType != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsInhabited
        {
            get
            {
                return spawnGuardian || spawnMonster || spawnPirateBase || spawnMinorCiv || homeworld;
            }
        }

        /// <summary>
        /// For every system keyed in this map, each target in that system's own map gets the path
        /// length from this system, counted in jumps (a path of 4 cells stores 3). The sum of all
        /// stored lengths is returned. Failed searches are logged, keep their old value and are not
        /// added.
        /// </summary>
        public int UpdateAreaTravelCosts(PathFinder graphFinder)
        {
            int totalPotential = 0;
            float cost;
            int length;
            var path = new List<ICell>();

            // Keys are copied first because the loop writes values into these systems'
            // dictionaries.
            var keys = areaTravelCosts.Keys.ToArray();

            for (int i = 0; i < keys.Length; i++)
            {
                for(int j = 0; j<keys[i].areaTravelCosts.Count; j++)
                {
                    path.Clear();
                    if (!graphFinder.FindPath(this, keys[i].areaTravelCosts.Keys.ElementAt(j), out path, out cost, out length, null))
                    {
                        Debug.LogError("Path could not be found!");
                    }
                    else
                    {
                        keys[i].areaTravelCosts[keys[i].areaTravelCosts.Keys.ElementAt(j)] = path.Count - 1;
                        totalPotential += path.Count - 1;
                    }
                }
            }

            return totalPotential;
        }

        #endregion

        #region Planet Management

        public float GetBestPlanetRating()
        {
            // With no planets this returns -1. Because max starts at 0, negative ratings are
            // reported as 0.
            if (star == null || star.planets == null || star.planets.Count == 0)
                return -1;

            float max = 0;
            for (int j = 0; j < star.planets.Count; ++j)
            {
                max = Math.Max(max, star.planets[j].GetRawRating());
            }

            return max;
        }

        public Planet GetBestPlanet()
        {
            if (star == null || star.planets == null || star.planets.Count == 0)
                return null;

            return star.planets.OrderByDescending(planet => planet.GetRawRating()).First();
        }

        public float GetWorstPlanetRating()
        {
            // With no planets this returns 10000. Because min starts at 1000, any rating above
            // 1000 is reported as 1000.
            if (star == null || star.planets == null || star.planets.Count == 0)
                return 10000;

            float min = 1000;
            for (int j = 0; j < star.planets.Count; ++j)
            {
                min = Math.Min(min, star.planets[j].GetRawRating());
            }

            return min;
        }

        public Planet GetWorstPlanet()
        {
            if (star == null || star.planets == null || star.planets.Count == 0)
                return null;

            // Only planets suitable for a pirate base are considered; First throws if there are
            // none, which CanHarbourPirates can check beforehand.
            return star.planets.Where(planet => planet.IsSuitableForPirateBase()).OrderBy(planet => planet.GetRawRating()).First();
        }

        public bool CanHarbourPirates()
        {
            if (star == null || star.planets == null || star.planets.Count == 0)
                return false;

            for (int j = 0; j < star.planets.Count; ++j)
            {
                if (star.planets[j].IsSuitableForPirateBase())
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Orbits

        internal void AddPlanet(Planet newPlanet, int orbitIndex, float orbitRadius)
        {
            // The angle is taken from the planet's offset to the star, so its position must be set
            // before the call.
            newPlanet.angle = new Vec2(newPlanet.position - star.position).CalculateAngle();

            star.AddPlanet(newPlanet, orbitIndex, orbitRadius);

            // An out-of-range orbitIndex is logged with the orbit count rather than thrown; the
            // planet has already been added to the star by then.
            try
            {
                orbits[orbitIndex].radius = orbitRadius;
            }
            catch (Exception e)
            {
                Client.LogException(e);
                Client.LogError("AddPlanet: orbitIndex = " + orbitIndex + " orbits Count = " + orbits.Count);
            }
        }
        
        public bool HasFreeOrbit()
        {
            // Free slots are read from the star, not from the orbits list.
            for (int j = 0; j < Star.ORBITS_PER_STAR; j++)
            {
                if (!star.IsOrbitUsed(j))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns -1 when every slot is used; otherwise picks one of the free slot indices with a
        /// GameRandom built from RNGSeed.
        /// </summary>
        public int GetFreeOrbit(int RNGSeed)
        {
            List<int> freeOrbitIDs = new List<int>();
            for (int j = 0; j < Star.ORBITS_PER_STAR; j++)
            {
                if (!star.IsOrbitUsed(j))
                {
                    freeOrbitIDs.Add(j);
                }
            }

            if (freeOrbitIDs.Count == 0)
                return -1;

            GameRandom rand = new GameRandom(RNGSeed);
            return freeOrbitIDs[rand.Next(0, freeOrbitIDs.Count)];
        }
        #endregion
    }
}
