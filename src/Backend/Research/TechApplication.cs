/*
 * Describes one effect a technology grants, loaded from YAML static data: a type string, the names
 * it unlocks, tags used by AI scoring, and requirements. The type decides which SerializedData
 * registry GetUnlockeable searches. The display getters for name, description, icon and stats
 * resolve only the first unlocked name and cast it to the class that matches the type. Empty
 * unlocks, an unrecognized type or an unresolved name make these getters fall back to an empty
 * string or null. IsAvailable checks the requires list against a civilization, and
 * ShouldForceAutoUpgrade marks the types that upgrade automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Settlements;
using Backend.Civilizations;
using Backend.Fleets;
using QiHe.Yaml.Grammar;

namespace Backend.Research
{
    /// <summary>
    /// Public fields are filled key by key by DeSerializeMappingEntry, and any key missing from the
    /// YAML keeps its default value.
    /// </summary>
    [GameStaticData]
    public class TechApplication : SerializedData<TechApplication>
    {
        /* TYPES */
        public const string TYPE_STRUCTURE = "techapptype_structure";
        /// <summary>
        /// Every branch in this class matches these type strings exactly; a type outside this set
        /// resolves nothing, and every getter returns its fallback.
        /// </summary>
        public const string TYPE_PLANETDEFENSE = "techapptype_planetdefense";
        public const string TYPE_TECHACHIEVEMENT = "techapptype_techachievement";
        public const string TYPE_COLONYPROJECT = "techapptype_colonyproject";
        public const string TYPE_SHIPHULL = "techapptype_ship";
        public const string TYPE_SHIPMODULE = "techapptype_shipmodule";
        public const string TYPE_SHIPMODULEMOD = "techapptype_modifier";
        public const string TYPE_MINIATURIZATION = "techapptype_miniaturization";
        
        /// <summary>
        /// Advisor scores applications from these tags, and None matches no evaluator.
        /// DeSerializeMappingEntry parses tags by member name, so renaming a member breaks the data
        /// that uses it.
        /// </summary>
        public enum ApplicationTags { None, Production, Research, Population, Economy, Military, Defenses, Morale, Espionage, Pollution };

        //Note: these are special techs that have traits which influence serveral game mechanics, which is far more complex than simple unlocking the right tech application what can be strapped onto proper interaction in code with minimal values.
        public const string ADVANCED_NAVIGATION = "techapp_advanced_navigation";
        public const string GRAVITY_GENERATORS = "techapp_gravity_generators";
        public const string TROOP_TRANSPORTS = "techapp_transports";
        public const string CLONING_CENTER = "techapp_cloning_center";
        public const string PLANETARY_STOCK_EXCHANGE = "techapp_stock_exchange";

        /// <summary>
        /// Chooses the registry GetUnlockeable searches and the cast each display getter applies.
        /// </summary>
        public string type;
        /// <summary>
        /// Starts empty so the Length checks in the getters work for entries with no unlocks key.
        /// Only unlocks[0] feeds the display getters, while ShouldForceAutoUpgrade looks at every
        /// entry.
        /// </summary>
        public string[] unlocks = new string[0];

        public string icon;
        public string hologram;
        /// <summary>
        /// Starts empty, so an application with no tags scores 0 for every advisor role.
        /// </summary>
        public ApplicationTags[] tags = new ApplicationTags[0];

        /// <summary>
        /// name and description are localization keys read directly only for modifier applications;
        /// other types take their text from the unlocked object.
        /// </summary>
        public string name;
        public string description;

        /// <summary>
        /// Each entry must be a key IsRequirementMet knows; an empty list means the application is
        /// always available.
        /// </summary>
        public List<string> requires = new List<string>();

        /// <summary>
        /// Returns the unlocked object's own name for most types, or the localized name field for
        /// modifiers. The modifier branch is reached only when the first unlock resolves, even
        /// though it reads this.name.
        /// </summary>
        public string GetName()
        {
            if (this.unlocks.Length > 0)
            {
                // Only the first unlock is used for display, even when several are listed.
                object unlockeable = this.GetUnlockeable(this.unlocks[0]);

                if (unlockeable != null)
                {
                    if (this.type == TYPE_STRUCTURE)
                    {
                        return ((ColonyStructureType)unlockeable).GetName();
                    }
                    else if (this.type == TYPE_TECHACHIEVEMENT)
                    {
                        return ((TechAchievement)unlockeable).GetName();
                    }
                    else if (this.type == TYPE_PLANETDEFENSE)
                    {
                        return ((PlanetDefense)unlockeable).GetName();
                    }
                    else if (this.type == TYPE_COLONYPROJECT)
                    {
                        return ((ColonyProject)unlockeable).GetName();
                    }
                    else if (this.type == TYPE_SHIPHULL)
                    {
                        return ((ShipHullType)unlockeable).GetName();
                    }
                    else if (this.type == TYPE_SHIPMODULE)
                    {
                        return ((ShipModule)unlockeable).GetName();
                    }
                    else if (this.type == TYPE_SHIPMODULEMOD)
                    {
                        return Localization.Get().GetText(this.name);
                    }
                    else if (this.type == TYPE_MINIATURIZATION)
                    {
                        return ((Miniaturization)unlockeable).GetName();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the description from the first unlock. For ship modules and modifiers it then
        /// adds a localized hint after a blank line when the civilization has blueprints this
        /// application would upgrade. civilization is only used for those two types.
        /// </summary>
        public string GetDescription(Civilization civilization)
        {
            string text = string.Empty;

            if (this.unlocks.Length > 0)
            {
                object unlockeable = this.GetUnlockeable(this.unlocks[0]);

                if (unlockeable != null)
                {
                    if (this.type == TYPE_STRUCTURE)
                    {
                        text += ((ColonyStructureType)unlockeable).GetDescription();
                    }
                    // This check starts a new if chain apart from the structure check; each branch
                    // tests a different type value, so at most one description is appended.
                    if (this.type == TYPE_PLANETDEFENSE)
                    {
                        text += ((PlanetDefense)unlockeable).GetDescription();
                    }
                    else if (this.type == TYPE_TECHACHIEVEMENT)
                    {
                        text += ((TechAchievement)unlockeable).GetDescription();
                    }
                    else if (this.type == TYPE_COLONYPROJECT)
                    {
                        text += ((ColonyProject)unlockeable).GetDescription();
                    }
                    else if (this.type == TYPE_SHIPHULL)
                    {
                        text += ((ShipHullType)unlockeable).GetDescription();
                    }
                    else if (this.type == TYPE_SHIPMODULE)
                    {
                        text += ((ShipModule)unlockeable).GetDescription();
                    }
                    else if (this.type == TYPE_SHIPMODULEMOD)
                    {
                        text += Localization.Get().GetText(this.description);
                    }
                    else if (this.type == TYPE_MINIATURIZATION)
                    {
                        text += ((Miniaturization)unlockeable).GetDescription();
                    }
                }
            }

            if (this.type == TYPE_SHIPMODULE || this.type == TYPE_SHIPMODULEMOD)
            {
                // The hint is appended once, however many blueprints the call returns.
                List<ShipBlueprint> upgraded = civilization.shipBuilder.GetUpgradedShipBlueprintsWithTechApp(this);

                if (upgraded.Count() > 0)
                {
                    text += "\n\n" + Localization.Get().GetText("SHIP_DESIGN_TECH_APP_USEFUL");
                }
            }

            return text;
        }

        /// <summary>
        /// ownerName is passed on to the structure, colony project and hull icon lookups, and hulls
        /// always ask for their holographic variant.
        /// </summary>
        public string GetDescriptionIcon(string ownerName = null)
        {
            if (this.unlocks.Length > 0)
            {
                object unlockeable = this.GetUnlockeable(this.unlocks[0]);

                if (unlockeable != null)
                {
                    if (this.type == TYPE_STRUCTURE)
                    {
                        return ((ColonyStructureType)unlockeable).GetIcon(ownerName, this.type);
                    }
                    else if (this.type == TYPE_PLANETDEFENSE)
                    {
                        return ((PlanetDefense)unlockeable).GetIcon();
                    }
                    else if (this.type == TYPE_TECHACHIEVEMENT)
                    {
                        return ((TechAchievement)unlockeable).GetIcon();
                    }
                    else if (this.type == TYPE_COLONYPROJECT)
                    {
                        return ((ColonyProject)unlockeable).GetIcon(ownerName, this.type);
                    }
                    else if (this.type == TYPE_SHIPHULL)
                    {
                        return ((ShipHullType)unlockeable).GetIcon(ownerName, "holographic");
                    }
                    else if (this.type == TYPE_SHIPMODULE)
                    {
                        return ((ShipModule)unlockeable).GetIcon();
                    }
                    else if (this.type == TYPE_SHIPMODULEMOD)
                    {
                        // GetUnlockeable looks modifiers up in the ShipModule registry, so this
                        // cast matches that lookup.
                        return ((ShipModule)unlockeable).GetIcon();
                    }
                    else if (this.type == TYPE_MINIATURIZATION)
                    {
                        return ((Miniaturization)unlockeable).GetIcon();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the unlocked object's stat lines, with ship modules giving their tactical stats
        /// for true. Modifiers, unknown types, empty unlocks and unresolved names give null, so
        /// callers must handle null.
        /// </summary>
        public List<string> GetStats()
        {
            if (this.unlocks.Length > 0)
            {
                object unlockeable = this.GetUnlockeable(this.unlocks[0]);

                if (unlockeable != null)
                {
                    if (this.type == TYPE_STRUCTURE)
                    {
                        return ((ColonyStructureType)unlockeable).GetStats();
                    }
                    else if (this.type == TYPE_PLANETDEFENSE)
                    {
                        return ((PlanetDefense)unlockeable).GetStats();
                    }
                    else if (this.type == TYPE_TECHACHIEVEMENT)
                    {
                        return ((TechAchievement)unlockeable).GetStats();
                    }
                    else if (this.type == TYPE_COLONYPROJECT)
                    {
                        return ((ColonyProject)unlockeable).GetStats();
                    }
                    else if (this.type == TYPE_SHIPHULL)
                    {
                        return ((ShipHullType)unlockeable).GetStats();
                    }
                    else if (this.type == TYPE_SHIPMODULE)
                    {
                        return ((ShipModule)unlockeable).GetTacticalStats(true);
                    }
                    else if (this.type == TYPE_SHIPMODULEMOD)
                    {
                        return null;
                    }
                    else if (this.type == TYPE_MINIATURIZATION)
                    {
                        return ((Miniaturization)unlockeable).GetStats();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same dispatch, filtered by positives. A ship module asked for non-positive stats falls
        /// out of the chain and returns null, and so do modifiers.
        /// </summary>
        public List<string> GetStats(bool positives)
        {
            if (this.unlocks.Length > 0)
            {
                object unlockeable = this.GetUnlockeable(this.unlocks[0]);

                if (unlockeable != null)
                {
                    if (this.type == TYPE_STRUCTURE)
                    {
                        return ((ColonyStructureType)unlockeable).GetStats(positives);
                    }
                    else if (this.type == TYPE_PLANETDEFENSE)
                    {
                        return ((PlanetDefense)unlockeable).GetStats(positives);
                    }
                    else if (this.type == TYPE_TECHACHIEVEMENT)
                    {
                        return ((TechAchievement)unlockeable).GetStats(positives);
                    }
                    else if (this.type == TYPE_COLONYPROJECT)
                    {
                        return ((ColonyProject)unlockeable).GetStats(positives);
                    }
                    else if (this.type == TYPE_SHIPHULL)
                    {
                        return ((ShipHullType)unlockeable).GetStats(positives);
                    }
                    else if (this.type == TYPE_SHIPMODULE)
                    {
                        if (positives)
                        {
                            return ((ShipModule)unlockeable).GetTacticalStats(positives);
                        }
                    }
                    else if (this.type == TYPE_SHIPMODULEMOD)
                    {
                        return null;
                    }
                    else if (this.type == TYPE_MINIATURIZATION)
                    {
                        return ((Miniaturization)unlockeable).GetStats(positives);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only ship module applications have a weapon type description; every other type, and an
        /// unresolved unlock, gives an empty string.
        /// </summary>
        public string GetWeaponTypeDescription()
        {
            if (this.type == TYPE_SHIPMODULE)
            {
                if (unlocks.Length > 0)
                {
                    object unlockable = GetUnlockeable(unlocks[0]);

                    if (unlockable != null)
                    {
                        return ((ShipModule)unlockable).GetWeaponTypeDescription();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the unlocked ship module for ship module applications only; modifiers come from
        /// the same registry but return null here.
        /// </summary>
        public ShipModule GetShipModuleFromTechApplication()
        {
            if (this.type == TYPE_SHIPMODULE)
            {
                if (unlocks.Length > 0)
                {
                    object unlockable = GetUnlockeable(unlocks[0]);

                    if (unlockable != null)
                    {
                        return (ShipModule)unlockable;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sets one field per YAML mapping entry and ignores keys it doesn't know. Key and value
        /// nodes are cast directly, so a node of another kind throws InvalidCastException.
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar)entry.Key).Text)
            {
                case "type":
                    this.type = ((Scalar)entry.Value).Text;
                    break;
                case "hologram":
                    this.hologram = ((Scalar)entry.Value).Text;
                    break;
                case "unlocks":
                    // Each sequence entry becomes a string through ToString and replaces the
                    // default empty array.
                    this.unlocks = ((Sequence)entry.Value).Entries.Select(e => e.ToString()).ToArray();
                    break;
                case "icon":
                    this.icon = ((Scalar)entry.Value).Text;
                    break;
                case "tags":
                    // Enum.Parse here is case-sensitive and throws ArgumentException out of this
                    // method for a tag name that is not in ApplicationTags.
                    this.tags = ((Sequence)entry.Value).Entries.Select(e => (TechApplication.ApplicationTags)Enum.Parse(typeof(TechApplication.ApplicationTags), e.ToString())).ToArray();
                    break;
                case "name":
                    this.name = ((Scalar)entry.Value).Text;
                    break;
                case "description":
                    this.description = ((Scalar)entry.Value).Text;
                    break;
                case "requires":
                    this.requires = ((Sequence)entry.Value).Entries.Select(e => e.ToString()).ToList();
                    break;
            }
        }

        /// <summary>
        /// Looks objectName up in the registry chosen by type; modifiers share the ShipModule
        /// registry, and an unrecognized type returns null without any lookup.
        /// </summary>
        public object GetUnlockeable(string objectName)
        {
            object unlockeable = null;

            switch (this.type)
            {
                case TYPE_SHIPHULL:
                    unlockeable = SerializedData<ShipHullType>.Get(objectName);
                    break;
                case TYPE_STRUCTURE:
                    unlockeable = SerializedData<ColonyStructureType>.Get(objectName);
                    break;
                case TYPE_SHIPMODULE:
                    unlockeable = SerializedData<ShipModule>.Get(objectName);
                    break;
                case TYPE_SHIPMODULEMOD:
                    unlockeable = SerializedData<ShipModule>.Get(objectName);
                    break;
                case TYPE_PLANETDEFENSE:
                    unlockeable = SerializedData<PlanetDefense>.Get(objectName);
                    break;
                case TYPE_TECHACHIEVEMENT:
                    unlockeable = SerializedData<TechAchievement>.Get(objectName);
                    break;
                case TYPE_COLONYPROJECT:
                    unlockeable = SerializedData<ColonyProject>.Get(objectName);
                    break;
                case TYPE_MINIATURIZATION:
                    unlockeable = SerializedData<Miniaturization>.Get(objectName);
                    break;
            }

            return unlockeable;
        }

        /// <summary>
        /// True outright for ship modules, modifiers and miniaturizations. Tech achievements
        /// qualify when any unlocked achievement sets forceAutoUpgrade, and here every unlock is
        /// checked, not only the first.
        /// </summary>
        public bool ShouldForceAutoUpgrade()
        {
            return type == TYPE_SHIPMODULE || type == TYPE_SHIPMODULEMOD || (type == TYPE_TECHACHIEVEMENT && unlocks.Any(u => (GetUnlockeable(u) as TechAchievement).forceAutoUpgrade)) || type == TYPE_MINIATURIZATION;
        }

        /// <summary>
        /// Every requirement must hold; they are checked in list order, and the check stops at the
        /// first failure.
        /// </summary>
        public bool IsAvailable(Civilization civ)
        {
            foreach (string requirement in requires)
            {
                if (!IsRequirementMet(civ, requirement))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The uber planet key holds only when the civilization's perk value is this very instance.
        /// The scientific key holds when that victory condition is enabled. The lithovore-off key
        /// holds when the race's lithovore perk is false.
        /// </summary>
        private bool IsRequirementMet(Civilization civ, string requirement)
        {
            switch (requirement)
            {
                case "perk_uber_planet":
                    // The as cast yields null when the perk value is not a TechApplication, and
                    // the comparison is then false.
                    return this == (civ.GetRacialPerkValue("perk_uber_planet") as TechApplication);
                case "victory_condition_scientific":
                    return civ.universe.IsVictoryConditionEnabled(Universe.VictoryType.Scientific);
                case "perk_lithovore_off":
                    // The bool cast unboxes the perk value, so this key expects the lithovore perk
                    // to hold a bool.
                    return !(bool)civ.race.GetRacialPerkValue("perk_lithovore");
                // An unrecognized key logs a warning and counts as unmet, so a misspelled
                // requirement makes the application unavailable to every civilization.
                default:
                    Client.LogWarning("TechApplication requirment not recognized");
                    return false;
            }
        }
    }
}
