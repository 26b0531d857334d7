/*
 * Holds a triangle as three 2D vertices and supports binary serialization under the keys vertex0
 * to vertex2, mapping into another frame, sampling interior points and a signed-area term.
 */
using UnityEngine;
using GameCore.Utils;
using System.Runtime.Serialization;

namespace Geometry.Structures
{
    /// <summary>
    /// Provides a Triangle representation structure within a certain Euclidean space (up to three-dimensions).
    /// </summary>
    [System.Serializable]
    public class Triangle
    {
        public Vec2[] vertices;

        // Public Methods.
        public Triangle(Vec2[] vertices)
        {
            this.vertices = new Vec2[3];
            // A wrong count is only logged, not rejected: fewer than three vertices then throw in
            // the loop below, and extras are ignored.
            if (vertices.Length != 3)
            {
                UnityEngine.Debug.LogError("Bad triangle, wrong index or vertex count");
            }
            
            for(int index = 0; index < 3; ++index)
            {
                this.vertices[index] = vertices[index];
            }
        }

        public Triangle(SerializationInfo info, StreamingContext context)
        {
            vertices = new Vec2[3];
            for (int index = 0; index < 3; ++index)
            {
                vertices[index] = (Vec2) info.GetValue("vertex" + index.ToString(), typeof (Vec2));
            }
        }

        public Triangle RelativeTo(Vec2 position, float angleSine, float angleCosine)
        {
            Vec2[] relativePoints = new Vec2[3];

            for (int index = 0; index < 3; ++index)
            {
                // Each vertex goes through the same Vec2 mapping, and a new Triangle is returned,
                // so this one is unchanged.
                relativePoints[index] = vertices[index].RelativeTo(position, angleSine, angleCosine);
            }
            return new Triangle(relativePoints);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (vertices == null)
            {
                Debug.Log("Serializing an uninitialized triangle?");
                return;
            }
            for (int index = 0; index < 3; ++index)
            {
                info.AddValue("vertex" + index.ToString(), vertices[index], typeof (Vec2));
            }
        }

        public Vec2 GetInnerPoint(float modulation, float distribution)
        {
            // For modulation and distribution in [0, 1] the point stays inside; e.g. (0,0), (2,0),
            // (0,2) with 0.5 and 0.5 give 0.5 * (1, 1) = (0.5, 0.5).
            return vertices[0] + modulation * (distribution * (vertices[1] - vertices[0]) + (1f - distribution) * (vertices[2] - vertices[0]));
        }

        public float CalculateDenominator()
        {
            // This is twice the signed area, and its sign follows the winding; e.g. (0,0), (2,0),
            // (0,2) give 0 + (-2)(-2) = 4, and degenerate triangles give 0.
            return (vertices[1].y - vertices[2].y) * (vertices[0].x - vertices[2].x) + (vertices[2].x - vertices[1].x) * (vertices[0].y - vertices[2].y);
        }


        public override string ToString()
        {

            return "v1: " + vertices[0].ToString() + "; v2: " + vertices[1].ToString() + "; v3: " + vertices[2].ToString();
        }
    }
}
