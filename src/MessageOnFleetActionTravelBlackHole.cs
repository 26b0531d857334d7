using Backend.Fleets;

/// <summary>
/// The player chose to send a fleet through the black hole it orbits.
/// </summary>
public class MessageOnFleetActionTravelBlackHole : Message
{
    private readonly Fleet fleet;

    public MessageOnFleetActionTravelBlackHole(Fleet fleet)
    {
        this.fleet = fleet;
    }

    public Fleet GetFleet
    {
        get { return fleet; }
    }
}
