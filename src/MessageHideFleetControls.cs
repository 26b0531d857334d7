/// <summary>
/// Asks the galaxy state to hide the fleet controls.
/// </summary>
public class MessageHideFleetControls : Message
{
}
