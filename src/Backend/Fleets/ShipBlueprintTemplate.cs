/*
 * Reads one ship design template from YAML and offers static helpers over the loaded set.
 * DeSerializeMappingEntry receives mapping entries and fills the fields. The hull and special
 * modules are resolved to data objects at once, the other systems stay as key strings, and each
 * weapon slot becomes a WeaponSlotTemplate with defaults for missing keys. CreateBlueprint turns a
 * template into a ShipBlueprint for a civilization. IsAvailable checks a template against that
 * civilization's known hulls. The GetAll methods list template keys from the inherited hashTable,
 * optionally filtered by hull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Tactical;
using GameCore.Utils;
using Newtonsoft.Json;
using QiHe.CodeLib;
using QiHe.Yaml.Grammar;
using Backend.Fleets;

namespace Backend.Fleets
{
    [GameStaticData]
    public class ShipBlueprintTemplate : SerializedData<ShipBlueprintTemplate>
    {
        /// <summary>
        /// Stays empty unless the YAML sets it, and IsAvailable turns down any template whose name
        /// is empty.
        /// </summary>
        public string name = string.Empty;
        public ShipHullType shipHullType;
        /// <summary>
        /// armor, shield, drive and computer, like pointDefense and bombPayload, keep the raw text
        /// from the YAML rather than a resolved object.
        /// </summary>
        public string armor;
        public string shield;
        public string drive;
        public string computer;
        public int maxSlots;
        public Tactical.TacticalSquadron.Profile profile;
        public int pointDefenseQuantity;
        public string pointDefense;
        public int bombPayloadQuantity;
        public string bombPayload;
        public List<ShipModule> specials = new List<ShipModule>();
        public List<WeaponSlotTemplate> weaponSlots = new List<WeaponSlotTemplate>();

        public static string FIGHTER = "design_fighter";
        public static string HEAVY_FIGHTER = "design_heavy_fighter";
        public static string BOMBER = "design_bomber";

        public static string REPAIR_DRONE = "design_automated_repair_drone";

        public static string DRAGON_PARASITE = "design_monster_parasite";
        public static string AMOEBA_MEDIUM = "design_monster_amoeba_medium";
        public static string AMOEBA_SMALL = "design_monster_amoeba_small";
        
        /// <summary>
        /// Handles one key of the template's YAML mapping. Keys the switch does not match are
        /// ignored, and a key read again overwrites what it set before.
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            switch (((Scalar) entry.Key).Text)
            {
                case "name":
                    this.name = ((Scalar) entry.Value).Text;

                    break;
                case "hull":
                    // The hull is resolved at once through SerializedData<ShipHullType>.Get,
                    // unlike the system fields below, which stay as strings.
                    this.shipHullType = SerializedData<ShipHullType>.Get(((Scalar) entry.Value).Text);
                    break;
                case "baseSystems":
                    List<MappingEntry> mappingBaseSystemEntrys = ((Mapping) entry.Value).Entries;
                    // Each matching sub-key sets one of the four base system strings; other
                    // sub-keys are ignored.
                    foreach (MappingEntry subEntry in mappingBaseSystemEntrys)
                    {
                        switch (((Scalar) subEntry.Key).Text)
                        {
                            case "armor":
                                this.armor = ((Scalar) subEntry.Value).Text;
                                break;
                            case "shield":
                                this.shield = ((Scalar) subEntry.Value).Text;
                                break;
                            case "drive":
                                this.drive = ((Scalar) subEntry.Value).Text;
                                break;
                            case "computer":
                                this.computer = ((Scalar) subEntry.Value).Text;
                                break;
                        }
                    }

                    break;
                case "specialSystems":
                    List<MappingEntry> mappingSpecialSystemEntrys = ((Mapping) entry.Value).Entries;
                    foreach (MappingEntry subEntry in mappingSpecialSystemEntrys)
                    {
                        switch (((Scalar) subEntry.Key).Text)
                        {
                            case "maxSlots":
                                // Int32.Parse throws FormatException when the text is not a whole
                                // number, as do the other numeric fields read here.
                                this.maxSlots = Int32.Parse(((Scalar) subEntry.Value).Text);
                                break;
                            case "moduleList":
                                // Replaces specials with the listed modules, resolving each
                                // sequence item by its text through
                                // SerializedData<ShipModule>.Get.
                                this.specials = ((Sequence) subEntry.Value).Entries
                                    .Select(e => SerializedData<ShipModule>.Get(e.ToString())).ToList();
                                break;
                        }
                    }

                    break;
                case "pointDefense":
                    List<MappingEntry> mappingPointDefenseEntrys = ((Mapping) entry.Value).Entries;
                    foreach (MappingEntry subEntry in mappingPointDefenseEntrys)
                    {
                        switch (((Scalar) subEntry.Key).Text)
                        {
                            // pointDefense and bombPayload share one shape: a module key under
                            // shipmodule and a count under quantity, which stays 0 when absent.
                            case "shipmodule":
                                this.pointDefense = ((Scalar) subEntry.Value).Text;
                                break;
                            case "quantity":
                                this.pointDefenseQuantity = Int32.Parse(((Scalar) subEntry.Value).Text);
                                break;
                        }
                    }

                    break;
                case "bombPayload":
                    List<MappingEntry> mappingBombPayloadSystemEntrys = ((Mapping) entry.Value).Entries;
                    foreach (MappingEntry subEntry in mappingBombPayloadSystemEntrys)
                    {
                        switch (((Scalar) subEntry.Key).Text)
                        {
                            case "shipmodule":
                                this.bombPayload = ((Scalar) subEntry.Value).Text;
                                break;
                            case "quantity":
                                this.bombPayloadQuantity = Int32.Parse(((Scalar) subEntry.Value).Text);
                                break;
                        }
                    }

                    break;
                case "weaponSlots":
                    // Cleared so that reading this key again replaces the slots instead of
                    // appending to them.
                    weaponSlots.Clear();
                    List<DataItem> entries = ((Sequence) entry.Value).Entries;
                    // The foreach casts every sequence item to Mapping, so a scalar item throws
                    // InvalidCastException.
                    foreach (Mapping weaponEntry in entries)
                    {
                        // Missing keys fall back to defaults: subType stays null, sizePriority and
                        // slotCount become 1, facing becomes Any, modifiers is empty and
                        // prioritizeMods is false. An item with only slot and slotCount 2 yields
                        // sizePriority 1, slotCount 2, facing Any.
                        WeaponSlotTemplate weaponSlotTemplate = new WeaponSlotTemplate();
                        MappingEntry subTypeEntry =
                            weaponEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "slot");
                        if (subTypeEntry != null && subTypeEntry.Value != null)
                        {
                            weaponSlotTemplate.subType = ((Scalar) subTypeEntry.Value).Text;
                        }

                        MappingEntry sizePriorityEntry =
                            weaponEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "sizePriority");
                        if (sizePriorityEntry != null && sizePriorityEntry.Value != null)
                        {
                            weaponSlotTemplate.sizePriority =
                                Int32.Parse(((Scalar) sizePriorityEntry.Value).Text);
                        }
                        else
                        {
                            weaponSlotTemplate.sizePriority = 1;
                        }

                        MappingEntry slotCountEntry =
                            weaponEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "slotCount");
                        if (slotCountEntry != null && slotCountEntry.Value != null)
                        {
                            weaponSlotTemplate.slotCount =
                                Int32.Parse(((Scalar) slotCountEntry.Value).Text);
                        }
                        else
                        {
                            weaponSlotTemplate.slotCount = 1;
                        }

                        MappingEntry facingEntry =
                            weaponEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "facing");
                        if (facingEntry != null && facingEntry.Value != null)
                        {
                            weaponSlotTemplate.facing =
                                ShipBlueprint.ParseFacing(((Scalar) facingEntry.Value).Text);
                        }
                        else
                        {
                            weaponSlotTemplate.facing = TacticalShip.Side.Any;
                        }

                        MappingEntry modsEntry =
                            weaponEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "mods");
                        weaponSlotTemplate.modifiers = new List<string>();
                        if (modsEntry != null)
                        {
                            // Each item of the mods sequence is kept as its string text.
                            weaponSlotTemplate.modifiers = ((Sequence) modsEntry.Value).Entries
                                .Select(e => e.ToString()).ToList();
                        }
                        
                        MappingEntry prioritizeModsEntry =
                            weaponEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "prioritizeMods");
                        if (prioritizeModsEntry != null && prioritizeModsEntry.Value != null)
                        {
                            // Boolean.Parse accepts true or false in any letter case and throws
                            // FormatException for anything else.
                            weaponSlotTemplate.prioritizeMods = Boolean.Parse(((Scalar) prioritizeModsEntry.Value).Text);
                        } else {
                            weaponSlotTemplate.prioritizeMods = false;
                        }

                        // WeaponSlotTemplate is a struct, so the list holds a copy, and any later
                        // change to a slot must be written back into the list.
                        weaponSlots.Add(weaponSlotTemplate);
                    }

                    break;
                case "profile":
                    string v = ((Scalar) entry.Value).Text;
                    // Matching is exact and case-sensitive; any other text leaves profile at its
                    // previous value.
                    if (v.Equals("sniper"))
                    {
                        profile = Tactical.TacticalSquadron.Profile.sniper;
                    }
                    else if (v.Equals("brawler"))
                    {
                        profile = Tactical.TacticalSquadron.Profile.brawler;
                    }
                    else if (v.Equals("blitzer"))
                    {
                        profile = Tactical.TacticalSquadron.Profile.blitzer;
                    }
                    break;
            }
        }

        [GameData]
        public struct OldWeaponSlotTemplate
        {
            public TacticalShip.Side facing;
            public ShipSlot slot;
            public ShipModule module;
            public int quantity;
            public List<ShipModuleModType> modifiers;
        }

        [GameData]
        public struct WeaponSlotTemplate
        {
            public string subType;
            public int sizePriority;
            public int slotCount;
            public TacticalShip.Side facing;
            public List<string> modifiers;
            public bool prioritizeMods;
        }

        public static ShipBlueprint CreateBlueprint(Universe localUniverse,
            ShipBlueprintTemplate template, Civilization owner)
        {
            // The ShipBlueprint constructor does the work; this method only passes along the
            // template, the universe and the owner.
            var newBlueprint = new ShipBlueprint(template, localUniverse, owner);
            return newBlueprint;
        }

        public static bool IsAvailable(ShipBlueprintTemplate template, Civilization civ)
        {
            // Returns true only when the civilization can build starships, the template has a
            // name, and the template's hull key is among the keys of the civilization's known
            // hulls. Hulls are matched by key, not by object.
            if (civ.CanBuildStarships() && !string.IsNullOrEmpty(template.name))
            {
                var availableHulls = civ.knownShipHulls.Select(e => e.key).ToList();
                if (template != null && availableHulls.Contains(template.shipHullType.key))
                {
                    return true;
                }
            }
            return false;
        }

        public static List<string> GetAllBlueprints()
        {
            // Returns the keys under which templates sit in the inherited hashTable, as a new list
            // each call, or an empty list when none are loaded.
            if (ShipBlueprintTemplate.hashTable.Keys.Count > 0)
            {
                return ShipBlueprintTemplate.hashTable.Select(b => b.Key).ToList();
            }

            return new List<string>();
        }

        public static List<string> GetAllBlueprintsForHull(ShipHullType myHull)
        {
            if(ShipBlueprintTemplate.hashTable.Keys.Count > 0) {
                // Filters by hull key, so a template matches any ShipHullType whose key equals
                // myHull's.
                return ShipBlueprintTemplate.hashTable.Where((s) => s.Value.shipHullType.key == myHull.key)
                    .Select(b => b.Key).ToList();
            }
            return new List<string>();
        }
    }
}
