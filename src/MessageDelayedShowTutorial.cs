/*
 * A queued message that carries a tutorial, the civilization it belongs to and its parameters.
 * IsClientRelevant lets only the client whose local civilization matches act on it.
 */
using Backend.Core;
using Backend.Tutorials;

public class MessageDelayedShowTutorial : MessageQueueable
{
	public int civID;

	public Tutorial tutorial;

	public object[] parameters;

	public MessageDelayedShowTutorial(int civID, Tutorial tutorial, int targetID) : base(true)
	{
		this.civID = civID;
		this.tutorial = tutorial;
		this.parameters = new object[0];
		this.targets.Add(targetID);
	}

	/// <summary>
	/// Unlike the three-argument form, this sets showOnlyWhenPlayerTurn and treats -1 as no target
	/// rather than adding it.
	/// </summary>
	public MessageDelayedShowTutorial(int civID, Tutorial tutorial, int targetID, params object[] parameters) : base(true)
	{
		this.civID = civID;
		this.tutorial = tutorial;
		this.parameters = parameters;
		this.showOnlyWhenPlayerTurn = true;
		if (targetID != -1)
		{
			this.targets.Add(targetID);
		}
	}

	public override bool IsClientRelevant()
	{
		return Client.GetLocalCivilizationID() == this.civID;
	}
}
