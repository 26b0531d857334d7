/*
 * Holds a ship hull model's hull and shield box sizes and offsets, plus a list of weapon mount
 * points, all read from YAML mappings. HandleParsing sends the "weaponPoints" field through a
 * sequence reader and the "key" field to the base parser. Every other field is read as a
 * comma-separated vector.
 */
#region

using System.Collections.Generic;
using System.Linq;
using GameCore.Utils;
using QiHe.Yaml.Grammar;

#endregion

namespace Backend.Fleets
{
    [GameStaticData]
    public class ShipHullModelConfig : SerializedData<ShipHullModelConfig>
    {
        public Vec3 hullBoundsSize;

        public Vec3 hullOffset;

        public Vec3 shieldBoundsSize;

        public Vec3 shieldOffset;

        public List<Vec3> weaponPoints;

        /// <summary>
        /// For "weaponPoints", each item in the sequence is a mapping whose "weaponPoint" entry
        /// holds one vector string. Points are kept in the order they are listed.
        /// </summary>
        public override object HandleParsing(MappingEntry entry, string varName, string varValue)
        {
            if (varName == "weaponPoints")
            {
                var weaponPoints = new List<Vec3>();
                var sequence = (Sequence) entry.Value;
                foreach (Mapping mapping in sequence.Entries)
                {
                    var mappingEntry =
                        mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "weaponPoint");
                    weaponPoints.Add(ParseVec3(mappingEntry.Value.ToString()));
                }
                return weaponPoints;
            }

            if (varName == "key")
                return base.HandleParsing(entry, varName, varValue);

            return ParseVec3(varValue);
        }

        /// <summary>
        /// Reads the first three comma-separated parts as x, y and z, so "1,2.5,0" gives Vec3(1,
        /// 2.5, 0). Parts past the third are ignored.
        /// </summary>
        private Vec3 ParseVec3(string value)
        {
            string[] parts = value.Split(',');
            return new Vec3(Utils.ParseFloat(parts[0]), Utils.ParseFloat(parts[1]),
                Utils.ParseFloat(parts[2]));
        }
    }
}
