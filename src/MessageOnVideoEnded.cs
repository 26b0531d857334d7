/// <summary>
/// Signals that a video ended, carrying its identifier and null as the second base argument.
/// </summary>
public class MessageOnVideoEnded : Message
{
	public MessageOnVideoEnded(string videoIdentifier)
		: base(videoIdentifier, null)
	{
	}
}
