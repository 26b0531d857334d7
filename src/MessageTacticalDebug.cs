/// <summary>
/// Debug message holding a fleet ID and an attacker flag; the parameterless constructor passes an
/// empty name to the base.
/// </summary>
public class MessageTacticalDebug : Message
{
	public bool attacker;

	public int fleetID;

	public MessageTacticalDebug()
		: base(string.Empty)
	{
	}

	public MessageTacticalDebug(bool attacker, int fleetID)
		: base("MessageTacticalDebug")
	{
		this.attacker = attacker;
		this.fleetID = fleetID;
	}
}
