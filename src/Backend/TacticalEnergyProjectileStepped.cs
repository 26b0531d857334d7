/*
 * Adds timed damage steps to energy projectiles. While Impacting, elapsed time is spent in slices
 * of weaponStepDuration, and each slice calls OnImpactStep and, except on the last step, deals
 * damage. The projectile ends when the steps run out, the target is destroyed or untargetable, or
 * the owner is destroyed. On ending it becomes Impacted and removes its forecast damage from the
 * original target's incomingPotentialDamage.
 */
using System;
using Backend;
using Backend.Fleets;
using GameCore.Utils;

namespace Backend
{
	namespace Tactical
	{
		[GameData]
		public class TacticalEnergyProjectileStepped : TacticalEnergyProjectile
		{
			public const float ADVANCE_STEP = 0.5f;

			/// <summary>
			/// Step progress is runtime-only and is reset in PreTravelingSetup.
			/// </summary>
			[NonSerialized]
            public float stepTime;
			[NonSerialized]
            public int stepIndex;
			[NonSerialized]
			public bool ended;
			[NonSerialized]
			private bool firstImpact = true;

			public TacticalEnergyProjectileStepped() : base()
			{
			}

			public TacticalEnergyProjectileStepped(TacticalObject owner, WeaponSlot weaponSlot, TacticalShip target) : base(owner, weaponSlot, target)
			{

			}

			protected override void PreTravelingSetup()
			{
				base.PreTravelingSetup();

				this.ended = false;
				this.stepIndex = 0;
                this.stepTime = 0f;
			}

			public override void Update(float deltaTime)
			{
				if(State == ProjectileState.Impacted)
					return;

				if (target.HasState(TacticalObject.State.Untargeteable) || owner.HasState(TacticalObject.State.Destroyed))
					ended = true;

				if (!ended)
				{
					if (State == ProjectileState.Impacting)
					{
						Impacting(deltaTime);
					}
				}
				else
				{
                    State = ProjectileState.Impacted;

					//If we ended before a full discharge, remove the damage from incomingpotential.
					var targetShip = GetOriginalTarget() as TacticalShip;
					if (targetShip != null)
						targetShip.incomingPotentialDamage -= Math.Max(1, precalculatedDamage - targetShip.blueprint.GetShieldDamageReduction()) * WeaponType.weaponSteps;
                }
			}

			public override TacticalObject GetTarget()
			{
				return target;
			}

			protected void SetTarget(TacticalObject newTarget)
			{
				this.target = newTarget; 
			}

			private void Impacting(float deltaTime)
			{
				stepTime += deltaTime;
				// The loop lets a long frame run several steps: with a duration of 0.2, a stepTime
				// of 0.45 runs two steps and keeps 0.05.
				while (!ended && stepTime >= WeaponType.weaponStepDuration)
				{
					stepTime -= WeaponType.weaponStepDuration;
					stepIndex += 1;

					OnImpactStep();

					// The final step deals no damage, so with 3 steps damage lands on steps 1 and
					// 2, plus the first hit a subclass delivers through DoDamage.
					if (stepIndex >= WeaponType.weaponSteps)
					{
						ended = true;
					}
					else if (target != null)
					{
						DoDamage();
					}
				}
			}

			protected void DoDamage()
			{
				// The first hit is not pushed to combatResult; every later one is.
				if (!firstImpact)
					owner.battlefield.combatResult.Push(this);

				ApplyDamage(target);

				// A destroyed target ends the discharge immediately, after the OnTargetDestroyed
				// hook.
				if (ImpactDamageResult.targetDestroyed)
				{
					OnTargetDestroyed();
					ended = true;
				}

				if (firstImpact)
				{
					firstImpact = false;
				}
			}

			protected virtual void OnImpactStep()
			{
            }

			protected virtual void OnTargetDestroyed()
			{
		
			}
		}
	}
}
