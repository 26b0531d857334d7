/*
 * A guided missile that steers toward a random impact point on its target, intercepts enemy
 * missiles and impacts when it collides. Each Update tick takes one path: fly to the last aimed
 * point once the target is gone, retarget when the target turns untargetable, split into fragments
 * when a MIRV weapon gets close enough, or steer and test for a collision. The hit chance weighs
 * the weapon's missileAttack against the target's avoidance, which comes from jammers, a faction
 * bonus, cloaking and the ECCM modifier. target, originalTarget and lastDestiny are shared between
 * Update and retargeting.
 */
using System;
using System.Linq;

using Backend.Fleets;
using GameCore.Utils;
namespace Backend.Tactical
{
    [GameData()]
    public class TacticalMissile : TacticalProjectile
    {
        /// <summary>
        /// Passed unchanged as the third argument of GetAccuracyChance in GetAccuracy.
        /// </summary>
        public const int MISSILE_HIT_CALCULUS_CONSTANT = 16;

        public TacticalObject target;
        public TacticalObject originalTarget;
        /// <summary>
        /// Set when this missile splits; once it is set, GetClosestEnemy refuses guided
        /// retargeting.
        /// </summary>
        public bool mirvFragmented;
        /// <summary>
        /// The last point steered toward, which is used as the destination once the target becomes
        /// null.
        /// </summary>
        public Vec3 lastDestiny;

        public TacticalMissile()
        {
        }

        public TacticalMissile(TacticalObject owner, WeaponSlot weapon, TacticalObject target) :
            base(weapon, owner)
        {
            this.target = target;
            // originalTarget is kept so that GetClosestEnemy can tell whether a retarget has
            // already happened.
            this.originalTarget = target;
            InitializeTargetSetup(target);
        }

        public override void SetPhysicalProperties()
        {
            base.SetPhysicalProperties();

            physicsType = PhysicsType.Steering;
        }

        protected override void PreTravelingSetup()
        {
            base.PreTravelingSetup();

            // The fast and heavy armor mods scale the speed and hp here, after the base setup has
            // set them and before travel starts.
            if (weapon.IsFast()) {
                this.maxVelocity *= SerializedData<ShipModuleModType>.Get("modifier_fast").speedFactor;
            }
            if (weapon.IsHeavyArmored()) {
                this.hp *= SerializedData<ShipModuleModType>.Get("modifier_heavy_armor").armorFactor;
            }

            rotation = TacticalHelpers.AngleTo(this, target.position + GetRandomImpactPosition(target));
            SetDestiny(target.position + GetRandomImpactPosition(target));
        }

