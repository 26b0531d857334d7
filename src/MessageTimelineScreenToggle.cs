/// <summary>
/// Asks for the timeline screen to be shown or hidden.
/// </summary>
public class MessageTimelineScreenToggle : Message
{
    public bool show;

    public MessageTimelineScreenToggle(bool show)
    {
        this.show = show;
    }
}
