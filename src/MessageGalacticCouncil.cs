/*
 * Queued message that is marked blocking and carries whether to show the council's creation.
 */
using Backend.Core;
using Backend.Espionage;

public class MessageGalacticCouncil : MessageQueueable
{
	public bool showCouncilCreation;

	public MessageGalacticCouncil(bool showCouncilCreation = false) : base(false)
	{
		this.blocking = true;
		this.showCouncilCreation = showCouncilCreation;
	}
}
