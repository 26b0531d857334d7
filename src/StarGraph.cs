using AStar;
using Backend.Civilizations;
using Backend.Galaxy;
using System.Collections.Generic;

public class StarGraph : IGraph
{
    public Civilization traveler;
    public bool bAvailableConnections;

    /// <summary>
    /// Stars the traveler has not explored yield no neighbors, so paths cannot pass through them.
    /// The exceptions are a null traveler or an omniscient one.
    /// </summary>
    public IEnumerable<Neighbor> GetNeighbors(ICell cell, ICell last)
    {
        Star star = cell as Star;
        if (this.traveler == null || star.WasExploredBy(this.traveler) || this.traveler.IsOmniscient())
        {
            Neighbor propagation = new Neighbor(cell, 1f);
            // When bAvailableConnections is set, the traveler is passed on to filter connections.
            // Otherwise null is passed.
            foreach (Star star2 in star.GetNeighbouringStars(this.bAvailableConnections ? this.traveler : null))
            {
                propagation.cell = star2;
                yield return propagation;
            }
        }
    }

    /// <summary>
    /// Every edge costs 1 (a jump), so the estimate is the one jump still needed until the
    /// target is reached; a distance would overestimate it, as lanes are longer than 1.
    /// </summary>
    public float GetHeuristic(ICell from, ICell to) =>
        (from.Equals(to) ? 0f : 1f);
}
