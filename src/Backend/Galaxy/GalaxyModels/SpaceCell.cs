using UnityEngine;
using Geometry.Structures;
using GameCore.Utils;
using System.Collections.Generic;
using Geometry;
using System;
using System.Runtime.Serialization;
using System.Linq;

namespace Backend.Galaxy.GalaxyModels
{
    /// <summary>
    /// Cell of a quad-tree spatial partitioning scheme.
    /// 
    /// Allows multi-level storage of spatial distance information 
    /// to all the scene obstacle components, along with an importance measure
    /// derived from this distance.
    /// </summary>
    [Serializable]
    public class SpaceCell
    {
        // Parent is null if root.
        private SpaceCell parent;
        // Children are null if leaf.
        private SpaceCell[] childs;
        /// <summary>
        /// Only triangles overlapping this cell's bounds are kept, so children always test a subset
        /// of the parent's set.
        /// </summary>
        private List<Triangle> collidingTriangles;

        /// <summary>
        /// Bounds of the spatial cell.
        /// </summary>
        private AlignedRect bounds;
        /// <summary>
        /// Config: Margin fro static obstacle distances, typically edge of scene.
        /// </summary>
        private float leastStaticDistance = -1;

        /// <summary>
        /// Least distance to all known scene obstacles.
        /// </summary>
        private float leastDistance = -1;

        /// <summary>
        /// The parent's triangle set is filtered against the new bounds here, at construction.
        /// </summary>
        public SpaceCell(SpaceCell parent, Vec2 minPosition, Vec2 maxPosition, Triangle[] triangleCollection)
        {
            this.parent = parent;
            bounds = new AlignedRect(minPosition, maxPosition);
            collidingTriangles = CollisionTests.AlignedRectToTriangles(bounds, ref triangleCollection);
            collidingTriangles.TrimExcess();
        }

        /// <summary>
        /// Mirrors GetObjectData; parent links are restored from here because the parent is not
        /// stored.
        /// </summary>
        public SpaceCell(SerializationInfo info, StreamingContext context)
        {
            bounds = (AlignedRect)info.GetValue("bounds", typeof (AlignedRect));
            leastDistance = (float) info.GetDouble("leastDistance");

            // We check if this cell has children (is not a leaf).
            if (info.GetBoolean("hasChildren"))
            {
                // Initialize container.
                childs = new SpaceCell[4];
                for (int index = 0; index < childs.Length; ++index)
                {
                    childs[index] = (SpaceCell) info.GetValue("child " + index.ToString(), typeof (SpaceCell)); // Add child serialization info.
                    childs[index].parent = this;
                }
            }

            // Root extra deserialization.
            if (info.GetBoolean("isRoot"))
            {
                collidingTriangles = new List<Triangle>();
                // Only the root stores triangles, so the whole set is pushed down to rebuild every
                // child's filtered list.
                collidingTriangles.AddRange((Triangle[])info.GetValue("triangleSet", typeof(Triangle[])));

                // Store triangle set among children.
                if (childs != null)
                {
                    for (int index = 0; index < childs.Length; ++index)
                    {
                        if (childs[index] != null)
                        {
                            childs[index].StoreCollidingTriangles(collidingTriangles.ToArray());
                        }
                    }
                }
            }
        }


        #region Accessors.
        /// <summary>
        /// Root checks if this cell is the head cell of a quad tree..
        /// </summary>
        public bool IsRoot { get { return parent == null; } }

        /// <summary>
        /// Check if cell has no attached node children (is a terminal leaf of the partition).
        /// </summary>
        public bool IsLeaf { get { return childs == null || childs.Length <= 0; } }

        /// <summary>
        /// Get least distance from either scene static distance, or dynamic one.
        /// Prioritizes least dynamic distance, and if there is no least dynamic distance,
        /// retrieves the least static distance.
        /// </summary>
        public float LeastDistance { get { return leastDistance != -1 ? leastDistance : leastStaticDistance; } }

        /// <summary>
        /// Check if this cell has any collisions with any scene triangles.
        /// </summary>
        public bool HasCollidingTriangles { get { return collidingTriangles != null && collidingTriangles.Count != 0; } }

        /// <summary>
        /// Get center of space cell.
        /// </summary>
        public Vec2 Center { get { return bounds.Center; } }

        /// <summary>
        /// Get underlying array of colliding triangles with this cell.
        /// Use cautiously for performance-centric tasks.
        /// </summary>
        public Triangle[] CollidingTriangles { get { return collidingTriangles.ToArray(); } }

