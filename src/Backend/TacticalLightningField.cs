/*
 * A field that follows its owner for the weapon's duration and then impacts. Each update it finds
 * point-defense-targetable enemies within weapon range. It fires one null projectile at each enemy
 * not yet hit, using a freshly built weapon slot whose damage is fixed at the weapon's
 * antiWeaponDamage and whose accuracy is copied from the weapon. Each object is struck at most
 * once per field.
 */
using System;
using Backend;
using Backend.Fleets;
using GameCore.Utils;
using System.Collections.Generic;

namespace Backend
{
	namespace Tactical
	{
		[GameData]
		public class TacticalLightningField : TacticalProjectile
		{
			HashSet<TacticalObject> targetsFired = new HashSet<TacticalObject>();
			float time;

			public TacticalLightningField() : base()
			{
			}

			public TacticalLightningField(TacticalObject owner, WeaponSlot weapon, TacticalObject target) : base(weapon, owner)
			{
				//since this weapon doesn't have a target.
				position = owner.position;
			}

			protected override void PreTravelingSetup()
			{
				base.PreTravelingSetup();
				physicsType = PhysicsType.None;
			}

			public override void Update(float deltaTime)
			{
				// The field's position is pinned to the owner every frame.
				position = owner.position;

				time += deltaTime;
				if (time >= weapon.WeaponType.duration)
				{
					DoImpact(null);
					return;
				}

				var targets = battlefield.grid.GetEnemyPDTargeteableOnRadio(owner, weapon.Range);
				foreach (var target in targets)
				{
					if (targetsFired.Contains(target))
						continue;

					// Min and max damage are both antiWeaponDamage, so each hit deals a fixed
					// amount.
					var newWeaponSlot = new WeaponSlot()
					{
						module = new ShipModule()
						{
							key = weapon.module.key,
							weaponType = new WeaponType()
							{
								key = weapon.WeaponType.key,
								model = "null",
								className = weapon.WeaponType.className,
								minDamage = weapon.WeaponType.antiWeaponDamage,
								maxDamage = weapon.WeaponType.antiWeaponDamage,
								weaponAccuracy = weapon.WeaponType.weaponAccuracy
							}
						}
					};
					TacticalNullProjectile p = new TacticalNullProjectile(this, newWeaponSlot, target);
					// Recording the target stops later frames from firing at it again while it
					// stays in range.
					targetsFired.Add(target);
				}
			}
		}
	}
}
