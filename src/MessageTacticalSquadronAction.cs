/*
 * Reports a squadron split, join or creation. The new and old squadron IDs, the action type and,
 * optionally, a ship ID are stored in fields, while the base payload is null.
 */
using Backend.Tactical;

public class MessageTacticalSquadronAction : Message
{
	public enum ActionType
	{
		Split,
		SplitJoinByUserOrder,
		Join,
		SplitJoinFinished,
		CreateWithShip
	}

	public int shipID;

	public int newID;

	public int oldID;

	public ActionType actionType;

	public MessageTacticalSquadronAction(int newSquadronID, int oldSquadronID, ActionType type) : base("MessageTacticalSquadronAction", null)
	{
		newID = newSquadronID;
		oldID = oldSquadronID;
		actionType = type;
	}

	/// <summary>
	/// Chains to the other constructor; shipID stays 0 when only that constructor is used.
	/// </summary>
	public MessageTacticalSquadronAction(int shipID, int newSquadronID, int oldSquadronID, ActionType type) : this(newSquadronID, oldSquadronID, type)
	{
		this.shipID = shipID;
	}
}
