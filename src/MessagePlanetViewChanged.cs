/// <summary>
/// Sent under the fixed identifier "MessagePlanetViewChanged", so observers can tell planet view
/// events apart by identifier alone; changeType says which step happened.
/// </summary>
public class MessagePlanetViewChanged : Message
{
    public enum ChangeType
    {
        /// <summary>
        /// Plus button opened
        /// </summary>
        PlanetViewOpened,
        /// <summary>
        /// Plus button closed,
        /// </summary>
        PlanetViewClosed,
        /// <summary>
        /// Inner window to select production opened
        /// </summary>
        ChooseProductionOpened,
        /// <summary>
        /// Inner window to select production closed
        /// </summary>
        ChooseProductionClosed,
        /// <summary>
        /// New building selected to produce.
        /// </summary>
        ChoosedProduction,
        /// <summary>
        /// Changed from ship to building production ang viceversa
        /// </summary>
        ChangedProductionType
    }

    /// <summary>
    /// Always set by the constructor, so every instance carries exactly one ChangeType value.
    /// </summary>
    public ChangeType changeType;

    public MessagePlanetViewChanged(ChangeType type)
        : base("MessagePlanetViewChanged")
    {
        changeType = type;
    }
}
