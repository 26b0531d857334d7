/// <summary>
/// A screen was removed from a UI state.
/// </summary>
public class MessageSWFRemoved : Message
{
    public SWFMovie movie;

    public MessageSWFRemoved(SWFMovie movie)
    {
        this.movie = movie;
    }
}
