/*
 * Collects combat events while a tactical battle runs and, once it has ended, turns them into
 * per-side statistics and a timeline of hull and shield snapshots. The two Push overloads drop
 * non-ship shooters, obstacle targets and special weapons other than the stellar converter, and
 * keep the rest in histories that are not serialized. Process first walks the projectile history,
 * creating per-weapon and per-design entries and counting shots. It then walks the damage history,
 * adding damage, hits and point-defense kills to those entries, and finally fills
 * ProcessedResult.stats for both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Fleets;
using UnityEngine;

namespace Backend.Tactical
{
	[GameData]
	public class TacticalCombatResult
	{
		public TacticalCombatResult()
		{
		}

		/// <summary>
		/// Seeds results with one entry per side; Process indexes results[0] and results[1], so
		/// only instances built here can be processed.
		/// </summary>
		public TacticalCombatResult(Battlefield battlefield)
		{
			this.battlefield = battlefield;
			this.results.Add(new TacticalCombatResult.Result());
			this.results.Add(new TacticalCombatResult.Result());
		}

		public TacticalCombatResult.ProcessedResult ProcessedResultData
		{
			get
			{
				return this.processedResult;
			}
		}

		/// <summary>
		/// Null until the first hit on a non-fighter ship is pushed, because Push creates the list
		/// lazily.
		/// </summary>
		public List<TacticalCombatResult.ProcessedResult.ProcessedDamageResult> DamageHistory
		{
			get
			{
				return this.processedResult.damage;
			}
		}

		public void Push(DamageResult dr)
		{
			// The battlefield clock is stamped before any filtering, so even events that are then
			// dropped carry a time.
			dr.time = this.battlefield.time;
			if (!(dr.attacker is TacticalShip))
			{
				return;
			}
			if (dr.target is TacticalObstacle)
			{
				return;
			}
			if (dr.weaponSlot.isSpecial && dr.weaponSlot.module.key != "shipmodule_stellar_converter")
			{
				return;
			}
			// Events flagged ignoreByBattleHighlights stay out of the statistics history, but a
			// hit can still add a timeline snapshot below.
			if (!dr.WeaponType.ignoreByBattleHighlights)
			{
				this.damageHistory.Add(dr);
			}
			// Takes the target's hull and shield integrity at the moment of the push; misses,
			// fighters and non-ship targets add no snapshot.
			if (!dr.missed && dr.target is TacticalShip && !(dr.target is TacticalFighter))
			{
				TacticalCombatResult.ProcessedResult.ProcessedDamageResult processedDamageResult = new TacticalCombatResult.ProcessedResult.ProcessedDamageResult();
				TacticalShip tacticalShip = dr.target as TacticalShip;
				processedDamageResult.shipID = tacticalShip.baseShip.ID;
				processedDamageResult.blueprintID = tacticalShip.baseShip.blueprint.ID;
				processedDamageResult.ownerID = tacticalShip.baseShip.owner.ID;
				processedDamageResult.health = tacticalShip.hullIntegrity;
				processedDamageResult.shield = tacticalShip.shieldIntegrity;
				processedDamageResult.time = dr.time;
				if (this.processedResult.damage == null)
				{
					this.processedResult.damage = new List<TacticalCombatResult.ProcessedResult.ProcessedDamageResult>();
				}
				this.processedResult.damage.Add(processedDamageResult);
			}
		}

		/// <summary>
		/// Uses the same filters as Push(DamageResult) but drops highlight-ignored weapons
		/// outright; each kept projectile later counts as one shot in Process.
		/// </summary>
		public void Push(TacticalProjectile projectile)
		{
			if (!(projectile.owner is TacticalShip))
			{
				return;
			}
			if (projectile.GetTarget() is TacticalObstacle)
			{
				return;
			}
			if (projectile.weapon.isSpecial && projectile.weapon.module.key != "shipmodule_stellar_converter")
			{
				return;
			}
			if (projectile.WeaponType.ignoreByBattleHighlights)
			{
				return;
			}
			this.projectileHistory.Add(projectile);
		}

		public void Process()
		{
			// Does nothing until the battle state is End; the projectile pass must run before the
			// damage pass, whose dictionary indexers throw KeyNotFoundException for keys the
			// projectile pass did not create.
			if (this.battlefield.battleState != Battlefield.BattleState.End)
			{
				return;
			}
			for (int i = 0; i < this.projectileHistory.Count; i++)
			{
				TacticalProjectile tacticalProjectile = this.projectileHistory[i];
				// Projectiles with damage of 99998 or more are left out of all counts.
				if (tacticalProjectile.Damage < 99998f)
				{
					int index = (int)tacticalProjectile.owner.BattlefieldSide;
					TacticalCombatResult.Result result = this.results[index];
					TacticalCombatResult.Result result2 = this.results[1 - index];
					// Point-defense slots get a separate key, so one module used as both a weapon
					// and PD is tracked as "X" and "X_PD".
					string text = tacticalProjectile.weapon.module.key + ((!tacticalProjectile.weapon.isPointDefense) ? string.Empty : "_PD");
					if (tacticalProjectile.owner is TacticalFighter)
					{
						text = (tacticalProjectile.owner as TacticalFighter).weapon.Module.key + (((tacticalProjectile.owner as TacticalFighter).weapon.weaponSlot.isPointDefense) ? "_PD" : string.Empty);
					}
					// Only keys counted in the battlefield's weaponCount are tallied; that count
					// becomes the divisor in CalculateMEW.
					if (this.battlefield.weaponCount.ContainsKey(text))
					{
						TacticalCombatResult.Result.WeaponResult weaponResult;
						if (!result.damageDealtByWeapon.TryGetValue(text, out weaponResult))
						{
							weaponResult = new TacticalCombatResult.Result.WeaponResult();
							weaponResult.weaponSlot = tacticalProjectile.weapon;
							weaponResult.count = this.battlefield.weaponCount[text];
							result.damageDealtByWeapon.Add(text, weaponResult);
						}
						weaponResult.total++;
						// Every shot starts as a miss and the damage pass takes one off per hit;
						// for example, 10 projectiles with 7 hitting damage events end with total
						// 10 and misses 3.
						weaponResult.misses++;
						TacticalShip tacticalShip = tacticalProjectile.owner as TacticalShip;
						// The design that fired is credited: a non-root amoeba part is credited to
						// its root, and a fighter to its OwnerShip.
						if (tacticalProjectile.owner is TacticalAmoeba && !(tacticalProjectile.owner as TacticalAmoeba).isRoot)
						{
							tacticalShip = (tacticalProjectile.owner as TacticalAmoeba).root;
						}
						if (tacticalProjectile.owner is TacticalFighter)
						{
							tacticalShip = (tacticalProjectile.owner as TacticalFighter).OwnerShip;
						}
						TacticalCombatResult.Result.DesignResult designResult;
						if (!result.damageDealtByDesign.TryGetValue(tacticalShip.blueprint.ID, out designResult))
						{
							designResult = new TacticalCombatResult.Result.DesignResult();
							designResult.count = this.battlefield.designCount[tacticalShip.blueprint.ID];
							designResult.designCost = tacticalShip.blueprint.GetProductionCost(tacticalShip.blueprint.universe);
							result.damageDealtByDesign.Add(tacticalShip.blueprint.ID, designResult);
						}
						// Point-defense shots go only to PDShotsFired; other shots count as fired
						// for this side and incoming for the opponent, and missiles also count as
						// incoming missile shots.
						if (tacticalProjectile.weapon.module.isSpecialPointDefense || tacticalProjectile.weapon.isPointDefense)
						{
							result.PDShotsFired += 1f;
						}
						else
						{
							result.shotsFired += 1f;
							result2.shotsIncomingTotal += 1f;
							if (tacticalProjectile.weapon.WeaponType.className == "TacticalMissile")
							{
								result2.incomingMissileShots += 1f;
							}
						}
					}
				}
			}
			for (int j = 0; j < this.damageHistory.Count; j++)
			{
				DamageResult damageResult = this.damageHistory[j];
				if (damageResult.incomingDamage < 99998f)
				{
					int index2 = (int)damageResult.attacker.BattlefieldSide;
					// 2 - index2 - 1 equals 1 - index2, the opposing side: 0 gives 1 and 1 gives
					// 0.
					int index3 = 2 - index2 - 1;
					TacticalCombatResult.Result result3 = this.results[index2];
					TacticalCombatResult.Result result4 = this.results[index3];
					// Built the same way as in the projectile pass so that it matches the key
					// created there.
					string weaponKey = damageResult.weaponSlot.module.key + ((!damageResult.weaponSlot.isPointDefense) ? string.Empty : "_PD");
					if (damageResult.attacker is TacticalFighter)
					{
						weaponKey = (damageResult.attacker as TacticalFighter).weapon.Module.key + (((damageResult.attacker as TacticalFighter).weapon.weaponSlot.isPointDefense) ? "_PD" : string.Empty);
					}
					TacticalCombatResult.Result.WeaponResult weaponResult2 = result3.damageDealtByWeapon[weaponKey];
					weaponResult2.damageDealt += damageResult.incomingDamage;
					// The counter is decremented when the shot hit, subtracting nothing on a
					// miss.
					weaponResult2.misses -= ((!damageResult.missed) ? 1 : 0);
					TacticalShip tacticalShip2 = damageResult.attacker as TacticalShip;
					if (tacticalShip2 is TacticalFighter)
					{
						tacticalShip2 = (tacticalShip2 as TacticalFighter).OwnerShip;
					}
					TacticalCombatResult.Result.DesignResult designResult2 = result3.damageDealtByDesign[tacticalShip2.blueprint.ID];
					designResult2.damageDealt += damageResult.incomingDamage;
					// The target side's damageReceived sums incomingDamage, while
					// rawDamageReceived sums rawHullDamageTaken, which is the value the
					// damageReceived statistic below uses.
					result4.damageReceived += damageResult.incomingDamage;
					result4.rawDamageReceived += damageResult.rawHullDamageTaken;
					// Point-defense events only count when they destroy a missile: the shooter
					// gets a PD kill and the missile's Damage as avoided damage, and the other
					// side gets a destroyed shot.
					if (damageResult.weaponSlot.isPointDefense || damageResult.weaponSlot.module.isSpecialPointDefense)
					{
						if (damageResult.targetDestroyed && damageResult.target is TacticalMissile)
						{
							result3.projectilesDestroyedByPD += 1f;
							result3.damageAvoidedByPD += (damageResult.target as TacticalMissile).Damage;
							result4.shotsDestroyed += 1f;
						}
					}
					else if (damageResult.missed)
					{
						result3.shotsMissed += 1f;
						result4.shotsAvoided += 1f;
						// The avoided amount comes from the slot's GetDamage(0.5f), not from the
						// event's incomingDamage.
						result4.damageAvoidedByMiss += damageResult.weaponSlot.GetDamage(0.5f);
					}
					else
					{
						result4.shotsIncomingImpacted += 1f;
						result4.damageShieldMitigated += damageResult.shieldDamageAbsorved;
					}
				}
			}
			TacticalCombatResult.Result result5 = this.results[0];
			TacticalCombatResult.Result result6 = this.results[1];
			// Owner IDs come from the first force of each faction, while casualties add up
			// destroyed ships across all of that faction's forces.
			result5.ownerID = this.battlefield.GetFaction(TaskForce.BattlefieldSide.Attacker).forces[0].owner.ID;
			result6.ownerID = this.battlefield.GetFaction(TaskForce.BattlefieldSide.Defender).forces[0].owner.ID;
			result5.totalCasualties = (from f in this.battlefield.GetFaction(TaskForce.BattlefieldSide.Attacker).forces
			select f.destroyedShips.Count).Sum();
			result6.totalCasualties = (from f in this.battlefield.GetFaction(TaskForce.BattlefieldSide.Defender).forces
			select f.destroyedShips.Count).Sum();
			// Effectiveness must be set here, before MostEffectiveWeapon and MostEffectiveDesign
			// are read below, because both sort by it.
			result5.CalculateMEW();
			result5.CalculateMED();
			result6.CalculateMEW();
			result6.CalculateMED();
			this.processedResult.stats = new TacticalCombatResult.ProcessedResult.StatsBySide[2];
			for (int k = 0; k < 2; k++)
			{
				TacticalCombatResult.ProcessedResult.StatsBySide statsBySide = new TacticalCombatResult.ProcessedResult.StatsBySide();
				statsBySide.ownerID = this.results[k].ownerID;
				statsBySide.totalCasualties = this.results[k].TotalCasualties;
				// Raw hull damage as a fraction of the first force's total hull; for example, 500
				// damage against 2000 hull gives 0.25.
				statsBySide.damageReceived = this.results[k].rawDamageReceived / this.battlefield.factions[k].forces[0].totalHull;
				statsBySide.damageDealt = this.results[k].DamageDealt;
				statsBySide.beamAccuracy = this.results[k].BeamAccuracy;
				statsBySide.pdEfficiency = this.results[k].PDEfficiency;
				statsBySide.missileAccuracy = this.results[k].MissileAccuracy;
				statsBySide.torpedoAccuracy = this.results[k].TorpedoAccuracy;
				statsBySide.mostEffectiveDesign = this.results[k].MostEffectiveDesign;
				statsBySide.mostEffectiveWeapon = this.results[k].MostEffectiveWeapon;
				// NaN when shields absorbed nothing; otherwise the share of received damage that
				// shields took, so 150 of 600 gives 0.25.
				statsBySide.shieldAbsorption = ((this.results[k].damageShieldMitigated <= 0f) ? float.NaN : (this.results[k].damageShieldMitigated / this.results[k].DamageReceived));
				statsBySide.shotsFired = this.results[k].shotsFired;
				statsBySide.shotsMissed = this.results[k].shotsMissed;
				// (k + 1) % 2 is the other side: the shots it fired, less its misses and less its
				// shots destroyed by this side's PD. For example, 20 fired, 5 missed and 3
				// destroyed gives 12.
				statsBySide.shotsReceived = this.results[(k + 1) % 2].shotsFired - this.results[(k + 1) % 2].shotsMissed - this.results[(k + 1) % 2].shotsDestroyed;
				this.processedResult.stats[k] = statsBySide;
			}
		}

		/// <summary>
		/// Serialized per-side tallies; index 0 is given the attacker faction's owner and index 1
		/// the defender's.
		/// </summary>
		public List<TacticalCombatResult.Result> results = new List<TacticalCombatResult.Result>(2);

		/// <summary>
		/// The battlefield, both histories and the processed result are not serialized, so a
		/// deserialized instance keeps only results.
		/// </summary>
		[NonSerialized]
		private Battlefield battlefield;

		[NonSerialized]
		private List<TacticalProjectile> projectileHistory = new List<TacticalProjectile>();

		[NonSerialized]
		private List<DamageResult> damageHistory = new List<DamageResult>();

		[NonSerialized]
		private TacticalCombatResult.ProcessedResult processedResult = new TacticalCombatResult.ProcessedResult();

		[GameData]
		public class ProcessedResult
		{
			public ProcessedResult()
			{
			}

			/// <summary>
			/// Two entries, indexed the same way as results, filled by Process.
			/// </summary>
			public TacticalCombatResult.ProcessedResult.StatsBySide[] stats;

			/// <summary>
			/// Timeline of hull and shield snapshots, one per hit on a non-fighter ship, in push
			/// order.
			/// </summary>
			public List<TacticalCombatResult.ProcessedResult.ProcessedDamageResult> damage;

			[GameData]
			public class StatsBySide
			{
				public StatsBySide()
				{
				}

				public int ownerID;

				public int totalCasualties;

				/// <summary>
				/// A fraction of the first force's total hull, not an absolute amount.
				/// </summary>
				public float damageReceived;

				public float damageDealt;

				public float beamAccuracy;

				public float pdEfficiency;

				public float missileAccuracy;

				public float torpedoAccuracy;

				/// <summary>
				/// NaN when shields absorbed nothing.
				/// </summary>
				public float shieldAbsorption;

				public float shotsFired;

				public float shotsMissed;

				public float shotsReceived;

				/// <summary>
				/// Null when the side had no weapon entries.
				/// </summary>
				public string mostEffectiveWeapon;

				/// <summary>
				/// -1 when the side had no design entries.
				/// </summary>
				public int mostEffectiveDesign;
			}

			[GameData]
			public class ProcessedDamageResult
			{
				public ProcessedDamageResult()
				{
				}

				public int shipID;

				public int blueprintID;

				public int ownerID;

				public float health;

				public float shield;

				public float time;
			}
		}

		[GameData]
		public class Result
		{
			public int TotalCasualties
			{
				get
				{
					return this.totalCasualties;
				}
			}

			/// <summary>
			/// Sums damageDealt over the weapon entries, so it includes only damage from keys
			/// created in the projectile pass.
			/// </summary>
			public float DamageDealt
			{
				get
				{
					return (from w in this.damageDealtByWeapon
					select w.Value.damageDealt).Sum();
				}
			}

			public float DamageReceived
			{
				get
				{
					return this.damageReceived;
				}
			}

			public float BeamAccuracy
			{
				get
				{
					// Counts beam and laser weapons only and leaves out point-defense slots; the
					// missile and torpedo filters below do not leave out PD slots.
					List<TacticalCombatResult.Result.WeaponResult> weaponResults = (from w in this.damageDealtByWeapon
					where w.Value.weaponSlot.WeaponType.className == "TacticalBeam" || w.Value.weaponSlot.WeaponType.className == "TacticalLaser"
					where !w.Value.weaponSlot.isPointDefense
					select w into w
					select w.Value).ToList<TacticalCombatResult.Result.WeaponResult>();
					return this.CalculateAccuracy(weaponResults);
				}
			}

			public float PDEfficiency
			{
				get
				{
					// The share of PD shots that destroyed a missile; when PDShotsFired is zero
					// the float division gives NaN or infinity instead of throwing.
					return this.projectilesDestroyedByPD / this.PDShotsFired;
				}
			}

			public float MissileAccuracy
			{
				get
				{
					List<TacticalCombatResult.Result.WeaponResult> weaponResults = (from w in this.damageDealtByWeapon
					where w.Value.weaponSlot.WeaponType.className == "TacticalMissile"
					select w into w
					select w.Value).ToList<TacticalCombatResult.Result.WeaponResult>();
					return this.CalculateAccuracy(weaponResults);
				}
			}

			public float TorpedoAccuracy
			{
				get
				{
					List<TacticalCombatResult.Result.WeaponResult> weaponResults = (from w in this.damageDealtByWeapon
					where w.Value.weaponSlot.WeaponType.className == "TacticalTorpedo"
					select w into w
					select w.Value).ToList<TacticalCombatResult.Result.WeaponResult>();
					return this.CalculateAccuracy(weaponResults);
				}
			}

			public string MostEffectiveWeapon
			{
				get
				{
					if (this.damageDealtByWeapon.Count == 0)
					{
						return null;
					}
					// Returns the key with the highest effectiveness; LINQ ordering is stable, so
					// a tie goes to the entry that comes first in dictionary enumeration.
					return (from w in this.damageDealtByWeapon
					orderby w.Value.effectiveness descending
					select w).ElementAt(0).Key;
				}
			}

			public int MostEffectiveDesign
			{
				get
				{
					if (this.damageDealtByDesign.Count == 0)
					{
						return -1;
					}
					return (from w in this.damageDealtByDesign
					orderby w.Value.effectiveness descending
					select w).ElementAt(0).Key;
				}
			}

			public void CalculateMEW()
			{
				foreach (TacticalCombatResult.Result.WeaponResult weaponResult in this.damageDealtByWeapon.Values)
				{
					float cost = weaponResult.weaponSlot.module.GetCost(null);
					// Damage per unit of module cost across all copies on the battlefield; for
					// example, 300 damage, cost 10 and 3 copies gives 10.
					weaponResult.effectiveness = weaponResult.damageDealt / (cost * weaponResult.count);
				}
			}

			public void CalculateMED()
			{
				foreach (TacticalCombatResult.Result.DesignResult designResult in this.damageDealtByDesign.Values)
				{
					// Same measure per design, using the production cost taken in the projectile
					// pass; 800 damage from 2 ships costing 100 gives 4.
					designResult.effectiveness = designResult.damageDealt / (designResult.designCost * designResult.count);
				}
			}

			private float CalculateAccuracy(List<TacticalCombatResult.Result.WeaponResult> weaponResults)
			{
				float totalShots = (from w in weaponResults
				select w.total).Sum();
				float totalMisses = (from w in weaponResults
				select w.misses).Sum();
				// Hits over shots, pooled across the given weapons; 12 shots with 3 misses gives
				// 0.75, and an empty list gives 0/0, which is NaN.
				return ((totalShots - totalMisses) / totalShots);
			}

			public int ownerID;

			public int totalCasualties;

			public float damageReceived;

			public float PDShotsFired;

			public float shotsFired;

			public float shotsMissed;

			public float shotsIncomingTotal;

			public float shotsIncomingImpacted;

			public float shotsAvoided;

			public float shotsDestroyed;

			public float incomingMissileShots;

			public float projectilesDestroyedByPD;

			public float damageShieldMitigated;

			public float damageAvoidedByPD;

			public float damageAvoidedByMiss;

			public float rawDamageReceived;

			/// <summary>
			/// Keyed by module key, with "_PD" appended for point-defense slots.
			/// </summary>
			public Dictionary<string, TacticalCombatResult.Result.WeaponResult> damageDealtByWeapon = new Dictionary<string, TacticalCombatResult.Result.WeaponResult>();

			/// <summary>
			/// Keyed by the blueprint ID of the ship credited with the shot.
			/// </summary>
			public Dictionary<int, TacticalCombatResult.Result.DesignResult> damageDealtByDesign = new Dictionary<int, TacticalCombatResult.Result.DesignResult>();

			[GameData]
			public class WeaponResult
			{
				public WeaponResult()
				{
				}

				public Backend.Fleets.WeaponSlot weaponSlot;

				public float damageDealt;

				/// <summary>
				/// Number of copies of this weapon key on the battlefield, taken from weaponCount.
				/// </summary>
				public int count;

				public int total;

				/// <summary>
				/// Starts equal to total and loses one per hit, so it ends as the number of shots
				/// that did not hit.
				/// </summary>
				public int misses;

				public float effectiveness;
			}

			[GameData]
			public class DesignResult
			{
				public DesignResult()
				{
				}

				public int count;

				public float designCost;

				public float effectiveness;

				public float damageDealt;
			}
		}
	}
}
