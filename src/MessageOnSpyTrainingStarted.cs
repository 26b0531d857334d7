/// <summary>
/// Message named MessageOnSpyTrainingStarted that carries a civilization ID.
/// </summary>
public class MessageOnSpyTrainingStarted : Message
{
	public int civID = -1;

	public MessageOnSpyTrainingStarted(int civID) : base("MessageOnSpyTrainingStarted")
	{
		this.civID = civID;
	}
}
