using UnityEngine;
using GameCore.Utils;
using System;
using System.Runtime.Serialization;

namespace Geometry.Structures
{
    /// <summary>
    /// Provides an axis-aligned bounding box representation
    /// of 2D Euclidean space (plane).
    /// </summary>
    [Serializable]
    public struct AlignedRect : ISerializable
    {

        /// <summary>
        /// Position of the bottom-leftmost vertex of the rectangle.
        /// </summary>
        public Vec2 minVertex;


        /// <summary>
        /// Position of the top-rightmost vertex of the rectangle.
        /// </summary>
        public Vec2 maxVertex;


        public AlignedRect(GameCore.Utils.Vec2 minVertex, GameCore.Utils.Vec2 maxVertex)
        {
            this.minVertex = minVertex;
            this.maxVertex = maxVertex;
        }

        public AlignedRect(SerializationInfo info, StreamingContext context)
        {
            minVertex = (Vec2)info.GetValue("minVertex", typeof (Vec2));
            maxVertex = (Vec2)info.GetValue("maxVertex", typeof (Vec2));
        }

        /// <summary>
        /// Horizontal size.
        /// </summary>
        public float Width { get { return maxVertex.x - minVertex.x; } }


        /// <summary>
        /// Vertical size.
        /// </summary>
        public float Height { get { return maxVertex.y - minVertex.y; } }
        /// <summary>
        /// Midpoint of the two corners; e.g. (0,0) and (4,2) give (2,1).
        /// </summary>
        public Vec2 Center { get { return minVertex + (maxVertex - minVertex) * 0.5f; } }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("minVertex", minVertex, typeof(Vec2));
            info.AddValue("maxVertex", maxVertex, typeof (Vec2));
        }

        public Vec2[] GetAllVertices()
        {
            Vec2[] vertexSet = new Vec2[4];
            vertexSet[0] = new Vec2(minVertex.x, minVertex.y);
            // Corners are listed clockwise from the minimum vertex when y points up.
            vertexSet[1] = new Vec2(minVertex.x, maxVertex.y);
            vertexSet[2] = new Vec2(maxVertex.x, maxVertex.y);
            vertexSet[3] = new Vec2(maxVertex.x, minVertex.y);
            return vertexSet;
        }

        public override string ToString()
        {
            return base.ToString() + "; " + minVertex + ", width: " + Width + ", height: " + Height;
        }
    }
}
