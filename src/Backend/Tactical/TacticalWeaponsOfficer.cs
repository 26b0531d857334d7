using GameCore.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Backend.Tactical
{
#if UNITY_EDITOR
    using UnityEngine;
#endif
    
    [GameDataAttribute()]
    public class TacticalWeaponsOfficer
    {
        public const float INTEGRITY_TO_TRIGGER_RAPAIR = 0.80f;
        public TacticalCaptainAI captain;

        public float SPECIAL_MODULE_RANGE = 40.0f;

        public TacticalWeaponsOfficer()
        { }

        public TacticalWeaponsOfficer(TacticalCaptainAI captain)
        {
            this.captain = captain;
            this.bf = captain.ship.battlefield;
        }

        private Battlefield bf;

        public static bool DISABLE_POINT_DEFENSE = false;
        public TacticalShip Ship { get { return this.captain.ship; } }

        public void TakeActions()
        {
            if (!DISABLE_POINT_DEFENSE)
            {
                while (TryPointDefense()) {}
            }

            if (this.Ship.IsLeader(false))
                this.TryUseSpecialModules();

            this.TryEngageTargets();
        }

        public void TryEngageTargets()
        {
            if (this.Ship.ceaseFire)
                return;

            if (this.Ship.battlefield.turnOffShipFire)
                return;

            if (this.Ship is TacticalRepairDrone)
                return;

            if (!this.Ship.CanFireAnyWeapon())
                return;

            var targets = this.Ship.battlefield.grid.GetEnemyShipsOnRadio(Ship, Ship.weaponsMaxRange);

            if (targets.Count <= 0)
                return;

            TacticalShip priorityTarget = GetPriorityTarget(false);

            foreach (var weaponState in this.Ship.weapons)
            {
                if (!weaponState.autoCast && !weaponState.fireOnce && !Ship.battlefield.isSimulatedBattle)
                    continue;

                if (!weaponState.ReadyToFire())
                    continue;

                if (weaponState.IsPointDefense())
                    continue;

                if(!this.Ship.canFireBombs && weaponState.Module.CanBombard(Fleets.ColonyAttackType.AnyBomb))
                    continue;

                TacticalShip target = null;
                if (weaponState.focusTarget != null)
                {
                    if (weaponState.IsWeaponInRange(weaponState.focusTarget))
                        target = weaponState.focusTarget;
                }
                else 
                {
                    if ( priorityTarget != null && weaponState.IsWeaponInRange(priorityTarget)) 
                        target = priorityTarget;

                    if (target == null || (target.IsOverKilled() || target.HasState(TacticalObject.State.Untargeteable) || !weaponState.IsWeaponInRange(target)))
                    {
                        if (weaponState.WeaponType.className == "TacticalTorpedo")
                        {
                            target = GetLargestEnemyForTorpedo(weaponState, targets);
                        }
                        else
                        {
                            target = GetCloseEnemyForWeapon(weaponState, targets);
                        }
                    }
                }

                if (target != null)
                {
                    if (weaponState.FireAt(target))
                    {
                        weaponState.fireOnce = false;
                        if (weaponState.WeaponType.className != "TacticalTorpedo")
                        {
                            target.incomingPotentialDamage += Math.Max(1.0f, weaponState.GetDamage(0.5f) - target.blueprint.GetShieldDamageReduction()) * weaponState.weaponSlot.count * weaponState.WeaponType.weaponSteps;
                        }
                        else
                        {
                            target.incomingPotentialDamage += 1;
                        }

                        if (this.Ship is TacticalFighter)
                        {
                            var fighter = this.Ship as TacticalFighter;
                            fighter.AddShoot();
                        }

                    }
                }
            }
        }

        public TacticalShip GetPriorityTarget(bool focusFire)
        {
            if (this.captain.captainObjective == null || this.captain.captainObjective.state == TacticalObject.State.Destroyed)
                return null; 

            TacticalShip priorityTarget = null;

            if (!this.captain.captainObjective.IsOverKilled())
            {
                priorityTarget = this.captain.captainObjective;
            }
            else
            {
                var targets = new List<TacticalShip>();

                if (this.captain.captainObjective != null && !this.captain.captainObjective.ownerSquadron.IsDeleted())
                {
                    foreach (var target in this.captain.captainObjective.ownerSquadron.ships)
                    {
                        if (ReferenceEquals(target, this.captain.captainObjective))
                            continue;

                        if (target.IsOverKilled())
                            continue;

                        targets.Add(target);
                    }
                }

                if (targets.Count > 0)
                {
                    int idx = Ship.battlefield.GetRandomNumber(0, targets.Count);
                    priorityTarget = targets[idx];
                }
            }

            if (priorityTarget == null && focusFire)
            {
                priorityTarget = this.captain.captainObjective;
            }

            return priorityTarget;
        }

        public bool TryPointDefense()
        {
            TacticalShip.WeaponState wState = null;
            List<TacticalObject> targets = new List<TacticalObject>();

            if (this.Ship is TacticalFighter && !(this.Ship is TacticalRepairDrone)) 
            {
                if (this.Ship.weapons.Count == 0)
                    return false;

                wState = this.Ship.weapons[0];
                targets = this.bf.grid.GetEnemyShipsOnRadio(this.Ship, wState.Range);
            }
            else 
            {
                wState 
                        = this.Ship.weapons.FirstOrDefault(
                            w => w.ReadyToFire() && w.IsPointDefense()
                          );
                if (wState == null)
                    return false;

                targets = this.bf.grid.GetEnemyPDTargeteableOnRadio(this.Ship, wState.Range);
            }

            var tgt = targets.Where(t => !t.IsOverKilled()).FirstOrDefault();
            if (tgt == null)
                return false;

            if (this.Ship is TacticalFighter)
            {
                var fighter = this.Ship as TacticalFighter;
                bool fired = this.FireTarget(wState, tgt);
                if (fired)
                    fighter.AddShoot();

                return fired;
            }

            return this.FireTarget(wState, tgt);
        }

        private void TryUseSpecialModules()
        {
            if (this.Ship.ownerSquadron.currentOrder is TacticalOrderUseModule)
                return;

            for (int i = 0; i < this.Ship.specialModules.Count; i++)
            {
                var wState = Ship.specialModules[i];

                if (!wState.ReadyToFire())
                    continue;

                if (wState.WeaponType.onEvalueteFunc == null)
                    continue;
                
                if (wState.autoCast || wState.Module.IsPassiveSpecial() ||
                    Ship.ownerForce.forceAutocast)
                {
                    MethodInfo method = this.GetType().GetMethod(wState.WeaponType.onEvalueteFunc, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (method == null)
                    {
                        UnityEngine.Debug.LogError("Special func not found " + wState.WeaponType.onEvalueteFunc);
                        continue;
                    }
                    method.Invoke(this, new object[] { wState });
                }
            }
        }

        private bool FireTarget(TacticalShip.WeaponState weaponState, TacticalObject target)
        {
            if (target is TacticalProjectile)
            {
                var projectile = target as TacticalProjectile;
                if ((projectile.State & TacticalProjectile.ProjectileState.Traveling) != 0
                    && weaponState.FireAt(target))
                {
                    projectile.incomingPotentialDamage += weaponState.weaponSlot.GetDamage(0.5f) * weaponState.WeaponType.weaponSteps;
                    return true;
                }
            }
            else
            {
                var targetShip = target as TacticalShip;
                if (!targetShip.HasState(TacticalShip.State.Destroyed)
                    && weaponState.FireAt(target))
                {
                    targetShip.incomingPotentialDamage += (weaponState.GetDamage(0.5f) - targetShip.blueprint.GetShieldDamageReduction()) * weaponState.WeaponType.weaponSteps;

                    return true;
                }
            }

            return false;
        }

        public void EvaluateCloakingUse(TacticalShip.WeaponState weaponState)
        {
            weaponState.ResetCooldown();

            if(!this.Ship.ownerSquadron.onCoordinatedMove)
            {
                this.Ship.AssignStatusEffect(weaponState.WeaponType);
                this.Ship.ownerSquadron.Cloaked = true;
            }
        }

        public void EvaluateEnergyAbsorber(TacticalShip.WeaponState weaponState)
        {
            if (this.Ship.incomingPotentialDamage > 0f)
            {
                this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module), true));
            }
        }

        public void EvaluateLightningFieldUse(TacticalShip.WeaponState weaponState)
        {
            var targets = this.bf.grid.GetEnemyPDTargeteableOnRadio(this.Ship, weaponState.Range * 0.33f);

            if (targets.Count > 0)
            {
                weaponState.FireAt(this.Ship);
            }
        }

        public void EvaluateAfterBurnerUse(TacticalShip.WeaponState weaponState)
        {
            if(this.captain.ship.ownerSquadron.onCoordinatedMove)
            {
                return;
            }

            if (this.captain.captainObjective != null && this.captain.ship.ownerSquadron.currentOrder is TacticalOrderAttack)
            {
                var target = this.captain.captainObjective;
                var len = (target.position - this.Ship.position).Length();
                if (this.Ship.ownerSquadron.attackerList.Count > 0 && len > this.Ship.weaponsMaxRange)
                {
                    this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module), true));
                }
            }
        }

        public void EvaluateMatrixShieldUse(TacticalShip.WeaponState weaponState)
        {
            if (this.Ship.incomingPotentialDamage > 0f && this.Ship.matrixShieldDelay == 0)
            {
                this.Ship.matrixShieldDelay = 1.0f;
            }

            if (this.Ship.matrixShieldDelay < 0f)
            {
                this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module), true));
                this.Ship.matrixShieldDelay = 0f;
            }
        }

        private Vec3 CalculateJumpDirection(TacticalSquadron mySquadron, List<TacticalSquadron> enemysquadrons)
        {
            var r = (mySquadron.leadShip.wideValue * 0.6f) + (mySquadron.leadShip.longValue * 0.6f);

            var avgRatingPos = Vec3.zero;
            float rating = 0f;

            foreach (var sq in enemysquadrons)
            {
                foreach (var ship in sq.ships)
                {
                    var attackRating = ship.blueprint.GetAttackRating(null, null);
                    avgRatingPos += ship.position * attackRating;
                    rating += attackRating;
                }
            }

            if (rating == 0)
            {
                avgRatingPos = Vec3.zero - mySquadron.leadShip.position;
                return TacticalHelpers.GetRandomImapctPosition(mySquadron.leadShip, (avgRatingPos.Normal() * mySquadron.leadShip.GetMaxWeaponRange()) + 
                    mySquadron.GetRelativeSquadronOffset(mySquadron.leadShip) * mySquadron.leadShip.rotation, r);
            }

            avgRatingPos = (avgRatingPos / rating) - mySquadron.leadShip.position;

            var step = Vec3.zero - avgRatingPos.Normal();

            return TacticalHelpers.GetRandomImapctPosition(mySquadron.leadShip, step, r);
        }

        public void EvaluateFTLJumpUse(TacticalShip.WeaponState weaponState)
        {
            if (this.Ship.ownerSquadron.onCoordinatedMove)
            {
                return;
            }

            float shieldpower = 0f;
            float integrity = 0f;
            float weaponsReadyToFire = 0f;
            foreach (var ship in this.Ship.ownerSquadron.ships)
            {
                integrity += ship.hullIntegrity;
                shieldpower += ship.shieldIntegrity;
                weaponsReadyToFire += ship.GetWeaponSlotsReadyToFirePercent();
            }

            shieldpower /= this.Ship.ownerSquadron.ships.Count;
            integrity /= this.Ship.ownerSquadron.ships.Count;
            weaponsReadyToFire /= this.Ship.ownerSquadron.ships.Count;

            //low shield
            var jump = false;
            if (this.Ship.blueprint.shield != null)
            {
                jump = shieldpower <= 0.25f;
            }

            //low hull
            if (!jump)
                jump = integrity <= 0.50f;

            //preemptive jump
            if (this.GetAnyEnemyAtRange() != null)
            {
                if (weaponsReadyToFire < 0.25f || jump)
                {
                    var dir = CalculateJumpDirection(this.Ship.ownerSquadron, this.Ship.ownerSquadron.attackerList);

                    var pos = this.Ship.position + (dir.Normal() * weaponState.Range);
                    this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module, pos), true));

                    return;
                }
            }

            //consume ftl and stay closer to the battle
            if (weaponsReadyToFire >= 0.5f && this.captain.captainObjective != null)
            {
                var dist = this.captain.captainObjective.position - this.Ship.position;
                var len = dist.Length();
                if (len > this.Ship.weaponsEffectiveRange)
                {
                    var pos = this.Ship.position + (dist.Normal() * weaponState.Range);
                    this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module, pos), true));
                }
            }
        }

        public void EvaluateBlackHoleUse(TacticalShip.WeaponState weaponState)
        {
            var targetShip = GetEnemyForSplashWeapon(weaponState, this.captain.captainObjective);
            if (targetShip != null)
            {
                this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module,
                            TacticalHelpers.GetRandomImapctPosition(targetShip, weaponState.WeaponType.splashArea * 0.75f)), true));
            }
        }

        public void EvaluatePlasmaWebUse(TacticalShip.WeaponState weaponState)
        {
            var targetShip = GetEnemyForSplashWeapon(weaponState, this.captain.captainObjective);
            if (targetShip != null)
            {
                this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module,
                            TacticalHelpers.GetRandomImapctPosition(targetShip, weaponState.WeaponType.splashArea * 0.75f)), true));
            }
        }

        public void EvaluatePulsarUse(TacticalShip.WeaponState weaponState)
        {
            if (this.captain.captainObjective != null)
            {
                var dist = this.captain.captainObjective.position - this.Ship.position;
                if (dist.Length() <= weaponState.Range * 0.90f)
                {
                    this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module, this.Ship.position), true));
                }

            }
            else
            {
                var enemySide = (int)Ship.BattlefieldSide ^ 1;

                var targets = this.bf.grid.GetShipsOnRadio(Ship.position, enemySide, weaponState.Range * 0.85f);

                if (targets.Count > 0)
                {
                    this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module, this.Ship.position), true));
                }
            }
        }

        public void EvaluateTractorBeamUse(TacticalShip.WeaponState weaponState)
        {
            if (this.captain.captainObjective != null)
            {
                var target = this.captain.captainObjective;

                if (target.HasState(TacticalObject.State.Untargeteable))
                {
                    return;
                }

                var dist = target.position - this.Ship.position;
                if (dist.Length() < weaponState.Range)
                {
                    this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module, target), true));
                }
            }
        }

        public void EvaluateStellarConverter(TacticalShip.WeaponState weaponState)
        {
            var target = this.GetLargestEnemyForSpecial(weaponState, this.captain.captainObjective);
            if (target != null)
            {
                this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module, target), true));
            }
        }

        public void EvaluateRepairUnitUse(TacticalShip.WeaponState weaponState)
        {
            TacticalShip repairTarget = null;
            if (this.Ship.hullIntegrity < INTEGRITY_TO_TRIGGER_RAPAIR)
                repairTarget = this.Ship;

            if (repairTarget == null)
            {
                var ships = this.bf.grid.GetShipsOnRadio(Ship.position, (int)Ship.BattlefieldSide, weaponState.Range);
                foreach (var ship in ships)
                {
                    if ((ship as TacticalShip).hullIntegrity < INTEGRITY_TO_TRIGGER_RAPAIR)
                    {
                        repairTarget = (TacticalShip)ship;
                        break;
                    }
                }
            }

            if (repairTarget != null)
            {
                this.Ship.ownerSquadron.TakeOrder(new TacticalOrderEnvelope(new TacticalOrderUseModule(this.Ship.ownerSquadron, weaponState.Module, repairTarget), true));
            }
        }

        public TacticalShip GetCloseEnemyForWeapon(TacticalShip.WeaponState ws, List<TacticalObject> enemyShips)
        {
            TacticalShip closeShip = null;
            var count = enemyShips.Count;
            while (--count >= 0)
            {
                var ship = enemyShips[count] as TacticalShip;

                if (ship.HasState(TacticalShip.State.Untargeteable))
                    continue;

                if (ship.IsOverKilled())
                    continue;

                var inRange = ws.IsWeaponInRange(ship);

                if (closeShip == null && inRange)
                {
                    closeShip = ship;
                }
                else
                {
                    if(inRange && Math.Abs(ship.blueprint.hull.hullClass - this.Ship.blueprint.hull.hullClass) <= Math.Abs(closeShip.blueprint.hull.hullClass - this.Ship.blueprint.hull.hullClass))
                    {
                        if ((this.Ship.position - ship.position).LengthSq() < (this.Ship.position - closeShip.position).LengthSq())
                        {
                            closeShip = ship;
                        }
                    }
                }
            }

            return closeShip;
        }

        public TacticalShip GetLargestEnemyForSpecial(TacticalShip.WeaponState ws, TacticalShip target)
        {
            var enemyShips = this.Ship.battlefield.grid.GetEnemyShipsOnRadio(this.Ship, ws.Range);

            var largestShip = target;

            var count = enemyShips.Count;
            while (--count >= 0)
            {
                var ship = enemyShips[count] as TacticalShip;

                if (ship.HasState(TacticalObject.State.Untargeteable))
                    continue;

                if (ship.IsOverKilled())
                    continue;

                if (largestShip == null)
                {
                    largestShip = ship;
                }
                else 
                {
                    if (ship.blueprint.hull.hullClass > largestShip.blueprint.hull.hullClass)
                    {
                        largestShip = ship;
                    }
                    else if (ship.blueprint.hull.hullClass == largestShip.blueprint.hull.hullClass)
                    {
                        var shipDist = this.Ship.position - ship.position;
                        var shipLen = shipDist.LengthSq();

                        var distToPos = this.Ship.position - largestShip.position;
                        if (shipLen < distToPos.LengthSq())
                        {
                            largestShip = ship;
                        }
                    }
                }
            }

            return largestShip;
        }

        public TacticalShip GetLargestEnemyForTorpedo(TacticalShip.WeaponState ws, List<TacticalObject> enemyShips)
        {
            TacticalShip largestShip = null;

            var count = enemyShips.Count;
            while (--count >= 0)
            {
                var ship = enemyShips[count] as TacticalShip;

                if (ship.HasState(TacticalObject.State.Untargeteable))
                    continue;

                if (ship.IsOverKilled())
                    continue;

                if (ws.IsWeaponInRange(ship))
                {
                    if (largestShip == null)
                    {
                        largestShip = ship;
                    }
                    else if (ship.blueprint.hull.hullClass > largestShip.blueprint.hull.hullClass)
                    {
                        largestShip = ship;
                    }
                    else if (ship.blueprint.hull.hullClass == largestShip.blueprint.hull.hullClass)
                    {
                        var dist = (this.Ship.position - ship.position).LengthSq();
                        if (dist < (this.Ship.position - largestShip.position).LengthSq())
                        {
                            largestShip = ship;
                        }
                    }
                }
            }

            return largestShip;
        }

        public TacticalShip isValidTarget(TacticalShip target, float minRange, float maxRange)
        {
            if (target == null)
            {
                return null;
            }

            if (target.HasState(TacticalShip.State.Untargeteable))
            {
                return null;
            }

            if (target.IsOverKilled())
            {
                return null;
            }

            var dist = this.Ship.position - target.position;

            var d = dist.LengthSq();

            if (d < minRange)
            {
                return null;
            }

            if (d >= maxRange)
            {
                return null;
            }

            return target;
        }

        public TacticalShip GetEnemyForSplashWeapon(TacticalShip.WeaponState ws, TacticalShip target)
        {
            var targetToReturn = isValidTarget(target, (ws.WeaponType.splashArea * 1.25f) * (ws.WeaponType.splashArea * 1.25f), ws.Range * ws.Range);
            if (targetToReturn != null)
            {
                return target;
            }

            var enemyShips = this.Ship.battlefield.grid.GetEnemyShipsOnRadio(this.Ship, ws.Range);

            targetToReturn = null;

            var count = enemyShips.Count;
            while (--count >= 0)
            {
                var ship = enemyShips[count] as TacticalShip;

                if (ship.HasState(TacticalObject.State.Untargeteable))
                    continue;

                if (ship.IsOverKilled())
                    continue;

                var dist = this.Ship.position - ship.position;
                var len = dist.LengthSq();

                if (len <= ws.WeaponType.splashArea * ws.WeaponType.splashArea)
                    continue;

                if (targetToReturn == null)
                {
                    targetToReturn = ship;
                }
                else
                {
                    var distToPos = this.Ship.position - targetToReturn.position;
                    if (len < distToPos.LengthSq())
                    {
                        targetToReturn = ship;
                    }
                }
            }

            return targetToReturn;
        }

        public TacticalShip GetAnyEnemyAtRange()
        {
            var maxRange = this.Ship.weaponsMaxRange * this.Ship.weaponsMaxRange;
            var enemyBFSide = (int)this.Ship.BattlefieldSide ^ 1;
            var enemies = this.Ship.battlefield.ships[enemyBFSide];

            var count = enemies.Count;
            while(--count >= 0)
            {
                var enemyShip = enemies[count];
                if( (enemyShip.position - this.Ship.position).LengthSq() > maxRange)
                    continue;

                if (enemyShip.HasState(TacticalObject.State.Untargeteable))
                    continue;

                var ws = this.Ship.GetReadyWeaponAtRange(enemyShip);
                if(ws != null)
                {
                    return enemyShip;
                }
            }
            return null;
        }
        
    }
}
