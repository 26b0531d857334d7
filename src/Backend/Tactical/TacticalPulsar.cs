using System.Collections.Generic;
using GameCore.Utils;
using Backend.Fleets;

namespace Backend.Tactical
{
    [GameData]
    /// <summary>
    /// Area weapon centered on the owner position.
    /// 
    /// On update it creates an impact for every valid target inside the splash area and then ends.
    /// </summary>
    public class TacticalPulsar : TacticalProjectile
    {

        public TacticalPulsar() { }


        /// <summary>
        /// Create a new pulsar projectile.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="weapon">It weapon type should contains a pulsar class type.</param>
        /// <param name="targetPos">Ignored in this projectile.</param>
        public TacticalPulsar(TacticalObject owner, WeaponSlot weapon, Vec3 targetPos) : base(weapon, owner)
        {

            // The pulse is centred on the owner's position when it is created; targetPos plays no
            // part.
            position = owner.position;
        }

        protected override void PreTravelingSetup()
        {
            base.PreTravelingSetup();
            this.physicsType = PhysicsType.None;
        }

        public override void Update(float deltaTime)
        {

            // Queries the grid every Update, but DoImpact at the end means the whole effect
            // normally happens in a single frame.
            List<TacticalObject> targets = battlefield.grid.GetObjectsOnRadio(position, weapon.WeaponType.splashArea, TargetFilter);

            // We create a bullet per target onRadio
            foreach (var target in targets)
            {
                // One impact slot per target, each with its own WeaponType copy carrying accuracy,
                // dissipation and penetration but not range or splash.
                WeaponSlot impactWeaponSlot = new WeaponSlot
                {
                    module = new ShipModule
                    {
                        key = weapon.module.key,

                        // Hardcoded model - This will receive the bullet impact
                        weaponType = new WeaponType
                        {
                            key = weapon.WeaponType.key,
                            model = "null",
                            className = weapon.WeaponType.className,
                            minDamage = weapon.WeaponType.minDamage,
                            maxDamage = weapon.WeaponType.maxDamage,
                            weaponAccuracy = weapon.WeaponType.weaponAccuracy,
                            rangeDissipation = weapon.WeaponType.rangeDissipation,
                            armorPenetration = weapon.WeaponType.armorPenetration,
                        },
                    },
                };

                // The impact aims at the target directly, so damage reaches every target in the
                // radius no matter where it sits.
                TacticalNullProjectile impact = new TacticalNullProjectile(owner, impactWeaponSlot, target);
                owner.battlefield.combatResult.Push(impact);
            }

            DoImpact(null);
        }

        // Only enemies will get the fire
        private bool TargetFilter(TacticalObject tacticalObject)
        {

            // No friendly fire
            if(tacticalObject.BattlefieldSide == owner.BattlefieldSide)
            {
                // Sides are compared here, unlike the plasma web, which compares owner IDs.
                return false;
            }

            // Only ships, obstacles and missiles
            return tacticalObject is TacticalShip || tacticalObject is TacticalObstacle || tacticalObject is TacticalMissile;
        }
    }
}
