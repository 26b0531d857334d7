/*
 * Message carrying one civilization ID; ToString renders civilization 4 as "civID:4".
 */
using Backend.Core;

public class MessageScrapBlueprint : Message
{
	public int civID = -1;

    public MessageScrapBlueprint(int civilizationID) : base("ScrapBlueprint", null)
    {
        this.civID = civilizationID;
    }

    public override string ToString()
    {
        return "civID:" + civID;
    }
}
