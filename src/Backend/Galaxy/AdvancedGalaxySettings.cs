/*
 * Plain container for the options used to build a galaxy: seed, the names of model, age, size and
 * density, the major civilizations, spawn and feature toggles, and the start point, all read and
 * written as public fields.
 */
using System.Collections.Generic;

namespace Backend.Galaxy
{
    public class AdvancedGalaxySettings
    {
        public int bigBangSeed;
        public string galaxyModel;
        public string galaxyAge;
        public string galaxySize;
        public List<MatchSetup.ConfigGame.ConfigCivilization> majorCivilizations;
        public bool spawnPirates;
        public bool spawnMonsters;
        public bool spawnIndependentPlanets;
        public bool spawnAnomalies;
        public bool createRandomEvents;
        public bool useTutorialData;
        public bool usePerks;
        public bool spawnEarlyGamePlanets;
        public MatchSetup.GameStartPoint gameStartPoint;
        public string planetaryDensity;
        public bool spawnAntarans;
    }
}
