/// <summary>
/// Queueable backend message with no payload, passing false to the base constructor.
/// </summary>
public class MessageShipBlueprintEditor : Backend.Core.MessageQueueable
{
    public MessageShipBlueprintEditor() : base(false)
    {
    }
}
