/*
 * Simulates one combat ship in a tactical battle. It turns a blueprint's weapon and special slots
 * into per-slot WeaponState objects and ticks them each frame from Process. TakeDamage resolves
 * incoming projectiles against the matrix shield, then the regular shield, then the hull. A
 * WeaponState turns a fire request into timed WeaponTrigger entries; its Update later releases
 * each due trigger as a projectile, or as a reflection call to a public ship method named by the
 * weapon type, such as FighterBay, FTLJumpTo or Ramming. Process also drives the FTL, retreat,
 * ramming, status-effect and regeneration timers, runs the captain AI on a staggered turn and then
 * hands movement to the base object. Steering forces are rebuilt only every few turns per ship,
 * and the cached result is returned in between.
 */
using Backend.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Leaders;
using GameCore.Utils;
using UnityEngine;
using QiHe.Yaml.Grammar;

namespace Backend.Tactical
{
    /// <summary>
    /// Besides the per-frame Process, the ship takes setup messages through RunAction, the
    /// IActionHandler entry point. Those messages overwrite the fire points and collision bounds
    /// that AssignBaseBlueprint read from the hull model config.
    /// </summary>
    [Serializable]
    [GameData]
    public class TacticalShip : TacticalObject, IActionHandler
    {
        /// <summary>
        /// Length of the attackersHistory ring buffer. UpdateAttackerHistory wraps its write index
        /// back to 0 after this many entries, so only the last five recorded attackers are kept.
        /// </summary>
        public const int ATTACKER_HISTORY_SIZE = 5;

        public const int PROJECTILE_BASE_ATTACK = 50;
        public const int BEAM_HIT_CALCULUS_CONSTANT = 32;
        public const int MISSILE_HIT_CALCULUS_CONSTANT = 16;

        /// <summary>
        /// One bit per hull side, so a weapon slot's facing can cover several arcs. Sides is
        /// Left|Right (2+4) and Any is all four bits (1+2+4+8). IsWeaponInRange tests bits 1, 2, 4
        /// and 8 in turn and uses the bit position 0–3 to index WeaponSlot's arc tables.
        /// </summary>
        [Flags]
        public enum Side
        {
            Front = 1,
            Left = 2,
            Right = 4,
            Sides = 6,
            Rear = 8,
            Any = 15
        }

        /// <summary>
        /// Runtime state of one weapon or special slot on one ship: ammo, cooldown, pending shots,
        /// toggle state and the beam-collision cache. The owning ship must call Update every frame;
        /// without it cooldowns never fall and queued triggers never fire.
        /// </summary>
        [GameData]
        public class WeaponState
        {
            /// <summary>
            /// A single scheduled shot. FireAtTarget queues these, and Update releases them once
            /// the weapon's triggerManTimer reaches timeStamp.
            /// </summary>
            [GameData]
            public class WeaponTrigger
            {
                /// <summary>
                /// Holds either a TacticalObject or a boxed Vec3, because FireAt(Vec3) passes a
                /// position through the same object parameter. The handlers reached through
                /// reflection must cast it back themselves, as FTLJumpTo and Ramming do.
                /// </summary>
                [NonSerialized] public object target;

                /// <summary>
                /// Absolute time on the owning WeaponState's triggerManTimer clock, not a delay
                /// relative to the moment of queuing.
                /// </summary>
                public float timeStamp;

                public WeaponTrigger()
                {
                }

                public WeaponTrigger(object target, float timeStamp)
                {
                    this.target = target;
                    this.timeStamp = timeStamp;
                }

                /// <summary>
                /// A trigger aimed at a position is always valid. A trigger aimed at an object
                /// needs the object to exist and, if it is a TacticalObject, to still report
                /// CanBeAttacked. Update drops invalid triggers without firing them.
                /// </summary>
                public bool IsValid()
                {
                    return this.target != null &&
                           (!(this.target is TacticalObject) || (this.target as TacticalObject).CanBeAttacked());
                }
            }

            /// <summary>
            /// Together these shape how FireAtTarget spreads a salvo in time. Shots are split into
            /// steps sized against 80% of the cooldown, consecutive steps are offset by 0.1 s, and
            /// every cooldown is lengthened by a random amount of up to 10%.
            /// </summary>
            public const float TRIGGER_MAN_SPLIT_THREDSHOLD = 0.8f;
            public const float TRIGGER_MAN_GAP = 0.1f;
            public const float COOLDOWN_TIME_RANDOM = 0.1f;
            /// <summary>
            /// The beam-collision cache is cleared once every four internal turns. Each weapon's
            /// random optTurn offset staggers which turn that happens on.
            /// </summary>
            private const int OPT_BEAM_TURNS = 4;

            public WeaponSlot weaponSlot;
            /// <summary>
            /// Starts at the weapon type's ammo and is decremented once per queued bomb.
            /// ReadyToFire refuses non-point-defense fire at zero.
            /// </summary>
            public int ammo;

            /// <summary>
            /// Seconds left until the weapon is ready; zero or below means ready. Update lowers it
            /// by deltaTime times the ship's rate-of-fire modifier, so a faster formation recovers
            /// faster.
            /// </summary>
            public float cooldown;
            /// <summary>
            /// While true, the cooldown does not count down. FighterBay sets it when fighters
            /// launch, and Update clears it once the captain reports that this slot's fighters are
            /// no longer on the way.
            /// </summary>
            public bool cooldownFreezed;
            /// <summary>
            /// Set by ResetCooldown and cleared by Update the first time a manual special becomes
            /// ready again. This limits the ready-to-fire notification to once per cooldown.
            /// </summary>
            public bool onCooldown = false;

            /// <summary>
            /// When false, the captain's automatic weapon picks skip this slot;
            /// GetReadyWeaponAtRange and CanFireAnyWeapon both check it. AssignBaseBlueprint turns
            /// it off for bombard-capable weapons.
            /// </summary>
            public bool autoCast = true;

            /// <summary>
            /// Caches the answer of the optional CanUse&lt;onUseFunc&gt; ship method. Once set,
            /// CanUse returns the stored value without calling the method again.
            /// </summary>
            public bool? canUse;

            public TacticalShip ship;

            [NonSerialized] public object lastTarget;

            /// <summary>
            /// Counts back-to-back shots released at the same target object. It resets to 0
            /// whenever the target changes, so the first shot on a new target leaves it at 0.
            /// </summary>
            public int consecutiveAttacksOnTarget = 0;

            /// <summary>
            /// FIFO queue of scheduled shots. Update only inspects the front entry, so a trigger
            /// that is not yet due holds back every trigger behind it.
            /// </summary>
            public List<WeaponTrigger> triggers = new List<WeaponTrigger>();

            /// <summary>
            /// Grows by deltaTime on every Update and is never reset. Trigger timestamps add their
            /// offsets to its value at queuing time.
            /// </summary>
            public float triggerManTimer;

            //Point Defense vars
            public int dronesDestroyed;

            /// <summary>
            /// Cached from the slot at construction. IsPointDefense also returns true for modules
            /// flagged isSpecialPointDefense, but the timestamp compression in FireAtTarget reads
            /// only this field.
            /// </summary>
            private bool isPointDefense;

            //Beam vars
            private int defensiveWeaponsFired = 0;

            /// <summary>
            /// First object hit by this weapon's beam segment, kept so that repeated queries skip
            /// the grid collision test. FireAtTarget clears it on every shot, and Update clears it
            /// periodically or when the cached object is destroyed.
            /// </summary>
            private TacticalObject cacheBeamTarget;
            private Vec3 cacheBeamHitPos;
            private int optTurn;
            /// <summary>
            /// Ship this weapon should prefer. Update clears it when the ship becomes untargetable.
            /// </summary>
            public TacticalShip focusTarget;

            /// <summary>
            /// Lets a manual weapon (autoCast false) still count as able to fire in
            /// CanFireAnyWeapon.
            /// </summary>
            public bool fireOnce;

            /// <summary>
            /// Position in one numbering shared by the ship's weapons and its specials, assigned in
            /// AssignBaseBlueprint. It indexes captain.fightersOnTheWay and is copied to launched
            /// fighter squadrons, so it must stay unique per ship.
            /// </summary>
            public int weaponIdx;

            public WeaponState()
            {
            }

            /// <summary>
            /// Ammo is read from the weapon type through the slot's module, so the slot must
            /// already have a module. optTurn is drawn from the battlefield's random source, which
            /// spreads cache flushes across turns.
            /// </summary>
            public WeaponState(TacticalShip ship, WeaponSlot weaponSlot)
            {
                this.ship = ship;
                this.weaponSlot = weaponSlot;
                this.ammo = WeaponType.ammo;
                this.isPointDefense = weaponSlot.IsPointDefense();
                optTurn = ship.battlefield.GetRandomNumber(OPT_BEAM_TURNS);
            }

            /// <summary>
            /// Nominal spacing in seconds between consecutive shots of a salvo. FireAtTarget scales
            /// it by the slot's trigger-man factor.
            /// </summary>
            public static float TRIGGER_MAN_TIME = 0.35f;

            /// <summary>
            /// UI preview of autoCast once the squadron's unprocessed special-module toggle orders
            /// for this module key take effect. Each pending order flips the value, so two pending
            /// toggles cancel out and the preview equals the current state.
            /// </summary>
            public bool SpecialAutoCastFrontend
            {
                get
                {
                    bool modif = this.autoCast;
                    List<TacticalOrderToggleModule> orders = this.ship.ownerSquadron.GetUnprocessedOrders<TacticalOrderToggleModule>(this.ship);
                    orders = (from o in orders where o.isSpecial && o.key == Module.key select o).ToList();
                    foreach (TacticalOrderToggleModule o in orders)
                    {
                        modif = !modif;
                    }

                    return modif;
                }
            }

            /// <summary>
            /// UI preview of the weapon's enabled state. It starts from autoCast and flips once for
            /// each pending weapon toggle and each pending non-special module toggle that points at
            /// this WeaponState.
            /// </summary>
            public bool WeaponEnabledFrontend
            {
                get
                {
                    bool modif = this.autoCast;
                    List<TacticalOrderToggleWeapon> orders = this.ship.ownerSquadron.GetUnprocessedOrders<TacticalOrderToggleWeapon>(this.ship);
                    orders = (from o in orders where this.ship.weapons[o.weaponStateID] == this select o).ToList();
                    foreach (TacticalOrderToggleWeapon o in orders)
                    {
                        modif = !modif;
                    }

                    List<TacticalOrderToggleModule> orders2 = this.ship.ownerSquadron.GetUnprocessedOrders<TacticalOrderToggleModule>(this.ship);
                    // Non-special module toggles store the weapon index as text in key, so the key
                    // is parsed back to an int and used to index ship.weapons. A non-numeric key
                    // makes Int32.Parse throw.
                    orders2 = (from o in orders2
                               where !o.isSpecial && this.ship.weapons[Int32.Parse(o.key)] == this
                               select o).ToList();
                    foreach (TacticalOrderToggleModule o in orders2)
                    {
                        modif = !modif;
                    }

                    return modif;
                }
            }
            public ShipModule Module
            {
                get { return this.weaponSlot.module; }
            }

            public WeaponType WeaponType
            {
                get { return this.Module.weaponType; }
            }

            /// <summary>
            /// Per-shot damage including the blueprint damage bonus. For example, a slot minimum of
            /// 10 with bpDamageBonus 1.2 gives 12.
            /// </summary>
            public float DamageMin
            {
                get { return this.weaponSlot.DamageMin * this.ship.bpDamageBonus; }
            }

            public float DamageMax
            {
                get { return this.weaponSlot.DamageMax * this.ship.bpDamageBonus; }
            }

            /// <summary>
            /// Damage across all weapon steps without the blueprint bonus, for example 10 × 3 steps
            /// = 30. GetTacticalStats shows the Max variant in the damage tooltip.
            /// </summary>
            public float DamageMinTotal
            {
                get { return this.weaponSlot.DamageMin * this.WeaponType.weaponSteps; }
            }

            public float DamageMaxTotal
            {
                get { return this.weaponSlot.DamageMax * this.WeaponType.weaponSteps; }
            }

            public float GetDamage(float r = 0.5f)
            {
                return this.weaponSlot.GetDamage(r);
            }

            /// <summary>
            /// Point-defense slots skip the blueprint range bonus, and every slot adds half of the
            /// ship's longer dimension. For example, a slot range of 20 with bonus 1.5 and a ship 4
            /// long and 2 wide gives 20 × 1.5 + 2 = 32.
            /// </summary>
            public float Range
            {
                get
                {
                    float range = this.weaponSlot.Range;
                    if (!this.weaponSlot.IsPointDefense())
                    {
                        range = range * ship.bpRangeBonus;
                    }

                    return range + Math.Max(this.ship.longValue, this.ship.wideValue) * 0.5f;
                }
            }

            /// <summary>
            /// Also adds half the target's longer dimension, so large targets are reached from
            /// farther away. Continuing the Range example, a target 6 long gives 32 + 3 = 35.
            /// </summary>
            public float GetRangeToTarget(TacticalObject obj)
            {
                return this.Range + Math.Max(obj.longValue, obj.wideValue) * 0.5f;
            }

            public float Accuracy
            {
                get { return this.weaponSlot.Accuracy; }
            }

            /// <summary>
            /// Missile-subtype slots on ships with fast missile racks get a shorter cooldown. With
            /// a module reduction of 0.25, a base cooldown of 8 becomes 8 × 0.75 = 6.
            /// </summary>
            public float Cooldown
            {
                get
                {
                    if (this.Module.subType == "shipmodulesubtype_missile" && ship.hasFastMissileRacks)
                    {
                        return this.weaponSlot.Cooldown * (1 - ShipModule.Get("shipmodule_fast_missile_racks").missileCDreduction);
                    }
                    return this.weaponSlot.Cooldown;
                }
            }

            public float DPS
            {
                get { return this.weaponSlot.DPS; }
            }

