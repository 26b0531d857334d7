/*
 * Holds the galaxy's solar systems as a graph for the AStar PathFinder. GetNeighbors follows each
 * system's interstellar connections, and GetHeuristic gives the straight-line distance between
 * stars. AddSolarSystems also records, in areaTravelCosts, zero-cost links between nearby systems
 * of one sector. useAdvancedConnections is shared state: GetDegreesOfSeparation sets it, and
 * GetNeighbors reads it in every later search.
 */
using AStar;
using Backend.Galaxy.GalaxyModels;
using System.Collections.Generic;
using System.Linq;

namespace Backend.Galaxy
{
    public class ConnectivityMap : IGraph
    {
        public List<SolarSystem> solarSystems = new List<SolarSystem>();
        /// <summary>
        /// When false, GetNeighbors skips wormhole links but still follows star lanes and black
        /// hole links.
        /// </summary>
        public bool useAdvancedConnections = true;

        /// <summary>
        /// Gets the SolarSystem associated with the star
        /// </summary>
        /// <param name="fromStar">the star whose SolarSystem you want</param>
        public SolarSystem GetSolarSystem(Star fromStar)
        {
            // Linear search by reference; returns null when no system holds that star.
            return solarSystems.Find(m => m.star == fromStar);
        }

        /// <summary>
        /// Add a SolarSystem by refering to its star
        /// </summary>
        /// <param name="sourceStar">the star whose SolarSystem should be added to the collection</param>
        public void AddSolarSystem(Star sourceStar, Backend.Galaxy.GalaxyModels.GalacticSector sector)
        {
            // A null star is ignored. The sector is set on the last element, which is the system
            // just added.
            if (sourceStar != null)
            {
                solarSystems.Add(new SolarSystem(sourceStar));
                solarSystems.Last().sector = sector;
            }
        }

        public void AddSolarSystems(Backend.Galaxy.GalaxyModels.GalacticSector sector)
        {
            // Distinct drops repeated stars so that no two systems share a star.
            Star[] sectorSubset = sector.Stars.Distinct().ToArray();
            SolarSystem[] systems = new SolarSystem[sectorSubset.Length];

            float solarSysRadius = SolarSystemGenerator.GetSolarSystemRadius();
            for (int i = 0; i < sectorSubset.Length; ++i)
            {
                systems[i] = new SolarSystem(sectorSubset[i]);

                // Create path cost to neighbours
                for (int j = 0; j < i; ++j)
                {
                    // Two systems count as near when their stars are closer than (StarLaneReach +
                    // 2 × system radius) × 1.5; with a reach of 6 and a radius of 1 the limit is
                    // 12. Each near pair gets cost 0 in both directions. Only systems created in
                    // this one call are compared.
                    if ((systems[j].star.position - systems[i].star.position).Length() < (((sector.SectorData.StarLaneReach + 2f * solarSysRadius) * 1.5f)))
                    {
                        systems[i].areaTravelCosts.Add(systems[j], 0);
                        systems[j].areaTravelCosts.Add(systems[i], 0);
                    }
                }

                // Cost to stay in same area = 0
                systems[i].areaTravelCosts.Add(systems[i], 0);
                systems[i].sector = sector;
            }

            solarSystems.AddRange(systems);
        }

        /// <summary>
        /// Will return all solar systems which are linked to the given solar system
        /// </summary>
        /// <param name="cell">the solar system whose neighbors should be returned</param>
        public IEnumerable<Neighbor> GetNeighbors(ICell cell, ICell last)
        {
            var currentNode = cell as SolarSystem;
            Neighbor n = new Neighbor(cell, 0.0f);

            foreach (var connection in currentNode.interstellarConnecitons)
            {
                // Skips links marked None and any connection with last, the cell the search came
                // from, at either end.
                if (connection.linkType != InterstellarConnection.ConnectionType.None && connection.nodeA != last && connection.nodeB != last)
                {
                    if (!useAdvancedConnections && connection.linkType == InterstellarConnection.ConnectionType.Wormhole)
                    {
                        continue;
                    }

                    // The neighbour is whichever end is not the current system, and the step cost
                    // is the connection's 2D segment length.
                    n.cell = connection.nodeA == currentNode ? connection.nodeB : connection.nodeA;
                    n.cost = connection.Distance;
                    yield return n;
                }
            }
        }

        public float GetHeuristic(ICell from, ICell to)
        {
            var l1 = from as SolarSystem;
            var l2 = to as SolarSystem;
            return (l2.star.position - l1.star.position).Length();
        }

        public int GetDegreesOfSeparation(SolarSystem from, SolarSystem to, GalacticSector sectorBound = null)
        {
            PathFinder p = new PathFinder();
            p.graph = this;
            int error = -1;
            float cost = 0f;

            // Passing any sector turns off wormholes for this search. The flag is not restored
            // afterwards.
            useAdvancedConnections = (sectorBound == null);

            List<ICell> path;
            p.FindPath(from, to, out path, out cost, out error, null);

            // Hop count, one less than the number of cells in the path: A→B→C gives 2.
            return path.Count - 1;
        }

        internal void CleanDiscardedConnections()
        {
            for (int i = 0; i < solarSystems.Count; ++i)
            {
                // Walks backwards so that RemoveAt does not shift entries that are still to be
                // checked.
                for (int j = solarSystems[i].interstellarConnecitons.Count - 1; j >= 0; --j)
                {
                    if (solarSystems[i].interstellarConnecitons[j].linkType == InterstellarConnection.ConnectionType.None)
                    {
                        solarSystems[i].interstellarConnecitons.RemoveAt(j);
                    }
                }
            }
        }
    }
}
