/*
 * Loads YAML files into runtime data by reflection, matching each top-level mapping's anchor to a
 * type name. The mappings from all files are pooled first, then run through four passes in order:
 * clearing collections, creating an empty stub for every keyed item, setting fields on those
 * stubs, and running each type's global handler. Each pass covers every file before the next pass
 * starts, so every item stub exists before any fields are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Backend.Core;
using QiHe.Yaml.Grammar;

public class YamlHelper
{
    public static void LoadYamls(List<string> yamlFiles)
    {
        var mappings = new List<Mapping>();
        foreach (var yamlFile in yamlFiles)
        {
            // A file whose deserialization returns null is logged and skipped, and the other files
            // still load.
            var stuffMappings = YamlSerializer.DeSerializeMappings(yamlFile);
            if (stuffMappings == null)
            {
                Client.LogError("Error loading YAML file " + yamlFile);
                continue;
            }
            mappings.AddRange(stuffMappings);
        }

        // Clear stuff
        DeSerializeYAMLClearCollections(mappings);

        // Create empty stuff
        DeSerializeYAMLCollectionRunMethod(mappings, "DeSerializeYAMLMappingCreateStub");

        // Set fields in existing stuff
        DeSerializeYAMLCollectionRunMethod(mappings, "DeSerializeYAMLMappingSetFields");

        // Do global defs
        DeSerializeYAMLGlobals(mappings);
    }

    private static void DeSerializeYAMLGlobals(List<Mapping> mappings)
    {
        foreach (var mapping in mappings)
        {
            // The anchor must be a type name that Type.GetType can resolve; an unresolved name is
            // logged and that mapping is skipped.
            Type type = Type.GetType(mapping.Property.Anchor);

            if (type != null)
            {
                // The global handler is optional, is looked up on the type itself rather than its
                // base, and is invoked as a static method.
                MethodInfo global = type.GetMethod("DeSerializeGlobalMapping");
                if (global != null)
                {
                    global.Invoke(null, new object[] { mapping });
                }
            }
            else
            {
                UnityEngine.Debug.LogError("Type " + mapping.Property.Anchor + " does not exist!");
            }
        }
    }

    private static void DeSerializeYAMLClearCollections(List<Mapping> maps)
    {
        foreach (var mapping in maps)
        {
            Type type = Type.GetType(mapping.Property.Anchor);

            if (type != null)
            {
                // ClearCollections is looked up on the base type and invoked as a static method
                // with one null argument, once for each items entry.
                var clearCollectionMethod = type.BaseType.GetMethod("ClearCollections");
                foreach (var entry in mapping.Entries)
                {
                    // Every entry key is cast to Scalar, so a non-scalar key throws
                    // InvalidCastException.
                    if (((Scalar) entry.Key).Text == "items")
                    {
                        if (clearCollectionMethod == null)
                        {
                            Client.LogError("Class " + type.Name + " does not have method ClearCollections!");
                        }
                        else
                        {
                            clearCollectionMethod.Invoke(null, new object[] { null });
                        }
                    }
                }
            }
            else
            {
                UnityEngine.Debug.LogError("Type " + mapping.Property.Anchor + " does not exist!");
            }
        }
    }

    private static void DeSerializeYAMLCollectionRunMethod(List<Mapping> maps, string methodName)
    {
        foreach (var mapping in maps)
        {
            Type type = Type.GetType(mapping.Property.Anchor);

            if (type != null)
            {
                // The named method comes from the base type and is invoked statically with the
                // item mapping and its key; if it is missing, the error is logged once per item.
                var createStubMethod = type.BaseType.GetMethod(methodName);
                foreach (var entry in mapping.Entries)
                {
                    if (((Scalar) entry.Key).Text == "items")
                    {
                        // The items value must be a sequence of mappings, or the casts throw.
                        List<DataItem> items = ((Sequence)(entry.Value)).Entries;
                        foreach (var item in items)
                        {
                            // The key is the text of the first entry named key; an item without
                            // one is logged and skipped in each pass.
                            var key = ((Mapping)item).Entries.Where(m => ((Scalar) m.Key).Text == "key").Select(m => ((Scalar) m.Value).Text).FirstOrDefault();
                            if (key == null)
                            {
                                Client.LogError("Key not found deserializing item in " + type.Name);
                                continue;
                            }

                            if (createStubMethod == null)
                            {
                                Client.LogError("Class " + type.Name + " does not have method " + methodName + "!");
                            }
                            else
                            {
                                createStubMethod.Invoke(null, new object[] { (Mapping)item, key });
                            }
                        }
                    }
                }
            }
            else
            {
                UnityEngine.Debug.LogError("Type " + mapping.Property.Anchor + " does not exist!");
            }
        }
    }
}
