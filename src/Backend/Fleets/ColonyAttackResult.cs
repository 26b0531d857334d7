/*
 * Simulates one orbital attack by a fleet on the settlement it orbits, and records the outcome in
 * counters and an ordered log of CombatItem entries. The constructor first snapshots the
 * defender's population, marines, armor, shields and structures into fields. It then splits the
 * attack sequence into groups and hands each group to Bombard, Invade or MindControl. Those
 * methods count the snapshot fields down and append to destroyedSequence, so later groups see what
 * earlier groups destroyed. Every random draw comes from one GameRandom obtained with the sum of
 * the fleet and settlement IDs, taken in call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Leaders;
using Backend.Settlements;
using UnityEngine;

namespace Backend.Fleets
{
	public class ColonyAttackResult
	{
		/// <summary>
		/// Maximum shield of the colony, used as the denominator when reporting the shield fraction
		/// left after each hit.
		/// </summary>
		public int totalShieldPoints;

		public int initialShieldPoints;

		/// <summary>
		/// Starts equal to the current shield and drops by one for each bomb while it is above
		/// zero.
		/// </summary>
		public int finalShieldPoints;

		public bool colonyDestroyed;

		public bool planetDestroyed;

		public bool colonyInvaded;

		/// <summary>
		/// Ordered log of bomb drops, shield hits, misses and ground losses, in the order they
		/// happened.
		/// </summary>
		public List<CombatItem> destroyedSequence = new List<CombatItem>();

		/// <summary>
		/// Working copy of the settlement's structures; bomb hits remove entries from this copy and
		/// move them to destroyedStructures.
		/// </summary>
		private List<ColonyStructureType> structures;

		public List<ColonyStructureType> destroyedStructures;

		/// <summary>
		/// Set only when the settlement is a Colony and left at zero otherwise; bombing and
		/// invasion count these down.
		/// </summary>
		public int defenderPopulationRemaining;

		public int defenderInfantryRemaining;

		public int defenderArmorRemaining;

		/// <summary>
		/// Bombs still available; Bombard takes one from the front of the matching list for each
		/// entry of the sequence.
		/// </summary>
		public List<ShipModule> nuclearBombs;

		public List<ShipModule> biologicalBombs;

		public int nuclearBombsUsed;

		public int biologicalBombsUsed;

		public int troopTransportsUsed;

		public int troopTransportsLanded;

		public bool mindControllUsed;

		public int nuclearBombsHits;

		public int biologicalBombsHits;

		public int nuclearBombsMisses;

		public int biologicalBombsMisses;

		public int populationKilled;

		public int marinesKilled;

		public int armoredDestroyed;

		public int structuresDestroyed;

		public int troopTransports;

		public bool canMindAttack;

		private Civilization attacker;

		private Civilization defender;

		private Fleet fleet;

		private Settlement settlement;

		private Colony colony;

		private GameRandom rnd;

		public string[] citizenRacePaths;

		/// <summary>
		/// Base strength of a marine or an armored unit, added to the civilization's scaled rating
		/// before the random boost.
		/// </summary>
		public static float COMBAT_RATING_MARINE = 50f;

		public static float COMBAT_RATING_ARMORED = 100f;

		/// <summary>
		/// Each unit's rating is multiplied by 1 plus a random fraction up to this value, so by up
		/// to 50%.
		/// </summary>
		public static float COMBAT_RATING_RANDOM = 0.5f;

		/// <summary>
		/// Flat amount added to the defender's ratings after they are scaled by 100.
		/// </summary>
		public static float COMBAT_RATING_DEFENDER_BONUS = 5f;

		public int TotalShieldHits => finalShieldPoints - finalShieldPoints;

		public int TotalBombsUsed => nuclearBombsUsed + biologicalBombsUsed;

		public int TotalBombsHits => nuclearBombsHits + biologicalBombsHits;

		public int TotalBombsMisses => nuclearBombsMisses + biologicalBombsMisses;

		public int TotalDestroyed => populationKilled + marinesKilled + armoredDestroyed + structuresDestroyed;

		public ColonyAttackResult(Fleet fleet, List<ColonyAttackType> attackSequence)
		{
			attacker = fleet.owner;
			// Assumes the fleet orbits a settlement; defender and the random source are both
			// derived from it.
			settlement = fleet.GetOrbitingSettlement();
			defender = settlement.Owner;
			colony = settlement as Colony;
			rnd = fleet.universe.GetRandom(fleet.ID + settlement.ID);
			nuclearBombs = FleetCombatHelper.GetAllFleetBombs(fleet, ColonyAttackType.NuclearBomb);
			biologicalBombs = FleetCombatHelper.GetAllFleetBombs(fleet, ColonyAttackType.BiologicalBomb);
			troopTransports = FleetCombatHelper.GetAllFleetTransports(fleet).Count;
			canMindAttack = FleetCombatHelper.GetMindAttackHability(fleet, defender);
			structures = new List<ColonyStructureType>(settlement.structures);
			destroyedStructures = new List<ColonyStructureType>();
			// For a non-colony settlement, population, forces and shields stay at zero, so bombs
			// skip the shield step and only structures can be struck.
			if (colony != null)
			{
				defenderPopulationRemaining = colony.Population;
				defenderInfantryRemaining = (int)colony.MarinesCount;
				defenderArmorRemaining = (int)colony.ArmorCount;
				totalShieldPoints = colony.GetTotalShield();
				initialShieldPoints = colony.GetCurrentShield();
				finalShieldPoints = initialShieldPoints;
				citizenRacePaths = colony.GetCitizenRaces();
			}
			if (attackSequence == null)
			{
				return;
			}
			// A new group starts whenever an entry shares no flag bit with the first entry of the
			// current group. For example, [A, A, B] with A & B == None becomes [A, A] and [B].
			List<List<ColonyAttackType>> groups = new List<List<ColonyAttackType>>();
			for (int i = 0; i < attackSequence.Count; i++)
			{
				ColonyAttackType colonyAttackType = attackSequence[i];
				if (groups.Count == 0 || (groups.Last()[0] & colonyAttackType) == ColonyAttackType.None)
				{
					groups.Add(new List<ColonyAttackType>());
				}
				groups.Last().Add(colonyAttackType);
			}
			bool bombarded = false;
			foreach (List<ColonyAttackType> group in groups)
			{
				if (group[0] == ColonyAttackType.TroopTransport)
				{
					// If the shield blocks invasion and the attacker is AI, the same group is
					// first used to bomb the shield down, and troops land only if that succeeds. A
					// non-AI attacker invades without that step.
					if (troopTransports > 0 && colony != null && (!colony.IsShieldBlockingInvasion() || !attacker.IsAIControlled() || Bombard(group, StopAtShieldDown: true)))
					{
						// The blueprint of the fleet's first transport stands for every transport
						// in the group.
						colonyInvaded = Invade(group, FleetCombatHelper.GetAllFleetTransports(fleet).First().blueprint);
					}
				}
				else if (group[0] == ColonyAttackType.MindAttack)
				{
					// Mind attacks follow the same shield rule as troops, but they also proceed
					// when the settlement is not a colony.
					if (colony == null || !colony.IsShieldBlockingInvasion() || !attacker.IsAIControlled() || Bombard(group, StopAtShieldDown: true))
					{
						colonyInvaded = MindControl(group);
					}
				}
				else
				{
					// Each bombing group overwrites colonyDestroyed, so the last bombing group
					// decides its value.
					colonyDestroyed = Bombard(group);
					bombarded = true;
				}
			}
			// The planet is destroyed after bombing with no successful invasion, always for
			// Antaran fleets. For AI major civilizations it happens only when a random draw is at
			// or above their stellar converter inclination; for example, 0.3 destroys on draws
			// from 0.3 to 1.0. That draw is taken only in this branch.
			if (!colonyInvaded && bombarded && fleet.CanDestroyPlanets() && colony != null && ((fleet.owner is AntaranCivilization) || (fleet.owner is MajorCivilization && (fleet.owner as MajorCivilization).IsAIControlled() && !((fleet.owner as MajorCivilization).personality.stellarConverterInclination > (float)rnd.NextDouble()))))
			{
				planetDestroyed = true;
			}
		}

		/// <summary>
		/// Drops the group's bombs one at a time on shields, then on random ground targets. It
		/// returns true when the colony has no population left, or for a non-colony when no
		/// structures are left. With StopAtShieldDown it returns true as soon as the last shield
		/// point falls.
		/// </summary>
		private bool Bombard(List<ColonyAttackType> sequence, bool StopAtShieldDown = false)
		{
			// Holds only target kinds that still have something to hit; each kind is removed once
			// its pool reaches zero.
			List<BombTarget> targets = new List<BombTarget>();
			if (structures.Count > 0)
			{
				targets.Add(BombTarget.Structures);
			}
			if (colony != null)
			{
				if (defenderPopulationRemaining > 0)
				{
					targets.Add(BombTarget.Population);
				}
				if (defenderInfantryRemaining >= 1)
				{
					targets.Add(BombTarget.Marines);
				}
				if (defenderArmorRemaining >= 1)
				{
					targets.Add(BombTarget.Armored);
				}
			}
			// With nothing to bomb, or with no population left, the colony counts as already
			// destroyed.
			if (targets.Count == 0)
			{
				Debug.LogError("Bombarding colony " + settlement + " which has 0 bombardable targets");
				return true;
			}
			if (colony != null && defenderPopulationRemaining == 0)
			{
				Debug.LogError("Bombarding colony " + settlement + " which has 0 citizens, this planet be dead stick a fork in it");
				return true;
			}
			for (int i = 0; i < sequence.Count; i++)
			{
				if (targets.Count == 0)
				{
					break;
				}
				// Any entry other than BiologicalBomb draws from the nuclear list.
				bool isBio = sequence[i] == ColonyAttackType.BiologicalBomb;
				CombatItem combatItem;
				ShipModule shipModule;
				if (isBio)
				{
					if (biologicalBombs.Count == 0)
					{
						Debug.LogError("Bomb sequence is larger than the actual amount of bombs.");
						break;
					}
					biologicalBombsUsed++;
					shipModule = biologicalBombs[0];
					biologicalBombs.RemoveAt(0);
					combatItem = new CombatItem("COMBAT_RESULT_BIOLOGICAL_BOMBS", isAttacker: true, 1, 0f, -1);
					destroyedSequence.Add(combatItem);
				}
				else
				{
					if (nuclearBombs.Count == 0)
					{
						Debug.LogError("Bomb sequence is larger than the actual amount of bombs.");
						break;
					}
					nuclearBombsUsed++;
					shipModule = nuclearBombs[0];
					nuclearBombs.RemoveAt(0);
					combatItem = new CombatItem("COMBAT_RESULT_NUCLEAR_BOMBS", isAttacker: true, 1, 0f, -1);
					destroyedSequence.Add(combatItem);
				}
				// While shields remain, every bomb hits without a roll and removes exactly one
				// shield point instead of striking the ground.
				if (finalShieldPoints > 0)
				{
					if (isBio)
					{
						biologicalBombsHits++;
					}
					else
					{
						nuclearBombsHits++;
					}
					finalShieldPoints--;
					// Reports the fraction of shield left; for example, with a total of 10 and 7
					// points left it reports 0.7.
					destroyedSequence.Add(new CombatItem("COMBAT_RESULT_SHIELD", isAttacker: false, combatItem, (float)finalShieldPoints / totalShieldPoints, -1));
					if (StopAtShieldDown && finalShieldPoints <= 0)
					{
						return true;
					}
					continue;
				}
				// The roll is from 0 to 100 and is compared with the hit chance as a percentage;
				// the bomb misses when the roll is at or above it.
				float roll = (float)rnd.NextDouble() * 100f;
				float hitChance = shipModule.weaponType.bombHitChance;
				if (isBio && defender != null)
				{
					// Biological hit chance shrinks by the defender's antidote achievement value;
					// for example, 60 with a value of 0.5 gives 30.
					hitChance *= 1f - defender.GetAchievementValue("techachievement_universal_antidote");
				}
				// Hit chance never falls below 5; for example, 60 with an antidote value of 1
				// gives 0, raised to 5.
				float finalHitChance = Math.Max(hitChance, 5f);
				if (roll >= finalHitChance)
				{
					destroyedSequence.Add(new CombatItem("COMBAT_RESULT_MISS", isAttacker: false, combatItem, 0f, -1));
					if (isBio)
					{
						biologicalBombsMisses++;
					}
					else
					{
						nuclearBombsMisses++;
					}
					continue;
				}
				if (isBio)
				{
					biologicalBombsHits++;
				}
				else
				{
					nuclearBombsHits++;
				}
				int index = rnd.Next(targets.Count);
				// A nuclear hit that lands on Population with fewer than 2 citizens left moves to
				// the next target in the list, if there is one. For example, index 1 in
				// [Structures, Population] wraps to 0.
				if (targets[index] == BombTarget.Population && !isBio && defenderPopulationRemaining < 2f && targets.Count > 1)
				{
					index = (index + 1) % targets.Count;
				}
				// A biological hit that lands on Structures matches none of the branches below, so
				// it destroys nothing.
				if (targets[index] == BombTarget.Structures && !isBio)
				{
					destroyedSequence.Add(new CombatItem("COMBAT_RESULT_STRUCTURES", isAttacker: false, combatItem, 0f, -1));
					ColonyStructureType item = structures[rnd.Next(structures.Count)];
					structuresDestroyed++;
					structures.Remove(item);
					destroyedStructures.Add(item);
					if (structures.Count == 0)
					{
						targets.RemoveAt(index);
					}
					continue;
				}
				if (targets[index] == BombTarget.Marines)
				{
					destroyedSequence.Add(new CombatItem("COMBAT_RESULT_MARINES", isAttacker: false, combatItem, 0f, -1));
					marinesKilled++;
					defenderInfantryRemaining--;
					if (defenderInfantryRemaining == 0)
					{
						targets.RemoveAt(index);
					}
					continue;
				}
				if (targets[index] == BombTarget.Armored)
				{
					destroyedSequence.Add(new CombatItem("COMBAT_RESULT_ARMOR", isAttacker: false, combatItem, 0f, -1));
					armoredDestroyed++;
					defenderArmorRemaining--;
					if (defenderArmorRemaining == 0)
					{
						targets.RemoveAt(index);
					}
					continue;
				}
				if (targets[index] == BombTarget.Population)
				{
					destroyedSequence.Add(new CombatItem("COMBAT_RESULT_POPULATION", isAttacker: false, combatItem, 0f, -1));
					populationKilled++;
					defenderPopulationRemaining--;
					if (defenderPopulationRemaining == 0)
					{
						targets.RemoveAt(index);
					}
				}
			}
			// Colonies are destroyed by losing their population; other settlements are destroyed
			// by losing every structure.
			if (colony != null)
			{
				return defenderPopulationRemaining == 0;
			}
			return structures.Count == 0;
		}

		/// <summary>
		/// Succeeds whenever the group holds a MindAttack entry; no roll is made.
		/// </summary>
		private bool MindControl(List<ColonyAttackType> sequence)
		{
			return sequence.Contains(ColonyAttackType.MindAttack);
		}

		/// <summary>
		/// Runs a ground battle in waves between the troops of sequence.Count transports and the
		/// colony's remaining marines and armor, until one side has no units. It returns whether
		/// the attacker won. It expects colony to be non-null.
		/// </summary>
		private bool Invade(List<ColonyAttackType> sequence, ShipBlueprint transportBlueprint)
		{
			troopTransportsLanded = 0;
			// All transports in the group are counted as used up front; the ones that come back
			// are added back at the end.
			troopTransportsUsed += sequence.Count;
			troopTransports -= sequence.Count;
			// The leader bonus is a percentage, so 20 becomes a 0.2 boost to attacker infantry.
			float attackBonus = FleetHelper.GetLeaderBonus(colony.Placement.GetOrbitingFleets(attacker, false, null), LeaderBonus.TYPE_GROUND_COMBAT_ATTACK, 0f) / 100f;
			// Ratings are scaled by 100 into integers; for example, a rating of 1.5 with a 0.2
			// bonus gives 180.
			int attackerInfantryRating = (int)(attacker.GetInfantryCombatRating() * (1f + attackBonus) * 100f);
			int attackerArmorRating = (int)(attacker.GetArmorCombatRating() * 100f);
			int attackerInfantryHitPoints = (int)attacker.GetInfantryHitPoints();
			int attackerArmorHitPoints = (int)attacker.GetArmorHitPoints();
			// Defense adds the colony's leader bonus and the bonus from the defender's fleets in
			// the system; for example, 10 and 15 give a multiplier of 1.25.
			float defenseMultiplier = 1f + colony.GetLeaderBonusValue(LeaderBonus.TYPE_GROUND_COMBAT_DEFENSE, 0f) / 100f;
			defenseMultiplier += FleetHelper.GetLeaderBonus(colony.Placement.GetStar().GetOrbitingFleets(defender, true, null), LeaderBonus.TYPE_GENERAL_SYSTEM_GROUND_DEFENSE, 0f) / 100f;
			// For example, a rating of 1.0 with multiplier 1.25 gives 125 + 5 = 130.
			int defenderInfantryRating = (int)(defender.GetInfantryCombatRating() * defenseMultiplier * 100f + COMBAT_RATING_DEFENDER_BONUS);
			int defenderArmorRating = (int)(defender.GetArmorCombatRating() * defenseMultiplier * 100f + COMBAT_RATING_DEFENDER_BONUS);
			int defenderInfantryHitPoints = (int)defender.GetInfantryHitPoints();
			int defenderArmorHitPoints = (int)defender.GetArmorHitPoints();
			// Attacking infantry is transports times the infantry capacity per transport. Hit
			// points are pooled per side as the count times the hit points of one unit.
			Wave wave = new Wave
			{
				startingAttackerArmy = 
				{
					infantryCount = sequence.Count * attacker.GetTransportInfantryCapacity(transportBlueprint)
				}
			};
			int initialAttackerInfantry = wave.startingAttackerArmy.infantryCount;
			wave.startingAttackerArmy.infantryHitPoints = attackerInfantryHitPoints * wave.startingAttackerArmy.infantryCount;
			wave.startingAttackerArmy.armorCount = sequence.Count * attacker.GetTransportArmorCapacity();
			wave.startingAttackerArmy.armorHitPoints = attackerArmorHitPoints * wave.startingAttackerArmy.armorCount;
			wave.startingDefenderArmy = new Army
			{
				infantryCount = defenderInfantryRemaining,
				infantryHitPoints = defenderInfantryHitPoints * defenderInfantryRemaining,
				armorCount = defenderArmorRemaining,
				armorHitPoints = defenderArmorHitPoints * defenderArmorRemaining
			};
			bool attackerWon = false;
			while (true)
			{
				int attackerUnits = wave.startingAttackerArmy.infantryCount + wave.startingAttackerArmy.armorCount;
				int defenderUnits = wave.startingDefenderArmy.infantryCount + wave.startingDefenderArmy.armorCount;
				int transportInfantryCapacity = attacker.GetTransportInfantryCapacity(transportBlueprint);
				// When attackers outnumber both one transport's load and twice the defenders, only
				// twice the defender count fight this wave. For example, 40 attackers against 6
				// defenders with a capacity of 10 field 12.
				if (attackerUnits > transportInfantryCapacity && attackerUnits > defenderUnits * 2)
				{
					attackerUnits = defenderUnits * 2;
				}
				// Each attacker slot is judged against defenderCombatRoll at the same index, and
				// each defender slot against attackerCombatRoll, so each roll array is sized by
				// the opposing side.
				wave.attackerCombatRating = new int[attackerUnits];
				wave.defenderCombatRating = new int[defenderUnits];
				wave.attackerCombatRoll = new float[defenderUnits];
				wave.defenderCombatRoll = new float[attackerUnits];
				// Every attacker slot first gets an infantry rating, and the armored loop below
				// overwrites the slots from the infantry count onward. For example, with a
				// defender rating of 130, a marine rates 180 to 270 after the random boost.
				for (int i = 0; i < attackerUnits; i++)
				{
					wave.attackerCombatRating[i] = (int)((COMBAT_RATING_MARINE + attackerInfantryRating) * (1.0 + rnd.NextDouble() * COMBAT_RATING_RANDOM));
				}
				for (int i = 0; i < wave.startingDefenderArmy.infantryCount; i++)
				{
					wave.defenderCombatRating[i] = (int)((COMBAT_RATING_MARINE + defenderInfantryRating) * (1f + (float)rnd.NextDouble() * COMBAT_RATING_RANDOM));
				}
				for (int i = wave.startingAttackerArmy.infantryCount; i < wave.attackerCombatRating.Length; i++)
				{
					wave.attackerCombatRating[i] = (int)((COMBAT_RATING_ARMORED + attackerArmorRating) * (1f + (float)rnd.NextDouble() * COMBAT_RATING_RANDOM));
				}
				for (int i = wave.startingDefenderArmy.infantryCount; i < wave.defenderCombatRating.Length; i++)
				{
					wave.defenderCombatRating[i] = (int)((COMBAT_RATING_ARMORED + defenderArmorRating) * (1f + (float)rnd.NextDouble() * COMBAT_RATING_RANDOM));
				}
				int attackerRatingTotal = 0;
				for (int i = 0; i < wave.attackerCombatRating.Length; i++)
				{
					attackerRatingTotal += wave.attackerCombatRating[i];
				}
				int defenderRatingTotal = 0;
				for (int i = 0; i < wave.defenderCombatRating.Length; i++)
				{
					defenderRatingTotal += wave.defenderCombatRating[i];
				}
				float attackerRollTotal = 0f;
				for (int i = 0; i < wave.attackerCombatRoll.Length; i++)
				{
					wave.attackerCombatRoll[i] = (float)rnd.NextDouble();
					attackerRollTotal += wave.attackerCombatRoll[i];
				}
				float defenderRollTotal = 0f;
				for (int i = 0; i < wave.defenderCombatRoll.Length; i++)
				{
					wave.defenderCombatRoll[i] = (float)rnd.NextDouble();
					defenderRollTotal += wave.defenderCombatRoll[i];
				}
				wave.finalAttackerArmy = wave.startingAttackerArmy;
				wave.finalDefenderArmy = wave.startingDefenderArmy;
				// A unit loses one hit point when its rating is below its share of the enemy's
				// total rating, the share being its roll over the sum of rolls. For example, an
				// enemy total of 1000 with a roll of 0.2 out of 2.0 gives 100 to beat.
				for (int i = 0; i < wave.attackerCombatRating.Length; i++)
				{
					if (wave.attackerCombatRating[i] < wave.defenderCombatRoll[i] / defenderRollTotal * defenderRatingTotal)
					{
						if (i < wave.startingAttackerArmy.infantryCount)
						{
							wave.finalAttackerArmy.infantryHitPoints--;
						}
						else
						{
							wave.finalAttackerArmy.armorHitPoints--;
						}
					}
				}
				for (int i = 0; i < wave.defenderCombatRating.Length; i++)
				{
					if (wave.defenderCombatRating[i] < wave.attackerCombatRoll[i] / attackerRollTotal * attackerRatingTotal)
					{
						if (i < wave.startingDefenderArmy.infantryCount)
						{
							wave.finalDefenderArmy.infantryHitPoints--;
						}
						else
						{
							wave.finalDefenderArmy.armorHitPoints--;
						}
					}
				}
				// Losses are the count minus the pooled hit points divided per unit and rounded
				// up. For example, 10 marines at 3 hit points drop from 30 to 28, and ceil(28/3) =
				// 10 means none are lost; at 27, one is lost.
				int attackerInfantryLost = wave.finalAttackerArmy.infantryCount - (int)Math.Ceiling((float)wave.finalAttackerArmy.infantryHitPoints / attackerInfantryHitPoints);
				int attackerArmorLost = wave.finalAttackerArmy.armorCount - (int)Math.Ceiling((float)wave.finalAttackerArmy.armorHitPoints / attackerArmorHitPoints);
				int defenderInfantryLost = wave.finalDefenderArmy.infantryCount - (int)Math.Ceiling((float)wave.finalDefenderArmy.infantryHitPoints / defenderInfantryHitPoints);
				int defenderArmorLost = wave.finalDefenderArmy.armorCount - (int)Math.Ceiling((float)wave.finalDefenderArmy.armorHitPoints / defenderArmorHitPoints);
				// The outcome uses counts from before this wave's losses are subtracted, so a side
				// emptied in this wave ends the battle on the next pass. When both sides are
				// empty, the attacker wins, because the defender is checked first.
				int outcome = -1;
				if (wave.finalDefenderArmy.infantryCount + wave.finalDefenderArmy.armorCount == 0)
				{
					outcome = 0;
				}
				else if (wave.finalAttackerArmy.infantryCount + wave.finalAttackerArmy.armorCount == 0)
				{
					outcome = 1;
				}
				List<ArmyLoss> losses = new List<ArmyLoss>();
				for (int i = 0; i < attackerInfantryLost; i++)
				{
					losses.Add(new ArmyLoss(isAttacker: true, isArmored: false));
				}
				for (int i = 0; i < attackerArmorLost; i++)
				{
					losses.Add(new ArmyLoss(isAttacker: true, isArmored: true));
				}
				for (int i = 0; i < defenderInfantryLost; i++)
				{
					losses.Add(new ArmyLoss(isAttacker: false, isArmored: false));
				}
				for (int i = 0; i < defenderArmorLost; i++)
				{
					losses.Add(new ArmyLoss(isAttacker: false, isArmored: true));
				}
				// Losses are logged in shuffled order; when the battle is decided, they are
				// reshuffled until the last entry belongs to the losing side.
				if (losses.Count > 0)
				{
					losses.Shuffle();
					while (outcome != -1 && losses.Last().isAttacker == (outcome == 0))
					{
						losses.Shuffle();
					}
					for (int i = 0; i < losses.Count; i++)
					{
						destroyedSequence.Add(new CombatItem("COMBAT_RESULT_" + (losses[i].isArmored ? "ARMOR" : "MARINES"), losses[i].isAttacker, null, 0f, -1, 1));
					}
				}
				wave.finalAttackerArmy.infantryCount -= attackerInfantryLost;
				wave.finalAttackerArmy.armorCount -= attackerArmorLost;
				wave.finalDefenderArmy.infantryCount -= defenderInfantryLost;
				wave.finalDefenderArmy.armorCount -= defenderArmorLost;
				// Defender losses also reduce the fields shared with Bombard, so any later group
				// in the same attack sees them.
				defenderInfantryRemaining -= defenderInfantryLost;
				defenderArmorRemaining -= defenderArmorLost;
				if (outcome == 0)
				{
					attackerWon = true;
					break;
				}
				if (outcome == 1)
				{
					attackerWon = false;
					break;
				}
				// The next wave starts from the survivors and fresh, empty rating and roll arrays.
				wave = new Wave
				{
					startingAttackerArmy = wave.finalAttackerArmy,
					startingDefenderArmy = wave.finalDefenderArmy
				};
			}
			// Survivors return in full transport loads, but never every transport used. For
			// example, with a capacity of 10, 3 transports and 25 survivors, 2 return and 5 count
			// as landed, capped by the blueprint-only capacity.
			int returningTransports = wave.finalAttackerArmy.infantryCount;
			returningTransports /= attacker.GetTransportInfantryCapacity(transportBlueprint);
			troopTransportsLanded = Math.Min(wave.finalAttackerArmy.infantryCount % attacker.GetTransportInfantryCapacity(transportBlueprint), attacker.GetTransportInfantryCapacityBPOnly(transportBlueprint));
			// With no infantry lost, the landed figure becomes the blueprint-only capacity.
			if (wave.finalAttackerArmy.infantryCount == initialAttackerInfantry)
			{
				troopTransportsLanded = attacker.GetTransportInfantryCapacityBPOnly(transportBlueprint);
			}
			// At least one transport always stays down; with 30 survivors out of 3 loads of 10,
			// only 2 return.
			if (returningTransports == sequence.Count)
			{
				returningTransports--;
			}
			troopTransportsUsed -= returningTransports;
			troopTransports += returningTransports;
			return attackerWon;
		}

		/// <summary>
		/// One unit lost in a wave, used only to build the shuffled log entries.
		/// </summary>
		public struct ArmyLoss
		{
			public bool isAttacker;

			public bool isArmored;

			public ArmyLoss(bool isAttacker, bool isArmored)
			{
				this.isAttacker = isAttacker;
				this.isArmored = isArmored;
			}
		}

		/// <summary>
		/// Unit counts and pooled hit points for one side; the pooled hit points are turned back
		/// into counts by rounding up.
		/// </summary>
		public struct Army
		{
			public int infantryCount;

			public int armorCount;

			public int infantryHitPoints;

			public int armorHitPoints;
		}

		private enum BombTarget
		{
			Structures = 0,
			Factories = 1,
			Population = 2,
			Marines = 3,
			Armored = 4
		}

		/// <summary>
		/// State of one exchange: both armies before and after it, per-unit ratings, and rolls
		/// indexed by the opposing side's units.
		/// </summary>
		public struct Wave
		{
			public Army startingAttackerArmy;

			public Army finalAttackerArmy;

			public Army startingDefenderArmy;

			public Army finalDefenderArmy;

			public int[] attackerCombatRating;

			public int[] defenderCombatRating;

			public float[] attackerCombatRoll;

			public float[] defenderCombatRoll;
		}
	}
}
