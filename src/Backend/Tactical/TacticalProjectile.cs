/*
 * Provides the base projectile and a fighter-bay squadron. A projectile rolls its damage and fire
 * point at construction and takes speed, hp and size from its weapon type. It rolls hit or miss
 * and range-decayed damage in InitializeTargetSetup. The sealed Process runs a flag-based state
 * machine (None, WarmingUp, Traveling, Impacted, Destroyed), ends flight by distance or time
 * limits, and calls the subclass Update only while traveling. DoImpact applies damage and lowers
 * the target's pending-damage estimate, and TakeDamage lets projectiles be shot down themselves.
 * TacticalFighterBay counts launched fighters and clears the owner captain's on-the-way flags once
 * the bay is empty.
 */
using System;
using System.Collections.Generic;
using Backend.Fleets;
using GameCore.Utils;
using Backend.Tactical;

namespace Backend.Tactical
{
    [GameData]
    public abstract class TacticalProjectile : TacticalObject
    {
        /// <summary>
        /// Composite values share bits: Impacting contains Traveling, and Destroyed contains
        /// Impacted. A test like (state &amp; Traveling) therefore matches Impacting, and (state
        /// &amp; Destroyed) also matches plain Impacted. None is bit 1, not 0, so it can be tested
        /// with &amp;.
        /// </summary>
        [Flags]
        public enum ProjectileState
        {
            None       = 1,
            WarmingUp  = 2,
            Traveling  = 4,
            Impacting  = 8 | Traveling,
            Impacted   = 16,
            Destroyed  = 32 | Impacted,
        }
        
        public TacticalObject owner;
        public WeaponSlot weapon;
        public float warmupTime;
        public float hp;
        public float traveledDistance;
        public float timeSinceFired;
        /// <summary>
        /// Counted down by deltaTime in Process once the Destroyed mask matches, and OnDestroyed is
        /// called when it reaches zero.
        /// </summary>
        public float postImpactDestroyTime = 3;

        public bool isSplashCluster;
        
        /// <summary>
        /// Process reads this field directly but writes through State, so OnStateChanged runs on
        /// every transition.
        /// </summary>
        [NonSerialized]
        volatile ProjectileState state = ProjectileState.None;
        
        //this is the predicted damage of the projectile, taking into account possible misses in order to asjust AI threat analysis
        public float incomingPotentialDamage;

        [NonSerialized]
        private DamageResult impactDamageResult;
        
        [NonSerialized]
        protected Vec3 lastPos;
        
        [NonSerialized]
        protected Vec3 spawnPos;

        [NonSerialized]
        protected Vec3? rndImpactOffset = null;
        
        /// <summary>
        /// -1 means no fire point has been chosen yet; GetRawFirePosition picks one and keeps it.
        /// </summary>
        [NonSerialized]
        private int fireSlotIdx = -1;

        /// <summary>
        /// Rolled in the constructor, then replaced in InitializeTargetSetup, which sets it to 0 on
        /// a miss.
        /// </summary>
        protected float precalculatedDamage;
        protected bool precalculatedIsMiss;

        public TacticalProjectile()
        {
            
        }
        
        /// <summary>
        /// The base constructor must run first because the damage roll uses the battlefield's
        /// random source. Calling GetFirePosition here fixes the fire slot; the returned position
        /// is discarded.
        /// </summary>
        public TacticalProjectile(WeaponSlot weaponSlot, TacticalObject owner) : base(owner.battlefield)
        {
            this.owner = owner;
            this.weapon = weaponSlot;
            precalculatedDamage = weaponSlot.GetDamage(battlefield.GetRandomFloat());
            GetFirePosition();
            SetPhysicalProperties();
        }
        
        public WeaponType WeaponType
        {
            get { return weapon.module.weaponType; }
        }

        //NOTE: the old code was a realtime calculation of the interpolated projectile damage. This goes further as this is now the precalculation, non dependant of deltatime
        public virtual float Damage => precalculatedDamage;

