/*
 * Carries a civilization ID and a blueprint ID; ToString renders civilization 3 with blueprint 7
 * as "civID:3  bpID: 7".
 */
using Backend.Core;

public class MessageBlueprintEdit : Message
{
	public int blueprintID = -1;
	public int civID = -1;
	
	public MessageBlueprintEdit(int civID, int blueprintID) : base("ScrapBlueprint", null)
    {
		this.blueprintID = blueprintID;
		this.civID = civID;
    }

    public override string ToString()
    {
        return "civID:" + civID + "  bpID: " + blueprintID;
    }
}
