/*
 * Message with no data of its own; its only setup is passing false to the MessageQueueable base
 * constructor.
 */
using Backend.Core;

public class MessageRefreshBorders : MessageQueueable
{
	public MessageRefreshBorders()
		: base(false)
	{
	}
}
