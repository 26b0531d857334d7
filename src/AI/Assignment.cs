/*
 * Holds one AI order as a plain record: a ship list, the navigation node it should reach, and an
 * optional untyped context object.
 */
using Backend.Fleets;
using Backend.Galaxy;

namespace AI
{
    public class Assignment
    {
        public ShipList sl;
        public NavigationNode destination;
        public object context;
        public Assignment(ShipList sl, NavigationNode destination, object context = null)
        {
            this.sl = sl;
            this.destination = destination;
            this.context = context;
        }
    }
}
