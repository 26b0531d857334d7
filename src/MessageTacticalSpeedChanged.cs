/// <summary>
/// Reports a new tactical speed index, where index 0 means paused.
/// </summary>
public class MessageTacticalSpeedChanged : Message
{
    private int speedIndex;

    public MessageTacticalSpeedChanged(int speedIndex)
    {
        this.speedIndex = speedIndex;
    }

    public bool IsPaused()
    {
        return this.speedIndex == 0;
    }
}
