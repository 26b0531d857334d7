/// <summary>
/// Message type that passes its own name and null to the base.
/// </summary>
public class MessageTacticalBattlefieldInited : Message
{
    public MessageTacticalBattlefieldInited() : base("MessageTacticalBattlefieldInited", null)
    {
    }
}
