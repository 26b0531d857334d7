/*
 * Pairs a fleet with a turn number; the parameterless constructor leaves both fields at their
 * default values.
 */
using Backend.Galaxy;
using Backend.Core;

namespace Backend.Fleets
{
    [GameData]
    public class IncomingFleet
    {
        public Fleet fleet;
        public int turn;

        public IncomingFleet(Fleet f, int t)
        {
            this.fleet = f;
            this.turn = t;
        }

        public IncomingFleet()
        {
            
        }
    }
}
