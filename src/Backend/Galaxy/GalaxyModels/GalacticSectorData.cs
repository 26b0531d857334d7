/*
 * Generation settings for one galactic sector: the star count range, lane and spacing distances,
 * warp gate limits, lane improvement factors, an optional star type override and flags for which
 * content may appear. Fields start at built-in defaults. DeSerializeMapping overwrites only the
 * keys present in the YAML mapping, so absent keys keep their defaults. Apart from the read-only
 * properties, GetStarCount is the one consumer here; it draws a count from the configured range.
 */
using QiHe.Yaml.Grammar;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backend.Galaxy.GalaxyModels
{
    public class GalacticSectorData
    {
        /// <summary>
        /// Both bounds default to 1, so without data GetStarCount passes the range 1 to 2 to
        /// GameRandom.Next.
        /// </summary>
        private uint minStarCount = 1;
        private uint maxStarCount = 1;
        /// <summary>
        /// ConnectivityMap.AddSolarSystems uses this as the base of its proximity limit.
        /// </summary>
        private float starLaneReach = 6.0f;
        private float minSolarDistance = 1.8f;
        private int minBlueHoops = 3;
        private int minRedHoops = 0;

        /// <summary>
        /// Both factors start at 1, the top of the range that the parser clamps to.
        /// </summary>
        private float blueLaneImprovement = 1.0f;
        private float redLaneImprovement = 1.0f;

        /// <summary>
        /// Stays null unless the YAML supplies starTypeChancesOverride.
        /// </summary>
        public RangeRoulette starTypeChancesOverride;

        private int maxWarpGates = 4;
        /// <summary>
        /// Stored in radians; the default of 15 degrees is about 0.2618.
        /// </summary>
        private float minGateProximity = 15f * Mathf.Deg2Rad;

        private bool allowMajorCivs = true;
        private bool allowMinorCivs = true;
        private bool allowPirates = true;
        private bool allowMonsters = true;
        private bool allowBlackHoles = true;
        private bool allowOrion = false;
        private bool allowAntaranRelics = true;

        public uint MinStarCount
        {
            get
            {
                return minStarCount;
            }
        }

        public uint MaxStarCount
        {
            get
            {
                return maxStarCount;
            }
        }

        public float StarLaneReach
        {
            get
            {
                return starLaneReach;
            }
        }

        public float MinSolarDistance
        {
            get
            {
                return minSolarDistance;
            }
        }

        public int MinBlueHoops
        {
            get
            {
                return minBlueHoops;
            }
        }

        public int MinRedHoops
        {
            get
            {
                return minRedHoops;
            }
        }

        public float BlueLaneImprovement
        {
            get
            {
                return blueLaneImprovement;
            }
        }

        public float RedLaneImprovement
        {
            get
            {
                return redLaneImprovement;
            }
        }

        public int MaxWarpGates
        {
            get
            {
                return maxWarpGates;
            }
        }

        public float MinGateProximity
        {
            get
            {
                return minGateProximity;
            }
        }

        public bool AllowMajorCivs
        {
            get
            {
                return allowMajorCivs;
            }
        }

        public bool AllowMinorCivs
        {
            get
            {
                return allowMinorCivs;
            }
        }

        public bool AllowPirates
        {
            get
            {
                return allowPirates;
            }
        }

        public bool AllowMonsters
        {
            get
            {
                return allowMonsters;
            }
        }

        public bool AllowBlackHoles
        {
            get
            {
                return allowBlackHoles;
            }
        }

        public bool AllowOrion
        {
            get
            {
                return allowOrion;
            }
        }

        public bool AllowAntaranRelics
        {
            get
            {
                return allowAntaranRelics;
            }
        }

        public uint GetStarCount(int RNGSeed)
        {
            GameRandom rand = new GameRandom(RNGSeed);

            // Casts both bounds to int and passes maxStarCount + 1 as the upper argument: min 5
            // and max 8 give Next(5, 9). Bounds above int.MaxValue wrap on the cast.
            return (uint)rand.Next((int)minStarCount, (int)maxStarCount + 1);
        }

        public void DeSerializeMapping(Mapping source)
        {
            // A null mapping logs an error and leaves every field as it was.
            if (source == null)
            {
                UnityEngine.Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            // Entries apply in order, so a repeated key keeps its last value. Keys absent from the
            // switch are ignored without a warning.
            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar)entry.Key).Text)
                {
                    case "minStarCount":
                        // uint.Parse throws on negative or non-numeric text.
                        minStarCount = uint.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "maxStarCount":
                        maxStarCount = uint.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "starTypeChancesOverride":
                        string starType;
                        float low, high;
                        // Built the same way as the star type chances in GalaxyAge: a missing
                        // starType gives an empty key, missing bounds give 0 and duplicate star
                        // types make Add throw.
                        var starTypes = new Dictionary<string, float[]>(((Sequence)entry.Value).Entries.Count);
                        foreach (Mapping mapping in ((Sequence)entry.Value).Entries)
                        {
                            starType = string.Empty;
                            low = 0; high = 0;

                            var nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "starType");
                            if (nameEntry != null && nameEntry.Value != null)
                            {
                                starType = nameEntry.Value.ToString();
                            }

                            nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "lowChance");
                            if (nameEntry != null && nameEntry.Value != null)
                            {
                                low = Utils.ParseFloat(nameEntry.Value.ToString());
                            }

                            nameEntry = mapping.Entries.FirstOrDefault(e => e.Key.ToString() == "highChance");
                            if (nameEntry != null && nameEntry.Value != null)
                            {
                                high = Utils.ParseFloat(nameEntry.Value.ToString());
                            }

                            // A highChance below lowChance is raised to it, so low 0.5 with high
                            // 0.2 stores [0.5, 0.5].
                            starTypes.Add(starType, new float[] { low, (high > low) ? high : low});
                        }
                        starTypeChancesOverride = new RangeRoulette(starTypes);
                        break;
                    case "starLaneReach":
                        starLaneReach = Utils.ParseFloat(((Scalar)entry.Value).Text);
                        break;
                    case "minSolarDistance":
                        minSolarDistance = Utils.ParseFloat(((Scalar)entry.Value).Text);
                        break;
                    case "allowMajorCivs":
                        // bool.Parse accepts true or false in any letter case and throws on
                        // anything else.
                        allowMajorCivs = bool.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "allowMinorCivs":
                        allowMinorCivs = bool.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "allowPirates":
                        allowPirates = bool.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "allowMonsters":
                        allowMonsters = bool.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "allowBlackHoles":
                        allowBlackHoles = bool.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "allowOrion":
                        allowOrion = bool.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "allowAntaranRelics":
                        allowAntaranRelics = bool.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "minBlueHoops":
                        // int.Parse throws on non-integer text; the parsed count is stored without
                        // a range check.
                        minBlueHoops = int.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "minRedHoops":
                        minRedHoops = int.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "maxWarpGates":
                        maxWarpGates = int.Parse(((Scalar)entry.Value).Text);
                        break;
                    case "minGateProximity":
                        // The data gives degrees, converted here to radians, so 30 becomes about
                        // 0.5236.
                        minGateProximity = Utils.ParseFloat(((Scalar)entry.Value).Text) * Mathf.Deg2Rad;
                        break;
                    case "blueLaneImprovement":
                        // Clamped to the range 0 to 1: 1.7 becomes 1 and -0.2 becomes 0.
                        blueLaneImprovement = System.Math.Min(System.Math.Max(Utils.ParseFloat(((Scalar)entry.Value).Text), 0.0f), 1.0f);
                        break;
                    case "redLaneImprovement":
                        redLaneImprovement = System.Math.Min(System.Math.Max(Utils.ParseFloat(((Scalar)entry.Value).Text), 0.0f), 1.0f);
                        break;
                }
            }
        }
    }
}
