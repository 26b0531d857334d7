using Backend.Core;

/// <summary>
/// Queued when the server has moved every fleet of the turn; the sequencer holds it until nothing
/// else is playing.
/// </summary>
public class MessageServerMovementFinished : MessageQueueable
{
}
