/*
 * Game action carrying a chosen diplomatic tone, aimed at a relationship through its ID and the
 * SetDiplomaticTone action type.
 */
using Backend.Core;
using Backend.Diplomacy;
[GameData( )]
public class ActionSetDiplomaticTone : Backend.Core.GameAction 
{
	public Relationship.DiplomaticTone tone;

	public ActionSetDiplomaticTone() { }
	
	public ActionSetDiplomaticTone(Relationship relationship, Relationship.DiplomaticTone tone)
	: base (ActionType.SetDiplomaticTone, relationship.ID) 
	{
		this.tone = tone;
	}
}
