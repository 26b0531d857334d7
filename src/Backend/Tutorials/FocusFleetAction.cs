/*
 * A tutorial action whose Execute sends the universe a go-to message for the fleet with the stored
 * ID, which is parsed from the argument's text.
 */
using Backend.Fleets;
using Backend.Galaxy;
using UnityEngine;

namespace Backend.Tutorials
{
    public class FocusFleetAction : TriggerableActionBase
    {
        public int fleetID;
        public Core.Universe localUniverse;

        public FocusFleetAction() { }

        public FocusFleetAction(Core.Universe universe, object fleetID)
        {
            this.fleetID = int.Parse(fleetID.ToString());
            this.localUniverse = universe;
        }

        public override void Execute()
        {
            localUniverse.DispatchMessage(new MessageGoToObject(MessageGoToObject.ObjectType.Fleet, fleetID));
        }
    }
}
