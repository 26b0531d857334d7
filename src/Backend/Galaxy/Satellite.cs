/*
 * Models a moon that belongs to a planet and cannot be colonized. Its name is the home planet's
 * name plus a suffix picked by orbit index, and its orbit distance and position are worked out
 * from the home planet's size and position.
 */
using Backend.Civilizations;
using Backend.Core;
using GameCore.Utils;

namespace Backend.Galaxy
{
    [GameData]
    public class Satellite : Planet
    {
        public static string[] satelliteSuffixes = { "-A", "-B" };
        public Planet homePlanet;
        /// <summary>
        /// Orbit index 0 gives "-A" and 1 gives "-B"; any other index falls outside the suffix
        /// array and throws.
        /// </summary>
        public override string Name => StringEnrichment.Format("{0}{1}", homePlanet.Name, satelliteSuffixes[orbitIndex]);

        public Satellite()
        {
        }

        public Satellite(Planet homePlanet, int orbitIndex, Universe localUniverse, float angle, int RNGSeed) : base(homePlanet.homeStar, orbitIndex, 0, localUniverse)
        {
            this.homePlanet = homePlanet;
            this.angle = angle;
            // Runs after angle is set, because the position is computed from it.
            RecalculateOrbitAndPosition( RNGSeed);
        }

        public override bool IsSatellite()
        {
            return true;
        }

        public override bool IsColonizable(Civilization civ)
        {
            return false;
        }

        public void RecalculateOrbitAndPosition(int RNGSeed)
        {
            GameRandom rNG = new GameRandom(RNGSeed);

            // The distance is drawn between the lunar orbit's min and max radius, then scaled by
            // the home planet's size; with min 2, max 4, a draw of 0.5 and a scale factor of 1.5
            // it is 1.5 * 3 = 4.5.
            orbitDistance = homePlanet.Size.scaleFactor * (SolarSystemGenerator.LUNAR_ORBITS[orbitIndex].minOrbitRadius + (float)rNG.NextDouble() * (SolarSystemGenerator.LUNAR_ORBITS[orbitIndex].maxOrbitRadius - SolarSystemGenerator.LUNAR_ORBITS[orbitIndex].minOrbitRadius));

            // The offset lies in the XY plane with sine on X and cosine on Y, so an angle of 0
            // puts the moon straight along +Y from its planet.
            position = homePlanet.position + new Vec3((float)System.Math.Sin(angle), (float)System.Math.Cos(angle), 0) * orbitDistance;
        }
    }
}