        /// <summary>
        /// Starts from the weapon's rolled damage. Ship owners add the high-energy-focus bonus for
        /// beams and cannons, multiply by the blueprint bonus, and apply range decay. Other owners
        /// get the raw damage.
        /// </summary>
        public float GetEstimatedDamage(float travelDistance, float predictedDamageRnd)
        {
            float dmg = weapon.GetDamage(predictedDamageRnd);
            if(owner is TacticalShip)
            {
                //beam and cannon focus
                if (weapon.module.subType == "shipmodulesubtype_beam" || weapon.module.subType == "shipmodulesubtype_cannon")
                {
                    if (((TacticalShip) owner).hasHightEnergyFocus) //wont be able to be nerfed by disruptors and such, as per design choice
                    {
                        dmg+=(dmg*SerializedData<ShipModule>.Get("shipmodule_highenergy_focus").bonusEnergyDamage);
                    }
                }
                //blueprint bonus, ex: Blitzers
                dmg *= ((TacticalShip) owner).bpDamageBonus;

                if (WeaponType.rangeDissipation)
                {
                    // For example, travelling 500 against range 1000 with a range bonus of 1 gives
                    // 0.5. With a decay factor of 1 and a rate of 2, the decay is 1 - 0.25 = 0.75,
                    // so 100 damage becomes 75.
                    float dist = travelDistance / (weapon.Range * ((TacticalShip) owner).bpRangeBonus);
                    float dmgDecay = 1f - (float) Math.Pow(dist * WeaponType.rangeDecayFactor, WeaponType.decayRate); 
                    if (dmgDecay < 0)
                        dmgDecay = 0;
                    else if (dmgDecay > 1)
                        dmgDecay = 1f;
                    dmg *= dmgDecay;
                }
            }

            return dmg;
        }
        
       //big hack here, we store it here to avoid redoing calculations create different behaviours
        public bool IsMiss()
        {

            // False until InitializeTargetSetup has rolled it.
            return precalculatedIsMiss;
        }
        
        public override bool isPDBlockeable
        {
            get { return WeaponType.isPDBlockeable; }
        }

        public override TaskForce.BattlefieldSide BattlefieldSide
        {
            get { return owner.BattlefieldSide; }
        }

        public DamageResult ImpactDamageResult
        {
            get { return impactDamageResult; }
            set { impactDamageResult = value; }
        }

        public ProjectileState State
        {
            get { return state; }
            // OnStateChanged is called even when the new value equals the old one.
            set {
                state = value;
                OnStateChanged(value);
            }
        }
        
        public float Radius
        {
            // The getter reads longValue only, while the setter writes both dimensions.
            get { return longValue; }
            set { longValue = value; wideValue = value; }
        }

        public virtual void InitializeTargetSetup(TacticalObject target)
        {
            // Accuracy comes as a whole percent. For example, 80 gives a 0.8 chance; halved for a
            // missile against a ship with the nebula effect it gives 0.4, and a roll of 0.5 then
            // misses.
            float accuracyChance = GetAccuracy() / 100f;
            // Special rule for nebulaes!
            if (this is TacticalMissile && target is TacticalShip && ((TacticalShip) target).HasStatusEffect(SerializedData<WeaponType>.Get("weapontype_nebulae")))
            {
                accuracyChance /= 2; //divide by half the missile accuracy, we had the accuracy bonus on display of UI and the ability
            }
            precalculatedIsMiss = battlefield.GetRandomFloat() > accuracyChance;
            if (IsMiss())
            {
                precalculatedDamage = 0f; //well, that would make sense, right?
            }
            else
            {
                // Distance is measured from the cached fire point to the target's position at
                // setup time, not to where the projectile eventually hits.
                precalculatedDamage = GetEstimatedDamage((target.position - GetFirePosition()).Length(), battlefield.GetRandomFloat());
            }
        }

        public virtual void SetPhysicalProperties()
        {
            Radius = WeaponType.radius;
            acceleration = WeaponType.acceleration;
            maxVelocity = WeaponType.maxVelocity;
            // Varies the top speed by up to plus or minus maxVelocityVariance. For example, 100
            // with variance 0.1 and a roll of 0.75 gives 100 + 100 × 0.05 = 105.
            maxVelocity += WeaponType.maxVelocity * ((battlefield.GetRandomFloat() * 2 - 1) * WeaponType.maxVelocityVariance);
            maxAngularVelocity = WeaponType.maxAngularVelocity;
            angularAcceleration = WeaponType.angularAcceleration;
            hp = WeaponType.weaponHp;
            if (owner is TacticalShip && ((TacticalShip)owner).blueprint.armor != null)
            {
                // Projectile hp is scaled by the firing ship's armour multiplier when its
                // blueprint has armour.
                hp *= ((TacticalShip)owner).blueprint.armor.missileArmorMultiplier;
            }
            desaccelerateOnReach = false;
        }   
        
