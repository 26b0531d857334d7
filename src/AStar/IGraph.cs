/*
 * Graph contract for A* search: neighbor expansion per cell, plus a heuristic distance between two
 * cells.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Collections;

namespace AStar
{
	public interface IGraph
	{
		IEnumerable<Neighbor> GetNeighbors(ICell cell, ICell lastCell);

		float GetHeuristic(ICell from, ICell to);
	}

}
