/*
 * Describes one weapon mount on a ship design: its module, firing facing, count and enabled
 * modifiers. CalculateFactors folds the modifiers into private multipliers. The stat properties
 * combine these multipliers with the module's WeaponType and the Battlefield scale constants.
 * CalculateFactors must therefore run after enabledMods changes, or the stats keep the previous
 * set's values, while the Is… checks read the list live. Facing drives cost, size and combat
 * efficiency through static modifiers that DeSerializeGlobalMapping loads and every slot shares.
 * The checksum covers only module, facing and count.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Backend.Fleets;
using Backend.Tactical;
using QiHe.Yaml.Grammar;
using UnityEngine;
using UnityEngine.UI;
using Backend.Core;

namespace Backend.Fleets
{
    [GameData]
    public class WeaponSlot : IChecksum
    {
        public ShipModule module;
        public TacticalShip.Side facing = TacticalShip.Side.Any;
        /// <summary>
        /// Multiplies DPS, and CreateWeaponMap sums it per module key.
        /// </summary>
        public int count = 1;

        public float accIncrementDEPRECATED;
        public float maxAccFactorDEPRECATED;
        public float damageIncrementDEPRECATED;
        public float maxDamageFactorDEPRECATED;

        public int sizePriority = 1;
        public bool isSpecial = false;
		public bool isPointDefense = false;
        /// <summary>
        /// Read live by the Is… checks and GetCostFactor; the stat multipliers only see changes
        /// after CalculateFactors.
        /// </summary>
        public List<ShipModuleModType> enabledMods = new List<ShipModuleModType>();

		#region -- Weapon Stats --

		/// <summary>
		/// Every multiplier starts at 1, so until CalculateFactors runs, stats equal the plain
		/// WeaponType values times the battlefield scales.
		/// </summary>
		float damageFactor = 1;
		float rangeFactor = 1;
		float cooldownFactor = 1;
		float accuracyFactor = 1;
		float armorPenetrationFactor = 1;

		/// <summary>
		/// Dereferences module, so module must be set before any stat is read.
		/// </summary>
		public WeaponType WeaponType
		{
			get { return module.weaponType; }
		}

		public float DamageMin
		{
			get
			{
				// A MIRV splits damage over its fragments. For example, minDamage 30 with
				// mirvDamageFactor 1.5 and 3 fragments gives 15 per fragment, before damageFactor
				// and the damage scale are applied. The modifier is looked up by name on every
				// read.
				if (IsMIRV())
					return damageFactor * SerializedData<ShipModuleModType>.Get("modifier_mirv").mirvDamageFactor * WeaponType.minDamage * Backend.Tactical.Battlefield.TACTICAL_SCALE_DAMAGE / SerializedData<ShipModuleModType>.Get("modifier_mirv").mirvFragCount;
				else
					return damageFactor * WeaponType.minDamage * Backend.Tactical.Battlefield.TACTICAL_SCALE_DAMAGE;
			}
		}
		public float DamageMax
		{
			get
			{
				if (IsMIRV())
					return damageFactor * SerializedData<ShipModuleModType>.Get("modifier_mirv").mirvDamageFactor * WeaponType.maxDamage * Backend.Tactical.Battlefield.TACTICAL_SCALE_DAMAGE / SerializedData<ShipModuleModType>.Get("modifier_mirv").mirvFragCount;
				else
					return damageFactor * WeaponType.maxDamage * Backend.Tactical.Battlefield.TACTICAL_SCALE_DAMAGE;
			}
		}
		/// <summary>
		/// Interpolates linearly between DamageMin and DamageMax: with min 10 and max 20, a scale
		/// of 0.25 gives 12.5, and the default 0.5 gives the midpoint of 15. Scales outside 0..1 go
		/// past the range.
		/// </summary>
		public float GetDamage( float rndScale = 0.5f )
		{
			return DamageMin + (DamageMax - DamageMin) * rndScale;
		}
		public float RateOfFire
		{
			// RateOfFire and Cooldown both scale by cooldownFactor and divide by
			// TACTICAL_SCALE_ROF, so a modifier whose coolDownFactor is above 1 raises both
			// values.
			get { return cooldownFactor * WeaponType.rateOfFire / Backend.Tactical.Battlefield.TACTICAL_SCALE_ROF; }
		}
		public float Cooldown
		{
			get { return cooldownFactor * WeaponType.tacticalCooldown / Backend.Tactical.Battlefield.TACTICAL_SCALE_ROF; }
		}
		public float Range
		{
			get { return rangeFactor * WeaponType.weaponRange * Backend.Tactical.Battlefield.TACTICAL_SCALE_RANGE; }
		}
		public float Accuracy
		{
			get { return accuracyFactor * WeaponType.weaponAccuracy; }
		}
		public float DPS
		{
			get {
				// Average damage × weaponSteps ÷ Cooldown × count: average 5, 2 steps, cooldown
				// 0.5 and count 3 give 60. A MIRV multiplies by the fragment count again, undoing
				// the split applied in DamageMin and DamageMax.
				if (IsMIRV())
					return (DamageMin + DamageMax) / 2.0f * WeaponType.weaponSteps / Cooldown * count * SerializedData<ShipModuleModType>.Get("modifier_mirv").mirvFragCount;
				else
					return (DamageMin + DamageMax) / 2.0f * WeaponType.weaponSteps / Cooldown * count;
			}
		}
		public float ArmorPenetration
		{
			get { return WeaponType.armorPenetration * armorPenetrationFactor; }
		}

		/// <summary>
		/// Modifiers combine additively: each adds its factor minus 1. Damage factors 1.2 and 0.9
		/// therefore give 1 + 0.2 − 0.1 = 1.1, not 1.08.
		/// </summary>
		public void CalculateFactors()
		{
			damageFactor = 1;
			rangeFactor = 1;
			cooldownFactor = 1;
			accuracyFactor = 1;
			armorPenetrationFactor = 1;

			foreach (ShipModuleModType modType in enabledMods)
			{
						damageFactor += modType.damageFactor - 1.0f;
						cooldownFactor += modType.coolDownFactor - 1.0f;
						rangeFactor += modType.rangeFactor - 1.0f;
						accuracyFactor += modType.accuracyFactor - 1.0f;
						armorPenetrationFactor += modType.armorPenetrationFactor - 1.0f;
			
			}

			// For PD mod to work
			isPointDefense = IsPointDefense();
		}

        /// <summary>
        /// Unlike CalculateFactors, this adds each raw costFactor, so a modifier with 0.25 turns
        /// the starting 1 into 1.25.
        /// </summary>
        public float GetCostFactor()
        {
            float costFactor = 1;
            foreach (ShipModuleModType modType in enabledMods)
            {
                costFactor += modType.costFactor;
            }

            return costFactor;
		}

		public float GetTriggerManFactor()
		{
			return cooldownFactor;	// Higher value, lower trigger man
		}

        public bool IsPointDefense()
        {
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isPointDefense;
            });
        }

        public bool IsShipWeapon()
        {
            // Returns false for point-defense slots, for the listed support and area class names,
            // and for missiles whose model is nuclear_bomb.
            return !(IsPointDefense() || WeaponType.className == "TacticalDefenseGrid" || WeaponType.className == "TacticalLightningField" || WeaponType.className == "TacticalRepairBeam" || WeaponType.className == "TacticalRepairDrone" || (WeaponType.className == "TacticalMissile" && WeaponType.model == "nuclear_bomb"));
        }

        public bool IsEnveloping()
        {
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isEnveloping;
            });
        }

        public bool IsOverloaded()
        {
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isOverloaded;
            });
        }

        public bool IsHeavyMount()
        {
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isHeavyMount;
            });
        }

        public bool IsFast()
        {
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isFast;
            });
        }

		public bool IsHeavyArmored()
		{
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isHeavyArmor;
            });
		}

		public bool IsECCM()
		{
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isECCM;
            });
		}

		public bool IsAutoFire()
		{
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isAutoFire;
            });
		}

		public bool IsSemiGuided()
		{
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isSemiGuided;
            });
		}

		public bool IsContinuosFire()
		{
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isContinuosFire;
            });
		}

		public bool IsMIRV()
		{
            return enabledMods.Exists(delegate(ShipModuleModType m)
            {
                return m.isMIRV;
            });
		}

        public bool IsEnergyWeapon()
        {
            return WeaponType.className == "TacticalBeam" || WeaponType.className == "TacticalLaser";
        }

		public bool HasAccuracyFactor()
		{
			// Exact float comparison: it is true only if modifiers moved accuracyFactor away from
			// 1 after CalculateFactors, and modifiers that net to exactly 1 read as false.
			return accuracyFactor == 1 ? false : true;
		}

        #endregion

        #region -- Firing Arcs --

        /// <summary>
        /// spanForSide has five entries against four start angles. DeSerializeGlobalMapping only
        /// overwrites spans 0 to 3, so index 4 keeps 360.
        /// </summary>
        public static float[] angleStartForSide = { 0, -90, 90, 180 };
        public static float[] spanForSide = { 120, 120, 120, 120, 360 };

        /// <summary>
        /// These statics default to 1 (no change) until DeSerializeGlobalMapping sets them, and
        /// they apply to every slot.
        /// </summary>
        public static float FACING_ANY_COST_MOD = 1;
        public static float FACING_ANY_SIZE_MOD = 1;

        public static float FACING_FRONTREAR_COST_MOD = 1;
        public static float FACING_FRONTREAR_SIZE_MOD = 1;

        public static float FACING_SIDES_COST_MOD = 1;
        public static float FACING_SIDES_SIZE_MOD = 1;

        //Returns the ship combat model attack effecienct for each firing arc.
        public float GetFacingEfficiency()
        {
            // Any facing value not listed here also falls back to an efficiency of 1.
            if (facing == TacticalShip.Side.Any)
                return 1;

            if (facing == TacticalShip.Side.Front)
                return 0.72f;

            if (facing == TacticalShip.Side.Sides)
                return 0.85f;

            if (facing == TacticalShip.Side.Rear)
                return 0.32f;
            return 1;
        }

		public float GetScale()
		{
            return 1;
		}

        //Returns the cost modifier for each firing arc.
        public float GetFacingCostModifier()
        {
            var modifier = 1.0f;
            // Front and Rear share the front/rear modifier, and a value no case matches keeps 1.0.
            switch (facing)
            {
                case TacticalShip.Side.Front:
                    modifier = FACING_FRONTREAR_COST_MOD;
                    break;
                case TacticalShip.Side.Rear:
                    modifier = FACING_FRONTREAR_COST_MOD;
                    break;
                case TacticalShip.Side.Sides:
                    modifier = FACING_SIDES_COST_MOD;
                    break;
                case TacticalShip.Side.Any:
                    modifier = FACING_ANY_COST_MOD;
                    break;
                default:
                    break;
            }
            return modifier;
        }

        //Returns the size modifier for each firing arc.
        public float GetFacingSizeModifier()
        {
            var modifier = 1.0f;
            switch (facing)
            {
                case TacticalShip.Side.Front:
                    modifier = FACING_FRONTREAR_SIZE_MOD;
                    break;
                case TacticalShip.Side.Rear:
                    modifier = FACING_FRONTREAR_SIZE_MOD;
                    break;
                case TacticalShip.Side.Sides:
                    modifier = FACING_SIDES_SIZE_MOD;
                    break;
                case TacticalShip.Side.Any:
                    modifier = FACING_ANY_SIZE_MOD;
                    break;
                default:
                    break;
            }
            return modifier;
        }

        #endregion

        /// <summary>
        /// Point-defense slots skip the facing modifier, and the result is floored, so a module
        /// cost of 25 × 1.1 = 27.5 becomes 27.
        /// </summary>
        public float GetCost(ShipHullType hull = null)
        {
            if (module.weaponType.hasFacing)
            {
                if (enabledMods.FindAll(delegate(ShipModuleModType p) { return p.isPointDefense; }).Count == 0)
                {
                    return (float)System.Math.Floor(module.GetCost(hull) * GetFacingCostModifier());
                }
            }
            return (float)System.Math.Floor(module.GetCost(hull));
        }

        /// <summary>
        /// Uses the same point-defense rule as GetCost, but the size is not floored.
        /// </summary>
        public float GetSize(ShipHullType hull = null)
        {
            if (module.weaponType.hasFacing)
            {
                //force point defense to have zero arc (behind the scenes) so we can calculate the arc costs for the UI correctly
                if (enabledMods.FindAll(delegate(ShipModuleModType p) { return p.isPointDefense; }).Count == 0)
                {
                    return module.GetSize(hull) * GetFacingSizeModifier();
                }
            }
            return module.GetSize(hull);
        }


        #region <<< CHECK SUM BEGIN >>>
        /// <summary>
        /// Built lazily into a static, so all WeaponSlot instances share one CheckSum. The method
        /// names are passed as strings and must match the CS_ methods below. enabledMods is not
        /// included, so slots that differ only in modifiers give the same values.
        /// </summary>
        public CheckSum GetChecksumObject()
        {
            if (checksum == null)
            {
                checksum = new CheckSum();
                checksum.AddMethod(this, "CS_Module");
                checksum.AddMethod(this, "CS_Facing");
                checksum.AddMethod(this, "CS_Count");
            }
            return checksum;
        }
        static CheckSum checksum;
        public int CS_Module()
        {
            return module.dataID;
        }
        public int CS_Facing()
        {
            return (int)facing;
        }
        public int CS_Count()
        {
            return count;
        }
        public List<IChecksum> GetSubChecksums()
        {
            return null;
        }
        /// <summary>
        /// The label uses the module's display name, so module must be set.
        /// </summary>
        public string GetChecksumName()
        {
            return StringEnrichment.Format("WeaponSlot:{0}", module.GetName());
        }
        #endregion

        /// <summary>
        /// Sets the shared facing modifiers and firing-arc spans from a config mapping, which
        /// affects every slot from then on. Keys and values must be Scalars, and unknown keys are
        /// ignored. A null mapping is logged and leaves all values unchanged.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }
            foreach (MappingEntry e in source.Entries)
            {
                switch ((e.Key as Scalar).Text)
                {
                    case "FACING_ANY_COST_MOD":
                        FACING_ANY_COST_MOD = Utils.ParseFloat((e.Value as Scalar).Text);
                        break;
                    case "FACING_ANY_SIZE_MOD":
                        FACING_ANY_SIZE_MOD = Utils.ParseFloat((e.Value as Scalar).Text);
                        break;
                    case "FACING_FRONTREAR_COST_MOD":
                        FACING_FRONTREAR_COST_MOD = Utils.ParseFloat((e.Value as Scalar).Text);
                        break;
                    case "FACING_FRONTREAR_SIZE_MOD":
                        FACING_FRONTREAR_SIZE_MOD = Utils.ParseFloat((e.Value as Scalar).Text);
                        break;
                    case "FACING_SIDES_COST_MOD":
                        FACING_SIDES_COST_MOD = Utils.ParseFloat((e.Value as Scalar).Text);
                        break;
                    case "FACING_SIDES_SIZE_MOD":
                        FACING_SIDES_SIZE_MOD = Utils.ParseFloat((e.Value as Scalar).Text);
                        break;
                    case "FIRING_ARC_FRONT":
                        float span0 = Utils.ParseFloat((e.Value as Scalar).Text);
                        spanForSide[0] = span0;
                        break;
                    case "FIRING_ARC_SIDES":
                        float span12 = Utils.ParseFloat((e.Value as Scalar).Text);
                        // One side-arc value sets both side entries, 1 and 2.
                        spanForSide[1] = span12;
                        spanForSide[2] = span12;
                        break;
                    case "FIRING_ARC_REAR":
                        float span3 = Utils.ParseFloat((e.Value as Scalar).Text);
                        spanForSide[3] = span3;
                        break;
                }
            }
        }
    }
}
