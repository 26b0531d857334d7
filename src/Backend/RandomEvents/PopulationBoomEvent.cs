/*
 * A random event that reads a population growth requirement multiplier from its template into a
 * public field; the constructor also sets launchEndGNN.
 */
using Newtonsoft.Json;
using Backend.Settlements;
using Galaxy;
using UnityEngine;
using UnityEngine.UI;
using Backend.Core;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class PopulationBoomEvent : RandomEventBase
	{
		const string POPULATION_GROWTH_REQUIREMENT_MULTIPLIER = "populationGrowthRequirementMultiplier";
		/// <summary>
		/// Holds 1 until ApplyAttributes replaces it with the template's
		/// populationGrowthRequirementMultiplier value.
		/// </summary>
		public float multiplier = 1f;
		
		public PopulationBoomEvent()
		{
		}
		

		public PopulationBoomEvent(Core.Universe localUniverse, RandomEvent template, Civilizations.Civilization civ, Colony colony)
			: base(localUniverse, template, civ, colony)
		{
			this.launchEndGNN = true;
		}
		
		
		public override void ApplyAttributes()
		{
			this.multiplier = Utils.ParseFloat(templateEvent.attributes[POPULATION_GROWTH_REQUIREMENT_MULTIPLIER]);
		}
	} // public class PopulationBoomEvent:RandomEventBase
} // namespace Backend.RandomEvents
