/*
 * A projectile that hits at once and always at full strength: setup marks it as a hit for the
 * weapon type's maxDamage, and each Update applies the impact to the target stored at
 * construction.
 */
namespace Backend.Tactical
{
	using GameCore;
	using Fleets;

	[GameData]
	public class TacticalNullProjectile : TacticalProjectile
	{
		public TacticalObject target;

		public TacticalNullProjectile()
		{
		}

		/// <summary>
		/// The parameter order (owner, weaponSlot, target) matches the argument list that
		/// TacticalHelpers.InstantiateTacticalProjectile builds.
		/// </summary>
		public TacticalNullProjectile(TacticalObject owner, WeaponSlot weaponSlot, TacticalObject target) : base(weaponSlot, owner)
		{
			this.target = target;
		}

		/// <summary>
		/// The target argument is ignored; the stored target is used by Update and GetTarget.
		/// </summary>
		public override void InitializeTargetSetup(TacticalObject target)
		{
			precalculatedIsMiss = false;
			precalculatedDamage = weapon.WeaponType.maxDamage;
		}

		public override void Update(float deltaTime)
		{
			DoImpact(target);
		}

		public override TacticalObject GetTarget()
		{
			return target;
		}
	}
}
