/*
 * Research-completed notification keyed by a technology identifier, with a branch number and an
 * optional list of keys. The two constructors set identical fields and differ only in whether
 * techAppKeys is filled. GetDescription looks up the technology by tierName in the serialized data
 * to get its name.
 */
using Backend.Core;
using Backend.Research;
using Backend.Civilizations;
using System.Collections.Generic;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationResearchCompleted : Notification
	{
        public string tierName;
        /// <summary>
        /// branch is stored here but not read anywhere in this class.
        /// </summary>
        public int branch;
        /// <summary>
        /// Stays null when the first constructor is used.
        /// </summary>
        public List<string> techAppKeys;

        private ResearchComponent.NewTechOrigin newTechOrigin;

		public NotificationResearchCompleted () {}

        public NotificationResearchCompleted(Civilization context, string tierName, int branch, ResearchComponent.NewTechOrigin newTechOrigin = ResearchComponent.NewTechOrigin.NORMAL) : base(context)
		{
            
			removeOnClick = true;
			priority = (Notification.Priority.Moderate);
			topic = (Notification.Topic.Research);
			title = (Localization.Get().GetText("NOTIFICATION_RESEARCH_COMPLETED_TITLE"));
			soundKey = ("NOTIFICATION_RESEARCH_COMPLETE");
			icon = "research_completed";
            this.tierName = tierName;
            this.branch = branch;
			priorityNumber = 3;
            this.newTechOrigin = newTechOrigin;
		}


        public NotificationResearchCompleted(Civilization context, string tierName, int branch, List<string> techAppKeys, ResearchComponent.NewTechOrigin newTechOrigin = ResearchComponent.NewTechOrigin.NORMAL) : base(context)
		{
            
			removeOnClick = true;
			priority = (Notification.Priority.Moderate);
			topic = (Notification.Topic.Research);
			title = (Localization.Get().GetText("NOTIFICATION_RESEARCH_COMPLETED_TITLE"));
			soundKey = ("NOTIFICATION_RESEARCH_COMPLETE");
			icon = "research_completed";
            this.tierName = tierName;
            this.branch = branch;
			priorityNumber = 3;
            this.newTechOrigin = newTechOrigin;
            this.techAppKeys = techAppKeys;
		}

		public override bool IsStillValid ()
		{
			// Validity depends only on a local player civilization existing, not on the technology
			// itself.
			Civilization civ = universe.GetLocalPlayerCivilization();

			return civ != null;
		}

		public override string GetDescription ()
		{
            // tierName must be a key of serialized Technology data, because the result's Name is
            // read directly.
            Technology completedResearch = SerializedData<Technology>.Get(tierName);

            return Localization.Format("NOTIFICATION_RESEARCH_COMPLETED_DESCRIPTION",
                completedResearch.Name);
		}

        /// <summary>
        /// Returns the origin given at construction, NORMAL by default.
        /// </summary>
        public ResearchComponent.NewTechOrigin GetNewTechOrigin()
        {
            return newTechOrigin;
        }
	}
}
