/*
 * Research notification about a research treaty with another civilization. It stores the partner
 * and the treaty's reward for the description, starts hidden and is not removed on click.
 */
using Backend.Research;
using Backend.Civilizations;
using Backend.Diplomacy;
using Backend.Core;

namespace Backend.Notifications
{
	[GameDataAttribute]
	public class NotificationResearchAgreement : Notification
	{
		public float reward;
        public Civilization otherParty;

        /// <summary>
        /// This field is not public, so it is read only through GetNewTechOrigin; it is NORMAL when
        /// the caller omits it.
        /// </summary>
        private ResearchComponent.NewTechOrigin newTechOrigin;

		public NotificationResearchAgreement () {}

        public NotificationResearchAgreement(Civilization civ, Civilization otherParty, ResearchTreaty treaty, ResearchComponent.NewTechOrigin newTechOrigin = ResearchComponent.NewTechOrigin.NORMAL) : base(civ)
		{
			show = false;
			removeOnClick = false;
			priority = (Notification.Priority.Moderate);
			topic = (Notification.Topic.Research);
			title = (Localization.Get().GetText("NOTIFICATION_RESEARCH_AGREEMENT_TITLE"));
			soundKey = ("NOTIFICATION_RESEARCH_AGREEMENT");
			priorityNumber = 3;
            this.otherParty = otherParty;
            reward = treaty.reward;
            this.newTechOrigin = newTechOrigin;
		}

		public override bool IsStillValid ()
		{
			Civilization player = universe.GetLocalPlayerCivilization ();

			// Stays valid while the local player has no active research and at least one
			// technology can be researched, so it lapses once research is chosen.
			return player != null && !player.HasActiveResearch && player.research.GetResearchableTechnologies().Count > 0;
		}

		public override string GetDescription ()
		{
            // Formats the partner's name and the reward as stored at construction, not re-read
            // from the treaty.
            return Localization.Format("NOTIFICATION_RESEARCH_AGREEMENT_DESCRIPTION", otherParty.Name, reward);			
		}

        public ResearchComponent.NewTechOrigin GetNewTechOrigin()
        {
            return this.newTechOrigin;
        }
	}
}
