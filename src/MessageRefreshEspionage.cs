/// <summary>
/// Message named MessageRefreshEspionage that carries a civilization ID.
/// </summary>
public class MessageRefreshEspionage : Message
{
	public int civID;

	public MessageRefreshEspionage(int civID) : base("MessageRefreshEspionage")
	{
		this.civID = civID;
	}
}
