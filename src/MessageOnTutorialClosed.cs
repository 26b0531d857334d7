/// <summary>
/// Message sent when a tutorial closes, named by its identifier; the reQueueTutorial and
/// ignoreQueued flags stay false unless a longer constructor sets them.
/// </summary>
public class MessageOnTutorialClosed : Message
{
	public bool reQueueTutorial;
	public bool ignoreQueued;

	public MessageOnTutorialClosed( string identifier ) : base( identifier )
	{
	}

	public MessageOnTutorialClosed( string identifier, bool reQueueTutorial ) : base( identifier )
	{
		this.reQueueTutorial = reQueueTutorial;
	}

	public MessageOnTutorialClosed( string identifier, bool reQueueTutorial, bool ignoreQueued ) : base( identifier )
	{
		this.reQueueTutorial = reQueueTutorial;
		this.ignoreQueued = ignoreQueued;
	}
}