        public override void Update(float deltaTime)
        {
            // With no target left, the missile keeps flying to the last aimed point and impacts
            // with no object when SetDestiny reports true.
            if (target == null)
            {
                if (SetDestiny(lastDestiny))
                {
                    DoImpact(null);
                }
                return;
            }
            // An untargetable target triggers a retarget. Whether or not one is found, nothing
            // else runs this tick, and a found target puts the missile back into Traveling.
            if (target.HasState(TacticalObject.State.Untargeteable))
            {
                target = GetClosestEnemy();
                if (target != null)
                {
                    this.State = ProjectileState.Traveling;
                }
                return;
            }

            if (weapon.IsMIRV () && !IsDeleted ()) {
                ShipModuleModType mirvMods = weapon.enabledMods.Find(e => e.isMIRV == true);
                Vec3 targetVector = target.position - position;
                // Distance is measured to the target's edge using half its larger dimension: 30
                // units away with longValue 20 and wideValue 10 gives 30 - 10 = 20, which splits
                // the missile if mirvDistance is 20 or more.
                if (targetVector.Length () - Math.Max(target.longValue, target.wideValue) * 0.5f <= mirvMods.mirvDistance) {
                    DoImpact(null);

                    // fragment
                    mirvFragmented = true;

                    // The fragments split the damage budget: minDamage 100 with mirvDamageFactor
                    // 1.5 and mirvFragCount 3 gives 100 * 1.5 / 3 = 50 per fragment. Hp and
                    // timeToLive are also divided by the count.
                    WeaponType weaponType =  new WeaponType {
                        key = this.weapon.WeaponType.key,
                        model = this.weapon.WeaponType.model,
                        className = this.weapon.WeaponType.className,
                        minDamage = this.weapon.WeaponType.minDamage * mirvMods.mirvDamageFactor / mirvMods.mirvFragCount,
                        maxDamage = this.weapon.WeaponType.maxDamage * mirvMods.mirvDamageFactor / mirvMods.mirvFragCount,
                        armorPenetration = this.weapon.ArmorPenetration,
                        shieldPenetration = this.weapon.WeaponType.shieldPenetration,
                        acceleration = this.WeaponType.acceleration,
                        maxVelocity = this.WeaponType.maxVelocity,
                        maxAngularVelocity = this.WeaponType.maxAngularVelocity,
                        angularAcceleration = this.WeaponType.angularAcceleration,
                        weaponRange = this.WeaponType.weaponRange,
                        isMirvFragment = true,
                        isPDBlockeable = this.weapon.WeaponType.isPDBlockeable,
                        weaponHp = this.weapon.WeaponType.weaponHp / mirvMods.mirvFragCount,
                        timeToLive = this.weapon.WeaponType.timeToLive / mirvMods.mirvFragCount,
                        missileAttack = this.WeaponType.missileAttack,

                    };

                    ShipModule module = new ShipModule {
                        key = weapon.module.key,
                        weaponType = weaponType
                    };
                      
                    WeaponSlot weaponSlot = new WeaponSlot {
                        module = module,
                    };
                    weaponSlot.CalculateFactors ();

                    if (weapon.IsHeavyArmored()) {
                        weaponSlot.enabledMods.Add(SerializedData<ShipModuleModType>.Get("modifier_heavy_armor"));
                    }
                    if (weapon.IsFast()) {
                        weaponSlot.enabledMods.Add(SerializedData<ShipModuleModType>.Get("modifier_fast"));
                    }
                    if (weapon.IsECCM()) {
                        weaponSlot.enabledMods.Add(SerializedData<ShipModuleModType>.Get("modifier_eccm"));
                    }  

                    // All fragments share one weaponSlot, start with this missile's velocity and
                    // are aimed at the same target.
                    for (int i = 0; i < mirvMods.mirvFragCount; i++) {
                        TacticalProjectile projectile =  TacticalHelpers.InstantiateTacticalProjectile (this, weaponSlot, target);
                        projectile.velocity = velocity;
                    }

                    return;
                }
                   
            }
                
            TacticalObject collided = null;
            // Against another missile, steer to the predicted interception point and count a hit
            // when within squared distance 0.1 of it, about 0.32 units.
            if (target is TacticalMissile)
            {
                var interception = TacticalHelpers.GetInterceptionPoint(this, target);
                lastDestiny = interception;
                SetDestiny(interception);
                var toInterception = interception - position;
                collided = (toInterception.LengthSq() < 0.1f ? target : null);
                // If the chased missile has already impacted, tested as a flag bit, this one
                // impacts with no object instead of chasing it.
                if (((target as TacticalMissile).State & ProjectileState.Impacted) != 0)
                {
                    DoImpact(null);
                    return;
                }
            }
            else
            {
                // Against anything else, aim at a fresh random point on the target each tick and
                // ask the grid whether this missile's position collides, passing the owner along.
                var point = target.position + GetRandomImpactPosition(target);
                lastDestiny = point;
                SetDestiny(point);
                collided = battlefield.grid.CheckPointCollisionAgainstObjects(owner, position);
            }
            if (collided != null)
            {
                // Before the impact is processed, velocity is reset to full speed along the
                // current heading.
                velocity = rotation.Direction() * maxVelocity;
                DoImpact(collided);
            }
        }

