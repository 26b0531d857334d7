/*
 * Random event that scales the progress of the target civilization's current research by a
 * multiplier read from the event template's attributes.
 */
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Core;
using Backend.Galaxy;
using Backend.Research;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class ComputerVirusEvent : RandomEventBase
	{
		const string CURRENT_RESEARCH_POINTS_INVESTMENT_MULTIPLIER = "currentResearchPointsInvestmentMultiplier";

		public ComputerVirusEvent () {}

		public ComputerVirusEvent(Universe localUniverse, RandomEvent template, Civilization civ, Colony colony) : base(localUniverse, template, civ, colony) {}

		public override void ApplyAttributes()
		{
			var multiplier = (float)Utils.ParseFloat(templateEvent.attributes[CURRENT_RESEARCH_POINTS_INVESTMENT_MULTIPLIER]);

			if (targetCiv.research.CurrentResearch != null)
			{
				// With a multiplier of 0.5, progress 40 becomes 20; nothing happens when no
				// research is active.
				targetCiv.research.FindTreeNode(targetCiv.research.CurrentResearch).progress *= multiplier;
			}
		}
	}
}
