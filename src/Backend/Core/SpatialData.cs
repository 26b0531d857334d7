using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend.Core
{
    /// <summary>
    /// Spatial facts of a universe: the territory each major civilization claims, the galaxy's
    /// widest star separation (in jumps) and, per civilization, a heat map of hostile firepower.
    /// A star is claimed by the major civilization dominating it (most colonies there); a star
    /// nobody dominates is claimed by the civilization holding most of its warpgates with a
    /// border claim (none on a tie).
    /// </summary>
    public class SpatialData
    {
        public int maxSystemSeparation;
        public Dictionary<Civilization, Dictionary<Star, float>> heatmaps = new Dictionary<Civilization, Dictionary<Star, float>>();

        private Dictionary<Civilization, List<Star>> savedTerritory = new Dictionary<Civilization, List<Star>>();

        public SpatialData(Universe universe)
        {
            foreach (Star start in universe.stars)
            {
                // Breadth-first search over all star connections from this star.
                var distance = new Dictionary<Star, int> { { start, 0 } };
                var queue = new Queue<Star>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    Star star = queue.Dequeue();
                    foreach (Star next in star.GetNeighbouringStars())
                    {
                        if (distance.ContainsKey(next))
                            continue;
                        distance[next] = distance[star] + 1;
                        maxSystemSeparation = System.Math.Max(maxSystemSeparation, distance[next]);
                        queue.Enqueue(next);
                    }
                }
            }
        }

        public void BuildTerritory(Universe universe)
        {
            foreach (Civilization civ in universe.Civilizations)
                civ.claimedStars.Clear();

            foreach (Star star in universe.stars)
            {
                Civilization claimer = star.GetDominantCivilization();
                if (claimer == null)
                {
                    var gateClaims = universe.MajorCivilizations
                        .Select(civ => new { civ, count = star.GetWarpgates().Count(w => w.ClaimedBy(civ)) })
                        .Where(c => c.count > 0).OrderByDescending(c => c.count).ToList();
                    if (gateClaims.Count > 0 && (gateClaims.Count == 1 || gateClaims[0].count > gateClaims[1].count))
                        claimer = gateClaims[0].civ;
                }
                if (claimer != null)
                    claimer.claimedStars.Add(star);
            }
        }

        public void SaveTerritory(Universe universe)
        {
            savedTerritory = universe.Civilizations.ToDictionary(civ => civ, civ => civ.claimedStars.ToList());
        }

        public void RestoreTerritory(Universe universe)
        {
            foreach (var saved in savedTerritory)
                saved.Key.claimedStars = new List<Star>(saved.Value);
        }

        /// <summary>
        /// Per star, the firepower of the fleets there that the civilization sees and is at war
        /// with.
        /// </summary>
        public void BuildHeatmap(Civilization civ)
        {
            var heat = new Dictionary<Star, float>();
            foreach (Star star in civ.universe.stars)
            {
                float firepower = star.GetOrbitingFleets(null, true, civ)
                    .Where(f => f.owner != civ && civ.diplomacy.AtWarWith(f.owner))
                    .Sum(f => FleetCombatHelper.GetFleetMilitaryFirepower(f));
                if (firepower > 0)
                    heat[star] = firepower;
            }
            heatmaps[civ] = heat;
        }
    }
}
