/// <summary>
/// A screen finished loading its movie.
/// </summary>
public class MessageSWFLoaded : Message
{
    public SWFMovie movie;

    public MessageSWFLoaded(SWFMovie movie)
    {
        this.movie = movie;
    }
}
