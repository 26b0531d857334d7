using System.Collections.Generic;

/// <summary>
/// Asks the treasures screen to place its markers on these anomalies, at the given opacity.
/// </summary>
public class MessageRefreshTreasures : Message
{
    public float alpha;

    public List<AnomalyVisual> Get()
    {
        return Get<List<AnomalyVisual>>();
    }
}
