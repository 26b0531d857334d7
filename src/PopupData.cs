/// <summary>
/// Popup for the local player, built with named arguments.
/// </summary>
public class PopupData : MessagePopup
{
    public PopupData(string title, string message, ButtonData[] choices)
        : base(Backend.Core.Client.GetLocalCivilizationID(), title, message, choices)
    {
    }
}
