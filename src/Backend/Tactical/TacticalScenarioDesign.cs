/*
 * Builds a battle scenario from YAML: a name and a set of factions, each with a race, a side flag
 * and squadrons given as ship keys with quantities. Each mapping entry is dispatched by its key,
 * and unknown keys are ignored at every level.
 */
using QiHe.Yaml.Grammar;

using System;
using System.Collections.Generic;

using GameCore.Utils;
namespace Backend.Tactical
{
    public class TacticalScenarioDesign : SerializedData<TacticalScenarioDesign>
    {
        public string name;
        public List<Faction> factionList = new List<Faction>();

        public override void DeSerializeMappingEntry(MappingEntry entry)
        {
            string key = ((Scalar)entry.Key).Text;
            switch (key)
            {
                case "name":
                    this.name = ((Scalar)entry.Value).Text;
                    break;
                // Every faction entry is appended, so a scenario can list several factions.
                case "faction":
                    this.factionList.Add(ReadFaction((Mapping)entry.Value));
                    break;
            }

        }

        /// <summary>
        /// Squadron entries pile up in the order they appear in the file.
        /// </summary>
        private Faction ReadFaction(Mapping source)
        {
            var result = new Faction();
            foreach (var entry in source.Entries)
            {
                var key = ((Scalar)entry.Key).Text;
                switch (key)
                {
                    case "race":
                        result.race = ((Scalar)entry.Value).Text;
                        break;
                    case "attacker":
                        // True in any casing sets leftSide; any other text leaves it false.
                        result.leftSide = ((Scalar)entry.Value).Text.ToLower().Equals("true");
                        break;
                    case "squadron":
                        result.squadronList.Add(ReadSquadron((Mapping)entry.Value));
                        break;
                }
            }
            return result;
        }

        private Squadron ReadSquadron(Mapping source)
        {
            var result = new Squadron();
            foreach (var entry in source.Entries)
            {
                var key = ((Scalar)entry.Key).Text;
                switch (key)
                {
                    case "key":
                        result.shipKey = ((Scalar)entry.Value).Text;
                        break;
                    case "quantity":
                        // int.Parse throws on text that is not a whole number, which stops the
                        // load.
                        result.quantity = int.Parse(((Scalar)entry.Value).Text);
                        break;
                }
            }
            return result;
        }

        public class Faction
        {
            public string race;
            public bool leftSide;
            public List<Squadron> squadronList = new List<Squadron>();
        }

        /// <summary>
        /// Because this is a struct, adding it to squadronList stores a copy of the values read.
        /// </summary>
        public struct Squadron
        {
            public string shipKey;
            public int quantity;
        }

    }
}
