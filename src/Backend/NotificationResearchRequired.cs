/*
 * Research notification that stays pending while the local player has nothing to research and new
 * technologies are available. It can carry a list of technology keys and records a NewTechOrigin
 * value, NORMAL unless one is given.
 */
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Research;
namespace Backend
{
	namespace Notifications
	{
		[GameDataAttribute]
		public class NotificationResearchRequired : Notification
		{
			/// <summary>
			/// Set only by the constructors and read back through GetNewTechOrigin.
			/// </summary>
			private ResearchComponent.NewTechOrigin newTechOrigin;

			/// <summary>
			/// Null unless the second constructor is used.
			/// </summary>
			public List<string> techAppKeys;

			public NotificationResearchRequired()
			{
			}
			public NotificationResearchRequired (Civilization civ, ResearchComponent.NewTechOrigin newTechOrigin = ResearchComponent.NewTechOrigin.NORMAL) 
				: base (civ)
			{
				this.show = false;
				this.unique = true;
				this.removeOnClick = false;
				priority = Priority.MustResolve;
				topic    = Topic.Research;
				title    = Localization.Get().GetText("NOTIFICATION_RESEARCH_REQUIRED_TITLE");
				soundKey = "NOTIFICATION_RESEARCH_REQUIRED";
				this.priorityNumber = 3;
				this.newTechOrigin = newTechOrigin;
			}

			public NotificationResearchRequired (Civilization civ, List<string> techAppKeys, ResearchComponent.NewTechOrigin newTechOrigin = ResearchComponent.NewTechOrigin.NORMAL) 
				: base (civ)
			{
				this.show = false;
				this.unique = true;
				this.removeOnClick = false;
				priority = Priority.MustResolve;
				topic    = Topic.Research;
				title    = Localization.Get().GetText("NOTIFICATION_RESEARCH_REQUIRED_TITLE");
				soundKey = "NOTIFICATION_RESEARCH_REQUIRED";
				this.priorityNumber = 3;
				this.newTechOrigin = newTechOrigin;
				this.techAppKeys = techAppKeys;
			}

			override public bool IsStillValid()
			{
				// Checks the local player's civilization, not the civ passed in. Valid when there
				// is no active research, or the current node is complete with no selected branch
				// (-1), and at least one technology is researchable.
				Civilization civ = universe.GetLocalPlayerCivilization();
				return civ != null 
					// No current research
					&& (!civ.HasActiveResearch
						// or the current research is complete.
						|| ((civ.research.FindTreeNode(civ.research.CurrentResearch).IsComplete(civ.universe))
							&&  (civ.research.GetSelectedBranch(civ.research.CurrentResearch) == -1)))
					// And the player has new technologies to choose from.
					&& civ.research.GetResearchableTechnologies().Count > 0;
			}

			public ResearchComponent.NewTechOrigin GetNewTechOrigin()
			{
				return newTechOrigin;
			}
		}
	}
}