        /// <summary>
        /// Get aligned-rect boundaries of cell.
        /// </summary>
        public AlignedRect Bounds { get { return bounds; } }
        #endregion

        // Bottom-up mutators for bounds, distances, corner origins, etc.
        #region Helpers.
        public SpaceCell[] GetAllLeafs()
        {
            List<SpaceCell> container = new List<SpaceCell>();
            // Must only be called on a non-leaf cell, since childs is null on a leaf.
            for (int index = 0; index < childs.Length; ++index)
            {
                // If child is leaf, add and cut traversal short.
                if (childs[index].IsLeaf)
                {
                    container.Add(childs[index]);
                }
                // If child is no leaf and thus has children, extend search to the children of that child.
                else
                {
                    container.AddRange(childs[index].GetAllLeafs());
                }
            }
            return container.ToArray();
        }
        #endregion


        #region Serialization.
        internal void PrintInitialState(string filename)
        {
            System.IO.Stream fileStream = new System.IO.FileStream(filename + ".log", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
            System.IO.StreamWriter writer = new System.IO.StreamWriter(fileStream);
            writer.Close();
            fileStream.Close();
            fileStream = null;
        }
        #endregion


        /// <summary>
        /// Subdivide this cell into 4 quadrants.
        /// Space cell is a leaf iff it has no subdivisions and therefore no childs.
        /// </summary>
        /// <returns>True if split was succesful. False if colliding triangles are empty.</returns>
        public bool Split()
        {
            // No collisions indicate this cell is outside operable motion level.
            if (collidingTriangles == null || collidingTriangles.Count == 0) return false;

            // Half sizes give four equal quadrants: 0 lower-left, 1 upper-left, 2 upper-right, 3
            // lower-right.
            float height = bounds.Height * 0.5f;
            float width = bounds.Width * 0.5f;
            childs = new SpaceCell[4];

            childs[0] = new SpaceCell(this, bounds.minVertex, bounds.Center, collidingTriangles.ToArray());
            childs[1] = new SpaceCell(this, new Vec2(bounds.minVertex.x, bounds.minVertex.y + height), new Vec2(bounds.maxVertex.x - width, bounds.maxVertex.y), collidingTriangles.ToArray());
            childs[2] = new SpaceCell(this, bounds.Center, bounds.maxVertex, collidingTriangles.ToArray());
            childs[3] = new SpaceCell(this, new Vec2(bounds.minVertex.x + width, bounds.minVertex.y), new Vec2(bounds.maxVertex.x, bounds.maxVertex.y - height), collidingTriangles.ToArray());

            return true;
        }


        /// <summary>
        /// Recursively subdivide this space cell until it has reached a certain minimum edge size.
        /// </summary>
        /// <param name="minLength">Minimum length to split this node and its children until.</param>
        public bool SplitUntil(float minLength)
        {
            // Stop condition: Length is under or equal space cell lengths.
            if (minLength > bounds.Width && minLength > bounds.Height) return false;


            // Subdivide this, if subdivision is not necessary cut recursion earlier.
            if (!Split()) return false;

            for (int index = 0; index < childs.Length; ++index)
            {
                childs[index].SplitUntil(minLength);
            }

            return true;
        }


        public void StoreCollidingTriangles(Triangle[] triangleCollection)
        {

            // Not root.
            if (collidingTriangles != null)
            {
                collidingTriangles.AddRange(triangleCollection);
                // Merged input can repeat triangles, so duplicates are removed before filtering
                // against the bounds.
                Triangle[] notRepeatedTriangleSet = collidingTriangles.Distinct().ToArray();
                collidingTriangles.Clear();
                collidingTriangles = null;
                collidingTriangles = CollisionTests.AlignedRectToTriangles(bounds, ref notRepeatedTriangleSet);
            }
            else
            {
                collidingTriangles = CollisionTests.AlignedRectToTriangles(bounds, ref triangleCollection);
            }


            if (!IsLeaf)
            {
                for (int index = 0; index < childs.Length; ++index)
                {
                    childs[index].StoreCollidingTriangles(collidingTriangles.ToArray());
                }
            }
        }


        public void ProcessEdgeDistances(Segment2d[] galaxyEdges, float margin)
        {
            if (galaxyEdges.Length == 0) return;

            // Reset so a second call does not keep a smaller value from an earlier edge set.
            leastStaticDistance = -1;
            for (int index = 0; index < galaxyEdges.Length; ++index)
            {
                // This line just means that least distance is and will never be initialized- set it first.
                // Subsequent distance checks assume the leastDistance variable has a number.
                if (leastStaticDistance == -1)
                {
                    // Minimum is kept squared across all edges and rooted once afterwards.
                    leastStaticDistance = DistanceChecks.PointToSegmentSq(bounds.Center, galaxyEdges[index]);
                }
                else
                {
                    leastStaticDistance = Math.Min(leastStaticDistance, DistanceChecks.PointToSegmentSq(bounds.Center, galaxyEdges[index]));
                }
            }
            // Margin is added after the root; e.g. squared minimum 16 and margin 1 give 5.
            leastStaticDistance = (float)Math.Sqrt(leastStaticDistance) + margin;

            // Distance is negated when the cell center lies outside every triangle.
            if (!CollisionTests.PointToAnyTriangle(bounds.Center, collidingTriangles.ToArray()))
            {
                // The negative sign is what later stops dynamic obstacles from updating cells
                // outside the galaxy.
                leastStaticDistance *= -1;
            }
            // We know the closest distance from here until a bound to the space area.
            // At the end of this operation, all leaf nodes are known to store the closest distance to the galaxy.
            if (!IsLeaf)
            {
                for (int index = 0; index < childs.Length; ++index)
                {
                    childs[index].ProcessEdgeDistances(galaxyEdges, margin);
                }
            }
        }

        public void ProcessObstacleDistances(ProtoStar[] preExistingStars, bool isStaticCollection)
        {

            // Initial status before obstacle processing.
            if (!isStaticCollection)
            {
                // Dynamic distances restart from the static value on each batch, dropping stars
                // from earlier batches.
                leastDistance = leastStaticDistance;
                if (!IsLeaf)
                {
                    for (int index = 0; index < childs.Length; ++index)
                    {
                        childs[index].ProcessObstacleDistances(new ProtoStar[0], false);
                    }
                }
            }

            for (int index = 0; index < preExistingStars.Length; ++index)
            {
                ProcessObstacleDistance(preExistingStars[index].GetPosition(), isStaticCollection);
            }
        }

        public void ProcessObstacleDistance(Vec2 obstaclePosition, bool isStaticObstacle)
        {
            // Initial status before obstacle processing.
            if (isStaticObstacle)
            {
                // Static obstacles fold permanently into the static distance, which later batches
                // reset to.
                leastStaticDistance = Math.Min(leastStaticDistance, DistanceChecks.PointToPoint(bounds.Center, obstaclePosition));
            }
            else
            {
                if (leastDistance == -1) // Beginning of obstacle processing iteration.
                {
                    leastDistance = leastStaticDistance;
                }

                // Cells with negative or zero distance, outside the galaxy, keep their value.
                if (leastDistance > 0)
                {
                    leastDistance = Math.Min(leastDistance, DistanceChecks.PointToPoint(bounds.Center, obstaclePosition));
                }
            }

            if (!IsLeaf)
            {
                for (int index = 0; index < childs.Length; ++index)
                {
                    childs[index].ProcessObstacleDistance(obstaclePosition, isStaticObstacle);
                }
            }
        }

        public void ResetDistances()
        {
            leastStaticDistance = -1;
            leastDistance = -1;
            if (!IsLeaf)
            {
                for (int index = 0; index < childs.Length; ++index)
                {
                    childs[index].ResetDistances();
                }
            }
        }

        /// <summary>
        /// Serialize space cell so it may be saved and loaded in post-processing analysis.
        /// </summary>
        /// <param name="info">Serialization information repository.</param>
        /// <param name="context">Information about the source (currently only root)
        /// and destination of a given serialized stream.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only the dynamic distance is saved; the static distance is -1 after loading.
            info.AddValue("bounds", bounds, typeof(AlignedRect));


            info.AddValue("leastDistance", leastDistance);

            info.AddValue("hasChildren", !IsLeaf);

            if (!IsLeaf)
            {
                // Recursively store child serialization callbacks.
                // We can reconstruct child-parent references by parsing the ObjectData information storage.
                for (int index = 0; index < childs.Length; ++index)
                {
                    info.AddValue("child " + index.ToString(), childs[index], typeof(SpaceCell)); // Add child serialization info.
                }
            }

            info.AddValue("isRoot", IsRoot);
            if (IsRoot)
            {
                collidingTriangles.TrimExcess();
                info.AddValue("triangleSet", collidingTriangles.ToArray(), typeof(Triangle[]));
            }
            
        }
    }

}
