/*
 * Queueable notice that a fleet changed, carrying the fleet, its ID and a ship list filled by the
 * fleet at construction, so the list holds the ships as they were when the message was built.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Fleets;

public class MessageOnFleetChanged : MessageQueueable, MessageObjectChanged
{
    private int fleetID;
    private Fleet fleet;
    private List<ShipInfo> ships = new List<ShipInfo>();
    public MessageOnFleetChanged(Fleet fleet)
        : base(false)
    {
        this.fleet = fleet;
        // fleetID is captured once, while GetObjectBaseID and ToString read fleet.ID from the live
        // fleet.
        this.fleetID = fleet.ID;
        this.fleet.AppendShipInfoToList(ref ships);
        // The fleet's ID becomes the message's target.
        this.targets.Add(fleet.ID);
    }

    public Fleet FocusedFleet
    {
        get
        {
            return fleet;
        }
    }

    public int FocusedFleetID
    {
        get
        {
            return fleetID;
        }
    }

    public List<ShipInfo> Ships
    {
        get
        {
            return ships;
        }
    }

    public int GetObjectBaseID()
    {
        return fleet.ID;
    }

    public override string ToString()
    {
        return base.ToString() + " FleetID: " + this.fleet.ID + " (" + this.fleet.owner.Name + ")";
    }
}
