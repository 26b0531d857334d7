using System;

/// <summary>
/// A notification of the given type was clicked; contextID is the object it is about.
/// </summary>
public class MessageOnNotificationClicked : Message
{
    public int notifID;
    public Type notifType;
    public int contextID;

    public MessageOnNotificationClicked(int notifID, Type notifType, int contextID)
    {
        this.notifID = notifID;
        this.notifType = notifType;
        this.contextID = contextID;
    }
}
