/*
 * Keeps a civilization's ship blueprints and its best known module per slot up to date.
 * UpgradeAvailableBlueprints turns pending template keys into blueprints once their templates are
 * available, upgrades the blueprints that were not obsolete, passes newly obsolete IDs to each
 * colony's production queue and rebuilds initialBlueprints with one blueprint per template key.
 * AddNewModule keeps the highest research cost module per slot, which the first GetBestModule
 * overload reads. The usefulness checks simulate: they add a module to the owner's known lists,
 * upgrade clones of known non-obsolete blueprints, look for the module in each suggested upgrade,
 * then undo their additions.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Fleets;
using Backend.Research;

namespace Backend.Civilizations
{
    [GameData]
    public class ShipBlueprintBuilderComponent : ObjectBase
    {
        public Civilization owner;

        /// <summary>
        /// Blueprints built from available templates; this component only appends to it, and each
        /// UpgradeAvailableBlueprints call upgrades the entries that are not obsolete.
        /// </summary>
        public List<ShipBlueprint> availableBlueprints = new List<ShipBlueprint>();
        /// <summary>
        /// Rebuilt at the end of UpgradeAvailableBlueprints so it holds one blueprint per template
        /// key, taken from availableBlueprints.
        /// </summary>
        public List<ShipBlueprint> initialBlueprints = new List<ShipBlueprint>();

        /// <summary>
        /// Template keys not yet turned into blueprints; a key is removed once its template is
        /// available, so each template yields blueprints only once.
        /// </summary>
        public List<string> initialBlueprintsTemplateKeys = new List<string>();

        /// <summary>
        /// Key is the slot key, or "slot:subType" for the weapon and special slots, built the same
        /// way by AddNewModule and GetBestModule.
        /// </summary>
        public Dictionary<string, ShipModule> bestModules = new Dictionary<string, ShipModule>();

        /// <summary>
        /// A second, separate blueprint per unlocked template; UpgradeAvailableBlueprints does not
        /// upgrade these.
        /// </summary>
        public List<ShipBlueprint> defaultBlueprints = new List<ShipBlueprint>();

        #region Constructor

        public ShipBlueprintBuilderComponent()
        {
        }

        /// <summary>
        /// Only the template keys are stored here; blueprints are created later by
        /// UpgradeAvailableBlueprints once each template is available to pOwner. initialTemplates
        /// must not be null, since Select throws on a null source.
        /// </summary>
        public ShipBlueprintBuilderComponent(Civilization pOwner, Universe localUniverse, List<ShipBlueprintTemplate> initialTemplates) : base(localUniverse)
        {
            availableBlueprints = new List<ShipBlueprint>();
            owner = pOwner;
            initialBlueprints = new List<ShipBlueprint>();

            initialBlueprintsTemplateKeys.AddRange(initialTemplates.Select(m => m.key));

            defaultBlueprints = new List<ShipBlueprint>();
        }

        #endregion

        /// <summary>
        ///     Update all the possible ones.
        /// </summary>
        public void UpgradeAvailableBlueprints()
        {
            // Keys are collected and removed after the loop, because removing from
            // initialBlueprintsTemplateKeys while enumerating it would make the foreach throw.
            var keys = new List<string>();
            foreach (var key in initialBlueprintsTemplateKeys)
            {
                if (ShipBlueprintTemplate.IsAvailable(SerializedData<ShipBlueprintTemplate>.Get(key), owner))
                {
                    keys.Add(key);

                    // Each template is instantiated twice so availableBlueprints and
                    // defaultBlueprints hold distinct objects; later upgrades change only the
                    // first.
                    var blueprint = ShipBlueprintTemplate.CreateBlueprint(owner.universe, SerializedData<ShipBlueprintTemplate>.Get(key), owner);
                    blueprint.isNew = true;
                    blueprint.ApplyMiniaturization();
                    availableBlueprints.Add(blueprint);

                    var defaultBlueprint = ShipBlueprintTemplate.CreateBlueprint(owner.universe, SerializedData<ShipBlueprintTemplate>.Get(key), owner);
                    defaultBlueprint.isNew = true;
                    defaultBlueprints.Add(defaultBlueprint);
                    defaultBlueprint.ApplyMiniaturization();
                }
            }

            foreach (var key in keys)
            {
                initialBlueprintsTemplateKeys.Remove(key);
            }

            // Taken before any upgrade and materialized with ToList, so blueprints made obsolete
            // in the loop below are still visited and the sequence does not change while
            // iterating.
            var upgradedBPs = availableBlueprints.Where(b => !b.IsObsolete()).ToList();

            var obsoleteBlueprintIDs = new List<int>();

            foreach (var bp in upgradedBPs)
            {
                bp.ApplyMiniaturization();
                if (bp.template != null)
                {
                    // True for AI owners and for hulls that do not allow ship design; Upgrade
                    // receives its negation as the second argument.
                    var applyStoredUpgrade = owner.IsAIControlled() || !bp.hull.allowedShipDesign;

                    bp.Upgrade(owner, !applyStoredUpgrade, true);

                    // Inform player when obsoleted
                    if (bp.IsObsolete() && !owner.IsAIControlled())
                    {
                        // Every blueprint here was not obsolete before Upgrade, so this fires only
                        // for blueprints this call made obsolete, and only for human owners.
                        universe.DispatchMessage(new MessageOnShipBlueprintUpgraded(owner, bp.ID));
                    }

                    // Record of which blueprints have become obsolete
                    // AI should not produce obsolete blueprints
                    if (bp.IsObsolete() && applyStoredUpgrade)
                    {
                        // Only blueprints upgraded with applyStoredUpgrade are collected, so a
                        // human player's blueprint on a design-allowed hull is not sent to the
                        // production queues here.
                        obsoleteBlueprintIDs.Add(bp.ID);
                    }
                }
            }

            if (obsoleteBlueprintIDs.Count > 0)
            {
                foreach (var colony in owner.Colonies)
                {
                    colony.UpdateObsoleteBlueprintsInProductionQueue(obsoleteBlueprintIDs);
                }
            }

            // remove duplicated ones
            // goes from the last added to the first one
            var i = availableBlueprints.Count;
            // Pre-decrement starts at Count-1 and ends after index 0; an empty list skips the
            // loop. Example: availableBlueprints [A, B], both from template k: B is added first,
            // then A replaces it, so initialBlueprints ends with A, the earliest blueprint for k.
            while (--i >= 0)
            {
                var bp = availableBlueprints[i];
                // Blueprints without a template have no key to match and are never copied into
                // initialBlueprints.
                if (bp.template == null) continue;

                // find if exists one in the initial array
                var index = initialBlueprints.FindIndex(b => b.template != null && b.template.key == bp.template.key);
                if (index != -1)
                {
                    initialBlueprints.RemoveAt(index);
                }

                // add to the initial array
                initialBlueprints.Add(bp);
            }
        }

        /// <summary>
        /// Lookup only: subType counts just for the weapon and special slots, so
        /// ("shipslot_weapon", "beam") looks up "shipslot_weapon:beam" while other slots ignore
        /// subType. Returns null when AddNewModule stored nothing under the key.
        /// </summary>
        public ShipModule GetBestModule(string slotName, string subType = null)
        {
            var best = slotName;

            if (subType != null)
            {
                // this is only for weapons
                if (slotName.Equals("shipslot_weapon") || slotName.Equals("shipslot_special"))
                {
                    best = string.Format("{0}:{1}", slotName, subType);
                }
            }

            ShipModule sm;
            if (bestModules.TryGetValue(best, out sm))
                return sm;

            return null;
        }

        /// <summary>
        /// Searches the owner's known modules, not bestModules: keeps those in slotName, of subType
        /// when given, whose miniaturized size fits maxSize, and returns the highest research cost,
        /// ties going to the higher cost on this hull; null if none fit.
        /// </summary>
        public ShipModule GetBestModule(ShipHullType hull, float maxSize, string slotName, string subType = null)
        {
            return owner.knownShipModules.Where(m =>
                               m.slot.key == slotName &&
                               (subType == null || m.subType.Equals(subType)) &&
                               GetSize(hull, m) <= maxSize)
                               .OrderByDescending(m => m.GetResearchCost(owner))
                               .ThenByDescending(o => o.GetCost(hull))
                               .ToList()
                               .FirstOrDefault();
        }

        /// <summary>
        /// Scales the hull-specific size by the owner's miniaturization modifier, e.g. a size of 10
        /// with a modifier of 0.8 gives 8.
        /// </summary>
        public float GetSize(ShipHullType hull, ShipModule module)
        {
            return module.GetSize(hull) * owner.GetMiniaturizationSpaceModifier(module);
        }

        public void AddNewModule(ShipModule sm)
        {
            ShipModule currentModule = null;

            var best = sm.slot.key;

            if (sm.slot.key.Equals("shipslot_weapon") || sm.slot.key.Equals("shipslot_special"))
            {
                best = string.Format("{0}:{1}", sm.slot.key, sm.subType);
            }

            // if we don't have any with this key, just add it
            if (!bestModules.TryGetValue(best, out currentModule))
            {
                bestModules[best] = sm;
            }
            // if already exists, check if this one is better than the current one
            // we consider better if its cost is bigger
            else if (sm.GetResearchCost(owner) > currentModule.GetResearchCost(owner))
            {
                // Replaced only when the research cost is strictly higher; with equal costs the
                // module added first stays.
                bestModules[best] = sm;
            }
        }

        /// <summary>
        /// Returns modules[bestIndex] after clamping: an index past the end, or a one-element list,
        /// moves to the last index and sets initialModule. Example: 3 modules and bestIndex 5 give
        /// modules[2] with initialModule true; an empty list gives index -1 and null.
        /// </summary>
        public ShipModule GetBestWeaponModule(ShipHullType hull, string subType, int bestIndex, List<ShipModuleModType> acceptedModifiers, List<ShipModule> modules, out bool initialModule)
        {
            initialModule = false;
            if (bestIndex >= modules.Count || modules.Count == 1)
            {
                bestIndex = modules.Count - 1; // last max
                initialModule = true;
            }

            if (bestIndex < 0)
                return null;

            return modules[bestIndex];
        }

        /// <summary>
        /// Returns true at the first upgraded clone of a known, non-obsolete blueprint whose
        /// suggested upgrade uses sm; the owner's lists are restored before returning.
        /// </summary>
        private bool IsShipModuleUseful(ShipModule sm)
        {
            var isUseful = false;
            var isModifierEnabled = false;

            owner.knownShipModules.Add(sm);

            // Temporary ship module are assigned weapon modifiers in their proto data. Since this function is called before the addTechStep
            // is called, the modifiers might already be assigned by questline techs. In this case we need to skip removing it, or else
            // the modifier enabled modules will get disabled.
            if (owner.knownModulesWithModifiersEnabled.Contains(sm))
            {
                isModifierEnabled = true;
            }
            else
            {
                owner.knownModulesWithModifiersEnabled.Add(sm);
            }

            // Union merges regular and base blueprints without repeating one found in both; each
            // is cloned so Upgrade changes the copy, not the owner's blueprint.
            foreach (var bp0 in owner.knownBlueprints.Union(owner.knownBaseBlueprints).Where(m => !m.IsObsolete()))
            {
                var bp = bp0.Clone(false);
                bp.Upgrade(owner, true, false);

                if (bp.sugestedUpgrade != null)
                {
                    if (bp.sugestedUpgrade.IsModuleUsed(sm))
                    {
                        isUseful = true;
                        break;
                    }
                }

                // this is needed because we are doing like a simulation to see if the module is useful, but the
                // simulation was storing the best blueprint in the game
                bp.sugestedUpgrade = null;
            }

            owner.knownShipModules.Remove(sm);

            // Removes the modifier entry only if this method added it, so an entry that was
            // already enabled stays.
            if (!isModifierEnabled)
            {
                owner.knownModulesWithModifiersEnabled.Remove(sm);
            }

            return isUseful;
        }

        /// <summary>
        /// Same simulation as IsShipModuleUseful but visits every blueprint and returns all
        /// upgraded clones that use sm, with sugestedUpgrade already cleared; empty when none use
        /// it.
        /// </summary>
        public List<ShipBlueprint> GetUpgradedShipBlueprintsWithShipModule(ShipModule sm)
        {
            var usefulList = new List<ShipBlueprint>();
            var isModifierEnabled = false;

            owner.knownShipModules.Add(sm);
            if (owner.knownModulesWithModifiersEnabled.Contains(sm))
            {
                isModifierEnabled = true;
            }
            else
            {
                owner.knownModulesWithModifiersEnabled.Add(sm);
            }

            foreach (var bp0 in owner.knownBlueprints.Union(owner.knownBaseBlueprints).Where(m => !m.IsObsolete()))
            {
                var bp = bp0.Clone(false);
                bp.Upgrade(owner, true, false);

                if (bp.sugestedUpgrade != null)
                {
                    if (bp.sugestedUpgrade.IsModuleUsed(sm))
                    {
                        usefulList.Add(bp);
                    }
                }

                // this is needed because we are doing like a simulation to see if the module is useful, but the
                // simulation was storing the best blueprint in the game
                bp.sugestedUpgrade = null;
            }

            owner.knownShipModules.Remove(sm);

            if (!isModifierEnabled)
            {
                owner.knownModulesWithModifiersEnabled.Remove(sm);
            }

            return usefulList;
        }

        /// <summary>
        /// Only sm's modifiers are enabled here; unlike IsShipModuleUseful, sm is not added to
        /// knownShipModules. Modules outside the weapon slot always yield false, though every clone
        /// is still upgraded.
        /// </summary>
        private bool AreShipModuleModifiersUseful(ShipModule sm)
        {
            var isUseful = false;

            owner.knownModulesWithModifiersEnabled.Add(sm);

            foreach (var bp0 in owner.knownBlueprints.Union(owner.knownBaseBlueprints).Where(m => !m.IsObsolete()))
            {
                var bp = bp0.Clone(false);
                bp.Upgrade(owner, true, false);

                if (sm.slot.key == "shipslot_weapon")
                {
                    if (bp.sugestedUpgrade != null)
                    {
                        if (bp.sugestedUpgrade.IsWeaponUsingModifiers(sm))
                        {
                            isUseful = true;
                            break;
                        }
                    }
                }

                // this is needed because we are doing like a simulation to see if the module is useful, but the
                // simulation was storing the best blueprint in the game
                bp.sugestedUpgrade = null;
            }

            owner.knownModulesWithModifiersEnabled.Remove(sm);

            return isUseful;
        }

        /// <summary>
        /// List form of AreShipModuleModifiersUseful: collects every upgraded clone whose suggested
        /// upgrade uses sm's modifiers; always empty outside the weapon slot.
        /// </summary>
        public List<ShipBlueprint> GetUpgradedShipBlueprintsWithShipModuleModifiers(ShipModule sm)
        {
            var usefulList = new List<ShipBlueprint>();

            owner.knownModulesWithModifiersEnabled.Add(sm);

            foreach (var bp0 in owner.knownBlueprints.Union(owner.knownBaseBlueprints).Where(m => !m.IsObsolete()))
            {
                var bp = bp0.Clone(false);
                bp.Upgrade(owner, true, false);

                if (sm.slot.key == "shipslot_weapon")
                {
                    if (bp.sugestedUpgrade != null)
                    {
                        if (bp.sugestedUpgrade.IsWeaponUsingModifiers(sm))
                        {
                            usefulList.Add(bp);
                        }
                    }
                }

                // this is needed because we are doing like a simulation to see if the module is useful, but the
                // simulation was storing the best blueprint in the game
                bp.sugestedUpgrade = null;
            }

            owner.knownModulesWithModifiersEnabled.Remove(sm);

            return usefulList;
        }

        /// <summary>
        /// Tech applications of other types count as useful without checks. For ship module and
        /// modifier types it returns true at the first unlocked module the matching simulation
        /// finds useful, and false otherwise, including when unlocks is empty.
        /// </summary>
        public bool IsTechAppUseful(TechApplication techApp)
        {
            if (techApp.type != "techapptype_shipmodule" && techApp.type != "techapptype_modifier")
            {
                return true;
            }

            var isModifier = false;

            if (techApp.type == "techapptype_modifier")
            {
                isModifier = true;
            }

            foreach (string k in techApp.unlocks)
            {
                // Unlockables are cast to ShipModule, so a non-null object of another type throws
                // InvalidCastException; null results are skipped.
                var sm = (ShipModule)techApp.GetUnlockeable(k);

                if (sm == null)
                {
                    continue;
                }

                if (!isModifier && IsShipModuleUseful(sm))
                {
                    return true;
                }

                if (isModifier && AreShipModuleModifiersUseful(sm))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects, across all unlocked modules, the blueprints that would be upgraded with them,
        /// dropping repeats with Distinct. Any other tech application type is logged as an error
        /// and yields null, so callers must check for null.
        /// </summary>
        public List<ShipBlueprint> GetUpgradedShipBlueprintsWithTechApp(TechApplication techApp)
        {
            if (techApp.type == "techapptype_shipmodule")
            {
                var list = new List<ShipBlueprint>();
                foreach (string k in techApp.unlocks)
                {
                    var sm = (ShipModule)techApp.GetUnlockeable(k);
                    if (sm == null)
                    {
                        continue;
                    }
                    list.AddRange(GetUpgradedShipBlueprintsWithShipModule(sm));
                }
                return list.Distinct().ToList();
            }
            else if (techApp.type == "techapptype_modifier")
            {
                var list = new List<ShipBlueprint>();
                foreach (string k in techApp.unlocks)
                {
                    var sm = (ShipModule)techApp.GetUnlockeable(k);
                    if (sm == null)
                    {
                        continue;
                    }
                    list.AddRange(GetUpgradedShipBlueprintsWithShipModuleModifiers(sm));
                }
                return list.Distinct().ToList();
            }
            Client.LogError("CASE NOT HANDLED");
            return null;
        }
    }
}
