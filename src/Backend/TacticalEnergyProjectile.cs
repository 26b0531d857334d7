/*
 * The base class for energy weapons that track a TacticalObject target, keeping the initial target
 * separately so subclasses that retarget can compare against it. Hit chance comes from
 * GetAccuracyChance, which is fed an accuracy modifier and a beam avoidance value. The modifier
 * combines the owning ship's beam attack, formation accuracy, range loss and weapon accuracy.
 * Avoidance sums the target's evasive modules and speed defence, then scales them by defence
 * bonuses. Update does nothing here; movement belongs to subclasses.
 */
using System;
using Backend;
using Backend.Fleets;
using GameCore.Utils;

namespace Backend
{
	namespace Tactical
	{
		[GameData(order=1)]
		public class TacticalEnergyProjectile : TacticalProjectile
		{
			/// <summary>
			/// Passed as the third argument to GetAccuracyChance alongside the modifier and
			/// avoidance.
			/// </summary>
			public const int BEAM_HIT_CALCULUS_CONSTANT = 32;

			public TacticalObject target;
			protected Vec3 currentTargetPosition;

			protected TacticalObject originalTarget;

			protected Backend.Fleets.WeaponSlot weaponSlot;

			public TacticalEnergyProjectile() : base()
			{
			}

			public TacticalEnergyProjectile(TacticalObject owner, WeaponSlot weaponSlot, TacticalObject target) : base(weaponSlot, owner)
			{
				this.target = target;
				// Subclasses may replace target; originalTarget keeps the one the shot was fired
				// at.
				this.originalTarget = target;

				InitializeTargetSetup(target);
			}

			public override void Update(float deltaTime)
			{
			}
			
			public override TacticalObject GetTarget()
			{
				return target;
			}

			public virtual int GetAccuracyModifier()
			{
				// Owners that are not ships contribute a modifier of 0.
				if (owner is TacticalShip)
				{
					float accuracy = (owner as TacticalShip).blueprint.GetBeamAttack();

					accuracy *= GetFormationAccuracy();
					accuracy *= (1f - GetAccuracyLoss());

					// For example, beam attack 1.2, formation 1.0 and loss 0.25 give 0.9; with
					// weapon accuracy 50 the result is 45, truncated by the int cast.
					int realAccuracy = (int)((accuracy) * weapon.Accuracy);

					return realAccuracy;
				}

				return 0;
			}

			public virtual float GetAccuracyLoss()
			{
				// A range master unit or a point-defense weapon removes range loss entirely.
				if ((owner as TacticalShip).hasRangeMasterUnit)
					return 0f;

				if (weapon.IsPointDefense())
					return 0f;

				// Loss is distance over effective range times rangeLoss: distance 30, range 40 and
				// range bonus 1.5 give 0.5, and rangeLoss 0.4 makes it 0.2.
				return (owner.position - target.position).Length() / ((weapon.Range) * (owner as TacticalShip).bpRangeBonus) * weapon.WeaponType.rangeLoss;
			}

			public virtual float GetFormationAccuracy()
			{
				if (owner is TacticalShip)
				{
					if (weapon.IsPointDefense())
					{
						return (owner as TacticalShip).GetPointDefenseAcurracy();
					}

					return (owner as TacticalShip).GetBeamAccuracy();
				}

				return 1f;
			}

			public override int GetAccuracy()
			{
				int accuracy = 100;

				accuracy = GetAccuracyChance(GetAccuracyModifier(), GetBeamAvoidance(), BEAM_HIT_CALCULUS_CONSTANT);

				return accuracy;
			}

			public int GetBeamAvoidance()
			{
				int avoidance = 0;

				if(GetTarget() is TacticalShip)
				{
					var ship = GetTarget() as TacticalShip;
					if (ship != null)
					{
						var blueprint = ship.blueprint;
						
						// Nullifier and stabilizer do not stack; the nullifier wins when both are
						// present.
						if (ship.hasInertialNullifier)
						{
                            avoidance += blueprint.GetSpecialModule("shipmodule_inertial_nullifier").avoidance;
						}
						else if (ship.hasInertialStabilizer)
						{
                            avoidance += blueprint.GetSpecialModule("shipmodule_inertial_stabilizer").avoidance;
						}
						
						if(ship.hasAugmentedEngines)
						{
							avoidance += blueprint.GetSpecialModule("shipmodule_augmented_engines").avoidance;
						}
						
						if(ship.HasState(TacticalObject.State.Obscured))
						{
							avoidance += blueprint.GetSpecialModule("shipmodule_cloaking_device").avoidance;
						}
						
						avoidance += ship.GetAccuracyDefenseBySpeed();
                        float shipDefenseBonus = (float)ship.owner.GetRacialPerkValue("perk_ship_defense");
                        // For example, avoidance 20 with beam defense 1.1, perk 1.0 and leader
                        // bonus 0.1 becomes 20 × 1.2 = 24.
                        avoidance = (int)(avoidance * (ship.GetBeamDefense() * shipDefenseBonus + ship.GetLeaderBeamDefenseBonus(owner as TacticalShip)));
					}
				}
				else
				{
					// Non-ship targets get half their speed-based defence; with no target the
					// avoidance stays 0.
					if (GetTarget() != null)
						avoidance = GetTarget().GetAccuracyDefenseBySpeed() / 2;
				}

				return avoidance;
			}

			public override TacticalObject GetOriginalTarget()
			{
				return originalTarget;
			}
		}
	}
}
