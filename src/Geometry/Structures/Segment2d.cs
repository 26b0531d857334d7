/*
 * Defines a value-type segment between two endpoints. Director, Length, LengthSq and
 * CalculateAngle are all derived from vertexB minus vertexA on every access, so nothing is cached
 * and editing a vertex takes effect at once. RelativeTo re-expresses both endpoints around a new
 * origin using a sine and cosine the caller supplies. Serialization writes four values under named
 * keys that the deserialization constructor reads back.
 */
using System;
using System.Runtime.Serialization;

using GameCore.Utils;

namespace Geometry.Structures
{
    [Serializable]
    public struct Segment2d: ISerializable
    {
        public Vec2 vertexA, vertexB;

        public Segment2d(Vec2 vertexA, Vec2 vertexB)
        {
            this.vertexA = vertexA;
            this.vertexB = vertexB;
        }

        public Segment2d(SerializationInfo info, StreamingContext context)
        {
            vertexA = new Vec2
                (
                (float)info.GetDouble("vertexA.x"),
                (float)info.GetDouble("vertexA.y")
                );

            vertexB = new Vec2
                (
                (float)info.GetDouble("vertexB.x"),
                (float)info.GetDouble("vertexB.y")
                );
        }

        /// <summary>
        /// The length of this segment
        /// </summary>
        public float Length {
            get {
                // Computed afresh from Director on each access. Example: (1, 1) to (4, 5) gives
                // Director (3, 4), Length 5 and LengthSq 25.
                return Director.Length;
            }
        }

        /// <summary>
        /// Avoids a square root, so it suits comparisons against squared distances.
        /// </summary>
        public float LengthSq {
            get {
                return Director.LengthSq;
            }
        }

        /// <summary>
        /// The vertexB - vertexA
        /// </summary>
        public Vec2 Director {
            get {
                return vertexB - vertexA;
            }
        }

        /// <summary>
        /// Computes this segment director angle
        /// </summary>
        /// <returns></returns>
        public float CalculateAngle ()
        {
            return Director.CalculateAngle();
        }

        /// <summary>
        /// Returns a copy of this segment with <paramref name="newOrigin"/> as (0, 0)
        /// </summary>
        public Segment2d RelativeTo (Vec2 newOrigin, float angleSine, float angleCosine)
        {
            // Both endpoints use the same origin, sine and cosine. Callers can therefore compute
            // these once and apply them to many segments.
            return new Segment2d(vertexA.RelativeTo(newOrigin, angleSine, angleCosine), vertexB.RelativeTo(newOrigin, angleSine, angleCosine));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("vertexA.x", vertexA.x);
            info.AddValue("vertexA.y", vertexA.y);
            info.AddValue("vertexB.x", vertexB.x);
            info.AddValue("vertexB.y", vertexB.y);
        }

        public override string ToString()
        {
            // For a struct, base.ToString() gives the type's full name.
            return base.ToString() + " from " + vertexA.ToString() + " to " + vertexB.ToString();
        }
    }
}
