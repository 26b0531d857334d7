/*
 * Queued fleet selection; when waitForCamera is true, the fixed target -13 is added to the
 * inherited targets list.
 */
using Backend.Core;

public class MessageSelectFleet : MessageQueueable
{
    public Backend.Fleets.Fleet fleetToSelect;

    public MessageSelectFleet(Backend.Fleets.Fleet fleet, bool waitForCamera = false) : base(false)
    {
        fleetToSelect = fleet;
        if (waitForCamera)
            targets.Add(-13);
    }
}