        /// <summary>
        /// Only the first match counts, checked in the order wide-area jammer, multiwave jammer,
        /// plain ECM jammer, then the faction's fleet bonus; cloaking is added on top while the
        /// target is Obscured. With ECCM each term is scaled by jamResistFactor and truncated, so
        /// avoidance 25 with factor 0.5 gives 12. A target that is not a ship gives 0.
        /// </summary>
        public int GetProjectileAvoidance(bool isECCM) {
            var projectileAvoidanceMod = 0;
            var modMissileAvoidance = isECCM ? SerializedData<ShipModuleModType>.Get("modifier_eccm").jamResistFactor : 1f;
            var projectileTarget = GetTarget () as TacticalShip;

            if (projectileTarget != null) {
                var targetShip = projectileTarget.blueprint;
                if (projectileTarget.hasWideAreaJammer) {
                    projectileAvoidanceMod += (int)(targetShip.GetSpecialModule("shipmodule_wide_area_jammer").missileAvoidance * modMissileAvoidance);
                } else if (projectileTarget.hasMultiWaveECMJammer) {
                    projectileAvoidanceMod += (int)(targetShip.GetSpecialModule("shipmodule_multiwave_ecm_jammer").missileAvoidance * modMissileAvoidance);
                } else if (projectileTarget.hasECMJammer) {
                    projectileAvoidanceMod += (int)(targetShip.GetSpecialModule("shipmodule_ecm_jammer").missileAvoidance * modMissileAvoidance);
                } else if (projectileTarget.ownerForce.faction.fleetMissileAvoidance > 0)
                {
                    projectileAvoidanceMod += (int)(projectileTarget.ownerForce.faction.fleetMissileAvoidance * modMissileAvoidance);
                }

                if (projectileTarget.HasState(TacticalObject.State.Obscured)) {
                    projectileAvoidanceMod += (int)(targetShip.GetSpecialModule("shipmodule_cloaking_device").missileAvoidance * modMissileAvoidance);
                }
            }
             
            return projectileAvoidanceMod;
        }

        /// <summary>
        /// Avoidance is read from the current target, so a retarget changes the hit chance.
        /// </summary>
        public override int GetAccuracy()
        {
            var hitChance = 100;

            hitChance = GetAccuracyChance((int)WeaponType.missileAttack, GetProjectileAvoidance(weapon.IsECCM()), MISSILE_HIT_CALCULUS_CONSTANT);

            return hitChance;
        }

        public override TacticalObject GetTarget()
        {
            return target;
        }

        public override TacticalObject GetOriginalTarget()
        {
            return originalTarget;
        }

        /// <summary>
        /// Despite the name, this picks at random among up to five of the nearest enemy ships. It
        /// does so only for a ship-owned missile that has not split, whose owner's base ship has
        /// the dauntless guidance module and that still chases its original target, so a missile
        /// retargets at most once. In every other case it returns null.
        /// </summary>
        private TacticalShip GetClosestEnemy()
        {
            if (!(owner is TacticalShip))
            {
                return null;
            }

            if (owner.HasState(TacticalObject.State.IgnoreProcess))
            {
                return null;

            }

            TacticalShip myShip = owner as TacticalShip;
            TacticalShip result = null;

            if (myShip.baseShip != null && !mirvFragmented && myShip.baseShip.HasSpecialModule("shipmodule_dauntless_guidance_system"))
            {
                if (target != originalTarget)
                {
                    return null;
                }

                float distanceOwner = (position - myShip.position).Length();
                // The search radius is the weapon range times the blueprint range bonus, minus the
                // distance already flown from the owner, floored at 0; 1 - side selects the
                // opposing side.
                var listTarget = this.battlefield.grid.GetShipsOnRadio(position, 1 - (int)owner.BattlefieldSide, Math.Max((weapon.Range * myShip.bpRangeBonus) - distanceOwner, 0f));


                listTarget = listTarget.OrderBy(s => (s.position - position).LengthSq()).ToList();

                // The loop draws maxRange random picks and keeps the last one; with no candidates
                // maxRange is 0 and the result stays null.
                var maxRange = Math.Min(listTarget.Count, 5);
                int i = maxRange;
                while (--i >= 0)
                {
                    var option = listTarget [battlefield.GetRandomNumber (maxRange)] as TacticalShip;
                    if (result == null)
                    {
                        result = option;
                    }
                    else
                    {
                        result = option;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only a missile in the Traveling state can be attacked.
        /// </summary>
        public override bool CanBeAttacked()
        {
            return this.State == ProjectileState.Traveling;
        }
    }
}
