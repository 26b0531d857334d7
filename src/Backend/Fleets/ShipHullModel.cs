/*
 * Static data that maps a hull type to an ordered list of model names. Parsing appends every model
 * entry to models in file order. The static lookups search ToArray() for the first entry whose
 * hullType matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using QiHe.Yaml.Grammar;

namespace Backend.Fleets
{
    [GameStaticData]
    public class ShipHullModel : SerializedData<ShipHullModel>
    {
        /// <summary>
        /// Model indexes with a meaning of their own: the retro (pixel) art is drawn from the
        /// hull's first model.
        /// </summary>
        public enum ModelType
        {
            Retro
        }

        public string hullType;
        public List<string> models = new List<string>();

        public override object HandleParsing(MappingEntry entry, string varName, string varValue)
        {
            // Each model line is appended rather than assigned, so repeated keys build up the
            // list; the method returns null instead of passing the entry to the base parser.
            if (varName == "model")
            {
                models.Add(varValue);
                return null;
            }

            return base.HandleParsing(entry, varName, varValue);
        }

        /// <summary>
        /// Returns an empty string when no entry matches or the index is outside the list; with two
        /// models, index 1 gives the second and index 2 gives empty.
        /// </summary>
        public static string GetModelName(string hullType, int modelIndex = 0)
        {
            var model = ToArray().FirstOrDefault(m => m.hullType == hullType);
            if (model != null && modelIndex >= 0 && modelIndex < model.models.Count)
                return model.models[modelIndex];
            return string.Empty;
        }

        /// <summary>
        /// Returns 0 for an unknown hull type.
        /// </summary>
        public static int GetModelCount(string hullType)
        {
            var model = ToArray().FirstOrDefault(m => m.hullType == hullType);
            return model != null ? model.models.Count : 0;
        }
    }
}
