/*
 * Runs an A* search over whatever IGraph is assigned to graph, and graph must be set before
 * FindPath is called. FindPath resets all search state and seeds the start node. It then pops
 * nodes from the priority list, closes them and relaxes their neighbours until it reaches the end
 * cell. If the open set runs dry first, it returns false with a path to the closed cell that had
 * the smallest heuristic to the end. Node objects come from a fixed pool that every search reuses.
 */
using System.Collections.Generic;

namespace AStar
{
	
	public class PathFinder
	{
		private const int NODES_CACHE_SIZE = 10000;

		private int nodesCacheIndex;
		/// <summary>
		/// Preallocated once; FindPath rewinds nodesCacheIndex so every search hands these same
		/// objects out again.
		/// </summary>
		private Node[] nodesCache = new Node[NODES_CACHE_SIZE];

		[System.NonSerialized]
		public IGraph graph;

		/// <summary>
		/// Maps each cell touched in the current search to its node; it is cleared when a search
		/// begins and when it ends.
		/// </summary>
		private Dictionary<ICell, Node> nodes = new Dictionary<ICell, Node>();
		/// <summary>
		/// A cell can sit in the heap more than once, because a cheaper score pushes a new entry
		/// rather than updating the old one.
		/// </summary>
		private PriorityList<Node> openSetHeap = new PriorityList<Node>();
		private HashSet<ICell> openSet = new HashSet<ICell>();
		private HashSet<ICell> closedSet = new HashSet<ICell>();

		public PathFinder()
		{
			for (int i = 0; i < nodesCache.Length; i++)
			{
				nodesCache[i] = new Node();
			}
		}

		/// <summary>
		/// Returns the node already made for this cell in this search, or a fresh one with reset
		/// scores and no parent.
		/// </summary>
		private Node GetNode(ICell cell)
		{
			Node node;
			if (nodes.TryGetValue(cell, out node))
			{
				return node;
			}

			// The pool holds 10000 nodes; cells touched beyond that in one search get a newly
			// allocated node.
			node = nodesCacheIndex < nodesCache.Length ? nodesCache[nodesCacheIndex++] : new Node();
			node.Initialize(cell, null, 0, 0);
			nodes.Add(cell, node);
			return node;
		}

		public bool FindPath(ICell start, ICell end, out List<ICell> outPath, out float outCost, out int iter, ICell last = null)
		{
			nodesCacheIndex = 0;
			outPath = new List<ICell>();
			outCost = 0;

			openSetHeap.Clear();
			openSet.Clear();
			closedSet.Clear();
			nodes.Clear();

			// The start node's parent is last, which GetNeighbors receives as the previous cell.
			// Path rebuilding stops at start, so that parent is never followed.
			Node startNode = nodesCache[nodesCacheIndex++];
			startNode.Initialize(start, null, graph.GetHeuristic(start, end), 0);
			startNode.parent = last;
			nodes.Add(start, startNode);
			openSetHeap.Push(startNode);

			ICell closestSoFar = null;
			float closestCost = float.MaxValue;

			iter = 0;
			while (openSetHeap.Count != 0)
			{
				ICell current = null;
				Node currentNode = null;

				// Skips stale heap entries whose cell was already closed through a cheaper entry.
				while (openSetHeap.Count > 0)
				{
					currentNode = openSetHeap.Pop();
					current = currentNode.cell;
					openSet.Remove(current);

					if (!closedSet.Contains(current))
					{
						break;
					}
				}

				iter++;
				closedSet.Add(current);

				// Tracks the closest cell for the fallback. For example, heuristics 8, then 3,
				// then 5 leave the cell scored 3.
				float dist_to_goal = graph.GetHeuristic(current, end);
				if (dist_to_goal < closestCost)
				{
					closestCost = dist_to_goal;
					closestSoFar = current;
				}

				if (current.Equals(end))
				{
					Node n = currentNode;
					outCost = currentNode.g;
					outPath.Add(n.cell);
					while (n.cell != start)
					{
						n = GetNode(n.parent);
						outPath.Add(n.cell);
					}

					outPath.Reverse();
					nodes.Clear();
					return true;
				}

				// The cell this node was reached from is passed along, so the graph can make
				// neighbours depend on the arrival direction.
				foreach (Neighbor neighbor in graph.GetNeighbors(current, currentNode.parent))
				{
					if(closedSet.Contains(neighbor.cell)) {
						continue;
					}

					Node neighborNode = GetNode(neighbor.cell);
					float gScore = currentNode.g + neighbor.cost;

					// For example, g 5 plus step cost 2 gives 7, which replaces an open
					// neighbour's g of 9 but not one of 6.
					if (!openSet.Contains(neighbor.cell) || gScore < neighborNode.g)
					{
						neighborNode.parent = current;
						neighborNode.g = gScore;
						neighborNode.f = gScore + graph.GetHeuristic(neighbor.cell, end);
						openSet.Add(neighbor.cell);
						openSetHeap.Push(neighborNode);
					}
				}
			}

			// No path reached the end, so rebuild the route to the closest cell found.
			ICell target = closestSoFar;
			outCost = GetNode(target).g;

			ICell t = target;
			outPath.Add(t);
			while (t != start)
			{
				t = GetNode(t).parent;
				outPath.Add(t);
			}
			outPath.Reverse();
			nodes.Clear();
			return false;
		}
	}
}
