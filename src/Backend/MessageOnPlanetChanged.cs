/*
 * Notifies that a planet node changed, with or without an involved fleet; PlanetChanged returns
 * the base node cast to a planet, or null for any other node kind.
 */
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend
{
    public class MessageOnPlanetChanged : MessageOnNodeChanged
    {
        public Backend.Galaxy.Planet PlanetChanged => base.node as Backend.Galaxy.Planet;

        public MessageOnPlanetChanged(Backend.Galaxy.Planet planetChanged, Fleet involvedFleet)
            : base(planetChanged, involvedFleet)
        {
        }

        public MessageOnPlanetChanged(Backend.Galaxy.Planet planetChanged)
            : base(planetChanged)
        {
        }
    }
}
