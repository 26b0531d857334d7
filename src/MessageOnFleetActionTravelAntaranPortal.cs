using Backend.Fleets;

/// <summary>
/// The player sent a fleet through the Antaran portal it orbits.
/// </summary>
public class MessageOnFleetActionTravelAntaranPortal : Message
{
    private readonly Fleet fleet;

    public MessageOnFleetActionTravelAntaranPortal(Fleet fleet)
    {
        this.fleet = fleet;
    }
}
