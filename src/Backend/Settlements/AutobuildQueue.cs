/*
 * A named list of build items loaded as static game data from YAML. The queue key needs custom
 * parsing, and every other key goes to the base parser.
 */
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Galaxy;
using Newtonsoft.Json;
using QiHe.Yaml.Grammar;
using UnityEngine;

namespace Backend.Settlements
{
    [GameStaticDataAttribute]
    public class AutoBuildQueue : SerializedData<AutoBuildQueue>
    {
        public string name;
        public string description;
        public bool auto_filter;
        public List<string> items = new List<string>();

        public AutoBuildQueue()
        {
            name = string.Empty;
            description = string.Empty;
            auto_filter = false;
        }
        
        public override object HandleParsing(MappingEntry entry, string varName, string varValue)
        {
            // The queue value must be a sequence of mappings, and each mapping adds its item entry
            // as a string; mappings without one are skipped. For example, {item: a}, {x: y},
            // {item: b} give [a, b]. Clearing first makes a repeated queue key replace the list
            // rather than append to it.
            if (varName == "queue")
            {
                items.Clear();
                var itemsList = ((Sequence) entry.Value).Entries;
                foreach (Mapping itemMapping in itemsList)
                {
                    string item = null;
                    var itemElement = itemMapping.Entries.FirstOrDefault(e => e.Key.ToString() == "item");
                    if (itemElement != null && itemElement.Value != null)
                        item = itemElement.Value.ToString();

                    if (item != null)
                        this.items.Add(item);
                }
                // The queue key is fully handled here and never reaches base.HandleParsing.
                return null;
            }

            return base.HandleParsing(entry, varName, varValue);
        }
    } // public class AutoBuildQueue : SerializedData<AutoBuildQueue>
    
    
} // namespace Backend.Settlements
