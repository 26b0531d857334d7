/*
 * Produces a jagged array of 2D positions from a seed and sector data; baked data can be saved or
 * loaded by path, and IsDataReady reports readiness.
 */
using System;
using GameCore.Utils;

namespace Backend.Galaxy.GalaxyModels {
    public interface IPositionGenerator {
        bool IsDataReady { get; }
        Boolean SaveBakedData ( String targetPath );
        Boolean LoadBakedData ( String sourcePath );
        Vec2[][] GeneratePositions ( int RNGSeed, GalacticSectorData[] galacticSectors );
    }
}
