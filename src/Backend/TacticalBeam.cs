/*
 * A continuous beam weapon whose end point grows from the firing position toward an aim point at
 * the weapon's max velocity. Each frame, until something is hit, it checks for a collision along
 * the origin–end segment, or at the end point only when retargeting is off. The first hit moves
 * the state from Traveling to Impacting and deals damage; the stepped base class then times
 * further damage steps, calling OnImpactStep to refresh the hit. If another object blocks the beam
 * it becomes the new target. The beam ends when the owner's weapon state reports the target out of
 * range.
 */
using Backend;
using Backend.Fleets;
using GameCore.Utils;

namespace Backend
{
	namespace Tactical
	{
		[GameData]
		public class TacticalBeam : TacticalEnergyProjectileStepped
		{
			public Vec3 origin = Vec3.zero;
			public Vec3 end = Vec3.zero;
			public bool showFX;
			protected bool allowRetargeting = true;
			public TacticalShip.WeaponState weaponState;
			protected Vec3 hitOffset = Vec3.zero;
			/// <summary>
			/// The object the beam currently rests on; while it is null every Advance call runs a
			/// collision check.
			/// </summary>
			private TacticalObject impactedObject;

			public TacticalBeam() : base()
			{
			}

			public TacticalBeam(TacticalShip owner, WeaponSlot weaponSlot, TacticalShip target) : base(owner, weaponSlot, target)
			{
				weaponState = owner.weaponSlotToState[weaponSlot];
			}
			
			protected override void PreTravelingSetup()
			{
				base.PreTravelingSetup();

				// Origin and end both start at the fire position, so the beam begins with zero
				// length and extends toward a randomized point on the target.
				rotation = TacticalHelpers.AngleTo(GetFirePosition(), target.position + GetRandomImpactPosition(target));
				origin = GetFirePosition();
				end = GetFirePosition();
			}

			public override void Update(float deltaTime)
			{
				if (State == ProjectileState.Impacted)
					return;

				base.Update(deltaTime);

				// Range is checked after base.Update, so a beam flagged here becomes Impacted in
				// the base class on the next frame.
				if (owner is TacticalShip && !(owner as TacticalShip).weaponSlotToState[weapon].IsWeaponInRange(target))
				{
					ended = true;
				}

				if(!ended)
					Advance(deltaTime);
			}

			private void Advance(float deltaTime)
			{
				// After a hit, the aim point follows the target with a fresh random offset each
				// frame.
				if (impactedObject == null)
					CheckCollide();
				else
					if (target != null)
						currentTargetPosition = target.position + GetRandomImpactPosition(target);

				origin = GetFirePosition();
				// The end moves at most maxVelocity times deltaTime per frame; for example, 20 and
				// 0.05 give 1 unit.
				end = Vec3.MoveTowards(end, currentTargetPosition, WeaponType.maxVelocity * deltaTime);
				position = end;
			}

			protected virtual bool CheckCollide()
			{
				TacticalObject achievedCollider;
				Vec3 collidePoint = Vec3.zero;

				if (!allowRetargeting)
				{
					//If we pursue our original target and originally targeted it on the proper end, it should collide
					achievedCollider = battlefield.grid.CheckPointCollisionAgainstObject(target, end);
				}
				else
				{
					achievedCollider = battlefield.grid.CheckSegmentCollision(owner, origin, end, out collidePoint);
				}

				if(achievedCollider != null)
				{
					// A collider that is neither the original nor the current target becomes the
					// target, and the state drops back to Traveling so the block below treats it
					// as a fresh first hit.
					if(achievedCollider != GetOriginalTarget() && achievedCollider != target)
					{
						State = ProjectileState.Traveling;
						SetTarget(achievedCollider);
					}

					// Only the first hit on a target deals damage here; later calls from
					// OnImpactStep only update the aim point.
					if(State == ProjectileState.Traveling)
					{
						if(achievedCollider != target)
						{
							hitOffset = target.position - collidePoint;
						}

						State = ProjectileState.Impacting;
						DoDamage();
                        showFX = true;
					}

					impactedObject = achievedCollider;
					// On the original target the aim point keeps following it, less the stored
					// offset; on any other target it stays at the collision point.
					if (target == originalTarget)
						currentTargetPosition = target.position - hitOffset;
					else
						currentTargetPosition = collidePoint;
				}
				else
				{
					//If we only missed our orignial target, we should be able to lock onto it again next frame. 
					currentTargetPosition = target.position + GetRandomImpactPosition(target);
					impactedObject = null;
				}

				return achievedCollider != null;
			}

			protected override void OnImpactStep()
			{
				// Every damage step rechecks the collision, so an object moving into the beam
				// mid-discharge can take over as the target.
				CheckCollide();
                showFX = true;
            }

			/// <summary>
			/// Left empty; the stepped base class still ends the beam when DoDamage reports the
			/// target destroyed.
			/// </summary>
			protected override void OnTargetDestroyed()
			{
		
			}
		}
	}
}
