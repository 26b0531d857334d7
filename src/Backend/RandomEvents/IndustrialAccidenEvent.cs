/*
 * A random event that adds pollution to the target colony's planet: a fraction, taken from the
 * template's pollutionPercentage attribute, of the pollution capacity of the planet's size.
 */
using Newtonsoft.Json;
using Backend.Settlements;
using Galaxy;
using UnityEngine;
using UnityEngine.UI;

namespace Backend.RandomEvents
{
	[GameDataAttribute]
	public class IndustrialAccidenEvent : RandomEventBase
	{
		const string POLLUTION_PERCENTAGE = "pollutionPercentage";
		
		public IndustrialAccidenEvent()
		{
		}
		
		public IndustrialAccidenEvent(Core.Universe localUniverse, RandomEvent template, Civilizations.Civilization civ, Colony colony)
			: base(localUniverse, template, civ, colony)
		{
		}
		
		public override void ApplyAttributes()
		{
			float percentage = Utils.ParseFloat(templateEvent.attributes[POLLUTION_PERCENTAGE]);
			// The product is rounded to an integer; for example, capacity 200 and percentage 0.15
			// give 30 extra pollution.
			int additionalPollution = Mathf.RoundToInt(targetColony.ColonizedPlanet.Size.pollutionCapacity * percentage); 
			targetColony.ColonizedPlanet.ChangePollution(additionalPollution);
		}
	} 
}
