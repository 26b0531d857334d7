/*
 * A temporary support fighter bound to a ship target. Assigning Target applies the drone's first
 * weapon's status effect. Until its time to live runs out, it flies to a point just beside the
 * target, switches to an orbit maneuver within 5 units, and then fires its first weapon at the
 * target every frame. A target at full hull is dropped. When time expires it docks, is marked
 * done, and clears the effect from any remaining target.
 */
using System;
using Backend;
using GameCore.Utils;
using Backend.Fleets;
using System.Linq;

namespace Backend
{
	namespace Tactical
	{
		[Serializable]
		[GameData]
		public class TacticalRepairDrone : TacticalFighter
		{
			private float timeToLive;
			private TacticalShip target;
			private bool done;

			public static float RANGE_TO_BREAK = 5f;

			private TacticalShipManeuverFighterOrbitAttack orbitManeuver;

			public TacticalShip Target
			{
				get
				{
					return target;
				}
				set
				{
					target = value;
					target.AssignStatusEffect(weapons.First().WeaponType);
				}
			}

			public bool Done
			{
				get
				{
					return done;
				}
			}

			public TacticalRepairDrone() : base()
			{
			}

			public TacticalRepairDrone(TacticalShip.WeaponState weapon, float timeToLive) : base(weapon)
			{
				this.timeToLive = timeToLive;
			}

			public override void Process(float deltaTime)
			{
				base.Process(deltaTime);
				// Once done, only the base fighter processing runs.
				if (done)
					return;

				timeToLive -= deltaTime;
				if (timeToLive <= 0f)
				{
					Dock();
					done = true;

					if (target != null)
						target.ClearStatusEffect(weapons.First().WeaponType);

					return;
				}

				if (target != null)
				{
					if (orbitManeuver == null)
					{
						// The approach point lies 0.25 units from the target along its rotation
						// turned by π/2, that is, to its side.
						SetDestiny(target.position + (target.rotation + new Rot2((float)Math.PI / 2f, 0f)).Direction() * 0.25f);

						Vec3 v = target.position - position;
						float length = v.Length();

						// The destination is reissued every frame until the drone is within 5
						// units, and then the orbit maneuver takes over.
						if (length < RANGE_TO_BREAK)
						{
							orbitManeuver = new TacticalShipManeuverFighterOrbitAttack(this, target);
							orbitManeuver.OnEnter();
						}

					}
					else
					{
						orbitManeuver.Execute(deltaTime);

						weapons[0].FireAt(target);
					}

					// At full hull the drone drops the target but keeps living until its time runs
					// out; the status effect is cleared here.
					if (target.hullIntegrity == 1f)
					{
						target.ClearStatusEffect(weapons.First().WeaponType);
						target = null;
						orbitManeuver = null;
					}
				}
			}
		}
	}
}
