/*
 * Holds one leader bonus loaded as static game data: localized name, description and tooltip keys,
 * the post type it applies to, when it applies, an icon, a color, a salary cost factor and a
 * tactical flag. HandleParsing converts the type, WhenToApply and color entries from text into
 * enums and an integer, and passes every other key to the inherited parser. The static strings are
 * bonus identifiers, grouped by prefix into colony, ship and general bonuses.
 */
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using System.Globalization;
using UnityEngine;

#region

using System;

#endregion

namespace Backend.Leaders
{
    [GameStaticData]
    public class LeaderBonus : SerializedData<LeaderBonus>
    {
        /// <summary>
        /// Colony bonus identifiers, all prefixed bonus_colony_. These are static fields rather
        /// than constants, so they are read at run time.
        /// </summary>
        public static string TYPE_COLONY_RESEARCH = "bonus_colony_research";
        public static string TYPE_COLONY_PRODUCTION = "bonus_colony_production";
        public static string TYPE_COLONY_POLLUTION_CLEANUP = "bonus_colony_pollution_cleanup";
        public static string TYPE_COLONY_FOOD = "bonus_colony_food";
        public static string TYPE_COLONY_POPULATION_GROWTH = "bonus_colony_population_growth";
        public static string TYPE_COLONY_CREDITS = "bonus_colony_credits";
        public static string TYPE_COLONY_BUYOUT_REDUCTION = "bonus_colony_buyout_cost_reduction";
        public static string TYPE_COLONY_MORALE = "bonus_colony_morale";
        public static string TYPE_LEADERS_EXPERIENCE = "bonus_colony_leaders_experience_rate";
        public static string TYPE_GROUND_COMBAT_DEFENSE = "bonus_colony_ground_combat_rating";
        public static string TYPE_ORBITING_ATTACKS = "bonus_colony_beam_damage_orbiting_ships";

        /// <summary>
        /// Ship bonus identifiers, all prefixed bonus_ship_.
        /// </summary>
        public static string TYPE_TRAVEL_SPEED = "bonus_ship_travel_speed";
        public static string TYPE_BEAM_DEFENSE = "bonus_ship_beam_defense";
        public static string TYPE_BEAM_DEFENSE_SPECIAL = "bonus_ship_beam_defense_altarans_monsters";
        public static string TYPE_SHIELD_RESTORATION = "bonus_ship_shield_restoration";
        public static string TYPE_REPAIR_PER_TURN = "bonus_ship_ship_repair_per_turn";
        public static string TYPE_AUTO_REPAIR = "bonus_ship_full_auto_repair";
        public static string TYPE_BEAM_DAMAGE = "bonus_ship_beam_damage";
        public static string TYPE_MISSILE_DAMAGE = "bonus_ship_missile_damage";
        public static string TYPE_MISSILE_DAMAGE_SPECIAL = "bonus_ship_missile_damage_altarans_monsters";
        public static string TYPE_WEAPONS_MAX_DAMAGE = "bonus_ship_weapons_max_damage";
        public static string TYPE_COMMAND_POINTS = "bonus_ship_command_points";
        public static string TYPE_FLEET_UPKEEP = "bonus_ship_fleet_maintenance_cost_reduction";
        public static string TYPE_GROUND_COMBAT_ATTACK = "bonus_ship_ground_combat_rating";
        public static string TYPE_PLANETS_VISIBILITY = "bonus_ship_visibility_all_planets";

