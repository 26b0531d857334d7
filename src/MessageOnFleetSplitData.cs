/// <summary>
/// The fleet splitting data changed.
/// </summary>
public class MessageOnFleetSplitData : Message
{
}
