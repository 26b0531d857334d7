using System;
using Backend;
using Backend.Fleets;
using GameCore.Utils;
using System.Collections.Generic;

namespace Backend
{
	namespace Tactical
	{
		/// <summary>
		/// An expanding blast ring around a fixed origin. Each update its radius grows by
		/// maxVelocity × deltaTime. Once the radius passes the splash area it is capped there and
		/// DoImpact is called. Each object newly inside the radius, either any object or only enemy
		/// ships, gets its own null-weapon projectile, with damage scaled down linearly by its
		/// distance from the centre. Each object is hit once.
		/// </summary>
		[GameData]
		public class TacticalSplashProjectile : TacticalProjectile
		{
			List<TacticalObject> impactedObjects;
			Vec3 origin;
			float distance;
			WeaponType impactWeapon;

			bool impactsEverything;

			public TacticalSplashProjectile() : base()
			{
            }
            
			public TacticalSplashProjectile(TacticalObject owner, WeaponSlot weaponSlot, Vec3 pointZero, bool impactsEverything = false) : base(weaponSlot, owner)
			{
				this.origin = pointZero;
				impactedObjects = new List<TacticalObject>();
				this.impactsEverything = impactsEverything;
			}

			protected override void PreTravelingSetup()
			{
				this.position = origin;
				// Matching lastPos to the origin leaves the blast with no movement of its own.
				this.lastPos = position;
			}

			public override void Update(float deltaTime)
			{
				distance += maxVelocity * deltaTime;
				// The frame that reaches the cap still runs a final sweep at the full splash
				// radius below.
				if (distance > weapon.WeaponType.splashArea)
				{
					distance = weapon.WeaponType.splashArea;
					DoImpact(null);
				}

				List<TacticalObject> newImpacts = null;

				if (impactsEverything)
					newImpacts = battlefield.grid.GetObjectsOnRadio(origin, distance);
				else
					newImpacts = battlefield.grid.GetEnemyShipsOnRadio(owner, distance);

				foreach (var hitObject in newImpacts)
				{
					// The list of impacted objects ensures each object spawns only one impact
					// projectile.
					if (!impactedObjects.Contains(hitObject))
					{
						impactedObjects.Add(hitObject);
                        var projectile = TacticalHelpers.InstantiateTacticalProjectile(owner, CreateImpact(hitObject), hitObject);
                        projectile.isSplashCluster = true;
					}
				}
			}

			private WeaponSlot CreateImpact(TacticalObject target)
			{
				var dist = (target.position - this.position).Length();
				// For example, a splash area of 10 and a distance of 4 give 0.6, so the impact
				// deals 60% of the weapon's damage range; an object at the edge gets 0.
				var closenessPercent = 1f - (dist / weapon.WeaponType.splashArea);
				var nullWeaponType = SerializedData<Fleets.WeaponType>.Get("weapontype_null");

				var weaponSlot = new WeaponSlot()
				{
					module = new ShipModule()
					{
						key = SerializedData<ShipModule>.Get("shipmodule_null").key,
						weaponType = new Fleets.WeaponType()
						{
							key = nullWeaponType.key,
							model = nullWeaponType.model,
							className = nullWeaponType.className,
							minDamage = weapon.DamageMin * closenessPercent,
							maxDamage = weapon.DamageMax * closenessPercent,
							armorPenetration = weapon.ArmorPenetration,
							shieldPenetration = weapon.WeaponType.shieldPenetration
						}
					}
				};
				weaponSlot.CalculateFactors();

				return weaponSlot;
			}
		}
	}
}
