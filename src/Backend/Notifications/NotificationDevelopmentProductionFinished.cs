/*
 * Tells the player that a worker ship finished a development production at a settlement. The
 * worker's blueprint name and the production name are copied as strings at creation, so the
 * description needs no lookups. Clicking goes to the worker's fleet.
 */
using UnityEngine;
using Backend.Settlements;
using Backend.Fleets;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationDevelopmentProductionFinished : Notification
    {
        public int workerID;
        public int settlementID;
        public string production;
        public string workerName;

        public NotificationDevelopmentProductionFinished()
        {
        }

        public NotificationDevelopmentProductionFinished(Ship worker, Settlement focusedSettlement, string productionName) : base(worker)
        {
            topic = Topic.Colony;
            title = Localization.Get().GetText("NOTIFICATION_DEVELOPMENT_PRODUCTION_FINISHED_TITLE");
            removeOnClick = true;
            workerID = worker.ID;
            settlementID = focusedSettlement.ID;
            production = productionName;
            // The name is stored now, so the text still works even if the worker ship no longer
            // exists.
            workerName = worker.blueprint.GetName();
            priority = Priority.Low;
            icon = "production_complete";
            // The target is the fleet ID taken from the worker at creation, not the ship's own ID.
            msg = new MessageGoToObject(MessageGoToObject.ObjectType.Fleet, worker.GetFleet().ID);
        }

        public override string GetDescription()
        {
            return Localization.Format("NOTIFICATION_DEVELOPMENT_PRODUCTION_FINISHED_DESCRIPTION", workerName, production);
        }
    }
}
