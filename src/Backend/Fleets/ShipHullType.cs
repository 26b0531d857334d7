using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Settlements;
using Backend.Tactical;
using QiHe.Yaml.Grammar;

namespace Backend.Fleets
{
    /// <summary>
    /// A ship hull from static YAML data: size class, space and slots for modules, base stats,
    /// tactical physics and art paths (%civ% stands for the race's resource name).
    /// </summary>
    [GameStaticData]
    public class ShipHullType : SerializedData<ShipHullType>
    {
        /// <summary>
        /// The kind of fighter a hull is; WeaponType.GetFighterType names the kind a hangar launches.
        /// </summary>
        public enum SquadronType
        {
            NONE,
            FIGHTER,
            HEAVY_FIGHTER,
            BOMBER,
            DRAGON_PARASITE
        }

        /// <summary>
        /// Values of hullClass from destroyers up (frigates are 1).
        /// </summary>
        public enum HullClassification
        {
            DESTROYER = 2,
            CRUISER,
            BATTLESHIP,
            TITAN,
            DOOMSTAR
        }

        public string name;
        public string description;
        public string icon;
        public string prefab;
        public string hologram;
        public string flagType;
        public int flagPriority;
        public string introSlot;
        public string behaviour;
        public string maxShipsProperty;
        public string spawnOnDeath;
        public int spawnCount;

        public int hullClass;
        public float space;
        public float hp;
        public float cost;
        public float fleetSupportCost;
        public float detectionRange;
        public int weaponSlots;
        public int specialSlots;
        public int marinesRequired;
        public SquadronType fighterSquadron;
        public List<ColonyStructureType> colonizationStructuresToAdd = new List<ColonyStructureType>();

        public float baseDriveVelocity;
        public float bestDriveVelocity;
        public float acceleration;
        public float angularAcceleration;
        public float maxAngularVelocity;
        public TacticalObject.PhysicsType physicsType = TacticalObject.PhysicsType.Boat;
        public float tacticalLong;
        public float tacticalWide;
        public float tacticalTall;
        public float tacticalVisualScale = 1f;
        public float hullScale = 1f;
        public float shipDesignScale = 1f;
        public float tacticalVictoryDelay = 3f;

        public bool allowMassProduction;
        public bool allowedShipDesign;
        public bool battleshipConstructionRequired;
        public bool canAutoExplore;
        public bool canBuild;
        public bool canBuildOutpost;
        public bool canColonize;
        public bool canTransportCivilians;
        public bool civilianRequired;
        public bool CPAffectedByTechAch;
        public bool deployOnCenter;
        public bool empireUnique;
        public bool isStructure;
        public bool isUnarmed;
        public bool lookTowardsObjective;

        public override object HandleParsing(MappingEntry entry, string varName, string varValue)
        {
            if (varName == "fighterSquadron" || varName == "physicsType")
            {
                return Enum.Parse(GetType().GetField(varName).FieldType, varValue, true);
            }

            if (varName == "colonizationStructuresToAdd")
            {
                return ((Sequence)entry.Value).Entries.Select(e => SerializedData<ColonyStructureType>.Get(e.ToString())).ToList();
            }

            return base.HandleParsing(entry, varName, varValue);
        }

        /// <summary>
        /// Run once all data (mods included) is loaded: a hull whose data gives no faster best
        /// drive keeps its base speed, so better drives never slow it down.
        /// </summary>
        public static void UpdateData()
        {
            foreach (ShipHullType hull in ToArray())
            {
                if (hull.bestDriveVelocity < hull.baseDriveVelocity)
                    hull.bestDriveVelocity = hull.baseDriveVelocity;
            }
        }

        public string GetName()
        {
            return Localization.Get().GetText(name);
        }

        public string GetDescription()
        {
            return Localization.Get().GetText(description);
        }

        public string GetIcon(string ownerName, string type)
        {
            return icon.Replace("%civ%", ownerName).Replace("%type%", type);
        }

        public string GetPrefab()
        {
            return prefab;
        }
    }
}
