/*
 * A serializable 3D float vector value type. Its operators and static helpers always build new
 * values, so two vectors never share state. Length and Normal are built on LengthSq, and
 * MoveTowards combines them to step a point toward a target. Multiplying by a Rot2 hands the
 * vector to Rot2.Rotated, equality compares each component exactly, and GetChecksum reduces the
 * vector to an int by scaled truncation.
 */
using System;

namespace GameCore.Utils
{
    /// <summary>
    /// Math class representing most properties of a 3D vector.
    /// forward is the zero-rotation direction of Rot2 (+x); z is the side axis (left = -z).
    /// </summary>
    [GameData]
    [Serializable]
    public struct Vec3
    {
        public float x;
        public float y;
        public float z;

        public Vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vec3(Vec2 from2d)
        {
            x = from2d.x;
            y = from2d.y;
            z = 0;
        }

        public static Vec3 zero { get { return new Vec3(0, 0, 0); } }
        public static Vec3 one { get { return new Vec3(1, 1, 1); } }
        public static Vec3 forward { get { return new Vec3(1, 0, 0); } }
        public static Vec3 left { get { return new Vec3(0, 0, -1); } }
        public static Vec3 up { get { return new Vec3(0, 1, 0); } }

        public float LengthSq()
        {
            return x * x + y * y + z * z;
        }

        public float Length()
        {
            return (float)Math.Sqrt(LengthSq());
        }

        public Vec3 Normal()
        {
            float l = Length();
            // Lengths under 1e-6 return zero instead of being divided by, which would give huge,
            // infinite or NaN components, so the zero vector normalises to itself.
            if (l < 0.000001f)
                return zero;
            return this / l;
        }

        public static float Dot(Vec3 a, Vec3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static float DistanceSq(Vec3 a, Vec3 b)
        {
            return (a - b).LengthSq();
        }

        public static Vec3 MoveTowards(Vec3 from, Vec3 to, float maxStep)
        {
            Vec3 delta = to - from;
            float l = delta.Length();
            // A target within one step, or equal to from, is returned as is; otherwise from moves
            // maxStep along the unit direction, e.g. (0,0,0) toward (3,4,0) by 2: l = 5, delta / l
            // = (0.6,0.8,0), result (1.2,1.6,0).
            if (l <= maxStep || l == 0)
                return to;
            return from + delta / l * maxStep;
        }

        public int GetChecksum()
        {
            // Each component is scaled by its own power of ten and truncated toward zero before
            // summing, e.g. (1.25, 0.5, 0.25) gives 12 + 50 + 250 = 312; changes smaller than a
            // component's step can leave the checksum unchanged.
            return (int)(x * 10) + (int)(y * 100) + (int)(z * 1000);
        }

        public override string ToString()
        {
            return "(" + x + "," + y + "," + z + ")";
        }

        public override int GetHashCode()
        {
            // Shifting the y and z hashes by 4 and 8 bits usually gives swapped components, such
            // as (1,2,0) and (2,1,0), different hashes, where a plain XOR of the three would
            // always match.
            return x.GetHashCode() ^ (y.GetHashCode() << 4) ^ (z.GetHashCode() << 8);
        }

        public override bool Equals(object obj)
        {
            return obj is Vec3 && this == (Vec3)obj;
        }

        public static Vec3 operator +(Vec3 a, Vec3 b)
        {
            return new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vec3 operator -(Vec3 a, Vec3 b)
        {
            return new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vec3 operator *(Vec3 a, float s)
        {
            return new Vec3(a.x * s, a.y * s, a.z * s);
        }

        /// <summary>
        /// Component-wise product.
        /// </summary>
        public static Vec3 operator *(Vec3 a, Vec3 b)
        {
            return new Vec3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        /// <summary>
        /// The vector rotated by the rotation (Rot2.Rotate).
        /// </summary>
        public static Vec3 operator *(Vec3 a, Rot2 r)
        {
            return r.Rotated(a);
        }

        public static Vec3 operator /(Vec3 a, float s)
        {
            return new Vec3(a.x / s, a.y / s, a.z / s);
        }

        public static bool operator ==(Vec3 a, Vec3 b)
        {
            // Plain float comparison with no tolerance: 0 equals -0, and a NaN component makes a
            // vector unequal even to itself.
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(Vec3 a, Vec3 b)
        {
            return !(a == b);
        }
    }
}