        public virtual void ApplyDamage(TacticalObject target)
        {
            // Stores the result on this projectile so it can be read after impact.
            impactDamageResult = target.TakeDamage(this);
        }

        /// <summary>
        /// Handles this projectile being shot. Hits on an already destroyed projectile and misses
        /// return early without being pushed to combatResult. Otherwise hp drops by the attacker's
        /// precalculated damage, and reaching 0 triggers DoImpact(null), which also removes this
        /// projectile's pending damage from its original target's estimate.
        /// </summary>
        public override DamageResult TakeDamage(TacticalProjectile projectile)
        {
            DamageResult damageResult = new DamageResult();
            damageResult.weaponSlot = projectile.weapon;
            damageResult.attacker = projectile.owner; 
            damageResult.target = this;
            damageResult.tacticalTarget = this;
            
            // need to make the amoeba death attribution to be the root, not the child, could break export/import somehow, so we do this
            if (projectile.owner is TacticalAmoeba && !(projectile.owner as TacticalAmoeba).isRoot)
            {
                // Damage is credited to the root amoeba rather than the child that fired.
                damageResult.attacker = (projectile.owner as TacticalAmoeba).root;
            }
            if(State == ProjectileState.Destroyed)
            {
                return damageResult;
            }
            
            if (projectile.IsMiss())
            {
                damageResult.missed = true;
                return damageResult;
            }

            var incomingDamage = projectile.Damage;
            damageResult.incomingDamage = incomingDamage;
            hp -= incomingDamage;
            damageResult.targetDestroyed = hp <= 0;
            if (damageResult.targetDestroyed)
            {
                // DoImpact sets the state to Impacted, so Destroyed is set after it.
                DoImpact(null);
                State = ProjectileState.Destroyed;
            }
            
            battlefield.combatResult.Push(damageResult);

            return damageResult;
        }

        public abstract void Update(float deltaTime);

        /// <summary>
        /// Sealed so subclasses customise only Update. Leaving None goes either to warmup or
        /// straight to traveling in the same tick, and once warmup ends, the traveling block below
        /// runs in that same tick.
        /// </summary>
        public sealed override void Process(float deltaTime)
        {
            base.Process(deltaTime);
            
            if ((state & ProjectileState.None) != 0)
            {
                if (WeaponType.warmupTime > 0)
                {
                    State = ProjectileState.WarmingUp;
                    warmupTime = WeaponType.warmupTime;
                }
                else
                {
                    PreTravelingSetup();
                    State = ProjectileState.Traveling;
                }
            }
            
            if (state == ProjectileState.WarmingUp)
            {
                warmupTime -= deltaTime;
                if (warmupTime <= 0)
                {
                    PreTravelingSetup();
                    State = ProjectileState.Traveling;
                }
            }

            if ((state & ProjectileState.Traveling) != 0)
            {
                timeSinceFired += deltaTime;
            }            
            
            if (WeaponType.distanceToLive > 0)
            {
                // Accumulates the path length since the last tick, unlike GetDistanceTraveled,
                // which is the straight line from the spawn point.
                traveledDistance += (position - lastPos).Length();
                lastPos = position;
                if (traveledDistance > WeaponType.distanceToLive && (state & ProjectileState.Impacted) == 0)
                {
                    DoImpact(null);
                }
            }

            // timeSinceFired only grows while the Traveling bit is set, so warmup does not count
            // toward timeToLive.
            if (WeaponType.timeToLive > 0 && timeSinceFired > WeaponType.timeToLive && (state & ProjectileState.Impacted) == 0)
            {
                DoImpact(null);
            }

            // Destroyed includes the Impacted bit, so this countdown starts after any impact, not
            // only after being shot down.
            if ((state & ProjectileState.Destroyed) != 0)
            {
                postImpactDestroyTime -= deltaTime;
                if (postImpactDestroyTime <= 0)
                {
                    OnDestroyed();
                }
            }

            // Update runs only while the Traveling bit is set (Traveling or Impacting), so
            // movement stops after impact.
            if ((state & ProjectileState.Traveling) != 0)
            {
                Update(deltaTime);
            }
        }

