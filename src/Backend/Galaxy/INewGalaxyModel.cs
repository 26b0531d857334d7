/*
 * Describes a galaxy layout: its sectors and their connections, star and black hole pair bounds,
 * separation settings, player, minor civ and monster counts, prefab names, and seeded position
 * generation.
 */
using Backend.Galaxy.GalaxyModels;
using GameCore.Utils;

namespace Backend.Galaxy {
    public interface INewGalaxyModel {
        string Key { get; }
        string Name { get; }
        uint SectorCount { get; }
        GalacticSectorData[] SectorData { get; }
        SectorConnection[] GetSectorConnections ();

        /// <summary>
        /// Star count bounds are unsigned, so neither can go below zero.
        /// </summary>
        uint MinStarCount { get; }
        uint MaxStarCount { get; }
        Vec2[][] GeneratePositions ( int RNGSeed );

        /// <summary>
        /// Black hole settings count pairs rather than single black holes, with a separate
        /// separation value.
        /// </summary>
        uint MinBlackHolePairs { get; }
        uint MaxBlackHolePairs { get; }
        uint BlackHoleSeparation { get; }

        int CivDegreesOfSepparation { get; }
        int MaxDegreesOfSepparation { get; }

        int MaxPlayerCount { get; }
        int RecommendedPlayerCount { get; }
        int MinorCivCount { get; }
        int MonsterCount { get; }
        int StartingAnomalies { get; }
        int EarlyGamePlanetCount { get; }

        /// <summary>
        /// Prefab names are plain strings, one for the close view and one for the far view.
        /// </summary>
        string CloseGalaxyPrefab { get; }
        string FarGalaxyPrefab { get; }
    }
}
