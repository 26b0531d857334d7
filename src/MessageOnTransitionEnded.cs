/// <summary>
/// Message named after its type that can wrap another message, null by default.
/// </summary>
public class MessageOnTransitionEnded : Message {
    public Message payloadMessage;

	public MessageOnTransitionEnded(Message payloadMessage = null) : base("MessageOnTransitionEnded"){
        this.payloadMessage = payloadMessage;
    }
}
