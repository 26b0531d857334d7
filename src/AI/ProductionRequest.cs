/*
 * Describes one AI production request: a buildable wrapped in a QueueItem, the colony it targets,
 * its tag and priority, a numeric rating, and a status drawn from Requested, Accepted,
 * InProduction and several rejection reasons.
 */
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Settlements;
using Backend.Diplomacy;
using Backend.Galaxy;
using Backend.Core;
using Backend.Notifications;

namespace AI
{
    [GameDataAttribute]
    public class ProductionRequest
    {
        public ProductionRequest()
        { }
        /// <summary>
        /// A new request starts with rating 0 and status Requested. The item is wrapped in a fresh
        /// QueueItem, which logs an error but still proceeds if the item is null.
        /// </summary>
        public ProductionRequest(IBuildable item, ProductionTag tag, ProductionPriority priority, Colony colony)
        {
            queueItem = new QueueItem(item);
            this.tag = tag;
            this.colony = colony;
            this.priority = priority;
            rating = 0;
            status = RequestStatus.Requested;
        }

        public QueueItem queueItem;
        public Colony colony;
        public ProductionTag tag;
        public ProductionPriority priority;
        public RequestStatus status;
        public int index;
        public float rating;

        /// <summary>
        /// Reads through queueItem, so it needs a request built with the four-argument constructor
        /// or one whose queueItem has been set.
        /// </summary>
        public IBuildable Item { get { return queueItem.Buildable; } }

        public enum RequestStatus
        {
            Requested,
            Accepted,
            InProduction,
            RejectedByETA,
            RejectedByUpkeep,
            RejectedByPriority,
            RejectedByEmpireBudget,
            RejectedByColonyBudget,
            RejectedByAllColonies,
            RejectedBySpecifiedColony
        }
    }
}
