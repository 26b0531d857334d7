/*
 * A straight shot aimed at the target's interception point plus a random offset. Each update moves
 * it toward that point without overshooting, then checks for a collision. For a ship target, any
 * object found by the grid check at the new position becomes the target; for any other target,
 * only the target's own collision counts. Reaching the aim point, or any collision, triggers
 * DoImpact on the current target.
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
		public class TacticalLaser : TacticalEnergyProjectile
		{
			public TacticalLaser() : base()
			{
			}

			public TacticalLaser(TacticalObject owner, WeaponSlot weapon, TacticalObject target) : base(owner, weapon, target)
			{
				// Setup runs in the constructor itself, so aim and rotation are fixed at creation.
				PreTravelingSetup();
			}

			protected override void PreTravelingSetup()
			{
				base.PreTravelingSetup();

				targetPos = TacticalHelpers.GetInterceptionPoint(this, target) + GetRandomImpactPosition(target);
				rotation = TacticalHelpers.AngleTo(this, target);
			}

			public override void Update(float deltaTime)
			{
				var v = targetPos - position;
				float length = v.Length();
				float d = (float)Math.Min(length, maxVelocity * deltaTime);
					
				position += v.Normal() * d;

				TacticalObject impactor = null;

				if(target is TacticalShip)
				{
					impactor = battlefield.grid.CheckPointCollisionAgainstObjects(owner, position);
					if(impactor  != null)
					{
						target = impactor;
					}
				}
				else
				{
					if(target.CheckPointCollision(position))
					{
						impactor = target;
					}
				}

				// Arriving counts as an impact even when no collision was detected at that point.
				if (length <= d || impactor != null)
					DoImpact(target);
			}

			public override TacticalObject GetTarget()
			{
				return target;
			}

			public override TacticalObject GetOriginalTarget()
			{
				// The original target reports the current one, so after a retarget both agree.
				return target;
			}
		}
	}
}
