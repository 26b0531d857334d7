/*
 * Holds an orientation as yaw and pitch angles in radians and converts between it and direction
 * vectors. The vector constructor derives both angles with atan2. Rotate applies pitch and then
 * yaw to a vector, and Direction and Rotated reuse it. Arithmetic, equality and hashing treat the
 * two angles as independent components.
 */
using System;

namespace GameCore.Utils
{
    [GameData]
    public struct Rot2
    {
        public const float DELTA_STEP = 0.016666668f;
        public const float PI_QUARTER = (float)Math.PI / 4f;
        public const float PI_HALF = (float)Math.PI / 2f;
        public const float PI = (float)Math.PI;
        public const float PI2 = (float)Math.PI * 2f;
        public const float Deg2Rad = 0.017453292f;
        public const float Rad2Deg = 57.295776f;


        /// <summary>
        /// Each field is volatile on its own, so a reader may still see a yaw and a pitch from
        /// different writes.
        /// </summary>
        public volatile float yaw;
        public volatile float pitch;


        public Rot2(float yaw, float pitch = 0)
        {
            this.yaw = yaw;
            this.pitch = pitch;
        }

        public Rot2(Vec3 direction)
        {

            // A zero vector has no direction, so it yields (0, 0); without this check, atan2 of
            // zeros would give yaw PI_HALF.
            if (direction.Length() == 0)
            {
                yaw = 0;
                pitch = 0;
                return;
            }

            // For (1,0,0), atan2(1,0) is PI/2, so yaw is 0 and pitch is -atan2(0,1) = 0. For
            // (0,0,1), yaw is PI/2, and (0,1,0) gives pitch -PI/2.
            yaw = -(float)Math.Atan2(direction.x, direction.z) + PI_HALF;
            pitch = -(float)Math.Atan2(direction.y, (float)Math.Sqrt(direction.x * direction.x + direction.z * direction.z));
        }

        public Rot2(Rot2 rot)
        {
            yaw = rot.yaw;
            pitch = rot.pitch;
        }

        public override bool Equals(object obj)
        {
            Rot2 b = (Rot2)obj;
            return this == b;
        }

        public override int GetHashCode()
        {
            // Shifting pitch's hash by 4 bits keeps swapped angle pairs from always producing the
            // same hash.
            return yaw.GetHashCode() ^ (pitch.GetHashCode() << 4);
        }

        public float LengthSq()
        {
            return pitch * pitch + yaw * yaw;
        }

        public float Length()
        {
            return (float)Math.Sqrt(LengthSq());
        }

        public Rot2 NormalizedRot()
        {
            // For a zero rotation, 1/0 is infinity, and 0 times infinity makes both components
            // NaN.
            return new Rot2(yaw, pitch) * (1 / Length());
        }

        public Vec3 Direction()
        {
            var alt = Vec3.forward;
            Rotate(ref alt);
            return alt;
        }

        public void Rotate(ref Vec3 vec3)
        {
            float tmpX, tmpY, tmpZ;

            // First turns x and y by pitch, keeping z; with both angles zero, (1,0,0) comes back
            // unchanged.
            tmpX = (float)(vec3.y * Math.Sin(pitch) + vec3.x * Math.Cos(pitch));
            tmpY = (float)(vec3.y * Math.Cos(pitch) - vec3.x * Math.Sin(pitch));
            tmpZ = vec3.z;
            vec3.x = tmpX;
            vec3.y = tmpY;
            vec3.z = tmpZ;

            // Then turns around the y axis by yaw, negating the resulting z.
            tmpX = (float)(vec3.x * Math.Cos(yaw) + vec3.z * Math.Sin(yaw));
            tmpY = vec3.y;
            tmpZ = (float)-(-vec3.x * Math.Sin(yaw) + vec3.z * Math.Cos(yaw));
            vec3.x = tmpX;
            vec3.y = tmpY;
            vec3.z = tmpZ;
        }

        public Vec3 Rotated(Vec3 vec3)
        {
            Rotate(ref vec3);
            return vec3;
        }

        public static Rot2 Rotation(Vec3 dir)
        {
            return new Rot2(dir);
        }

        public override string ToString()
        {
            return "(Yaw: " + yaw + ", Pitch: " + pitch + ")";
        }

        public int GetChecksum()
        {
            // Casts truncate toward zero, so yaw 1.57 and pitch -0.25 give 15 + (-25) = -10; pitch
            // carries ten times the weight of yaw.
            return (int)(yaw * 10) + (int)(pitch * 100);
        }

        #region operators

        public static bool operator ==(Rot2 a, Rot2 b)
        {
            // Uses exact float comparison, so values that differ only by rounding are unequal.
            return a.yaw == b.yaw && a.pitch == b.pitch;
        }

        public static bool operator !=(Rot2 a, Rot2 b)
        {
            return !(a == b);
        }

        public static Rot2 operator -(Rot2 a, Rot2 b)
        {
            return new Rot2(a.yaw - b.yaw, a.pitch - b.pitch);
        }

        public static Rot2 operator +(Rot2 a, Rot2 b)
        {
            return new Rot2(a.yaw + b.yaw, a.pitch + b.pitch);
        }

        public static Rot2 operator *(Rot2 a, float s)
        {
            return new Rot2(a.yaw * s, a.pitch * s);
        }



        #endregion


    }
}
