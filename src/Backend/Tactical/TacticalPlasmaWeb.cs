/*
 * Lingering area weapon placed directly at its target position, with no physics movement. Elapsed
 * time builds up across Updates. Each time it passes the step duration, every enemy ship in the
 * splash area gets the status effect and is added to a shared set. Then every ship in that set
 * gets a queued null-projectile impact. Once steps reach zero, the following Update ends the
 * projectile.
 */
using System.Collections.Generic;
using GameCore.Utils;
using Backend.Fleets;

namespace Backend.Tactical
{
    [GameData]
    // Summary:
    //     Stays at the target position for a number of steps. On each step every enemy ship
    //     inside the splash area gets the weapon status effect, and every ship hit so far
    //     receives a damage impact. The status effect is cleared after the last step.
    public class TacticalPlasmaWeb : TacticalProjectile
    {

        private int steps;
        private float stepTime;
        private float time;
        /// <summary>
        /// Ships hit in any step so far. They keep receiving impacts on later steps even after
        /// leaving the splash area.
        /// </summary>
        private HashSet<TacticalObject> targetsFired = new HashSet<TacticalObject>();
        private WeaponType impactWeapon = new WeaponType();

        public TacticalPlasmaWeb() { }

        public TacticalPlasmaWeb(TacticalObject owner, WeaponSlot weapon, GameCore.Utils.Vec3 targetPos) : base(weapon, owner)
        {
            position = targetPos;
            this.targetPos = targetPos;
            // Both values come from the weapon type. For example, 3 steps of 1 second each land
            // impacts just after about 1, 2 and 3 seconds.
            this.steps = weapon.WeaponType.weaponSteps;
            this.stepTime = weapon.WeaponType.weaponStepDuration;
        }

        protected override void PreTravelingSetup()
        {
            base.PreTravelingSetup();
            this.physicsType = PhysicsType.None;
        }

        public override void Update(float deltaTime)
        {
  
            if(this.steps > 0)
            {
                // The comparison is strict and time is reset to 0 below, so each step waits
                // slightly longer than stepTime.
                if(this.time > this.stepTime)
                {
                    List<TacticalObject> targets = this.battlefield.grid.GetObjectsOnRadio(this.targetPos, base.weapon.WeaponType.splashArea, TargetFilter);
                    // A new weapon slot is built on each step so the impact uses its own model. It
                    // keeps the original key, damage, range and penetration values.
                    WeaponSlot impactWeaponSlot = new WeaponSlot
                    {
                        module = new ShipModule
                        {
                            key = base.weapon.module.key,

                            // Hardcoded model - This will receive the bullet impact
                            weaponType = new WeaponType
                            {
                                key = this.weapon.WeaponType.key,
                                model = "plasma_web_damage",
                                className = this.weapon.WeaponType.className,
                                minDamage = this.weapon.WeaponType.minDamage,
                                maxDamage = this.weapon.WeaponType.maxDamage,
                                weaponRange = this.weapon.WeaponType.weaponRange,
                                weaponSteps = this.weapon.WeaponType.weaponSteps,
                                splashArea = this.weapon.WeaponType.splashArea,
                                weaponStepDuration = this.weapon.WeaponType.weaponStepDuration,
                                rangeDissipation = this.weapon.WeaponType.rangeDissipation,
                                armorPenetration = this.weapon.WeaponType.armorPenetration,
                            },
                        },
                    };
                    
                    this.time = 0;

                    // TargetFilter admits only TacticalShip instances, so the cast inside this
                    // loop succeeds.
                    foreach(TacticalObject to in targets)
                    {
                        (to as TacticalShip).AssignStatusEffect(this.WeaponType);
                        this.targetsFired.Add(to);
                    }

                    // steps is decremented before the impacts are queued. On the final step it
                    // reaches 0, so the loop below also clears the status effect.
                    this.steps--;

                    foreach(TacticalObject to in this.targetsFired)
                    {
                        TacticalNullProjectile impact = new TacticalNullProjectile(owner, impactWeaponSlot, to);
                        this.owner.battlefield.combatResult.Push(impact);

                        if (this.steps == 0)
                        {
                            (to as TacticalShip).ClearStatusEffect(this.WeaponType);
                        }
                    }
                }
            }
            else
            {
                // The web ends with no object hit.
                this.DoImpact(null);
            }

            this.time += deltaTime;
        }

        // Only enemies in space will get the fire
        // Does not shoot planets nor lines nor fighters
        private bool TargetFilter(TacticalObject tacticalObject)
        {
            // Fighters and non-ships are excluded, as is any ship whose owner ID matches this
            // web's owner ship. This requires the owner to be a TacticalShip.
            return !(tacticalObject is TacticalFighter) && tacticalObject is TacticalShip && !((tacticalObject as TacticalShip).owner.ID == (this.owner as TacticalShip).owner.ID);
        }
    }
}
