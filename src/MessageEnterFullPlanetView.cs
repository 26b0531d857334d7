using Backend.Core;
using Backend.Galaxy;

/// <summary>
/// Queued request to open the full view of a planet, focused on structureKey when it is not empty.
/// </summary>
public class MessageEnterFullPlanetView : MessageQueueable
{
    public Planet planet;
    public string structureKey;
}
