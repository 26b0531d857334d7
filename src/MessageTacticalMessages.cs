/// <summary>
/// Three signals for tactical moments: resolution shown, intro finished and camera transition
/// ended, none carrying data.
/// </summary>
public class MessageTacticalResolutionShown : Message
{
    public MessageTacticalResolutionShown()
    {
    }
}

public class MessageTacticalIntroFinished : Message
{
    public MessageTacticalIntroFinished()
    {
    }
}

public class MessageTacticalCameraTransitionEnded : Message
{
    public MessageTacticalCameraTransitionEnded()
    {
    }
}
