/*
 * Shared math and construction helpers for the tactical layer. The helpers clamp values, measure
 * angles, predict where a chaser can intercept a moving target, and build standalone weapon slots
 * from serialized data. A reflection factory turns a weapon type's class name into a projectile
 * and registers it in the battle's combat result. Random impact points draw from the battlefield's
 * own random source, so each call consumes two values in a fixed order.
 */
namespace Backend.Tactical
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using GameCore.Utils;

	public static class TacticalHelpers
	{
		public const float DELTA_STEP = 0.016666668f;
		public const float PI_QUARTER = (float)Math.PI / 4;

		public const float PI_HALF = (float)Math.PI / 2;

		public const float PI = (float)Math.PI;

		public const float PI2 = (float)(Math.PI * 2);

		public const float Deg2Rad = (float)Math.PI / 180f;

		/// <summary>
		/// This is 180/π written out as a literal.
		/// </summary>
		public const float Rad2Deg = 57.295776f;

		public static float Clamp(float v, float min, float max)
		{
			// Max is applied last, so when min exceeds max the result is always max.
			return Math.Min(Math.Max(min, v), max);
		}

		/// <summary>
		/// Vectors shorter than max are returned as they are; longer ones keep their direction and
		/// are scaled to length max, e.g. (3,4,0) with max 2 gives (1.2,1.6,0).
		/// </summary>
		public static Vec3 Clamp(Vec3 vec, float max)
		{
			if (vec.Length() < max)
			{
				return vec;
			}
			return vec.Normal() * max;
		}

		public static float ClampSigned(float v, float limit)
		{
			return Clamp(v, -limit, limit);
		}

		public static float AbsAngle(float angle)
		{
			// Adds 2π and then takes the remainder by π, so for angles above -2π the result lies
			// in [0, π). For example, -π/4 becomes 7π/4 and then 3π/4.
			return (angle + (float)Math.PI * 2) % (float)Math.PI;
		}

		public static Rot2 AngleTo(TacticalObject a, TacticalObject b)
		{
			return AngleTo(a, b.position);
		}

		public static Rot2 AngleTo(Vec3 a, Vec3 b)
		{
			return Rot2.Rotation(b - a);
		}

		public static Rot2 AngleTo(TacticalObject obj, Vec3 pos)
		{
			return AngleTo(obj.position, pos);
		}

		public static Rot2 DeltaAngleTo(TacticalObject a, TacticalObject b)
		{
			return DeltaAngleTo(a, b.position);
		}

		public static Rot2 DeltaAngleTo(TacticalObject obj, Vec3 pos)
		{
			return DeltaAngleTo(obj.position, obj.rotation, pos);
		}

		public static Rot2 DeltaAngleTo(Vec3 fromPos, Rot2 currentRotation, Vec3 toPos)
		{
			// Points closer than 0.01 give a zero rotation instead of a heading taken from a
			// near-zero vector.
			if ((fromPos - toPos).Length() < 0.01f)
			{
				return default(Rot2);
			}
			Rot2 b = AngleTo(fromPos, toPos);
			return DeltaAngle(currentRotation, b);
		}

		/// <summary>
		/// Atan2 of the sine and cosine wraps each difference into (-π, π], so the shorter turn is
		/// chosen; a yaw of 350° toward 10° gives +20°, not -340°.
		/// </summary>
		public static Rot2 DeltaAngle(Rot2 a, Rot2 b)
		{
			Rot2 result = default(Rot2);
			result.pitch = (float)Math.Atan2(Math.Sin(b.pitch - a.pitch), Math.Cos(b.pitch - a.pitch));
			result.yaw = (float)Math.Atan2(Math.Sin(b.yaw - a.yaw), Math.Cos(b.yaw - a.yaw));
			return result;
		}

		public static Vec3 GetInterceptionPoint(TacticalObject chaser, TacticalObject target)
		{
			return GetInterceptionPoint(chaser.position, chaser.maxVelocity, target.position, target.velocity);
		}

		/// <summary>
		/// Solves |a + v·t| = maxSpeed·t as the quadratic (v·v − s²)t² + 2(v·a)t + a·a = 0 and
		/// returns the target position advanced by t. For a chaser at the origin with speed 2 and a
		/// target at (10,0,0) moving (0,1,0): A=-3, B=0, C=100, root1≈5.774 and root2≈-5.774, so
		/// t≈5.774 and the point is (10,5.774,0).
		/// </summary>
		public static Vec3 GetInterceptionPoint(Vec3 fromPos, float maxSpeed, Vec3 targetPos, Vec3 targetVel)
		{
			Vec3 a = targetPos - fromPos;
			float quadA = Vec3.Dot(targetVel, targetVel) - maxSpeed * maxSpeed;
			float quadB = 2 * Vec3.Dot(targetVel, a);
			float quadC = Vec3.Dot(a, a);
			float rootCentre = -quadB / (2 * quadA);
			float rootSpread = (float)Math.Sqrt(quadB * quadB - 4 * quadA * quadC) / (2 * quadA);
			float root1 = rootCentre - rootSpread;
			float root2 = rootCentre + rootSpread;
			float t = 0;
			// When the target is slower, A is negative and root1 comes out positive while root2 is
			// negative, so root1 is chosen; root2 is used only when it is the smaller positive
			// root.
			if (root1 > root2 && root2 > 0)
			{
				t = root2;
			}
			else
			{
				t = root1;
			}
			Vec3 vec = targetPos + targetVel * t;
			// NaN and infinity carry into the component sum. They come from a negative
			// discriminant or from A being zero at equal speeds, and either one makes the method
			// fall back to the target's current position.
			float componentSum = vec.x + vec.y + vec.z;
			if (float.IsNaN(componentSum) || float.IsInfinity(componentSum))
			{
				return targetPos;
			}
			return vec;
		}
		
		/// <summary>
		/// Builds a weapon slot that belongs to no ship. Its module takes the key of the
		/// "shipmodule_null" entry and the named weapon type, and the slot's factors are computed
		/// before it is returned.
		/// </summary>
		public static Fleets.WeaponSlot CreateSplashWeapon(string weaponType)
		{
			Fleets.WeaponType weaponTypeData = SerializedData<Fleets.WeaponType>.Get(weaponType);
			Fleets.WeaponSlot weapon = new Fleets.WeaponSlot();
			weapon.module = new Fleets.ShipModule
			{
				key = SerializedData<Fleets.ShipModule>.Get("shipmodule_null").key,
				weaponType = weaponTypeData
			};
			weapon.CalculateFactors();
			return weapon;
		}

		/// <summary>
		/// Same as CreateSplashWeapon, but the module key comes from the named ship module entry.
		/// </summary>
		public static Fleets.WeaponSlot CreateSpecialWeapon(string shipModule, string weaponType)
		{
			Fleets.WeaponType weaponTypeData = SerializedData<Fleets.WeaponType>.Get(weaponType);
			Fleets.WeaponSlot weapon = new Fleets.WeaponSlot();
			weapon.module = new Fleets.ShipModule
			{
				key = SerializedData<Fleets.ShipModule>.Get(shipModule).key,
				weaponType = weaponTypeData
			};
			weapon.CalculateFactors();
			return weapon;
		}

		/// <summary>
		/// The weapon type's class name must name a type in Backend.Tactical with a constructor
		/// taking (owner, weaponSlot, then args in order). An empty name returns null. An unknown
		/// name makes Type.GetType return null, and Activator.CreateInstance then throws.
		/// </summary>
		public static TacticalProjectile InstantiateTacticalProjectile(TacticalObject owner, Fleets.WeaponSlot weaponSlot, params object[] args)
		{
			string className = weaponSlot.WeaponType.className;
            if (String.IsNullOrEmpty(className))
            {
                return null;
            }
			Type t = Type.GetType("Backend.Tactical." + className);

			List<object> finalArgs = new List<object>();
			finalArgs.Add(owner);
			finalArgs.Add(weaponSlot);
			finalArgs.AddRange(args);
			// If the created object is not a TacticalProjectile, the cast yields null, and that
			// null is what gets pushed and returned.
			TacticalProjectile tacticalProjectile = Activator.CreateInstance(t, finalArgs.ToArray()) as TacticalProjectile;
			owner.battlefield.combatResult.Push(tacticalProjectile);
			return tacticalProjectile;
		}

		public static Vec3 GetRandomImapctPosition(TacticalObject target, float splashArea)
		{
			// Each offset is (r − 0.5) × splashArea; r = 0.8 with splashArea 10 gives 3 units
			// along that axis.
			float d = (target.battlefield.GetRandomFloat() - 0.5f) * splashArea;
			float d2 = (target.battlefield.GetRandomFloat() - 0.5f) * splashArea;
			return target.position + Vec3.left * d + Vec3.forward * d2;
		}

		/// <summary>
		/// Same scatter around an explicit point, drawing from the firing object's battlefield
		/// random source.
		/// </summary>
		public static Vec3 GetRandomImapctPosition(TacticalObject fireposition, Vec3 target, float splashArea)
		{
			float d = (fireposition.battlefield.GetRandomFloat() - 0.5f) * splashArea;
			float d2 = (fireposition.battlefield.GetRandomFloat() - 0.5f) * splashArea;
			return target + Vec3.left * d + Vec3.forward * d2;
		}
	}
}
