/*
 * An immediate message asking the client whose local civilization is civID to show a tutorial. The
 * two-argument constructor leaves parameters null, and nothing here sets alreadyShown.
 */
using Backend.Core;
using Backend.Tutorials;

public class MessageShowTutorial : Message
{
	public int civID;

	public Tutorial tutorial;

	public object[] parameters;

	public bool alreadyShown;

	public MessageShowTutorial(int civID, Tutorial tutorial)
	{
		this.civID = civID;
		this.tutorial = tutorial;
	}

	public MessageShowTutorial(int civID, Tutorial tutorial, params object[] parameters)
	{
		this.civID = civID;
		this.tutorial = tutorial;
		this.parameters = parameters;
	}

	public bool IsClientRelevant()
	{
		return Client.GetLocalCivilizationID() == this.civID;
	}
}