        /// <summary>
        /// General bonus identifiers, all prefixed bonus_general_.
        /// </summary>
        public static string TYPE_SURVIVER =
            "bonus_general_assassination_immunity";
        public static string TYPE_KILL_SPIES =
            "bonus_general_chance_to_kill_spies";
        public static string TYPE_GENERAL_SYSTEM_GROUND_DEFENSE =
            "bonus_general_system_ground_combat_rating";
        public static string TYPE_DISPOSITION =
            "bonus_general_disposition";
        public static string TYPE_LEADERS_APPEARANCE =
            "bonus_general_leaders_appearance_chance";
        public static string TYPE_LEADERS_COST = 
            "bonus_general_leaders_hiring_cost";
        public static string TYPE_LEADERS_SALARY =
            "bonus_general_salary_reduction";
        public static string TYPE_CREDITS =
            "bonus_general_credits";
        public static string TYPE_RESEARCH =
            "bonus_general_research";
        public static string TYPE_SPIES_EXPERIENCE =
            "bonus_general_spies_experience_rate";
        public static string TYPE_TECH_APP_DISCOVERY =
            "bonus_general_discovers_tech_app";
        public static string TYPE_SECURITY =
            "bonus_general_security";
        public static string TYPE_MIND_CONTROL_DEFENSE =
            "bonus_general_mind_control_resistance";
        public static string TYPE_TRADE_INCOME =
            "bonus_general_trade_treaties_income";
        public static string TYPE_ATTRACTS_REBEL_LEADERS =
            "bonus_general_attracts_rebel_leaders";

        private string name;
        private string desc;
        private string tooltip;
        /// <summary>
        /// Set only by the type entry in HandleParsing. An unrecognized value leaves it at whatever
        /// it held before.
        /// </summary>
        private Leader.PostType post;
        private string icon;
        /// <summary>
        /// Integer form of the hexadecimal color text parsed in HandleParsing.
        /// </summary>
        private int color;
        /// <summary>
        /// Exposed as SalaryCostFactor.
        /// </summary>
        private float value_cost;
        private bool isTactical;

        /// <summary>
        /// Defaults to AtPost, so an entry with no WhenToApply line, or with an unrecognized value,
        /// keeps AtPost.
        /// </summary>
        private Leader.WhenToApply whenToApply =
            Leader.WhenToApply.AtPost;

        /// <summary>
        /// Name, Desc and Tooltip look up their keys through Localization on every read rather than
        /// holding translated text.
        /// </summary>
        public string Name
        {
            get
            {
                return Localization.Get().GetText(name);
            }
        }

        public string Desc
        {
            get
            {
                return Localization.Get().GetText(desc);
            }
        }

        public string Tooltip
        {
            get
            {
                return Localization.Get().GetText(tooltip);
            }
        }

        public Leader.PostType Post
        {
            get
            {
                return post;
            }
        }

        public string Icon
        {
            get
            {
                return icon;
            }
        }

        public int Color
        {
            get
            {
                return color;
            }
        }

        public float SalaryCostFactor
        {
            get
            {
                return value_cost;
            }
        }

        public Leader.WhenToApply WhenToApply
        {
            get { return whenToApply; }
        }

        public bool IsTactical
        {
            get { return isTactical; }
        }

        public override object HandleParsing(QiHe.Yaml.Grammar.MappingEntry entry, string varName, string varValue) {
            // Lowercased before any key check, so varValue must be non-null for every key,
            // including keys passed to the base parser. Matching of values is therefore
            // case-insensitive; for example, AtHire matches athire.
            var value = varValue.ToLower();

            // Key names are compared case-sensitively: type and color are lowercase, while
            // WhenToApply is mixed case.
            if (varName == "type")
            {
                if (value.Equals("colony"))
                {
                    post = Leader.PostType.Colony;
                }
                else if (value.Equals("ship"))
                {
                    post = Leader.PostType.Ship;
                }
                // Returning null here and in the branches below stops the key from reaching the
                // base parser.
                return null;
            }
            else if (varName == "WhenToApply")
            {
                if (value.Equals("atpost"))
                {
                    whenToApply = Leader.WhenToApply.AtPost;
                }
                else if (value.Equals("attravelling"))
                {
                    whenToApply = Leader.WhenToApply.AtTravelling;
                }
                else if (value.Equals("athire"))
                {
                    whenToApply = Leader.WhenToApply.AtHired;
                }
                return null;
            }
            else if (varName == "color")
            {
                // Parses the text as hexadecimal without a 0x prefix. FF8800 gives 16746496 and
                // FFFFFFFF gives -1. More than eight digits throws OverflowException, and a prefix
                // or other non-hex text throws FormatException.
                color = int.Parse(value, NumberStyles.HexNumber);
                return null;
            }

            return base.HandleParsing(entry, varName, varValue);
        }
    }
}