        //for non-weapon projectiles (ship boarding torpedoes)
        public virtual bool IsArmed()
        {
            // True once flight time reaches the weapon type's armTime.
            return timeSinceFired >= WeaponType.armTime;
        }
        
        /// <summary>
        /// Applies damage only when an object is hit; a null object just ends the flight.
        /// </summary>
        public virtual void DoImpact(TacticalObject obj)
        {
            if (obj != null)
                ApplyDamage(obj);
            
            State = ProjectileState.Impacted;

            if (WeaponType.className != "TacticalTorpedo") //torpedoes never decrease threat assestment range, hence they are equal
            {
                var t = GetOriginalTarget() as TacticalShip;
                if (t != null)
                    t.incomingPotentialDamage -= Math.Max(precalculatedDamage - t.blueprint.GetShieldDamageReduction(), 1);
            }

            if (obj is TacticalMissile)
            {
                (obj as TacticalProjectile).incomingPotentialDamage -= precalculatedDamage;
            }
        }

        public virtual void OnStateChanged(ProjectileState state)
        {
            // The same Destroyed mask matches plain Impacted, so physics is switched off on impact
            // as well.
            if ((state & ProjectileState.Destroyed) != 0)
            {
                physicsType = PhysicsType.None;
            }
        }

        protected virtual void PreTravelingSetup()
        {
            // Re-reads the fire point at launch because the owner may have moved during warmup.
            // Resetting lastPos here keeps the first distance step from counting that movement.
            position = GetFirePosition();
            spawnPos = position;
            lastPos = position;
        }
        
        public virtual TacticalObject GetTarget()
        {
            // Subclasses override these. With a null original target, DoImpact skips the threat
            // adjustment.
            return null;
        }
        
        public virtual TacticalObject GetOriginalTarget()
        {
            return null;
        }

        public virtual float GetDistanceTraveled()
        {
            return (position - spawnPos).Length();
        }

        public virtual int GetAccuracy()
        {
            TacticalShip.WeaponState weaponState;
            if (owner is TacticalShip && ((TacticalShip)owner).weaponSlotToState.TryGetValue(weapon, out weaponState))
            {
                // Truncated to a whole percent, so 0.755 becomes 75. The ship's live weapon-state
                // accuracy takes priority over the weapon type's base value.
                return (int) (weaponState.Accuracy * 100);
            }
            return (int) (weapon.WeaponType.weaponAccuracy * 100);
        }

        //size should not really matter , anyways this is the conventional battle formula
        public int GetAccuracyChance(int attackChance, int defenceChance, int spread )
        {
            // Logistic in base 2: 100 / (1 + 2^(-(attack - defence) / spread)). For example,
            // attack 60, defence 40 and spread 20 give 100 / 1.5 = 66, and equal values give 50.
            float normalizedAttChance = (float)-(attackChance - defenceChance) / spread;
            float finalAc = 100 / ((1 + ((float) Math.Pow(2, normalizedAttChance))));
            return (int) finalAc;
        }
        
        
        public Vec3 GetRawFirePosition()
        {
            // Returns a local offset from one of the ship's side fire points, picked at random
            // once and then reused. Non-ship owners, or ships without fire points, fire from the
            // origin.
            if (owner is TacticalShip && ((TacticalShip)owner).weaponSidesFirePoints.Count > 0)
            {
                fireSlotIdx = fireSlotIdx == -1 ? owner.battlefield.GetRandomNumber(0, ((TacticalShip)owner).weaponSidesFirePoints.Count - 1): fireSlotIdx;
                Vec3 firePos = ((TacticalShip)owner).weaponSidesFirePoints[fireSlotIdx];
                
                return firePos;
            }
            return Vec3.zero;
        }

        
        public Vec3 GetFirePosition()
        {
            Vec3 pos = owner.position;

            // The local offset is rotated by the owner's current rotation before being added to
            // its position.
            pos += GetRawFirePosition() * owner.rotation;

            return pos;
        }

