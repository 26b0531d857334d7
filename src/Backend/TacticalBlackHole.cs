/*
 * A black hole centred on a fixed point that captures ships and asteroid obstacles within its
 * splash area and pulls them toward the centre. Each captured object gets the BlackHoled state,
 * and ships also get the weapon's status effect. Every object has a crush timer that spawns a
 * crush projectile at it whenever the timer expires. DoImpact only stops new captures and switches
 * the movement logic to release mode. End clears every state and effect, then marks the projectile
 * Impacted once no tracked object still has pulledIn set.
 */
using System;
using Backend;
using Backend.Fleets;
using GameCore.Utils;
using System.Linq;
using System.Collections.Generic;

namespace Backend
{
	namespace Tactical
	{
		[GameData]
		public class TacticalBlackHole : TacticalProjectile
		{
			/// <summary>
			/// Targets are rescanned every 5 battlefield turns rather than every frame.
			/// </summary>
			private static int OPT_TARGETS_TURNS = 5;

			List<TargetInfo> targets = new List<TargetInfo>();

			bool pullingIn = true;
			/// <summary>
			/// Added to the battlefield turn before the modulo; at 0, rescans happen on turns 0, 5,
			/// 10 and so on.
			/// </summary>
			int opt_targetsTurn;

			public TacticalBlackHole() : base()
			{
			}

			public TacticalBlackHole(TacticalShip owner, WeaponSlot weapon, Vec3 targetPos) : base(weapon, owner)
			{
                position = Vec3.zero;
				this.targetPos = targetPos;
			}

			protected override void PreTravelingSetup()
			{
				base.PreTravelingSetup();
                // Physics is disabled; the black hole stays at targetPos and moves other objects
                // itself.
                physicsType = PhysicsType.None;

				UpdateTargets();
			}

			public override void Update(float deltaTime)
			{
				if ((battlefield.internalTurn + opt_targetsTurn) % OPT_TARGETS_TURNS == 0)
					UpdateTargets();

				for (int i = 0; i < targets.Count; i++)
				{
					TargetInfo info = targets[i];

					// While pulling, objects that have arrived are skipped; ended objects are
					// always skipped. The step is capped by the remaining distance, so objects
					// never overshoot: a distance of 3 with maxVelocity 10 and deltaTime 0.1 moves
					// 1.
					if (!((pullingIn && info.pulledIn) || info.ended))
					{
						var target = targetPos;
						var v = target - info.target.position;
						float distance = v.Length();
						float d = Math.Min(distance, maxVelocity * deltaTime);
						info.target.position += v.Normal() * d;

						// Check if it does not have more distance to travel
						if (distance <= 0.05f)
						{
							// The same 0.05 arrival check means "pulled in" while capturing and
							// "ended" after DoImpact.
							info.pulledIn = pullingIn ? true : false;
							info.ended = pullingIn ? false : true;
						}
					}

					//Crushing logic
					info.crushTimer -= deltaTime;
					// Crushing runs for every tracked object whatever the pull state; the timer
					// resets to the crush weapon type's duration.
					if (info.crushTimer <= 0)
					{
						info.crushTimer = SerializedData<WeaponType>.Get("weapontype_black_hole_crush").duration;
						//This will throw a projectile, that will create a DoImpact as soon as it value. 
						var projectile = (TacticalNullProjectile)TacticalHelpers.InstantiateTacticalProjectile(owner, TacticalHelpers.CreateSpecialWeapon("shipmodule_black_hole_generator", "weapontype_black_hole_crush"), info.target);
						projectile.InitializeTargetSetup(info.target);
					}
				}

                if (!pullingIn)
                {
					// With no tracked targets the count is 0 == 0, so End runs on the first update
					// after DoImpact.
					int finishedTargets = targets.Count(t => t.pulledIn == false);
					if (finishedTargets == targets.Count)
						End();
				}
			}

			private void UpdateTargets()
			{
                // After DoImpact no new objects are captured.
                if (!pullingIn)
                    return;

				var targets = battlefield.grid.GetObjectsOnRadio(targetPos, weapon.WeaponType.splashArea, TargetFilter);

				for (int i = 0; i < targets.Count; i++)
				{
					var target = targets[i];
					// Objects already in the BlackHoled state are skipped, whether this or another
					// black hole holds them, since capture assigns the state immediately.
					if (target.HasState(TacticalObject.State.BlackHoled))
						continue;

					var info = this.targets.Find(t => t.target.ID == target.ID);
					if (info == null)
					{
						info = new TargetInfo();
						info.target = target;
						info.crushTimer = SerializedData<WeaponType>.Get("weapontype_black_hole_crush").duration;
						info.target.AssignState(TacticalObject.State.BlackHoled);
						info.originalPos = info.target.position;
						this.targets.Add(info);

						if (target is TacticalShip)
						{
							var ship = target as TacticalShip;
							ship.AssignStatusEffect(WeaponType);
						}
					}
				}
			}

			private bool TargetFilter(TacticalObject tacticalObject)
			{
				// Ships always qualify; obstacles qualify only when their type key contains
				// "asteroid".
				return tacticalObject is TacticalShip || (tacticalObject is TacticalObstacle && (tacticalObject as TacticalObstacle).type.key.Contains("asteroid"));
			}

			/// <summary>
			/// Impact does not end the projectile; it only stops capturing, and End later finishes
			/// it from Update.
			/// </summary>
			public override void DoImpact(TacticalObject obj)
			{
				//First, stop pulling.
				this.pullingIn = false;
			}

			private void End()
			{
				//Then, release everyone.
				for (int i = 0; i < targets.Count; i++)
				{
					var info = targets[i];

					info.target.ClearState(TacticalObject.State.BlackHoled);

					if (info.target is TacticalShip)
					{
						var ship = info.target as TacticalShip;
						ship.ClearStatusEffect(WeaponType);
					}
				}

				//Finally, kill it.
				State = ProjectileState.Impacted;
			}

			/// <summary>
			/// Per-object bookkeeping: the held object, its pull and release progress, and its own
			/// crush countdown.
			/// </summary>
			class TargetInfo
			{
				public TacticalObject target;
				public Vec3 originalPos;

				public bool pulledIn;
				public bool ended;
				public float crushTimer;

				public TargetInfo()
				{
				}
			}
		}
	}
}