            /// <summary>
            /// Returns the cached hit without re-testing when one exists, even if from and to
            /// differ from the cached query. Otherwise it asks the grid for the first object the
            /// segment crosses, excluding this ship, and stores that object and the hit point. A
            /// null result is not cached, so a miss is re-tested on the next call.
            /// </summary>
            public TacticalObject GetCachedBeamTargetTo(Vec3 from, Vec3 to, out Vec3 hitPoint)
            {
                if (this.cacheBeamTarget != null)
                {
                    hitPoint = this.cacheBeamHitPos;
                    return this.cacheBeamTarget;
                }

                this.cacheBeamTarget = this.ship.battlefield.grid.CheckSegmentCollision(this.ship, from, to,
                    out this.cacheBeamHitPos);
                hitPoint = cacheBeamHitPos;
                return this.cacheBeamTarget;
            }
            //Returns true if there is no restriction
            public bool CanUse()
            {
                if (canUse.HasValue)
                {
                    return canUse.Value;
                }

                if (WeaponType.onUseFunc == null)
                {
                    return true;
                }

                // Looks up a public instance method named CanUse followed by onUseFunc on the
                // ship's runtime type. For an onUseFunc of FTLJumpTo this resolves to
                // CanUseFTLJumpTo. A missing method counts as no restriction.
                var method = ship.GetType().GetMethod("CanUse" + WeaponType.onUseFunc,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (method == null)
                {
                    canUse = true;
                }
                else
                {
                    canUse = (bool)method.Invoke(ship, new object[]{});
                }
                return canUse.Value;
            }

            /// <summary>
            /// First a squared-distance check against GetRangeToTarget, which avoids a square root.
            /// Then, unless the slot faces Any, the target's yaw relative to the ship must fall
            /// inside the arc of at least one facing bit. Each arc is centred on angleStartForSide
            /// and spans spanForSide degrees; a start of 0 and a span of 90 accept yaws from -45 to
            /// 45.
            /// </summary>
            public bool IsWeaponInRange(TacticalObject target)
            {
                Vec3 rel = target.position - ship.position;
                float wantedRange = GetRangeToTarget(target);
                if (rel.LengthSq() > wantedRange * wantedRange)
                {
                    return false;
                }

                if (this.weaponSlot.facing == Side.Any)
                {
                    return true;
                }

                for (int i = 0; i < 4; i++)
                {
                    int side = 1 << i;
                    if ((this.weaponSlot.facing & (Side) side) != 0)
                    {
                        var deltaAngle = TacticalHelpers.DeltaAngleTo(ship, target);
                        float angle = deltaAngle.yaw * Mathf.Rad2Deg;
                        float angleStart = WeaponSlot.angleStartForSide[i] - WeaponSlot.spanForSide[i] / 2;
                        float angleEnd = angleStart + WeaponSlot.spanForSide[i];
                        if (angle >= angleStart && angle <= angleEnd)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Point defense may fire up to its slot count times per cooldown window, even while
            /// cooling down; the counter resets only once the cooldown has expired. All other
            /// weapons need ammo left and an expired cooldown.
            /// </summary>
            public bool ReadyToFire()
            {
                if (this.IsPointDefense())
                {
                    this.defensiveWeaponsFired = this.cooldown <= 0 ? 0 : this.defensiveWeaponsFired;
                    if (this.defensiveWeaponsFired < this.weaponSlot.count)
                    {
                        return true;
                    }
                }

                return this.ammo > 0 && this.cooldown <= 0;
            }

            public bool FireAt(TacticalObject targetObject)
            {
                return FireAtTarget(targetObject);
            }

            /// <summary>
            /// Positions are clamped into the battlefield first, so triggers never carry an
            /// out-of-bounds point. Object targets keep the range and arc check that position
            /// targets skip.
            /// </summary>
            public bool FireAt(Vec3 targetPos)
            {
                targetPos = this.ship.battlefield.ClampPos(targetPos);
                return FireAtTarget(targetPos);
            }

            /// <summary>
            /// Randomly lengthens the nominal cooldown by up to COOLDOWN_TIME_RANDOM. A random
            /// float of 0.5 turns a 6 s cooldown into 6 × 1.05 = 6.3 s.
            /// </summary>
            public void ResetCooldown()
            {
                this.cooldown = Cooldown * (1f + ship.battlefield.GetRandomFloat() * COOLDOWN_TIME_RANDOM);
                this.onCooldown = true;
            }

            /// <summary>
            /// Instead of spawning projectiles directly, this queues WeaponTrigger entries and
            /// restarts the cooldown; Update releases the triggers later. The cooldown is reset
            /// before the step count is derived, so that calculation sees the fresh randomized
            /// value.
            /// </summary>
            private bool FireAtTarget(object target)
            {
                if (!this.ReadyToFire())
                {
                    return false;
                }

                if (target is TacticalObject && !this.IsWeaponInRange(target as TacticalObject))
                {
                    return false;
                }

                // Clears the beam cache on each shot, so the first release of this salvo re-tests
                // collisions against current positions.
                this.cacheBeamTarget = null;
                this.ResetCooldown();
                int shotCount = Math.Min(this.ammo, this.weaponSlot.count);
                float totalTime = shotCount * TRIGGER_MAN_TIME;
                // Splits the salvo when its nominal duration would take up a large share of the
                // cooldown. Three shots take 3 × 0.35 = 1.05 s; with a 5 s cooldown the divisor is
                // 4, so ceil(1.05 / 4) gives 1 step.
                int steps = (int) Math.Ceiling(totalTime / (this.cooldown * TRIGGER_MAN_SPLIT_THREDSHOLD));
                float currentTime = 0f;
                for (int i = 0; i < shotCount;)
                {
                    for (int j = 0; j < steps; j++)
                    {
                        float localOverallFactor = TRIGGER_MAN_GAP * j;
                        // Each step queues one trigger per bomb in the volley, spaced by the
                        // weapon type's rate of fire times the ship's modifier. Steps are spaced
                        // by TRIGGER_MAN_GAP and shots by the accumulated currentTime.
                        for (int bomb = 0; bomb < this.weaponSlot.WeaponType.volleySize; bomb++)
                        {
                            // Once ammo reaches zero the remaining bombs are skipped, while the
                            // loops still advance, so the counter never goes negative.
                            if (this.ammo == 0)
                            {
                                continue;
                            }

                            float localBombFactor = this.WeaponType.rateOfFire * ship.GetRateOfFireModifier() * bomb;

                            float timeStamp =
                                currentTime +
                                this.triggerManTimer +
                                localBombFactor + localOverallFactor;
                            if (this.isPointDefense)
                            {
                                // Point-defense timestamps are compressed more strongly as the
                                // slot count grows. With 10 guns, log10(20) ≈ 1.301 and its cube ≈
                                // 2.20, so every offset shrinks to about 45%.
                                timeStamp /= (float) Math.Pow(Math.Log(this.weaponSlot.count + 10, 10), 3);
                            }

                            WeaponTrigger trigger = new WeaponTrigger(target, timeStamp);
                            this.triggers.Add(trigger);
                            this.ammo -= 1;
                        }

                        i++;

                        // Point defense queues only one step per call and counts it against
                        // defensiveWeaponsFired, so repeated calls within one cooldown window fire
                        // the remaining guns.
                        if (this.IsPointDefense())
                        {
                            this.defensiveWeaponsFired += 1;
                            return true;
                        }
                    }

                    // Advances the salvo clock by the nominal shot spacing scaled by the slot's
                    // trigger-man factor, placing the next group of shots after this one.
                    currentTime += TRIGGER_MAN_TIME * this.weaponSlot.GetTriggerManFactor();
                }

                return true;
            }

            /// <summary>
            /// Must run once per frame for every weapon state, including the ramming state;
            /// UpdateWeapons and UpdateSpecials handle this. It expires caches, counts down the
            /// cooldown, raises the special-ready notice and releases due triggers in queue order.
            /// </summary>
            public void Update(float deltaTime)
            {
                // Expires the beam cache every OPT_BEAM_TURNS internal turns at this weapon's own
                // offset, and sooner if the cached object has been destroyed.
                if ((ship.battlefield.internalTurn + optTurn) % OPT_BEAM_TURNS == 0 ||
                    (this.cacheBeamTarget != null && this.cacheBeamTarget.state == State.Destroyed))
                {
                    this.cacheBeamTarget = null;
                }

                if (this.cooldownFreezed == false)
                {
                    this.cooldown -= deltaTime * ship.GetRateOfFireModifier();
                }
                else
                {
                    // A frozen fighter-bay cooldown stays paused until the captain clears this
                    // slot's fightersOnTheWay flag; only then does it resume counting down.
                    if (ship.captain.fightersOnTheWay[weaponIdx] == false)
                    {
                        this.cooldownFreezed = false;
                    }
                }

                // For manual specials the notice is raised once per cooldown, and only when the
                // module is active rather than passive. Unless the module is flagged singularShip,
                // every ship in the squadron must also have its copy ready, so a squadron-wide
                // special is announced only when it can fire together.
                if (this.weaponSlot.isSpecial && this.autoCast == false && this.onCooldown == true &&
                    this.ReadyToFire())
                {
                    this.onCooldown = false;
                    bool allReady = true;
                    ShipModule module = weaponSlot.module;
                    if (module.singularShip == false)
                    {
                        allReady = ship.ownerSquadron.ships.All(
                            s => s.specialModules.Find(sp => sp.Module.key == weaponSlot.module.key).ReadyToFire());
                    }

                    if (allReady && module.isPassive == false)
                    {
                        this.ship.battlefield.PushMessage(
                            new MessageTacticalNotification("special_ready_to_fire", this.ship.blueprint.GetName(),
                                this.weaponSlot.module.GetName(), this.ship.ownerSquadron.ID));
                    }
                }


                // Drains due triggers from the front. A trigger is removed whether or not it was
                // still valid, and every valid trigger counts as firing for cloak purposes through
                // OnFired.
                this.triggerManTimer += deltaTime;
                while (this.triggers.Count > 0)
                {
                    WeaponTrigger trigger = this.triggers[0];
                    if (trigger.timeStamp > this.triggerManTimer)
                    {
                        break;
                    }

                    if (trigger.IsValid())
                    {
                        if (this.lastTarget == trigger.target)
                        {
                            this.consecutiveAttacksOnTarget += 1;
                        }
                        else
                        {
                            this.consecutiveAttacksOnTarget = 0;
                        }

                        this.lastTarget = trigger.target;


                        // Plain weapons spawn a projectile from this ship and slot. Special
                        // weapons call the ship's public method named by onUseFunc with this state
                        // and the trigger target, as in FighterBay(weapon, target).
                        if (this.WeaponType.onUseFunc == null)
                        {
                            TacticalHelpers.InstantiateTacticalProjectile(this.ship, this.weaponSlot,
                                trigger.target);
                        }
                        else
                        {
                            var method = ship.GetType().GetMethod(WeaponType.onUseFunc,
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                            if (method == null)
                            {
                                Debug.LogError("Special func not found " + WeaponType.onUseFunc);
                            }

                            method.Invoke(ship, new object[]{this, trigger.target});
                        }

                        this.ship.OnFired();
                    }

                    this.triggers.RemoveAt(0);
                }

                if (focusTarget != null && focusTarget.HasState(State.Untargeteable))
                {
                    focusTarget = null;
                }
            }

            public bool IsPointDefense()
            {
                return this.isPointDefense || this.weaponSlot.module.isSpecialPointDefense;
            }

            /// <summary>
            /// Builds localized tooltip lines, adding each one only when its text key exists.
            /// Fighter bays show a fighter quantity of slot count × 3, the cooldown and the range.
            /// Other weapons show total maximum damage, cooldown, range and the localized facing
            /// name.
            /// </summary>
            public List<string> GetTacticalStats()
            {
                List<string> stats = new List<string>();
                if (this.WeaponType.className == "TacticalFighter")
                {
                    string key = "TOOLTIP_STAT_LINKS_fighterQuantity";
                    if (Localization.Get().HasKey(key))
                        stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(key),
                            (weaponSlot.count * 3).ToString()));
                    key = "TOOLTIP_STAT_LINKS_cooldown";
                    if (Localization.Get().HasKey(key))
                        stats.Add(StringEnrichment.Get()
                            .ParseAlternative(Localization.Get().GetText(key), this.Cooldown.ToString()));
                    key = "TOOLTIP_STAT_LINKS_weaponRange";
                    if (Localization.Get().HasKey(key))
                        stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(key),
                            weaponSlot.Range.ToString()));
                }
                else
                {
                    string key = "TOOLTIP_STAT_LINKS_damage";
                    if (Localization.Get().HasKey(key))
                        stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(key),
                            this.DamageMaxTotal.ToString()));
                    key = "TOOLTIP_STAT_LINKS_cooldown";
                    if (Localization.Get().HasKey(key))
                        stats.Add(StringEnrichment.Get()
                            .ParseAlternative(Localization.Get().GetText(key), this.Cooldown.ToString()));
                    key = "TOOLTIP_STAT_LINKS_weaponRange";
                    if (Localization.Get().HasKey(key))
                        stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(key),
                            weaponSlot.Range.ToString()));
                    key = "TOOLTIP_STAT_LINKS_facing";
                    if (Localization.Get().HasKey(key))
                        stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(key),
                            Localization.Get().GetText("FE_TACTICAL_" + weaponSlot.facing.ToString())));
                }

                return stats;
            }
        }

        /// <summary>
        /// One active status effect on a ship: its weapon type, the battlefield time it was
        /// (re)applied and whether its key marks it as a bonus.
        /// </summary>
        public class StatusData
        {
            public WeaponType weaponType;
            public float timestamp;
            public bool isBonus;

            public StatusData(WeaponType weaponType, float timestamp, bool isBonus)
            {
                this.weaponType = weaponType;
                this.timestamp = timestamp;
                this.isBonus = isBonus;
            }

            /// <summary>
            /// Hashes by the weapon type key, so StatusData instances of the same effect hash
            /// alike. The ship's status dictionary itself is keyed by WeaponType, not by
            /// StatusData.
            /// </summary>
            public override int GetHashCode()
            {
                return this.weaponType.key.GetHashCode();
            }
        }

        /// <summary>
        /// Global tuning values shared by every ship. DeSerializeGlobalMapping can override
        /// ACCURACY_MODIFIER_BY_SPEED and ARMOR_PENETRATION_LOWER_CAP from data; the others stay at
        /// these defaults.
        /// </summary>
        public static float ACCURACY_MODIFIER_BY_SPEED = 2f;
        public static float RAMMING_DAMAGE_MULTIPLIER = 1f;
        public static float RAMMING_HEAVY_ARMOR_DAMAGE_REDUCTION = 0.25f;
        public static float RAMMING_STUN_TIMER = 4f;

        public static float WARMUP_RETREAT = 5f;

        /// <summary>
        /// Divisor for the follow-force term blended into HeadingForce; a larger value makes
        /// squadron members turn toward their slot more gently.
        /// </summary>
        public static float HEADING_SQFORCE_SMOOTHNESS = 500f;
        public static float LIMITS_FORCE = 5f;
        public static float LIMITS_BORDER_SIZE = 10;
        public static float SEEK_FORCE = 1f;
        public static float FOLLOW_FORCE = 0.1f;
        public static float FOLLOW_FORCE_CLAMP = 5f;
        public static float AVOID_INTERSQ_FORCE = 2f;
        public static float AVOID_SQ_RADIUS = 3f;
        public static float AVOID_SQ_FORCE = 0.5f;
        public static float AVOID_SQ_DISPLACE_FACTOR = 0.5f;
        public static float AVOID_FORCE = 1f;
        public static float AVOID_KILL_STEERING = 1f;
        public static float AVOID_OBSTACLE_KILL_Y = 0.3f;

        public static bool DISABLE_AVOIDANCE = false;

        /// <summary>
        /// Work-spreading periods in internal turns. Each ship draws its own offset within these
        /// periods at construction, so force updates, captain AI and nebula checks don't all land
        /// on the same turn.
        /// </summary>
        public static int OPT_FORCE_TURNS = 4;
        public static int OPT_CAPTAIN_TURNS = 10;
        public static int OPT_NEBULAE_TURNS = 20;

        /// <summary>
        /// Lowest armor multiplier GetDamageMultiplier can return, so armor can never cut a hit
        /// below 75% of its damage.
        /// </summary>
        public static float ARMOR_PENETRATION_LOWER_CAP = 0.75f;

        /// <summary>
        /// Per-ship AI, created in the constructor. Process runs it on this ship's captain turn.
        /// </summary>
        public TacticalCaptainAI captain;
        public TaskForce ownerForce;
        public TacticalSquadron ownerSquadron;

        public Ship baseShip;
        public ShipBlueprint baseBlueprint;

        /// <summary>
        /// Weapon slots from the blueprint, in blueprint order. weaponIdx values start at 0 here
        /// and continue into specialModules.
        /// </summary>
        public List<WeaponState> weapons = new List<WeaponState>();
        /// <summary>
        /// One state per distinct special module with a weapon type. Consecutive duplicates of the
        /// same module key collapse into a single state.
        /// </summary>
        public List<WeaponState> specialModules = new List<WeaponState>();

        /// <summary>
        /// Weapons and specials whose weapon type is toggleable, kept so toggle handling can find
        /// them without scanning both lists.
        /// </summary>
        public List<WeaponState> triggerableModules = new List<WeaponState>();
        /// <summary>
        /// Seconds before the shield may regenerate again. It is restarted from the shield's
        /// cooldown whenever a hit reaches the shield step in TakeDamage.
        /// </summary>
        public float shieldRechargeCooldown;
        /// <summary>
        /// Shield as a fraction of blueprint shield strength, kept between 0 and 1; RechargeShield
        /// caps it at 1. It starts at 1 only when a shield module is fitted.
        /// </summary>
        public float shieldIntegrity;

        /// <summary>
        /// Hull as a fraction of total hull. DamageHull reports the ship destroyed at 0.001 or
        /// below; repair drones and the auto repair unit raise it back toward 1.
        /// </summary>
        public float hullIntegrity;

        public Vec3 relativeSquadronPos;

        /// <summary>
        /// Optional collision box from the hull model config or a setup action. GetCollisionOffest
        /// and GetCollisionBounds return the shield pair, so collisions use the shield shape rather
        /// than the hull shape.
        /// </summary>
        public Vec3? shieldOffset;
        public Vec3? shieldBoundsSize;

        public Vec3? hullOffset;
        public Vec3? hullBoundsSize;

        public DamageResult lastDamageResult;

        /// <summary>
        /// Ring buffer of recent attackers, written by UpdateAttackerHistory and scanned by
        /// GetAttacker.
        /// </summary>
        [NonSerialized] public TacticalShip[] attackersHistory;

        /// <summary>
        /// Facing with the most weapon DPS, computed by CalculateMorePowerfullSide.
        /// </summary>
        public Side powerSide = Side.Sides;

        /// <summary>
        /// Next slot to write in attackersHistory; it wraps to 0 at the buffer length.
        /// </summary>
        public int nextAttackHistoryUpdate = 0;

        public List<Vec3> weaponSidesFirePoints = new List<Vec3>();
        /// <summary>
        /// Maps each weapon and special slot to its state, filled in AssignBaseBlueprint. Adding
        /// the same slot twice would throw, which is one reason the lists and the map are cleared
        /// at the start of that method.
        /// </summary>
        public Dictionary<WeaponSlot, WeaponState> weaponSlotToState = new Dictionary<WeaponSlot, WeaponState>();

        /// <summary>
        /// Range statistics over regular weapons, computed in AssignBaseBlueprint: the shortest
        /// range (0 if there are none), the longest, and an average weighted by slot count.
        /// </summary>
        public float weaponsMinRange = 0f;
        public float weaponsMaxRange = 0f;
        public float weaponsEffectiveRange = 0f;
        /// <summary>
        /// Blueprint damage and range multipliers, read before any Range or Damage value is
        /// computed, since those properties multiply by them.
        /// </summary>
        public float bpDamageBonus = 0f;
        public float bpRangeBonus = 0f;

        public bool avoidanceActive = true;

        public bool intersquadronAvoidanceActive = true;

        /// <summary>
        /// Per-ship random offsets for staggering work, and cached results returned between
        /// recomputations.
        /// </summary>
        public int opt_forceTurn = 0;
        public Vec3 opt_lastForce = default(Vec3);
        public int opt_actionsTurn = 0;
        public int opt_nebulaeTurn = 0;
        public bool opt_lastNebulaeState = false;

        /// <summary>
        /// Set on fighters launched by FighterBay when their weapon type can use bombs.
        /// </summary>
        public bool canFireBombs;

        /// <summary>
        /// Multiplies the ship's speed in GetGenericSpeedModifier; left at 1 it has no effect.
        /// </summary>
        public float tractorBeamModifier = 1f;

        /// <summary>
        /// Matrix shield state. DamageMatrixShield absorbs hits only while both the timer and the
        /// HP are above zero.
        /// </summary>
        public float matrixShieldTimer;
        public float matrixShieldHP;
        /// <summary>
        /// While the timer is positive, GetGenericSpeedModifier adds the afterburner bonus; Process
        /// clears the status effect when it runs out.
        /// </summary>
        public float afterburnerTimer;
        public float afterburnerSpeedMultiplier;

        /// <summary>
        /// Warm-up countdown and destination of a pending FTL jump; Process teleports the ship when
        /// the timer reaches zero.
        /// </summary>
        public float ftlJumpTimer;
        public Vec3 ftlJumpingTo;

        /// <summary>
        /// Ramming state. The aim point and direction are fixed when the ram starts, the target is
        /// re-picked every frame as the nearest enemy, and the stun timer runs during PostRamming.
        /// </summary>
        public TacticalShip rammingTarget;
        public Vec3 rammingTargetPos;
        public Vec3 rammingDir;
        /// <summary>
        /// Always present regardless of the blueprint, so kamikaze and ramming logic can fire it;
        /// UpdateWeapons updates it with the other weapons.
        /// </summary>
        public WeaponState rammingWeaponState;
        public float rammingStunTimer;

        /// <summary>
        /// Energy absorber state. Each qualifying hit sets absorbedDamage, and when absorbingTimer
        /// runs out that amount is converted back into shield.
        /// </summary>
        private float absorbedDamage;
        private float absorbingTimer;
        private float absorbtionFactor;

        /// <summary>
        /// Player speed setting used as a multiplier in GetGenericSpeedModifier. Retreat sets it to
        /// 0 and afterburner activation sets it to 1.
        /// </summary>
        public float currentSpeed = 1f;

        /// <summary>
        /// UI preview of speed. The most recent unprocessed change-speed order wins over the
        /// current value.
        /// </summary>
        public float CurrentSpeedFrontend
        {
            get
            {
                float modif = this.currentSpeed;
                var order = this.ownerSquadron.GetUnprocessedOrders<TacticalOrderChangeSpeed>(this).LastOrDefault();
                if (order != null)
                {
                    modif = order.targetSpeed;
                }

                return modif;
            }
        }

        /// <summary>
        /// Active status effects keyed by weapon type. AssignStatusEffect overwrites the entry, so
        /// re-applying an effect refreshes its timestamp instead of stacking it.
        /// </summary>
        public Dictionary<WeaponType, StatusData> statusEffectsData = new Dictionary<WeaponType, StatusData>();

        /// <summary>
        /// Ship this ship's avoidance ignores; fighters and drones set it to their carrier so they
        /// can launch from inside it.
        /// </summary>
        public TacticalShip ignoreAvoidanceAgainst;

        /// <summary>
        /// Estimate of damage already heading toward this ship. Process decays it, and IsOverKilled
        /// compares it with shield plus hull.
        /// </summary>
        public float incomingPotentialDamage;
        public float matrixShieldDelay;
        /// <summary>
        /// Count of weapons with less than 1.8 s of cooldown left, recomputed every frame in
        /// UpdateWeapons.
        /// </summary>
        public int weaponsAboutToBeReady = 0;
        public bool ceaseFire;

        /// <summary>
        /// Set once when a retreat starts, so the retreat jump is scheduled only once.
        /// </summary>
        private Vec3? retreatPos = null;

        public bool stealthField = false;
        public bool cloakingField = false;
        public bool phasingCloak = false;

        public bool anticloaked = false;

        private float retreatWarmupTime_UNUSED = WARMUP_RETREAT;

        /// <summary>
        /// Special-module flags, cached from the blueprint so damage and movement code can test
        /// them cheaply.
        /// </summary>
        public bool hasShieldCapacitor = false;
        public bool hasInertialNullifier = false;
        public bool hasInertialStabilizer = false;
        public bool hasAugmentedEngines = false;
        public bool hasBattleScanner = false;
        public bool hasRangeMasterUnit = false;
        public bool hasWideAreaJammer = false;
        public bool hasMultiWaveECMJammer = false;
        public bool hasECMJammer = false;
        public bool hasHightEnergyFocus = false;
        public bool hasFastMissileRacks = false;
        public bool hasAchillesTargettingUnit = false;
        public bool hasStructuralAnalyzer = false;

        public bool hasHardShield = false;
        public bool hasHeavyArmor = false;
        public bool hasWarpDissipater = false;

        /// <summary>
        /// One-shot flag for the kamikaze check. It is only true for major civilizations other than
        /// the local player, and Process clears it before the check runs.
        /// </summary>
        private bool kamikazeCheck = false;

        /// <summary>
        /// GetShipAvoidForce alternates: a computed force is cached here and returned by the next
        /// call without recomputing.
        /// </summary>
        public bool recycleAvoidForce = false;
        public Vec3 lastAvoidForce = default(Vec3);

        /// <summary>
        /// Seconds until the next automated hull repair tick. It is reloaded from the module after
        /// each tick.
        /// </summary>
        private float hullRecoverTimer = 5f;

        private bool hasAutoRepair = false;

        public TacticalShip()
        {
        }

        /// <summary>
        /// Registers the ship in its side's list and, once per base ship, in the ship lookup map.
        /// It picks up the warp dissipater effect if any ship already on the opposing side carries
        /// one, then creates the captain, the attacker history and the staggered turn offsets. The
        /// blueprint is assigned first when a base ship is given.
        /// </summary>
        public TacticalShip(Battlefield battlefield, TaskForce ownerForce, Ship baseShip) : base(battlefield)
        {
            this.ownerForce = ownerForce;
            this.baseShip = baseShip;
            if (baseShip != null)
            {
                this.AssignBaseBlueprint(baseShip.blueprint);
            }

            this.battlefield.ships[(int) ownerForce.side].Add(this);
            if (baseShip != null && !this.battlefield.shipToTacticalShip.ContainsKey(baseShip))
            {
                this.battlefield.shipToTacticalShip.Add(baseShip, this);
            }

            // Index of the opposing side: 2 - side - 1 equals 1 - side, so side 0 reads list 1 and
            // side 1 reads list 0. Only ships added earlier are seen.
            var otherSideShips = this.battlefield.ships[(2 - (int) ownerForce.side - 1)];
            for (int i = 0; i < otherSideShips.Count; i++)
            {
                if (otherSideShips[i].hasWarpDissipater == true)
                {
                    this.AssignStatusEffect(ShipModule.Get("shipmodule_warp_dissipater").weaponType);
                    break;
                }
            }

            this.captain = new TacticalCaptainAI(this);
            this.attackersHistory = new TacticalShip[ATTACKER_HISTORY_SIZE];

            // Random offsets that decide on which turn within each period this ship recomputes
            // forces, runs its captain and checks nebulae.
            opt_forceTurn = this.battlefield.GetRandomNumber(OPT_FORCE_TURNS);
            opt_actionsTurn = this.battlefield.GetRandomNumber(OPT_CAPTAIN_TURNS);
            opt_nebulaeTurn = this.battlefield.GetRandomNumber(OPT_NEBULAE_TURNS);
        }

        public override TaskForce.BattlefieldSide BattlefieldSide
        {
            get { return this.ownerForce.side; }
        }

        public ShipBlueprint blueprint
        {
            get { return this.baseBlueprint; }
        }

        public Civilization owner
        {
            get { return this.ownerForce.owner; }
        }

        /// <summary>
        /// Copies size and motion limits from the hull, scaled by the hull's visual scale.
        /// Structures get no physics so they never move. The base class runs last, after these
        /// fields are set.
        /// </summary>
        public override void AssignPhysicalProperties()
        {
            var hull = this.blueprint.hull;
            longValue = hull.tacticalLong * hull.tacticalVisualScale;
            wideValue = hull.tacticalWide * hull.tacticalVisualScale;
            tallValue = hull.tacticalTall * hull.tacticalVisualScale;
            acceleration = hull.acceleration;
            maxVelocity = this.blueprint.GetCombatSpeed();
            maxAngularVelocity = hull.maxAngularVelocity;
            angularAcceleration = hull.angularAcceleration;

            if (hull.isStructure)
            {
                this.physicsType = TacticalObject.PhysicsType.None;
            }
            else
            {
                physicsType = hull.physicsType;
            }

            base.AssignPhysicalProperties();
        }

        /// <summary>
        /// Rebuilds all combat data from a blueprint. Bonuses must be read before the range loops,
        /// because Range multiplies by bpRangeBonus. It also adds to battlefield-wide counters such
        /// as totalHull, weaponCount and designCount, so each call adds to them again.
        /// </summary>
        public void AssignBaseBlueprint(ShipBlueprint bp)
        {
            this.weapons.Clear();
            this.specialModules.Clear();
            this.weaponSlotToState.Clear();
            this.baseBlueprint = bp;
            bpDamageBonus = blueprint.GetDamageBonus();
            bpRangeBonus = blueprint.GetRangeBonus();
            this.AssignPhysicalProperties();
            CalculateAvoidBox(0, 1);

            // Only plain TacticalShip instances add their hull to the task force total; fighters,
            // drones and other subclasses don't count.
            if (GetType().UnderlyingSystemType == typeof(TacticalShip))
            {
                ownerForce.totalHull += blueprint.GetTotalHull();
            }

            // ai numbers weapons first and then specials, giving each state a unique weaponIdx.
            int ai = 0;
            foreach (WeaponSlot ws in bp.weapons)
            {
                WeaponState state = new WeaponState(this, ws);
                state.weaponIdx = ai;
                ai++;
                this.weapons.Add(state);
                if (ws.WeaponType.isToggleable)
                {
                    this.triggerableModules.Add(state);
                }

                // Bombard-capable weapons start on manual fire.
                if (ws.module.CanBombard(ColonyAttackType.AnyBomb))
                {
                    state.autoCast = false;
                }
            }

            bool makeSpecialSpecialNonAutoCast = true;
            if (owner.player != null && owner.player.type != PlayerType.AI)
            {
                makeSpecialSpecialNonAutoCast = true;
            }

            WeaponSlot lastSpecial = null;
            // Specials without a weapon type get no state. A special whose key matches the
            // previous kept special is skipped, so a run of identical modules becomes one state,
            // while the same module appearing again after a different one gets a second state.
            for (int i = 0; i < bp.specials.Count; i++)
            {
                ShipModule module = bp.specials[i];

                if (module.weaponType == null)
                {
                    continue;
                }

                WeaponSlot ws = new WeaponSlot();
                ws.module = module;
                ws.isSpecial = true;
                if (lastSpecial != null && lastSpecial.module.key == ws.module.key)
                {
                    continue;
                }

                WeaponState state = new WeaponState(this, ws);
                state.weaponIdx = ai;
                ai++;
                // Specials start the battle with at most 10 s of cooldown, even when their normal
                // cooldown is longer.
                state.cooldown = Math.Min(state.Cooldown, 10f);
                state.autoCast = makeSpecialSpecialNonAutoCast;

                this.specialModules.Add(state);
                if (state.WeaponType.isToggleable)
                {
                    this.triggerableModules.Add(state);
                }

                lastSpecial = ws;
            }

            for (int i = 0; i < weapons.Count; i++)
            {
                weaponSlotToState.Add(weapons[i].weaponSlot, weapons[i]);
                // Battlefield weapon tallies. Point-defense slots get a _PD suffix on the module
                // key so they are counted apart from the same module used normally.
                string key = weapons[i].weaponSlot.module.key + (weapons[i].weaponSlot.IsPointDefense() ? "_PD" : string.Empty);
                if (!this.battlefield.weaponCount.ContainsKey(key))
                {
                    this.battlefield.weaponCount.Add(key, 0);
                }

                this.battlefield.weaponCount[key] += 1;
            }

            for (int i = 0; i < specialModules.Count; i++)
            {
                weaponSlotToState.Add(specialModules[i].weaponSlot, specialModules[i]);
                string key = specialModules[i].Module.key;
                if (!this.battlefield.weaponCount.ContainsKey(key))
                {
                    this.battlefield.weaponCount.Add(key, 0);
                }

                this.battlefield.weaponCount[key] += 1;
            }

            // Every ship gets a ramming weapon built from the ramming module, regardless of its
            // blueprint.
            var rammingSlot = new WeaponSlot();
            rammingSlot.module = ShipModule.Get("shipmodule_ramming");
            rammingSlot.isSpecial = true;
            rammingWeaponState = new WeaponState(this, rammingSlot);

            var playerCiv = Core.Client.GetLocalPlayerCivilization();
            kamikazeCheck =
                owner is MajorCivilization && owner != playerCiv;

            ShipModule shield = bp.GetModuleInSlot("shipslot_shield");
            this.shieldIntegrity = shield != null ? 1 : 0.0f;

            // A ship carries its strategic-map hull damage into battle; ships without a base ship
            // start at full hull.
            this.hullIntegrity = this.baseShip != null ? this.baseShip.hullIntegrity : 1f;
            // Starts at infinity so any weapon lowers it, and falls back to 0 when the ship has no
            // weapons.
            this.weaponsMinRange = Single.PositiveInfinity;
            for (int i = 0; i < this.weapons.Count; i++)
            {
                if (this.weapons[i].Range < this.weaponsMinRange)
                {
                    this.weaponsMinRange = this.weapons[i].Range;
                }
            }

            if (Single.IsInfinity(this.weaponsMinRange))
            {
                this.weaponsMinRange = 0;
            }

            // Weighted by slot count over ship weapons only. Slots of count 3 at range 20 and
            // count 1 at range 40 give (60 + 40) / 4 = 25. With no ship weapons it falls back to
            // the maximum range.
            int totalCount = 0;
            float accumRange = 0;
            for (int i = 0; i < this.weapons.Count; i++)
            {
                var weapon = this.weapons[i];
                if (weapon.Range > this.weaponsMaxRange)
                {
                    this.weaponsMaxRange = weapon.Range;
                }

                if (weapon.weaponSlot.IsShipWeapon())
                {
                    totalCount += weapon.weaponSlot.count;
                    accumRange += weapon.weaponSlot.count * weapon.Range;
                }
            }

            if (totalCount != 0)
            {
                accumRange /= totalCount;
                this.weaponsEffectiveRange = accumRange;
            }
            else
            {
                this.weaponsEffectiveRange = weaponsMaxRange;
            }

            if (!battlefield.designCount.ContainsKey(blueprint.ID))
            {
                battlefield.designCount.Add(blueprint.ID, 0);
            }

            battlefield.designCount[blueprint.ID]++;

            this.stealthField = bp.HasSpecialModule("shipmodule_stealth_field");
            this.cloakingField = bp.HasSpecialModule("shipmodule_cloaking_device");
            this.phasingCloak = bp.HasSpecialModule("shipmodule_phasing_cloak");

            // Needs the weapon states built above, since it sums their DPS per facing.
            this.CalculateMorePowerfullSide();

            this.hasShieldCapacitor = bp.HasSpecialModule("shipmodule_shield_capacitor");
            this.hasInertialNullifier = bp.HasSpecialModule("shipmodule_inertial_nullifier");
            this.hasInertialStabilizer = bp.HasSpecialModule("shipmodule_inertial_stabilizer");
            this.hasAugmentedEngines = bp.HasSpecialModule("shipmodule_augmented_engines");
            this.hasBattleScanner = bp.HasSpecialModule("shipmodule_battle_scanner");
            this.hasRangeMasterUnit = bp.HasSpecialModule("shipmodule_rangemaster_targeting_unit");
            this.hasWideAreaJammer = bp.HasSpecialModule("shipmodule_wide_area_jammer");
            this.hasMultiWaveECMJammer = bp.HasSpecialModule("shipmodule_multiwave_ecm_jammer");
            this.hasECMJammer = bp.HasSpecialModule("shipmodule_ecm_jammer");
            this.hasHightEnergyFocus = bp.HasSpecialModule("shipmodule_highenergy_focus");
            this.hasFastMissileRacks = bp.HasSpecialModule("shipmodule_fast_missile_racks");
            this.hasAchillesTargettingUnit = bp.HasSpecialModule("shipmodule_achilles_targeting_unit");
            this.hasStructuralAnalyzer = bp.HasSpecialModule("shipmodule_structural_analyzer");
            this.hasHardShield = bp.HasSpecialModule("shipmodule_hard_shield");
            this.hasHeavyArmor = bp.HasSpecialModule("shipmodule_heavy_armor");
            this.hasWarpDissipater = bp.HasSpecialModule("shipmodule_warp_dissipater");

            // Auto repair is only enabled for the passive form of the repair unit module, and its
            // first tick waits the module's full timer.
            if (bp.HasSpecialModule("shipmodule_automated_repair_unit")
                && ShipModule.Get("shipmodule_automated_repair_unit").isPassive)
            {
                this.hasAutoRepair = true;
                hullRecoverTimer = ShipModule.Get("shipmodule_automated_repair_unit").hullRegenerationTimer;
            }

            string modelExt = string.Empty;
            SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Content);
            if (settings.GetBool("UseRetroFleets", false))
            {
                modelExt = "_pixel";
            }

            // Looks up the hull model config by race file name, model and optional pixel suffix.
            // When none matches, fire points and collision bounds stay empty or null until a setup
            // action supplies them.
            ShipHullModelConfig config = ShipHullModelConfig.ToArray().FirstOrDefault(c =>
                c.key == string.Format("hullmodelconfig_{0}_{1}{2}", owner.race.filename.ToLower(), bp.model,
                    modelExt));
            if (config != null)
            {
                this.weaponSidesFirePoints.AddRange(config.weaponPoints);

                this.shieldOffset = config.shieldOffset;
                this.shieldBoundsSize = config.shieldBoundsSize;

                this.hullOffset = config.hullOffset;
                this.hullBoundsSize = config.hullBoundsSize;
            }
        }

        /// <summary>
        /// Null attackers are ignored. Otherwise the attacker overwrites the oldest slot; after
        /// entries A, B, C, D, E, F the buffer holds F, B, C, D, E.
        /// </summary>
        public void UpdateAttackerHistory(TacticalShip attacker)
        {
            if (attacker == null)
            {
                return;
            }

            this.attackersHistory[nextAttackHistoryUpdate++] = attacker;
            if (this.nextAttackHistoryUpdate == this.attackersHistory.Length)
            {
                this.nextAttackHistoryUpdate = 0;
            }
        }

        /// <summary>
        /// Does nothing in this class; it is virtual so derived ship types can react to individual
        /// shots.
        /// </summary>
        public virtual void OnWeaponFired(WeaponState state, bool isFirstShot, bool isLastShot)
        {
        }

        /// <summary>
        /// Updates the ramming state and the regular weapons, and recounts how many weapons are
        /// close to ready, all in one pass.
        /// </summary>
        private void UpdateWeapons(float deltaTime)
        {
            this.rammingWeaponState.Update(deltaTime);
            this.weaponsAboutToBeReady = 0;
            for (int i = 0; i < this.weapons.Count; i++)
            {
                this.weapons[i].Update(deltaTime);
                if (this.weapons[i].cooldown < 1.8f)
                {
                    this.weaponsAboutToBeReady++;
                }
            }
        }

        private void UpdateSpecials(float deltaTime)
        {
            for (int i = 0; i < specialModules.Count; i++)
            {
                this.specialModules[i].Update(deltaTime);
            }
        }

        /// <summary>
        /// Scans the buffer from index 0, so it returns the first surviving attacker by slot
        /// position, not necessarily the most recent one; it returns null when all are gone.
        /// </summary>
        public TacticalShip GetAttacker()
        {
            for (int i = 0; i < attackersHistory.Length; i++)
            {
                if (attackersHistory[i] != null && attackersHistory[i].HasState(TacticalObject.State.Destroyed) == false)
                {
                    return attackersHistory[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Hull class decides who wins a ram. A reinforced hull adds 0.1 and being the rammer adds
        /// 0.01, so the rammer wins ties of equal class unless the other ship is reinforced. Class
        /// 3 reinforced ramming class 3 plain gives 3.11 against 3.
        /// </summary>
        public float GetRammingScore(bool isRamming)
        {
            return baseBlueprint.hull.hullClass + (this.baseBlueprint.HasSpecialModule("shipmodule_reinforced_hull") ? 0.1f : 0f) + (isRamming ? 0.01f : 0f);
        }

        /// <summary>
        /// Damage grows with the calling ship's used space and the relative speed of the two ships.
        /// It is cut by 25% when the ship passed in has heavy armor; for example, 100 × 4 gives
        /// 400, or 300 against heavy armor.
        /// </summary>
        public float GetDamageToRammingTarget(TacticalShip target)
        {
            float damageAssigned = this.baseBlueprint.GetUsedSpace() * (target.velocity - this.velocity).Length() *
                                   RAMMING_DAMAGE_MULTIPLIER;

            if (target.hasHeavyArmor)
            {
                damageAssigned *= 1f - RAMMING_HEAVY_ARMOR_DAMAGE_REDUCTION;
            }

            return damageAssigned;
        }

        /// <summary>
        /// Does nothing without a shield. Time left over after the recharge delay expires is still
        /// used for regeneration: a 0.3 s delay in a 0.5 s frame regenerates for 0.2 s.
        /// </summary>
        private void RechargeShield(float deltaTime)
        {
            if (this.blueprint.shield == null)
            {
                return;
            }

            if (this.shieldRechargeCooldown > 0)
            {
                this.shieldRechargeCooldown -= deltaTime;
                if (this.shieldRechargeCooldown < 0)
                {
                    deltaTime = -this.shieldRechargeCooldown;
                    this.shieldRechargeCooldown = 0;
                }
                else
                {
                    return;
                }
            }

            this.shieldIntegrity += this.GetShieldRegeneration() * deltaTime;
            if (this.shieldIntegrity > 1f)
            {
                this.shieldIntegrity = 1f;
            }
        }

        /// <summary>
        /// Returns the first weapon in list order that is auto-cast, ready, not point defense, and
        /// has the target in range and arc. It returns null if none qualify.
        /// </summary>
        public WeaponState GetReadyWeaponAtRange(TacticalShip target)
        {
            for (int i = 0; i < this.weapons.Count; i++)
            {
                WeaponState state = this.weapons[i];
                if (state.autoCast == false)
                {
                    continue;
                }

                if (!state.ReadyToFire())
                {
                    continue;
                }

                if (state.IsPointDefense())
                {
                    continue;
                }

                if (state.IsWeaponInRange(target))
                {
                    return state;
                }
            }

            return null;
        }

        /// <summary>
        /// Weapon handler called through reflection. It does nothing unless the target is a
        /// targetable ship and this slot has no fighters out. It launches slot count × drones per
        /// group fighters minus the losses still being replaced, all into one new squadron ordered
        /// to engage the target's squadron.
        /// </summary>
        public void FighterBay(WeaponState weapon, object target)
        {
            if (!(target is TacticalShip) || (target as TacticalShip).state == State.Untargeteable ||
                captain.fightersOnTheWay[weapon.weaponIdx])
            {
                return;
            }

            TacticalFighterBay squadron = null;
            bool canUseBombs = weapon.weaponSlot.WeaponType.canUseBombs;

            // Lost drones are paid back by the slot's full group size times the regenerate factor
            // each launch. With 6 drones, a factor of 0.5 and 4 lost, 4 - 3 = 1 remains lost, so 5
            // launch.
            if (weapon.dronesDestroyed != 0)
            {
                float factor = weapon.dronesDestroyed -
                               ((weapon.weaponSlot.count * weapon.WeaponType.dronesPerGroup) *
                                Battlefield.DRONE_REGENERATE_FACTOR);
                weapon.dronesDestroyed = Math.Max(Mathf.FloorToInt(factor), 0);
            }

            for (int i = 0; i < (weapon.weaponSlot.count * weapon.WeaponType.dronesPerGroup) - weapon.dronesDestroyed; i++)
            {
                if (squadron == null)
                {
                    squadron = new TacticalFighterBay(ownerForce);
                    squadron.isBomberSquadron = weapon.weaponSlot.WeaponType.isBomberSquadron;
                    squadron.isHeavyFighterSquadron = canUseBombs && !squadron.isBomberSquadron;
                }

                var fighter = new TacticalFighter(weapon);
                fighter.canFireBombs = canUseBombs;
                fighter.ignoreAvoidanceAgainst = this;
                // Fighters use the first non-obsolete, non-repair-drone blueprint of the owner
                // whose hull matches this weapon's fighter type.
                ShipBlueprint fighterBp = owner.availableBaseBlueprints.Find(bp => !bp.IsObsolete() &&
                                                                                   bp.template.key != ShipBlueprintTemplate.REPAIR_DRONE &&
                                                                                   bp.hull.fighterSquadron == weapon.WeaponType.GetFighterType());
                fighter.AssignBaseBlueprint(fighterBp);
                squadron.AddShip(fighter, true);
                fighter.position = this.position;
            }

            // Creating the squadron lazily means no launch happens when the drone count is zero or
            // less. On launch the slot is marked busy and its cooldown frozen, and Update resumes
            // it after the captain clears the flag.
            if (squadron != null)
            {
                squadron.CreateFormation(TacticalFormationType.Get("formation_fighter"), true);
                squadron.TakeOrder(new TacticalOrderFighterEngage(squadron, (target as TacticalShip).ownerSquadron),
                    false, false);
                squadron.weaponIdx = weapon.weaponIdx;
                captain.fightersOnTheWay[weapon.weaponIdx] = true;
                weapon.cooldownFreezed = true;
            }
        }

        /// <summary>
        /// Repair-drone handler called through reflection. It launches at most one wave at a time,
        /// and scales the count by hull class: 2^(class - 1) × slot count × drones per group, minus
        /// lost drones. Class 3 with one slot and 2 per group gives 4 × 2 = 8.
        /// </summary>
        public void AutomatedRepairUnit(WeaponState weapon, object target)
        {
            if (captain.repairDronesOnTheWay)
            {
                return;
            }

            TacticalFighterBay squadron = null;

            // Unlike FighterBay, losses here shrink by multiplication: 5 lost with a factor of 0.5
            // floor to 2.
            if (weapon.dronesDestroyed != 0)
            {
                weapon.dronesDestroyed = Mathf.FloorToInt(weapon.dronesDestroyed * Battlefield.DRONE_REGENERATE_FACTOR);
            }

            for (int i = 0; i < weapon.weaponSlot.count * (Math.Pow(2, blueprint.hull.hullClass - 1) * weapon.WeaponType.dronesPerGroup) - weapon.dronesDestroyed; i++)
            {
                ShipBlueprint repairDroneBp = owner.availableBaseBlueprints.Find(bp => !bp.IsObsolete() &&
                                                                                        bp.template.key == ShipBlueprintTemplate.REPAIR_DRONE);
                // The blueprint and its weapons are checked on every iteration; a failure aborts
                // the whole launch before any squadron exists.
                if (repairDroneBp == null)
                {
                    Client.LogWarning("Error: AutomatedRepairUnit blueprint not found! (Is this an old savegame?)");
                    return;
                }
                if (repairDroneBp.weapons.Count == 0)
                {
                    Client.LogWarning("Error: AutomatedRepairUnit blueprint has no weapons!!");
                    return;
                }
                if (squadron == null)
                {
                    squadron = new TacticalFighterBay(ownerForce);
                }

                var fighter = new TacticalRepairDrone(weapon, weapon.WeaponType.timeToLive);
                fighter.ignoreAvoidanceAgainst = this;

                fighter.AssignBaseBlueprint(repairDroneBp);
                squadron.AddShip(fighter, true);
                fighter.position = this.position;
            }

            if (squadron != null)
            {
                squadron.TakeOrder(
                    new TacticalOrderRepairDrone(squadron, weapon.WeaponType.splashArea), false,
                    false);
                captain.repairDronesOnTheWay = true;
            }
        }

        /// <summary>
        /// Shields the targeted ship, or this ship when the target isn't a ship. HP equals the
        /// destination's total hull times the weapon's bonus. The status effect is recorded on this
        /// ship even when the destination is another ship.
        /// </summary>
        public void SetMatrixShield(WeaponState weapon, object target)
        {
            TacticalShip destination = target as TacticalShip;
            if (destination == null)
            {
                destination = this;
            }

            this.AssignStatusEffect(weapon.WeaponType);
            destination.matrixShieldTimer = weapon.WeaponType.duration;
            destination.matrixShieldHP = destination.blueprint.GetTotalHull() * weapon.WeaponType.bonusSP;
            this.battlefield.PushMessage(new MessageTacticalOnMatrixShield(destination, true));
        }

        /// <summary>
        /// Resets the speed setting to full and adds the afterburner bonus until the timer, counted
        /// down in Process, runs out.
        /// </summary>
        public void ActivateAfterburner(WeaponState weapon, object target)
        {
            this.AssignStatusEffect(weapon.WeaponType);
            currentSpeed = 1f;
            this.afterburnerTimer = weapon.WeaponType.duration;
            this.afterburnerSpeedMultiplier = weapon.WeaponType.bonusAcceleration;
            this.battlefield.PushMessage(new MessageTacticalOnAfterburner(this, true));
        }

        /// <summary>
        /// Reflection-found availability check for FTLJumpTo, called through WeaponState.CanUse.
        /// Any warp dissipater on the opposing side blocks the jump.
        /// </summary>
        public bool CanUseFTLJumpTo()
        {
            var otherSide = this.battlefield.ships[(2 - (int) ownerForce.side - 1)];
            for (int i = 0; i < otherSide.Count; i++)
            {
                if (otherSide[i].hasWarpDissipater == true)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the squadron as a block. Each ship aims at the chosen point plus its formation
        /// offset rotated by the lead ship's rotation. A point farther from the lead than the
        /// weapon's range is pulled in to that range along the same direction.
        /// </summary>
        public void FTLJumpTo(WeaponState weapon, object target)
        {
            if (weapon.CanUse() == false)
            {
                return;
            }

            Vec3 to = (Vec3) target;
            Vec3 newTarget = to + ownerSquadron.GetRelativeSquadronOffset(this) * ownerSquadron.leadShip.rotation;
            float dist = (to - ownerSquadron.leadShip.position).Length();
            if (dist > weapon.Range)
            {
                newTarget = ownerSquadron.leadShip.position +
                            (to - ownerSquadron.leadShip.position).Normal() * weapon.Range +
                            ownerSquadron.GetRelativeSquadronOffset(this) * ownerSquadron.leadShip.rotation;
            }

            Vec3 final = newTarget;
            const int SEGMENTS = 10;
            // Tries up to 10 times to find a free spot, stepping back a third of the ship's length
            // along the line from this ship to the chosen point each time. If every try collides,
            // final keeps the first candidate.
            for (int i = 0; i < SEGMENTS; i++)
            {
                TacticalObject tactObject = this.battlefield.grid.CheckPointCollisionAgainstAllObjects(newTarget);
                if (tactObject != null)
                {
                    newTarget -= (to - this.position).Normal() * (this.longValue / 3f);
                }
                else
                {
                    final = newTarget;
                    break;
                }
            }

            this.FTLJumpTo(weapon.WeaponType.warmupTime, this.battlefield.ClampPos(final));
        }

        /// <summary>
        /// Only starts the warm-up; Process performs the teleport when the timer expires. stop
        /// halts movement in the meantime.
        /// </summary>
        private void FTLJumpTo(float warmupTime, Vec3 targetPos)
        {
            this.ftlJumpingTo = targetPos;
            this.ftlJumpTimer = warmupTime;
            this.AssignState(TacticalObject.State.FTLJumping);
            this.stop = true;
            this.battlefield.PushMessage(new MessageTacticalOnFTLWarmup(this, this.ftlJumpingTo));
        }

        /// <summary>
        /// Needs a regular shield. Re-activating while active first announces the end of the
        /// previous window, then resets the stored damage and restarts the timer.
        /// </summary>
        public void AbsorbEnergyDamage(WeaponState weapon, object target)
        {
            if (this.blueprint.shield == null)
            {
                return;
            }

            if (this.HasStatusEffect(weapon.WeaponType))
            {
                this.battlefield.PushMessage(new MessageTacticalOnEnergyAbsorber(this, false));
            }

            this.absorbedDamage = 0f;
            this.AssignStatusEffect(weapon.WeaponType);
            this.absorbingTimer = weapon.WeaponType.duration;
            this.absorbtionFactor = weapon.WeaponType.damageToShield;
            this.battlefield.PushMessage(new MessageTacticalOnEnergyAbsorber(this, true));
        }

        /// <summary>
        /// Hard shields remove the nebula effect outright. Otherwise the loop assigns the effect on
        /// the first nebula that contains the ship and clears it for each non-containing nebula
        /// checked before that, so the effect ends up set only when some nebula contains the ship.
        /// With no nebulae the status is left unchanged.
        /// </summary>
        public void UpdateNebulaeStatus()
        {
            if (hasHardShield)
            {
                ClearStatusEffect(WeaponType.Get("weapontype_nebulae"));
                return;
            }
            for (int i = 0; i < this.battlefield.nebulaes.Count; i++)
            {
                TacticalNebulae obstacle = this.battlefield.nebulaes[i];
                if (obstacle.CheckPointCollision(this.position))
                {
                    AssignStatusEffect(WeaponType.Get("weapontype_nebulae"));
                    break;
                }
                else
                {
                    ClearStatusEffect(WeaponType.Get("weapontype_nebulae"));
                }
            }
        }

        /// <summary>
        /// Reflection handler for the ramming weapon. It is ignored when CanUse fails or a ram is
        /// already underway. The direction is fixed from the current position to the target point,
        /// and Process steers along it from then on.
        /// </summary>
        public void Ramming(WeaponState weapon, object target)
        {
            if (weapon.CanUse() == false || HasState(State.Ramming))
            {
                return;
            }

            this.ClearState(State.PreRamming);

            this.rammingTargetPos = (Vec3) target;
            this.rammingDir = (this.rammingTargetPos - this.position).Normal();
            this.AssignState(State.Ramming);
        }

        /// <summary>
        /// Per-frame simulation. The order matters: the FTL teleport runs before the retreat check,
        /// so a finished retreat jump ends the frame through Retreat. Timers are handled before
        /// weapons update, the captain runs before the destroyed check, and the base movement step
        /// runs only for surviving ships.
        /// </summary>
        public override void Process(float deltaTime)
        {
            if (HasState(State.IgnoreProcess) || HasState(State.NoProcessAtAll))
            {
                return;
            }

            //UCP: Opt: process nebulae status once every X turns
            if (battlefield.internalTurn % OPT_NEBULAE_TURNS == opt_nebulaeTurn)
            {
                UpdateNebulaeStatus();
            }

            // On arrival the ship is placed at the destination with all motion zeroed. A human
            // player's ship stays put, facing its current rotation, only while the battlefield has
            // a civilization ID stored for turning off captain initiative; otherwise it resumes
            // moving.
            if (HasState(State.FTLJumping))
            {
                this.ftlJumpTimer -= deltaTime;
                if (this.ftlJumpTimer <= 0)
                {
                    this.battlefield.PushMessage(new MessageTacticalOnFTLStart(this, position));
                    this.position = this.ftlJumpingTo;
                    this.angularVelocity.yaw = 0;
                    this.angularVelocity.pitch = 0;
                    this.velocity = Vec3.zero;
                    if (owner.player != null && owner.player.type == PlayerType.Player &&
                        this.battlefield.turnOffCaptainIniciativeCivID != -1)
                    {
                        this.stop = true;
                        this.targetPos = this.position;
                        this.objectiveRotation = this.rotation;
                    }
                    else
                    {
                        this.stop = false;
                    }

                    desiredRot = null;
                    this.ClearState(State.FTLJumping);
                    this.battlefield.PushMessage(new MessageTacticalOnFTLEnd(this, ftlJumpingTo));
                    if (HasState(State.Retreating))
                    {
                        this.ClearState(State.Retreating);
                        Retreat();
                        return;
                    }
                }
            }

            // The first retreating frame sets speed to 0, sets a point 10 units toward the side's
            // edge (negative x for side 0), faces it if no rotation is pending, and schedules an
            // FTL jump 8000 units past it after WARMUP_RETREAT seconds. retreatPos being set
            // prevents a second jump.
            if (HasState(State.Retreating) && !HasState(State.FTLJumping))
            {
                if (!this.retreatPos.HasValue)
                {
                    this.currentSpeed = 0f;
                    int dir = ownerForce.side == 0 ? -1 : 1;
                    this.retreatPos = this.position + new Vec3(10 * dir, 0, 0);
                    if (!desiredRot.HasValue)
                    {
                        this.desiredRot = new Rot2(this.retreatPos.Value - this.position);
                    }

                    Vec3 npos = this.retreatPos.Value;
                    npos.x += 8000f * dir;
                    this.FTLJumpTo(WARMUP_RETREAT, npos);
                }
            }

            if (HasState(State.Ramming))
            {
                // Seek to ramming target until destroyed or retimed
                bool atTarget = this.SetDestiny(rammingTargetPos + rammingDir * longValue * 2,
                    rammingWeaponState.WeaponType.rammingSpeedFactor);

                bool intersection = false;
                // Looks for ships on the opposing side only (side XOR 1) within the ramming range,
                // and provisionally takes the one nearest the ram point.
                var nearShips = this.battlefield.grid.GetShipsOnRadio(rammingTargetPos, (int) this.BattlefieldSide ^ 1,
                    rammingWeaponState.WeaponType.weaponRange);
                rammingTarget = nearShips.OrderBy(s => (s.position - rammingTargetPos).LengthSq()).FirstOrDefault() as
                    TacticalShip;

                // A hit is the first nearby enemy whose scaled box contains this ship's centre or
                // its nose, or whose centre lies inside this ship's box. That ship replaces the
                // provisional nearest target.
                foreach (TacticalObject rammingTargetCandidate in nearShips)
                {
                    Vec3 safetyMargin = Vec3.one * 0.5f;
                    if (rammingTargetCandidate.CheckPointCollisionScaled(this.position, safetyMargin) ||
                        this.CheckPointCollisionScaled(rammingTargetCandidate.position, safetyMargin) ||
                        rammingTargetCandidate.CheckPointCollisionScaled(this.position + this.Heading() * (longValue / 2),
                            safetyMargin))
                    {
                        rammingTarget = rammingTargetCandidate as TacticalShip;
                        intersection = true;
                        break;
                    }
                }

                if (atTarget || intersection)
                {
                    if (intersection)
                    {
                        // Each damage value is computed by one ship about the other. If neither
                        // would be lethal, the ship with the lower ramming score is forced to take
                        // 110% of its current hull, so every collision destroys at least one ship.
                        float dmgTarget = rammingTarget.GetDamageToRammingTarget(this);
                        float dmgSelf = GetDamageToRammingTarget(rammingTarget);

                        WeaponType rammingWeaponType = WeaponType.Get("weapontype_ramming");
                        // A one-off weapon type copied from the ramming template, with shield
                        // penetration so the impact goes straight to hull. Its damage is rewritten
                        // between the two null projectiles, so each projectile is created while
                        // the shared object holds the value meant for it.
                        var handmadeWeaponType = new WeaponType();
                        handmadeWeaponType.key = rammingWeaponType.key;
                        handmadeWeaponType.model = rammingWeaponType.model;
                        handmadeWeaponType.className = rammingWeaponType.className;
                        handmadeWeaponType.shieldPenetration = true;
                        handmadeWeaponType.ignoreByBattleHighlights = rammingWeaponType.ignoreByBattleHighlights;
                        var rammingModule = new ShipModule();
                        rammingModule.key = ShipModule.Get("shipmodule_null").key;
                        rammingModule.weaponType = handmadeWeaponType;
                        var null_slot = new WeaponSlot();
                        null_slot.module = rammingModule;

                        // GetDamageMultiplier reads the armor of the ship it is called on; the
                        // passed ship is only checked for null. Both values are therefore divided
                        // by this ship's armor multiplier.
                        dmgTarget /= GetDamageMultiplier(null_slot, rammingTarget);
                        dmgSelf /= GetDamageMultiplier(null_slot, this);

                        if (dmgTarget < GetCurrentHull() && dmgSelf < rammingTarget.GetCurrentHull())
                        {
                            if (GetRammingScore(true) > rammingTarget.GetRammingScore(false))
                            {
                                dmgSelf = rammingTarget.GetCurrentHull() * 1.1f;
                            }
                            else
                            {
                                dmgTarget = GetCurrentHull() * 1.1f;
                            }
                        }

                        handmadeWeaponType.minDamage = dmgTarget;
                        handmadeWeaponType.maxDamage = handmadeWeaponType.minDamage;

                        new TacticalNullProjectile(rammingTarget, null_slot, this);

                        handmadeWeaponType.minDamage = dmgSelf;
                        handmadeWeaponType.maxDamage = handmadeWeaponType.minDamage;

                        new TacticalNullProjectile(this, null_slot, rammingTarget);
                    }

                    // Any ending, hit or miss, clears the ram and stuns the ship in place for
                    // RAMMING_STUN_TIMER seconds.
                    ClearState(State.Ramming);
                    rammingTarget = null;
                    rammingTargetPos = Vec3.zero;
                    rammingDir = Vec3.zero;
                    AssignState(State.PostRamming);
                    rammingStunTimer = RAMMING_STUN_TIMER;
                    // Stop in place
                    SetDestiny(position);
                    stop = true;
                }
            }

            if (HasState(State.PostRamming))
            {
                rammingStunTimer -= deltaTime;
                if (rammingStunTimer <= 0)
                {
                    ClearState(State.PostRamming);
                    stop = false;
                }
            }

            // When the absorber window ends, the stored damage converts into shield fraction. This
            // uses the same scaling as DamageShield, without a cap at 1 here.
            if (this.HasStatusEffect(ShipModule.Get("shipmodule_energy_absorber").weaponType))
            {
                this.absorbingTimer -= deltaTime;
                if (this.absorbingTimer <= 0)
                {
                    this.ClearStatusEffect(ShipModule.Get("shipmodule_energy_absorber").weaponType);
                    this.shieldIntegrity += this.absorbedDamage / Battlefield.TACTICAL_SCALE_HEALTH /
                                            this.blueprint.GetShieldStrength();
                    this.battlefield.PushMessage(new MessageTacticalOnEnergyAbsorber(this, false));
                }
            }

            // Repairs only during a battle that is still running, in fixed steps. A step of 0.1 at
            // 0.95 integrity gives 1.05, clamped to 1.
            if (!battlefield.HasBattleEnded() && hasAutoRepair && hullIntegrity < 1)
            {
                hullRecoverTimer -= deltaTime;
                if (hullRecoverTimer <= 0)
                {
                    hullRecoverTimer = ShipModule.Get("shipmodule_automated_repair_unit").hullRegenerationTimer;
                    hullIntegrity += ShipModule.Get("shipmodule_automated_repair_unit").hullRegeneration;
                    hullIntegrity = hullIntegrity > 1 ? 1 : hullIntegrity;
                }
            }

            if (this.afterburnerTimer > 0f)
            {
                this.afterburnerTimer -= deltaTime;
                if (this.afterburnerTimer <= 0f)
                {
                    this.ClearStatusEffect(ShipModule.Get("shipmodule_augmented_engines").weaponType);
                    this.battlefield.PushMessage(new MessageTacticalOnAfterburner(this, false));
                }
            }

            if (this.matrixShieldTimer > 0f)
            {
                this.matrixShieldTimer -= deltaTime;
                if (this.matrixShieldTimer <= 0)
                {
                    this.ClearStatusEffect(ShipModule.Get("shipmodule_shield_capacitor").weaponType);
                    this.battlefield.PushMessage(new MessageTacticalOnMatrixShield(this, false));
                }
            }

            // Counts down without a lower clamp, so it can end below zero.
            if (this.matrixShieldDelay > 0)
            {
                this.matrixShieldDelay -= deltaTime;
            }

            this.UpdateWeapons(deltaTime);
            this.UpdateSpecials(deltaTime);
            this.RechargeShield(deltaTime);
            this.CheckLeadersStatusEffects();
            // Runs at most once per battle, the first frame hull reaches 20% or less, because
            // kamikazeCheck is cleared before the attempt.
            if (kamikazeCheck && hullIntegrity <= 0.2f)
            {
                kamikazeCheck = false;
                CheckKamikazeAction();
            }

            // Decays by 0.5% plus a flat 0.1 each frame, clamped at 0. For example, 100 becomes
            // 99.4.
            this.incomingPotentialDamage -= this.incomingPotentialDamage * 0.005f + 0.1f;
            if (this.incomingPotentialDamage < 0)
            {
                this.incomingPotentialDamage = 0;
            }

            // Captain AI
            int CURRENT_TURNS = OPT_CAPTAIN_TURNS;
            // The captain runs on one turn in ten, chosen by this ship's offset, and receives ten
            // frames' worth of time so its timers keep pace.
            int reminderTurn = opt_actionsTurn % CURRENT_TURNS;
            if ((battlefield.internalTurn % CURRENT_TURNS) == reminderTurn && !HasState(State.IgnoreCaptain))
            {
                captain.Process(deltaTime * CURRENT_TURNS);
            }

            if (HasState(State.Destroyed))
            {
                // Destroyed due captain IA, no need to process at all
                return;
            }

            base.Process(deltaTime);
        }


        /// <summary>
        /// Builds a status-effect key for each of the leader's bonuses the same way
        /// CheckLeadersStatusEffects does, including the fleet-wide bonus value, and uses it to
        /// decide which entries to pass to ClearStatusEffect.
        /// </summary>
        public void ClearLeadersStatusEffects(Leader leader)
        {
            foreach (string bonus in leader.AllBonuses)
            {
                LeaderBonus lb = LeaderBonus.Get(bonus);
                WeaponType wt = new WeaponType();
                wt.key = lb.key;
                wt.statusIcon = lb.Icon;
                wt.statusTitle = lb.Name;
                wt.statusDescription = lb.Desc;
                wt.maxDamage = this.battlefield.GetLeaderFleetBonus(this.battlefield.ships[(int) this.ownerForce.side],
                    bonus);
                if (!this.statusEffectsData.ContainsKey(wt))
                {
                    ClearStatusEffect(wt);
                }
            }
        }

        /// <summary>
        /// Runs every frame. A colony leader beam bonus becomes an orbiting-attacks effect, and
        /// each tactical bonus of every leader in the task force becomes an effect whose value is
        /// the fleet-wide bonus. A new WeaponType is built on each call, so whether ContainsKey
        /// finds an existing entry depends on WeaponType's equality.
        /// </summary>
        public void CheckLeadersStatusEffects()
        {
            if (ownerForce.faction.colonyLeaderBeamAttackBonus > 0)
            {
                LeaderBonus lb = LeaderBonus.Get(LeaderBonus.TYPE_ORBITING_ATTACKS);
                WeaponType wt = new WeaponType();
                wt.key = lb.key;
                wt.statusIcon = lb.Icon;
                wt.statusTitle = lb.Name;
                wt.statusDescription = lb.Desc;
                wt.maxDamage = ownerForce.faction.colonyLeaderBeamAttackBonus;
                if (!this.statusEffectsData.ContainsKey(wt))
                {
                    AssignStatusEffect(wt);
                }
            }

            foreach (TacticalShip ship in ownerForce.ships)
            {
                Leader leader = ship.baseShip.GetAssignedLeader();
                if (leader != null)
                {
                    foreach (string bonus in leader.AllBonuses)
                    {
                        LeaderBonus lb = LeaderBonus.Get(bonus);
                        if (!lb.IsTactical)
                            continue;
                        WeaponType wt = new WeaponType();
                        wt.key = lb.key;
                        wt.statusIcon = lb.Icon;
                        wt.statusTitle = lb.Name;
                        wt.statusDescription = lb.Desc;
                        wt.maxDamage = this.battlefield.GetLeaderFleetBonus(
                            this.battlefield.ships[(int) this.ownerForce.side], bonus);
                        if (!this.statusEffectsData.ContainsKey(wt))
                        {
                            AssignStatusEffect(wt);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fighters never ram. Otherwise a major civilization's personality sets the odds: with
        /// opportunist and resentful at 0.5 each, chance = 5 + 0.5 × 70 = 40, and a roll above 40
        /// out of 100 cancels. The captain's objective must also be within 18 units.
        /// </summary>
        public void CheckKamikazeAction()
        {
            if (this is TacticalFighter)
                return;
            var target = captain.captainObjective;
            if (target == null)
                return;
            var civ = owner as MajorCivilization;
            if (civ == null)
                return;
            float pres = civ.personality.opportunist + civ.personality.resentful;
            float chance = 5 + (pres / 2) * 70;
            if (battlefield.GetRandomNumber(100) > chance)
                return;
            float dist = (target.position - position).Length();
            if (dist > 18)
                return;
            // Queues a trigger on the ramming state; UpdateWeapons releases it next frame through
            // the weapon's onUseFunc. FireAt(Vec3) skips the range and arc check.
            rammingWeaponState.FireAt(target.position);
        }

        public void RunAction(GameAction action)
        {
            switch (action.actionType)
            {
                case ActionType.TacticalShipSetup:
                    var actionTacticalShipSetup = action as ActionTacticalShipSetup;

                    // Setup appends to any fire points the model config already provided, while an
                    // update replaces the list entirely.
                    this.weaponSidesFirePoints.AddRange(actionTacticalShipSetup.weaponSidesFirePoints);

                    this.shieldOffset = actionTacticalShipSetup.shieldOffset;
                    this.shieldBoundsSize = actionTacticalShipSetup.shieldBoundsSize;

                    this.hullOffset = actionTacticalShipSetup.hullOffset;
                    this.hullBoundsSize = actionTacticalShipSetup.hullBoundsSize;
                    break;
                case ActionType.TacticalShipUpdate:
                    var actionTacticalShipUpdate = action as ActionTacticalShipUpdate;

                    this.weaponSidesFirePoints.Clear();
                    this.weaponSidesFirePoints.AddRange(actionTacticalShipUpdate.weaponSidesFirePoints);
                    break;
            }
        }

        /// <summary>
        /// Called for every released shot. Any firing breaks a phasing cloak or cloaking field,
        /// tells the squadron and restarts that module's cooldown, so the cloak cannot be
        /// re-engaged at once.
        /// </summary>
        public void OnFired()
        {
            if (this.phasingCloak)
            {
                this.ClearState(TacticalObject.State.Concealed);
                this.ClearStatusEffect(ShipModule.Get("shipmodule_phasing_cloak").weaponType);
                this.ownerSquadron.OnShipUncloked();
                var currModule =
                    this.specialModules.Find(s => s.Module.key == "shipmodule_phasing_cloak");
                if (currModule != null)
                {
                    currModule.ResetCooldown();
                }
            }

            if (this.cloakingField)
            {
                this.ClearState(TacticalObject.State.Obscured);
                this.ClearStatusEffect(ShipModule.Get("shipmodule_cloaking_device").weaponType);
                this.ownerSquadron.OnShipUncloked();
                var currModule =
                    this.specialModules.Find(s => s.Module.key == "shipmodule_cloaking_device");
                if (currModule != null)
                {
                    currModule.ResetCooldown();
                }
            }
        }

        /// <summary>
        /// Absolute hull points: total hull times the integrity fraction.
        /// </summary>
        public float GetCurrentHull()
        {
            return this.blueprint.GetTotalHull() * this.hullIntegrity;
        }

        public float GetCurrentShield()
        {
            return this.blueprint.GetShieldStrength() * this.shieldIntegrity;
        }

        /// <summary>
        /// Regeneration in integrity fraction per second: the shield's recharge rate times the
        /// leader bonus, divided by 10. A rate of 0.5 with no leader bonus gives 0.05.
        /// </summary>
        public float GetShieldRegeneration()
        {
            if (this.blueprint.shield == null)
            {
                return 0f;
            }

            float regenFactor = this.blueprint.shield.shieldRechargeRate * this.GetLeaderShieldBonus();
            return regenFactor / 10;
        }

        /// <summary>
        /// Formation bonuses are stored as offsets from 1. When the squadron is deleted, each of
        /// these helpers returns the neutral 1.
        /// </summary>
        public float GetRateOfFireModifier()
        {
            if (ownerSquadron.IsDeleted())
            {
                return 1;
            }

            return ownerSquadron.currentFormation.formationCooldown + 1f;
        }

        public float GetBeamAccuracy()
        {
            if (ownerSquadron.IsDeleted())
            {
                return 1;
            }

            return ownerSquadron.currentFormation.formationAccuracy + 1f;
        }

        public float GetPointDefenseAcurracy()
        {
            if (ownerSquadron.IsDeleted())
            {
                return 1;
            }

            return ownerSquadron.currentFormation.formationPDAccuracy + 1f;
        }

        public float GetBeamDefense()
        {
            if (ownerSquadron.IsDeleted())
            {
                return 1;
            }

            return ownerSquadron.currentFormation.formationDefense + 1f;
        }

        /// <summary>
        /// Has a side effect: when the faction has a shield restoration bonus, each call re-applies
        /// the matching status effect, refreshing its timestamp.
        /// </summary>
        public float GetLeaderShieldBonus()
        {
            TacticalFaction faction = ownerForce.faction;

            if (faction.shieldRestoriationLeaderBonus > 0f)
            {
                WeaponType wt = new WeaponType();
                LeaderBonus lb = LeaderBonus.Get(LeaderBonus.TYPE_SHIELD_RESTORATION);
                wt.key = lb.key;
                wt.statusIcon = lb.Icon;

                AssignStatusEffect(wt);
            }

            return faction.shieldRestoriationLeaderBonus + 1f;
        }

        /// <summary>
        /// Faction beam-defense bonus, plus the special bonus when the attacker belongs to a
        /// monster civilization, returned as a multiplier.
        /// </summary>
        public float GetLeaderBeamDefenseBonus(TacticalShip attacker)
        {
            TacticalFaction faction = ownerForce.faction;

            float beamDefenseLeader = faction.beamDefenseLeaderBonus;

            if (attacker.owner is MonsterCivilization)
            {
                beamDefenseLeader += faction.specialBeamDefenseLeaderBonus;
            }

            return beamDefenseLeader + 1f;
        }

        /// <summary>
        /// Bonuses add up before the 1 is added. A missile with 0.1 general, 0.2 missile and 0.1
        /// anti-monster gives 1.4. Beams and cannons take the larger of the beam and colony
        /// bonuses, so the two never stack.
        /// </summary>
        public float GetLeaderDamageBonus(TacticalShip target, WeaponSlot weapon)
        {
            TacticalFaction faction = ownerForce.faction;

            float totalBonus = faction.weaponMaxDamageLeaderBonus;
            if (weapon.module.subType == "shipmodulesubtype_missile")
            {
                totalBonus += faction.missileDamageLeaderBonus;
                if (target.owner is MonsterCivilization)
                {
                    totalBonus += faction.specialMissileDamageLeaderBonus;
                }
            }

            if (weapon.module.subType == "shipmodulesubtype_beam" || weapon.module.subType == "shipmodulesubtype_cannon")
            {
                totalBonus += Mathf.Max(faction.beamDamageLeaderBonus, faction.colonyLeaderBeamAttackBonus);
            }

            return totalBonus + 1f;
        }

        /// <summary>
        /// Multiplier applied to splash-cluster damage in TakeDamage.
        /// </summary>
        public float GetAoeDamage()
        {
            if (ownerSquadron.IsDeleted())
            {
                return 1f;
            }

            return ownerSquadron.currentFormation.formationAoEReduction + 1f;
        }

        /// <summary>
        /// Formation, afterburner and ramming bonuses add to a base of 1, then everything
        /// multiplies by the speed setting, the tractor beam factor and the battlefield speed
        /// scale. With formation 0.2 and speed 0.5, (1.2) × 0.5 = 0.6 before the last two factors.
        /// </summary>
        public override float GetGenericSpeedModifier()
        {
            float modif = 1f;
            if (!this.ownerSquadron.IsDeleted())
            {
                modif = modif + this.ownerSquadron.currentFormation.formationSpeed;
            }

            if (this.afterburnerTimer > 0)
            {
                modif += afterburnerSpeedMultiplier;
            }

            if (this.HasState(TacticalObject.State.Ramming) && this.rammingWeaponState != null)
            {
                modif += rammingWeaponState.WeaponType.rammingSpeedFactor;
            }

            return modif * currentSpeed * tractorBeamModifier * Battlefield.TACTICAL_SCALE_SPEED;
        }


        /// <summary>
        /// Reverse thrust is half of forward thrust for every ship of this type.
        /// </summary>
        public override float GetReverseThrottle()
        {
            return 0.5f;
        }

        public TacticalFormationType GetSquadronFormation()
        {
            if (ownerSquadron.IsDeleted())
            {
                return null;
            }

            return ownerSquadron.currentFormation;
        }

        /// <summary>
        /// Instant-kill roll for missiles from a ship with the Achilles unit. It only works against
        /// hull classes below 4, the same threshold as IsCapitalShip.
        /// </summary>
        private bool CheckAchillesTargetingUnit(TacticalShip damager)
        {
            if (!damager.hasAchillesTargettingUnit)
                return false;
            if (blueprint.hull.hullClass >= 4)
                return false;
            return (battlefield.GetRandomFloat() <= ShipModule.Get("shipmodule_achilles_targeting_unit").killChance);
        }

        /// <summary>
        /// Resolves one projectile hit. It attributes the attacker, handles repair drones and
        /// misses, applies attacker bonuses, then passes the damage through the matrix shield, the
        /// shield and the hull, each step taking what it can and handing on the excess. Every path
        /// except the destroyed or ended-battle early return goes into the combat result.
        /// Repair-drone heals only log.
        /// </summary>
        public override DamageResult TakeDamage(TacticalProjectile projectile)
        {
            DamageResult result = new DamageResult();
            TacticalShip root_shooter = null;

            if (projectile.owner != null && projectile.owner is TacticalShip)
            {
                root_shooter = projectile.owner as TacticalShip;
            }

            result.weaponSlot = projectile.weapon;
            result.attacker = projectile.owner;
            // MIRV fragments are owned by their parent projectile, so credit goes to the ship that
            // launched the parent.
            if (projectile.WeaponType.isMirvFragment)
            {
                result.attacker = (projectile.owner as TacticalProjectile).owner;
            }

            result.target = this;
            result.tacticalTarget = this;
            // Hits on non-root amoeba parts are credited to the root in the result, and shots from
            // non-root parts count as the root's.
            if (this is TacticalAmoeba && !(this as TacticalAmoeba).isRoot)
            {
                result.target = (this as TacticalAmoeba).root;
            }

            if (projectile.owner is TacticalAmoeba && !(projectile.owner as TacticalAmoeba).isRoot)
            {
                result.attacker = (projectile.owner as TacticalAmoeba).root;
                root_shooter = (projectile.owner as TacticalAmoeba).root;
            }

            if (HasState(State.Destroyed) || battlefield.HasBattleEnded())
            {
                return result;
            }

            // A repair drone's shot heals instead of damaging: 50 damage on a 1000-hull ship adds
            // 0.05 integrity, capped at full.
            if (root_shooter is TacticalRepairDrone)
            {
                //UCP: Repair drones heal instead of doing damage
                hullIntegrity += projectile.Damage / blueprint.GetTotalHull();
                hullIntegrity = Math.Min(1, hullIntegrity);
                if (Client.isUCPLogOn())
                    Client.UCPDebugLog(result.ToDebug(), "TacticalDamage");
                return result;
            }

            if (projectile.IsMiss())
            {
                result.missed = true;
                TacticalCombatResult combatResult = battlefield.combatResult;
                if (Client.isUCPLogOn())
                    Client.UCPDebugLog(result.ToDebug(), "TacticalDamage");
                combatResult.Push(result);
                return result;
            }

            float incomingDamage = projectile.Damage;

            if (result.attacker is TacticalShip)
            {
                incomingDamage *= (result.attacker as TacticalShip).GetLeaderDamageBonus(this, result.weaponSlot);
            }
            
            // A successful roll sets damage to the float maximum and flags the result, so any
            // shield or hull left is overwhelmed.
            if (root_shooter != null && projectile is TacticalMissile && CheckAchillesTargetingUnit(root_shooter))
            {
                result.oneKillShot = true;
                incomingDamage = float.MaxValue;
            }
            
            if (projectile.isSplashCluster)
            {
                incomingDamage *= GetAoeDamage();
            }

            result.incomingDamage = incomingDamage;
            // Any hit that lands drops the phasing concealment and restarts that module's
            // cooldown.
            if (HasState(State.Concealed))
            {
                ClearState(State.Concealed);
                var currModule =
                    specialModules.Find(s => s.Module.key == "shipmodule_phasing_cloak");
                if (currModule != null)
                {
                    currModule.ResetCooldown();
                }
            }

            // Inside a nebula both the matrix shield and the regular shield are bypassed, so all
            // damage goes to the hull.
            if (!HasStatusEffect(WeaponType.Get("weapontype_nebulae")))
            {
                incomingDamage = DamageMatrixShield(incomingDamage, projectile.weapon, ref result, projectile);

                if (this.blueprint.shield != null && !battlefield.turnOffShipShields && incomingDamage > 0)
                {
                    // An active absorber scales beam and cannon damage by the absorption factor,
                    // and stores the scaled amount for conversion into shield when the window
                    // ends.
                    if (HasStatusEffect(ShipModule.Get("shipmodule_energy_absorber").weaponType))
                    {
                        if (projectile.weapon.module.subType == "shipmodulesubtype_cannon" ||
                            projectile.weapon.module.subType == "shipmodulesubtype_beam")
                        {
                            this.absorbedDamage = incomingDamage * absorbtionFactor;
                            incomingDamage *= absorbtionFactor;
                        }
                    }

                    // Any hit that gets past the matrix shield on a shielded ship restarts the
                    // recharge delay, even if the shield is already at zero.
                    this.shieldRechargeCooldown = this.blueprint.shield.shieldCooldown;

                    if (shieldIntegrity > 0f && incomingDamage > 0f)
                    {
                        incomingDamage = DamageShield(incomingDamage, projectile.weapon, ref result, projectile);
                    }
                }
            }

            bool destroyed = false;

            if (incomingDamage > 0f)
            {
                // The structural analyzer bonus applies only to damage that reaches the hull.
                if (root_shooter != null && root_shooter.hasStructuralAnalyzer)
                {
                    incomingDamage *= 1 + ShipModule.Get("shipmodule_structural_analyzer").bonusHullDamage;
                }

                destroyed = DamageHull(incomingDamage, projectile.weapon, ref result);
            }

            result.targetDestroyed = destroyed;

            this.lastDamageResult = result;
            if (root_shooter != null)
                this.UpdateAttackerHistory(root_shooter);

            if (destroyed)
            {
                // The kill is announced only for a one-ship squadron destroyed by a non-fighter
                // ship whose squadron is executing a player-issued attack order.
                if (root_shooter != null && !(root_shooter is TacticalFighter) && !(this is TacticalFighter) &&
                    ownerSquadron != null && ownerSquadron.ships.Count == 1 &&
                    root_shooter.ownerSquadron.currentOrder != null &&
                    root_shooter.ownerSquadron.currentOrder is TacticalOrderAttack &&
                    (root_shooter.ownerSquadron.currentOrder as TacticalOrderAttack).isUserOrder)
                {
                    battlefield.PushMessage(
                        new MessageTacticalNotification("squadron_destroyed_target", root_shooter.blueprint.GetName(),
                            this.blueprint.GetName(), ownerSquadron.ID));
                }

                OnDestroyed();
            }

            battlefield.combatResult.Push(result);

            if (Client.isUCPLogOn())
                Client.UCPDebugLog(result.ToDebug(), "TacticalDamage");
            return result;
        }

        /// <summary>
        /// When a ship with an assigned leader is lost, a notification is sent whose key tells
        /// whether the force is AI-controlled. The task force is told, and the base class finishes
        /// the removal.
        /// </summary>
        public override void OnDestroyed()
        {
            if (baseShip != null && baseShip.GetAssignedLeader() != null)
            {
                int ID;
                if (ownerForce.isAIControlled)
                {
                    ID = ownerSquadron.ID;
                    battlefield.PushMessage(new MessageTacticalNotification("enemy_lead_ship_is_destroyed",
                        blueprint.GetName(), string.Empty, ID));
                }
                else
                {
                    ID = ownerSquadron.ID;
                    battlefield.PushMessage(new MessageTacticalNotification("lead_ship_is_destroyed",
                        blueprint.GetName(), string.Empty, ID));
                }
            }

            ownerForce.OnShipDestroyed(this);

            base.OnDestroyed();
        }

        /// <summary>
        /// Marks the ship retreated, informs the task force, announces it for player one-ship
        /// squadrons and removes the ship from the battlefield. Structures, and factions that can't
        /// retreat, are left untouched.
        /// </summary>
        public void Retreat()
        {
            if (!CanRetreat())
            {
                return;
            }

            AssignState(TacticalObject.State.Retreated);
            ownerForce.OnShipRetreated(this);

            if (ownerSquadron.ships.Count == 1 && !this.ownerForce.isAIControlled)
            {
                int ID = ownerSquadron.ID;
                battlefield.PushMessage(new MessageTacticalNotification("squadron_is_retreated", blueprint.GetName(),
                    string.Empty, ID));
            }

            battlefield.RemoveObject(this, false);
        }

        /// <summary>
        /// Grows with the angle between the ship's facing and the projectile, since sin(yaw/2 +
        /// π/2) equals cos(yaw/2). Head-on (yaw 0) gives 1; from the side (π/2) about 1.29; from
        /// straight behind (π) 1 + SHIELD_FLANKING_DAMAGE_MULTIPLIER.
        /// </summary>
        private float GetShieldFlankingDamageBonus(TacticalProjectile projectile)
        {
            var rot = TacticalHelpers.DeltaAngleTo(this, projectile);
            float v = (float) Math.Sin(rot.yaw / 2 + Math.PI / 2);
            return 1f + (1 - v) * SHIELD_FLANKING_DAMAGE_MULTIPLIER;
        }

        public static float SHIELD_FLANKING_DAMAGE_MULTIPLIER = 1f;

        //Returns excess damage
        private float DamageMatrixShield(float weaponPower, WeaponSlot weapon, ref DamageResult result,
            TacticalProjectile projectile)
        {
            // Passes damage through untouched when the matrix shield is down or expired, and for
            // shield-penetrating weapons unless this ship has a hard shield.
            if (this.matrixShieldHP <= 0 || this.matrixShieldTimer <= 0)
            {
                return weaponPower;
            }

            if (weapon.WeaponType.shieldPenetration && !hasHardShield)
            {
                return weaponPower;
            }

            float totalDmg;

            // Enveloping weapons add the modifier's extra shield damage on top of the flanking
            // factor.
            if (weapon.IsEnveloping())
            {
                totalDmg = GetShieldFlankingDamageBonus(projectile) +
                           (ShipModuleModType.Get("modifier_enveloping").shieldDamage - 1f);
            }
            else
            {
                totalDmg = GetShieldFlankingDamageBonus(projectile);
            }

            float totalWeaponPower = weaponPower * totalDmg;
            result.flankingMultiplier = totalDmg;
            float excessDamage = 0f;
            float integrity = this.matrixShieldHP;

            // Excess is scaled back into unscaled weapon damage before it reaches the regular
            // shield. Power 100 at factor 1.5 is 150 against 90 HP, giving (150 - 90) / 1.5 = 40
            // passed on and 0 HP left.
            if (totalWeaponPower >= integrity)
            {
                excessDamage = (totalWeaponPower - integrity) / totalDmg;
                this.matrixShieldHP = 0f;
            }
            else
            {
                this.matrixShieldHP = integrity - totalWeaponPower;
            }

            result.shieldHit = true;
            result.shieldDamageTaken = (totalWeaponPower - excessDamage);

            return excessDamage;
        }

        //Returns excess damage
        private float DamageShield(float weaponPower, WeaponSlot weapon, ref DamageResult result,
            TacticalProjectile projectile)
        {
            // Same bypass rules as the matrix shield, and nothing is absorbed once the shield is
            // empty.
            if (this.shieldIntegrity <= 0f || this.blueprint.shield == null ||
                weapon.WeaponType.shieldPenetration && !hasHardShield)
            {
                return weaponPower;
            }

            float excessDamage = 0f;
            float shieldDamageReduction = this.blueprint.GetShieldDamageReduction();
            float inputPower = weaponPower;

            // A flat reduction per hit that can't lower damage below 1, or below the original
            // amount when that is under 1. Power 10 against a reduction of 12 leaves 1; power 0.5
            // leaves 0.5.
            float vanished = Math.Min(inputPower, 1f);
            inputPower = Math.Max(inputPower - shieldDamageReduction, vanished);

            float totalDmg;
            if (weapon.IsEnveloping())
            {
                totalDmg = GetShieldFlankingDamageBonus(projectile) +
                           (ShipModuleModType.Get("modifier_enveloping").shieldDamage - 1f);
            }
            else
            {
                totalDmg = GetShieldFlankingDamageBonus(projectile);
            }

            inputPower *= totalDmg;
            result.flankingMultiplier = totalDmg;
            // Compared in absolute shield points. A hit that breaks the shield empties it and
            // returns the overflow divided by the flanking factor.
            float integrity = this.GetCurrentShield();
            float maxIntegrity = this.blueprint.GetShieldStrength();
            if (inputPower >= integrity)
            {
                excessDamage = (inputPower - integrity) / totalDmg;
                this.shieldIntegrity = 0f;
            }
            else
            {
                // A smaller hit lowers the integrity fraction by the damage, scaled by the health
                // scale and the maximum strength.
                this.shieldIntegrity -= inputPower / Battlefield.TACTICAL_SCALE_HEALTH / maxIntegrity;
            }

            result.shieldHit = true;
            result.shieldDamageAbsorved = Math.Min(shieldDamageReduction, inputPower);
            result.shieldDamageTaken = inputPower / maxIntegrity;
            result.rawShieldDamageTaken = inputPower;
            result.shieldRemaining = this.shieldIntegrity * maxIntegrity;

            return excessDamage;
        }


        //The return determine if the target is destroyed
        private bool DamageHull(float weaponPower, WeaponSlot weapon, ref DamageResult result)
        {
            // Armor applies only when the attacker is a ship; other sources hit at full damage.
            float damageMultiplier = result.attacker is TacticalShip
                ? this.GetDamageMultiplier(weapon, result.attacker as TacticalShip)
                : 1f;

            float fixedDamage = weaponPower * damageMultiplier;
            float damageTaken = fixedDamage / blueprint.GetTotalHull();

            // The hull fraction lost is damage over total hull, further divided by the health
            // scale. The 0.001 threshold treats a sliver of remaining hull as destroyed.
            this.hullIntegrity -= damageTaken / Battlefield.TACTICAL_SCALE_HEALTH;
            result.rawHullDamageTaken = fixedDamage;
            result.hullDamageTaken = damageTaken;
            result.hullRemaining = this.hullIntegrity;
            return this.hullIntegrity <= 0.001f;
        }

        /// <summary>
        /// Penetration divided by this ship's armor resilience, multiplied by the heavy armor
        /// factor when fitted. No armor counts as 1. The result is floored at
        /// ARMOR_PENETRATION_LOWER_CAP: penetration 2 against armor 4 gives 0.5, raised to 0.75.
        /// </summary>
        public float GetDamageMultiplier(WeaponSlot weapon, TacticalShip attacker)
        {
            if (attacker == null)
            {
                return 1f;
            }

            float totalArmor = 0f;
            float armorPenetration = weapon.ArmorPenetration;

            if (this.blueprint.armor != null)
            {
                totalArmor += this.blueprint.armor.resilience;
            }

            if (this.hasHeavyArmor)
            {
                totalArmor *= ShipModule.Get("shipmodule_heavy_armor").resilienceMultiplier;
            }

            if (totalArmor == 0f)
            {
                totalArmor = 1f;
            }

            return Math.Max(armorPenetration / totalArmor, ARMOR_PENETRATION_LOWER_CAP);
        }

        public float GetDamageReduction(WeaponSlot weapon)
        {
            float result = 0f;

            result = result - weapon.ArmorPenetration;

            if (result < 0f)
            {
                result = 0f;
            }
            else if (result > 1f)
            {
                result = 1f;
            }

            return result;
        }

        /// <summary>
        /// Structures can never retreat; other ships can only when their faction allows it.
        /// </summary>
        public bool CanRetreat()
        {
            if (!this.blueprint.hull.isStructure && this.ownerForce.faction.canRetreat)
            {
                return true;
            }

            return false;
        }

        public bool CanMove()
        {
            return !this.blueprint.hull.isStructure;
        }

        public bool IsOwnedBy(int civID)
        {
            return this.ownerForce.owner.ID == civID;
        }

        /// <summary>
        /// Manual weapons count only when flagged fireOnce; point defense counts like any other
        /// weapon here.
        /// </summary>
        public bool CanFireAnyWeapon()
        {
            for (int i = 0; i < this.weapons.Count; i++)
            {
                if (this.weapons[i].ReadyToFire())
                {
                    if (this.weapons[i].autoCast == false && this.weapons[i].fireOnce == false)
                    {
                        continue;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike weaponsMaxRange, this is recomputed on every call from the current Range values.
        /// </summary>
        public float GetMaxWeaponRange()
        {
            float max = 0f;
            for (int i = 0; i < this.weapons.Count; i++)
            {
                if (this.weapons[i].Range > max)
                {
                    max = this.weapons[i].Range;
                }
            }

            return max;
        }

        /// <summary>
        /// Counts slots, not guns, and leaves out point defense. Two of three slots ready gives
        /// 0.67; a ship without such slots reports 0.
        /// </summary>
        public float GetWeaponSlotsReadyToFirePercent()
        {
            int totalCount = 0;
            int readyCount = 0;
            for (int i = 0; i < this.weapons.Count; i++)
            {
                WeaponState state = this.weapons[i];
                if (!state.IsPointDefense())
                {
                    totalCount += 1;
                    if (state.ReadyToFire())
                    {
                        readyCount += 1;
                    }
                }
            }

            if (totalCount == 0)
            {
                return 0f;
            }

            return (float) readyCount / totalCount;
        }

        public bool IsLeader(bool isFinalLeader = false)
        {
            if (isFinalLeader)
            {
                return !ownerSquadron.IsDeleted() && ownerSquadron.leadShip == this;
            }
            else
            {
                return !ownerSquadron.IsDeleted() && ownerSquadron.leadShip == this;
            }
        }

        /// <summary>
        /// Returns the point-defense modifier's range factor, not a distance.
        /// </summary>
        public float GetPointDefenseRange()
        {
            ShipModuleModType modifier = ShipModuleModType.Get("modifier_point_defense");
            float rangeFacotr = modifier.rangeFactor;

            return rangeFacotr;
        }

        /// <summary>
        /// Class 4 and above is capital, the same boundary at which the Achilles instant kill stops
        /// working.
        /// </summary>
        public bool IsCapitalShip()
        {
            return blueprint.hull.hullClass >= 4;
        }

        /// <summary>
        /// Pushes this ship away from the lead ships of other squadrons whose hull class is the
        /// same or larger. Positions are projected ahead along the velocity, and height is ignored.
        /// </summary>
        public Vec3 GetSquadronAvoidForce()
        {
            Vec3 avoidForce = Vec3.zero;

            float halfShipLen = longValue / 2f;

            for (int i = 0; i < battlefield.squadrons.Count; i++)
            {
                TacticalSquadron squadron = battlefield.squadrons[i];

                if (squadron.leadShip == null)
                {
                    continue;
                }

                if (blueprint.hull.hullClass > squadron.leadShip.blueprint.hull.hullClass)
                {
                    continue;
                }

                if (squadron == ownerSquadron)
                {
                    continue;
                }

                float halfSquadronLen = squadron.leadShip.longValue / 2f;

                Vec3 myPos = this.position + this.velocity * halfShipLen;
                Vec3 enemyPos = squadron.leadShip.position + this.velocity * halfSquadronLen;

                myPos.y = 0;
                enemyPos.y = 0;

                Vec3 avoidVec = myPos - enemyPos;

                float dist = avoidVec.Length();

                // The allowed distance is the sum of the half-lengths times AVOID_SQ_RADIUS.
                // Half-lengths of 2 and 3 give 15, so a distance of 6 yields a strength of (15 -
                // 6) / 15 = 0.6.
                float distAllowed = (halfSquadronLen + halfShipLen) * AVOID_SQ_RADIUS;
                if (dist < distAllowed)
                {
                    Rot2 baseRot = new Rot2(avoidVec);
                    Rot2 forward = new Rot2(Vec3.zero - Heading());
                    Rot2 delta = TacticalHelpers.DeltaAngle(baseRot, forward);

                    // Turns the push sideways relative to the ship's heading by a fraction of the
                    // angle left to 90°, so ships slide past each other instead of braking
                    // head-on.
                    baseRot.yaw += (Mathf.PI / 2f - Math.Abs(delta.yaw)) * Math.Sign(delta.yaw) *
                                   AVOID_SQ_DISPLACE_FACTOR;

                    avoidForce = baseRot.Direction() * ((distAllowed - dist) / distAllowed);
                }
            }

            return avoidForce;
        }

        /// <summary>
        /// Probes points ahead of the ship in the coarse avoid grid and steers away from the first
        /// ship or obstacle found. The result is cached so the next call returns it without
        /// recomputing.
        /// </summary>
        public virtual Vec3 GetShipAvoidForce()
        {
            if (recycleAvoidForce == true)
            {
                recycleAvoidForce = false;
                return lastAvoidForce;
            }

            Vec3 avoidForce = Vec3.zero;

            // Probe reach grows with speed: a ship 4 long at half its top speed uses 2 units;
            // length is floored at 2 for small craft.
            float trailingVal = Math.Max(longValue, 2f) * (velocity.Length() / maxVelocity);

            avoidPoints[0] = position;
            for (int i = 1; i < AVOID_POINTS.Length; i++)
            {
                avoidPoints[i] = position +
                                 new Vec3(AVOID_POINTS[i] * trailingVal + AVOID_POINTS_ADD, 0f, 0f) * rotation;
            }

            // Ships above hull class 2 also probe along both edges of their width; smaller ships
            // probe only the centre line.
            bool isSmallShip = baseShip == null ||
                               !(baseShip.blueprint.hull.hullClass > 2);

            if (!isSmallShip)
            {
                avoidPointsRight[0] = position + new Vec3(0f, 0f, wideValue / 2) * rotation;
                for (int i = 1; i < AVOID_POINTS.Length; i++)
                {
                    avoidPointsRight[i] = position +
                                          new Vec3(AVOID_POINTS[i] * trailingVal + AVOID_POINTS_ADD, 0f,
                                              wideValue / 2) * rotation;
                }

                avoidPointsLeft[0] = position + new Vec3(0f, 0f, -wideValue / 2) * rotation;
                for (int i = 1; i < AVOID_POINTS.Length; i++)
                {
                    avoidPointsLeft[i] = position +
                                         new Vec3(AVOID_POINTS[i] * trailingVal + AVOID_POINTS_ADD, 0f,
                                             -wideValue / 2) * rotation;
                }
            }

            Vec3 bigger = Vec3.one * 1.2f;
            for (int n = 0; n < AVOID_POINTS.Length; n++)
            {
                Vec3 toCheck = avoidPoints[n];
                Vec3 toCheckLeft = avoidPointsLeft[n];
                Vec3 toCheckRight = avoidPointsRight[n];
                // Grid of 120 × 120 cells of 5 units each, centred on the origin. x = 12, z = -7
                // maps to (2 + 60) + (-2 + 60) × 120 = 7022. Points outside the grid are skipped.
                int index = (int) Math.Floor(toCheck.x / 5) + 60 +
                            (((int) Math.Floor(toCheck.z / 5) + 60) * 120);
                if (index < 0 || index >= this.battlefield.avoidGrid.Length)
                {
                    continue;
                }

                Battlefield.AvoidCell avoid = this.battlefield.avoidGrid[index];
                // Cells with no squadron (ID 0) or only this ship's squadron are ignored.
                if (avoid.squadronID != this.ownerSquadron.ID && avoid.squadronID != 0)
                {
                    for (int shipi = 0; shipi < avoid.shipsCount; shipi++)
                    {
                        TacticalShip checkShip = avoid.ships[shipi];
                        if (checkShip.state == TacticalObject.State.Destroyed)
                        {
                            continue;
                        }

                        if (checkShip.ownerSquadron == ownerSquadron)
                        {
                            continue;
                        }

                        if (HasState(State.Ramming) && checkShip.BattlefieldSide != BattlefieldSide)
                        {
                            continue;
                        }

                        // Larger ships ignore smaller non-structure ships, leaving the smaller one
                        // to move aside. A ramming ship ignores enemy ships so it doesn't swerve
                        // away from its target.
                        if (blueprint.hull.hullClass > checkShip.blueprint.hull.hullClass &&
                            !checkShip.blueprint.hull.isStructure)
                        {
                            continue;
                        }

                        if (ignoreAvoidanceAgainst != null && checkShip.ID == ignoreAvoidanceAgainst.ID)
                        {
                            continue;
                        }

                        Vec3 avoidCandidate = toCheck - checkShip.position;

                        // Collision boxes are enlarged by 20% plus AVOID_RADIUS_ADD. For larger
                        // ships a hit on either edge probe counts too.
                        if (!checkShip.CheckPointCollisionScaled(toCheck, bigger, AVOID_RADIUS_ADD))
                        {
                            if (isSmallShip == false)
                            {
                                if (!checkShip.CheckPointCollisionScaled(toCheckLeft, bigger, AVOID_RADIUS_ADD) &&
                                    !checkShip.CheckPointCollisionScaled(toCheckRight, bigger, AVOID_RADIUS_ADD))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // Steers between straight away from the blocker and the current heading.
                        // Vertical push is reduced for tall blockers.
                        avoidForce += (avoidCandidate.Normal() + Heading()).Normal();
                        avoidForce.y /= Math.Max(checkShip.tallValue, 1f);
                        avoidForce = avoidForce.Normal();
                        // Setting n ends the probe loop after this iteration; the check below also
                        // skips the obstacle scan for the current probe.
                        n = AVOID_POINTS.Length; // Exit from the outer loop
                        break;
                    }
                }

                if (n == avoidPoints.Length)
                {
                    continue;
                }

                for (int ni = 0; ni < avoid.obstaclesCount; ni++)
                {
                    TacticalObstacle obstacle = avoid.obstacles[ni];
                    Vec3 avoidCandidate = toCheck - obstacle.position;

                    if (!obstacle.CheckPointCollisionScaled(toCheck, bigger, AVOID_RADIUS_ADD))
                    {
                        if (isSmallShip == false)
                        {
                            if (!obstacle.CheckPointCollisionScaled(toCheckLeft, bigger, AVOID_RADIUS_ADD) &&
                                !obstacle.CheckPointCollisionScaled(toCheckRight, bigger, AVOID_RADIUS_ADD))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Obstacle avoidance keeps 30% of the vertical component, so ships mostly go
                    // around obstacles rather than over them.
                    Vec3 danger = avoidCandidate.Normal() + Heading();
                    danger.y *= AVOID_OBSTACLE_KILL_Y;
                    danger = danger.Normal();
                    avoidForce += danger;
                    n = AVOID_POINTS.Length; // Exit from the outer loop
                    break;
                }
            }

            if (avoidForce.Length() > 1f)
            {
                avoidForce = avoidForce.Normal();
            }

            recycleAvoidForce = true;
            lastAvoidForce = avoidForce;
            return avoidForce;
        }

        /// <summary>
        /// Keeps squadron mates apart. The horizontal part of the separation is cut to 10% before
        /// normalizing, so the push is mostly vertical: an offset of (1, 0.5, 0) becomes (0.1, 0.5,
        /// 0), pointing mainly upward.
        /// </summary>
        public virtual Vec3 GetInterSquadronAvoidForce()
        {
            Vec3 avoidForce = Vec3.zero;
            float avoidBoundaryRadius = longValue > wideValue ? longValue : wideValue;

            List<TacticalShip> ships = ownerSquadron.ships;
            for (int i = 0; i < ships.Count; i++)
            {
                TacticalShip otherShip = ships[i];
                if (otherShip == this)
                {
                    continue;
                }

                Vec3 avoidCandidate = position - otherShip.position;
                float dist = avoidCandidate.LengthSq();
                if (dist < avoidBoundaryRadius)
                {
                    avoidCandidate.x *= 0.1f;
                    avoidCandidate.z *= 0.1f;

                    avoidForce += avoidCandidate.Normal();
                }
            }

            if (avoidForce.Length() > 1f)
            {
                avoidForce = avoidForce.Normal();
            }

            return avoidForce;
        }

        /// <summary>
        /// The lead ship steers as usual. Hulls that don't look at their objective face their
        /// movement direction, or keep their heading when nearly still. Others blend the base
        /// heading with the follow force, damped by HEADING_SQFORCE_SMOOTHNESS.
        /// </summary>
        public override Vec3 HeadingForce()
        {
            if (this.IsLeader())
            {
                return base.HeadingForce();
            }

            if (!blueprint.hull.lookTowardsObjective)
            {
                if (velocity.Length() > 0.01f)
                    return velocity.Normal();

                return Heading();
            }

            return (base.HeadingForce() +
                    this.GetFollowForce() * this.GetFollowForce() / TacticalShip.HEADING_SQFORCE_SMOOTHNESS).Normal();
        }

        /// <summary>
        /// Vector toward this ship's formation slot, limited to FOLLOW_FORCE_CLAMP: a slot 8 units
        /// away pulls with length 5.
        /// </summary>
        public virtual Vec3 GetFollowForce()
        {
            Vec3 pos = this.GetSquadronOffset() - this.position;
            if (pos.Length() > FOLLOW_FORCE_CLAMP)
            {
                pos = pos.Normal() * FOLLOW_FORCE_CLAMP;
            }

            return pos;
        }

        /// <summary>
        /// Recomputed only on this ship's force turn. Between those turns it returns opt_lastForce,
        /// the field GetForceVector also writes.
        /// </summary>
        public override Vec3 GetBrakeForce()
        {
            if (((battlefield.internalTurn + opt_forceTurn) % OPT_FORCE_TURNS) != 0)
            {
                return opt_lastForce;
            }

            Vec3 brakeForce = base.GetBrakeForce();
            if (avoidanceActive && !DISABLE_AVOIDANCE)
            {
                brakeForce += this.GetShipAvoidForce() * AVOID_FORCE;
            }

            if (this.intersquadronAvoidanceActive && !DISABLE_AVOIDANCE)
            {
                brakeForce += this.GetInterSquadronAvoidForce() * AVOID_INTERSQ_FORCE;
            }

            opt_lastForce = brakeForce;
            return brakeForce;
        }

        /// <summary>
        /// Sums avoidance, formation following, squadron spacing, seeking and the ramming auto-aim.
        /// It is recomputed on the staggered turns only, as GetBrakeForce is.
        /// </summary>
        public override Vec3 GetForceVector()
        {
            if (((battlefield.internalTurn + opt_forceTurn) % OPT_FORCE_TURNS) != 0)
            {
                return opt_lastForce;
            }

            Vec3 force = Vec3.zero;

            if (avoidanceActive && !DISABLE_AVOIDANCE)
            {
                force += this.GetShipAvoidForce() * AVOID_FORCE;
            }

            // Strong avoidance weakens the other pulls. An avoid force of length 1 makes the
            // divisor 2, cutting seeking in half and following to a quarter, since following is
            // divided twice.
            float avoidMultiplicator = (force.Length() * AVOID_KILL_STEERING) + 1;

            // Followers stay on their slot unless the squadron is free to engage, in which case
            // they rely on seeking alone.
            if (!IsLeader(true) && !ownerSquadron.isFreeToEngage)
            {
                force += (this.GetFollowForce() * FOLLOW_FORCE) / avoidMultiplicator / avoidMultiplicator;
            }

            if (this.intersquadronAvoidanceActive && !DISABLE_AVOIDANCE)
            {
                force += this.GetInterSquadronAvoidForce() * AVOID_INTERSQ_FORCE;
            }

            force += this.GetSeekForce() * SEEK_FORCE / avoidMultiplicator;

            // Ramming auto-aim (aims at ramming target until it is destroyed or until ship loses autoaim, then falls back to heading movement)
            if (HasState(State.Ramming) && rammingTarget != null)
            {
                // Steers straight at the current ramming target, weighted separately in height and
                // on the horizontal plane.
                Vec3 autoAimForce = (rammingTarget.position - this.position).Normal();
                autoAimForce.y *= rammingWeaponState.WeaponType.autoAimForceY;
                autoAimForce.x *= rammingWeaponState.WeaponType.autoAimForceXZ;
                autoAimForce.z *= rammingWeaponState.WeaponType.autoAimForceXZ;
                force += autoAimForce;
            }

            opt_lastForce = force;
            return force;
        }

        /// <summary>
        /// Ignored while jumping. The target is clamped to the battlefield and shifted to the
        /// squadron's height. A lead ship whose new heading differs from the old one by more than
        /// the formation's reorderAt angle reorders the squadron. Any exception is swallowed and
        /// reported as false.
        /// </summary>
        public override bool SetDestiny(Vec3 targetPos, float? speedFactor = null)
        {
            try
            {
                if (this.HasState(State.FTLJumping))
                {
                    return false;
                }


                targetPos = battlefield.ClampPos(targetPos);
                // Regroup squadron if target location changes
                bool regroupRequired = false;
                if (this.IsLeader())
                {
                    Rot2 angularDeltaTarget = TacticalHelpers.DeltaAngle(new Rot2(this.targetPos - this.position),
                        new Rot2(targetPos - this.position));
                    if (Math.Abs(angularDeltaTarget.yaw) >
                        ownerSquadron.currentFormation.reorderAt * Mathf.Deg2Rad)
                    {
                        regroupRequired = true;
                    }
                }

                targetPos.y += ownerSquadron.GetSquadronY();
                targetPos.y = Math.Min(targetPos.y, 2.5f) * Math.Sign(targetPos.y);

                if (regroupRequired)
                {
                    this.ownerSquadron.ReOrder(targetPos);
                }

                bool rv = base.SetDestiny(targetPos, speedFactor);
                // Ships slow on arrival unless the squadron carries an orbitToRight navigation
                // note, which keeps them moving through the point.
                desaccelerateOnReach = true;
                if (ownerSquadron.navigationNotes.ContainsKey("orbitToRight"))
                {
                    desaccelerateOnReach = false;
                }

                return rv;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// World position of this ship's formation slot, or the origin once the squadron is
        /// deleted.
        /// </summary>
        public Vec3 GetSquadronOffset()
        {
            if (!ownerSquadron.IsDeleted())
            {
                return ownerSquadron.GetSquadronOffset(this);
            }

            return new Vec3(0, 0, 0);
        }

        /// <summary>
        /// Collision offset and bounds come from the shield shape of the model config.
        /// </summary>
        public override Vec3? GetCollisionOffest()
        {
            return this.shieldOffset;
        }

        public override Vec3? GetCollisionBounds()
        {
            return this.shieldBoundsSize;
        }

        /// <summary>
        /// Sums DPS only for slots facing exactly Front, Rear or Sides; slots with any other facing
        /// combination are not counted.
        /// </summary>
        public void CalculateMorePowerfullSide()
        {
            float front = 0f;
            float rear = 0f;
            float sides = 0f;
            foreach (WeaponState state in weapons)
            {
                if (state.weaponSlot.facing == Side.Front)
                {
                    front += state.weaponSlot.DPS;
                }
                else if (state.weaponSlot.facing == Side.Rear)
                {
                    rear += state.weaponSlot.DPS;
                }
                else if (state.weaponSlot.facing == Side.Sides)
                {
                    sides += state.weaponSlot.DPS;
                }
            }

            // Rear must strictly beat both others. Front then wins only with strictly more than
            // Sides, so front 10 and sides 10 resolve to Sides.
            if (rear > front && rear > sides)
            {
                this.powerSide = Side.Rear;
            }
            else if (front > sides && front >= sides)
            {
                this.powerSide = Side.Front;
            }
            else
            {
                this.powerSide = Side.Sides;
            }
        }

        /// <summary>
        /// Keys containing "bonus" are flagged as bonuses. Re-applying replaces the entry with the
        /// current battlefield time.
        /// </summary>
        public void AssignStatusEffect(WeaponType wt)
        {
            bool isBonus = false;
            if (wt.key.Contains("bonus"))
            {
                isBonus = true;
            }

            float time = this.battlefield.time;
            StatusData data = new StatusData(wt, time, isBonus);
            this.statusEffectsData[wt] = data;
        }

        public void ClearStatusEffect(WeaponType wt)
        {
            if (this.HasStatusEffect(wt))
            {
                this.statusEffectsData.Remove(wt);
            }
        }

        public bool HasStatusEffect(WeaponType wt)
        {
            return this.statusEffectsData.ContainsKey(wt);
        }

        /// <summary>
        /// Returns a snapshot list rather than the live collection, so callers can iterate it while
        /// the battle thread keeps changing effects.
        /// </summary>
        public List<StatusData> GetStatusEffects()
        {
            // The interface copies the effects on the main thread while the battle's thread changes them
            lock (battlefield)
            {
                return new List<StatusData>(this.statusEffectsData.Values);
            }
        }
        
        /// <summary>
        /// Considered overkilled once the damage already heading its way is at least twice its
        /// current shield plus hull.
        /// </summary>
        public override bool IsOverKilled()
        {
            return this.incomingPotentialDamage >= (this.GetCurrentShield() + this.GetCurrentHull()) * 2f;
        }

        public override string DebugShortName()
        {
            return baseBlueprint.GetName();
        }

        /// <summary>
        /// Reads global tuning from a YAML mapping. Only the two listed keys are applied and any
        /// others are ignored; a null mapping is logged and changes nothing.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                UnityEngine.Debug.LogError("Unable to deserialize null mapping");
                return;
            }
            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar) entry.Key).Text)
                {
                    case "ACCURACY_MODIFIER_BY_SPEED":
                        ACCURACY_MODIFIER_BY_SPEED = Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "ARMOR_PENETRATION_LOWER_CAP":
                        ARMOR_PENETRATION_LOWER_CAP = Utils.ParseFloat(entry.Value.ToString());
                        break;
                }
            }
        }
    }
}
