/// <summary>
/// A screen was added to a UI state.
/// </summary>
public class MessageSWFAdded : Message
{
    public SWFMovie movie;

    public MessageSWFAdded(SWFMovie movie)
    {
        this.movie = movie;
    }
}
