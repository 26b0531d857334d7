/*
 * A message that carries no data beyond its name string.
 */
using Backend.Core;

public class MessageRefreshNextTurnButton : Message
{
    public MessageRefreshNextTurnButton() : base( "MessageRefreshNextTurnButton")
    { }
}
