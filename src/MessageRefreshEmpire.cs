

/// <summary>
/// Requests a refresh of one civilization's empire view, identified by ID, which ToString prints.
/// </summary>
public class MessageRefreshEmpire : Message {
    public int civilizationID = -1;

    public MessageRefreshEmpire(int civilizationID) : base("RefreshEmpire", null) {
        this.civilizationID = civilizationID;
    }

    public override string ToString() {
        return "civID:" + civilizationID;
    }
}
