/*
 * Wraps a QueueItem as a universe object for a colony's production queue, with an automatic flag
 * and a repeat flag. Repetition is allowed only for ship blueprints and ship mass-production
 * items.
 */
using Backend.Core;
using Backend.Fleets;

namespace Backend.Settlements {
  [GameData]
  public class ProductionQueueItem : ObjectBase {
    public bool automatic;
    public bool repeat; // Does the user want to repeat this Item endlessly?
    public QueueItem queueItem;

    public ProductionQueueItem() {
    }

    public ProductionQueueItem(QueueItem newItem, Universe localUniverse, bool isautomatic = false) : base(localUniverse) {
      queueItem = newItem;
      automatic = isautomatic;
    }

    public IBuildable Buildable { get { return queueItem.Buildable; } }
    public QueueItem Item { get { return queueItem; } }

    public bool canRepeat() {
      return Buildable is ShipBlueprint || Buildable is ShipMassProductionItem;
    }

    public bool isRepeating() {
      return repeat;
    }

    /// <summary>
    /// Ignores the request for items that cannot repeat, leaving repeat unchanged.
    /// </summary>
    public void setRepeating(bool newValue) {
      if (!canRepeat()) {
        return;
      }
      repeat = newValue;
    }
  }
}
