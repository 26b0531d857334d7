/*
 * Notice that a civilization upgraded a ship blueprint; IsClientRelevant is true only when that
 * civilization is the local one.
 */
using Backend.Core;
using Backend.Civilizations;

public class MessageOnShipBlueprintUpgraded : MessageQueueable
{
	public int civID = -1;
	public int blueprintID = -1;

	public MessageOnShipBlueprintUpgraded(Civilization civ, int blueprintID) : base(false)
	{
		civID = civ.ID;
		this.blueprintID = blueprintID;
	}
	
	public override bool IsClientRelevant()
	{
		return (Backend.Core.Client.GetLocalCivilizationID() == civID);
	}
}
