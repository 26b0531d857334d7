/*
 * Holds one galaxy layout read from YAML. DeSerializeMappingEntry is fed one key/value entry at a
 * time and fills the name, prefab paths, sector list, sector connections and the numeric limits
 * for black holes, civilizations, monsters, anomalies and players. PostDeSerializeMapping then
 * turns the stored distribution method into a position generator, so it has to run after the
 * distributionMethod entry has been read. GeneratePositions and LoadBakedData give that generator
 * baked data from the streaming assets folder joined with contentPath. GeneratePositions then
 * passes the seed and the sectors to the generator and returns its jagged position array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;

namespace Backend.Galaxy.GalaxyModels
{
    [GameStaticDataAttribute]
    public class ModelledGalaxyData : SerializedData<ModelledGalaxyData>, INewGalaxyModel
    {
        string name = String.Empty;

        public string Key { get { return key; } }

        public string Name { get { return name; } }

        private string contentPath = String.Empty;

        /// <summary>
        /// Null until a "sectors" entry has been read. Until then SectorCount, MinStarCount and
        /// MaxStarCount throw NullReferenceException and SectorData returns null. SectorData hands
        /// out this live array, so writes through it change the stored sectors.
        /// </summary>
        private GalacticSectorData[] sectors;

        private string closeGalaxyPrefab = String.Empty;

        public uint SectorCount { get { return (uint)sectors.Length; } }

        public GalacticSectorData[] SectorData { get { return sectors; } }

        /// <summary>
        /// Null until a "connections" entry has been read; GetSectorConnections hides that from
        /// callers.
        /// </summary>
        SectorConnection[] connections;

        /// <summary>
        /// Returns a new array, so replacing or reordering its entries leaves the stored array
        /// unchanged. With no connections read it gives an empty array rather than null.
        /// </summary>
        public SectorConnection[] GetSectorConnections()
        {
            if (connections != null)
                return (SectorConnection[])connections.Clone();
            else
            {
                return new SectorConnection[0];
            }
        }

        /// <summary>
        /// Sums every sector's minimum, e.g. sectors with minimums 10 and 15 give 25. Addition on
        /// uint wraps silently in C#'s default unchecked context.
        /// </summary>
        public uint MinStarCount
        {
            get
            {
                uint count = 0;
                for (int i = 0; i < sectors.Length; ++i)
                {
                    count += sectors[i].MinStarCount;
                }
                return count;
            }
        }

        public uint MaxStarCount
        {
            get
            {
                uint count = 0;
                for (int i = 0; i < sectors.Length; ++i)
                {
                    count += sectors[i].MaxStarCount;
                }
                return count;
            }
        }

        uint minBlackHoles;

        public uint MinBlackHolePairs { get { return minBlackHoles; } }

        uint maxBlackHoles;
        public uint MaxBlackHolePairs { get { return maxBlackHoles; } }

        /// <summary>
        /// Defaults here and on the degrees-of-separation fields apply when the YAML omits the key.
        /// </summary>
        uint blackHoleSeparation = 4;
        public uint BlackHoleSeparation { get { return blackHoleSeparation; } }

        int civDegreesOfSepparation = 3;

        int maxDegreesOfSepparation = 3;

        public int CivDegreesOfSepparation { get { return civDegreesOfSepparation; } }

        public int MaxDegreesOfSepparation { get { return maxDegreesOfSepparation; } }

        int minorCivCount;
        public int MinorCivCount { get { return minorCivCount; } }

        int monsterCount;
        public int MonsterCount { get { return monsterCount; } }

        int startingAnomalies;
        public int StartingAnomalies { get { return startingAnomalies; } }

        int maxPlayerCount=8;
        public int MaxPlayerCount { get { return maxPlayerCount; } }

        int recommendedPlayerCount=8;
        /// <summary>
        /// Capped by the maximum: a recommended count of 10 with a maximum of 6 reports 6.
        /// </summary>
        public int RecommendedPlayerCount { get { return Math.Min(recommendedPlayerCount, maxPlayerCount); } }

        float cameraOffset;
        public float CameraOffset { get { return cameraOffset; } }

        int earlyGamePlanetCount;
        public int EarlyGamePlanetCount { get { return earlyGamePlanetCount; } }
    
        /// <summary>
        /// Loads baked data on the first call, once the generator reports it is not ready; later
        /// calls reuse it. Requires positionGenerator, which only PostDeSerializeMapping sets.
        /// </summary>
        public GameCore.Utils.Vec2[][] GeneratePositions(int RNGSeed)
        {
            if (!positionGenerator.IsDataReady)
            {
                positionGenerator.LoadBakedData(UnityEngine.Application.streamingAssetsPath + "/" + contentPath);                
            }
            return positionGenerator.GeneratePositions(RNGSeed, sectors);
        }

        /// <summary>
        /// Set only by the three recognised names under "distributionMethod". An unrecognised name
        /// keeps the field's current value.
        /// </summary>
        private DistributionMethod distributionMethod;

        private IPositionGenerator positionGenerator;

        public string CloseGalaxyPrefab
        {
            get { return closeGalaxyPrefab; }
        }

        string farGalaxyPrefab = String.Empty;

        public string FarGalaxyPrefab
        {
            get { return farGalaxyPrefab; }
        }


        /// <summary>
        /// Called once per YAML entry; the key must be a Scalar and its text picks the field, and
        /// unknown keys are ignored. A value of the wrong node type throws InvalidCastException,
        /// and unparsable numbers throw FormatException from Parse.
        /// </summary>
        public override void DeSerializeMappingEntry(QiHe.Yaml.Grammar.MappingEntry entry)
        {
            switch (((QiHe.Yaml.Grammar.Scalar)(entry.Key)).Text)
            {       

                case "key":
                    key = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
                    break;
                case "name":
                    name = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
                    break;
                case "closeGalaxyPrefab":
                    this.closeGalaxyPrefab = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
                    break;
                case "farGalaxyPrefab":
                    this.farGalaxyPrefab = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
                    break;
                // Each child mapping becomes one GalacticSectorData in sequence order. A repeated
                // "sectors" key replaces the whole array.
                case "sectors":
                    List<GalacticSectorData> sectorData = new List<GalacticSectorData>();
                    foreach (QiHe.Yaml.Grammar.Mapping child in ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries)
                    {
                        GalacticSectorData sd = new GalacticSectorData();
                        sd.DeSerializeMapping(child);
                        sectorData.Add(sd);
                    }
                    sectors = sectorData.ToArray();
                    break;
                case "minBlackHoles":
                    minBlackHoles = uint.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "maxBlackHoles":
                    maxBlackHoles = uint.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "blackHoleSeparation":
                    blackHoleSeparation = uint.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "contentPath":
                    this.contentPath = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
                    break;                
                // Each connection mapping is searched for optional sub-keys by the key's ToString
                // text. Missing reach and count fall back to 4 and 0.
                case "connections":
                    List<SectorConnection> connections = new List<SectorConnection>();
                    foreach (var child in ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries)
                    {
                        int sectorA = -1;
                        int sectorB = -1;
                        float wormholeReach=4;
                        int maxConnectionCount=0;
                        QiHe.Yaml.Grammar.MappingEntry sectorAEntry = ((QiHe.Yaml.Grammar.Mapping)child).Entries.FirstOrDefault( e=>{return e.Key.ToString()=="sectorAIndex" ;});
                        if(sectorAEntry != null && sectorAEntry.Value != null)
                            sectorA = Int32.Parse(sectorAEntry.Value.ToString());

                        QiHe.Yaml.Grammar.MappingEntry sectorBEntry = ((QiHe.Yaml.Grammar.Mapping)child).Entries.FirstOrDefault( e=>{return e.Key.ToString()=="sectorBIndex";});
                        if (sectorBEntry != null && sectorBEntry.Value != null)
                            sectorB = Int32.Parse(sectorBEntry.Value.ToString());

                        QiHe.Yaml.Grammar.MappingEntry wormholeReachEntry = ((QiHe.Yaml.Grammar.Mapping)child).Entries.FirstOrDefault( e=>{return e.Key.ToString()=="wormholeReach";});
                        if (wormholeReachEntry != null && wormholeReachEntry.Value != null)
                            wormholeReach = Utils.ParseFloat(wormholeReachEntry.Value.ToString());
                        
                        QiHe.Yaml.Grammar.MappingEntry maxConnectionCountEntry = ((QiHe.Yaml.Grammar.Mapping)child).Entries.FirstOrDefault( e=>{return e.Key.ToString()=="maxConnectionCount";});
                        if (maxConnectionCountEntry != null && maxConnectionCountEntry.Value != null)
                            maxConnectionCount = Int32.Parse(maxConnectionCountEntry.Value.ToString());
                        
                        
                        // Both indices are needed: an entry with only sectorAIndex keeps sectorB
                        // at -1 and is dropped without error.
                        if(sectorA != -1 && sectorB != -1)
                            connections.Add(new SectorConnection(sectorA, sectorB, wormholeReach, maxConnectionCount));
                    }
                    // The local list shadows the field, so "this." is what stores the result.
                    this.connections = connections.ToArray();
                    break;
                case "civDegreesOfSepparation":
                    civDegreesOfSepparation = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "maxDegreesOfSepparation":
                    maxDegreesOfSepparation = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "minorCivCount":
                    this.minorCivCount = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "monsterCount":
                    this.monsterCount = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "startingAnomalies":
                    this.startingAnomalies = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "maxPlayerCount":
                    this.maxPlayerCount = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "recommendedPlayerCount":
                    this.recommendedPlayerCount = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "cameraOffset":
                    this.cameraOffset = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
                case "distributionMethod":
                    string method = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
                    switch(method)
                    {
                        case  "TrianglePointPicking":
                            this.distributionMethod = DistributionMethod.TrianglePointPicking;
                            break;
                        case  "LeastDistanceDistribution":
                            this.distributionMethod = DistributionMethod.LeastDistanceDistribution;
                            break;
                        case  "VoronoidAreaSplitting":
                            this.distributionMethod = DistributionMethod.VoronoidAreaSplitting;
                            break;
                    }
                    break;
                case "earlyGamePlanetCount":
                    this.earlyGamePlanetCount = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
                    break;
            }
        }

        /// <summary>
        /// Builds the generator matching distributionMethod. If no case matches, positionGenerator
        /// stays as it was, null on a fresh object.
        /// </summary>
        public override void PostDeSerializeMapping()
        {
            switch (this.distributionMethod)
            {
                case DistributionMethod.TrianglePointPicking:
                    positionGenerator = new TrianglePointPicker();
                    break;
                case DistributionMethod.VoronoidAreaSplitting:
                    this.positionGenerator = new VoronoidGenerator();
                    break;
                case DistributionMethod.LeastDistanceDistribution:
                    this.positionGenerator = new LeastDistanceDistribution();
                    break;
            }
        }

        /// <summary>
        /// Unlike GeneratePositions, reloads regardless of IsDataReady. It also dereferences
        /// positionGenerator, so it needs PostDeSerializeMapping to have run first.
        /// </summary>
        internal void LoadBakedData()
        {
            positionGenerator.LoadBakedData(UnityEngine.Application.streamingAssetsPath + "/" + contentPath);
        }
    }
}
