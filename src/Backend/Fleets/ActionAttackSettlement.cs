/*
 * Orders an attack on a settlement by the given fleet, whose ID becomes the target. Each
 * constructor sets only one order form, either one attack type to drop in full or an ordered
 * sequence, and leaves the other at its default.
 */
using Backend.Core;
using System.Collections.Generic;

namespace Backend.Fleets
{
  [GameDataAttribute]
  public class ActionAttackSettlement : GameAction
  {
    public ColonyAttackType dropAllOfType;
    public List<ColonyAttackType> sequence;

    public ActionAttackSettlement()
    {
    }

    public ActionAttackSettlement(Fleet fleet, ColonyAttackType dropAllOfType)
      : base(ActionType.AttackSettlement, fleet.ID)
    {
      this.dropAllOfType = dropAllOfType;
    }

    public ActionAttackSettlement(Fleet fleet, List<ColonyAttackType> sequence)
      : base(ActionType.AttackSettlement, fleet.ID)
    {
      this.sequence = sequence;
    }
  }
}
