/*
 * A random event that completes the target civilization's current research by feeding in exactly
 * the progress still missing. Any technologies that result are then applied to the civilization.
 * Nothing happens when no research is active.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Backend.Settlements;
using Galaxy;
using UnityEngine;
using UnityEngine.UI;
using Backend.Research;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class RandomBreakthroughEvent : RandomEventBase
	{
		
		public RandomBreakthroughEvent()
		{
		}
		

		public RandomBreakthroughEvent(Core.Universe localUniverse, RandomEvent template, Civilizations.Civilization civ, Colony colony)
			: base(localUniverse, template, civ, colony)
		{
		}
		
		
		public override void ApplyAttributes()
		{
			if(targetCiv.research.CurrentResearch != null)
			{
				// Captured before Process runs, so it names the research that was in progress when
				// the event fired.
				this.extraData = this.targetCiv.research.GetCurrentResearchName();
				// The remaining cost is the research cost minus the progress already made; for
				// example, a cost of 500 with 320 progress feeds in 180.
				float progressNeededToFinish = this.targetCiv.research.GetCurrentResearchCost() - this.targetCiv.research.FindTreeNode(this.targetCiv.research.CurrentResearch).progress;
				uint remainingResearch = 0;
				
				List<TechApplication> techApps = targetCiv.research.Process(progressNeededToFinish, out remainingResearch);
				if (techApps.Count > 0)
				{
					targetCiv.UpdateKnowledge(techApps);
				}
			}
		}
	} // public class RandomBreakthroughEvent:RandomEventBase
} // namespace Backend.RandomEvents
