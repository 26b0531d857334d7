/*
 * Carries fleet-splitting UI events: one message opens the split view with a fleet list, a focused
 * fleet and its chosen ships, and the other reports a changed ship selection for a fleet. Each
 * copies the list it stores, except a caller-supplied ship selection, which is kept as passed.
 */
using System.Collections.Generic;

public class MessageShowFleetSplitting : Message
{
    public List<VisualFleet> fleets;
    public VisualFleet selectedFleet;
    public List<ShipInfo> selectedShips = null;
    public bool isAnimating;

    public MessageShowFleetSplitting(List<VisualFleet> fleets, VisualFleet focusedOn, List<ShipInfo> selectedShips = null, bool isAnimating = false)
        : base("MessageShowFleetSplitting")
    {
        this.fleets = new List<VisualFleet>(fleets);
        this.selectedFleet = focusedOn;
        // With no selection given, the default is a copy of every ship in the focused fleet; if
        // the focused fleet is also null, selectedShips stays null.
        if (selectedShips == null && selectedFleet != null)
        {
            this.selectedShips = new List<ShipInfo>(selectedFleet.Ships);
        }
        else
        {
            this.selectedShips = selectedShips;
        }
        this.isAnimating = isAnimating;
    }
}

public class MessageSelectedShipsChanged : Message
{
    private VisualFleet focusedFleet;
    private List<ShipInfo> splitList = new List<ShipInfo>();

    public MessageSelectedShipsChanged(List<ShipInfo> splitList, VisualFleet focusedFleet)
        : base(string.Empty)
    {
        this.focusedFleet = focusedFleet;
        // Copying means later edits to the sender's list do not change what observers read through
        // SplitedShips.
        this.splitList = new List<ShipInfo>(splitList);
    }

    public VisualFleet FocusedFleet
    {
        get
        {
            return this.focusedFleet;
        }
    }

    public List<ShipInfo> SplitedShips
    {
        get
        {
            return this.splitList;
        }
    }
}
