/*
 * Builds a ship design from YAML: its name, hull, installed modules, weapon mounts and AI profile.
 * Modules are resolved during parsing through SerializedData<ShipModule>.Get by key. Weapons keep
 * their module key, facing, count and modifier keys as read. Unknown keys are skipped.
 */
using QiHe.Yaml.Grammar;

using System;
using System.Collections.Generic;

using Backend.Fleets;
using GameCore.Utils;
namespace Backend.Tactical
{
    public class TacticalShipDesign : SerializedData<TacticalShipDesign>
    {
        public string name;
        public string hull;
        public List<ShipModule> modules = new List<ShipModule>();
        public List<Weapon> weaponList = new List<Weapon>();
        public TacticalSquadron.Profile profile;

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            string key = ((Scalar)entry.Key).Text;
            switch (key)
            {
                case "name":
                    this.name = ((Scalar)entry.Value).Text;
                    break;
                case "hull":
                    this.hull = ((Scalar)entry.Value).Text;
                    break;
                case "modules":
                    // Unlike faction entries in the scenario, a repeated modules or weapons key
                    // replaces the earlier list instead of adding to it.
                    this.modules = ReadShipModules((Mapping)entry.Value);
                    break;
                case "weapons":
                    this.weaponList = ReadWeapons((Mapping)entry.Value);
                    break;
                case "profile":
                    // Only sniper, brawler and blitzer are recognised, and case-sensitively; any
                    // other value leaves profile unchanged, which is the enum default if it was
                    // never set.
                    string profileKey = ((Scalar)entry.Value).Text;
                    if (profileKey.Equals("sniper"))
                    {
                        profile = TacticalSquadron.Profile.sniper;
                    } else if (profileKey.Equals("brawler")) {
                        profile = TacticalSquadron.Profile.brawler;
                    }
                    else if (profileKey.Equals("blitzer"))
                    {
                        profile = TacticalSquadron.Profile.blitzer;
                    }
                    break;
            }
        }

        private List<ShipModule> ReadShipModules(Mapping source)
        {
            var result = new List<ShipModule>();
            foreach (var entry in source.Entries)
            {
                // Keys are ignored; each value is looked up as a module key while parsing.
                var mod = SerializedData<ShipModule>.Get(((Scalar)entry.Value).Text);
                result.Add(mod);
            }
            return result;
        }

        /// <summary>
        /// Collects a mapping's values in entry order and throws away the keys.
        /// </summary>
        private List<string> ReadEntry(Mapping source)
        {
            var result = new List<string>();
            foreach (var entry in source.Entries)
            {
                var val = ((Scalar)entry.Value).Text;
                result.Add(val);
            }
            return result;
        }

        private List<Weapon> ReadWeapons(Mapping source)
        {
            var result = new List<Weapon>();
            foreach (var entry in source.Entries)
            {
                result.Add(ReadWeapon((Mapping)entry.Value));
            }
            return result;
        }

        private Weapon ReadWeapon(Mapping source)
        {
            var w = new Weapon();
            foreach (var entry in source.Entries)
            {
                var key = ((Scalar)entry.Key).Text;
                switch (key)
                {
                    case "module":
                        w.module = ((Scalar)entry.Value).Text;
                        break;
                    case "facing":
                        w.facing = ShipBlueprint.ParseFacing(((Scalar)entry.Value).Text);
                        break;
                    case "quantity":
                        // int.Parse throws on text that is not a number.
                        w.quantity = int.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "modifiers":
                        // Modifier keys are appended, so repeating the modifiers key merges both
                        // lists.
                        w.modifierKeys.AddRange(ReadEntry((Mapping)entry.Value));
                        break;
                }
            }
            return w;
        }

        public class Weapon
        {
            public string module;
            /// <summary>
            /// A weapon with no facing or quantity entry gets Side.Any and a single mount.
            /// </summary>
            public TacticalShip.Side facing = TacticalShip.Side.Any;
            public int quantity = 1;
            public List<string> modifierKeys = new List<string>();
        }

    }
}
