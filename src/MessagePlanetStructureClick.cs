/// <summary>
/// A structure on the planet view was clicked; x and y are its screen position. The empty key
/// clears the selection; settlementID -1 means the local colony's own structure.
/// </summary>
public class MessagePlanetStructureClick : Message
{
    public string key;
    public float x;
    public float y;
    public bool isSelected;
    public int settlementID;

    public MessagePlanetStructureClick(string key, float x, float y, bool isSelected, int settlementID = -1)
    {
        this.key = key;
        this.x = x;
        this.y = y;
        this.isSelected = isSelected;
        this.settlementID = settlementID;
    }
}
