/*
 * Estimates combat outcomes and gathers combat-related ship and fleet data. A set of filters turns
 * lists of fleets into lists of live ships by role, and a firepower rating is built from each
 * blueprint's attack and defense values. Battle prediction runs from GetSimulatedCombatResult
 * through GetChancesAgainst into GetMilitarCoefficients. That method calls GetValuesForCoefficient
 * once in each direction to total the damage rates and the opposing hull, shield and repair, and
 * GetKillTime turns those totals into a time to destroy the other side. The two kill times are
 * compared into a 0–1 chance, which a sigmoid shapes into experience and chance values. Other
 * helpers estimate bombing turns, collect bombs and transports, and demolish the structures behind
 * orbital defenses. Every method is static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backend.Fleets
{
    /// <summary>
    /// Holds only static helpers, the integrity callback type and the nested TickSimulatedSide; no
    /// instance fields are declared, so calls share no state.
    /// </summary>
    public class FleetCombatHelper
    {
        /// <summary>
        /// Lets a caller supply live per-ship integrity values. GetValuesForCoefficient calls it
        /// for each defending ship and uses the two outputs as multipliers on that ship's total
        /// hull and shield strength, in place of ship.hullIntegrity and a full shield factor of 1.
        /// </summary>
        public delegate void GetTacticalShipIntegrity(Ship ship, out float hullIntegrity, out float shieldIntegrity);

        /// <summary>
        /// Tells the defending fleet's owner who attacked, and whether the defender sits over a
        /// planet where that owner has a colony. defenderSettlement is not read here, and a null
        /// defenderFleet makes the call do nothing.
        /// </summary>
        public static void ReportAttack(Fleet attackerFleet, Fleet defenderFleet,
            Backend.Settlements.Settlement defenderSettlement)
        {
            if (defenderFleet != null)
            {
                // The pattern match checks the type and binds planet in one step; a fleet orbiting
                // anything other than a Galaxy.Planet gives false without calling HasColony.
                bool isOrbitingColony =
                    defenderFleet.orbiting is Galaxy.Planet planet && planet.HasColony(defenderFleet.owner);
                defenderFleet.owner.OnFleetBeingAttacked(attackerFleet.owner, isOrbitingColony);
            }
        }


        /// <summary>
        /// Collects live ships from live fleets that count as armed, in fleet order and then ship
        /// order. A null list returns an empty list rather than null, so callers can iterate
        /// without a check.
        /// </summary>
        public static List<Ship> GetTacticalMilitaryShips(List<Fleet> fleetList)
        {
            List<Ship> output = new List<Ship>();
            if (fleetList == null)
                return output;

            for (int fleetIndex = 0; fleetIndex < fleetList.Count; fleetIndex++)
            {
                Fleet fleet = fleetList[fleetIndex];
                if (fleet.IsDeleted())
                    continue;

                List<Ship> combatShips = fleet.Ships;
                for (int shipIndex = 0; shipIndex < combatShips.Count; shipIndex++)
                {
                    Ship ship = combatShips[shipIndex];
                    if (ship.IsDeleted())
                        continue;

                    // Either test is enough: a blueprint with any weapon slot is included even
                    // when CanAttack reports false, and one that can attack is included even with
                    // an empty weapon list.
                    if (ship.blueprint.weapons.Count > 0 || ship.blueprint.CanAttack())
                        output.Add(ship);
                }
            }

            return output;
        }

        /// <summary>
        /// Same walk as the military filter but with no role test, so every non-deleted ship of
        /// every non-deleted fleet is returned.
        /// </summary>
        public static List<Ship> GetTacticalShips(List<Fleet> fleetList)
        {
            List<Ship> output = new List<Ship>();
            if (fleetList == null)
                return output;

            for (int fleetIndex = 0; fleetIndex < fleetList.Count; fleetIndex++)
            {
                Fleet fleet = fleetList[fleetIndex];
                if (fleet.IsDeleted())
                    continue;

                List<Ship> combatShips = fleet.Ships;
                for (int shipIndex = 0; shipIndex < combatShips.Count; shipIndex++)
                {
                    Ship ship = combatShips[shipIndex];
                    if (ship.IsDeleted())
                        continue;

                    output.Add(ship);
                }
            }

            return output;
        }

        /// <summary>
        /// Keeps live ships whose blueprint has no weapon slots. A weaponless blueprint that still
        /// reports CanAttack ends up both here and in GetTacticalMilitaryShips.
        /// </summary>
        public static List<Ship> GetTacticalCivilShips(List<Fleet> fleetList)
        {
            List<Ship> output = new List<Ship>();
            if (fleetList == null)
                return output;

            for (int fleetIndex = 0; fleetIndex < fleetList.Count; fleetIndex++)
            {
                Fleet fleet = fleetList[fleetIndex];
                if (fleet.IsDeleted())
                    continue;

                List<Ship> combatShips = fleet.Ships;
                for (int shipIndex = 0; shipIndex < combatShips.Count; shipIndex++)
                {
                    Ship ship = combatShips[shipIndex];
                    if (ship.IsDeleted())
                        continue;

                    if (ship.blueprint.weapons.Count == 0)
                        output.Add(ship);
                }
            }

            return output;
        }

        /// <summary>
        /// Returns true as soon as one fleet has an attack-capable ship; a null or empty list gives
        /// false. The single-fleet overload does not skip deleted fleets or ships.
        /// </summary>
        public static bool HasAttackingShip(List<Fleet> fleets)
        {
            if (fleets == null)
                return false;
            foreach (Fleet fleet in fleets)
            {
                if (HasAttackingShip(fleet))
                    return true;
            }

            return false;
        }

        public static bool HasAttackingShip(Fleet fleet)
        {
            if (fleet == null || fleet.Ships.Count == 0)
                return false;
            // Walks the ships from the last index down to zero; the order does not change the
            // result, because the first match returns true.
            for (int i = fleet.Ships.Count; --i >= 0;)
            {
                if (fleet.Ships[i].blueprint.CanAttack())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts one hit per structure, and for a colony adds population, marines, armor and
        /// current shield, with marines and armor truncated to int. Example: 3 structures,
        /// population 5, marines 2.7, armor 1, shield 4 gives 3+5+2+1+4 = 15. A settlement that is
        /// not a colony counts structures only.
        /// </summary>
        public static int GetTotalHitsToDestroy(Backend.Settlements.Settlement target)
        {
            int hitsNeeded = 0;
            hitsNeeded += target.structures.Count;
            if (target is Backend.Settlements.Colony)
            {
                Backend.Settlements.Colony colony = target as Backend.Settlements.Colony;
                hitsNeeded += colony.Population;
                hitsNeeded += (int) colony.MarinesCount;
                hitsNeeded += (int) colony.ArmorCount;
                hitsNeeded += colony.GetCurrentShield();
            }

            return hitsNeeded;
        }

        /// <summary>
        /// Counts only the living part of a colony, population plus truncated marines; structures,
        /// armor and shield are ignored. Any other settlement type yields 0.
        /// </summary>
        public static int GetTotalHitsToDestroyBio(Backend.Settlements.Settlement target)
        {
            int hitsNeeded = 0;
            if (target is Backend.Settlements.Colony)
            {
                Backend.Settlements.Colony colony = target as Backend.Settlements.Colony;
                hitsNeeded += colony.Population;
                hitsNeeded += (int) colony.MarinesCount;
            }

            return hitsNeeded;
        }

        /// <summary>
        /// Estimates turns for biological bombs to remove the target's population and marines. Hit
        /// chances are summed and then averaged per bomb, bombHitChance is read as a percentage,
        /// and turns = required hits / (bomb count × mean chance). Example: two bombs at 60 and 80
        /// give a mean of 0.7 and 1.4 expected hits per turn; 7 hits needed gives 5 turns. A
        /// non-colony target gives 0 turns whenever bombs exist.
        /// </summary>
        public static float GetTurnsToDestroyBiological(List<Ship> ships, Backend.Settlements.Settlement target,
            float destroyFullfilment = 1.0f)
        {
            float hitsNeeded = GetTotalHitsToDestroyBio(target);
            float attacks = 0f;
            float attackAccuracy = 0.0f;
            foreach (Ship ship in ships)
            {
                if (ship.IsDeleted())
                    continue;

                List<ShipModule> bombs = ship.blueprint.GetBombs(ColonyAttackType.BiologicalBomb);
                foreach (ShipModule weapon in bombs)
                    attackAccuracy += weapon.weaponType.bombHitChance;
                attacks += bombs.Count;
            }

            // With no bombs, or only bombs with zero hit chance, the division below would be by
            // zero; float.MaxValue is returned instead to mean "cannot finish".
            if (attacks == 0f || attackAccuracy == 0f)
                return float.MaxValue;

            attackAccuracy /= attacks;
            attackAccuracy /= 100f;

            attacks *= attackAccuracy;

            // destroyFullfilment scales the goal; for example 0.5 estimates the turns to remove
            // half of the required hits.
            hitsNeeded *= destroyFullfilment;
            return hitsNeeded / attacks;
        }

        /// <summary>
        /// Same estimate as the biological version, but for nuclear bombs against the full hit
        /// count from GetTotalHitsToDestroy, which includes structures, armor and shield. Example:
        /// 15 hits needed and three bombs at 50 each give 1.5 hits per turn, so 10 turns.
        /// </summary>
        public static float GetTurnsToDestroy(List<Ship> ships, Backend.Settlements.Settlement target,
            float destroyFullfilment = 1.0f)
        {
            float hitsNeeded = GetTotalHitsToDestroy(target);
            float attacks = 0f;
            float attackAccuracy = 0.0f;
            foreach (Ship ship in ships)
            {
                if (ship.IsDeleted())
                    continue;

                List<ShipModule> bombs = ship.blueprint.GetBombs(ColonyAttackType.NuclearBomb);
                foreach (ShipModule weapon in bombs)
                    attackAccuracy += weapon.weaponType.bombHitChance;
                attacks += bombs.Count;
            }

            if (attacks == 0f || attackAccuracy == 0f)
                return float.MaxValue;

            attackAccuracy /= attacks;
            attackAccuracy /= 100f;

            attacks *= attackAccuracy;

            hitsNeeded *= destroyFullfilment;
            return hitsNeeded / attacks;
        }

        /// <summary>
        /// Gathers bombs of the requested type (any bomb by default) from every fleet that
        /// GetBombardingFleets returns for this fleet, so the result covers the whole bombarding
        /// group and not just this fleet.
        /// </summary>
        public static List<ShipModule> GetAllFleetBombs(Fleet fleet,
            ColonyAttackType bombType = ColonyAttackType.AnyBomb)
        {
            List<ShipModule> bombs = new List<ShipModule>();

            foreach (Fleet bFleet in fleet.GetBombardingFleets())
            {
                bombs.AddRange(bFleet.GetAvailableBombs(bombType, false));
            }

            return bombs;
        }

        /// <summary>
        /// Gathers troop transports from every fleet that GetInvadingFleets returns for this fleet,
        /// concatenated in the order the fleets are listed.
        /// </summary>
        public static List<Ship> GetAllFleetTransports(Fleet fleet)
        {
            List<Ship> troopTransports = new List<Ship>();

            foreach (Fleet invadeFleet in fleet.GetInvadingFleets())
            {
                troopTransports.AddRange(invadeFleet.GetTroopTransports());
            }

            return troopTransports;
        }

        /// <summary>
        /// True only when three conditions all hold: the fleet's owner has the mind-control perk,
        /// the victim lacks it, and at least one ship in the fleet has a hull that requires
        /// battleship construction. The unboxing casts expect the perk value for this key to be a
        /// bool.
        /// </summary>
        public static bool GetMindAttackHability(Fleet fleet, Backend.Civilizations.Civilization victim)
        {
            return (bool) fleet.owner.GetRacialPerkValue("perk_mind_control") &&
                   !(bool) victim.GetRacialPerkValue("perk_mind_control") &&
                   fleet.Ships.Any((s) => s.blueprint.hull.battleshipConstructionRequired);
        }

        /// <summary>
        /// Sums infantry capacity over the transports of every invading fleet. Each transport's
        /// capacity is looked up through the owner of the fleet passed in, not through the owner of
        /// the fleet the transport came from.
        /// </summary>
        public static int GetAllFleetInfantry(Fleet fleet)
        {
            List<Ship> troopTransports = GetAllFleetTransports(fleet);

            int totalCapacity = 0;
            foreach (Ship troopTransport in troopTransports)
            {
                totalCapacity += fleet.owner.GetTransportInfantryCapacity(troopTransport.blueprint);
            }

            return totalCapacity;
        }
        
        /// <summary>
        /// Like GetTacticalMilitaryShips, but a ship qualifies only when its blueprint reports
        /// CanAttack. When shipsRefs is given, it also records which fleet each returned ship came
        /// from. shipsRefs may be null.
        /// </summary>
        public static List<Ship> GetMilitaryShips(List<Fleet> fleetList, Dictionary<Ship, Fleet> shipsRefs)
        {
            List<Ship> output = new List<Ship>();
            if (fleetList == null)
                return output;

            for (int fleetIndex = 0; fleetIndex < fleetList.Count; fleetIndex++)
            {
                if (fleetList[fleetIndex].IsDeleted())
                    continue;

                List<Ship> combatShips = fleetList[fleetIndex].Ships;
                for (int shipIndex = 0; shipIndex < combatShips.Count; shipIndex++)
                {
                    if (combatShips[shipIndex].IsDeleted())
                        continue;

                    if (combatShips[shipIndex].blueprint.CanAttack())
                    {
                        // Dictionary.Add throws on a key that is already present, so an existing
                        // entry is kept; a ship already mapped by an earlier call keeps its first
                        // fleet.
                        if (shipsRefs != null && !shipsRefs.ContainsKey(combatShips[shipIndex]))
                        {
                            shipsRefs.Add(combatShips[shipIndex], fleetList[fleetIndex]);
                        }

                        output.Add(combatShips[shipIndex]);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Returns the non-deleted fleets orbiting the node whose owner has the same ID as owner.
        /// Matching by ID, not by reference, keeps fleets even when they hold a different
        /// Civilization instance with that ID.
        /// </summary>
        public static List<Fleet> GetNavNodeFleets(Galaxy.NavigationNode node, Backend.Civilizations.Civilization owner)
        {
            List<Fleet> fleets = new List<Fleet>();

            fleets.AddRange(node.OrbitingFleets.Where(f => f.owner.ID == owner.ID && !f.IsDeleted()));
            return fleets;
        }

        /// <summary>
        /// True when any fleet in the list orbits a foreign settlement that has orbital defenses; a
        /// null list gives false.
        /// </summary>
        public static bool CanAttackOrbitalDefenses(List<Fleet> fleets)
        {
            if (fleets == null)
                return false;
            foreach (Fleet fleet in fleets)
            {
                if (CanAttackOrbitalDefenses(fleet))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A fleet over its own owner's settlement gives false, so only settlements held by someone
        /// else count as targets. A fleet with no orbited settlement also gives false.
        /// </summary>
        public static bool CanAttackOrbitalDefenses(Fleet fleet)
        {
            if (fleet == null)
                return false;
            if (fleet.GetOrbitingSettlement() == null)
                return false;
            if (fleet.GetOrbitingSettlement().Owner == fleet.GetOwner())
                return false;
            return fleet.GetOrbitingSettlement().HasOrbitalDefenses();
        }

        /// <summary>
        /// Checks ownership against the first fleet's owner only. A null or empty fleet list counts
        /// as owning the settlement, which lets CalculateFleetPoints add the settlement's defense
        /// rating even when no fleets are given.
        /// </summary>
        public static bool IsSettlementOfFleets(Backend.Settlements.Settlement settlement, List<Fleet> fleets)
        {
            if (settlement == null)
                return false;
            if (fleets == null)
                return true;
            if (fleets.Count == 0)
                return true;
            return fleets[0].owner == settlement.Owner;
        }

        /// <summary>
        /// Adds up the military firepower of the fleets, optionally counting only ships that can
        /// move. The settlement's orbital defense rating is added only when the settlement belongs
        /// to the fleets. Example: a null fleet list with a settlement gives 0 firepower plus that
        /// settlement's rating.
        /// </summary>
        public static float CalculateFleetPoints(List<Fleet> fleet, Backend.Settlements.Settlement settlement = null,
            bool bOnlyMovable = false)
        {
            float points = GetFleetsMilitaryFirepower(fleet, bOnlyMovable);

            if (settlement != null && IsSettlementOfFleets(settlement, fleet))
                points += settlement.GetOrbitalDefenseRating();

            return points;
        }

        /// <summary>
        /// Predicts an attack. The attacker's owner comes from its first ship, and the defender's
        /// owner from the first defending ship or, failing that, the settlement's owner. A missing
        /// settlement is taken from the one orbited by the first attacker's fleet.
        /// </summary>
        public static SimulatedCombatResult GetSimulatedCombatResult(List<Ship> attacker, List<Ship> defender,
            Backend.Settlements.Settlement settlement = null)
        {
            SimulatedCombatResult result = new SimulatedCombatResult();
            Backend.Civilizations.Civilization attackerCiv = null, defenderCiv = null;
            try
            {
                attackerCiv = attacker[0].owner;
                defenderCiv = (defender != null && defender.Count > 0) ? defender[0].owner : settlement.Owner;
                if (settlement == null)
                    settlement = attacker[0].GetFleet().GetOrbitingSettlement();
            }
            catch (Exception e)
            {
                // Any exception while resolving owners, such as an empty attacker list or no
                // defenders and no settlement, is logged, and the default result is returned with
                // all its values unset.
                Core.Client.LogException(e);
                return result;
            }

            // Orbital defenses are added only when neither side already holds a structure hull.
            // They join the attacker list if the attacker owns the settlement, otherwise the
            // defender list. AddOrbitalDefensesToShips checks ownership again, so the defender
            // gets nothing unless defenderCiv owns the settlement.
            if (settlement != null)
            {
                if (!attacker.Any((s) => s.blueprint.hull.isStructure))
                {
                    if (defender == null || !defender.Any((s) => s.blueprint.hull.isStructure))
                    {
                        if (attackerCiv == settlement.Owner)
                        {
                            attacker = AddOrbitalDefensesToShips(settlement.Placement, ref attacker, attackerCiv);
                        }
                        else
                        {
                            defender = AddOrbitalDefensesToShips(settlement.Placement, ref defender, defenderCiv);
                        }
                    }
                }
            }

            // Returns the attacker's chance as a value from 0 to 1, where 0.5 means both sides
            // would destroy each other at the same time.
            float chancesAgainst = GetChancesAgainst(attacker, defender);

            // Maps the chance from 0..1 to −3..3; the sigmoid then brings it into (−1,1) and the
            // next line into (0,1). Example: a chance of 0.75 gives 1.5, then tanh 0.905, then
            // 0.953. A chance of 0.5 stays at 0.5.
            float evenWeight = (chancesAgainst - 0.5f) * 2f * 3f;
            float evenWeightForExp = Sigmoid(evenWeight);
            float evenBonusForExp = (evenWeightForExp + 1f) / 2f;

            // Both point values use the same 1000 × chance, and both experience values use 100 ×
            // the shaped bonus, taken before the clamping below.
            result.attackerPoints = 1000f * chancesAgainst;
            result.defenderPoints = 1000f * chancesAgainst;
            result.expAttackerPoints = 100f * evenBonusForExp;
            result.expDefenderPoints = 100f * evenBonusForExp;
            // Outcomes past 0.2 or 0.8 are treated as certain; for example, the 0.953 above
            // becomes a chance of 1. Values in between are kept.
            if (evenBonusForExp < 0.2f)
            {
                evenBonusForExp = 0f;
            }
            else if (evenBonusForExp > 0.8f)
            {
                evenBonusForExp = 1f;
            }

            result.chances = evenBonusForExp;
            return result;
        }

        /// <summary>
        /// 2/(1+e^(−2x)) − 1 equals tanh(x), so the output lies in (−1,1) and is symmetric around
        /// 0. Example: x = 1 gives about 0.762.
        /// </summary>
        public static float Sigmoid(double x)
        {
            return (float) (2.0 / (1 + Math.Exp(-2.0 * x)) - 1.0);
        }

        /// <summary>
        /// Builds a result from ready-made points: chance = attacker/(attacker+defender), set to 1
        /// above 0.9 and to 0 below 0.1. Example: 300 against 100 gives 0.75, and 950 against 50
        /// gives 0.95, which becomes 1. A zero total gives 0. Experience values copy the raw
        /// points.
        /// </summary>
        public static SimulatedCombatResult GetSimulatedCombatResult(float attackerPoints, float defenderPoints)
        {
            SimulatedCombatResult result = new SimulatedCombatResult();
            result.defenderPoints = defenderPoints;
            result.attackerPoints = attackerPoints;
            float total;
            float attackerChances = 0f;
            total = defenderPoints + attackerPoints;
            if (total != 0f)
            {
                attackerChances = attackerPoints / total;
                if (attackerChances > 0.9f)
                {
                    attackerChances = 1f;
                }
                else if (attackerChances < 0.1f)
                {
                    attackerChances = 0f;
                }
            }
            else
            {
                attackerChances = 0f;
            }

            result.chances = attackerChances;
            result.expAttackerPoints = attackerPoints;
            result.expDefenderPoints = defenderPoints;
            return result;
        }

        /// <summary>
        /// Sums firepower over the whole fleet group of the given fleet. Unlike
        /// GetFleetsMilitaryFirepower, it does not skip deleted fleets, although their deleted
        /// ships still add nothing.
        /// </summary>
        public static float GetNodeMilitaryFirepower(Fleet fleet)
        {
            if (fleet == null)
                return 0f;
            List<Fleet> fGroup = fleet.GetFleetGroup();
            float points = 0f;
            foreach (Fleet f in fGroup)
            {
                points += GetFleetMilitaryFirepower(f);
            }

            return points;
        }

        /// <summary>
        /// Sums firepower over non-deleted fleets. bOnlyMovable is passed down so that ships unable
        /// to move are left out.
        /// </summary>
        public static float GetFleetsMilitaryFirepower(List<Fleet> fleets, bool bOnlyMovable = false)
        {
            if (fleets == null)
                return 0f;
            float fleetsPoints = 0f;
            foreach (Fleet fleet in fleets)
            {
                if (fleet.IsDeleted())
                    continue;

                fleetsPoints += GetFleetMilitaryFirepower(fleet, bOnlyMovable);
            }

            return fleetsPoints;
        }

        /// <summary>
        /// Rates the fleet's ships with deleted ships ignored.
        /// </summary>
        public static float GetFleetMilitaryFirepower(Fleet fleet, bool bOnlyMovable = false)
        {
            if (fleet == null)
                return 0f;
            return GetShipMilitaryFirepower(fleet.Ships, true, bOnlyMovable);
        }

        /// <summary>
        /// Rating = hull integrity × defense + attack, clamped, then raised to the power 2/3 so
        /// that it grows more slowly than linearly; doubling a rating multiplies the result by
        /// about 1.59. Example: defense 20, attack 44 and integrity 0.5 give 54, and 54^(2/3) ≈
        /// 14.3. Blueprints that cannot attack give 0.
        /// </summary>
        public static float GetShipBlueprintMilitaryFirepower(ShipBlueprint bp, float hullIntegrity = 1f)
        {
            if (!bp.CanAttack())
                return 0f;

            float weaponRating = hullIntegrity * bp.GetDefenseRating() + bp.GetAttackRating();

            // A negative rating becomes 0, and any positive rating below 1 is raised to 1, so
            // every ship with any positive rating adds at least 1 after the power step.
            if (weaponRating < 0)
                weaponRating = 0;
            else if (weaponRating > 0 && weaponRating < 1)
                weaponRating = 1;

            weaponRating = (float) Math.Pow(weaponRating, 2f / 3f);

            return weaponRating;
        }

        /// <summary>
        /// Compares how long each side needs to destroy the other. When the attacker's kill time is
        /// the shorter one, or equal, the result is 0.5 + (defender time − attacker time)/(2 ×
        /// defender time). Otherwise it is the mirror value below 0.5. Example: attacker 10 and
        /// defender 40 give 0.875; the reverse gives 0.125. Two float.MaxValue times give 0.5.
        /// </summary>
        public static float GetChancesAgainst(List<Ship> attacker, List<Ship> target,
            GetTacticalShipIntegrity getTacticalShipIntegrity = null)
        {
            TickSimulatedSide attackerSide, defenderSide;
            GetMilitarCoefficients(attacker, target, out attackerSide, out defenderSide, getTacticalShipIntegrity);
            float ratio = 0.0f;
            float time = Math.Min(attackerSide.targetKillTime, defenderSide.targetKillTime);
            // slowerSide ends up as the side whose kill time equals the minimum; on a tie it is
            // the attacker side, which puts the tie result at 0.5 through the first branch.
            TickSimulatedSide slowerSide = attackerSide.targetKillTime > time ? defenderSide : attackerSide;

            if (attackerSide == slowerSide)
            {
                ratio = (defenderSide.targetKillTime - time) / defenderSide.targetKillTime;
                ratio = ratio / 2 + 0.5f;
            }
            else
            {
                ratio = (attackerSide.targetKillTime - time) / attackerSide.targetKillTime;
                ratio = 1.0f - (ratio / 2 + 0.5f);
            }

            // A NaN ratio, for example from a zero or infinite kill time, is replaced by 0 when
            // the attacker's kill time is not greater than the defender's, and by 1 otherwise.
            if (float.IsNaN(ratio))
                ratio = attackerSide.targetKillTime <= defenderSide.targetKillTime ? 0f : 1.0f;

            return ratio;
        }

        /// <summary>
        /// Builds one TickSimulatedSide per side and fills in its targetKillTime. Unarmed hulls are
        /// dropped first. Each side's damage is then totalled against the other side's hull, shield
        /// and repair, and GetKillTime converts those totals. The early exits set fixed kill times
        /// and leave the other fields at zero.
        /// </summary>
        public static void GetMilitarCoefficients(List<Ship> attacker, List<Ship> target,
            out TickSimulatedSide attackerSide, out TickSimulatedSide defenderSide,
            GetTacticalShipIntegrity getTacticalShipIntegrity = null)
        {
            List<Ship> attackerShipsWithoutTransports = new List<Ship>();
            List<Ship> defenderShipsWithoutTransports = new List<Ship>();

            foreach (Ship ship in attacker)
            {
                if (ship.blueprint.hull.isUnarmed)
                    continue;
                attackerShipsWithoutTransports.Add(ship);
            }

            foreach (Ship ship in target)
            {
                if (ship.blueprint.hull.isUnarmed)
                    continue;
                defenderShipsWithoutTransports.Add(ship);
            }

            // With no armed attackers the defender wins at once (time 1) and the attacker never
            // does (int.MaxValue). The error is logged only when the attacker list itself is
            // empty, not when it held only unarmed hulls.
            if (attackerShipsWithoutTransports.Count == 0)
            {
                if (attacker.Count == 0)
                    Core.Client.LogError("Calling GetChancesAgainst without any attacker ships.");
                defenderSide = new TickSimulatedSide();
                attackerSide = new TickSimulatedSide();
                defenderSide.targetKillTime = 1;
                attackerSide.targetKillTime = int.MaxValue;
                return;
            }
            else if (defenderShipsWithoutTransports.Count == 0)
            {
                defenderSide = new TickSimulatedSide();
                attackerSide = new TickSimulatedSide();
                attackerSide.targetKillTime = 1;
                defenderSide.targetKillTime = int.MaxValue;
            }

            float attackerHullDamage = 0f;
            float attackerShieldDamage = 0f;
            float attackerPiercingDamage = 0f;
            float attackerHullStrength = 0f;
            float attackerShieldStrength = 0f;
            float attackerRepairPerSecond = 0f;
            float attackerRangeAdvantageDamage = 0f;
            float defenderRangeAdvantageDamage = 0f;

            float defenderHullDamage = 0f;
            float defenderShieldDamage = 0f;
            float defenderPiercingDamage = 0f;
            float defenderHullStrength = 0f;
            float defenderShieldStrength = 0f;
            float defenderRepairPerSecond = 0f;

            // The second call swaps the roles. Its "defender" outputs are therefore the attacker's
            // own hull, shield and repair, while its damage outputs are the defender's damage
            // against the attacker.
            GetValuesForCoefficient(attackerShipsWithoutTransports, defenderShipsWithoutTransports, out attackerRangeAdvantageDamage, out attackerHullDamage, out attackerShieldDamage, out attackerPiercingDamage, out defenderHullStrength, out defenderShieldStrength, out defenderRepairPerSecond, getTacticalShipIntegrity);
            GetValuesForCoefficient(defenderShipsWithoutTransports, attackerShipsWithoutTransports, out defenderRangeAdvantageDamage, out defenderHullDamage, out defenderShieldDamage, out defenderPiercingDamage, out attackerHullStrength, out attackerShieldStrength, out attackerRepairPerSecond, getTacticalShipIntegrity);

            // A side with no hull damage cannot finish the other, so the fixed 1 / int.MaxValue
            // pair is used. The attacker is tested first, so when both sides deal zero hull damage
            // the defender is reported as the winner.
            if (attackerHullDamage <= 0f)
            {
                defenderSide = new TickSimulatedSide();
                attackerSide = new TickSimulatedSide();
                defenderSide.targetKillTime = 1f;
                attackerSide.targetKillTime = int.MaxValue;
                return;
            }
            else if (defenderHullDamage <= 0f)
            {
                defenderSide = new TickSimulatedSide();
                attackerSide = new TickSimulatedSide();
                defenderSide.targetKillTime = int.MaxValue;
                attackerSide.targetKillTime = 1f;
                return;
            }

            // Each side object stores its own hull and shield, together with the damage it deals
            // out and its own repair rate.
            attackerSide = new TickSimulatedSide(attackerShipsWithoutTransports, attackerHullStrength, attackerShieldStrength, attackerHullDamage, attackerPiercingDamage, attackerShieldDamage, attackerRepairPerSecond);
            defenderSide = new TickSimulatedSide(defenderShipsWithoutTransports, defenderHullStrength, defenderShieldStrength, defenderHullDamage, defenderPiercingDamage, defenderShieldDamage, defenderRepairPerSecond);

            // Each kill time combines one side's damage rates with the hull, shield and repair of
            // the side it is shooting at.
            attackerSide.targetKillTime = GetKillTime(attackerHullDamage, attackerRangeAdvantageDamage, attackerShieldDamage, attackerPiercingDamage, defenderHullStrength, defenderShieldStrength, defenderRepairPerSecond);
            defenderSide.targetKillTime = GetKillTime(defenderHullDamage, defenderRangeAdvantageDamage, defenderShieldDamage, defenderPiercingDamage, attackerHullStrength, attackerShieldStrength, attackerRepairPerSecond);
        }

        /// <summary>
        /// Holds one side of a simulated fight: its armed ships, starting and remaining hull and
        /// shield, per-ship averages, damage rates, repair rate and the time it needs to destroy
        /// its target. The empty constructor leaves simulated false and every number at zero, and
        /// the early exits use it with only targetKillTime set.
        /// </summary>
        public class TickSimulatedSide
        {
            public List<Ship> ships;
            public float hull;
            public float shield;

            public float remainingHull;
            public float remainingShield;

            public float avgHull;
            public float avgShield;

            public float hullDPS;
            public float piercingDPS;
            public float shieldDPS;
            public float repairDPS;
            public float targetKillTime;
            public bool simulated = false;

            public TickSimulatedSide()
            {
            }

            /// <summary>
            /// Expects a non-empty ship list; with zero ships, the float divisions below give
            /// infinite or NaN averages.
            /// </summary>
            public TickSimulatedSide(List<Ship> ships, float hull, float shield, float hullDPS, float piercingDPS,
                float shieldPS, float repairDPS)
            {
                this.ships = ships;
                this.hull = hull;
                this.shield = shield;
                this.remainingHull = hull;
                this.remainingShield = shield;

                this.hullDPS = hullDPS;
                this.piercingDPS = piercingDPS;
                this.shieldDPS = shieldPS;
                this.repairDPS = repairDPS;

                // The per-ship averages let TickSimulatedBattle turn shield lost into a count of
                // unshielded ships, and remaining hull into a count of surviving ships.
                avgHull = hull / ships.Count;
                avgShield = shield / ships.Count;
                simulated = true;
            }

            public int TotalShips => ships.Count;

            /// <summary>
            /// Fraction of ships still fighting, estimated as ceil(remaining hull / average hull) /
            /// ship count. Example: 4 ships with 100 hull each and 250 hull remaining give
            /// ceil(2.5) = 3, so 0.75.
            /// </summary>
            public float Effectiveness => (float) Math.Ceiling(remainingHull / avgHull) / TotalShips;
        }

        /// <summary>
        /// Advances one 0.01 time step of side firing at targetSide, changing only the target's
        /// remaining hull and shield. It returns true once the target's hull reaches zero or below.
        /// The damage in each step is scaled by the firing side's Effectiveness, so a worn-down
        /// side hits less hard.
        /// </summary>
        private static bool TickSimulatedBattle(TickSimulatedSide side, TickSimulatedSide targetSide)
        {
            float interval = 0.01f;
            float shipsWithoutShield = targetSide.TotalShips;
            float shieldedShips = 0f;
            if (targetSide.avgShield > 0f)
            {
                // Ships whose share of shield is fully spent count as unshielded; the int cast
                // rounds down. Example: 4 ships with 400 shield and 250 remaining give (150/100) =
                // 1.5, truncated to 1 unshielded ship and 3 shielded. With no shield at all, every
                // ship counts as unshielded.
                shipsWithoutShield = (int) ((targetSide.shield - targetSide.remainingShield) / targetSide.avgShield);
                shieldedShips = targetSide.ships.Count - shipsWithoutShield;
            }

            // Unshielded ships take full hull damage, while shielded ships take only piercing
            // damage to hull and shield damage to their shields, each in proportion to their share
            // of the fleet.
            targetSide.remainingHull -=
                ((shipsWithoutShield / targetSide.TotalShips) * side.hullDPS * side.Effectiveness) * interval;
            targetSide.remainingHull -=
                ((shieldedShips / targetSide.TotalShips) * side.piercingDPS * side.Effectiveness) * interval;
            targetSide.remainingHull += (targetSide.repairDPS * targetSide.Effectiveness) * interval;
            targetSide.remainingShield -= ((shieldedShips / targetSide.TotalShips) * side.shieldDPS * side.Effectiveness) *
                                          interval;
            // Repair cannot push hull above its starting value.
            targetSide.remainingHull = Math.Min(targetSide.remainingHull, targetSide.hull);
            return targetSide.remainingHull <= 0f;
        }

        /// <summary>
        /// Time for one side to destroy the other. Damage from range advantage is taken off the
        /// shield first, and any excess spills into hull. Then the code compares stripping the
        /// shield and finishing the hull with killing the hull through piercing damage alone.
        /// Example: hull 1000, shield 500, shield damage 50, piercing 10, hull damage 100, no
        /// repair: the shield falls at 10, leaving 900 hull, so 9 more, giving 19.
        /// </summary>
        public static float GetKillTime(float hullDamage, float rangeAdvantageDamage, float shieldDamage,
            float piercingDamage, float hullStrength, float shieldStrength, float repairPerSecond)
        {
            float hullTime = float.MaxValue, shieldTime = float.MaxValue, orbitalTime = float.MaxValue,
                piercingTime = float.MaxValue;

            shieldStrength -= rangeAdvantageDamage;
            if (shieldStrength < 0f)
            {
                hullStrength += shieldStrength;
                shieldStrength = 0f;
            }

            // Range advantage alone destroyed the target, so the smallest positive float is
            // returned, meaning near-instant.
            if (hullStrength <= 0f)
            {
                return float.Epsilon;
            }

            // Flooring each divisor at float.Epsilon avoids dividing by zero. A zero or negative
            // net rate instead makes the time overflow to infinity, which is replaced by
            // float.MaxValue at the end. With no shield left, orbitalTime is 0.
            orbitalTime = shieldStrength / Math.Max(shieldDamage, float.Epsilon);
            piercingTime = hullStrength / Math.Max(piercingDamage - repairPerSecond, float.Epsilon);

            // If net piercing damage alone destroys the hull before the shield drops, that time is
            // the answer. Otherwise the hull left after the shield falls is finished by hull
            // damage, with piercing already having worn it down during orbitalTime.
            if (piercingTime < orbitalTime)
            {
                hullTime = piercingTime;
            }
            else
            {
                shieldTime = Math.Min(hullStrength, hullStrength - (piercingDamage - repairPerSecond) * orbitalTime) /
                             (hullDamage - repairPerSecond);
                hullTime = shieldTime + orbitalTime;
            }


            // An infinite or non-positive total, as when repair outpaces damage, means this side
            // cannot win, and is reported as float.MaxValue.
            if (float.IsInfinity(hullTime) || hullTime <= 0)
                hullTime = float.MaxValue;

            return hullTime;
        }

        /// <summary>
        /// Totals what attacker can do to defender. A first pass sums missile data over the
        /// attackers and the hull over the defenders. A second pass averages the defender's
        /// defenses, armor, speed and weapon range, and sums its hull, shield, repair and point
        /// defense. A third pass sums each attacking ship's hull, shield and piercing damage rates
        /// against those averages. Outputs are written fresh on every call.
        /// </summary>
        public static void GetValuesForCoefficient(List<Ship> attacker, List<Ship> defender, out float rangeAdvantageDamage,
            out float hullDamage, out float shieldDamage, out float piercingDamage, out float defenderHullStrength,
            out float defenderShieldStrength, out float defenderRepairPerSecond,
            GetTacticalShipIntegrity getTacticalShipIntegrity = null)
        {
            hullDamage = 0f;
            shieldDamage = 0f;
            piercingDamage = 0f;
            defenderHullStrength = 0f;
            defenderShieldStrength = 0f;
            defenderRepairPerSecond = 0f;

            rangeAdvantageDamage = 0f;
            float defenderPointDefenseAccuracy = 0f;
            float defenderBeamDefense = 0f;
            float defenderMissileDefense = 0f;
            float defenderShieldDamageReduction = 0f;
            float defenderArmor = 0f;
            float defenderHardShieldStrength = 0f;
            float attackerMissileHP = 0;
            float attackerMissileSpeed = 0;
            float totalAttackerMissiles = 0;
            float defenderRange = 0;
            int totalDefenderCannons = 0;
            float defenderAverageSpeed = 0;
            float attackerRange = 0;
            float extraBucketDamage = 0f;
            // wreckDamage starts at 1 and adds every defender's total hull; it divides each repair
            // contribution, and the starting 1 keeps that divisor positive.
            float wreckDamage = 1;

            foreach (Ship ship in attacker)
            {
                attackerMissileHP += ship.blueprint.GetMissileTotalHP();
                attackerMissileSpeed += ship.blueprint.GetMissileTotalSpeed();

                foreach (WeaponSlot missile in ship.blueprint.GetMissiles())
                    totalAttackerMissiles += missile.count;
            }

            foreach (Ship ship in defender)
            {
                wreckDamage += ship.blueprint.GetTotalHull();
            }

            // Average missile speed, passed through ln(speed+1) and scaled by the tactical speed
            // modifier, later serves as the defense value against which point-defense hit chance
            // is computed. Example: an average speed of e−1 gives a log of exactly 1, so the value
            // equals the modifier.
            float missileWeaponSpeed = (float) Math.Log((attackerMissileSpeed / totalAttackerMissiles) + 1.0f, Math.E) *
                                       Backend.Tactical.TacticalShip.ACCURACY_MODIFIER_BY_SPEED;
            // Average hit points per attacking missile, used by GetEffectiveMissiles to work out
            // how many missiles point defense stops.
            float missileWeaponHP = (float) (attackerMissileHP / totalAttackerMissiles);

            foreach (Ship ship in defender)
            {
                // Defaults to the ship's own hull integrity and a full shield; the optional
                // callback overrides both values for this ship.
                float hullIntegrity = ship.hullIntegrity;
                float shieldIntegrity = 1.0f;
                if (getTacticalShipIntegrity != null)
                    getTacticalShipIntegrity(ship, out hullIntegrity, out shieldIntegrity);
                defenderBeamDefense += ship.blueprint.GetBeamDefense();
                defenderMissileDefense += ship.blueprint.GetMissileDefense();
                defenderShieldDamageReduction += ship.blueprint.GetShieldDamageReduction();
                defenderHullStrength += ship.blueprint.GetTotalHull() * hullIntegrity;
                defenderArmor += ship.blueprint.GetArmorResilience();
                defenderShieldStrength += ship.blueprint.GetShieldStrength() * shieldIntegrity;
                float bonusWeaponRange = ship.blueprint.GetRangeBonus();
                // Repair rate from the automated repair unit grows with the square of this ship's
                // hull and is divided by the defenders' total hull plus 1. Example: hull 100,
                // regeneration 0.1 every 5 units, single defender: 100² × 0.1 / 5 / 101 ≈ 1.98 per
                // unit.
                if (ship.blueprint.HasSpecialModule("shipmodule_automated_repair_unit"))
                {
                    ShipModule art =
                        SerializedData<ShipModule>.Get("shipmodule_automated_repair_unit");
                    defenderRepairPerSecond += Mathf.Pow(ship.blueprint.GetTotalHull(), 2) * art.hullRegeneration /
                                               art.hullRegenerationTimer / wreckDamage;
                }

                // Counts the defender's direct weapons (not point defense and not bombs) and sums
                // their ranges times the ship's range bonus into attackerRange, which is averaged
                // per weapon after the loop.
                foreach (WeaponSlot weapon in ship.blueprint.weapons.FindAll((p) =>
                    (!p.IsPointDefense() && p.module.isSpecialPointDefense == false &&
                     p.module.bombType == ColonyAttackType.None)))
                {
                    ++totalDefenderCannons;
                    attackerRange += weapon.Range * bonusWeaponRange;
                }

                defenderAverageSpeed += ship.blueprint.GetCombatSpeed();
                // Point-defense hit chance uses the defender's beam attack scaled by the
                // point-defense modifier's accuracy factor, tested against the missile speed
                // value. Each point-defense weapon then adds DPS × facing × that chance to the
                // total that GetEffectiveMissiles subtracts from incoming missiles.
                float pointDefenseEfficiency = ship.blueprint.GetEnergyWeaponChanceToHit(
                    ship.blueprint.GetBeamAttack() *
                    SerializedData<ShipModuleModType>.Get("modifier_point_defense").accuracyFactor,
                    missileWeaponSpeed);
                foreach (WeaponSlot weapon in ship.blueprint.weapons.FindAll(p =>
                    p.IsPointDefense() || p.module.isSpecialPointDefense))
                {
                    defenderPointDefenseAccuracy += weapon.DPS * weapon.GetFacingEfficiency() *
                                                    pointDefenseEfficiency;
                }

                // Hard shield strength is summed here and turned after the loop into the hard
                // share of total shield. Example: 100 hard out of 400 total gives 0.25, which
                // later moves a quarter of each attacker's piercing damage into shield damage.
                if (ship.blueprint.HasSpecialModule("shipmodule_hard_shield"))
                {
                    defenderHardShieldStrength += ship.blueprint.GetShieldStrength();
                }
            }

            // Turns the sums into averages: range per counted defender weapon, and speed, beam
            // defense, missile defense, shield reduction and armor per defending ship.
            attackerRange /= totalDefenderCannons;
            defenderAverageSpeed /= defender.Count;
            defenderBeamDefense /= defender.Count;
            defenderMissileDefense /= defender.Count;
            defenderShieldDamageReduction /= defender.Count;
            defenderArmor /= defender.Count;

            if (defenderShieldStrength > 0f)
            {
                defenderHardShieldStrength /= defenderShieldStrength;
            }

            // Each attacking ship is rated separately, with its own modules and hit chances, and
            // its damage is added to the shared outputs.
            foreach (Ship ship in attacker)
            {
                float energyWeaponDPS = 0;
                float energyWeaponShieldDPS = 0;
                float energyWeaponPiercingDPS = 0;
                float missileWeaponDPS = 0;
                float missileWeaponShieldDPS = 0;
                float missileWeaponPiercingDPS = 0;
                float torpedoWeaponDPS = 0;
                float torpedoWeaponShieldDPS = 0;
                float torpedoWeaponPiercingDPS = 0;
                float torpedoHitChancesSG = 0;
                float torpedoHitChancesDefault = 0;
                int torpedoCount = 0;

                float totalFighterShieldDPS = 0;
                float totalFighterPiercingDPS = 0;
                float totalFighterHullDPS = 0;

                // rangeFactor raises energy weapon hull and shield damage but not their piercing
                // damage, and missileCDFactor raises missile hull and shield damage but not
                // missile piercing. Example: a bonus of 0.2 gives a factor of 1.2.
                float rangeFactor = 1.0f;
                float missileCDFactor = 1.0f;
                if (ship.HasSpecialModule("shipmodule_highenergy_focus"))
                {
                    rangeFactor = SerializedData<ShipModule>.Get("shipmodule_highenergy_focus").bonusEnergyDamage + 1;
                }

                if (ship.HasSpecialModule("shipmodule_fast_missile_racks"))
                {
                    missileCDFactor =
                        SerializedData<ShipModule>.Get("shipmodule_fast_missile_racks").missileCDreduction + 1;
                }

                // For a ship with the military upgrade, extraBucketDamage becomes the average
                // range times range bonus over its direct weapons. It is reset for each such ship
                // and is compared later with the defenders' average range to estimate free damage
                // before they close in.
                bool hasMilitaryUpgrade = ship.HasSpecialModule("shipmodule_military_upgrade");
                if (hasMilitaryUpgrade)
                {
                    defenderRange = ship.blueprint.GetRangeBonus();
                    int totalShipWeapons = 0;
                    extraBucketDamage = 0f;
                    foreach (WeaponSlot weapon in ship.blueprint.weapons.FindAll((p) =>
                        (!p.IsPointDefense() && p.module.isSpecialPointDefense == false &&
                         p.module.bombType == ColonyAttackType.None)))
                    {
                        ++totalShipWeapons;
                        extraBucketDamage += weapon.Range * defenderRange;
                    }

                    extraBucketDamage /= totalShipWeapons;
                }

                // Bombs pass this filter, but only cannon, beam, missile and torpedo subtypes add
                // damage below.
                foreach (WeaponSlot weapon in ship.blueprint.weapons.FindAll((p) => (!p.IsPointDefense())))
                {
                    float weaponDPS = weapon.DPS * weapon.GetFacingEfficiency();
                    if (weapon.module.subType.Equals("shipmodulesubtype_cannon") ||
                        weapon.module.subType.Equals("shipmodulesubtype_beam"))
                    {
                        // The armor factor is armor penetration divided by the defenders' average
                        // armor, never below the tactical lower cap. Example: penetration 5
                        // against armor 10 gives 0.5 unless the cap is higher.
                        energyWeaponDPS += weaponDPS * Math.Max(weapon.ArmorPenetration / defenderArmor,
                                               Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP) * rangeFactor;
                        // Weapons without shield penetration add shield damage; weapons with it
                        // add piercing damage, which reaches the hull through shields in
                        // GetKillTime.
                        if (!weapon.WeaponType.shieldPenetration)
                        {
                            // Shield damage per weapon is max(1, max damage − shield reduction) /
                            // cooldown × steps × count × facing × range factor. Example: damage
                            // 12, reduction 4, cooldown 2, one step, two mounts and full facing
                            // give 8. A hit weaker than the reduction still counts as 1.
                            energyWeaponShieldDPS += ((float) Math.Max(1.0, weapon.DamageMax - defenderShieldDamageReduction) /
                                                      weapon.Cooldown) * weapon.WeaponType.weaponSteps * weapon.count *
                                                     weapon.GetFacingEfficiency() * rangeFactor;
                        }
                        else
                        {
                            energyWeaponPiercingDPS += weaponDPS * Math.Max(weapon.ArmorPenetration / defenderArmor,
                                                           Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP);
                        }
                    }
                    else if (weapon.module.subType.Equals("shipmodulesubtype_missile"))
                    {
                        // Fraction of this ship's missiles expected to get past the defenders'
                        // point defense; it scales every missile damage rate below.
                        float effectiveMissiles = GetEffectiveMissiles(totalAttackerMissiles, missileWeaponHP,
                            weapon.Cooldown, pointDefenseDPS: defenderPointDefenseAccuracy);
                        missileWeaponDPS += weaponDPS *
                                            Math.Max(weapon.ArmorPenetration / defenderArmor,
                                                Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP) *
                                            effectiveMissiles * missileCDFactor;
                        if (!weapon.WeaponType.shieldPenetration)
                        {
                            // MIRV missiles multiply shield damage by the fragment count of the
                            // MIRV modifier.
                            if (weapon.IsMIRV())
                            {
                                missileWeaponShieldDPS += ((float) Math.Max(1.0,
                                                               weapon.DamageMax - defenderShieldDamageReduction) /
                                                           weapon.Cooldown) * effectiveMissiles * weapon.count *
                                                          SerializedData<ShipModuleModType>
                                                              .Get("modifier_mirv")
                                                              .mirvFragCount * missileCDFactor;
                            }
                            else
                            {
                                missileWeaponShieldDPS += ((float) Math.Max(1.0,
                                                               weapon.DamageMax - defenderShieldDamageReduction) /
                                                           weapon.Cooldown) * effectiveMissiles * weapon.count *
                                                          missileCDFactor;
                            }
                        }
                        else
                        {
                            missileWeaponPiercingDPS += weaponDPS * Math.Max(weapon.ArmorPenetration / defenderArmor,
                                                            Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP) *
                                                        effectiveMissiles;
                        }
                    }
                    else if (weapon.module.subType.Equals("shipmodulesubtype_torpedo"))
                    {
                        // Each torpedo adds the semi-guided or the default hit chance; these are
                        // averaged per torpedo after the weapon loop.
                        if (weapon.enabledMods.FindAll(p => p.isSemiGuided).Count > 0)
                        {
                            torpedoHitChancesSG += ShipBlueprint.SHIP_DUMMY_TORPEDO_HIT_CHANCE_SG;
                        }
                        else
                        {
                            torpedoHitChancesDefault += ShipBlueprint.SHIP_DUMMY_TORPEDO_HIT_CHANCE;
                        }

                        torpedoWeaponDPS += weaponDPS *
                                            Math.Max(weapon.ArmorPenetration / defenderArmor,
                                                Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP);
                        if (!weapon.WeaponType.shieldPenetration)
                        {
                            torpedoWeaponShieldDPS += ((float) Math.Max(1.0,
                                                           weapon.DamageMax - defenderShieldDamageReduction) /
                                                       weapon.Cooldown) * weapon.count * weapon.GetFacingEfficiency();
                        }
                        else
                        {
                            torpedoWeaponPiercingDPS += weaponDPS * Math.Max(weapon.ArmorPenetration / defenderArmor,
                                                            Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP);
                        }

                        torpedoCount++;
                    }
                }

                // Each fighter slot contributes the weapons of the owner's first non-obsolete base
                // blueprint whose hull matches its fighter type, scaled by drones per group times
                // slot count. Such a blueprint must exist, since Find returns null otherwise.
                // Fighter bombs count as missiles, and no facing factor is applied.
                foreach (WeaponSlot fighter in ship.blueprint.GetAllFighters())
                {
                    float squadrons = fighter.WeaponType.dronesPerGroup * fighter.count;
                    ShipBlueprint droneBP = ship.blueprint.owner.availableBaseBlueprints.Find((bp) =>
                        bp.IsObsolete() == false &&
                        bp.hull.fighterSquadron == fighter.WeaponType.GetFighterType());

                    foreach (WeaponSlot weapon in droneBP.weapons)
                    {
                        if (weapon.module.subType == "shipmodulesubtype_cannon" ||
                            weapon.module.subType == "shipmodulesubtype_beam")
                        {
                            energyWeaponDPS += weapon.DPS *
                                               Math.Max(
                                                   weapon.ArmorPenetration / defenderArmor,
                                                   Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP) *
                                               squadrons;
                            if (!weapon.WeaponType.shieldPenetration)
                            {
                                energyWeaponShieldDPS += ((float) Math.Max(1.0,
                                                              weapon.DamageMax - defenderShieldDamageReduction) /
                                                          weapon.Cooldown) * weapon.count * squadrons;
                            }
                            else
                            {
                                energyWeaponPiercingDPS += weapon.DPS * Math.Max(weapon.ArmorPenetration / defenderArmor,
                                                               Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP) *
                                                           squadrons;
                            }
                        }

                        if (weapon.module.subType == "shipmodulesubtype_missile" ||
                            weapon.module.subType == "shipmodulesubtype_bomb")
                        {
                            missileWeaponDPS += weapon.DPS *
                                                Math.Max(weapon.ArmorPenetration / defenderArmor,
                                                    Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP) * squadrons;
                            if (!weapon.WeaponType.shieldPenetration)
                            {
                                if (weapon.IsMIRV())
                                {
                                    missileWeaponShieldDPS += (float) Math.Max(1.0,
                                                                  weapon.DamageMax -
                                                                  defenderShieldDamageReduction) /
                                                              weapon.Cooldown * weapon.count *
                                                              SerializedData<ShipModuleModType>
                                                                  .Get("modifier_mirv")
                                                                  .mirvFragCount *
                                                              squadrons;
                                }
                                else
                                {
                                    missileWeaponShieldDPS += (float) Math.Max(1.0,
                                                                  weapon.DamageMax -
                                                                  defenderShieldDamageReduction) /
                                                              weapon.Cooldown * weapon.count *
                                                              squadrons;
                                }
                            }
                            else
                            {
                                missileWeaponPiercingDPS += weapon.DPS *
                                                            Math.Max(weapon.ArmorPenetration / defenderArmor,
                                                                Tactical.TacticalShip.ARMOR_PENETRATION_LOWER_CAP) *
                                                            squadrons;
                            }
                        }
                    }
                }

                float otherWeaponsDamages = 0f;

                // Pulsar and plasma-web specials get a temporary WeaponSlot so that their DPS can
                // be computed, then scaled by splash area²/25. Example: splash 5 gives × 1 and
                // splash 10 gives × 4. This value is added to both shield and hull damage.
                foreach (ShipModule sp in ship.blueprint.specials)
                {
                    if ((sp.weaponType != null) &&
                        (sp.weaponType.className != null))
                    {
                        if (sp.weaponType.className.Equals("TacticalPulsar") ||
                            sp.weaponType.className.Equals("TacticalPlasmaWeb"))
                        {
                            WeaponSlot QWeapon = new WeaponSlot();
                            QWeapon.module = sp;
                            QWeapon.CalculateFactors();

                            otherWeaponsDamages += QWeapon.DPS * Mathf.Pow(sp.weaponType.splashArea, 2) / 25;
                        }
                    }
                }

                // Hit chances are applied after all sources are summed, so fighter weapons are
                // scaled by this ship's beam and missile chances too.
                energyWeaponDPS *= ship.blueprint.GetEnergyWeaponChanceToHit(ship.blueprint.GetBeamAttack(),
                    defenderBeamDefense);
                energyWeaponShieldDPS *=
                    ship.blueprint.GetEnergyWeaponChanceToHit(ship.blueprint.GetBeamAttack(), defenderBeamDefense);
                energyWeaponPiercingDPS *=
                    ship.blueprint.GetEnergyWeaponChanceToHit(ship.blueprint.GetBeamAttack(), defenderBeamDefense);

                missileWeaponDPS *=
                    ship.blueprint.GetMissileChanceToHit(defenderMissileDefense);
                missileWeaponShieldDPS *=
                    ship.blueprint.GetMissileChanceToHit(defenderMissileDefense);
                missileWeaponPiercingDPS *=
                    ship.blueprint.GetMissileChanceToHit(defenderMissileDefense);

                // The average torpedo hit chance applies only when torpedoes exist, which also
                // keeps the divisor non-zero.
                if (torpedoCount > 0)
                {
                    torpedoWeaponDPS *= (torpedoHitChancesSG + torpedoHitChancesDefault) / torpedoCount;
                    torpedoWeaponShieldDPS *= (torpedoHitChancesSG + torpedoHitChancesDefault) / torpedoCount;
                    torpedoWeaponPiercingDPS *= (torpedoHitChancesSG + torpedoHitChancesDefault) / torpedoCount;
                }

                // Free fire time = (this ship's average range − defenders' average weapon range) /
                // defenders' average speed. Multiplied by shield damage, it gives damage dealt
                // before the defenders are in range. Example: 600 against 400 at speed 50 gives 4,
                // and with 30 shield damage that is 120. The result is negative when the defenders
                // outrange it.
                if (hasMilitaryUpgrade)
                {
                    float distance = (extraBucketDamage - attackerRange) / defenderAverageSpeed;
                    rangeAdvantageDamage += (energyWeaponShieldDPS + missileWeaponShieldDPS + torpedoWeaponShieldDPS) * distance;
                }

                float shieldDPS = energyWeaponShieldDPS + missileWeaponShieldDPS + torpedoWeaponShieldDPS + totalFighterShieldDPS +
                                  otherWeaponsDamages;
                float piercingDPS =
                    energyWeaponPiercingDPS + missileWeaponPiercingDPS + torpedoWeaponPiercingDPS +
                    totalFighterPiercingDPS;
                // The hard-shield share of piercing damage is moved into shield damage, so hard
                // shields must be broken like ordinary shields.
                shieldDPS += piercingDPS * defenderHardShieldStrength;
                piercingDPS -= piercingDPS * defenderHardShieldStrength;
                shieldDamage += shieldDPS;
                piercingDamage += piercingDPS;
                // Hull damage counts every weapon's full rate whether or not it pierces, and the
                // special weapons' damage is counted in both hull and shield totals.
                hullDamage += energyWeaponDPS + missileWeaponDPS + torpedoWeaponDPS + totalFighterHullDPS +
                              otherWeaponsDamages;
            }
        }

        /// <summary>
        /// Converts point defense into a surviving fraction: missile hit points per unit time =
        /// count/cooldown × HP, less point-defense DPS and floored at 0, turned back into missiles
        /// per cooldown and divided by the count. Example: 10 missiles, HP 20, cooldown 5, defense
        /// 10: 40 − 10 = 30, 30/20 × 5 = 7.5, so 0.75. A defense of 40 or more gives 0.
        /// </summary>
        private static float GetEffectiveMissiles(float missileCount, float missileHP, float missileCooldown,
            float pointDefenseDPS)
        {
            float totalMissileDPS = Math.Max(0, (missileCount / missileCooldown) * missileHP - pointDefenseDPS);

            totalMissileDPS = totalMissileDPS / missileHP * missileCooldown;
            return totalMissileDPS / missileCount;
        }

        /// <summary>
        /// Rates each split by looking up its blueprint in the universe and multiplying that
        /// blueprint's full-integrity firepower by the split's ship count.
        /// </summary>
        public static float GetSplitMilitaryFirepower(Core.Universe u, List<Split> split)
        {
            float firepower = 0.0f;

            foreach (Split st in split)
            {
                ShipBlueprint bp = u.GetObject(st.blueprintID) as ShipBlueprint;
                firepower += GetShipBlueprintMilitaryFirepower(bp) * st.count;
            }

            return firepower;
        }

        /// <summary>
        /// Sums full-integrity firepower over the blueprints, one entry per blueprint, with no ship
        /// counts.
        /// </summary>
        public static float GetBlueprintsMilitaryFirepower(List<ShipBlueprint> blueprints)
        {
            float firepower = 0.0f;

            foreach (ShipBlueprint bp in blueprints)
            {
                firepower += GetShipBlueprintMilitaryFirepower(bp);
            }

            return firepower;
        }

        /// <summary>
        /// Sums per-ship firepower; with bOnlyMovable, ships that cannot move are skipped before
        /// the deleted check.
        /// </summary>
        public static float GetShipMilitaryFirepower(List<Ship> ships, bool bIgnoreDeleted = true,
            bool bOnlyMovable = false)
        {
            if (ships == null)
                return 0f;
            float shipsPoints = 0f;
            foreach (Ship ship in ships)
            {
                if (bOnlyMovable && !ship.CanMove())
                    continue;

                shipsPoints += GetShipMilitaryFirepower(ship, bIgnoreDeleted);
            }

            return shipsPoints;
        }

        /// <summary>
        /// Uses the ship's current hull integrity, so a damaged ship rates lower; null ships and,
        /// by default, deleted ships give 0.
        /// </summary>
        public static float GetShipMilitaryFirepower(Ship s, bool bIgnoreDeleted = true)
        {
            if (s == null)
                return 0f;
            if (bIgnoreDeleted && s.IsDeleted())
                return 0f;
            return GetShipBlueprintMilitaryFirepower(s.blueprint, s.hullIntegrity);
        }

        /// <summary>
        /// Counts bombs of the given type across the blueprints, one blueprint at a time.
        /// </summary>
        public static int GetBombsCount(List<ShipBlueprint> blueprints, ColonyAttackType typeFilter)
        {
            int totalBombs = 0;
            foreach (ShipBlueprint bp in blueprints)
            {
                totalBombs += bp.GetBombs(typeFilter).Count;
            }

            return totalBombs;
        }

        /// <summary>
        /// Appends the settlement's orbital defenses to ships only when its owner equals
        /// checkCivilization. A null list is replaced by a new one, and ref passes that new list
        /// back to the caller. The passed list is modified in place, and the same list is returned.
        /// </summary>
        public static List<Ship> AddOrbitalDefensesToShips(Galaxy.NavigationNode location, ref List<Ship> ships,
            Backend.Civilizations.Civilization checkCivilization = null)
        {
            if (ships == null)
                ships = new List<Ship>();
            Backend.Settlements.Settlement settlement = location.GetSettlement();
            if (settlement != null)
            {
                if (settlement.Owner == checkCivilization)
                    ships.AddRange(settlement.GetOrbitalDefenses());
            }

            return ships;
        }


        /// <summary>
        /// True when any fleet yields a non-empty orbital defense list; null results from
        /// GetOrbitalDefenses are skipped.
        /// </summary>
        public static bool HasOrbitalDefenses(List<Fleet> fleets)
        {
            if (fleets == null)
                return false;
            foreach (Fleet f in fleets)
            {
                List<Ship> defenses = GetOrbitalDefenses(f);
                if (defenses != null && defenses.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null unless the fleet is live, marked as defending a colony and orbiting a
        /// planet that has one; otherwise it returns that colony's orbital defenses, which may be
        /// empty.
        /// </summary>
        public static List<Ship> GetOrbitalDefenses(Fleet fleet)
        {
            if (fleet == null || fleet.IsDeleted())
                return null;
            if (!fleet.IsDefendingColony())
                return null;
            if (!(fleet.orbiting is Galaxy.Planet))
                return null;
            if (!(fleet.orbiting as Galaxy.Planet).HasColony())
                return null;
            return ((Galaxy.Planet) fleet.orbiting).Colony.GetOrbitalDefenses();
        }

        /// <summary>
        /// Demolishes the structure behind each defense in list order, using the single-ship
        /// overload.
        /// </summary>
        public static void DemolishOrbitalDefenses(List<Ship> orbitalDefenses, Backend.Settlements.Settlement settlement,
            Backend.Settlements.Settlement.LostReason reason, List<Fleet> attackers)
        {
            for (int i = 0; i < orbitalDefenses.Count; i++)
            {
                DemolishOrbitalDefenses(orbitalDefenses[i], settlement, reason, attackers);
            }
        }

        /// <summary>
        /// Finds the first structure whose ship template matches the defense's blueprint template
        /// (First throws if none matches). The destroyer is the owner of the first non-null
        /// attacking fleet, or null when there is none.
        /// </summary>
        public static void DemolishOrbitalDefenses(Ship orbitalDefense, Backend.Settlements.Settlement settlement,
            Backend.Settlements.Settlement.LostReason reason, List<Fleet> attackers)
        {
            Backend.Settlements.ColonyStructureType removedStructure =
                settlement.structures.First(s => s.shipTemplate == orbitalDefense.blueprint.template);
            Backend.Civilizations.Civilization destroyer = null;
            if (attackers != null)
            {
                foreach (Fleet f in attackers)
                    if (f != null)
                    {
                        destroyer = f.owner;
                        break;
                    }
            }

            settlement.DemolishStructure(removedStructure.key, reason, destroyer, attackers);
        }

        /// <summary>
        /// Same structure lookup as DemolishOrbitalDefenses, but the destroying civilization is
        /// passed in directly instead of being taken from the attacking fleets.
        /// </summary>
        public static void TacticalDemolishOrbitalDefenses(Ship orbitalDefense, Backend.Settlements.Settlement settlement,
            Backend.Settlements.Settlement.LostReason reason, List<Fleet> attackers, Backend.Civilizations.Civilization civ)
        {
            Backend.Settlements.ColonyStructureType removedStructure =
                settlement.structures.First(s => s.shipTemplate == orbitalDefense.blueprint.template);
            settlement.DemolishStructure(removedStructure.key, reason, civ, attackers);
        }

        /// <summary>
        /// Returns true at the first non-deleted ship in any non-deleted fleet; a null list, or
        /// fleets with only deleted ships, give false.
        /// </summary>
        public static bool FleetGroupHaveShips(List<Fleet> fleets)
        {
            if (fleets == null)
                return false;
            foreach (Fleet f in fleets)
            {
                if (f.IsDeleted())
                    continue;
                foreach (Ship s in f.Ships)
                {
                    if (s.IsDeleted())
                        continue;
                    return true;
                }
            }

            return false;
        }
    }
}
