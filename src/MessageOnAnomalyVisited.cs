/// <summary>
/// Queued message that carries anomaly and fleet IDs; the fleet ID is also added to targets.
/// </summary>
public class MessageOnAnomalyVisited : Backend.Core.MessageQueueable
{
    public int anomalyID = -1;
    public int fleetID = -1;

    public MessageOnAnomalyVisited(int anomalyID, int fleetID)
        : base(false)
    {
        this.anomalyID = anomalyID;
        this.fleetID = fleetID;

        targets.Add(fleetID);
    }
}
