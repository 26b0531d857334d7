/*
 * Describes one kind of ship module as static game data, filled from YAML entries through
 * HandleParsing and then read by fleet, combat and research code. Parsing resolves slot and
 * resource keys against their own static tables and turns short text codes into enum values; a
 * subType of bomb or biological bomb also sets bombType. After loading, the module answers role
 * checks from its slot key and bomb bits, scales cost and size by hull class, builds localized
 * text and stat lines, and finds the technology that unlocks it, caching that result per
 * civilization. A separate static entry point reads a global mapping that sets the shared
 * tradeable resource cost modifier.
 */
using Backend.Galaxy;
using Backend.Research;
using QiHe.Yaml.Grammar;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backend.Fleets
{
  /// <summary>
  /// Each instance is one module definition identified by its key; the string constants below are
  /// the keys code uses to look up particular modules.
  /// </summary>
  [GameStaticData]
  public class ShipModule : SerializedData<ShipModule>
  {
    public const string EXTENDED_FUEL_TANKS = "shipmodule_extended_fuel_tanks";
    public const string LASER_CANNON = "shipmodule_laser_cannon";
    public const string GAUSS_CANNON = "shipmodule_gauss_cannon";
    public const string NUCLEAR_MISSILE = "shipmodule_nuclear_missile";
    public const string NUCLEAR_DRIVE = "shipmodule_nuclear_drive";
    public const string MOLECULARTRONIC_COMPUTER = "shipmodule_moleculartronic_computer";
    public const string INTERPHASED_DRIVE = "shipmodule_interphased_drive";
    public const string CLASS_X_SHIELD = "shipmodule_class_x_shield";
    public const string CLASS_I_SHIELD = "shipmodule_class_i_shield";
    public const string ADAMANTIUM_ARMOR = "shipmodule_adamantium_armor";
    public const string TITANIUM_ARMOR = "shipmodule_titanium_armor";
    public const string HEAVY_ARMOR = "shipmodule_heavy_armor";
    public const string REINFORCED_HULL = "shipmodule_reinforced_hull";
    public const string SHIELD_CAPACITOR = "shipmodule_shield_capacitor";
    public const string HARD_SHIELD = "shipmodule_hard_shield";
    public const string MULTIPHASED_SHIELD = "shipmodule_multiphased_shield";
    public const string PROTON_TORPEDOES = "shipmodule_proton_torpedoes";
    public const string PLASMA_TORPEDOES = "shipmodule_plasma_torpedoes";
    public const string TEST_REACTOR = "shipmodule_test_reactor";
    public const string INERTIAL_STABILIZER = "shipmodule_inertial_stabilizer";
    public const string AUGMENTED_ENGINES = "shipmodule_augmented_engines";
    public const string INERTIAL_NULLIFIER = "shipmodule_inertial_nullifier";
    public const string ECM_JAMMER = "shipmodule_ecm_jammer";
    public const string MULTIWAVE_ECM_JAMMER = "shipmodule_multiwave_ecm_jammer";
    public const string WIDE_AREA_JAMMER = "shipmodule_wide_area_jammer";
    public const string FIGHTER_BAYS = "shipmodule_fighter_bays";
    public const string BOMBER_BAYS = "shipmodule_bomber_bays";
    public const string HEAVY_FIGHTER_BAYS = "shipmodule_heavy_fighter_bays";
    public const string SPECIAL_PULSAR = "shipmodule_pulsar";
    public const string STELLAR_CONVERTER = "shipmodule_stellar_converter";
    public const string ZORTRIUM_ARMOR = "shipmodule_zortrium_armor";
    public const string NEUTRONIUM_ARMOR = "shipmodule_neutronium_armor";
    public const string TRITANIUM_ARMOR = "shipmodule_tritanium_armor";
    public const string STEALTH_FIELD = "shipmodule_stealth_field";
    public const string CLOAKING_DEVICE = "shipmodule_cloaking_device";
    public const string PHASING_CLOAK = "shipmodule_phasing_cloak";
    public const string BATTLE_PODS = "shipmodule_battle_pods";
    public const string DAUNTLESS_GUIDANCE = "shipmodule_dauntless_guidance_system";
    public const string FAST_MISSILE_RACKS = "shipmodule_fast_missile_racks";
    public const string HIGHENERGY_FOCUS = "shipmodule_highenergy_focus";
    public const string BATTLE_SCANNER = "shipmodule_battle_scanner";
    public const string AUTOREPAIR_UNIT = "shipmodule_automated_repair_unit";
    public const string ENERGY_ABSORBER = "shipmodule_energy_absorber";
    public const string STRUCTURAL_ANALYZER = "shipmodule_structural_analyzer";
    public const string ACHILLES_TARGETING_UNIT = "shipmodule_achilles_targeting_unit";
    public const string RANGEMASTER_TARGETING_UNIT = "shipmodule_rangemaster_targeting_unit";
    public const string WARP_DISSIPATER = "shipmodule_warp_dissipater";
    public const string DISPLACEMENT_DEVICE = "shipmodule_displacement_device";
    public const string SUBSPACE_TELEPORTER = "shipmodule_subspace_teleporter";
    public const string LIGHTNING_FIELD = "shipmodule_lightning_field";
    public const string HYPERX_CAPACITORS = "shipmodule_hyperx_capacitors";
    public const string ANTICLOAKING_DEVICE = "shipmodule_anticloaking_device";
    public const string REPAIR_CANNON = "shipmodule_repair_cannon";
    public const string PLASMA_WEB = "shipmodule_plasma_web";
    public const string RAMMING = "shipmodule_ramming";

    /// <summary>
    /// Subtype keys stored in subType. The bomb and biological bomb values also decide bombType
    /// during parsing, and the movement, guidance and pulsar values are left out of
    /// GetWeaponTypeDescription.
    /// </summary>
    public const string MODULE_SUBTYPE_BOMB = "shipmodulesubtype_bomb";
    public const string MODULE_SUBTYPE_BIO_BOMB = "shipmodulesubtype_biological_bomb";
    public const string MODULE_SUBTYPE_BEAM = "shipmodulesubtype_beam";
    public const string MODULE_SUBTYPE_CANNON = "shipmodulesubtype_cannon";
    public const string MODULE_SUBTYPE_FIGHTER = "shipmodulesubtype_fighter";
    public const string MODULE_SUBTYPE_PULSAR = "shipmodulesubtype_pulsar";
    public const string MODULE_SUBTYPE_MISSILE = "shipmodulesubtype_missile";
    public const string MODULE_SUBTYPE_TORPEDO = "shipmodulesubtype_torpedo";
    public const string MODULE_SUBTYPE_MOVEMENT = "shipmodulesubtype_movement";
    public const string MODULE_SUBTYPE_GUIDANCE = "shipmodulesubtype_guidance";
    public const string MODULE_SUBTYPE_REPAIR_CANNON = "shipmodulesubtype_repair_cannon";

    public string icon;
    /// <summary>
    /// Fixed part of the cost; baseCost is the part scaled by costHullFactor raised to the hull
    /// class in GetCost.
    /// </summary>
    public float cost;
    public float baseCost;
    public PlanetaryResourceType requiredResource;
    /// <summary>
    /// Fixed part of the size; baseSize is scaled by sizeHullFactor raised to the hull class in
    /// GetSize.
    /// </summary>
    public float size;
    public float baseSize;
    public ShipSlot slot;
    public WeaponType weaponType;
    /// <summary>
    /// Bit value tested by CanBombard; it keeps the enum's zero value unless the subType or
    /// isBiological entries set it.
    /// </summary>
    public ColonyAttackType bombType;
    public SpecialType specialType;
    public bool isPassive;
    public bool needsTarget;
    public bool singularShip;
    public bool isUnique;
    public bool isOnlyCivilian;
    public float scannerRangeBonus;
    public float productionPoints;
    public float groundDefenseCombatBonus;
    public float repairFactor;
    public float impulseFactor;
    public float resilience;
    public float shieldStrengthMultiplier;
    public float shieldDamageAbsorption;
    public float shieldRechargeRate;
    public float shieldCooldown;
    public float shieldStrengthBonus;
    public int avoidance;
    public float availableSpaceMultiplierBonus;
    public int missileAvoidance;
    public float duration;
    public float missileCDreduction;
    public float bonusEnergyDamage;
    public float accuracyBonus;
    public float hullRegeneration;
    public float hullRegenerationTimer;
    public float bonusHullDamage;
    public float killChance;
    public float bonusAbsorptionRate;
    public float fleetMissileAvoidance;
    public float sizeHullFactor;
    public float costHullFactor;
    protected string name = string.Empty;
    protected string description = string.Empty;
    protected string shortDescription = string.Empty;
    public string subType = string.Empty;
    public string tacticalSelector = string.Empty;
    /// <summary>
    /// These multipliers default to 1 so a module whose data omits them leaves the stat it
    /// multiplies unchanged.
    /// </summary>
    public float travelSpeed = 1.0f;
    public float tacticalArmorMultiplier = 1.0f;
    public float missileArmorMultiplier = 1.0f;
    public float resilienceMultiplier = 1.0f;
    public float shieldRechargeMultiplier = 1.0f;
    public float hullPointsMultiplier = 1.0f;
    public float energyWeaponSizeFactor = 1.0f;
    public float rangeBoost = 1.0f;
    public float damageBoost = 1.0f;
    public bool needsTargetShip;
    public bool isSpecialPointDefense;
    public bool isInstant = true;
    public string category = string.Empty;
    public bool isNew;
    public string techTreeIcon;
    public SpecialTargetingOption targetingOption;

    /// <summary>
    /// Cache for GetParentTechnology, one entry per civilization, because the parent search can
    /// differ by race; a null result is stored as well and is not searched again.
    /// </summary>
    private Dictionary<Civilizations.Civilization, Technology> parentTechnology = new Dictionary<Civilizations.Civilization, Technology>();

    [FlagsAttribute]
    public enum SpecialTargetingOption
    {
      None = 0,
      TargetShip = 1,
      TargetSpace = 2,
      TargetDirection = 3,
      SelfCast = 4
    }

    /// <summary>
    /// Handles YAML entries that need more than the default conversion and returns the value for
    /// the named entry; all other names go to the base parser. Text comparisons here are
    /// case-sensitive apart from isBiological.
    /// </summary>
    public override object HandleParsing(MappingEntry entry, string varName, string varValue)
    {

      if (varName == "isBiological")
      {
        // Any casing of "true" gives a biological bomb; every other value gives a nuclear bomb.
        return varValue.ToLower().Equals("true") ? ColonyAttackType.BiologicalBomb : ColonyAttackType.NuclearBomb;
      }
      else if (varName == "subType")
      {
        if (varValue.Equals(MODULE_SUBTYPE_BOMB))
          this.bombType = ColonyAttackType.NuclearBomb;
        else if (varValue.Equals(MODULE_SUBTYPE_BIO_BOMB))
          this.bombType = ColonyAttackType.BiologicalBomb;

        // The subtype string itself still goes through the base parser, so subType keeps its text
        // as well as setting bombType.
        return base.HandleParsing(entry, varName, varValue);
      }
      else if (varName == "slot")
      {
        // The scalar text is a key into the ShipSlot static data, so the slot table has to be
        // loaded before modules are parsed.
        ShipSlot res = SerializedData<ShipSlot>.Get(((Scalar)entry.Value).Text);
        return res;
      }
      else if (varName == "requiredResource")
      {
        PlanetaryResourceType res = SerializedData<PlanetaryResourceType>.Get(((Scalar)entry.Value).Text);
        return res;
      }
      else if (varName == "specialType")
      {
        // Data uses the short codes Off, Def and Misc; any other text, including an empty value,
        // makes the module NotSpecial.
        if (varValue.Equals("Off"))
          this.specialType = SpecialType.Offensive;
        else if (varValue.Equals("Def"))
          this.specialType = SpecialType.Defensive;
        else if (varValue.Equals("Misc"))
          this.specialType = SpecialType.Miscellaneous;
        else
          this.specialType = SpecialType.NotSpecial;

        return this.specialType;
      }
      else if (varName == "targetingOption")
      {
        // Unrecognized text gives None rather than an error.
        if (varValue.Equals("TargetShip"))
          this.targetingOption = SpecialTargetingOption.TargetShip;
        else if (varValue.Equals("TargetSpace"))
          this.targetingOption = SpecialTargetingOption.TargetSpace;
        else if (varValue.Equals("TargetDirection"))
          this.targetingOption = SpecialTargetingOption.TargetDirection;
        else if (varValue.Equals("SelfCast"))
          this.targetingOption = SpecialTargetingOption.SelfCast;
        else
          this.targetingOption = SpecialTargetingOption.None;

        return this.targetingOption;
      }

      return base.HandleParsing(entry, varName, varValue);
    }

    /// <summary>
    /// Extends the base stat lines with a damage line, but only for a module that has a weapon with
    /// positive maxDamage and only when the localization key exists. Damage is rounded up, so a
    /// maxDamage of 12.2 is shown as 13.
    /// </summary>
    public override List<string> GetStats()
    {
      List<string> res = base.GetStats();
      if (weaponType != null && weaponType.maxDamage > 0)
      {
        string loc = "TOOLTIP_ITEM_damage";
        if (Localization.Get().HasKey(loc))
          res.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(loc), (((int)Math.Ceiling(weaponType.maxDamage)).ToString())));
      }
      return res;
    }

    /// <summary>
    /// Base tactical stats followed by the weapon's stats for the given weapon slot; a module
    /// without a weapon returns only the base lines.
    /// </summary>
    public override List<string> GetTacticalStats(bool fullInfo, WeaponSlot slot)
    {
      List<string> components = base.GetTacticalStats(fullInfo);

      if (weaponType != null)
      {
        components.AddRange(weaponType.GetTacticalStats(fullInfo, slot));
      }

      return components;
    }   

   

    /// <summary>
    /// Same as the slot overload, but the weapon lists its stats without slot context.
    /// </summary>
    public override List<string> GetTacticalStats(bool fullInfo = true)
    {
      List<string> components = base.GetTacticalStats(fullInfo);

      if (weaponType != null)
      {
        components.AddRange(weaponType.GetTacticalStats(fullInfo));
      }

      return components;
    }    


    /// <summary>
    /// Bitwise test against the module's bomb bits. With the default AnyBomb it is true for any
    /// bomb kind, and with a single kind only for that kind. A module whose bombType was never set
    /// has value zero and always returns false.
    /// </summary>
    public bool CanBombard(ColonyAttackType type = ColonyAttackType.AnyBomb)
    {
      return (this.bombType & type) != 0;
    }

    /// <summary>
    /// True only for modules in the weapon slot that cannot bombard, so bombs in that slot are not
    /// counted as ship weapons.
    /// </summary>
    public bool CanAttack()
    {
      if (slot.key.Equals("shipslot_weapon") && !CanBombard())
        return true;

      return false;
    }

    /// <summary>
    /// Only modules in the special slot count; isPassive on any other slot is ignored.
    /// </summary>
    public bool IsPassiveSpecial()
    {
      if (slot.key.Equals("shipslot_special") && isPassive)
        return true;

      return false;
    }

    /// <summary>
    /// Only modules in the special slot count; needsTarget elsewhere is ignored.
    /// </summary>
    public bool NeedsTarget()
    {
      if (slot.key.Equals("shipslot_special") && needsTarget)
        return true;

      return false;
    }

    public string GetIcon()
    {
      return this.icon;
    }

    public string GetTechTreeIcon()
    {
      return this.techTreeIcon;
    }

    /// <summary>
    /// Without a hull this is floor(cost). With a hull, baseCost grows as costHullFactor raised to
    /// the hull class: cost 10, baseCost 5, factor 1.5 and class 2 give 10 + 5 × 2.25 = 21.25,
    /// which floors to 21.
    /// </summary>
    public float GetCost(ShipHullType hull = null)
    {
      float res = this.cost;
      if (hull != null)
        res += this.baseCost * (float)Math.Pow(this.costHullFactor, hull.hullClass);
      return (float)Math.Floor(res);
    }

    /// <summary>
    /// Same scaling as GetCost using sizeHullFactor, but the result is not rounded: size 2,
    /// baseSize 1, factor 2 and class 3 give 2 + 8 = 10.
    /// </summary>
    public float GetSize(ShipHullType hull = null)
    {
      float res = this.size;
      if (hull != null)
        res += this.baseSize * (float)Math.Pow(this.sizeHullFactor, hull.hullClass);
      return res;
    }

    /// <summary>
    /// Returns the unscaled baseSize; the hull argument is not used.
    /// </summary>
    public float GetBaseSize(ShipHullType hull = null)
    {
      return this.baseSize;
    }

    /// <summary>
    /// Shared by all modules; it stays 1 unless DeSerializeGlobalMapping reads a value for it.
    /// </summary>
    public static float TRADEABLE_RESOURCE_COST_MODIFIER = 1f;

    /// <summary>
    /// Finds the technology that unlocks this module for the researcher. It uses only the first
    /// ship module tech application whose unlocks contain this key, then checks technologies in
    /// order: direct unlocks, branch unlocks, per-race unlocks for the researcher's race, and
    /// branch per-race unlocks. The first match at the earliest stage wins, and null means no
    /// application or no technology was found.
    /// </summary>
    public Technology CalculateParentTechnology(Civilizations.Civilization researcher)
    {
      // Find the first tech application where unlocks contains this module
      TechApplication app = SerializedData<TechApplication>.ToArray().FirstOrDefault((m) => m.type == "techapptype_shipmodule" && m.unlocks != null && m.unlocks.Contains(key));

      if (app == null)
        return null;

      Technology[] arr = SerializedData<Technology>.ToArray();

      //Find free tech root that unlocks this
      Technology res = arr.FirstOrDefault((m) => m.unlocks.Contains(app));

      if (res != null) return res;

      // Find the first tech whose branch description unlocks this
      res = arr.FirstOrDefault((m) => m.branches.Any(b => b.unlocks.Contains(app)));

      if (res != null) return res;

      // Fall back to the per-race unlocks
      res = arr.FirstOrDefault((m) => m.unlocksPerRace[researcher.race].Contains(app));

      if (res != null) return res;

      // Once again fall back
      res = arr.FirstOrDefault((m) => m.branches.Any(b => b.unlocksPerRace[researcher.race].Contains(app)));

      return res;
    }

    /// <summary>
    /// Memoized wrapper around CalculateParentTechnology. The cache is never cleared, so later
    /// changes to technology data are not seen for a civilization already cached.
    /// </summary>
    public Technology GetParentTechnology(Civilizations.Civilization researcher)
    {
      if (!this.parentTechnology.ContainsKey(researcher))
      {
        this.parentTechnology[researcher] = this.CalculateParentTechnology(researcher);
      }

      return this.parentTechnology[researcher];
    }

    /// <summary>
    /// Uses the parent technology's accumulated cost; a module with no parent technology costs 0 to
    /// research.
    /// </summary>
    public float GetResearchCost(Civilizations.Civilization researcher)
    {
      Technology parent = this.GetParentTechnology(researcher);

      if (parent != null)
        return parent.GetAcumCost();

      return 0f;
    }

    /// <summary>
    /// The name, description and short description fields hold localization keys, and the getters
    /// return the translated text.
    /// </summary>
    public string GetName()
    {
      return Localization.Get().GetText(this.name);
    }

    /// <summary>
    /// Only weapon slot modules with a real weapon subtype get a description, read from the key
    /// "ID_" plus the subtype, for example "ID_shipmodulesubtype_beam". Movement, guidance, pulsar
    /// and empty subtypes give an empty string.
    /// </summary>
    public string GetWeaponTypeDescription()
    {
      if (slot.key == "shipslot_weapon" && subType != "" && subType != MODULE_SUBTYPE_MOVEMENT && subType != MODULE_SUBTYPE_GUIDANCE && subType != MODULE_SUBTYPE_PULSAR) return Localization.Get().GetText("ID_" + subType);
      return "";
    }

    public string GetDescription()
    {

      return Localization.Get().GetText(this.description);
    }

    public string GetShortDescription()
    {
      return Localization.Get().GetText(this.shortDescription);
    }

    /// <summary>
    /// Reads global module settings from a mapping whose keys are scalars. Only
    /// TRADEABLE_RESOURCE_COST_MODIFIER is recognized, and other keys are skipped silently. A null
    /// mapping logs an error and changes nothing.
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
        Scalar key = (Scalar)entry.Key;
        switch (key.Text)
        {
          case "TRADEABLE_RESOURCE_COST_MODIFIER":
            TRADEABLE_RESOURCE_COST_MODIFIER = Utils.ParseFloat(((Scalar)entry.Value).Text);
            break;
        }
      }
    }
  }
}
