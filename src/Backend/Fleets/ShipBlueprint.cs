/*
 * Represents one ship design: a hull, the four single-slot core systems (armor, shield, engine,
 * computer), special modules and weapon slots. It prices the design, measures the hull space it
 * uses, rates it for combat, and can rebuild itself into a newer version. Upgrade, or the template
 * constructor, runs AssignUpgrades, which fills the hull in a fixed order: core systems, then
 * specials, then point defense and bomb payload in template mode, then the remaining weapon slots.
 * Each step subtracts its size from the shared availableSpace field. ApplyMiniaturization then
 * reprices the design and OnBlueprintUpgraded recounts space and invalidates the cache. Derived
 * stats sit behind isDirty: each cached getter calls CheckCacheDirty, which runs every Calculate
 * method once, and DeSerializeGlobalMapping overwrites the static tuning values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Leaders;
using Backend.Settlements;
using Backend.Tactical;
using UnityEngine;

namespace Backend.Fleets
{
	/// <summary>
	/// A blueprint's identity is its ID: Equals and GetHashCode look at nothing else, so a Clone
	/// that copies the ID equals its source in lists and dictionaries.
	/// </summary>
	[GameDataAttribute]
	public class ShipBlueprint : ObjectBase, IBuildable, IChecksum
	{
		/// <summary>
		/// Upkeep is ceil(production cost × this factor); at the default 0.01, a design costing 250
		/// pays ceil(2.5) = 3. Like the other statics here, it is replaced when
		/// DeSerializeGlobalMapping reads a matching key.
		/// </summary>
		public static float SHIP_UPKEEP_FACTOR = 0.01f;
		/// <summary>
		/// Added to the summed repairFactor of the specials in CalculateRepairFactor, so a design
		/// with no repair specials gets exactly this value.
		/// </summary>
		public static float SHIP_BASE_REPAIR_FACTOR = 0f;
		public static float SHIP_COMMAND_POINT_FACTOR = 10f;
		/// <summary>
		/// GetUpgradeCost adds this value after scaling the cost difference by SHIP_UPGRADE_FACTOR,
		/// so an obsolete design pays at least this much even when its successor is cheaper.
		/// </summary>
		public static float MINIMUM_UPGRADE_COST = 1f;
		public static float SHIP_UPGRADE_FACTOR = 1f;
		/// <summary>
		/// The SHIP_DUMMY values are fixed opponent figures fed into the hit-chance, penetration
		/// and point-defense formulas of CalculateAttackRating and CalculateDefenseRating, so a
		/// design is rated against constant numbers rather than a particular enemy ship.
		/// </summary>
		public static float SHIP_DUMMY_BEAM_DEFENSE = 1f;
		public static float SHIP_DUMMY_MISSILE_DEFENSE = 1f;
		public static float SHIP_DUMMY_MISSILE_BEAM_DEFENSE = 35f;
		public static float SHIP_DUMMY_MISSILE_HP = 10f;
		public static float SHIP_DUMMY_TORPEDO_HIT_CHANCE = 1f;
		public static float SHIP_DUMMY_TORPEDO_HIT_CHANCE_SG = 1f;
		public static float SHIP_DUMMY_RESILIENCE = 1f;
		/// <summary>
		/// Only GetSlotDistribution reads this value.
		/// </summary>
		public static float SLOT_BALANCE_VALUE = 1f;
		/// <summary>
		/// Scales the attack rating after all bonuses and before the round-up to 1 and the floor;
		/// DEFENSE_RATING_SCALE does the same for the defense rating.
		/// </summary>
		public static float ATTACK_RATING_SCALE = 1f;
		public static float SHIP_DUMMY_ARMOR_PENETRATION = 1f;
		public static float SHIELD_ABSORPTION_FACTOR = 1f;
		public static float SHIELD_MEAN_VALUE = 1f;
		public static float SHIP_DUMMY_BEAM_ATTACK = 1f;
		public static float SHIP_DUMMY_MISSILE_ATTACK = 1f;
		public static float SHIP_DUMMY_AVERAGE_MISSILE = 1f;
		public static float SHIP_DUMMY_MISSILE_ROUNDS = 1f;
		public static float DEFENSE_RATING_SCALE = 1f;
		/// <summary>
		/// When true, UpgradeWeaponSlotsFromInfo starts each slot info with modifiers not
		/// preferred. A slot info that names an exact module key still switches them back on.
		/// </summary>
		public static bool IGNORE_PRIORITIZE_MODS = false;
		public static int ADDITIONAL_DESIGNS = 2;

		/// <summary>
		/// Order matters: AssignUpgrades and EditorUpgrade compare old and new slots index by
		/// index, so reordering counts as a change.
		/// </summary>
		public List<WeaponSlot> weapons = new List<WeaponSlot>();

		/// <summary>
		/// Order matters here too: GetUpgradedModules and EditorUpgrade compare specials position
		/// by position.
		/// </summary>
		public List<ShipModule> specials = new List<ShipModule>();

		/// <summary>
		/// Filled by a preview Upgrade with the core and special modules that differ between this
		/// design and its successor.
		/// </summary>
		public List<UpgradedModuleData> upgrades = new List<UpgradedModuleData>();

		/// <summary>
		/// AssignModule and AssignWeaponList add to this running total, including the racial
		/// modifier. ApplyMiniaturization replaces it with the full GetProductionCost result.
		/// </summary>
		public float productionCost = 0;
		/// <summary>
		/// The prev/new cost pairs feed the upgrade display. prevProductionCost is written by
		/// ApplyMiniaturization; the new* values are taken from the successor design inside
		/// Upgrade.
		/// </summary>
		public float prevProductionCost;
		public float newProductionCost;
		public int prevBuyoutCost;
		public int newBuyoutCost;
		public float prevUpkeepValue;
		public float newUpkeepValue;
		/// <summary>
		/// When set, Upgrade rebuilds this object in place instead of a clone, and AssignUpgrades
		/// resets progressId to 1 if anything changed.
		/// </summary>
		public bool isNew;
		public bool isUpgraded;
		public bool isPreview;
		/// <summary>
		/// The largest scannerRangeBonus among the specials, not their sum. It is recomputed by
		/// every OnBlueprintUpgraded call.
		/// </summary>
		public float scannerRangeBonus = 0;

		/// <summary>
		/// Starts true so the first cached getter computes every value.
		/// </summary>
		private bool isDirty = true;

		/// <summary>
		/// During AssignUpgrades this is the running free space that each Upgrade step consumes.
		/// After OnBlueprintUpgraded it is hull space minus the miniaturized size of everything
		/// fitted.
		/// </summary>
		private float availableSpace = 0;

		public ShipBlueprintTemplate template;

		public string name;
		public string model;
		public ShipHullType hull;
		public ShipModule shield;
		public ShipModule engine;

		public ShipModule computer;
		public ShipModule armor;

		/// <summary>
		/// Version number. GetName shows it as a Roman numeral only from 2 upward, and
		/// AssignUpgrades increments it on each real change.
		/// </summary>
		public int progressId;
		public UpgradedWeaponData weaponUpgrades;

		public Civilization owner;

		public int modelIdx;
		public int decalIdx;

		/// <summary>
		/// True means a rebuild follows the template's slot layout; false means it reproduces the
		/// player's own weapon slots. EditorUpgrade can clear it but never sets it back.
		/// </summary>
		public bool useTemplate = true;

		public Type type = Type.Base;

		/// <summary>
		/// Set by a non-preview Upgrade once a successor has replaced this design; GetUpgradeCost
		/// and the fighter lookups skip or price obsolete designs on this flag.
		/// </summary>
		public bool isObsolete;

		/// <summary>
		/// Together these two fields form a version chain: blueprintToUpgrade points back to the
		/// predecessor, blueprintUpgradedBy points forward. FinalUpgrade walks forward and
		/// GetOriginalBlueprintID walks back.
		/// </summary>
		public ShipBlueprint blueprintToUpgrade;
		public ShipBlueprint blueprintUpgradedBy;

		public bool upgraded;
		public bool upgradedWeapons;

		/// <summary>
		/// Holds the design produced by an earlier preview. A later non-preview Upgrade commits
		/// that object as it is instead of building a fresh clone.
		/// </summary>
		public ShipBlueprint sugestedUpgrade;

		/// <summary>
		/// Bit flags for HasProperty. Combined values match if any bit's capability holds, except
		/// that MILITARY compared exactly has its own rule.
		/// </summary>
		public enum Property
		{
			NONE = 0,															
			COLONIZE = 1 << 0,													
			BUILD = 1 << 1,														
			ATTACK = 1 << 2,													
			INVADE = 1 << 3,													
			BOMBARD = 1 << 4,
			POPULATE = 1 << 5,													
			DESTROY_PLANET = 1 << 6,											
			AUTOEXPLORE = 1 << 7,												
			MILITARY = ATTACK | INVADE | BOMBARD | DESTROY_PLANET,
		}

		/// <summary>
		/// Base is set from data. EditorUpgrade moves a Base design to UserEdited but leaves
		/// UserCreated alone.
		/// </summary>
		public enum Type
		{
			Base = 0,
			UserEdited = 1,
			UserCreated = 2,
		}

		/// <summary>Tactical Combat Values for offense and defense.</summary>
		public static float BASE_ENERGY_ACCURACY = 20;

		#region Skip Serialization

		// Caches
		private bool cacheCanAttack;
		private bool cacheCanBombard;
		private bool cacheCanInvade;
		/// <summary>
		/// This is the rating with no enemy context. GetAttackRating computes a fresh value instead
		/// whenever both an enemy civilization and a ship list are passed.
		/// </summary>
		private float cacheAttackRating;
		private float cacheDefenseRating;
		private float cacheTotalAttackDamage;
		private float cacheShieldStrenght;
		private float cacheTotalHull;
		private float cacheRepairFactor;
		private bool cacheCanMindControl;
		// Caches end

		public TacticalSquadron.Profile profile;
		/// <summary>
		/// Static, so the first GetChecksumObject call builds it and every blueprint gets the same
		/// object afterwards.
		/// </summary>
		private static CheckSum checksum;
		#endregion

		/// <summary>
		/// Leaves every list empty and no universe set; Clone fills all fields itself before use.
		/// </summary>
		public ShipBlueprint()
		{
		}

		/// <summary>
		/// The model and decal are picked before AssignUpgrades because the weapons and specials
		/// lists start empty. AssignUpgrades then builds the whole layout from the template,
		/// including its first cost via ApplyMiniaturization.
		/// </summary>
		public ShipBlueprint(ShipBlueprintTemplate pTemplate, Universe localUniverse, Civilization owner) : base(localUniverse)
		{
			this.owner = owner;
			this.template = pTemplate;
			this.hull = pTemplate.shipHullType;
			this.name = string.Empty;
			// AI-controlled owners on hulls that allow design variety get a random index. Everyone
			// else keeps the current modelIdx, which is 0 for a fresh object.
			this.modelIdx = GetModelIdx(owner);
			this.decalIdx = GetDecalIdx(owner);
			this.model = ShipHullModel.GetModelName(hull.key, modelIdx);
			this.profile = pTemplate.profile;
			AssignUpgrades();
		}

		/// <summary>
		/// Takes the layout as given: there is no AssignUpgrades, the model is index 0, and weapons
		/// are assigned only when the list is not null. owner and hull must be set before
		/// AssignModuleList, because costing reads both.
		/// </summary>
		public ShipBlueprint(ShipBlueprintTemplate pTemplate, ShipHullType pType, List<ShipModule> pModules, List<ShipBlueprintTemplate.OldWeaponSlotTemplate> pWeapons, Universe localUniverse, Civilization owner, TacticalSquadron.Profile profile) : base(localUniverse)
		{
			this.owner = owner;
			this.template = pTemplate;
			this.hull = pType;
			AssignModuleList(pModules);
			this.name = string.Empty;
			if(pWeapons != null)
			{
				AssignWeaponList(pWeapons);
			}
			this.model = ShipHullModel.GetModelName(hull.key, 0);
			this.profile = profile;
		}

		/// <summary>
		/// Replaces the weapon slots but keeps adding to productionCost rather than resetting it.
		/// Each slot adds floor(slot cost × miniaturization × resource modifier × (1 + racial
		/// perk)) × count.
		/// </summary>
		public void AssignWeaponList(List<ShipBlueprintTemplate.OldWeaponSlotTemplate> weaponList)
		{
			weapons.Clear();
			foreach (var item in weaponList)
			{
				WeaponSlot slot = new WeaponSlot();
				slot.count = item.quantity;
				slot.facing = item.facing;
				slot.module = item.module;
				slot.enabledMods = new List<ShipModuleModType>();
				slot.enabledMods.AddRange(item.modifiers);
				slot.CalculateFactors();
				weapons.Add(slot);
				float racialModifier = 1 + (float)owner.GetRacialPerkValue("perk_ship_cost_modifier");
				// Example: slot cost 12, miniaturization 0.9, resource 1, racial +0.1 gives
				// floor(11.88) = 11. With a count of 3, productionCost grows by 33.
				float cost = (float)Math.Floor(slot.GetCost(hull) * owner.GetMiniaturizationCostModifier(slot.module) * owner.GetTradeableResourceCostModifier(slot.module) * racialModifier);
				productionCost += cost * slot.count;
			}
			// The slots changed, so cached ratings must be recomputed.
			InvalidateCache();
		}

		/// <summary>
		/// The copy shares the hull, template, owner and module objects but gets new WeaponSlot
		/// objects with their own modifier lists, so editing the clone's slots leaves this design
		/// untouched. The universe is copied only when asked. Without it, ApplyMiniaturization
		/// prices through the client universe.
		/// </summary>
		public ShipBlueprint Clone(bool includeUniverse = false)
		{
			ShipBlueprint bp = new ShipBlueprint();
			if(includeUniverse)
			{
				bp.universe = universe;
			}
			// The ID is copied, so the clone equals this design until a caller gives it a new ID,
			// as Upgrade does with -1.
			bp.id = this.ID;
			bp.owner = this.owner;
			bp.name = this.name;
			bp.hull = this.hull;
			bp.template = this.template;
			bp.model = this.model;
			bp.modelIdx = this.modelIdx;
			bp.decalIdx = this.decalIdx;
			bp.profile = this.profile;
			bp.armor = this.armor;
			bp.shield = this.shield;
			bp.computer = this.computer;
			bp.engine = this.engine;
			bp.profile = this.profile;

			foreach (var special in specials)
			{
				bp.specials.Add(special);
			}

			foreach (var slot in weapons)
			{
				WeaponSlot weaponSlot = new WeaponSlot();
				weaponSlot.count = slot.count;
				weaponSlot.facing = slot.facing;
				weaponSlot.module = slot.module;
				weaponSlot.enabledMods = slot.enabledMods.ToList();
				weaponSlot.CalculateFactors();
				bp.weapons.Add(weaponSlot);
			}
			bp.progressId = this.progressId;
			bp.useTemplate = useTemplate;
			bp.ApplyMiniaturization();
			bp.InvalidateCache();
			return bp;
		}

		/// <summary>
		/// Flattens the design for storage. The core modules go first in the order armor, computer,
		/// engine, shield, skipping empty ones, followed by the specials. template must be set,
		/// because its key is read.
		/// </summary>
		public ShipBlueprintData GetData()
		{
			ShipBlueprintData data = new ShipBlueprintData();
			data.id = this.ID;
			data.hullKey = this.hull.key;
			data.name = this.name;
			data.model = this.model;
			data.modelIdx = this.modelIdx;
			data.decalIdx = this.decalIdx;
			data.profile = this.profile;
			data.templateKey = this.template.key;
			if (this.armor != null)
			{
				data.modules.Add(this.armor);
			}
			if (this.computer != null)
			{
				data.modules.Add(this.computer);
			}
			if (this.engine != null)
			{
				data.modules.Add(this.engine);
			}
			if (this.shield != null)
			{
				data.modules.Add(this.shield);
			}
			data.modules.AddRange(specials);
			data.weapons.AddRange(this.weapons);
			return data;
		}

		/// <summary>
		/// Together with GetPDUsedSpace and GetWeaponsUsedSpace this splits the weapons into three
		/// disjoint groups. Point defense goes to the PD method, non-PD slots with any bomb bit
		/// come here, and the rest go to the weapons method, so GetUsedSpace counts each slot
		/// exactly once.
		/// </summary>
		public float GetBombsUsedSpace()
		{
			float usedSpace = 0f;
			for (int i = 0; i < weapons.Count; i++)
			{
				WeaponSlot slot = weapons[i];
				if (slot.IsPointDefense() || slot.module.isSpecialPointDefense)
				{
					continue;
				}
				if ((slot.module.bombType & ColonyAttackType.AnyBomb) == 0)
				{
					continue;
				}
				usedSpace += GetSizeWithMods(slot);
			}
			return usedSpace;
		}

		/// <summary>
		/// Modules with no category never conflict. If ignore has the same category as m, the
		/// answer is false even when a special already fills it, so an editor can swap one module
		/// of a category for another.
		/// </summary>
		public bool IsSpecialCategoryFilled(ShipModule m, ShipModule ignore)
		{
			bool res = false;
			string category = m.category;
			if(string.IsNullOrEmpty(category))
			{
				return res;
			}
			if (ignore != null && ignore.category == category)
			{
				return false;
			}
			foreach (ShipModule special in specials)
			{
				if (special.category == category)
				{
					res = true;
					break;
				}
			}
			return res;
		}

		/// <summary>
		/// Sums each special's GetSize(hull) with no miniaturization modifier applied.
		/// </summary>
		public float GetSpecialsUsedSpace()
		{
			float usedSpace = 0f;
			foreach (ShipModule special in specials)
			{
				usedSpace += special.GetSize(hull);
			}
			return usedSpace;
		}

		public float GetPDUsedSpace()
		{
			float usedSpace = 0f;
			for (int i = 0; i < weapons.Count; i++)
			{
				WeaponSlot slot = weapons[i];
				if (!slot.IsPointDefense() && !slot.module.isSpecialPointDefense)
				{
					continue;
				}
				usedSpace += GetSizeWithMods(slot);
			}
			return usedSpace;
		}

		public float GetWeaponsUsedSpace()
		{
			float usedSpace = 0f;
			for (int i = 0; i < weapons.Count; i++)
			{
				WeaponSlot slot = weapons[i];
				if (slot.IsPointDefense() || slot.module.isSpecialPointDefense)
				{
					continue;
				}
				if ((slot.module.bombType & ColonyAttackType.AnyBomb) != 0)
				{
					continue;
				}
				usedSpace += GetSizeWithMods(slot);
			}
			return usedSpace;
		}

		public float GetCoreUsedSpace()
		{
			float usedSpace = 0f;
			if (shield != null)
			{
				usedSpace += shield.GetSize(hull);
			}
			if (engine != null)
			{
				usedSpace += engine.GetSize(hull);
			}
			if (computer != null)
			{
				usedSpace += computer.GetSize(hull);
			}
			if (armor != null)
			{
				usedSpace += armor.GetSize(hull);
			}
			return usedSpace;
		}

		/// <summary>
		/// Nonzero only for an obsolete design with a successor. The cost is max(0, final cost −
		/// own cost) × SHIP_UPGRADE_FACTOR + MINIMUM_UPGRADE_COST. With defaults, 300 vs 250 gives
		/// 51, and a cheaper successor gives 1.
		/// </summary>
		public float GetUpgradeCost()
		{
			float cost = 0f;
			if (IsObsolete() && FinalUpgrade != null)
			{
				ShipBlueprint final = FinalUpgrade;
				cost += Math.Max(0f, final.GetProductionCost(universe) - GetProductionCost(universe)) * SHIP_UPGRADE_FACTOR + MINIMUM_UPGRADE_COST;
			}
			return cost;
		}

		/// <summary>
		/// Only computer and shield are reset. Armor and engine change only if the list has modules
		/// for them, and specials are appended, so callers clear specials first as EditorUpgrade
		/// does. Every module also adds to productionCost.
		/// </summary>
		public void AssignModuleList(List<ShipModule> moduleList)
		{
			computer = null;
			shield = null;
			foreach (ShipModule module in moduleList)
			{
				AssignModule(module);
			}
		}

		/// <summary>
		/// Weapon modules are refused with a warning and add no cost. A module with an unrecognised
		/// slot key is not stored anywhere but still adds its cost.
		/// </summary>
		private void AssignModule(ShipModule module, TacticalShip.Side facing = TacticalShip.Side.Any, List<ShipModuleModType> modifiers = null)
		{
			switch (module.slot.key)
			{
				case "shipslot_weapon": // weapon
					Client.LogWarning("AssignModule Shouldn't be called with Weapon modules");
					return;
				case "shipslot_special": // special
					specials.Add(module);
					break;
				case "shipslot_shield": // shield
					shield = module;
					break;
				case "shipslot_drive": // engine
					engine = module;
					break;
				case "shipslot_computer": // computer
					computer = module;
					break;
				case "shipslot_armor": // armor
					armor = module;
					break;
				default:
					break;
			}
			// Same formula as a weapon slot with a count of one: floor(cost × miniaturization ×
			// resource × (1 + racial perk)).
			float racialModifier = 1 + (float)owner.GetRacialPerkValue("perk_ship_cost_modifier");
			float cost = (float)Math.Floor(module.GetCost(hull) * owner.GetMiniaturizationCostModifier(module) * owner.GetTradeableResourceCostModifier(module) * racialModifier);
			productionCost += cost;
		}

		/// <summary>
		/// Matches by reference, not by key. An unknown slot key logs an error and returns false.
		/// </summary>
		public bool IsModuleUsed(ShipModule module)
		{
			switch (module.slot.key)
			{
				case "shipslot_weapon": // weapon
					return weapons.Any(ws => ws.module == module);
				case "shipslot_special": // special
					return specials.Contains(module);
				case "shipslot_shield": // shield
					return shield == module;
				case "shipslot_drive": // drive
					return engine == module;
				case "shipslot_computer": // computer
					return computer == module;
				case "shipslot_armor": // armor
					return armor == module;
				default:
					Client.LogError("ShipSlot not valid!");
					break;
			}
			return false;
		}

		public bool IsWeaponUsingModifiers(ShipModule module)
		{
			return weapons.Any(ws => ws.module == module && ws.enabledMods != null && ws.enabledMods.Count > 0);
		}

		public string GetName()
		{
			return GetName(false);
		}

		/// <summary>
		/// The three station templates always return the plain template name with no version.
		/// Otherwise a non-empty custom name replaces the template name, and a progressId of 3
		/// gives "Name III" unless withoutVersion is set. Version 1 shows no numeral.
		/// </summary>
		public string GetName(bool withoutVersion)
		{
			if (template != null)
			{
				if (template.key == "design_starbase" || template.key == "design_battlestation" || template.key == "design_starfortress")
				{
					return StringEnrichment.Format("{0}", Localization.Get().GetText(template.name));
				}
			}

			string name = string.Empty;

			if (template != null)
			{
				name = Localization.Get().GetText(template.name);
			}
			// A custom name wins over the localized template name; an empty name keeps the
			// template name.
			if (this.name != string.Empty)
			{
				name = this.name;
			}

			if (progressId > 1 && !withoutVersion)
			{
				return StringEnrichment.Format("{0} {1}", name, Utils.ToRoman(progressId));
			}
			return name;
		}

		/// <summary>
		/// Names the next version: progressId 1 gives "Name II" and progressId 3 gives "Name IV",
		/// because the numeral is progressId + 1 whenever progressId is at least 1. ToString uses
		/// this form.
		/// </summary>
		public string GetUpgradedName()
		{
			if (template != null && (template.key == "design_starbase" || template.key == "design_battlestation" || template.key == "design_starfortress"))
			{
				return StringEnrichment.Format("{0}", Localization.Get().GetText(template.name));
			}

			string name = string.Empty;

			if (template != null)
			{
				name = Localization.Get().GetText(template.name);
			}
			if (this.name != string.Empty)
			{
				name = this.name;
			}

			if (progressId >= 1)
			{
				return StringEnrichment.Format("{0} {1}", name, Utils.ToRoman(progressId + 1));
			}
			return name;
		}

		public string GetDescription()
		{
			return hull.GetDescription();
		}

		/// <summary>
		/// Same value as GetUpkeepValue: ceil(production cost × SHIP_UPKEEP_FACTOR).
		/// </summary>
		public float GetMaintenanceCost()
		{
			return (float)Math.Ceiling(GetProductionCost(universe) * SHIP_UPKEEP_FACTOR);
		}

		/// <summary>
		/// The colony is not consulted; buying out costs exactly the production cost.
		/// </summary>
		public float GetBuyoutCost(Colony colony)
		{
			return GetProductionCost(universe);
		}

		public float GetScrapValue(Colony colony)
		{
			return 0f;
		}

		public float GetScrapValue()
		{
			return GetProductionCost(universe) * Civilization.SCRAP_SHIP_VALUE_FACTOR;
		}

		public bool CanBuy()
		{
			return true;
		}

		public bool IsObsolete()
		{
			return isObsolete;
		}

		public List<string> GetStats()
		{
			List<string> stats = hull.GetStats();
			return stats;
		}

		/// <summary>
		/// With positives, hull, shield and combat speed are listed, each only when above zero.
		/// Otherwise the hull's negative stats are used with their first entry dropped and the
		/// production cost appended.
		/// </summary>
		public List<string> GetStats(bool positives)
		{
			List<string> stats = new List<string>();
			if (positives)
			{
				if (GetTotalHull() > 0)
				{
					stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText("TOOLTIP_STAT_LINKS_hullStrength"), GetTotalHull().ToString()));
				}
				if (GetShieldStrength() > 0)
				{
					stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText("TOOLTIP_STAT_LINKS_shieldStrength"), GetShieldStrength().ToString()));
				}
				if (GetCombatSpeed() > 0)
				{
					stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText("TOOLTIP_STAT_LINKS_combatSpeed"), GetCombatSpeed().ToString("0.##")));
				}
			}
			else
			{
				stats = hull.GetStats(positives);
				stats.RemoveAt(0); //at index 0 is always the FTL stat
				stats.Add(StringEnrichment.Get().ParseAlternative(Localization.Get().GetText("TOOLTIP_STAT_LINKS_cost"), GetProductionCost(universe).ToString()));
			}
			return stats;
		}

		/// <summary>
		/// Throws when there is no drive. Otherwise it adds the travelSpeed of every movement
		/// special to the engine's, then applies the racial bonus. Example: engine 3, one special
		/// 1, perk 0.25 gives 5.
		/// </summary>
		public float GetTravelSpeed()
		{
			if (engine == null)
			{
				throw new Exception("Ship Blueprint '" + GetName() + "' has no drive!");
			}
			float specialTravelSpeed = 0f;
			var specialMove = specials.Where(s => (s.subType == "shipmodulesubtype_movement"));
			foreach (var move in specialMove)
			{
				specialTravelSpeed += move.travelSpeed;
			}
            return (engine.travelSpeed + specialTravelSpeed) * (1f + (float)owner.GetRacialPerkValue("perk_ship_improvements_travel_speed_bonus"));
		}

		/// <summary>
		/// The modifiers add before multiplying: 1 + the civ's multiplier + the battle pods bonus.
		/// Example: space 100, civ 0.1, pods 0.2 gives 130. A null civ skips the civ term.
		/// </summary>
		public float GetHullTotalSpace(Civilization civ = null)
		{
			float baseSpace = this.hull.space;
			float modifier = 1f;
			if (civ != null)
			{
				modifier += civ.GetShipSpaceMultiplier();
			}
			if (HasSpecialModule("shipmodule_battle_pods"))
			{
				modifier += ShipModule.Get("shipmodule_battle_pods").availableSpaceMultiplierBonus;
			}
			return baseSpace * modifier;
		}

		public float GetTotalHull()
		{
			CheckCacheDirty();
			return cacheTotalHull;
		}

		/// <summary>
		/// The armor multiplier scales only the base hull, while the reinforced-hull bonus is taken
		/// from the unarmored hp. Example: hp 100, armor ×1.5, reinforced 0.5 gives 150 + 50 = 200.
		/// </summary>
		public float CalculateTotalHull()
		{
			float baseHull = this.hull.hp;
			float specialHull = 0f;
			if (HasSpecialModule("shipmodule_reinforced_hull"))
			{
				specialHull = hull.hp * ShipModule.Get("shipmodule_reinforced_hull").hullPointsMultiplier;
			}
			if (armor != null)
			{
				baseHull *= armor.tacticalArmorMultiplier;
			}
			return baseHull + specialHull;
		}

		public float GetShieldStrength()
		{
			CheckCacheDirty();
			return cacheShieldStrenght;
		}

		/// <summary>
		/// Zero without a shield, even if multiphased shields are fitted. Otherwise hull hp ×
		/// (shield multiplier + multiphased bonus); hp 100 with 0.4 + 0.1 gives 50.
		/// </summary>
		public float CalculateShieldStrength()
		{
			float shieldMultiplier = 0f;
			if (shield != null)
			{
				shieldMultiplier = shield.shieldStrengthMultiplier;
				if (HasSpecialModule("shipmodule_multiphased_shield"))
				{
					shieldMultiplier += ShipModule.Get("shipmodule_multiphased_shield").shieldStrengthBonus;
				}
			}
			return hull.hp * shieldMultiplier;
		}

		/// <summary>
		/// Filled only by CacheValues, from CalculateShieldDamageReduction.
		/// </summary>
		private float cacheShieldDamageReduction;
		public float GetShieldDamageReduction()
		{
			CheckCacheDirty();
			return cacheShieldDamageReduction;
		}

		public float GetRepairFactor()
		{
			CheckCacheDirty();
			return cacheRepairFactor;
		}

		/// <summary>
		/// A plain sum: two specials with 0.05 each and the default base 0 give 0.1.
		/// </summary>
		public float CalculateRepairFactor()
		{
			float repairFactor = 0f;
			foreach (ShipModule special in specials)
			{
				repairFactor += special.repairFactor;
			}
			return SHIP_BASE_REPAIR_FACTOR + repairFactor;
		}

		public bool HasHull(string h)
		{
			return hull.key.Equals(h);
		}

		public bool HasSpecialModule(string shipmodule)
		{
			return specials.Any(m => m.key == shipmodule);
		}

		public ShipModule GetSpecialModule(string shipmodule)
		{
			return specials.Find(sm => sm.key == shipmodule);
		}

		/// <summary>
		/// Only the four single-module slots can be asked for. Weapon and special slots throw, as
		/// does any unknown key.
		/// </summary>
		public ShipModule GetModuleInSlot(string shipslot)
		{
			ShipModule module = null;
			switch (shipslot)
			{
				case "shipslot_shield":
					module = shield;
					break;
				case "shipslot_drive":
					module = engine;
					break;
				case "shipslot_computer":
					module = computer;
					break;
				case "shipslot_armor":
					module = armor;
					break;
				case "shipslot_weapon":
				case "shipslot_special":
					throw new Exception("GetModuleInSlot should only be used with single slots - not for weapons nor specials");
				default:
					throw new Exception("Invalid type of shipslot: " + shipslot + "!");
			}
			return module;
		}

		/// <summary>
		/// Returns the first non-obsolete base design whose hull carries this squadron type, or
		/// null. The order of availableBaseBlueprints decides between several matches.
		/// </summary>
		public ShipBlueprint GetFightersBlueprint(ShipHullType.SquadronType type)
		{
			return owner.availableBaseBlueprints.Find(delegate (ShipBlueprint bp)
			{
				return !bp.IsObsolete() && bp.hull.fighterSquadron == type;
			});
		}

		public string GetTypeAsString()
		{
			return "Ship";
		}

		public string GetIdentifierAsString()
		{
			return ID.ToString();
		}

		/// <summary>
		/// Fills the hull's icon pattern by replacing the %civ% and %type% placeholders.
		/// </summary>
		public string GetIcon(string ownerName, string type)
		{
			return hull.icon.Replace("%civ%", ownerName).Replace("%type%", type);
		}

		public float GetTotalAttackDamage()
		{
			CheckCacheDirty();
			return cacheTotalAttackDamage;
		}

		/// <summary>
		/// CacheValues does not call this; GetTotalAttackDamage returns the cached attack rating ×
		/// damage bonus instead. Here bombs and point defense are skipped. Direct weapons add
		/// average damage / cooldown × steps × count, weapon specials add the same without a count,
		/// and fighter bays add their squadron design's slot DPS × drones per group × bay count.
		/// </summary>
		public float CalculateTotalAttackDamage()
		{
			float cumulativeDPS = 0f;
			bool fightersFound = false;
			foreach (WeaponSlot slot in weapons)
			{
				if (slot.module.CanBombard(ColonyAttackType.AnyBomb))
				{
					continue; // If we're a pure bomb give us no attack value
				}
				if (slot.IsPointDefense() || slot.module.isSpecialPointDefense)
				{
					continue;
				}
				if (slot.WeaponType.GetFighterType() != ShipHullType.SquadronType.NONE)
				{
					fightersFound = true;
				}
				else
				{
					// Example: GetDamage(0.5) of 10, cooldown 2, 1 step and count 3 add 10 / 2 × 1
					// × 3 = 15.
					cumulativeDPS += slot.GetDamage(0.5f) / slot.Cooldown * slot.WeaponType.weaponSteps * slot.count;
				}
			}

			foreach (ShipModule special in this.specials)
			{
				if (special.CanBombard(ColonyAttackType.AnyBomb))
				{
					continue;
				}
				if (special.weaponType == null)
				{
					continue;
				}
					// Uses the midpoint of min and max damage, because a special has no WeaponSlot
					// to ask.
					cumulativeDPS += ((special.weaponType.minDamage + special.weaponType.maxDamage) / 2) / special.weaponType.tacticalCooldown * special.weaponType.weaponSteps;
				
			}

			// Each fighter bay looks up the current non-obsolete, non-repair-drone base design for
			// its squadron type and borrows that design's weapons.
			if (fightersFound)
			{
				// Calculate the DPS of the fighters
				// Normal Fighters
				foreach (WeaponSlot fighter in GetNormalFighters())
				{
					ShipBlueprint bp = owner.availableBaseBlueprints.Find(delegate (ShipBlueprint curbp)
					{
						return !curbp.IsObsolete() && curbp.template.key != ShipBlueprintTemplate.REPAIR_DRONE && curbp.hull.fighterSquadron == fighter.WeaponType.GetFighterType();
					});
					foreach (WeaponSlot slot in bp.weapons)
					{
						cumulativeDPS += slot.DPS * fighter.WeaponType.dronesPerGroup * fighter.count;
					}
				}
				// Heavy Fighters
				foreach (WeaponSlot fighter in GetHeavyFighters())
				{
					ShipBlueprint bp = owner.availableBaseBlueprints.Find(delegate (ShipBlueprint curbp)
					{
						return !curbp.IsObsolete() && curbp.template.key != ShipBlueprintTemplate.REPAIR_DRONE && curbp.hull.fighterSquadron == fighter.WeaponType.GetFighterType();
					});
					foreach (WeaponSlot slot in bp.weapons)
					{
						// Heavy fighters and dragon parasites count only cannon, beam and bomb
						// slots of their squadron design; normal fighters and bombers count every
						// slot.
						if (slot.module.subType == "shipmodulesubtype_cannon" || slot.module.subType == "shipmodulesubtype_beam")
						{
							cumulativeDPS += slot.DPS * fighter.WeaponType.dronesPerGroup * fighter.count;
						}
						if (slot.module.subType == "shipmodulesubtype_bomb")
						{
							cumulativeDPS += slot.DPS * fighter.WeaponType.dronesPerGroup * fighter.count;
						}
					}
				}
				// Bombers
				foreach (WeaponSlot fighter in GetBomberFighters())
				{
					ShipBlueprint bp = owner.availableBaseBlueprints.Find(delegate (ShipBlueprint curbp)
					{
						return !curbp.IsObsolete() && curbp.template.key != ShipBlueprintTemplate.REPAIR_DRONE && curbp.hull.fighterSquadron == fighter.WeaponType.GetFighterType();
					});
					foreach (WeaponSlot slot in bp.weapons)
					{
						cumulativeDPS += slot.DPS * fighter.WeaponType.dronesPerGroup * fighter.count;
					}
				}
				// Dragon Parasite
				foreach (WeaponSlot fighter in GetDragonParasites())
				{
					ShipBlueprint bp = owner.availableBaseBlueprints.Find(delegate (ShipBlueprint curbp)
					{
						return !curbp.IsObsolete() && curbp.template.key != ShipBlueprintTemplate.REPAIR_DRONE && curbp.hull.fighterSquadron == fighter.WeaponType.GetFighterType();
					});
					foreach (WeaponSlot slot in bp.weapons)
					{
						if (slot.module.subType == "shipmodulesubtype_cannon" || slot.module.subType == "shipmodulesubtype_beam")
						{
							cumulativeDPS += slot.DPS * fighter.WeaponType.dronesPerGroup * fighter.count;
						}
						if (slot.module.subType == "shipmodulesubtype_bomb")
						{
							cumulativeDPS += slot.DPS * fighter.WeaponType.dronesPerGroup * fighter.count;
						}
					}
				}
			}
			// GetDamageBonus is the product of all specials' damageBoost, so it scales the whole
			// sum.
			return cumulativeDPS * GetDamageBonus();

		}

		/// <summary>
		/// Zero without a shield. Otherwise the shield's absorption plus the hard-shield bonus if
		/// that special is fitted; the hard shield alone adds nothing.
		/// </summary>
		public float CalculateShieldDamageReduction()
		{
			float shieldDamageReduction = 0f;
			if (shield != null)
			{
				shieldDamageReduction = shield.shieldDamageAbsorption;
				ShipModule hardShield = specials.Find(s => s.key == "shipmodule_hard_shield");
				shieldDamageReduction += (hardShield != null ? hardShield.bonusAbsorptionRate : 0f);
			}
			return shieldDamageReduction;
		}

		/// <summary>
		/// Builds a one-line summary from the cached attack and defense ratings, adding hull
		/// integrity as a whole percentage when a ship is given.
		/// </summary>
		public string GetRatingShortDescription(Ship ship)
		{
			ShipBlueprint shipBp = this;
			string description = Localization.Get().GetText("UCP_ATTACK") + ": " + shipBp.GetAttackRating().ToString("0");
			description += "  " + Localization.Get().GetText("UCP_DEFENSE") + ": " + shipBp.GetDefenseRating().ToString("0");
			if (ship != null)
			{
				description += "  " + Localization.Get().GetText("UCP_HULL") + ": " + (ship.hullIntegrity * 100).ToString("0") + "%";
			}
			return description;
		}

		/// <summary>
		/// Point defense here means a slot flagged as point defense or a module marked as special
		/// point defense, the same test the space getters use.
		/// </summary>
		public List<WeaponSlot> GetPointDefenses()
		{
			List<WeaponSlot> pd = new List<WeaponSlot>();
			for (int i = 0; i < weapons.Count; i++)
			{
				if (weapons[i].IsPointDefense() || weapons[i].module.isSpecialPointDefense)
				{
					pd.Add(weapons[i]);
				}
			}
			return pd;
		}

		/// <summary>
		/// Each part is floored on its own after its modifiers. Weapons use GetCostWithMods; the
		/// other modules use miniaturization × resource modifier. The total is then (hull cost +
		/// parts) × (1 + racial perk) / production speed, floored. Example: hull 50, parts 150,
		/// perk −0.1, speed 0.5 gives 360.
		/// </summary>
		public float GetProductionCost(Universe readOnlyUniverse)
		{
			// Only productionSpeed is read from the universe, so any universe works for pricing;
			// null falls back to the client's.
			if(readOnlyUniverse == null)
			{
				readOnlyUniverse = Client.GetUniverse();
			}
			float modifiedProductionCost = 0f;
			foreach (WeaponSlot slot in weapons)
			{
				modifiedProductionCost += GetCostWithMods(slot);
			}
			foreach (ShipModule special in specials)
			{
				modifiedProductionCost += (float)Math.Floor(special.GetCost(hull) * owner.GetMiniaturizationCostModifier(special) * owner.GetTradeableResourceCostModifier(special));
			}

			if (shield != null)
			{
				modifiedProductionCost += (float)Math.Floor(shield.GetCost(hull) * owner.GetMiniaturizationCostModifier(shield) * owner.GetTradeableResourceCostModifier(shield));
			}

			if (engine != null)
			{
				modifiedProductionCost += (float)Math.Floor(engine.GetCost(hull) * owner.GetMiniaturizationCostModifier(engine) * owner.GetTradeableResourceCostModifier(engine));
			}

			if (computer != null)
			{
				modifiedProductionCost += (float)Math.Floor(computer.GetCost(hull) * owner.GetMiniaturizationCostModifier(computer) * owner.GetTradeableResourceCostModifier(computer));

			}

			if (armor != null)
			{
				modifiedProductionCost += (float)Math.Floor(armor.GetCost(hull) * owner.GetMiniaturizationCostModifier(armor) * owner.GetTradeableResourceCostModifier(armor));
			}
			float racialModifier = 1 + (float)owner.GetRacialPerkValue("perk_ship_cost_modifier");
			float productionSpeedModifier = 1f;
			if(readOnlyUniverse.productionSpeed != null)
			{
				productionSpeedModifier = readOnlyUniverse.productionSpeed.multiplier;
			}
			// A zero speed multiplier would divide by zero, so the largest float is returned and
			// the design becomes unaffordable.
			if(productionSpeedModifier == 0f)
			{
				return (float)Math.Floor(float.MaxValue);
			}
			return (float)Math.Floor((hull.cost + modifiedProductionCost) * racialModifier / productionSpeedModifier);
		}

		public float GetPrevProductionCost()
		{
			return prevProductionCost;
		}

		public float GetNewProductionCost()
		{
			return newProductionCost;
		}

		public int GetPrevBuyoutCost()
		{
			return prevBuyoutCost;
		}

		public int GetPrevUpkeepValue()
		{
			return (int)Math.Ceiling(prevUpkeepValue);
		}

		public int GetNewUpkeepValue()
		{
			return (int)Math.Ceiling(newUpkeepValue);
		}

		public int GetNewBuyoutCost(Colony colony)
		{
			return newBuyoutCost;
		}

		public float GetUpkeepValue()
		{
			return (float)Math.Ceiling(GetProductionCost(universe) * SHIP_UPKEEP_FACTOR);
		}

		/// <summary>
		/// Hulls flagged CPAffectedByTechAch scale their support cost by 1 + the owner's reduction;
		/// for example, support 4 with reduction −0.25 gives 3. Other hulls pay the raw value.
		/// </summary>
		public float GetSupportCost()
		{
			float factor = 1f;
			if(hull.CPAffectedByTechAch)
			{
				factor += owner.cachedFleetSupportCostReduction;
			}
			return hull.fleetSupportCost * factor;
		}

		/// <summary>
		/// First checks whether the edited layout still matches the current one position by
		/// position. A different weapon count, a different module or count at any index, or a
		/// different specials order clears useTemplate. Then it swaps in the new modules and adopts
		/// the given slot objects themselves, not copies. AssignModuleList adds the new modules'
		/// cost on top of productionCost.
		/// </summary>
		public void EditorUpgrade(List<ShipModule> pModules, List<WeaponSlot> pWeapons)
		{
			List<ShipModule> nSpecials = pModules.Where(m => m.slot.key == "shipslot_special").ToList();
			if (pWeapons.Count != weapons.Count || specials.Count != nSpecials.Count)
			{
				useTemplate = false;
			}
			else
			{

				for (int i = 0; i < pWeapons.Count; i++)
				{
					if (weapons[i].count != pWeapons[i].count || weapons[i].module != pWeapons[i].module)
					{
						useTemplate = false;
						break;
					}
				}

				if (useTemplate)
				{
					for (int i = 0; i < nSpecials.Count; i++)
					{
						if (specials[i] != nSpecials[i])
						{
							useTemplate = false;
							break;
						}
					}
				}
			}
			// Clearing specials here is what lets AssignModuleList append the new specials without
			// keeping old ones.
			weapons.Clear();
			specials.Clear();
			AssignModuleList(pModules);
			if(pWeapons != null)
			{
				foreach (WeaponSlot slot in pWeapons)
				{
					weapons.Add(slot);
				}
			}
			OnBlueprintUpgraded();
			// Only a Base design becomes UserEdited; UserCreated stays as it is.
			if (type == Type.Base)
			{
				type = Type.UserEdited;
			}
		}

		/// <summary>
		/// There are three paths. A new design is rebuilt in place. A preview, or a call with no
		/// earlier suggestion, rebuilds a clone with ID −1. Otherwise the suggestion from an
		/// earlier preview is committed as it is. If the result changed, a preview records the
		/// differences, while a real upgrade links the chain, marks this design obsolete and hands
		/// the successor to the owner.
		/// </summary>
		public void Upgrade(Civilization civ, bool isPreview, bool registerInUniverse = true)
		{
			this.isPreview = isPreview;
			ShipBlueprint bpToUpgrade = null;
			if (isNew)
			{
				bpToUpgrade = this;
			}
			else if(isPreview || sugestedUpgrade == null)
			{
				// The clone starts from this design's current layout; AssignUpgrades below
				// upgrades the clone, and this design keeps its modules.
				bpToUpgrade = this.Clone(true);
				bpToUpgrade.id = -1;
				// The clone keeps the current model, while this design rolls a new model and decal
				// index.
				this.modelIdx = GetModelIdx(owner);
				this.decalIdx = GetDecalIdx(owner);
				this.model = ShipHullModel.GetModelName(this.hull.key, modelIdx);
				if (registerInUniverse)
				{
					this.owner.universe.Register(bpToUpgrade);
				}
			}
			// In template mode, a template that no longer exists stops the upgrade here, before
			// any module changes and before the version or cost fields move.
			if(useTemplate)
			{
				if(this.template == null || !ShipBlueprintTemplate.Has(this.template.key))
				{
					return;
				}
			}
			if(bpToUpgrade != null)
			{
				bpToUpgrade.AssignUpgrades();
			}
			else
			{
				// Reached only for a non-new, non-preview call with an existing suggestion. The
				// layout computed during that preview is committed without running AssignUpgrades
				// again.
				bpToUpgrade = sugestedUpgrade;
			}
			// The diff lists are built only for previews, for display.
			if (bpToUpgrade.upgraded && isPreview)
			{
				upgrades = GetUpgradedModules(bpToUpgrade);
				weaponUpgrades = GetUpgradedWeapons(bpToUpgrade);
			}
			if (bpToUpgrade.upgraded)
			{
				// True when the owner does not know a blueprint with this ID. The successor then
				// goes to availableBaseBlueprints instead of knownBlueprints, and its costs are
				// copied only during a preview.
				bool playerFoundANewDesign = !owner.knownBlueprints.Any((ShipBlueprint b) => b.ID == this.ID);
				if (!isPreview)
				{
					// The back link lets GetOriginalBlueprintID walk from the successor to the
					// first version.
					this.blueprintUpgradedBy = bpToUpgrade;
					this.blueprintUpgradedBy.blueprintToUpgrade = this;
					if(!playerFoundANewDesign)
					{
						owner.knownBlueprints.Add(this.blueprintUpgradedBy);
					}
					else
					{
						owner.availableBaseBlueprints.Add(this.blueprintUpgradedBy);
					}
					this.isObsolete = true;
					this.sugestedUpgrade = null;
				}

				if (!playerFoundANewDesign || isPreview)
				{

					this.newProductionCost = bpToUpgrade.GetProductionCost(universe);
					this.newUpkeepValue = bpToUpgrade.GetUpkeepValue();
					this.newBuyoutCost = (int)Math.Ceiling(bpToUpgrade.GetBuyoutCost(civ.capitalColony));
				}
				// A design rebuilt in place as new is never flagged as upgraded and gets no
				// suggestion.
				this.isUpgraded = true && !isNew;
				if(this.isUpgraded)
				{
					sugestedUpgrade = bpToUpgrade;
				}
			}
			// A preview that changed nothing clears the flag, so the design is not left in preview
			// state.
			if(isPreview && !bpToUpgrade.upgraded)
			{
				this.isPreview = false;
			}
			OnBlueprintUpgraded();
		}

		/// <summary>
		/// oldWeapons and newWeapons are shallow copies of the two slot lists, filled only when
		/// weapons changed or regeneration was asked for.
		/// </summary>
		[GameDataAttribute]
		public struct UpgradedWeaponData
		{
			public List<WeaponSlot> oldWeapons;
			public List<WeaponSlot> newWeapons;
			public bool hasChanged;
		}

		[GameDataAttribute]
		public struct UpgradedModuleData
		{
			public ShipModule previousModule;
			public ShipModule newModule;
		}

		/// <summary>
		/// Without regenerate, hasChanged is true exactly when the successor flagged
		/// upgradedWeapons. With regenerate, the lists are compared by length, and for equal
		/// lengths slot by slot on cost with modifiers, module and count.
		/// </summary>
		public UpgradedWeaponData GetUpgradedWeapons(ShipBlueprint upgradedBlueprint, bool regenerate = false)
		{
			UpgradedWeaponData v;
			v.oldWeapons = null;
			v.newWeapons = null;
			v.hasChanged = false;
			if (upgradedBlueprint.upgradedWeapons || regenerate)
			{
				v.oldWeapons = weapons.ToList();
				v.newWeapons = upgradedBlueprint.weapons.ToList();
				if (regenerate)
				{
					v.hasChanged |= v.oldWeapons.Count != v.newWeapons.Count;

					if (!v.hasChanged)
					{
						for (int i = 0; i < v.oldWeapons.Count; i++)
						{
							v.hasChanged |= !(GetCostWithMods(v.oldWeapons[i]) == GetCostWithMods(v.newWeapons[i]));
							v.hasChanged |= v.oldWeapons[i].module != v.newWeapons[i].module;
							v.hasChanged |= v.oldWeapons[i].count != v.newWeapons[i].count;
						}
					}
				}
				else
				{
					v.hasChanged = true;
				}
			}
			return v;
		}

		/// <summary>
		/// The core slots are compared by reference, so only real module swaps are listed. Specials
		/// are compared by index, and a missing side gives null. Example: old [A, B] and new [A, C,
		/// D] yield (B→C) and (null→D).
		/// </summary>
		public List<UpgradedModuleData> GetUpgradedModules(ShipBlueprint upgradedBlueprint)
		{
			List<UpgradedModuleData> modules = new List<UpgradedModuleData>();
			if(armor != upgradedBlueprint.armor)
			{
				UpgradedModuleData data;
				data.previousModule = armor;
				data.newModule = upgradedBlueprint.armor;
				modules.Add(data);
			}
			if (shield != upgradedBlueprint.shield)
			{
				UpgradedModuleData data;
				data.previousModule = shield;
				data.newModule = upgradedBlueprint.shield;
				modules.Add(data);
			}
			if (engine != upgradedBlueprint.engine)
			{
				UpgradedModuleData data;
				data.previousModule = engine;
				data.newModule = upgradedBlueprint.engine;
				modules.Add(data);
			}

			if (computer != upgradedBlueprint.computer)
			{
				UpgradedModuleData data;
				data.previousModule = computer;
				data.newModule = upgradedBlueprint.computer;
				modules.Add(data);
			}
			// Looping to the longer list's length lets additions and removals appear as entries
			// with a null side.
			int max = Math.Max(specials.Count, upgradedBlueprint.specials.Count);
			for (int i = 0; i < max; i++)
			{
				if(i > specials.Count - 1 || i > upgradedBlueprint.specials.Count - 1 || specials[i] != upgradedBlueprint.specials[i])
				{
					UpgradedModuleData v;
					v.previousModule = i < specials.Count ? specials[i] : null;
					v.newModule = i < upgradedBlueprint.specials.Count ? upgradedBlueprint.specials[i] : null;
					modules.Add(v);
				}
			}
			return modules;
		}

		/// <summary>
		/// The upgrade pipeline: fresh hull space first, then core systems, then specials
		/// (template-driven or kept as they are), then point defense and bombs in template mode,
		/// then weapons. Each step subtracts its size. The version goes up only if something
		/// changed, and ApplyMiniaturization reprices the result.
		/// </summary>
		public void AssignUpgrades()
		{
			upgraded = false;
			availableSpace = GetHullTotalSpace(owner);
			float originalSpace = availableSpace;
			List<WeaponSlot> old = weapons.ToList(); // copy old weapons - if the upgrade fails we use whatever used to be there
			weapons.Clear();

			// Core systems pick first, so later steps only get what they leave.
			availableSpace -= UpgradeBaseSystems();

			// If the core systems fill the whole hull, every special is removed instead of being
			// fitted.
			if (availableSpace > 0)
			{
				if (useTemplate)
				{
					availableSpace -= UpgradeSpecialSystems();
				}
				else
				{
					availableSpace -= this.GetSpecialsSpace();
				}
			}
			else
			{
				specials.Clear();
			}
			// Space used so far by the core systems and specials. Example: total 100, core 40,
			// specials 15 gives a delta of 55, so the weapon steps start from 45.
			var delta = originalSpace - availableSpace;
			availableSpace = GetHullTotalSpace(owner);
			availableSpace -= delta;
			// Point defense and bomb payload have their own steps only in template mode. In user
			// mode, those slots are rebuilt with the other weapons from the old list.
			if(useTemplate)
			{
				if (availableSpace > 0)
				{
					availableSpace -= UpgradePointDefense(old);
				}

				if (availableSpace > 0)
				{
					availableSpace -= UpgradeBombPayload(old);

				}
			}

			if (availableSpace > 0)
			{
				availableSpace -= UpgradeWeaponSlots(old, useTemplate);

			}
			// Weapons count as changed if the slot count differs, or if any index has a different
			// module key or count.
			if(old.Count != weapons.Count)
			{
				upgradedWeapons = true;
			}
			else
			{
				for (int i = 0; i < weapons.Count; i++)
				{
					if (old[i].module.key != weapons[i].module.key || old[i].count != weapons[i].count)
					{
						upgradedWeapons = true;
						break;
					}
				}
			}

			if (upgradedWeapons)
			{
				upgraded = true;
			}
			// A changed design goes up one version. A new design is reset to version 1 instead.
			if (upgraded)
			{
				progressId++;
				if (isNew)
				{
					progressId = 1;
				}
			}

			// Below version 2 nothing counts as upgraded, so a first design (version 1) never
			// reports an upgrade even if its modules changed.
			if (progressId < 2)
			{
				upgraded = false;
				upgradedWeapons = false;
			}
			ApplyMiniaturization();
		}

		/// <summary>
		/// Sizes come from the owner's shipBuilder, which may differ from the raw GetSize used by
		/// GetSpecialsUsedSpace.
		/// </summary>
		private float GetSpecialsSpace()
		{
			float baseSpace = 0f;
			foreach (ShipModule module in specials)
			{
				baseSpace += owner.shipBuilder.GetSize(this.hull, module);
			}
			return baseSpace;
		}

		/// <summary>
		/// Each core slot goes through the same rule, in the order armor, shield, engine, computer.
		/// If the current module does not match the template entry by subtype or slot key, the best
		/// module for its slot key is picked. Otherwise a template module key is used directly if
		/// the owner may use it, and a template subtype gets the best fitting module. Each later
		/// slot only gets the space left after the earlier ones.
		/// </summary>
		private float UpgradeBaseSystems()
		{
			float baseSpace = 0f;
			ShipModule newArmor = null;
			// The shipBuilder is asked for the best armor that fits the space still free.
			if (armor != null && (template.armor == null || (template.armor != armor.subType && template.armor != armor.slot.key))) // player does not want the same template layout
			{
				newArmor = owner.shipBuilder.GetBestModule(hull, availableSpace, armor.slot.key);
			}
			else if (template.armor != null)
			{
				// A template entry naming an exact module is used without a size check. A major
				// civilization must already know it, while other owners get it unconditionally.
				if (ShipModule.Has(template.armor))
				{
					if(!owner.IsMajorCivilization() || owner.knownShipModules.Any(m => m.key == template.armor))
					{
						newArmor = ShipModule.Get(template.armor);
					}
				}
				else
				{
					newArmor = owner.shipBuilder.GetBestModule(hull, availableSpace, template.armor);
				}
			}

			// Any swap, including to or from null, marks the design as upgraded.
			if (newArmor != armor)
			{
				upgraded = true;
				armor = newArmor;
			}
			if(armor != null)
			{
				baseSpace += owner.shipBuilder.GetSize(this.hull, this.armor);
			}

			// The shield budget is the free space minus the armor just placed.
			ShipModule newShield = null;
			if (shield != null && (template.shield == null || (template.shield != shield.subType && template.shield != shield.slot.key))) // player does not want the same template layout
			{
				newShield = owner.shipBuilder.GetBestModule(hull, availableSpace - baseSpace, shield.slot.key);
			}
			else if (template.shield != null)
			{
				if (ShipModule.Has(template.shield))
				{
					if (!owner.IsMajorCivilization() || owner.knownShipModules.Any(m => m.key == template.shield))
					{
						newShield = ShipModule.Get(template.shield);
					}
				}
				else
				{
					newShield = owner.shipBuilder.GetBestModule(hull, availableSpace - baseSpace, template.shield);
				}
			}

			if (newShield != shield)
			{
				upgraded = true;
				shield = newShield;
			}
			if (shield != null)
			{
				baseSpace += owner.shipBuilder.GetSize(this.hull, this.shield);
			}

			ShipModule newEngine = null;
			if (engine != null && (template.drive == null || (template.drive != engine.subType && template.drive != engine.slot.key))) // player does not want the same template layout
			{
				newEngine = owner.shipBuilder.GetBestModule(hull, availableSpace - baseSpace, engine.slot.key);
			}
			else if (template.drive != null)
			{
				if (ShipModule.Has(template.drive))
				{
					if (!owner.IsMajorCivilization() || owner.knownShipModules.Any(m => m.key == template.drive))
					{
						newEngine = ShipModule.Get(template.drive);
					}
				}
				else
				{
					newEngine = owner.shipBuilder.GetBestModule(hull, availableSpace - baseSpace, template.drive);
				}
			}

			if (newEngine != engine)
			{
				upgraded = true;
				engine = newEngine;
			}
			if (engine != null)
			{
				baseSpace += owner.shipBuilder.GetSize(this.hull, this.engine);
			}

			ShipModule newComputer = null;
			if (computer != null && (template.computer == null || (template.computer != computer.subType && template.computer != computer.slot.key))) // player does not want the same template layout
			{
				newComputer = owner.shipBuilder.GetBestModule(hull, availableSpace - baseSpace, computer.slot.key);
			}
			else if (template.computer != null)
			{
				if (ShipModule.Has(template.computer))
				{
					if (!owner.IsMajorCivilization() || owner.knownShipModules.Any(m => m.key == template.computer))
					{
						newComputer = ShipModule.Get(template.computer);
					}
				}
				else
				{
					newComputer = owner.shipBuilder.GetBestModule(hull, availableSpace - baseSpace, template.computer);
				}
			}

			if (newComputer != computer)
			{
				upgraded = true;
				computer = newComputer;
			}
			if (computer != null)
			{
				baseSpace += owner.shipBuilder.GetSize(this.hull, this.computer);
			}

			return baseSpace;
		}

		/// <summary>
		/// Template specials are placed first, in template order. Each is skipped if the owner has
		/// not learned it, if it does not fit, or if its category is taken. Old specials not in the
		/// template are then kept where they still fit. Both passes stop at maxSlots, and a
		/// different count or order marks an upgrade.
		/// </summary>
		private float UpgradeSpecialSystems()
		{ 
			ShipBlueprint shipBp = this;
			float baseSpace = 0f;
			//just to be safe...
			int maxSlots = template.maxSlots > 0 ? Math.Min(template.maxSlots, this.hull.specialSlots) : this.hull.specialSlots;
			ShipModule[] old = new ShipModule[specials.Count];
			specials.CopyTo(old);
			specials.Clear();

			// specials is cleared above, so IsSpecialCategoryFilled only sees modules placed in
			// this pass.
			for (int i = 0; i < template.specials.Count; i++)
			{
				if (specials.Count == maxSlots)
				{
					break; // The Template allows more special systems than this hull has
				}

				// Independent, pirate and major civilizations may only fit specials they know;
				// other owners get the template's specials regardless.
				if ((owner is IndependentCivilization || owner is PirateCivilization || owner.IsMajorCivilization()) && !owner.knownShipModules.Any(m => m.key == template.specials[i].key))
				{
					continue;
				}
				ShipModule module = template.specials[i];
				bool categoryFilled = shipBp.IsSpecialCategoryFilled(module, null);
				if ((availableSpace - baseSpace < owner.shipBuilder.GetSize(this.hull, module)) || categoryFilled == true)
				{
					continue;
				}
				specials.Add(module);
				baseSpace += owner.shipBuilder.GetSize(this.hull, module);
			}
			// Old specials the template also lists were already handled above, so they are skipped
			// here.
			foreach (ShipModule sm in old)
			{
				if (specials.Count == maxSlots)
				{
					break;
				}
				if (template.specials.Any(s => s.key == sm.key))
				{
					continue;
				}
				if (availableSpace - baseSpace < owner.shipBuilder.GetSize(this.hull, sm) || shipBp.IsSpecialCategoryFilled(sm, null) == true)
				{
					continue;
				}
				specials.Add(sm);
				baseSpace += owner.shipBuilder.GetSize(this.hull, sm);
			}
			// With equal counts, the order is compared; the same specials in a new order still
			// count as an upgrade.
			if (old.Length != specials.Count)
			{
				upgraded = true;
			}
			else
			{
				for (int i = 0; i < specials.Count; i++)
				{
					upgraded |= specials[i] != old[i];
				}
			}
			return baseSpace;
		}

		/// <summary>
		/// Takes the old slot whose module matches the template's point-defense entry, keeping its
		/// modifiers and facing. The point-defense modifier is always added, except for special
		/// point-defense modules, which lose it again below. The quantity comes from the old slot,
		/// or from the template when the template default is used.
		/// </summary>
		private float UpgradePointDefense(List<WeaponSlot> oldWeapons)
		{
			float baseSpace = 0f;
			ShipModule newPointDefense = null;
			TacticalShip.Side facing = TacticalShip.Side.Any;
			int quantity = 0;
			List<ShipModuleModType> mods = new List<ShipModuleModType>();
			// Matches by subtype or exact key, because a template entry may name either.
			WeaponSlot old = oldWeapons.Where(w => w.module.subType == template.pointDefense || w.module.key == template.pointDefense).FirstOrDefault();
			if (old != null)
			{
				if (old.enabledMods != null)
				{
					mods.AddRange(old.enabledMods);
				}
			}
			// The modifier is added only once, even if the old slot already carried it.
			if (!mods.Any(mod => mod.key == "modifier_point_defense"))
			{
				mods.Add(ShipModuleModType.Get("modifier_point_defense"));
			}
			if (old != null && (template.pointDefense == null || (template.pointDefense != old.module.subType && template.pointDefense != old.module.key))) // player does not want the same template layout
			{
				quantity = old.count;
				// restrictedToQuantity is true, so only a module whose full quantity fits is
				// accepted.
				newPointDefense = GetBestFittingWeapon(availableSpace, old.module.subType, quantity, mods, facing, true);
				facing = old.facing;
			}
			else if (template.pointDefense != null)
			{
				// We are using the template default - but we try to get that module not the old module we had
				if (!ShipModule.Has(template.pointDefense))
				{
					newPointDefense = GetBestFittingWeapon(availableSpace, template.pointDefense, template.pointDefenseQuantity, mods, facing, true);
				}
				else if (!owner.IsMajorCivilization() || owner.knownShipModules.Any(m => m.key == template.pointDefense))
				{
					// A known module key is used with the template quantity and no size check.
					newPointDefense = ShipModule.Get(template.pointDefense);
				}
				quantity = template.pointDefenseQuantity;
			}

			WeaponSlot slot = null;
			if (newPointDefense != null)
			{
				// Special point-defense modules do their job without the modifier, so it is
				// removed from their slot.
				if (newPointDefense.isSpecialPointDefense)
				{
					mods.RemoveAll(m => m.key == "modifier_point_defense");
				}
				// A new or different module marks the weapons as upgraded, while a changed count
				// alone does not.
				if(old == null || old.module != newPointDefense)
				{
					upgradedWeapons = true;
				}

				slot = new WeaponSlot();
				slot.module = newPointDefense;
				slot.count = quantity;
				slot.facing = facing;
				slot.enabledMods = new List<ShipModuleModType>();
				slot.enabledMods.AddRange(mods);
				slot.CalculateFactors();
			}
			if (slot != null)
			{
				weapons.Add(slot);
				baseSpace += GetSizeWithMods(slot);
			}
			return baseSpace;
		}

		/// <summary>
		/// Same rules as UpgradePointDefense, but for the bomb payload and without adding a
		/// point-defense modifier.
		/// </summary>
		private float UpgradeBombPayload(List<WeaponSlot> oldWeapons)
		{
			float baseSpace = 0f;
			ShipModule newPayload = null;
			TacticalShip.Side facing = TacticalShip.Side.Any;
			int quantity = 0;
			List<ShipModuleModType> mods = new List<ShipModuleModType>();
			WeaponSlot old = oldWeapons.Where(w => w.module.subType == template.bombPayload || w.module.key == template.bombPayload).FirstOrDefault();
			if (old != null)
			{
				if (old.enabledMods != null)
				{
					mods.AddRange(old.enabledMods);
				}
			}
			// The old payload's modifiers are kept, and its facing applies only on the path that
			// reuses the old slot.
			if (old != null && (template.bombPayload == null || (template.bombPayload != old.module.subType && template.bombPayload != old.module.key))) // player does not want the same template layout
			{
				quantity = old.count;
				newPayload = GetBestFittingWeapon(availableSpace, old.module.subType, quantity, mods, facing, true);
				facing = old.facing;
			}
			else if (template.bombPayload != null)
			{
				// We are using the template default - but we try to get that module not the old module we had
				if (!ShipModule.Has(template.bombPayload))
				{
					newPayload = GetBestFittingWeapon(availableSpace, template.bombPayload, template.bombPayloadQuantity, mods, facing, true);
				}
				else if (!owner.IsMajorCivilization() || owner.knownShipModules.Any(m => m.key == template.bombPayload))
				{
					newPayload = ShipModule.Get(template.bombPayload);

				}
				quantity = template.bombPayloadQuantity;
			}

			WeaponSlot slot = null;
			if (newPayload != null)
			{
				if(old == null || old.module != newPayload)
				{
					upgradedWeapons = true;
				}
				slot = new WeaponSlot();
				slot.module = newPayload;
				slot.count = quantity;
				slot.facing = facing;
				slot.enabledMods = new List<ShipModuleModType>();
				slot.enabledMods.AddRange(mods);
				slot.CalculateFactors();

			}

			if (slot != null)
			{
				weapons.Add(slot);
				// Only one payload slot is ever built, so its size is the step's whole space use.
				baseSpace = GetSizeWithMods(slot);
			}
			return baseSpace;
		}

		/// <summary>
		/// Each modifier adds base size × its sizeFactor. The sum is scaled by miniaturization and
		/// count, and energy weapons are then scaled by the hyper-x capacitors if fitted. Example:
		/// size 4, two mods at 0.25 gives 6; × 0.8 gives 4.8; × 3 units gives 14.4; × 0.75 gives
		/// 10.8.
		/// </summary>
		public float GetSizeWithMods(WeaponSlot slot)
		{
			float mod = 0f;
			float modSize = 0f;
			if (slot.enabledMods != null && slot.enabledMods.Count > 0)
			{
				foreach (ShipModuleModType _mod in slot.enabledMods)
				{
					if (_mod == null)
					{
						continue;
					}
					modSize += slot.GetSize(hull) * _mod.sizeFactor;
				}
			}
			float baseSize = (slot.GetSize(hull) + modSize) * owner.GetMiniaturizationSpaceModifier(slot.module);
			mod += baseSize * slot.count;
			float modifier = 1f;
			// The capacitor factor comes from the fitted module itself, not from the registry
			// entry.
			if(slot.IsEnergyWeapon() && HasSpecialModule("shipmodule_hyperx_capacitors"))
			{
				modifier = GetSpecialModule("shipmodule_hyperx_capacitors").energyWeaponSizeFactor;
			}
			return mod * modifier;
		}

		/// <summary>
		/// Each modifier's surcharge is floored on its own before the total is scaled and floored
		/// again. Example: cost 10, two mods at 0.15 give floor(1.5) = 1 each, so 12 × 0.9
		/// miniaturization × 2 units = 21.6, which floors to 21. No resource modifier is applied
		/// here.
		/// </summary>
		public float GetCostWithMods(WeaponSlot slot, bool hasResource = true)
		{
			float mod = 0f;
			if (slot.enabledMods != null && slot.enabledMods.Count > 0)
			{
				foreach (ShipModuleModType _mod in slot.enabledMods)
				{
					if (_mod == null)
					{
						continue;
					}
					mod += (float)Math.Floor(slot.GetCost(hull) * _mod.costFactor);
				}
			}
			// hasResource false skips the miniaturization factor and prices the raw cost × count.
			mod = (float)Math.Floor((slot.GetCost(hull) + mod) * (hasResource ? owner.GetMiniaturizationCostModifier(slot.module) : 1f) * slot.count);
			return mod;
		}

		/// <summary>
		/// Template mode spreads the free space over the template's weapon slots. User mode first
		/// tries to refit each old slot with the best module of its subtype. If any slot cannot be
		/// refilled, that attempt is discarded and the old slot sizes are used as budgets instead.
		/// </summary>
		private float UpgradeWeaponSlots(List<WeaponSlot> oldWeapons, bool useTemplate)
		{
			float baseSpace = 0f;

			if (useTemplate)
			{
				baseSpace = UpgradeWeaponSlotsFromInfo(GenerateWeaponSlotInfoFromTemplate(template.weaponSlots));
			}
			else
			{
				baseSpace = UpgradeWeaponSlotsFromUser(oldWeapons);
				// The slot counts differ only when some old slot found no fitting module.
				if (oldWeapons.Count != weapons.Count)
				{
					weapons.Clear();
					baseSpace = UpgradeWeaponSlotsFromInfo(GenerateWeaponSlotInfoFromUserDesign(oldWeapons));
				}
			}
			return baseSpace;
		}

		/// <summary>
		/// sizeShare means a fraction of availableSpace in template mode and an absolute space
		/// budget in user mode. Both generators set slotCount to 1, so each info yields one module
		/// type.
		/// </summary>
		public struct WeaponSlotInfo
		{
			public string subType;
			public float sizeShare;
			public int slotCount;
			public TacticalShip.Side facing;
			public List<ShipModuleModType> modifiers;
			public bool prioritizeMods;
		}

		/// <summary>
		/// Each template slot gets its priority's share of its subtype's share of the space.
		/// Example: beam priorities 2 and 1 plus missile 1 give beam 3/4, so the beam slots get 0.5
		/// and 0.25 and the missile slot 0.25. Subtypes a major civilization has not learned are
		/// left out.
		/// </summary>
		private List<WeaponSlotInfo> GenerateWeaponSlotInfoFromTemplate(List<ShipBlueprintTemplate.WeaponSlotTemplate> wsTemplates)
		{
			Dictionary<string, float> maxSpaceforDict = GenerateMaxSpaceDictionary(wsTemplates);
			List<WeaponSlotInfo> wsInfos = new List<WeaponSlotInfo>();
			foreach (ShipBlueprintTemplate.WeaponSlotTemplate wsTemplate in wsTemplates)
			{
				if (maxSpaceforDict.ContainsKey(wsTemplate.subType))
				{
					WeaponSlotInfo info = new WeaponSlotInfo();
					info.facing = wsTemplate.facing;
					info.prioritizeMods = wsTemplate.prioritizeMods;
					info.modifiers = new List<ShipModuleModType>();
					info.modifiers.AddRange(wsTemplate.modifiers.Where((string m) => ShipModuleModType.Has(m)).Select((string m) => ShipModuleModType.Get(m)).ToList());
					info.slotCount = 1;
					info.subType = wsTemplate.subType;
					float maxSpaceForSlotType = maxSpaceforDict[wsTemplate.subType];
					// The divisor is the total priority of this subtype only, so the shares of one
					// subtype's slots always add up to that subtype's fraction.
					float sum = wsTemplates.Where(wst => wst.subType == wsTemplate.subType).Sum(p => p.sizePriority);
					info.sizeShare = ((wsTemplate.sizePriority * maxSpaceForSlotType) / sum);
					wsInfos.Add(info);
				}
			}
			return wsInfos;
		}

		/// <summary>
		/// Each old slot's own size becomes the budget for its replacement. Same-subtype slots are
		/// matched by their order of appearance in the old list.
		/// </summary>
		private List<WeaponSlotInfo> GenerateWeaponSlotInfoFromUserDesign(List<WeaponSlot> wSlots)
		{
			Dictionary<string, List<float>> weaponSlotSizesLists = GenerateMaxSpaceDictionary(wSlots);
			Dictionary<string, int> indexReadDict = new Dictionary<string, int>();
			List<WeaponSlotInfo> wsInfos = new List<WeaponSlotInfo>();
			foreach (WeaponSlot wSlot in wSlots)
			{
				WeaponSlotInfo info = new WeaponSlotInfo();
				info.facing = wSlot.facing;
				info.modifiers = new List<ShipModuleModType>();
				info.modifiers.AddRange(wSlot.enabledMods.ToList());
				info.prioritizeMods = true;
				info.subType = wSlot.module.subType;
				info.slotCount = 1;
				// The counter starts at 0 on the first slot of a subtype and goes up by one for
				// each further slot, indexing into that subtype's size list.
				if (indexReadDict.ContainsKey(info.subType))
				{
					indexReadDict[info.subType]++;
				}
				else
				{
					indexReadDict[info.subType] = 0;
				}
				info.sizeShare = weaponSlotSizesLists[wSlot.module.subType][indexReadDict[info.subType]];
				wsInfos.Add(info);
			}
			return wsInfos;
		}

		/// <summary>
		/// For each slot info, modules are picked until its space budget, its slot count or the
		/// hull's weapon slots run out, recording units per module key. Those units are then spread
		/// into slots, and in template mode every ordinary slot is finally grown into any leftover
		/// hull space.
		/// </summary>
		private float UpgradeWeaponSlotsFromInfo(List<WeaponSlotInfo> wsInfos)
		{
			float baseSpace = 0f;
			foreach (WeaponSlotInfo wsInfo in wsInfos)
			{
				float cumulativeSpace = 0f;
				float maxSpaceForSlotType = 0f;
				// Template budgets are a rounded share of free space; for example, 0.25 of 45
				// gives 11.25. User budgets are the old slot size, capped by what is still free.
				if (useTemplate)
				{
					maxSpaceForSlotType = (float)Math.Round(availableSpace * wsInfo.sizeShare, 2);
				}
				else
				{
					maxSpaceForSlotType = Math.Min(availableSpace - baseSpace, wsInfo.sizeShare);
				}
				Dictionary<string, int> quantities = new Dictionary<string, int>();
				bool prioritizedMods = IGNORE_PRIORITIZE_MODS ? false : wsInfo.prioritizeMods;
				// The loop ends when the budget is used, when slotCount module types are chosen,
				// or when the hull has no weapon slots left.
				while (cumulativeSpace < maxSpaceForSlotType && (quantities.Keys.Count < wsInfo.slotCount && hull.weaponSlots - weapons.Count > quantities.Keys.Count))
				{
					ShipModule chosenModule = null;
					// A subtype that is really a module key picks that exact module, and its
					// modifiers are always applied.
					if (ShipModule.Has(wsInfo.subType))
					{
						if (!owner.IsMajorCivilization() || owner.knownShipModules.Any(m => m.key == wsInfo.subType))
						{
							chosenModule = ShipModule.Get(wsInfo.subType);
							prioritizedMods = true;
						}
					}
					else
					{
						// Both candidates are fetched for the remaining budget. If they are the
						// same module, the modifiers come free. If modifiers were wanted but no
						// modified module fits, they are dropped so that something is still
						// fitted.
						ShipModule bestWithMods = GetBestFittingWeapon(maxSpaceForSlotType - cumulativeSpace, wsInfo.subType, 1, wsInfo.modifiers, wsInfo.facing, true);
						ShipModule bestWithoutMods = GetBestFittingWeapon(maxSpaceForSlotType - cumulativeSpace, wsInfo.subType, 1, new List<ShipModuleModType>(), wsInfo.facing, true);
						if (bestWithMods == bestWithoutMods && bestWithMods != null)
						{
							prioritizedMods = true;
						}
						else if (prioritizedMods && bestWithMods == null && bestWithoutMods != null)
						{
							prioritizedMods = false;
						}
						chosenModule = prioritizedMods ? bestWithMods : bestWithoutMods;
					}

					if (chosenModule != null)
					{
						WeaponSlot slot = new WeaponSlot();
						slot.count = 1;
						slot.enabledMods = new List<ShipModuleModType>();
						if (prioritizedMods)
						{
							slot.enabledMods.AddRange(wsInfo.modifiers);
						}
						slot.module = chosenModule;
						slot.facing = wsInfo.facing;
						float space = GetSizeWithMods(slot);
						// Growth: with a budget of 20 and units of 6, the count goes 1, 2, 3, then
						// 4 gives 24 and overflows. The count then steps back to 3, using 18.
						if (cumulativeSpace + space <= maxSpaceForSlotType)
						{
							if (quantities.ContainsKey(chosenModule.key))
							{
								quantities[chosenModule.key]++;
							}
							else if (quantities.Keys.Count < wsInfo.slotCount)
							{
								quantities[chosenModule.key] = 1;
							}
							else
							{
								break;
							}
							// The key's quantity and slot.count move in step while the slot grows,
							// and both are reduced by one afterwards.
							slot.count++;
							quantities[chosenModule.key]++;
							space = GetSizeWithMods(slot);
							while (cumulativeSpace + space <= maxSpaceForSlotType)
							{
								quantities[chosenModule.key]++;
								slot.count++;
								space = GetSizeWithMods(slot);
							}
							quantities[chosenModule.key]--;
							slot.count--;
							cumulativeSpace += GetSizeWithMods(slot);
							continue;
						}
						break;
					}
					else
					{
						// No candidate at all: the budget is overrun on purpose so the loop ends.
						cumulativeSpace += availableSpace;
					}
				}
				List<WeaponSlot> newWeaponSlots = new List<WeaponSlot>();
				// remaining is the total unit count; one unit is consumed per new slot and the
				// rest are handed out below.
				int remaining = quantities.Values.Sum();
				if (remaining > 0)
				{
					// The first pass makes one single-unit slot per chosen key. Modifiers are
					// applied only where OKToAddWeaponMod allows them for that module.
					int startIdx = 0;
					foreach (string modKey in quantities.Keys)
					{
						WeaponSlot slot = new WeaponSlot();
						slot.count = 1;
						slot.enabledMods = new List<ShipModuleModType>();
						if (prioritizedMods && OKToAddWeaponMod(ShipModule.Get(modKey), wsInfo.modifiers))
						{
							slot.enabledMods.AddRange(wsInfo.modifiers);
						}
						slot.facing = wsInfo.facing;
						slot.module = ShipModule.Get(modKey);
						newWeaponSlots.Add(slot);
						remaining--;
					}
					// Extra slots are added only while the info's slotCount and the hull's weapon
					// slots allow.
					while (newWeaponSlots.Count < wsInfo.slotCount && newWeaponSlots.Count + weapons.Count < hull.weaponSlots)
					{
						startIdx = Math.Min(startIdx + 1, quantities.Keys.Count - 1);
						WeaponSlot slot = new WeaponSlot();
						slot.count = 1;
						slot.enabledMods = new List<ShipModuleModType>();
						if (prioritizedMods && OKToAddWeaponMod(ShipModule.Get(quantities.Keys.ElementAt(startIdx)), wsInfo.modifiers))
						{
							slot.enabledMods.AddRange(wsInfo.modifiers);
						}
						slot.facing = wsInfo.facing;
						slot.module = ShipModule.Get(quantities.Keys.ElementAt(startIdx));
						newWeaponSlots.Add(slot);
						remaining--;
					}
					startIdx = 0;
					// The leftover units are spread round-robin onto slots of their own key until
					// each key's slots hold its recorded quantity.
					while (remaining > 0)
					{
						foreach (string modKey in quantities.Keys)
						{
							bool slotFound = false;
							if (quantities[modKey] > newWeaponSlots.Where(s => s.module.key == modKey).Sum(m => m.count))
							{
								for (int j = startIdx; j < newWeaponSlots.Count; j++)
								{
									if (newWeaponSlots[j].module.key == modKey)
									{
										newWeaponSlots[j].count++;
										slotFound = true;
										remaining--;
										startIdx++;
										break;
									}
								}
								if (slotFound)
								{
									continue;
								}
								for (int j = 0; j < newWeaponSlots.Count; j++)
								{
									if (newWeaponSlots[j].module.key == modKey)
									{
										newWeaponSlots[j].count++;
										remaining--;
										startIdx = j + 1;
										break;
									}
								}
							}
						}
					}
					weapons.AddRange(newWeaponSlots);
					foreach (WeaponSlot slot in newWeaponSlots)
					{
						baseSpace += GetSizeWithMods(slot);
						slot.CalculateFactors();
					}
				}
			}

			// Template mode then gives each ordinary slot any space left over by the rounding of
			// shares.
			if (useTemplate)
			{
				foreach (WeaponSlot slot in weapons)
				{
					// Point-defense and payload slots that already reach their template quantity
					// keep their count.
					if ((!string.IsNullOrEmpty(template.pointDefense) && (slot.module.key == template.pointDefense || slot.module.subType == template.pointDefense) && slot.count >= template.pointDefenseQuantity) || (!string.IsNullOrEmpty(template.bombPayload) && (slot.module.key == template.bombPayload || slot.module.subType == template.bombPayload) && slot.count >= template.bombPayloadQuantity))
					{
						continue; // skip point defenses and payloads
					}
					float currentSize = GetSizeWithMods(slot);
					baseSpace -= currentSize;
					// The slot's own size is taken out first, so remaining is the space it could
					// use. Example: available 100, base 90 including this slot at 12 (2 × 6) gives
					// 22. Counts 3 (18) and 4 (24) are tried, the count steps back to 3, and base
					// becomes 96.
					float remainingSpace = availableSpace - baseSpace;
					if (remainingSpace >= currentSize)
					{
						while (remainingSpace >= currentSize)
						{
							slot.count++;
							currentSize = GetSizeWithMods(slot);
						}
						slot.count--;
					}
					baseSpace += GetSizeWithMods(slot);
					slot.CalculateFactors();
				}
			}
			return baseSpace;
		}

		/// <summary>
		/// Each old slot is refitted with the best module of the same subtype that fits one unit,
		/// with the same modifiers and facing. The count then grows up to the old count while it
		/// fits. Slots where no module fits are dropped, which the caller notices from the slot
		/// count.
		/// </summary>
		private float UpgradeWeaponSlotsFromUser(List<WeaponSlot> oldWeapons)
		{
			float baseSpace = 0f;
			// Copy old weapon slots configuration but use the best modules available instead.
			foreach (var weaponSlot in oldWeapons)
			{
				float remaining = availableSpace - baseSpace;
				ShipModule best = GetBestFittingWeapon(remaining, weaponSlot.module.subType, 1, weaponSlot.enabledMods, weaponSlot.facing, true);
				if (best != null)
				{
					WeaponSlot slot = new WeaponSlot();
					slot.count = 1;
					slot.enabledMods = new List<ShipModuleModType>();
					slot.enabledMods.AddRange(weaponSlot.enabledMods);
					slot.module = best;
					slot.facing = weaponSlot.facing;
					float size = GetSizeWithMods(slot);
					bool changed = false;
					// The count can never end above the old count. Old count 3 with room for all:
					// 1→2→3→4, then back to 3. Room for only 2: 1→2→3 overflows, then back to 2.
					while (size <= remaining && slot.count <= weaponSlot.count)
					{
						slot.count++;
						size = GetSizeWithMods(slot);
						changed = true;
					}
					if (changed)
					{
						slot.count--;
						size = GetSizeWithMods(slot);
					}
					weapons.Add(slot);
					baseSpace += GetSizeWithMods(slot);
					slot.CalculateFactors();
				}
			}
			InvalidateCache();
			return baseSpace;
		}

		/// <summary>
		/// Gives each subtype its fraction of the total priority. Example: beam 2 + 1 and missile 1
		/// give beam 0.75 and missile 0.25. For a major civilization, subtypes it has not learned
		/// by subtype or key are left out, so the known ones share the whole space.
		/// </summary>
		private Dictionary<string, float> GenerateMaxSpaceDictionary(List<ShipBlueprintTemplate.WeaponSlotTemplate> templateSlots)
		{
			Dictionary<string, float> quantityPerType = new Dictionary<string, float>();
			int totalSum = 0;
			foreach (ShipBlueprintTemplate.WeaponSlotTemplate wst in templateSlots)
			{
				// Non-major owners get every template subtype whether or not they know it.
				if(!owner.IsMajorCivilization() || owner.knownShipModules.Any(m => m.subType == wst.subType || m.key == wst.subType))
				{
					if (quantityPerType.ContainsKey(wst.subType))
					{
						quantityPerType[wst.subType] += wst.sizePriority;
					}
					else
					{
						quantityPerType[wst.subType] = wst.sizePriority;
					}
					totalSum += wst.sizePriority;
				}
			}
			List<string> weaponSubTypes = quantityPerType.Keys.ToList();
			foreach (string weaponSubType in weaponSubTypes)
			{
				quantityPerType[weaponSubType] = quantityPerType[weaponSubType] / totalSum;
			}
			return quantityPerType;
		}

		/// <summary>
		/// Lists each old slot's size under its subtype, in slot order;
		/// GenerateWeaponSlotInfoFromUserDesign reads them back by occurrence index.
		/// </summary>
		private Dictionary<string, List<float>> GenerateMaxSpaceDictionary(List<WeaponSlot> wSlots)
		{
			Dictionary<string, List<float>> slotSizeDict = new Dictionary<string, List<float>>();
			foreach (WeaponSlot slot in wSlots)
			{
				if(!slotSizeDict.ContainsKey(slot.module.subType))
				{
					slotSizeDict[slot.module.subType] = new List<float>();
				}
				slotSizeDict[slot.module.subType].Add(GetSizeWithMods(slot));
			}
			return slotSizeDict;
		}

		private bool CheckUseTemplate(List<WeaponSlot> oldWeapons)
		{
			Dictionary<string, int> quantityPerType = new Dictionary<string, int>();
			bool match = true;
			List<ShipBlueprintTemplate.WeaponSlotTemplate> slots = template.weaponSlots.ToList();
			if (template.bombPayload != null)
			{
				ShipBlueprintTemplate.WeaponSlotTemplate payload = new ShipBlueprintTemplate.WeaponSlotTemplate();
				payload.subType = template.bombPayload;
				payload.slotCount = 1;
				payload.modifiers = new List<string>();
				slots.Insert(0, payload);
			}
			if (template.pointDefense != null)
			{
				ShipBlueprintTemplate.WeaponSlotTemplate pd = new ShipBlueprintTemplate.WeaponSlotTemplate();
				pd.subType = template.pointDefense;
				pd.slotCount = 1;
				pd.modifiers = new List<string>();
				slots.Insert(0, pd);
			}
			foreach (ShipBlueprintTemplate.WeaponSlotTemplate wst in slots)
			{
				if (quantityPerType.ContainsKey(wst.subType))
				{
					quantityPerType[wst.subType] += wst.slotCount;
				}
				else
				{
					quantityPerType[wst.subType] = wst.slotCount;
				}
			}
			foreach (WeaponSlot slot in oldWeapons)
			{
				if (quantityPerType.ContainsKey(slot.module.key) && quantityPerType[slot.module.key] > 0)
				{
					quantityPerType[slot.module.key]--;
					continue;
				}
				if (quantityPerType.ContainsKey(slot.module.subType) && quantityPerType[slot.module.subType] > 0)
				{
					quantityPerType[slot.module.subType]--;
					continue;
				}
				match = false;
				break;
			}
			return match;
		}

		/// <summary>
		/// Owners that are not major civilizations may always use modifiers, as may a lone
		/// point-defense modifier. Otherwise the module must be one the owner has unlocked
		/// modifiers for.
		/// </summary>
		private bool OKToAddWeaponMod(ShipModule module, List<ShipModuleModType> mods)
		{
			if(!(this.owner is MajorCivilization))
			{
				return true;
			}
			if(mods.Count == 1 && mods[0].key == "modifier_point_defense")
			{
				return true;
			}
			return owner.knownModulesWithModifiersEnabled.Contains(module);
		}

		/// <summary>
		/// Filters the owner's known weapons of the subtype by modifier rules and sorts them by
		/// research cost, then by cost, both descending. It then asks the shipBuilder for the i-th
		/// best candidate, moving to the next until one fits or the builder reports no further
		/// match. It returns null when the last candidate tried does not fit.
		/// </summary>
		private ShipModule GetBestFittingWeapon(float spaceToUse, string shipModuleSubType, int desiredQuantity, List<ShipModuleModType> mods, TacticalShip.Side facing, bool restrictedToQuantity = false)
		{
			int i = 0;
			// The size starts above the budget so the loop runs at least once.
			float size = spaceToUse + 1;
			ShipModule w = null;
			int quantity = 0;
			bool checked2Match = false;
			// Only weapon-slot modules of exactly this subtype are candidates.
			List<ShipModule> knownWeapons = owner.knownShipModules.Where(m => m.slot.key == "shipslot_weapon" && m.subType == shipModuleSubType).ToList();
			if (mods != null && mods.Count > 0)
			{
				// For these four owner kinds, modifiers are limited to modules unlocked for them.
				// A lone point-defense modifier is exempt.
				if (owner is MajorCivilization || owner is AntaranCivilization || owner is PirateCivilization || owner is IndependentCivilization)
				{
					if (!mods.Count.Equals(1) || !mods[0].key.Equals("modifier_point_defense"))
					{
						knownWeapons.RemoveAll(m => !owner.knownModulesWithModifiersEnabled.Contains(m));
					}
				}
				for (int j = 0; j < mods.Count; j++)
				{
					int k = knownWeapons.Count;
					while (--k >= 0)
					{
						// The list is walked backwards so RemoveAt does not skip entries. Special
						// point-defense modules stay even though the point-defense modifier is not
						// in their accepted list.
						if (knownWeapons[k].isSpecialPointDefense && mods[j].key == "modifier_point_defense")
						{

						}
						else if (owner is MajorCivilization || owner is AntaranCivilization || owner is PirateCivilization || owner is IndependentCivilization)
						{
							if (!knownWeapons[k].weaponType.acceptedModifiers.Contains(mods[j].key))
							{
								knownWeapons.RemoveAt(k);
							}
						}
					}
				}
			}
			// The most researched module comes first, so index 0 asks for the most advanced
			// candidate.
			knownWeapons = knownWeapons.OrderByDescending(o => o.GetResearchCost(owner)).ThenByDescending(o => o.GetCost(hull)).ToList();
			// checked2Match, set by the shipBuilder, ends the search even if the candidate is
			// still too big.
			while (size > spaceToUse && !checked2Match)
			{
				quantity = desiredQuantity;
				w = owner.shipBuilder.GetBestWeaponModule(hull, shipModuleSubType, i, mods, knownWeapons, out checked2Match);
				if (w != null)
				{
					WeaponSlot sl = new WeaponSlot();
					sl.facing = facing;
					sl.count = quantity;
					sl.enabledMods = mods;
					sl.module = w;
					size = GetSizeWithMods(sl);
					// When the quantity is not fixed, it shrinks until it fits. Example: 3 units
					// of 5 in a budget of 12 drop to 2 units (10). The shrunken count is not
					// returned, only the module.
					while (!restrictedToQuantity && size > spaceToUse && quantity > 1)
					{
						sl.count--;
						size = GetSizeWithMods(sl);
					}
				}
				i++;
			}
			// A candidate that still does not fit is never returned.
			if (size > spaceToUse)
			{
				w = null;
			}
			return w;
		}

		/// <summary>
		/// Recomputes free space from scratch: hull space minus the miniaturized size of every
		/// weapon, special and core module. It also refreshes the scanner bonus and slot factors,
		/// then invalidates the cache. productionCost is not touched.
		/// </summary>
		public void OnBlueprintUpgraded()
		{
			scannerRangeBonus = CalculateScannerRangeBonus();
			float usedSpace = 0f;
			availableSpace = GetHullTotalSpace(owner);
			foreach (WeaponSlot ws in weapons)
			{
				usedSpace += GetSizeWithMods(ws);
				ws.CalculateFactors();
			}
			foreach (ShipModule special in specials)
			{
				usedSpace += special.GetSize(hull) * owner.GetMiniaturizationSpaceModifier(special);
			}
			if (shield != null)
			{
				usedSpace += shield.GetSize(hull) * owner.GetMiniaturizationSpaceModifier(shield);
			}
			if (engine != null)
			{
				usedSpace += engine.GetSize(hull) * owner.GetMiniaturizationSpaceModifier(engine);
			}
			if (computer != null)
			{
				usedSpace += computer.GetSize(hull) * owner.GetMiniaturizationSpaceModifier(computer);
			}
			if (armor != null)
			{
				usedSpace += armor.GetSize(hull) * owner.GetMiniaturizationSpaceModifier(armor);
			}
			availableSpace -= usedSpace;
			InvalidateCache();
		}

		/// <summary>
		/// prevProductionCost and productionCost both take the current priced value, so later
		/// upgrade comparisons start from it.
		/// </summary>
		public void ApplyMiniaturization()
		{
			prevProductionCost = GetProductionCost(universe);
			productionCost = prevProductionCost;
			OnBlueprintUpgraded();
		}

		/// <summary>
		/// Matches front, sides and rear case-insensitively; any other text gives Any.
		/// </summary>
		public static TacticalShip.Side ParseFacing(string facing)
		{
			TacticalShip.Side s;
			switch (facing.ToLower())
			{
				case "front":
					s = TacticalShip.Side.Front;
					break;
				case "sides":
					s = TacticalShip.Side.Sides;
					break;
				case "rear":
					s = TacticalShip.Side.Rear;
					break;
				default:
					s = TacticalShip.Side.Any;
					break;
			}
			return s;
		}

		/// <summary>
		/// Any bit in the argument whose capability holds makes the result true; for example,
		/// COLONIZE | BUILD is true for a builder that cannot colonize.
		/// </summary>
		public bool HasProperty(Property property)
		{
			// Exactly MILITARY is answered from the hull's unarmed flag alone, ignoring fitted
			// weapons. A partial combination such as ATTACK | INVADE takes the bitwise path below.
			if (property == Property.MILITARY)
			{
				return !hull.isUnarmed;
			}
			if ((property & Property.COLONIZE) != Property.NONE && CanColonize())
			{
				return true;
			}
			if ((property & Property.BUILD) != Property.NONE && CanBuild())
			{
				return true;
			}
			if ((property & Property.ATTACK) != Property.NONE && CanAttack())
			{
				return true;
			}
			if ((property & Property.INVADE) != Property.NONE && CanInvade())
			{
				return true;
			}
			if ((property & Property.BOMBARD) != Property.NONE && CanBombard())
			{
				return true;
			}
			if ((property & Property.POPULATE) != Property.NONE && CanDeployPopulation())
			{
				return true;
			}
			if ((property & Property.DESTROY_PLANET) != Property.NONE && CanDestroyPlanets())
			{
				return true;
			}
			if ((property & Property.AUTOEXPLORE) != Property.NONE && CanAutoExplore())
			{
				return true;
			}

			return false;
		}

		public bool CanColonize()
		{
			return hull.canColonize;
		}

		public bool CanTransportMarines()
		{
			return hull.marinesRequired > 0;
		}
		
		public bool CanTransportCivilians()
		{
			return hull.canTransportCivilians;
		}

		public bool CanBuild()
		{
			return hull.canBuild;
		}

		public bool CanAttack()
		{
			CheckCacheDirty();
			return cacheCanAttack;
		}

		public bool CalculateCanAttack()
		{
			return GetAttackRating() > 0;
		}

		public bool CanIncrementPopulation()
		{
			return false;
		}

		public bool CanInvade()
		{
			CheckCacheDirty();
			return cacheCanInvade;
		}

		/// <summary>
		/// A mind-control race can invade with any hull that needs battleship construction, even
		/// without marine capacity.
		/// </summary>
		public bool CalculateCanInvade()
		{
			if((bool)owner.GetRacialPerkValue("perk_mind_control") && hull.battleshipConstructionRequired)
			{
				return true;
			}
			return CanTransportMarines();
		}

		public bool CanMindControl()
		{
			CheckCacheDirty();
			return cacheCanMindControl;
		}

		public bool CalculateCanMindControl()
		{
			return (bool)owner.GetRacialPerkValue("perk_mind_control") && hull.battleshipConstructionRequired;
		}

		/// <summary>
		/// Only the any-bomb question is cached; a specific bomb type is recalculated on each call.
		/// </summary>
		public bool CanBombard(ColonyAttackType type = ColonyAttackType.AnyBomb)
		{
			CheckCacheDirty();
			return (type == ColonyAttackType.AnyBomb) ? cacheCanBombard : CalculateCanBombard(type);
		}

		public bool CalculateCanBombard(ColonyAttackType type = ColonyAttackType.AnyBomb)
		{
			foreach (WeaponSlot w in weapons)
			{
				if(w.module.CanBombard(type))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// One entry per unit, so a slot of 3 bombs contributes the module three times.
		/// </summary>
		public List<ShipModule> GetBombs(ColonyAttackType attackType = ColonyAttackType.AnyBomb)
		{
			List<ShipModule> bombs = new List<ShipModule>();
			foreach (WeaponSlot weapon in weapons)
			{
				if (weapon.module.CanBombard(ColonyAttackType.AnyBomb) && (weapon.module.bombType & attackType) != 0)
				{
					for (int i = 0; i < weapon.count; i++)
					{
						bombs.Add(weapon.module);
					}
				}
			}
			return bombs;
		}

		public bool CanBuildOutpost()
		{
			return hull.canBuildOutpost;
		}

		public bool CanDeployPopulation()
		{
			return CanTransportCivilians();
		}

		public bool CanDestroyPlanets()
		{
			return HasSpecialModule("shipmodule_stellar_converter");
		}

		public bool CanAutoExplore()
		{
			return hull.canAutoExplore;
		}

		public int GetStructureType(int index = 0)
		{
			return 5;
		}

		public bool GetWorkingStatus()
		{
			return true;
		}

		/// <summary>
		/// Equal only for the same runtime type and the same ID, so clones that keep their ID
		/// match.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj.GetType() != GetType())
			{
				return false;
			}
			return ID.Equals((obj as ShipBlueprint).ID);
		}

		public override int GetHashCode()
		{
			return ID;
		}

		/// <summary>
		/// Takes the single best bonus; two specials with 2 and 3 give 3, not 5.
		/// </summary>
		public float CalculateScannerRangeBonus()
		{
			float preWarpScannerRangeBonus = 0.0f;
			foreach (ShipModule specialModule in specials)
			{
				if (specialModule.scannerRangeBonus > preWarpScannerRangeBonus)
				{
					preWarpScannerRangeBonus = specialModule.scannerRangeBonus;
				}
			}
			return preWarpScannerRangeBonus;
		}

		public List<WeaponSlot> GetLasers()
		{
			return weapons.FindAll(p => p.module.subType == "shipmodulesubtype_cannon");
		}

		public List<WeaponSlot> GetNormalFighters()
		{
			return weapons.FindAll(p => p.WeaponType.GetFighterType() == ShipHullType.SquadronType.FIGHTER);
		}

		public List<WeaponSlot> GetBomberFighters()
		{
			return weapons.FindAll(p => p.WeaponType.GetFighterType() == ShipHullType.SquadronType.BOMBER);
		}

		public List<WeaponSlot> GetHeavyFighters()
		{
			return weapons.FindAll(p => p.WeaponType.GetFighterType() == ShipHullType.SquadronType.HEAVY_FIGHTER);
		}

		public List<WeaponSlot> GetDragonParasites()
		{
			return weapons.FindAll(p => p.WeaponType.GetFighterType() == ShipHullType.SquadronType.DRAGON_PARASITE);
		}

		public List<WeaponSlot> GetAllFighters()
		{
			return weapons.FindAll(p => p.WeaponType.GetFighterType() != ShipHullType.SquadronType.NONE);
		}

		public List<WeaponSlot> GetBeams()
		{
			return weapons.FindAll(p => p.module.subType == "shipmodulesubtype_beam");
		}

		public List<WeaponSlot> GetMissiles()
		{
			return weapons.FindAll(p => p.module.subType == "shipmodulesubtype_missile");
		}

		public List<WeaponSlot> GetTorpedoes()
		{
			return weapons.FindAll(p => p.module.subType == "shipmodulesubtype_torpedo");
		}

		public List<WeaponSlot> GetBombWeapons()
		{
			return weapons.FindAll(p => p.module.subType == "shipmodulesubtype_bomb" || p.module.subType == "shipmodulesubtype_biological_bomb");
		}

		/// <summary>
		/// A base-2 logistic curve over a spread of 32. Equal attack and defense give 0.5, while
		/// attack 52 vs defense 20 gives 100 / (1 + 2^−1) ≈ 66.7%.
		/// </summary>
		public float GetEnergyWeaponChanceToHit(float attack, float defense)
		{
			float chanceToHit = 0f;
			float percentageValue = -(attack - defense) / 32f;
			chanceToHit = 100f / (1f + (float)Math.Pow(2.0, (double)percentageValue));
			return chanceToHit / 100f;
		}

		/// <summary>
		/// Same curve over a spread of 16, so it is steeper: a lead of 32 gives 100 / (1 + 2^−2) =
		/// 80%.
		/// </summary>
		public float GetMissileWeaponChanceToHit(float attack, float defense)
		{
			float chanceToHit = 0f;
			float percentageValue = -(attack - defense) / 16f;
			chanceToHit = 100f / (1f + (float)Math.Pow(2.0, (double)percentageValue));
			return chanceToHit / 100f;
		}

		/// <summary>
		/// Without a defense value, SHIP_DUMMY_MISSILE_DEFENSE is used. Attack is the average
		/// missileAttack over missile slots.
		/// </summary>
		public float GetMissileChanceToHit(float? defense = default(float?))
		{
			if (!defense.HasValue)
			{
				defense = SHIP_DUMMY_MISSILE_DEFENSE;
			}
			float chanceToHit = 0f;
			float attack = GetMissileAverageAttack();
			float percentageValue = -(attack - defense.Value) / 16f;
			chanceToHit = 100f / (1f + (float)Math.Pow(2.0, (double)percentageValue));
			return chanceToHit / 100f;
		}

		/// <summary>
		/// Averages per slot, not per unit: slots of 10 × 1 and 20 × 5 give 15.
		/// </summary>
		private float GetMissileAverageAttack()
		{
			float average = 0f;
			foreach (WeaponSlot missile in GetMissiles())
			{
				average += missile.WeaponType.missileAttack;
			}
			if (GetMissiles().Count > 0)
			{
				return average / GetMissiles().Count;
			}
			return 0f;
		}

		/// <summary>
		/// Bombs and point defense are skipped. A fighter bay counts each weapon slot of its
		/// squadron design once, regardless of the bay's count.
		/// </summary>
		public float GetAverageArmorPenetration()
		{
			float sum = 0f;
			int count = 0;
			foreach (var weapon in weapons)
			{
				if (!weapon.module.CanBombard(ColonyAttackType.AnyBomb) && !weapon.IsPointDefense() && !weapon.module.isSpecialPointDefense)
				{
					if (weapon.WeaponType.GetFighterType() != ShipHullType.SquadronType.NONE)
					{
						ShipBlueprint squadBP = owner.availableBaseBlueprints.Find(delegate (ShipBlueprint bp)
						{
							return !bp.IsObsolete() && bp.hull.fighterSquadron == weapon.WeaponType.GetFighterType();
						});
						foreach (WeaponSlot slot in squadBP.weapons)
						{
							sum += slot.ArmorPenetration;
							count++;
						}
					}
					else
					{
						sum += weapon.ArmorPenetration;
						count++;
					}
				}
			}
			if (count > 0)
			{
				return sum / count;
			}
			return 0f;
		}

		private float GetSlotDistribution()
		{
			if (this.weapons.Count <= 0)
			{
				return 0f;
			}
			float normalizingSum = 0f;
			float smallestSum = 0f;
			float currentSum = 0f;
			foreach (WeaponSlot s in this.weapons)
			{
				smallestSum += GetSizeWithMods(s);
			}
			smallestSum /= hull.weaponSlots;
			float leftSlotPartial = 0f;
			float rightSlotPartial = 0f;
			float tempSum = 0f;
			for (int leftSlotIndex = 0; leftSlotIndex < hull.weaponSlots; leftSlotIndex++)
			{
				WeaponSlot leftSlot = this.weapons.ElementAtOrDefault(leftSlotIndex);
				if (leftSlot != null)
				{
					leftSlotPartial = GetSizeWithMods(leftSlot);
				}
				else
				{
					leftSlotPartial = 0f;
				}
				for (int rightSlotIndex = 0; rightSlotIndex < hull.weaponSlots; rightSlotIndex++)
				{
					WeaponSlot rightSlot = this.weapons.ElementAtOrDefault(rightSlotIndex);
					if (rightSlot != null)
					{
						rightSlotPartial = GetSizeWithMods(rightSlot);
					}
					else
					{
						rightSlotPartial = 0f;
					}
					tempSum += Math.Abs(leftSlotPartial - rightSlotPartial);
				}
			}
			currentSum = 1.0f / (float)Math.Pow(2, hull.weaponSlots) * tempSum;
			normalizingSum = (0.5f * (currentSum / smallestSum));
			return 1f + SLOT_BALANCE_VALUE * (1f - normalizingSum);
		}

		public float GetRangeBonus()
		{
			float multiplier = 1.0f;
			foreach (ShipModule special in specials)
			{
				multiplier *= special.rangeBoost;
			}
			return multiplier;
		}

		/// <summary>
		/// The product of every special's damageBoost; specials with 1.1 and 1.2 give 1.32.
		/// </summary>
		public float GetDamageBonus()
		{
			float multiplier = 1.0f;
			foreach (ShipModule special in specials)
			{
				multiplier *= special.damageBoost;
			}
			return multiplier;
		}

		public float GetEnergyWeaponValue(float dps)
		{
			return dps * GetEnergyWeaponChanceToHit((float)GetBeamAttack(), SHIP_DUMMY_BEAM_DEFENSE);
		}

		public float GetMissileValue(float dps)
		{
			return dps * GetMissileChanceToHit();
		}

		/// <summary>
		/// The summed hit chances divided by the number of torpedo slots is their average. Two
		/// slots at 1 and 0.8 scale the DPS by 0.9.
		/// </summary>
		public float GetTorpedoeValue(float dps, float torpedo, float sgtorpedo)
		{
			return dps * (torpedo + sgtorpedo) / GetTorpedoes().Count;
		}

		/// <summary>
		/// With an enemy civilization and ship list, the rating is computed fresh including leader
		/// bonuses; otherwise the cached rating is returned.
		/// </summary>
		public float GetAttackRating(Civilization enemyCiv = null, List<ShipInfo> shipinfos = null)
		{
			if(enemyCiv != null && shipinfos != null)
			{
				return CalculateAttackRating(enemyCiv, shipinfos);
			}
			CheckCacheDirty();
			return cacheAttackRating;
		}

		/// <summary>
		/// Sums DPS in groups: energy weapons (lasers, beams, energy fighter weapons), missiles
		/// (missiles and missile or bomb fighter weapons), torpedoes, and weapon specials. Each
		/// group is scaled by armor penetration against SHIP_DUMMY_RESILIENCE, floored at
		/// TacticalShip.ARMOR_PENETRATION_LOWER_CAP. The groups are then weighted by hit chance,
		/// multiplied by the damage bonus, topped up for range and shield penetration, scaled,
		/// raised to 1 if between 0 and 1, and floored.
		/// </summary>
		public float CalculateAttackRating(Civilization enemyCiv = null, List<ShipInfo> shipinfos = null)
		{
			ShipBlueprint shipBp = this;
			float AttackRating = 0f;
			float cumulativeEnergyWeaponDPS = 0f;
			float cumulativeMissileDPS = 0f;
			float cumulativeTorpedoDPS = 0f;
			float cumulativeOtherWeaponDPS = 0f;
			float shieldPenetratingDPS = 0f;
			float energyWeaponValue = 0f;
			float missileValue = 0f;
			float torpedoHitChance = 0f;
			float semiGuidedTorpedoHitChance = 0f;
			float energyDamageMultiplier = 1f;
			float beamDamageBonus = 0f;
			float missileDamageBonus = 0f;
			float piercing = 0f;
			float missileDamageSpecialBonus = 0f;
			float maxDamageBonus = 0f;
			bool isMonsterEnemy = false;

			// Leader bonuses are read once per distinct fleet among the given ships and turned
			// from percent into fractions; 15 becomes 0.15.
			if(enemyCiv != null && shipinfos != null)
			{
				isMonsterEnemy = enemyCiv is MonsterCivilization;
				List<Fleet> list = new List<Fleet>();
				foreach (ShipInfo item in shipinfos)
				{
					if (list.Contains(item.Reference.GetFleet()))
					{
						continue;
					}
					list.Add(item.Reference.GetFleet());
				}
				beamDamageBonus = FleetHelper.GetLeaderBonus(list, LeaderBonus.TYPE_BEAM_DAMAGE, 0f) / 100f;
				missileDamageBonus = FleetHelper.GetLeaderBonus(list, LeaderBonus.TYPE_MISSILE_DAMAGE, 0f) / 100f;
				missileDamageSpecialBonus = FleetHelper.GetLeaderBonus(list, LeaderBonus.TYPE_MISSILE_DAMAGE_SPECIAL, 0f) / 100f;
				maxDamageBonus = FleetHelper.GetLeaderBonus(list, LeaderBonus.TYPE_WEAPONS_MAX_DAMAGE, 0f) / 100f;
			}
			// The high-energy focus raises lasers and beams only.
			ShipModule shipModule = specials.Find((ShipModule s) => s.key == "shipmodule_highenergy_focus");
			if (shipModule != null)
			{
				energyDamageMultiplier += shipModule.bonusEnergyDamage;
			}
			// Fast missile racks scale missile DPS by 1 + their cooldown reduction; for example,
			// 0.25 gives ×1.25.
			float missileRateMultiplier = 1f;
			if (shipBp.HasSpecialModule("shipmodule_fast_missile_racks"))
			{
				missileRateMultiplier = ShipModule.Get("shipmodule_fast_missile_racks").missileCDreduction + 1f;
			}
			// Cannons used as point defense are left out, while beams below are taken without that
			// filter.
			List<WeaponSlot> laser = GetLasers().FindAll((WeaponSlot p) => !p.IsPointDefense());
			foreach (WeaponSlot w in laser)
			{
				// The penetration factor is penetration / resilience, but never below the lower
				// cap, so weak penetration still counts for something.
				float laserDPS = w.DPS * w.GetFacingEfficiency() * energyDamageMultiplier * Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, (w.ArmorPenetration / SHIP_DUMMY_RESILIENCE));
				cumulativeEnergyWeaponDPS += laserDPS;
				if(w.IsEnveloping())
				{
					// Enveloping slots add a further (shieldDamage − 1) × 0.35 of their DPS; a
					// shieldDamage of 2 adds 35%.
					cumulativeEnergyWeaponDPS += laserDPS * (ShipModuleModType.Get("modifier_enveloping").shieldDamage - 1) * 0.35f;
				}
				if(w.WeaponType.shieldPenetration)
				{
					shieldPenetratingDPS += laserDPS;
				}
			}
			// Beams, unlike lasers, also receive the leader beam and max-damage bonuses.
			foreach (WeaponSlot beam in GetBeams())
			{
				float beamDPS = beam.DPS * beam.GetFacingEfficiency() * energyDamageMultiplier * (beamDamageBonus + maxDamageBonus + 1f) * Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, beam.ArmorPenetration / SHIP_DUMMY_RESILIENCE);
				cumulativeEnergyWeaponDPS += beamDPS;
				if(beam.IsEnveloping())
				{
					cumulativeEnergyWeaponDPS += beamDPS * (ShipModuleModType.Get("modifier_enveloping").shieldDamage - 1) * 0.35f;
				}
				if(beam.WeaponType.shieldPenetration)
				{
					shieldPenetratingDPS += beamDPS;
				}
			}
			// Fighter weapons count at full DPS × drones per group × bays, without facing
			// efficiency or leader bonuses.
			foreach (WeaponSlot fighter in GetAllFighters())
			{
				ShipBlueprint bp = owner.availableBaseBlueprints.Find(delegate (ShipBlueprint curbp)
				{
					return !curbp.IsObsolete() && curbp.template.key != ShipBlueprintTemplate.REPAIR_DRONE && curbp.hull.fighterSquadron == fighter.WeaponType.GetFighterType();
				});
				foreach (WeaponSlot slot in bp.weapons)
				{
					if (slot.module.subType == "shipmodulesubtype_cannon" || slot.module.subType == "shipmodulesubtype_beam")
					{
						cumulativeEnergyWeaponDPS += slot.DPS * fighter.WeaponType.dronesPerGroup * fighter.count * Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, slot.ArmorPenetration / SHIP_DUMMY_RESILIENCE);
					}
					if (slot.module.subType == "shipmodulesubtype_missile" || slot.module.subType == "shipmodulesubtype_bomb")
					{
						cumulativeMissileDPS += slot.DPS * fighter.WeaponType.dronesPerGroup * fighter.count * Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, slot.ArmorPenetration / SHIP_DUMMY_RESILIENCE);
					}
				}
			}
			foreach (WeaponSlot missile in GetMissiles())
			{
				// Against monsters, the special missile leader bonus joins the other missile
				// bonuses.
				if (isMonsterEnemy)
				{
					cumulativeMissileDPS += missile.DPS * missileRateMultiplier * missile.GetFacingEfficiency() * (missileDamageBonus + maxDamageBonus + (missileDamageSpecialBonus + 1f)) * Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, missile.ArmorPenetration / SHIP_DUMMY_RESILIENCE);
				}
				else
				{
					cumulativeMissileDPS += missile.DPS * missileRateMultiplier * missile.GetFacingEfficiency() * (missileDamageBonus + maxDamageBonus + 1f) * Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, missile.ArmorPenetration / SHIP_DUMMY_RESILIENCE);
				}
			}
			// Each torpedo slot adds one hit chance to its kind, semi-guided or plain, and
			// GetTorpedoeValue later averages over the slots.
			foreach (WeaponSlot torpedo in GetTorpedoes())
			{
				if (torpedo.enabledMods.FindAll((ShipModuleModType p) => p.isSemiGuided).Count > 0)
				{
					semiGuidedTorpedoHitChance += SHIP_DUMMY_TORPEDO_HIT_CHANCE_SG;
				}
				else
				{
					torpedoHitChance += SHIP_DUMMY_TORPEDO_HIT_CHANCE;
				}
				cumulativeTorpedoDPS += torpedo.DPS * torpedo.GetFacingEfficiency() * Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, torpedo.ArmorPenetration / SHIP_DUMMY_RESILIENCE);
			}
			// Only specials with a weapon type class are rated, through a temporary slot so DPS
			// and penetration come out as for weapons.
			foreach (ShipModule special in specials)
			{
				if (special.weaponType == null || special.weaponType.className == null)
				{
					continue;
				}
				var slot = new WeaponSlot();
				slot.module = special;
				slot.CalculateFactors();
				float damage = slot.DPS;
				if (special.weaponType.className.Equals("TacticalBlackHole"))
				{
					// Black-hole specials take their damage from the crush weapon type: max damage
					// / duration × (own duration / cooldown) × 2.
					damage = WeaponType.Get("weapontype_black_hole_crush").maxDamage / WeaponType.Get("weapontype_black_hole_crush").duration * (special.weaponType.duration / special.weaponType.tacticalCooldown) * 2;
				}
				// Special DPS is capped at the doomstar hull's hp per cooldown.
				if (damage > ShipHullType.Get("hull_doomstar").hp / special.weaponType.tacticalCooldown)
				{
					damage = ShipHullType.Get("hull_doomstar").hp / special.weaponType.tacticalCooldown;
				}
				// Splash beyond area 1 scales by area² / 25; an area of 10 gives ×4.
				if (special.weaponType.splashArea > 1.0f)
				{
					damage = damage * special.weaponType.splashArea * special.weaponType.splashArea / 25;
				}
				cumulativeOtherWeaponDPS += damage * Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, slot.ArmorPenetration / SHIP_DUMMY_RESILIENCE);
			}
			// Energy DPS is weighted by the hit chance of GetBeamAttack against the fixed beam
			// defense, and missiles by GetMissileChanceToHit.
			energyWeaponValue = GetEnergyWeaponValue(cumulativeEnergyWeaponDPS);
			missileValue = GetMissileValue(cumulativeMissileDPS);
			if (GetTorpedoes().Count > 0)
			{
				piercing = GetTorpedoeValue(cumulativeTorpedoDPS, torpedoHitChance, semiGuidedTorpedoHitChance);
			}
			// An amoeba hull owned by monsters replaces the special-weapon term with the monster's
			// amoeba power.
			if (shipBp.hull.key == "hull_amoeba" && owner is MonsterCivilization)
			{
				cumulativeOtherWeaponDPS = (owner as MonsterCivilization).GetAmoebaPower(0);
			}
			// This sum already contains GetDamageBonus, and CacheValues multiplies the cached
			// result by it again for cacheTotalAttackDamage.
			AttackRating = (energyWeaponValue + missileValue + piercing + cumulativeOtherWeaponDPS) * GetDamageBonus();
			if (GetRangeBonus() > 1f)
			{
				// Example: a range bonus of 1.4 adds 1.4 / 7 = 0.2 of the rating.
				AttackRating += AttackRating * GetRangeBonus() / 7f;
			}
			if (shieldPenetratingDPS > 0f)
			{
				// Shield-penetrating DPS as a share of the weighted total, capped at 0.125, adds
				// that fraction of the energy value.
				AttackRating += Math.Min(shieldPenetratingDPS / (energyWeaponValue + missileValue + piercing + cumulativeOtherWeaponDPS), 0.125f) * energyWeaponValue;
			}
			AttackRating *= ATTACK_RATING_SCALE;
			// A small but positive rating is raised to 1, so CanAttack holds for any armed design.
			if (AttackRating > 0f && AttackRating < 1f)
			{
				AttackRating = 1f;
			}
			return (float)Math.Floor(AttackRating);
		}

		public float GetDefenseRating()
		{
			CheckCacheDirty();
			return cacheDefenseRating;
		}

		/// <summary>
		/// Durability is effective hull × 1.1 plus effective shield. It is divided by the beam hit
		/// chance (weight 0.5) and the missile hit chance (weight 0.25), each hit chance floored at
		/// 0.01, and point-defense value is added. Hit chances of 0.5 and 0.5 give 1.5 ×
		/// durability. The result is scaled, raised to 1 if between 0 and 1, given the amoeba and
		/// range additions, and floored.
		/// </summary>
		public float CalculateDefenseRating()
		{
			ShipBlueprint shipBp = this;
			float CombatValue = 0f;
			// Hull is divided by the penetration factor, so higher armor resilience raises
			// effective hull until the lower cap stops it.
			float effectiveHull = (GetTotalHull() * (1f / Math.Max(TacticalShip.ARMOR_PENETRATION_LOWER_CAP, SHIP_DUMMY_ARMOR_PENETRATION / GetArmorResilience())));
			if (shipBp.HasSpecialModule("shipmodule_automated_repair_unit"))
			{
				ShipModule shipModule = ShipModule.Get("shipmodule_automated_repair_unit");
				// The repair unit adds effective hull × (regeneration / timer) × 20; regeneration
				// 1 every 10 adds 2× effective hull.
				effectiveHull += effectiveHull * (shipModule.hullRegeneration / shipModule.hullRegenerationTimer) * 20f;
			}
			float effectiveShield = 0f;
			if(shield != null)
			{
				// Shield strength is scaled by 1 + factor × (reduction − mean) / mean; with
				// defaults of 1, a reduction of 1.2 gives ×1.2.
				effectiveShield = GetShieldStrength() * (1f + SHIELD_ABSORPTION_FACTOR * ((GetShieldDamageReduction() - SHIELD_MEAN_VALUE) / SHIELD_MEAN_VALUE));
			}
			float durability = effectiveHull * 1.1f + effectiveShield;
			float pointDefenseValue = GetPointDefenseEffectiveness(SHIP_DUMMY_MISSILE_BEAM_DEFENSE, SHIP_DUMMY_MISSILE_HP) * (SHIP_DUMMY_AVERAGE_MISSILE * SHIP_DUMMY_MISSILE_ROUNDS);
			// Clamping each hit chance at 0.01 caps each term's multiplier at 100.
			CombatValue = durability * (1f / Math.Max(GetEnergyWeaponChanceToHit(SHIP_DUMMY_BEAM_ATTACK, GetBeamDefense()), 0.01f)) * 0.5f + durability * (1f / Math.Max(GetMissileWeaponChanceToHit(SHIP_DUMMY_MISSILE_ATTACK, GetMissileDefense()), 0.01f)) * 0.25f + pointDefenseValue;
			float defenseRating = (CombatValue * DEFENSE_RATING_SCALE);
			if (defenseRating > 0f && defenseRating < 1f)
			{
				defenseRating = 1f;
			}
			// The amoeba bonus is added after the minimum-of-1 step, so it is not scaled.
			if (shipBp.hull.key == "hull_amoeba" && owner is MonsterCivilization)
			{
				defenseRating += (owner as MonsterCivilization).GetAmoebaPower(1);
			}
			if (GetRangeBonus() > 1f)
			{
				defenseRating += defenseRating * GetRangeBonus() / 7f;
			}
			return (float)Math.Floor(defenseRating);
		}

		/// <summary>
		/// Without armor, the base resilience is 1; heavy armor multiplies whichever base applies.
		/// </summary>
		public float GetArmorResilience()
		{
			float baseResilience = armor != null ? armor.resilience : 1;
			ShipModule heavyArmor = specials.Find(s => s.key == "shipmodule_heavy_armor");
			baseResilience *= heavyArmor != null ? heavyArmor.resilienceMultiplier : 1f;
			return baseResilience;
		}

		public float GetAvailableSpace()
		{
			return availableSpace;
		}

		/// <summary>
		/// Adds the core, specials and three disjoint weapon groups, so each part counts once.
		/// </summary>
		public float GetUsedSpace()
		{
			float usedSpace = GetCoreUsedSpace();
			usedSpace += GetSpecialsUsedSpace();
			usedSpace += GetBombsUsedSpace();
			usedSpace += GetPDUsedSpace();
			usedSpace += GetWeaponsUsedSpace();
			return usedSpace;
		}

		/// <summary>
		/// Reads the template's hull type, not the hull field; no template means false.
		/// </summary>
		public bool EmpireUnique
		{
			get
			{
				return template != null ? template.shipHullType.empireUnique : false;
			}
		}

		/// <summary>
		/// Bombs and point defense are left out. Direct weapons count one midpoint damage per slot,
		/// with energy weapons raised by the high-energy focus. Fighter bays weight each squadron
		/// weapon by drones per group. Example: a fighter slot of 4 drones at 5 plus a beam at 10
		/// gives (20 + 10) / 5 = 6 before the damage bonus.
		/// </summary>
		public float GetAverageWeaponDamage()
		{
			float sum = 0f;
			int count = 0;
			foreach (var weapon in weapons)
			{
				if (weapon.IsPointDefense() || weapon.module.isSpecialPointDefense || weapon.module.CanBombard(ColonyAttackType.AnyBomb))
				{
					continue;
				}
				if (weapon.WeaponType.GetFighterType() != ShipHullType.SquadronType.NONE)
				{
					ShipBlueprint squadBP = owner.availableBaseBlueprints.Find(delegate (ShipBlueprint bp)
					{
						return !bp.IsObsolete() && bp.hull.fighterSquadron == weapon.WeaponType.GetFighterType();
					});
					foreach (WeaponSlot slot in squadBP.weapons)
					{
						count += weapon.WeaponType.dronesPerGroup;
						sum += ((slot.DamageMax + slot.DamageMin) / 2) * weapon.WeaponType.dronesPerGroup;
					}
				}
				else
				{
					if (weapon.IsEnergyWeapon())
					{
						if (HasSpecialModule("shipmodule_highenergy_focus"))
						{
							sum += ((weapon.DamageMax + weapon.DamageMin) / 2) * (ShipModule.Get("shipmodule_highenergy_focus").bonusEnergyDamage + 1);
						}
						else
						{
							sum += (weapon.DamageMax + weapon.DamageMin) / 2;
						}
						count++;
						continue;
					}
					count++;
					sum += (weapon.DamageMax + weapon.DamageMin) / 2;
				}
			}
			if (sum > 0f && count > 0)
			{
				return (sum / count) * GetDamageBonus();
			}
			return 0f;
		}

		/// <summary>
		/// Point-defense accuracy is (base accuracy + computer bonus) × 100 × the modifier's
		/// accuracy factor, run through the base-2 curve with a spread of 32 against the missiles'
		/// beam defense. Units × chance × average max damage per PD slot × damage factor / missile
		/// hp gives missiles stopped, capped at the number of PD units.
		/// </summary>
		public float GetPointDefenseEffectiveness(float missileBeamDefense = 35, float missileHP = 10)
		{
			float beamAttack = BASE_ENERGY_ACCURACY;
			if (computer != null)
			{
				beamAttack += computer.accuracyBonus;
			}
			float attack = beamAttack * 100 * ShipModuleModType.Get("modifier_point_defense").accuracyFactor;
			float percentageValue = -(attack - missileBeamDefense) / 32f;
			float chanceToHit = 100f / (1f + (float)Math.Pow(2.0, (double)percentageValue));
			chanceToHit /= 100f;
			int countPD = GetPointDefenses().Count;
			if (countPD == 0)
			{
				return 0;
			}
			var totalPD = GetPointDefenses().Sum(p => p.count);
			// Example: 4 units, chance 0.9, average max 5, factor 1, missile hp 10 gives 1.8,
			// below the cap of 4.
			return Math.Min(totalPD * chanceToHit * (GetPointDefenses().Sum(p => p.DamageMax) / countPD) * ShipModuleModType.Get("modifier_point_defense").damageFactor / missileHP, totalPD);
		}

		/// <summary>
		/// The engine's impulse factor places speed between the hull's base and best velocity: base
		/// 2, best 6, factor 0.5 gives 4, scaled by 1 + racial perk. Without an engine, the base
		/// velocity alone is used.
		/// </summary>
		public float GetCombatSpeed()
		{
			float extra = engine != null ? engine.impulseFactor : 0 ;
			return (hull.baseDriveVelocity + extra * (hull.bestDriveVelocity - hull.baseDriveVelocity)) * (1 + (float)owner.GetRacialPerkValue("perk_ship_improvements_combat_speed_bonus"));
		}

		/// <summary>
		/// Base accuracy plus the computer and battle scanner bonuses, then raised by the racial
		/// perk: 20 + 10 + 5 = 35, with a 0.2 perk giving 42.
		/// </summary>
		public float GetBeamAttack()
		{
			float beamAttack = BASE_ENERGY_ACCURACY;
			if (computer != null)
			{
				beamAttack += computer.accuracyBonus;
				
			}
			if (HasSpecialModule("shipmodule_battle_scanner"))
			{
				beamAttack += ShipModule.Get("shipmodule_battle_scanner").accuracyBonus;
			}
			float racialAttackBonus = (float)owner.GetRacialPerkValue("perk_ship_attack");
			beamAttack += (beamAttack * racialAttackBonus);
			return beamAttack;
		}

		/// <summary>
		/// Speed gives ln(speed + 1) × the accuracy modifier, so a speed of 0 gives 0. Non-cloaking
		/// avoidance specials are added, then the racial perk scales the total.
		/// </summary>
		public float GetBeamDefense()
		{
			float beamDefense = 0f;
			beamDefense = (float)Math.Log(GetCombatSpeed() + 1f, Math.E) * TacticalShip.ACCURACY_MODIFIER_BY_SPEED;
			foreach (ShipModule special in specials.FindAll(p => p.avoidance > 0))
			{
				// special case - ignore cloaking
				if (special.key == "shipmodule_cloaking_device")
				{
					continue;
				}
				beamDefense += special.avoidance;
			}
			float racialDefenseBonus = (float)owner.GetRacialPerkValue("perk_ship_defense");
			beamDefense += (beamDefense * racialDefenseBonus);
			return beamDefense;
		}

		/// <summary>
		/// Unlike beam defense, there is no speed term and no racial perk, only non-cloaking
		/// missile avoidance.
		/// </summary>
		public float GetMissileDefense()
		{
			float missileDefense = 0f;
			foreach (ShipModule special in specials.FindAll(p => p.missileAvoidance > 0))
			{
				// special case - ignore cloaking
				if (special.key == "shipmodule_cloaking_device")
				{
					continue;
				}
				missileDefense += special.missileAvoidance;
			}
			return missileDefense;
		}

		/// <summary>
		/// Bomb hit chance in percent / 100 × count per slot; 60% × 3 gives 1.8.
		/// </summary>
		public float GetPayloadValue()
		{
			float bombHitChance = 0f;
			foreach (WeaponSlot weaponSlot in GetBombWeapons())
			{
				bombHitChance += weaponSlot.WeaponType.bombHitChance / 100f * weaponSlot.count;
			}
			return bombHitChance;
		}

		/// <summary>
		/// Sums research costs from the client universe's table by module key. Each weapon slot
		/// counts once, whatever its unit count. The unsigned total is returned as int.
		/// </summary>
		public int GetShipTechCost()
		{
			string armor = string.Empty;
			string shield = string.Empty;
			string computer = string.Empty;
			string drive = string.Empty;
			uint cost = 0;
			if (this.armor != null)
			{
				armor = this.armor.key;
				cost += Client.GetUniverse().researchCosts[armor];
			}
			if (this.computer != null)
			{
				computer = this.computer.key;
				cost += Client.GetUniverse().researchCosts[computer];
			}
			if (this.engine != null)
			{
				drive = this.engine.key;
				cost += Client.GetUniverse().researchCosts[drive];
			}
			if (this.shield != null)
			{
				shield = this.shield.key;
				cost += Client.GetUniverse().researchCosts[shield];
			}
			foreach (WeaponSlot slot in weapons)
			{
				cost += Client.GetUniverse().researchCosts[slot.module.key];
			}
			foreach (ShipModule shipModule in specials)
			{
				cost += Client.GetUniverse().researchCosts[shipModule.key];
			}
			return (int)cost;
		}

		/// <summary>
		/// Get The last upgraded blueprint
		/// </summary>
		public ShipBlueprint FinalUpgrade
		{
			// Walks forward to the newest version; null when this design was never upgraded.
			get
			{
				ShipBlueprint curr = blueprintUpgradedBy;
				while (curr != null && curr.blueprintUpgradedBy != null)
				{
					curr = curr.blueprintUpgradedBy;
				}
				return curr;
			}
		}

		/// <summary>
		/// Walks back to the first version; returns this design's own ID when it has no
		/// predecessor.
		/// </summary>
		public int GetOriginalBlueprintID()
		{
			int originalID = ID;
			ShipBlueprint temp = this.blueprintToUpgrade;
			while(temp != null)
			{
				originalID = temp.ID;
				temp = temp.blueprintToUpgrade;
			}
			return originalID;
		}

		/// <summary>
		/// The random source is taken from the owner with ID + current turn, for a value from 0 up
		/// to the hull's model count minus one. Player-controlled owners and fixed-design hulls
		/// keep the current index.
		/// </summary>
		private int GetModelIdx(Civilization owner)
		{
			int modelIdx = this.modelIdx;
			if (hull.allowedShipDesign && owner.IsAIControlled())
			{
				int modelCount = ShipHullModel.GetModelCount(hull.key);
				modelIdx = owner.GetRandom(this.ID + owner.universe.turn).Next(0, modelCount);
			}
			return modelIdx;
		}

		/// <summary>
		/// Same rule as GetModelIdx, drawing a decal index from 0 to 3.
		/// </summary>
		private int GetDecalIdx(Civilization owner)
		{
			int decalIdx = this.decalIdx;
			if (hull.allowedShipDesign && owner.IsAIControlled())
			{
				decalIdx = owner.GetRandom(this.ID + owner.universe.turn).Next(0, 4);
			}
			return decalIdx;
		}

		/// <summary>
		/// Both missile totals count per unit: 2 slots of 3 missiles with 10 hp give 60.
		/// </summary>
		public float GetMissileTotalHP()
		{
			float totalHP = 0f;
			foreach (WeaponSlot slot in GetMissiles())
			{
				totalHP += slot.WeaponType.weaponHp * slot.count;
			}
			return totalHP;
		}

		public float GetMissileTotalSpeed()
		{
			float totalSpeed = 0f;
			foreach (WeaponSlot slot in GetMissiles())
			{
				totalSpeed += slot.WeaponType.maxVelocity * slot.count;
			}
			return totalSpeed;
		}

		/// <summary>
		/// Before the universe has started, nothing is recomputed now; the next cached getter does
		/// it lazily. Once started, values are refreshed at once.
		/// </summary>
		public void InvalidateCache()
		{
			isDirty = true;
			if(this.universe != null && this.universe.isStarted)
			{
				CheckCacheDirty();
			}
		}

		public void CheckCacheDirty()
		{
			if(!isDirty)
			{
				return;
			}
			isDirty = false;
			CacheValues();
		}

		/// <summary>
		/// Order matters. Hull and shield are cached before the defense rating, and the attack
		/// rating before CanAttack. The getters those methods call see isDirty already false, so
		/// they return fields that must already be filled.
		/// </summary>
		public void CacheValues()
		{
			cacheTotalHull = CalculateTotalHull();
			cacheShieldStrenght = CalculateShieldStrength();
			cacheShieldDamageReduction = CalculateShieldDamageReduction();
			cacheRepairFactor = CalculateRepairFactor();
			cacheAttackRating = CalculateAttackRating();
			// Attack rating × damage bonus; CalculateTotalAttackDamage is not used here.
			cacheTotalAttackDamage = cacheAttackRating * GetDamageBonus();
			cacheDefenseRating = CalculateDefenseRating();
			// CalculateCanAttack reads cacheAttackRating through GetAttackRating, which was set
			// three lines up.
			cacheCanAttack = CalculateCanAttack();
			cacheCanBombard = CalculateCanBombard();
			cacheCanInvade = CalculateCanInvade();
			cacheCanMindControl = CalculateCanMindControl();
		}

		/// <summary>
		/// Shows the next-version name, not the current one.
		/// </summary>
		public override string ToString()
		{
			return "{BP "+GetUpgradedName()+"}";
		}

		/// <summary>
		/// Lists the name, core modules, specials and each weapon with count, modifiers and, where
		/// the weapon has facing, its side, followed by the profile. It then breaks down space use
		/// by group against the hull total.
		/// </summary>
		public string ToDebug()
		{
			string s = "{BP "+GetName();
			if (engine != null)
			{
				s += "; " + engine.GetName();
			}
			if (armor != null)
			{
				s += "; " + armor.GetName();
			}
			if (computer != null)
			{
				s += "; " + computer.GetName();
			}
			if (shield != null)
			{
				s += "; " + shield.GetName();
			}
			int c = specials.Count;
			for (int index = 0; index < c; index++)
			{
				s += "; " + specials[index].GetName();
			}
			c = weapons.Count;
			for (int index = 0; index < c; index++)
			{
				WeaponSlot slot = weapons[index];
				s += "; " + slot.module.GetName();
				s += " x" + slot.count;
				s += TooltipGenerator.Get().GetTooltipShipInfoWeaponMods(slot);
				if (slot.module.weaponType.hasFacing)
				{
					string facingString = "-Any";
					switch (slot.facing)
					{
						case TacticalShip.Side.Front:
							facingString = "-Front";
							break;
						case TacticalShip.Side.Sides:
							facingString = "-Sides";
							break;
						case TacticalShip.Side.Rear:
							facingString = "-Rear";
							break;
					}
					s += facingString;
				}
			}
			s+=" ["+profile.ToString()+ "]";
			s += "}";
			float v = GetCoreUsedSpace();
			s += ":Space Allocated [ usCore=" + v;
			v = GetSpecialsUsedSpace();
			s += ": usSpecial=" + v;
			v = GetBombsUsedSpace();
			s += ": usBomb=" + v;
			v = GetPDUsedSpace();
			s += ": usPD=" + v;
			v = GetWeaponsUsedSpace();
			s += ": usWeapons=" + v;
			v = GetUsedSpace();
			s += ": usUsedSpace=" + v;
			v = GetHullTotalSpace(owner);
			s += "/" + v;
			s += "] ";
			return s;
		}

		/// <summary>
		/// After loading, a missing universe is taken from the owner, and each slot's factors are
		/// recalculated from its module and modifiers.
		/// </summary>
		internal override void PostInit()
		{
			base.PostInit();
			if(universe == null)
			{
				universe = owner.universe;
			}
			foreach (WeaponSlot slot in weapons)
			{
				slot.CalculateFactors();
			}
		}

		#region Serialization

		#region Checksum

		/// <summary>
		/// The checksum reads four integer values by method name, and GetSubChecksums adds every
		/// weapon slot as a child.
		/// </summary>
		public CheckSum GetChecksumObject()
		{
			if (checksum == null)
			{
				checksum = new CheckSum();
				checksum.AddMethod(this, "CS_Firepower");
				checksum.AddMethod(this, "CS_TotalHull");
				checksum.AddMethod(this, "CS_ShieldStrength");
				checksum.AddMethod(this, "CS_TotalAttackDamage");

			}
			return checksum;
		}

		/// <summary>
		/// Each checksum value is truncated to int, so fractional differences below 1 do not change
		/// it.
		/// </summary>
		public int CS_Firepower()
		{
			return (int)FleetCombatHelper.GetShipBlueprintMilitaryFirepower(this);
		}

		public int CS_TotalHull()
		{
			return (int)GetTotalHull();
		}

		public int CS_ShieldStrength()
		{
			return (int)GetShieldStrength();
		}

		public int CS_TotalAttackDamage()
		{
			return (int)GetTotalAttackDamage();
		}

		/// <summary>
		/// One child checksum per weapon slot, in slot order.
		/// </summary>
		public List<IChecksum> GetSubChecksums()
		{
			List<IChecksum> checksums = new List<IChecksum>();
			foreach (WeaponSlot weapon in weapons)
			{
				checksums.Add(weapon);
			}
			return checksums;
		}

		public string GetChecksumName()
		{
			return StringEnrichment.Format("ShipBlueprint:{0}", GetName());
		}
		#endregion

		/// <summary>
		/// Sets the tuning statics for all blueprints from exact, case-sensitive keys; values are
		/// parsed as floats, except that the two integer settings are parsed as integers. A null
		/// mapping is logged and ignored, and unknown keys only log a warning.
		/// </summary>
		public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
		{
			if (source == null)
			{
				Debug.LogError("Unable to deserialize null mapping");
				return;
			}

			foreach (QiHe.Yaml.Grammar.MappingEntry entry in source.Entries)
			{
				switch (((QiHe.Yaml.Grammar.Scalar)entry.Key).Text)
				{
					case "SHIP_UPKEEP_FACTOR":
						SHIP_UPKEEP_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_BASE_REPAIR_FACTOR":
						SHIP_BASE_REPAIR_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_COMMAND_POINT_FACTOR":
						SHIP_COMMAND_POINT_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_UPGRADE_FACTOR":
						SHIP_UPGRADE_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "MINIMUM_UPGRADE_COST":
						MINIMUM_UPGRADE_COST = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_BEAM_DEFENSE":
						SHIP_DUMMY_BEAM_DEFENSE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_MISSILE_DEFENSE":
						SHIP_DUMMY_MISSILE_DEFENSE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_TORPEDO_HIT_CHANCE":
						SHIP_DUMMY_TORPEDO_HIT_CHANCE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_TORPEDO_HIT_CHANCE_SG":
						SHIP_DUMMY_TORPEDO_HIT_CHANCE_SG = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_RESILIENCE":
						SHIP_DUMMY_RESILIENCE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SLOT_BALANCE_VALUE":
						SLOT_BALANCE_VALUE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "ATTACK_RATING_SCALE":
						ATTACK_RATING_SCALE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_ARMOR_PENETRATION":
						SHIP_DUMMY_ARMOR_PENETRATION = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIELD_ABSORPTION_FACTOR":
						SHIELD_ABSORPTION_FACTOR = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIELD_MEAN_VALUE":
						SHIELD_MEAN_VALUE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_BEAM_ATTACK":
						SHIP_DUMMY_BEAM_ATTACK = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_AVERAGE_MISSILE":
						SHIP_DUMMY_AVERAGE_MISSILE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_MISSILE_ROUNDS":
						SHIP_DUMMY_MISSILE_ROUNDS = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "DEFENSE_RATING_SCALE":
						DEFENSE_RATING_SCALE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "BASE_ENERGY_ACCURACY":
						BASE_ENERGY_ACCURACY = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_MISSILE_ATTACK":
						SHIP_DUMMY_MISSILE_ATTACK = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "IGNORE_PRIORITIZE_MODS":
						// Any nonzero integer turns the flag on; 0 turns it off.
						IGNORE_PRIORITIZE_MODS = Utils.ParseInt(entry.Value.ToString()) != 0;
						break;
					case "ADDITIONAL_DESIGNS":
						ADDITIONAL_DESIGNS = Utils.ParseInt(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_MISSILE_BEAM_DEFENSE":
						SHIP_DUMMY_MISSILE_BEAM_DEFENSE = Utils.ParseFloat(entry.Value.ToString());
						break;
					case "SHIP_DUMMY_MISSILE_HP":
						SHIP_DUMMY_MISSILE_HP = Utils.ParseFloat(entry.Value.ToString());
						break;
					default:
						Debug.LogWarning("Unknown field " + ((QiHe.Yaml.Grammar.Scalar)entry.Key).Text);
						break;
				}
			}
		}
		#endregion
	}
}
