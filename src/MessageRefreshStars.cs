/*
 * Queued message with no data, constructed with a false base flag.
 */
using Backend.Core;

public class MessageRefreshStars : MessageQueueable
{
	public MessageRefreshStars() : base(false)
	{
	}
}
