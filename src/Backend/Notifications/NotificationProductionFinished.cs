/*
 * Colony notification for a finished production item, which can also name the next item in the
 * queue. The constructor records each item as an identifier string plus its runtime type.
 * GetDescription rebuilds IBuildable instances from those pairs, choosing by type among structure
 * types, colony projects, ship blueprints and ship race or mass production items, and then formats
 * localized text. Scientific victory structures get dedicated text for stages one and two.
 * Validity requires the finished type to be recorded and the colony to still exist under its
 * original owner.
 */
using System;
using Backend.Settlements;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Core;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationProductionFinished : Notification
	{
		public int ownerID;
		public int colonyID;
        public string productionID;
        public string productionName_DEPRECATED;
        /// <summary>
        /// An empty string means there is no next item; GetDescription compares against
        /// string.Empty, not null.
        /// </summary>
        public string nextInQueueID = string.Empty;
        public bool scientificVictoryBuilding;

        /// <summary>
        /// These are private fields, set only by the parameterized constructor or SetNextInQueue.
        /// When finishedType is null, the notification is invalid and describes itself as empty.
        /// </summary>
        private Type finishedType;
        private Type nextType;


		public NotificationProductionFinished () {}

		public NotificationProductionFinished (Colony focusedColony, IBuildable finishedProduction, IBuildable nextInQueue, bool isScientificVictoryBuilding = false) : base(focusedColony)
		{
			topic = Notification.Topic.Colony;
			title = Localization.Get().GetText("NOTIFICATION_PRODUCTION_FINISHED_TITLE");
			removeOnClick = true;
            
            colonyID = focusedColony.ID;
            // The owner ID is captured so the notification lapses if the colony changes hands.
            ownerID = focusedColony.Owner.ID;
            productionID = finishedProduction.GetIdentifierAsString();
            finishedType = finishedProduction.GetType();
            if (nextInQueue != null)
            {
                nextInQueueID = nextInQueue.GetIdentifierAsString();
                nextType = nextInQueue.GetType();
            }
			priority = Notification.Priority.Low;
			icon = "production_complete";
            scientificVictoryBuilding = isScientificVictoryBuilding;
            msg = null;

            // Having a next item raises priorityNumber from 4 to 5.
            if (nextInQueue != null)
            {
                priorityNumber = 5;
            }
            else
            {
                priorityNumber = 4;
            }
			soundKey = ("NOTIFICATION_PRODUCTION_FINISHED");
            // For ships mostly
            if (finishedProduction is ShipBlueprint || finishedProduction is ShipMassProductionItem)
            {
                // Ship blueprints and mass production items replace the default sound with the
                // ship build sound.
                soundKey = ("NOTIFICATION_BUILD_SHIP");
            }
		}

        /// <summary>
        /// Replaces the next item after construction. nextInQueue is dereferenced here without the
        /// null check the constructor has.
        /// </summary>
        public void SetNextInQueue(IBuildable nextInQueue)
        {
            nextInQueueID = nextInQueue.GetIdentifierAsString();
            nextType = nextInQueue.GetType();
        }
		public override bool IsStillValid ()
		{
            if (finishedType == null)
            {
                return false;
            }

			Colony thisColony = universe.GetObject (colonyID) as Colony;
            if (thisColony == null || thisColony.IsDeleted())
            {
                return false;
            }
            // A colony captured or transferred since creation invalidates the notification.
            if (thisColony.Owner.ID != ownerID)
            {
                return false;
            }

			return true;
		}

		public override string GetDescription ()
		{
            if (finishedType == null)
            {
                return string.Empty;
            }

            Colony thisColony = universe.GetObject(colonyID) as Colony;

            string description = string.Empty;

            IBuildable finishedProduction = null;
            IBuildable nextProduction = null;

            // Data-defined types are resolved by key through SerializedData, while ship blueprints
            // are universe objects whose identifier is parsed as an int ID. A type not listed here
            // leaves finishedProduction null.
            if (finishedType == typeof(ColonyStructureType))
            {
                finishedProduction = SerializedData<ColonyStructureType>.Get(productionID);
            }
            else if (finishedType == typeof(ColonyProject))
            {
                finishedProduction = SerializedData<ColonyProject>.Get(productionID);
            }
            else if (finishedType == typeof(ShipBlueprint))
            {
                finishedProduction = universe.GetObject(int.Parse(productionID)) as ShipBlueprint;
            }
            else if (finishedType == typeof(ShipRaceProductionItem))
            {
                // Race and mass production items are rebuilt from the identifier instead of being
                // looked up.
                finishedProduction = new ShipRaceProductionItem(universe, productionID);
            }
            else if (finishedType == typeof(ShipMassProductionItem))
            {
                finishedProduction = new ShipMassProductionItem(universe, productionID);
            }


            if (nextInQueueID != string.Empty)
            {
                if (nextType == typeof(ColonyStructureType))
                {
                    nextProduction = SerializedData<ColonyStructureType>.Get(nextInQueueID);
                }
                else if (nextType == typeof(ColonyProject))
                {
                    nextProduction = SerializedData<ColonyProject>.Get(nextInQueueID);
                }
                else if (nextType == typeof(ShipBlueprint))
                {
                    nextProduction = universe.GetObject(int.Parse(nextInQueueID)) as ShipBlueprint;
                }
                else if (nextType == typeof(ShipRaceProductionItem))
                {
                    nextProduction = new ShipRaceProductionItem(universe, nextInQueueID);
                }
                else if (nextType == typeof(ShipMassProductionItem))
                {
                    nextProduction = new ShipMassProductionItem(universe, nextInQueueID);
                }
            }
         
            // Stage 3 falls through to the generic text below. With the flag set,
            // structure_scientific_victory_2 gets the stage-2 text, and any other ID matches
            // neither inner branch and leaves the description empty.
            if (scientificVictoryBuilding && productionID != "structure_scientific_victory_3")
            {
                //Unfortunately the hard coded checking is necessary due to the data repository not being used.
                if (productionID == "structure_scientific_victory_2")
                {
                    description = Localization.Format("NOTIFICATION_SCIENTIFIC_BUILDING_FINISHED_2", 
                        Localization.Get().GetText(finishedProduction.GetName()));
                }
                else if (productionID == "structure_scientific_victory_1")
                {
                    description = Localization.Format("NOTIFICATION_SCIENTIFIC_BUILDING_FINISHED_1", 
                        Localization.Get().GetText(finishedProduction.GetName()));
                }
            }
            else
            {
                // The generic text names the localized item and the colony's planet.
                description = Localization.Format("NOTIFICATION_PRODUCTION_FINISHED_DESCRIPTION", 
                    Localization.Get().GetText(finishedProduction.GetName()), thisColony.ColonizedPlanet.Name);
            }
            if (nextProduction == null)
            {
                return description;
            }
            else
            {

                // Wraps the finished text in an outer template that appends the next item's
                // localized name.
                return Localization.Format("NOTIFICATION_PRODUCTION_FINISHED_DESCRIPTION_NEXT", description, Localization.Get().GetText(nextProduction.GetName()));
            }

		}
	}
}
