/*
 * Bundles a fleet with its split entries and a flag for whether the local player may split it.
 * Both constructors route through Setup; the single-argument one builds the split list from the
 * fleet's ships.
 */
using System.Collections.Generic;
using Backend.Core;
using Backend.Fleets;

/// <summary>
/// Split data of a fleet as used by the frontend.
/// </summary>
public class FrontendSplittingData
{
    public VisualFleet fleet;
    public List<Split> splitData;
    public bool canBeSplitted;

    public FrontendSplittingData(VisualFleet fleet, List<Split> splitData)
    {
        Setup(fleet, splitData);
    }

    public FrontendSplittingData(VisualFleet fleet)
    {
        Setup(fleet, Split.GetSplitDataList(fleet.Ships));
    }

    private void Setup(VisualFleet fleet, List<Split> splitData)
    {
        this.fleet = fleet;
        this.splitData = splitData;
        // Splitting needs both the fleet's own permission and ownership by the local civilization.
        canBeSplitted = fleet.CanBeSplitted() && fleet.Owner.ID == Client.GetLocalCivilizationID();
    }
}
