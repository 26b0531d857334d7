/*
 * Queued message about a technology taken from a settlement by one civilization from another.
 * IsClientRelevant makes it relevant only to clients whose local civilization is the attacker or
 * the victum.
 */
using Backend.Civilizations;
using Backend.Research;
using Backend.Settlements;
using Backend.Core;

public class MessageOnConquerTech : MessageQueueable
{
	public Civilization attacker;
	public Civilization victum;
	public TechApplication tech;
	public Settlement settlement;

	public MessageOnConquerTech(Civilization attacker, Civilization victum, TechApplication tech, Settlement settlement) : 
	base(false)
	{
		this.attacker = attacker;
		this.victum   = victum;
		this.tech = tech;
		this.settlement = settlement;
	}

	public override bool IsClientRelevant()
	{
		if (Client.GetLocalCivilizationID() != attacker.ID && Client.GetLocalCivilizationID() != victum.ID)
		{
			return false;
		}
		
		return true;
	}
}
