/*
 * Groups a major civilization with its home star and neighbouring stars; the constructor also
 * records the home star on the civilization when one is given.
 */
using Backend.Civilizations;

namespace Backend.Galaxy.GalaxyModels
{
    public struct Neighbourhood
    {
        public MajorCivilization localCiv;
        public Star homeStar;
        public Star[] neighbours;

        public Neighbourhood(MajorCivilization localCiv, Star homeStar, Star[] neighbours)
        {
            this.localCiv = localCiv;
            this.homeStar = homeStar;
            this.neighbours = neighbours;

            if (localCiv != null)
            {
                localCiv.homeStar = homeStar;
            }
        }
    }
}
