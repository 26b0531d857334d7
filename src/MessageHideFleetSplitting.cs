/// <summary>
/// Asks the galaxy state to close the fleet splitting panel.
/// </summary>
public class MessageHideFleetSplitting : Message
{
}