        public virtual Vec3 GetRandomImpactPosition(TacticalObject target)
        {
            if (rndImpactOffset == null)
            {
                // The offset spans up to ±30% of the target's length, ±10% of its width and ±5% of
                // its width in height. It is fixed once, but rotated by the target's current
                // rotation on every call so it moves with the target.
                float lenghtOffset = (owner.battlefield.GetRandomFloat() - 0.5f) * (target.longValue * 0.6f);
                float wideOffset = (owner.battlefield.GetRandomFloat() - 0.5f) * (target.wideValue * 0.2f);
                float heightOffset = (owner.battlefield.GetRandomFloat() - 0.5f) * (target.wideValue * 0.1f);

                rndImpactOffset = Vec3.forward * lenghtOffset;
                rndImpactOffset = rndImpactOffset + Vec3.left * wideOffset;
                rndImpactOffset = rndImpactOffset + Vec3.up * heightOffset;
            }

            return rndImpactOffset.Value * target.rotation;
        }
        
        public virtual Vec3 GetSmallRandomImpactPosition(TacticalObject target)
        {
            if (rndImpactOffset == null)
            {
                // A tighter spread: up to ±3.5% of length and width and ±1.5% of width in height.
                float lenghtOffset = (owner.battlefield.GetRandomFloat() - 0.5f) * (target.longValue * (0.7f / 10));
                float wideOffset = (owner.battlefield.GetRandomFloat() - 0.5f) * (target.wideValue * (0.7f / 10));
                float heightOffset = (owner.battlefield.GetRandomFloat() - 0.5f) * (target.wideValue * (0.3f / 10));

                rndImpactOffset = Vec3.forward * lenghtOffset;
                rndImpactOffset = rndImpactOffset + Vec3.left * wideOffset;
                rndImpactOffset = rndImpactOffset + Vec3.up * heightOffset;
            }

            return rndImpactOffset.Value * target.rotation;
        }

        public override bool IsOverKilled()
        {
            // True when damage already heading at this projectile is enough to destroy it.
            return incomingPotentialDamage >= hp;
        }
        
        public override string DebugShortName()
        {
            return weapon.module.GetName();
        }
    }

    /*
     * Keeps track of fighters that have currently been fired, if all have been killed off this object is no longer need and can be
     * removed from the taskforce to cease calling its update methods
     */
    [GameData]
    public class TacticalFighterBay : TacticalSquadron
    {
        /// <summary>
        /// Incremented for each added fighter and not decremented by RemoveShip in this class.
        /// </summary>
        public int launchedFighterCount;

        //bomber squads have higher priority on their launch
        public bool isBomberSquadron;
        public bool isHeavyFighterSquadron;

        /// <summary>
        /// Index into the owning captain's fightersOnTheWay flags.
        /// </summary>
        public int weaponIdx;

        public TacticalFighterBay()
        {
        }

        public TacticalFighterBay(TaskForce taskforce) : base(taskforce)
        {
            launchedFighterCount = 0;
        }

        public override void AddShip(TacticalShip fighter, bool reOrder = true)
        {
            base.AddShip(fighter, reOrder);
            launchedFighterCount++;
        }
        public override void AddShip(List<TacticalShip> fighterList, bool reOrder = true)
        {
            // Goes through the single-ship overload so the counter rises once per fighter.
            for (int i = 0; i < fighterList.Count; i++)
            {
                AddShip(fighterList[i], reOrder);
            }
        }

        public override void RemoveShip(TacticalShip fighter, bool reOrder = true, bool pushDestroyMsg = false)
        {
            base.RemoveShip(fighter, reOrder);
            // When the last fighter leaves, the owning ship's captain is told none are on the way,
            // using the repair-drone flag or the weaponIdx slot. This requires the removed ship to
            // be a TacticalFighter.
            if (ships.Count == 0)
            {
                if (fighter.blueprint.template.key == ShipBlueprintTemplate.REPAIR_DRONE) //repair drone is added with ship add call
                    ((TacticalFighter)fighter).OwnerShip.captain.repairDronesOnTheWay = false;
                else
                    ((TacticalFighter)fighter).OwnerShip.captain.fightersOnTheWay[weaponIdx] = false;
            }
        }

        public override void Process(float deltaTime)
        {
            base.Process(deltaTime);
        }

        /// <summary>
        /// Empty override: the bay does no objective validation of its own.
        /// </summary>
        public override void ValidateObjectives()
        {
        }

        /**
         * this should be for landing or attacking pirates
         */
        public override List<TacticalSquadron> Cap(bool pushMessage = true, bool reOrder = true)
        {
            // Always returns an empty list, so no squadrons come out of this call.
            return new List<TacticalSquadron>();
        }
    }
}
