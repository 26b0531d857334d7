/*
 * Value type for 2D vector math with float components. It can be built from components, a 3D
 * vector or an angle, and it offers rotation, length, normalisation, angles, projection, dot and
 * cross products and arithmetic operators. Equality compares components exactly; the checksum is a
 * separate, coarse integer fingerprint.
 */
using System;

namespace GameCore.Utils
{
    /// <summary>
    /// Math class representing most properties of a 2D vector
    /// </summary>
    [GameData]
    [Serializable]
    public struct Vec2
    {
        /// <summary>
        /// Volatile makes each field access go to memory, but x and y are still read and written
        /// separately, not as one pair.
        /// </summary>
        public volatile float x;
        public volatile float y;

        public Vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
        /// <summary>
        /// Drops the z component.
        /// </summary>
        public Vec2(Vec3 from3d)
        {
            this.x = from3d.x;
            this.y = from3d.y;
        }

        /// <summary>
        /// Unit vector at the given angle in radians.
        /// </summary>
        public Vec2(float angle)
        {
            x = (float)Math.Cos(angle);
            y = (float)Math.Sin(angle);
        }

        public Vec2 RelativeTo(Vec2 newOrigin, float angleSine, float angleCosine)
        {
            // Translates so that newOrigin becomes the origin, then rotates by the angle whose
            // sine and cosine are passed in.
            return new Vec2(
                (x - newOrigin.x) * angleCosine - (y - newOrigin.y) * angleSine,
                (x - newOrigin.x) * angleSine + (y - newOrigin.y) * angleCosine
            );
        }

        public Vec2 Rotate(float angleSine, float angleCosine)
        {
            return new Vec2(x * angleCosine - y * angleSine, x * angleSine + y * angleCosine);
        }

        /// <summary>
        /// Zero vector 
        /// </summary>
        public static Vec2 Zero
        {
            get { return new Vec2(0, 0); }
        }

        public static Vec2 One
        {
            get { return new Vec2(1, 1); }
        }


        public float LengthSq
        {
            get
            {
                return x * x + y * y;
            }
        }

        public float Length
        {
            get
            {
                return (float)Math.Sqrt(LengthSq);
            }
        }

        public Vec2 Perpendicular
        {
            get
            {
                return new Vec2(-y, x);
            }
        }

        public Vec2 Normal()
        {
            float l = Length;

            // Lengths under 0.000001 return Zero, so the division never uses a near-zero length.
            if (l < 0.000001f)
                return Zero;

            var res = this / l;

            return res;
        }

        //calculate our angle
        public float CalculateAngle()
        {
            float a = (float)Math.Atan2(y, x);
            // Atan2 returns values in (-π, π]; negative ones get 2π added, so (0,-1) gives 3π/2
            // and every result lies in [0, 2π). For a non-negative a the floor term is 0, so a is
            // unchanged.
            if (a < 0)
                a = (float)(2 * Math.PI) + a;
            else
                a = a - (float)Math.Floor(a / ((float)(2 * Math.PI))) * ((float)(2 * Math.PI));
            return a;
        }

        public static float AbsAngleBetween(Vec2 source, Vec2 target)
        {
            // Cosine of the angle; a zero-length vector makes this NaN. Values at or beyond ±1 return
            // 0 or π directly.
            float angle = Vec2.Dot(source, target) / (source.Length * target.Length);
            if (angle >= 1)
            {
                return 0;
            }
            else if (angle <= -1)
            {
                return (float)Math.PI;
            }
            else
            {
                return (float)Math.Acos(angle);
            }
        }

        public static float AngleBetween(Vec2 source, Vec2 target)
        {
            // The direction angle of the vector from source to target, not the angle between two
            // directions: source (1,0) and target (1,1) give π/2.
            Vec2 delta = target - source;
            return delta.CalculateAngle();
        }

        public static Vec2 Project(Vec2 source, Vec2 target)
        {
            // After normalising, Dot(target, target) is 1, so the result is the normalised target
            // scaled by the dot product. A zero target becomes Zero, and the division then gives
            // NaN components.
            target = target.Normal();

            return Vec2.Dot(source, target) / Vec2.Dot(target, target) * target;
        }

        public static float Dot(Vec2 a, Vec2 b)
        {
            return a.x * b.x + a.y * b.y;
        }

        public override string ToString()
        {
            return "(" + x + "," + y + ")";
        }

        public int GetChecksum()
        {
            // Truncates x×10 and y×100 toward zero and adds them: (1.25, 0.5) gives 12 + 50 = 62.
            return ((int)(x * 10) + (int)(y * 100));
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() << 4);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Vec2))
            {
                return false;
            }
            else
            {
                // Uses operator ==, which compares components with exact float equality.
                return this == (Vec2)obj;
            }
        }

        // cross product
        public double Cross(Vec2 other)
        {
            // The z component of the 3D cross product, computed in float and widened to double. It
            // is positive when other lies counter-clockwise of this vector: (1,0) with (0,1) gives
            // 1.
            return x * other.y - y * other.x;
        }


        public static Vec2 operator +(Vec2 a, Vec2 b)
        {
            return new Vec2(a.x + b.x, a.y + b.y);
        }

        public static Vec2 operator -(Vec2 a, Vec2 b)
        {
            return new Vec2(a.x - b.x, a.y - b.y);
        }

        public static Vec2 operator *(Vec2 a, float s)
        {
            return new Vec2(a.x * s, a.y * s);
        }

        /// <summary>
        /// Dot Product of two vect2f
        /// </summary>
        public static double operator *(Vec2 a, Vec2 b)
        {
            // Same value as Dot, but returned as a double.
            return a.x * b.x + a.y * b.y;
        }

        /// <summary>
        /// Multiplication overload with doubles, used by Geometry.Structures.Line2
        /// </summary>
        public static Vec2 operator *(Vec2 v, double mult)
        {
            return new Vec2(v.x * (float)mult, v.y * (float)mult);
        }

        public static Vec2 operator *(float s, Vec2 a)
        {
            return new Vec2(a.x * s, a.y * s);
        }

        public static Vec2 operator /(Vec2 a, float s)
        {
            return new Vec2(a.x / s, a.y / s);
        }

        public static bool operator ==(Vec2 a, Vec2 b)
        {
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(Vec2 a, Vec2 b)
        {
            return !(a == b);
        }
    }
}
