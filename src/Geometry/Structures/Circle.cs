/*
 * Describes a serializable circle by its center and radius. GetObjectData writes three values
 * under fixed keys, and the SerializationInfo constructor reads back those same keys as doubles
 * and narrows them to float. The key names must stay in step.
 */
using System;
using System.Runtime.Serialization;

using GameCore.Utils;

namespace Geometry.Structures
{
    [Serializable]
    public class Circle : ISerializable
    {
        public Vec2 center;
        public float radius;

        public Circle (Vec2 center, float radius)
        {
            this.center = center;
            this.radius = radius;
        }

        public Circle (SerializationInfo info, StreamingContext context)
        {
            center = new Vec2((float)info.GetDouble("center.x"), (float)info.GetDouble("center.y"));
            radius = (float)info.GetDouble("radius");
        }

        public float Diameter {
            get {
                return 2 * radius;
            }
        }

        /// <summary>
        /// Returns a copy of this circle with <paramref name="newOrigin"/> as (0, 0)
        /// </summary>
        public Circle RelativeTo (Vec2 newOrigin, float angleSine, float angleCosine)
        {
            return new Circle(center.RelativeTo(newOrigin, angleSine, angleCosine), radius);
        }
        /// <summary>
        /// Orientation is a fraction of a full turn: x uses sine and y uses cosine, so 0 points
        /// along +y. Distance scales the radius. Example: orientation 0.25, distance 0.5 and radius
        /// 4 give an offset of about (2, 0).
        /// </summary>
        public Vec2 GetInnerPoint(float orientation, float distance)
        {
            var angle = orientation * (float)Math.PI * 2;
            var direction = new Vec2((float)Math.Sin(angle), (float)Math.Cos(angle)) * (distance * radius);
            return center + direction;
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("center.x", center.x);
            info.AddValue("center.y", center.y);
            info.AddValue("radius", radius);
        }

        public override string ToString()
        {
            return base.ToString() + " centered at " + center.ToString() + " with radius of " + radius;
        }
    }
}
