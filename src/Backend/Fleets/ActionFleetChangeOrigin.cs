/*
 * A fleet action that stores only the ID of the navigation node chosen as the fleet's new origin;
 * the fleet's ID goes to the base action.
 */
using Backend.Core;
using Backend.Galaxy;

namespace Backend.Fleets
{
    [GameData]
    public class ActionFleetChangeOrigin : GameAction
    {
        public int newOriginID;

        public ActionFleetChangeOrigin()
        {
        }

        public ActionFleetChangeOrigin(Fleet fleet, NavigationNode newOrigin) : base(ActionType.FleetChangeOrigin, fleet.ID)
        {
            newOriginID = newOrigin.ID;
        }
    }
}
