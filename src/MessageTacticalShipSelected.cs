/// <summary>
/// Carries the number of ships selected in tactical view.
/// </summary>
public class MessageTacticalShipSelected : Message
{
    private int selectedCount;

    public MessageTacticalShipSelected(int count)
    {
        this.selectedCount = count;
    }
}
