/// <summary>
/// A cheat was applied.
/// </summary>
public class MessageOnCheat : Message
{
}
