/*
 * Orders a fleet to guard, or stop guarding, its node, optionally with only some of its ships.
 */
using Backend.Core;
using System.Collections.Generic;

namespace Backend.Fleets
{
  [GameDataAttribute]
  public class ActionBlockNode : GameAction
  {
    public bool tryToGuard;
    public List<int> ships = new List<int>();

    public ActionBlockNode()
    {
    }

    public ActionBlockNode(Fleet fleet, bool block = true, List<ShipInfo> selectedShips = null)
      : base(ActionType.BlockNode, fleet.ID)
    {
      this.tryToGuard = block;
      // Ships stays empty when there is no selection or the selection is as large as the fleet.
      // For example, 5 selected out of 5 ships means the whole fleet.
      if (selectedShips == null || selectedShips.Count == fleet.Ships.Count)
        return;
      this.ships = FleetHelper.ConvertShipInfoToShipsIDs(selectedShips);
    }
  }
}
