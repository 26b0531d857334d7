/*
 * Orders a fleet to move to a navigation node, optionally splitting off ships per blueprint.
 */
using Backend.Core;
using Backend.Galaxy;
using System;
using System.Collections.Generic;

namespace Backend.Fleets
{
  [GameDataAttribute]
  public class ActionFleetMove : GameAction
  {
    public int targetNodeID;
    public List<Split> split;

    public ActionFleetMove()
    {
    }

    public ActionFleetMove(Fleet fleet, NavigationNode destination, List<Split> split = null)
      : base(ActionType.MoveFleet, fleet.ID)
    {
      this.targetNodeID = destination.ID;
      this.split = split;
      // The check runs after the fields are set. A fleet or destination ID of zero or below
      // throws, so the action is never returned.
      if (fleet.ID <= 0 || destination.ID <= 0)
        throw new InvalidOperationException("target ids are not valid");
    }
  }
}
