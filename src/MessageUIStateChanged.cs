/// <summary>
/// Reports a UI state's transition as one of five event kinds, with an optional second state that
/// both From and To return, exposed read-only through properties.
/// </summary>
public class MessageUIStateChanged : Message
{
    public enum EventType
    {
        Pushed,
        Presented,
        Covered,
        Popped,
        Demoted
    }
    EventType type;
    UIState stateChanged;
    UIState involved;

    public MessageUIStateChanged( UIState stateChanged, EventType changeType, UIState involved = null)
    {
        this.type = changeType;
        this.stateChanged = stateChanged;
        this.involved = involved;
    }

    public EventType ChangeType { get { return type; } }
    public UIState ChangeUIState { get { return stateChanged; } }
    public UIState From { get { return involved; } }
    public UIState To { get { return involved; } }
}
