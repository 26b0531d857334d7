/// <summary>
/// The fleet control put the focus on one fleet; the fleet icon managers select it.
/// </summary>
public class MessageUIFleetFocused : Message
{
    public VisualFleet focusedFleet;

    public MessageUIFleetFocused(VisualFleet fleet)
    {
        focusedFleet = fleet;
    }
}
