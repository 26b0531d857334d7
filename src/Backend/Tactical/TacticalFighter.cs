/*
 * A ship launched from a weapon of a carrier ship, which stays reachable through that weapon as
 * its owner. Each shot goes through AddShoot, and on exactly the AMMO-th shot the squadron's
 * shipThatNeedRepost count goes up once. Dock switches the fighter into a homing mode. In that
 * mode every Process call steers it toward an interception point on the owner ship. Once it is
 * within FIGHTER_DOCKED_DISTANCE, or the owner is destroyed, it removes and deletes itself. Only
 * fighters lost while not docking add to the weapon's dronesDestroyed count.
 */
namespace Backend.Tactical
{
	using System;
	using GameCore;
	using GameCore.Utils;
	using Fleets;

	[GameData]
	[Serializable]
	public class TacticalFighter : TacticalShip
	{
		public static float FIGHTER_DOCKED_DISTANCE = 1.5f;

		public static float FIGHTER_DOCKING_DISTANCE_RATIO = 1.5f;
		
		public static int AMMO = 8;

		public TacticalShip.WeaponState weapon;
		public int shootCount;
        public bool docking;

		public TacticalFighter LeadFighter
		{
			get {
				return ownerSquadron.leadShip as TacticalFighter;
			}
		}

		public override bool isPDBlockeable
		{
			get
			{
				return true;
			}
		}

		public TacticalShip OwnerShip
		{
			get {
				return weapon.ship;
			}
		}

		public TacticalFighter()
		{

		}

		/// <summary>
		/// The battlefield and owning force are taken from the ship that carries the launching
		/// weapon, so that weapon must already be attached to a ship.
		/// </summary>
		public TacticalFighter(WeaponState weapon) : base(weapon.ship.battlefield, weapon.ship.ownerForce, null)
		{
			this.weapon = weapon;
		}

		public void Dock()
		{
		    docking = true;
            // The owner ship is excluded from avoidance so the fighter can close to within the
            // docked distance of it instead of steering away.
            ignoreAvoidanceAgainst = OwnerShip;
            intersquadronAvoidanceActive = false;
			AssignState(State.CaptainDisabled);
		}

		public override void Process(float deltaTime)
		{
			TacticalFighter self2 = this;
			base.Process(deltaTime);

			if (docking)
			{
				// A destroyed owner also ends docking, so fighters whose carrier is gone do not
				// keep chasing it.
				if (OwnerShip.HasState(State.Destroyed) || (OwnerShip.position - position).Length() < FIGHTER_DOCKED_DISTANCE)
				{
					// The fighter leaves its squadron before it is marked destroyed, and docking
					// is still true here, so OnDestroyed does not count it as a lost drone; return
					// skips steering for a deleted object.
					ownerSquadron.RemoveShip(this, true);
					AssignState(State.Destroyed);
					OnDestroyed();
					Delete();
					return;
				}
				// Recomputed on every tick because the owner keeps moving.
				Vec3 newTargetPos = TacticalHelpers.GetInterceptionPoint(position, maxVelocity, self2.OwnerShip.position, self2.OwnerShip.velocity);
				SetDestiny(newTargetPos);
			}
		}

		/// <summary>
		/// Sets the target and, when speedFactor is given, the speed factor, otherwise keeping the
		/// previous one. It returns true once within REACH_TOLERANCE, and only turns the objective
		/// rotation when not yet there, which avoids building a rotation from a near-zero vector.
		/// </summary>
		public override bool SetDestiny(Vec3 targetPos, float? speedFactor = null)
		{
			stop = false;
			this.targetPos = targetPos;
			if (speedFactor.HasValue)
			{
				this.speedFactor = speedFactor.Value;
			}
			Vec3 vec = targetPos - position;
			float distanceToTarget = vec.Length();
			bool hasReached = distanceToTarget < REACH_TOLERANCE;
			if (!hasReached)
			{
				objectiveRotation = new Rot2(this.targetPos - position);
			}
			return hasReached;
		}

		public void AddShoot()
		{
			shootCount++;
			// The test is equality, so the repost counter rises once per fighter, when the eighth
			// shot is made; later shots do not add again.
			if (shootCount == AMMO)
			{
				ownerSquadron.shipThatNeedRepost += 1;
			}
		}

		public override void OnDestroyed()
		{
			base.OnDestroyed();
            // Fighters that were docking are recovered rather than lost, so they are not counted.
            if (!docking)
            {
                weapon.dronesDestroyed++;
            }
		}
	}
}
