using Backend.Core;
using QiHe.Yaml.Grammar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend.Fleets
{
    /// <summary>
    /// Weapon stats loaded from YAML; each key is set on the public field with the same name
    /// through reflection.
    /// </summary>
    [GameStaticData]
    public class WeaponType : SerializedData<WeaponType>
    {
        public const string NEBULAE = "weapontype_nebulae";
        // Visuals stuff
        public string model;
        public string className;
        public float visualScale;
        public float weaponHp;
        public float antiWeaponDamage;

        // effective stuff
        public float minDamage;
        public float maxDamage;
        public float bombHitChance;
        public float armorPenetration;
        public bool shieldPenetration;
        public float weaponRange; //max range
        public float splashArea;
        public float timeToLive;
        public float duration;


        public float distanceToLive;
        public float armTime;
        public float damageToShield;
        /// <summary>
        /// Shots per second; 1 by default.
        /// </summary>
        public float rateOfFire = 1f; // bullets per second
        public float tacticalCooldown = 1f; // Min cooldown between two uses in tactical
        public float rangeLoss; //amount of range lost each turn until is worthless         
        /// <summary>
        /// int.MaxValue by default, which acts as unlimited ammo.
        /// </summary>
        public int ammo = int.MaxValue;
        public int volleySize = 1;
        public float weaponStepDuration = 1f;
        public int weaponSteps = 1;
        public float weaponAccuracy = 1f;
        public float missileAttack = 50;
        public bool rangeDissipation = true;

        // Tactical  Stuff
        public bool physicsEnabled = true;
        public bool isToggleable; // Whether it is a passive (false) or can be fired an click to exit (true) kind of weapon
        // In tactical, it means it needs a target to attack or not (tactical Cooldown). For example a black hole misile can be left passive or attacking
        // So it is Toggleable = true, instead an Omega Bomb, that once is triggered, it is fired, then it is not toggable
        public bool isTargeteable;
        public string onUseFunc; // (Used for Hit and Move weapons) When attack is triggered, the work is running simultaneously (Move) or only the impact is calculated (Hit)
        public float warmupTime; // used for storing how much time must elapse from last shot to valid new one
        public float radius; // proyectile radius
        public float mass;
        public float acceleration;
        public float maxVelocity;
        public float maxVelocityVariance;
        public float angularAcceleration;
        public float maxAngularVelocity;
        public float velocityFriction;
        public float angularFriction;
        public bool isPDBlockeable;
        public bool hasFacing = true;
        public List<string> acceptedModifiers = new List<string>();
        public bool canUseBombs = true;
        public bool isBomberSquadron = false;
        public bool isMirvFragment = false;

        public float bonusAcceleration;
        public float bonusSP;

        public float slowFactor = 1;
        public float decayRate = 1f;
        public int dronesPerGroup; // How many drones are launched per bolt

        public string attackTrigger = "Attack";
        public float rammingSpeedFactor = 1f;
        public float autoAimForceY = 1f;
        public float autoAimForceXZ = 0.1f;

        public string onEvalueteFunc;
        public float rangeDecayFactor;
        public bool useAttackAnimation;
        public bool ignoreByBattleHighlights;
        public string statusIcon;
        public string statusDescription;
        public string statusTitle;

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            // Keys must match field names exactly; an unknown key logs an error but is still
            // recorded in modifiedValues.
            var key = ((Scalar)entry.Key).Text;
            object fieldValue = HandleParsing(entry);
            // A null value, such as the one returned for "modifiers", skips both the field
            // assignment and the modifiedValues record.
            if (fieldValue == null)
                return;

            var field = GetType().GetField(key);
            if (field != null)
                field.SetValue(this, Convert.ChangeType(fieldValue, field.FieldType));
            else
                UnityEngine.Debug.LogError("Error, property " + key + " not defined as member of Class " + this.ToString());

            if (modifiedValues.ContainsKey(key))
                modifiedValues[key] = fieldValue.ToString();
            else
                modifiedValues.Add(key, fieldValue.ToString());
        }

        public override void PostDeSerializeMapping()
        {
            // A positive distanceToLive is raised to at least weaponRange, for example 5 with
            // range 8 becomes 8; zero or less is left unchanged.
            if (distanceToLive > 0 && distanceToLive < weaponRange)
                distanceToLive = weaponRange;

            // Whatever minDamage was loaded, it always ends up equal to maxDamage.
            minDamage = maxDamage;
        }

        public object HandleParsing(MappingEntry entry)
        {
            var key = ((Scalar)entry.Key).Text;
            // Only scalar values have text; for any other value the text is null.
            var value = entry.Value is Scalar ? ((Scalar)entry.Value).Text : null;
            switch (key)
            {
                // Make modifiers compatible
                case "modifiers":
                    // Parsing "modifiers" again replaces the earlier list instead of adding to it.
                    acceptedModifiers.Clear();
                    if (entry.Value.ToString() == "")
                        return null;

                    // Each sequence entry is treated as a mapping, and only its "modifier" key is
                    // used.
                    List<DataItem> modifierElements = ((Sequence)entry.Value).Entries;
                    
                    foreach(Mapping mapEntry in modifierElements)
                    {
                        string modifierName = null;
                        MappingEntry modifier = mapEntry.Entries.FirstOrDefault(e => e.Key.ToString() == "modifier");
                        if (modifier != null && modifier.Value != null)
                            modifierName = modifier.Value.ToString();

                        if (modifierName != null)
                            acceptedModifiers.Add(modifierName);
                    }

                    return null;
                default:
                    // A leading '$' marks a localization key, for example "$KEY" is replaced by
                    // the localized text of "KEY".
                    if (value[0] == '$')
                        value = Localization.Get().GetText(value.Substring(1));
                    return value;
            }
        }

        /// <summary>
        /// An unknown or null className gives the folder path with no file name.
        /// </summary>
        public string GetWeaponIconPath()
        {
            string path = "../assets/ship_modules/";

            if ( className != null )
            {
                if ( className.Equals("TacticalFighter") )
                    path += "fighter_bay.png";
                else if ( className.Equals("TacticalMissile") )
                    path += "nuclear_missile.png";
                else if ( className.Equals("TacticalTorpedo") )
                    path += "proton_torpedo.png";
                else if ( className.Equals("TacticalBlackHole") )
                    path += "black_hole_generator.png";
            }

            return path;
        }

        /// <summary>
        /// Requires className to be non-null. Fighters that cannot use bombs are FIGHTER, bomber
        /// squadrons are BOMBER, and any other fighter is HEAVY_FIGHTER.
        /// </summary>
        public ShipHullType.SquadronType GetFighterType()
        {
            if ( className.Equals("TacticalDragonParasite") )
            {
                return ShipHullType.SquadronType.DRAGON_PARASITE;
            }
            
            if ( className.Equals("TacticalFighter") == false )
            {
                return ShipHullType.SquadronType.NONE;
            }

            //but this weapon cant use bombs, so it has to be a heavy or normal fighter
            if (this.canUseBombs == false)
            {
                return ShipHullType.SquadronType.FIGHTER;
            }

            if (this.isBomberSquadron == true)
            {
                return ShipHullType.SquadronType.BOMBER;
            }

            return ShipHullType.SquadronType.HEAVY_FIGHTER;
        }

        /// <summary>
        /// Only values that have a TOOLTIP_STATUS_ localization key produce a stat line.
        /// </summary>
        public override List<string> GetStats()
        {
            List<string> modifierLines = new List<string>();
            foreach (string key in modifiedValues.Keys)
            {
                string statusKey = "TOOLTIP_STATUS_" + key;
                if (Localization.Get().HasKey(statusKey))
                    modifierLines.Add(EnrichText(statusKey, modifiedValues[key]));
            }
            return modifierLines;
        }
    }
}
