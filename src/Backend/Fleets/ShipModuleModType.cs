/*
 * Holds one ship-module modifier type loaded as static game data: localized name, shorthand and
 * description keys, an icon, factors, MIRV and semi-guided settings, a flag per modifier kind and
 * a list of modifiers it excludes. Most fields are filled by the inherited parser. Only the
 * excludes entry is handled here, where a YAML sequence of mappings is turned into plain
 * identifier strings.
 */
namespace Backend.Fleets
{
    using QiHe.Yaml.Grammar;
    using System.Collections.Generic;
    using System.Linq;

    [GameStaticData]
    public class ShipModuleModType : SerializedData<ShipModuleModType>
    {
        public const string POINT_DEFENSE = "modifier_point_defense";
        public const string HEAVY_MOUNT = "modifier_heavy_mount";
        public const string CONTINUOUS_FIRE = "modifier_continuous_fire";
        public const string AUTO_FIRE = "modifier_auto_fire";
        public const string FAST = "modifier_fast";
        public const string HEAVY_ARMOR = "modifier_heavy_armor";
        public const string OVERLOAD = "modifier_overloaded";
        public const string ECCM = "modifier_eccm";
        public const string ENVELOPING = "modifier_enveloping";
        public const string MIRV = "modifier_mirv";
        public const string SEMIGUIDED = "modifier_semi_guided";
        /// <summary>
        /// Initial values, which a field keeps unless parsing assigns it. For example, an entry
        /// without rangeFactor keeps 1, and one without an icon keeps the default tech-modifier
        /// image path.
        /// </summary>
        protected string name = string.Empty;
        protected string shorthand = string.Empty;
        protected string description = string.Empty;
        public string icon = "assets/tech_apps/tech_modifier.png";
        public float costFactor = 0f;
        public float sizeFactor = 1f;
        public float rangeFactor = 1f;
        public float damageFactor = 1f;
        public float accuracyFactor = 1f;
        public float jamResistFactor = 1f;
        public float speedFactor = 1f;
        public float armorFactor = 1f;
        public float coolDownFactor = 1f;
        public float armorPenetrationFactor = 1f;
        public int mirvFragCount = 1;
        public float mirvDistance = 5f;
        public float mirvDamageFactor = 1.5f;
        public string model;
        /// <summary>
        /// Filled only by HandleParsing from the excludes entry. Parsing more than one excludes
        /// entry appends to the same list, and a repeated identifier is stored twice.
        /// </summary>
        public List<string> excludedMods = new List<string>();
        public float semiGuidedRadius;
        public float semiGuidedForce;
        public float semiGuidedDuration;
        public float shieldDamage = 1f;

        public bool isPointDefense;
        public bool isEnveloping;
        public bool isMIRV;

        public bool isHeavyMount;
        public bool isContinuosFire;
        public bool isAutoFire;
        public bool isFast;
        public bool isHeavyArmor;
        public bool isECCM;
        public bool isSemiGuided;
        public bool isOverloaded;

        public string GetName() {
            return Localization.Get().GetText(this.name);
        }

        public string GetShortHand()
        {
            return Localization.Get().GetText(this.shorthand);
        }

        public string GetDescription() {
            return StringEnrichment.Get().GetLoc(this.description);
        }

        public string GetIcon() {
            return this.icon;
        }

        /// <summary>
        /// Adds nothing to the inherited stats list.
        /// </summary>
        public override List<string> GetStats() {
            List<string> list = base.GetStats();
            return list;
        }

        public override object HandleParsing(MappingEntry entry, string varName, string varValue) {
            if (varName == "excludes")
            {
                // The value must be a YAML sequence and each element a mapping; otherwise the cast
                // here or the one in the foreach throws InvalidCastException.
                List<DataItem> data =((Sequence) entry.Value).Entries;
                foreach (Mapping item in data)
                {                    
                    string excludedMod = null;
                    // Takes the first key named modifier, and skips elements without one or with a
                    // null value. Example: an excludes list holding {modifier: modifier_fast} and
                    // {other: x} adds only modifier_fast.
                    MappingEntry mod = item.Entries.FirstOrDefault(e => e.Key.ToString() == "modifier");
                    if (mod != null && mod.Value != null)
                    {
                        excludedMod = mod.Value.ToString();
                    }
                    if (excludedMod != null)
                    {
                        this.excludedMods.Add(excludedMod);
                    }
                }
                // Returns without calling the base parser, so the excludes entry is not also
                // handled there.
                return null;
            }
            return base.HandleParsing(entry, varName, varValue);
        }
    }
}
