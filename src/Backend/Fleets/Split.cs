/*
 * Counts ships per blueprint ID. GetSplitDataList groups ships into one Split per blueprint, and
 * Merge and Subtract then combine such lists by blueprint ID. Both of these change the source list
 * in place.
 */
using System;
using System.Collections.Generic;

namespace Backend.Fleets
{
  [GameDataAttribute]
  public class Split
  {
    public int blueprintID;
    public int count;

    public Split()
    {
      this.count = 0;
    }

    public Split(ShipBlueprint bp, int total, int count)
    {
      this.blueprintID = bp.ID;
      this.count = count;
    }

    public Split(int sdID, int total, int count)
    {
      this.blueprintID = sdID;
      this.count = count;
    }

    public static List<Split> GetSplitDataList(Fleet fleet)
    {
      return Split.GetSplitDataList(fleet.Ships);
    }

    public static List<Split> GetSplitDataList(List<Ship> shipList)
    {
      Dictionary<ShipBlueprint, Split> dictionary = new Dictionary<ShipBlueprint, Split>();
      dictionary.Clear();
      foreach (Ship ship in shipList)
      {
        // Only ships that can move are counted. For example, two movable ships of blueprint A plus
        // one immobile A yields a single entry, A:2.
        if (ship.CanMove())
        {
          if (dictionary.ContainsKey(ship.blueprint))
            ++dictionary[ship.blueprint].count;
          else
            dictionary.Add(ship.blueprint, new Split(ship.blueprint, 1, 1));
        }
      }
      List<Split> splitList = new List<Split>();
      foreach (Split split in dictionary.Values)
        splitList.Add(split);
      return splitList;
    }

    /// <summary>
    /// Unlike the Ship overload, this one counts every ship given, with no movement check.
    /// </summary>
    public static List<Split> GetSplitDataList(List<ShipInfo> shipList)
    {
      Dictionary<ShipBlueprint, Split> dictionary = new Dictionary<ShipBlueprint, Split>();
      dictionary.Clear();
      foreach (ShipInfo ship in shipList)
      {
        if (dictionary.ContainsKey(ship.Blueprint))
          ++dictionary[ship.Blueprint].count;
        else
          dictionary.Add(ship.Blueprint, new Split(ship.Blueprint, 1, 1));
      }
      List<Split> splitList = new List<Split>();
      foreach (Split split in dictionary.Values)
        splitList.Add(split);
      return splitList;
    }

    /// <summary>
    /// For a blueprint already in source, non-additive mode keeps the larger count (A:2 merged with
    /// A:5 gives A:5), and additive mode sums them (A:7). Unmatched entries are appended as the
    /// same objects, not copies.
    /// </summary>
    public static void Merge(List<Split> source, List<Split> newdata, bool bAdditive = false)
    {
      foreach (Split split in newdata)
      {
        Split newbp = split;
        Split split1 = source.Find(m => m.blueprintID == newbp.blueprintID);
        if (split1 != null)
        {
          if (bAdditive)
            split1.count += newbp.count;
          else
            split1.count = Math.Max(split1.count, newbp.count);
        }
        else
          source.Add(newbp);
      }
    }

    /// <summary>
    /// Lowers matching counts and drops entries that reach zero or below. Operand blueprints
    /// missing from source are ignored. Returns false when nothing is left, e.g. [A:3] minus [A:3].
    /// </summary>
    public static bool Subtract(List<Split> source, List<Split> operand)
    {
      foreach (Split split in operand)
      {
        Split newbp = split;
        Split split1 = source.Find(m => m.blueprintID == newbp.blueprintID);
        if (split1 != null)
        {
          split1.count -= newbp.count;
          if (split1.count <= 0)
            source.Remove(split1);
        }
      }
      return source.Count > 0;
    }
  }
}
