/*
 * A mine owned by a task force. It waits until enemy ships come within its weapon's range, arms
 * over a timer, then fires a splash projectile at its own position and destroys itself. The enemy
 * check runs only on staggered turns.
 */
using Backend.Fleets;
using GameCore.Utils;
using Backend.Civilizations;
using System;

namespace Backend.Tactical
{
    [GameData]
    [Serializable]
    public class TacticalMine : TacticalObject
    {
        // Processing Options
        public const int OPT_PROCESS = 10;

        public TaskForce ownerForce;

        public int opt_ProcessTurn;

        // Mine Stats
        public WeaponSlot slot;
        public bool activated;
        public float timer;

        public TacticalMine()
        {
        }

        public TacticalMine(Battlefield battlefield, TaskForce force)
            : base(battlefield)
        {
            this.ownerForce = force;
            // Random phase so different mines do their enemy scan on different turns.
            this.opt_ProcessTurn = battlefield.GetRandomNumber(0, OPT_PROCESS);

            this.slot = TacticalHelpers.CreateSplashWeapon("weapontype_mine");
        }

        public Civilization Owner
        {
            get
            {
                return this.ownerForce.owner;
            }
        }

        public override TaskForce.BattlefieldSide BattlefieldSide
        {
            get
            {
                return this.ownerForce.side;
            }
        }

        public override void Process(float deltaTime)
        {
            if (this.HasState(State.IgnoreProcess))
                return;

            if (this.HasState(State.Destroyed))
                return;

            // The scan runs only when internalTurn plus the phase is a multiple of 10; with phase
            // 3 that is at internalTurn 7, 17, 27 and so on. Once activated, the mine stays active
            // even if the enemies leave.
            if (!this.activated && (this.battlefield.internalTurn + this.opt_ProcessTurn) % OPT_PROCESS == 0 &&
                this.battlefield.grid.GetEnemyShipsOnRadio(this, this.slot.WeaponType.weaponRange).Count > 0)
            {
                this.activated = true;
            }

            if (this.activated)
            {
                // The timer is compared before and after adding deltaTime, so the projectile is
                // created once, on the update that first reaches armTime.
                if (this.timer < this.slot.WeaponType.armTime)
                {
                    this.timer += deltaTime;
                    if (this.timer >= this.slot.WeaponType.armTime)
                    {
                        var projectile = new TacticalSplashProjectile(this, this.slot, this.position, false);
                        this.OnDestroyed();
                    }
                }
            }
        }

        public override void OnDestroyed()
        {
            // Setting Destroyed before the base call makes later Process calls return at once.
            this.AssignState(State.Destroyed);
            base.OnDestroyed();
        }

        public override Vec3? GetCollisionOffest()
        {
            return null;
        }

        public override Vec3? GetCollisionBounds()
        {
            return null;
        }
    }
}
